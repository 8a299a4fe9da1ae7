/*
 * Holds one measurement: the reading, the device ID it came from and when it was taken. The
 * parameterless constructor leaves the time at DateTime's default and both numbers at zero.
 */
using System;

namespace Koercitimeter.Model
{
	public class CDataRecord
	{
		private DateTime _measureTime;
		private byte _deviceID;
		private float _value;

		public CDataRecord() { }

		public CDataRecord(byte deviceID, DateTime measureTime, float value)
		{
			_deviceID = deviceID;
			_measureTime = measureTime;
			_value = value;
		}

		public DateTime MeasureTime
		{
			get { return _measureTime; }
			set { _measureTime = value; }
		}

		public byte DeviceID
		{
			get { return _deviceID; }
			set { _deviceID = value; }
		}

		public float Value
		{
			get { return _value; }
			set { _value = value; }
		}
	}
}
