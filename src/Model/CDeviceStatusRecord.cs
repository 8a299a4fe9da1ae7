/*
 * Holds one status sample for a device: its battery and external supply voltages and the time of
 * the sample. It is plain mutable data. The parameterless constructor leaves every field at its
 * default, so callers fill it in through the properties.
 */
using System;

namespace Koercitimeter.Model
{
	public class CDeviceStatusRecord
	{
		private DateTime _measureTime;
		private byte _deviceID;
		private float _batteryVoltage;
		private float _externalVoltage;

		public CDeviceStatusRecord() { }

		public CDeviceStatusRecord(byte deviceID, DateTime measureTime, float batteryVoltage, float externalVoltage)
		{
			_deviceID = deviceID;
			_measureTime = measureTime;
			_batteryVoltage = batteryVoltage;
			_externalVoltage = externalVoltage;
		}

		public byte DeviceID { get { return _deviceID; } set { _deviceID = value; } }

		public DateTime MeasureTime { get { return _measureTime; } set { _measureTime = value; } }

		public float BatteryVoltage { get { return _batteryVoltage; } set { _batteryVoltage = value; } }

		public float ExternalVoltage { get { return _externalVoltage; } set { _externalVoltage = value; } }
	}
}
