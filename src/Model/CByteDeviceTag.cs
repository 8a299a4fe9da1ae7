/*
 * Holds one byte as a tag value. It is written out as two bytes and read back from a frame whose
 * value follows one leading byte.
 */
using System;
using System.Text;

namespace Koercitimeter.Model
{
	public class CByteDeviceTag : IDeviceTag
	{
		private Byte _tagIndex;
		private Byte _value;

		public CByteDeviceTag(Byte tagIndex)
		{
			_tagIndex = tagIndex;
		}

		public object getValue()
		{
			return _value;
		}

		public void setValue(object value)
		{
			_value = (Byte)value;
		}

		public Byte[] getValueBytes()
		{
			// The value is widened to short, so the result is always two bytes; for example, 5
			// gives 05 00 on a little-endian machine.
			return BitConverter.GetBytes((short)_value);
		}

		public void setValuefromArray(Byte[] data)
		{
			if (data == null)
				return;

			if (data.Length < 2)
				return;

			// Byte 0 is skipped and the value comes from data[1]. Shorter input leaves the old
			// value in place.
			_value = data[1];
		}

		public Byte Value { get { return _value; } set { _value = value; } }
	}
}
