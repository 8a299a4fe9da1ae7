/*
 * Splits an incoming byte stream into zero-terminated frames, logs each raw frame to the message
 * bus, decodes it through CMessageHelper, checks its trailing CRC and dispatches on the first byte
 * to a handler. Handlers update the model's active device, post bus notifications and often send
 * the next request, so device replies drive chains: version, then set time, then get time, then
 * parameters 0 to 12, and for firmware: erase, then 16 parts per block, then block write, then the
 * next block, then update, then version. Handlers dereference _model, so setModel must be called
 * before decode receives data.
 */
namespace Koercitimeter.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Koercitimeter.Model;
    using Koercitimeter.Common;

    public class CMessageDecoder
    {
        /// <summary>
        /// Source of the active device that handlers read and update.
        /// </summary>
        private CModel _model;
        /// <summary>
        /// Holds bytes received but not yet ended by a zero terminator, so a frame split across
        /// calls is joined.
        /// </summary>
        private List<byte> _buffer = new List<byte>();
        /// <summary>
        /// Static, so the static send methods reach it without an instance, and the last
        /// setSendDataAction call from any instance wins.
        /// </summary>
        private static Action<byte, byte[]> _sendDataAction;

        public void decode(byte[] data)
        {
            if (data == null) return;
            if (data.Length == 0) return;
            // The lock stops appends and frame extraction from interleaving if decode is called
            // from several threads.
            lock (_buffer)
            {

                _buffer.AddRange(data);
                // Example: buffer [11 22 00 33] gives index 2, so frame [11 22] is decoded, [11 22
                // 00] is logged, and [33] waits for the next chunk.
                int index = _buffer.IndexOf(0);
                while (index>=0)
                {
                    byte[] msgDecData = new byte[index];
                    _buffer.CopyTo(0, msgDecData, 0, index);
                    byte[] msgData = new byte[index + 1];
                    _buffer.CopyTo(0, msgData, 0, index + 1);
                    addDataLog(msgData, false);
                    decodeSubMessage(msgDecData);
                    // Removing the terminator too lets the next IndexOf find the following frame.
                    _buffer.RemoveRange(0, index+1);
                    index = _buffer.IndexOf(0);
                }

            }
        }

        public void setModel(CModel model)
        {
            _model = model;
        }

        public void setSendDataAction(Action<byte, byte[]> sendDataAction)
        {
            _sendDataAction = sendDataAction;
        }

        /// <summary>
        /// Expects a frame without its zero terminator.
        /// </summary>
        public void decodeSubMessage(byte[] data)
        {

            if (data == null) return;
            if (data.Length < 1) return;
            byte[] decodedData = CMessageHelper.getDecodedData(data);
            // At least a command byte plus two CRC bytes is required.
            if (decodedData==null||decodedData.Length<3) 
                return;

            int l = decodedData.Length;
            
            byte command = decodedData[0];

            // Frames with the high bit of the command byte set are ignored.
            if ((command & 0x80) == 0x80) return;
            command &= 0x7f;

            ushort crc1 = decodedData[l - 1];
            ushort crc2 = decodedData[l - 2];
            ushort crc = CMessageHelper.getCrc(decodedData, l-2);
            // The CRC travels low byte first; a frame whose CRC does not match is dropped.
            if (crc != (crc2 | (crc1 << 8))) return;

            // Example: l = 6 is [cmd, a, b, c, crcLo, crcHi]; the CRC covers the first 4 bytes and
            // subData is [a, b, c].
            byte[] subData = new byte[l - 3];
            System.Buffer.BlockCopy(decodedData, 1, subData, 0, l - 3);

            if (command == 1)
            {
                onGetVersionCommand(subData);
            }
            else if (command == 2)
            {
                onGetTimeCommand(subData);
            }
            else if (command == 3)
            {
                onSetTimeCommand(subData);
            }
            else if (command == 4)
            {
                onWriteParameter(subData);
            }
            else if (command == 5)
            {
                onReadParameter(subData);
            }
            else if (command == 6)
            {
                onMeasureData(subData);
            }
            else if (command == 7)
            {
                onDeviceStatus(subData);
            }
            else if (command == 8)
            {
                onWorkModeCommand(subData);
            }
            else if (command == 9)
            {
                onKeyboardStatus(subData);
            }
            else if (command == 16)
            {
                onTuningDataCommand(subData);
            }
            else if (command == 80)
            {
                onSendDataBlockCommand(subData);
            }
            else if (command == 81)
            {
                onWriteDataBlockCommand(subData);
            }
            else if (command == 82)
            {
                onUpdateFirmwareCommand(subData);
            }
            else if (command == 83)
            {
                onEraseMemoryCommand(subData);
            }

        }

        /// <summary>
        /// Formats bytes as hex with a direction prefix, for example "&lt; 01 A2 00 " for an
        /// incoming frame; the logged frame includes its terminator.
        /// </summary>
        void addDataLog(byte[] data, bool isOutgoingPacket)
        {
            StringBuilder sb = new StringBuilder();
            if (isOutgoingPacket)
            {
                sb.Append("> ");
            }
            else
            {
                sb.Append("< ");
            }
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i].ToString("X2") + " ");
            }
            CMessageBus.getInstance().sendMessage(MessageCode.COMPORT_DATA_MESSAGE, sb.ToString());
        }

        /// <summary>
        /// Does nothing until setSendDataAction has supplied a sender.
        /// </summary>
        public static void sendCommand(byte commandCode, byte[] data)
        {
            if (_sendDataAction != null)
                _sendDataAction(commandCode, data);
        }

        public static void sendGetVersionCommand()
        {
            sendCommand(1, null);
        }

        /// <summary>
        /// Payload is two 16-bit values, version then revision, in BitConverter's byte order.
        /// </summary>
        public void onGetVersionCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 4) return;

            ushort version =  BitConverter.ToUInt16(data, 0);
            ushort revision = BitConverter.ToUInt16(data, 2);

            CDevice activeDevice = _model.getActiveDevice();
            if (activeDevice == null)
                return;
            activeDevice.FirmwareVersion = version;
            activeDevice.FirmwareRevision = revision;

            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);

            // Setting the device clock next continues the start-up chain.
            sendSetTimeCommand(DateTime.Now);
        }

        public static void sendGetTimeCommand()
        {
            sendCommand(2, null);
        }

        public void onGetTimeCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 4) return;

            // The device time arrives as a 32-bit value that CMessageHelper converts to a
            // DateTime.
            int deviceTime = BitConverter.ToInt32(data, 0);

            CDevice activeDevice = _model.getActiveDevice();
            if (activeDevice == null)
                return;
            activeDevice.DeviceTime = deviceTime;

            DateTime deviceDateTime = CMessageHelper.decodeTime(deviceTime);
            // Device clock minus the PC clock, so a positive shift means the device is ahead.
            activeDevice.ToSystemTimeShift = deviceDateTime - DateTime.Now;

            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);

            // Starts the parameter read chain at tag 0.
            readParameter(0);
        }

        public static void sendSetTimeCommand(DateTime time)
        {
            int t = CMessageHelper.encodeTime(time);
            sendCommand(3, BitConverter.GetBytes(t));
        }

        /// <summary>
        /// Only the payload length is checked; the reply is followed by reading the clock back.
        /// </summary>
        public void onSetTimeCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 4) return;

            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);

            sendGetTimeCommand();
        }

        /// <summary>
        /// Example: tag 3 with [AA BB] sends [03 AA BB]; data must not be null.
        /// </summary>
        public static void writeParameter(byte tag, byte[] data)
        {
            byte[] d = new byte[data.Length + 1];
            d[0] = tag;
            System.Buffer.BlockCopy(data, 0, d, 1, data.Length);
            sendCommand(4, d);
        }

        public void onWriteParameter(byte[] data)
        {
            if (data == null) return;
        }

        public static void readParameter(byte tag)
        {
            sendCommand(5, new byte[] { tag });
        }

        /// <summary>
        /// The whole payload, including the leading tag byte, is passed to the device.
        /// </summary>
        public void onReadParameter(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 1) return;

            byte parameter = data[0];

            CDevice activeDevice = _model.getActiveDevice();
            if (activeDevice == null)
                return;
            activeDevice.setTagValuefromArray(parameter, data);

            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);
            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_TAGS_CHANGED, null);

            // Each reply requests the next tag, so tags 0 to 12 are read one at a time, 13 reads
            // in all, and the chain stops after tag 12.
            int maxParameter = 12;
            if (parameter < maxParameter)
                readParameter((byte)(parameter + 1));
        }

        public void onMeasureData(byte[] data)
        {
            if (data == null) return;
            // Layout: 4-byte time, 1-byte block, 4-byte float, 9 bytes in all.
            if (data.Length < 9) return;
            int k = 0;
            int timeTag = BitConverter.ToInt32(data, k);
            k += 4;
            DateTime time = CMessageHelper.decodeTime(timeTag);
            byte block = data[k++];
            float value = BitConverter.ToSingle(data, k);
            k += 4;

            CDataRecord rec = new CDataRecord(block, time, value);

            CMessageBus.getInstance().sendMessage(MessageCode.MEASURE_DATA_RECEIVED, rec);
        }

        public void onDeviceStatus(byte[] data)
        {
            if (data == null) return;
            // Layout: 4-byte time, 1-byte id, two 16-bit voltages, 9 bytes in all.
            if (data.Length < 9) return;
            CDeviceStatusRecord rec = new CDeviceStatusRecord();
            int k = 0;
            int timeTag = BitConverter.ToInt32(data, k);
            rec.MeasureTime = CMessageHelper.decodeTime(timeTag);
            k += 4;
            rec.DeviceID = data[k++];
            ushort batteryTag = BitConverter.ToUInt16(data, k);
            // Raw values are divided by 1000, so 3700 becomes 3.7.
            rec.BatteryVoltage = batteryTag / 1000.0f;
            k += 2;
            ushort externalTag = BitConverter.ToUInt16(data, k);
            rec.ExternalVoltage = externalTag / 1000.0f;
            k += 2;

            CDevice activeDevice = _model.getActiveDevice();
            if (activeDevice == null)
                return;
            activeDevice.StatusRecord = rec;
            activeDevice.LastStatusMessageTime = DateTime.Now;

            CMessageBus.getInstance().sendMessage(MessageCode.DEVICE_INFO_CHANGED, null);

            // A negative firmware version makes the status message start the version, time and
            // parameter chain.
            if (activeDevice.FirmwareVersion < 0)
                sendGetVersionCommand();
        }

        public static void sendWorkModeCommand(byte mode)
        {
            byte[] data = new byte[] { mode };
            sendCommand(8, data);
        }
        public void onWorkModeCommand(byte[] data) { }

        
        public void onKeyboardStatus(byte[] data) { }

        public void onTuningDataCommand(byte[] data)
        {
            if (data == null) return;
            List<ushort> tuningData = new List<ushort>();
            // Integer division drops an odd trailing byte, so 5 bytes give 2 values.
            int l = data.Length / 2;
            for (int i = 0; i < l; i++)
            {
                ushort value = BitConverter.ToUInt16(data, i * 2);
                tuningData.Add(value);
            }
            // Posted under the same code as measurement records, but as a List<ushort>, so
            // subscribers must check the payload type.
            CMessageBus.getInstance().sendMessage(MessageCode.MEASURE_DATA_RECEIVED, tuningData);
        }

        /// <summary>
        /// Payload is [blockLo blockHi part data...] for the 16-bit block number.
        /// </summary>
        public static void sendSendDataBlockCommand(ushort blockNumber, byte partNumber, byte[] data)
        {
            byte[] sendData = new byte[3 + data.Length];
            int k = 0;
            System.Buffer.BlockCopy(BitConverter.GetBytes(blockNumber), 0, sendData, k, 2);
            k += 2;
            sendData[k++] = partNumber;
            System.Buffer.BlockCopy(data, 0, sendData, k, data.Length);
            sendCommand(80, sendData);
        }
        public void onSendDataBlockCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 3) return;
            ushort blockNumber = BitConverter.ToUInt16(data, 0);
            byte nextPartNumber = data[2];
            // Parts run 0 to 15; after the device acknowledges part 15, it is told to write the
            // whole block.
            if (nextPartNumber < 15)
            {
                nextPartNumber++;
                byte[] nextData = _model.getActiveDevice().FirmwareBuffer.getFirmwareData(blockNumber, nextPartNumber);
                sendSendDataBlockCommand(blockNumber, nextPartNumber, nextData);
            }
            else
            {
                sendWriteDataBlockCommand(blockNumber);
            }
        }

        public static void sendWriteDataBlockCommand(ushort blockNumber)
        {
            sendCommand(81, BitConverter.GetBytes(blockNumber));
        }
        /// <summary>
        /// The device acknowledges a written block with its number; the next block starts at part
        /// 0.
        /// </summary>
        public void onWriteDataBlockCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 2) return;
            CFirmwareBuffer fb = _model.getActiveDevice().FirmwareBuffer;
            // Integer division, so a 1000-byte buffer reports 3.
            ushort totalBlockCount = (ushort)(fb.getSize() / 256);
            ushort blockNumber = BitConverter.ToUInt16(data, 0);
            CMessageBus.getInstance().sendMessage(MessageCode.DIALOG_LOG_MESSAGE, "Записан блок " + blockNumber.ToString() + "/" + totalBlockCount.ToString());

            // Example with size 1000: after block 2, 768 < 1000, so block 3 is sent; after block
            // 3, 1024 ≥ 1000, so the update command follows.
            if ((blockNumber + 1) * 256 < fb.getSize())
            {
                blockNumber++;
                byte[] arr = fb.getFirmwareData(blockNumber, 0);
                sendSendDataBlockCommand(blockNumber, 0, arr);
            }
            else
            {
                sendUpdateFirmwareCommand(fb.getSize(), fb.getCrc());
            }
        }

        /// <summary>
        /// Payload is the 4-byte size followed by the 4-byte CRC.
        /// </summary>
        public static void sendUpdateFirmwareCommand(uint size, uint crc)
        {
            byte[] data = new byte[8];
            int k = 0;
            System.Buffer.BlockCopy(BitConverter.GetBytes(size), 0, data, k, 4);
            k += 4;
            System.Buffer.BlockCopy(BitConverter.GetBytes(crc), 0, data, k, 4);
            sendCommand(82, data);
        }
        public void onUpdateFirmwareCommand(byte[] data)
        {
            if (data == null) return;
            if (data.Length < 1) return;
            CMessageBus.getInstance().sendMessage(MessageCode.DIALOG_LOG_MESSAGE, "Обновление завершено.");
            // A zero status byte re-reads the version so the device info reflects the new
            // firmware.
            byte lastError = data[0];
            if (lastError == 0)
                sendGetVersionCommand();
        }

        public static void sendEraseMemoryCommand()
        {
            sendCommand(83, null);
        }
        /// <summary>
        /// Erasure confirmation starts the upload with block 0, part 0; the payload is not checked.
        /// </summary>
        public void onEraseMemoryCommand(byte[] data)
        {
            CMessageBus.getInstance().sendMessage(MessageCode.DIALOG_LOG_MESSAGE, "Память очищена.");
            byte[] arr = _model.getActiveDevice().FirmwareBuffer.getFirmwareData(0, 0);
            sendSendDataBlockCommand(0, 0, arr);
        }
    }
}
