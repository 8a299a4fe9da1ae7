/*
 * Holds a table of float key/value pairs as a tag value. Each pair is written as key then value, 8
 * bytes per pair, and pairs are read back after one leading byte.
 */
using System;
using System.Collections.Generic;

namespace Koercitimeter.Model
{
	public class CFloatTableDeviceTag : IDeviceTag
	{
		private Byte _tagIndex;
		private List<KeyValuePair<float, float>> _value = new List<KeyValuePair<float, float>>();

		public CFloatTableDeviceTag(Byte tagIndex)
		{
			_tagIndex = tagIndex;
		}

		public object getValue()
		{
			return _value;
		}

		public void setValue(object value)
		{
			_value = (List<KeyValuePair<float, float>>)value;
		}

		public Byte[] getValueBytes()
		{
			List<Byte> bytes = new List<byte>();
			foreach (KeyValuePair<float, float> pair in _value)
			{
				bytes.AddRange(BitConverter.GetBytes(pair.Key));
				bytes.AddRange(BitConverter.GetBytes(pair.Value));
			}
			return bytes.ToArray();
		}

		public void setValuefromArray(Byte[] data)
		{
			// Clearing first means null or too-short input leaves an empty table rather than the
			// previous pairs.
			_value.Clear();

			if (data == null)
				return;

			// Pairs are read while a whole 8-byte pair remains after offset 1. For example, 17
			// bytes give two pairs (bytes 1 to 8 and 9 to 16), and 20 bytes also give two.
			for (int index = 1; (index+8) <= data.Length; )
			{
				float key = BitConverter.ToSingle(data, index);
				index += 4;
				float value = BitConverter.ToSingle(data, index);
				index += 4;
				_value.Add(new KeyValuePair<float, float>(key, value) );
			}

		}
		public List<KeyValuePair<float, float>> Value { get { return _value; } set { _value = value; } }
	}
}
