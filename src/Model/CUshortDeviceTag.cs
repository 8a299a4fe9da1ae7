/*
 * Holds one unsigned 16-bit tag value, written as two BitConverter bytes and read from a frame
 * after one leading byte.
 */
using System;
using System.Text;

namespace Koercitimeter.Model
{
	public class CUshortDeviceTag : IDeviceTag
	{
		private Byte _tagIndex;
		private UInt16 _value;

		public CUshortDeviceTag(Byte tagIndex)
		{
			_tagIndex = tagIndex;
		}

		public object getValue()
		{
			return _value;
		}

		public void setValue(object value)
		{
			_value = (UInt16)value;
		}

		public Byte[] getValueBytes()
		{
			return BitConverter.GetBytes(_value);
		}

		public void setValuefromArray(Byte[] data)
		{
			if (data == null)
				return;

			// Needs three bytes: one leading byte plus two for the value at offset 1. Shorter
			// input keeps the old value.
			if (data.Length < 3)
				return;

			_value = BitConverter.ToUInt16(data, 1);
		}

		public UInt16 Value { get { return _value; } set { _value = value; } }
	}
}
