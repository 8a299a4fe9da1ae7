using System;
using System.Collections.Generic;
using Koercitimeter.Common;

namespace Koercitimeter.Model
{
    /// <summary>
    /// Holds the last received value of every parameter the instrument reports, keyed by tag
    /// number, plus connection and firmware state for the active device.
    /// </summary>
    public class CDevice
    {
        /// <summary>
        /// -1 means the firmware version has not been received yet.
        /// </summary>
        private int _firmwareVersion = -1;
        private int _firmwareRevision = -1;
        private int _deviceTime;
        private TimeSpan _toSystemTimeShift;

        private CDeviceStatusRecord _statusRecord;
        private bool _isMeasureCycleEnabled;

        private CFirmwareBuffer _firmwareBuffer;

        //Список всех параметров, которые прибор возвращает. 
        //Чтобы не придумывать способ записи для каждого из них (с учетом их числа), для всех создается отдельный объект
        private Dictionary<byte, IDeviceTag> _tags = new Dictionary<byte, IDeviceTag>();

        //Конструктор
        public CDevice()
        {
            //Добавляем возможные параметры, которые являются ushort типом
            _tags.Add(0, new CUshortDeviceTag(0));
            // Tags 0, 1, 2, 9 and 10 are ushort values; getTagValueUshort casts to ushort, so it
            // only works for these tags.
            _tags.Add(1, new CUshortDeviceTag(1));
            _tags.Add(2, new CUshortDeviceTag(2));
            _tags.Add(9, new CUshortDeviceTag(9));
            _tags.Add(10, new CUshortDeviceTag(10));

            //Float
            _tags.Add(3, new CFloatDeviceTag(3));
            _tags.Add(4, new CFloatDeviceTag(4));
            _tags.Add(5, new CFloatDeviceTag(5));
            _tags.Add(6, new CFloatDeviceTag(6));

            //Однобайтовые параметры
            _tags.Add(7, new CByteDeviceTag(7));
            _tags.Add(8, new CByteDeviceTag(8));

            // Tag 11 holds the calibration coefficient table, read back as a list of (A, B) float
            // pairs by the calibration dialog.
            _tags.Add(11, new CFloatTableDeviceTag(11));

            //Массив float
            _tags.Add(12, new CFloatArrayDeviceTag(12));
        }

        //Этот метод возвращает последнее полученное значение параметра
        public object getTagValue(byte tag)
        {
            //Если параметра в списке нет, то возвращаем null
            if (!_tags.ContainsKey(tag))
                return null;

            // Returns null for a known tag that has not received a value yet.
            return _tags[tag].getValue();
        }

        public byte[] getTagValueBytes(byte tag)
        {
            //Если параметра в списке нет, то возвращаем null
            if (!_tags.ContainsKey(tag))
                return null;

            return _tags[tag].getValueBytes();
        }
     
        /// <summary>
        /// Returns null for an unknown tag but "----" for a known tag with no value yet, so callers
        /// can tell the two apart.
        /// </summary>
        public string getTagValueString(byte tag)
        {
            //Если параметра в списке нет, то возвращаем null
            if (!_tags.ContainsKey(tag))
                return null;

            object val = _tags[tag].getValue();

            if (val == null)
                return "----";

            return val.ToString();
        }

        /// <summary>
        /// Data for an unknown tag is dropped silently, so packets with unregistered tags do not
        /// fail.
        /// </summary>
        public void setTagValuefromArray(byte tag, byte[] data)
        {
            if (!_tags.ContainsKey(tag))
                return;

            _tags[tag].setValuefromArray(data);
        }

        /// <summary>
        /// Returns 0 both for an unknown tag and for a tag with no value, so 0 cannot be told apart
        /// from a real zero reading.
        /// </summary>
        public ushort getTagValueUshort(byte tag)
        {
            //Если параметра в списке нет, то возвращаем ноль
            if (!_tags.ContainsKey(tag))
                return 0;

            object val = _tags[tag].getValue();

            if (val == null)
                return 0;

            // Unboxing cast: throws InvalidCastException if the tag holds anything other than a
            // boxed ushort, e.g. a float tag such as 3.
            return (ushort)val;
        }

        public TimeSpan ToSystemTimeShift
        {
            get { return _toSystemTimeShift; }
            set { _toSystemTimeShift = value; }
        }

        public CDeviceStatusRecord StatusRecord 
        {
            get { return _statusRecord; }
            set { _statusRecord = value; }
        }

        public int FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }

        public int FirmwareRevision
        {
            get { return _firmwareRevision; }
            set { _firmwareRevision = value; }
        }

        public int DeviceTime
        {
            get { return _deviceTime; }
            set { _deviceTime = value; }
        }

        public bool IsMeasureCycleEnabled
        {
            get { return _isMeasureCycleEnabled; }
            set { _isMeasureCycleEnabled = value; }
        }

        /// <summary>
        /// Created lazily on first access, so it never returns null.
        /// </summary>
        public CFirmwareBuffer FirmwareBuffer
        {
            get
            {
                //Создать буфер для прошивки, если он еще не создан
                if (_firmwareBuffer == null)
                    _firmwareBuffer = new CFirmwareBuffer();

                return _firmwareBuffer;
            }
        }

        //Время последнего сообщения Статуса
        DateTime _lastStatusMessageTime = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means no status message has arrived yet.
        /// </summary>
        public DateTime LastStatusMessageTime
        {
            get { return _lastStatusMessageTime; }
            set { _lastStatusMessageTime = value; }
        }

        //Открыт ли порт
        private bool _isPortOpened;
        public bool isPortOpened
        {
            get { return _isPortOpened; }
            set { _isPortOpened = value; }
        }
    }
}
