/*
 * Holds a list of floats as a tag value, written as consecutive 4-byte floats and read from a
 * frame after one leading byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Koercitimeter.Model
{
	public class CFloatArrayDeviceTag : IDeviceTag
	{
		private Byte _tagIndex;
		private List<float> _value = new List<float>();

		public CFloatArrayDeviceTag(Byte tagIndex)
		{
			_tagIndex = tagIndex;
			// Starts with the ten values 1 to 10 until a value is set or received.
			for (int i = 1; i <= 10; ++i)
				_value.Add(i);
		}

		public object getValue()
		{
			return _value;
		}

		public void setValue(object value)
		{
			_value = (List<float>)value;
		}

		public Byte[] getValueBytes()
		{
			List<Byte> bytes = new List<byte>();
			foreach (float v in _value)
				bytes.AddRange(BitConverter.GetBytes(v));
			return bytes.ToArray();
		}

		public void setValuefromArray(Byte[] data)
		{
			// Clearing first means null or too-short input leaves an empty list, not the previous
			// values.
			_value.Clear();

			if (data == null)
				return;

			// Floats are read from offset 1 while a whole float still fits. For example, 9 bytes
			// give two values, and 11 bytes also give two; leftover partial bytes are ignored.
			for (int index = 1; (index + 4) <= data.Length; index += 4)
			{
				float v = BitConverter.ToSingle(data, index);
				_value.Add(v);
			}
		}

		public List<float> Value { get { return _value; } set { _value = value; } }
	}
}
