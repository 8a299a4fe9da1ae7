/*
 * Holds one float as a tag value, written as its four BitConverter bytes and read from a frame
 * after one leading byte.
 */
using System;
using System.Text;

namespace Koercitimeter.Model
{
	public class CFloatDeviceTag : IDeviceTag
	{
		private Byte _tagIndex;
		private float _value;

		public CFloatDeviceTag(Byte tagIndex)
		{
			_tagIndex = tagIndex;
		}

		public object getValue()
		{
			return _value;
		}

		public void setValue(object value)
		{
			_value = (float)value;
		}

		public Byte[] getValueBytes()
		{
			return BitConverter.GetBytes(_value);
		}

		public void setValuefromArray(Byte[] data)
		{
			if (data == null)
				return;

			if (data.Length < 5)
				return;

			// Needs five bytes: one leading byte plus the float at offset 1. Shorter input keeps
			// the old value.
			_value = BitConverter.ToSingle(data, 1);
		}

		public float Value { get { return _value; } set { _value = value; } }
	}
}
