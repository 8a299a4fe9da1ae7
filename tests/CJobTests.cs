/*
 * Drives whole request and reply exchanges between the program and the emulated instrument.
 * Commands start through CMessageDecoder, and replies are written as the instrument would write
 * them. Tests then check the frames on the line, the device state in the model and the bus
 * messages. The connect test shows the chain in which each reply triggers the next request:
 * version, time set, time read, then parameters tag by tag. The firmware test shows erase, then
 * parts and blocks each acknowledged by echo, then size and CRC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Koercitimeter.Adapter;
using Koercitimeter.Common;
using Koercitimeter.Model;
using Xunit;

namespace Koercitimeter.Tests
{
    public class CJobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own terminal and
        /// recorders, and Dispose releases them.
        /// </summary>
        private CInstrument _instrument = new CInstrument();

        public void Dispose()
        {
            _instrument.Dispose();
        }

        [Fact]
        public void connectReadsVersionClockAndParameters()
        {
            Assert.True(_instrument.Device.isPortOpened);
            // The port was opened in the constructor, so exactly one state message carrying the
            // port name is expected.
            Assert.Equal(_instrument.PortName, _instrument.messages(MessageCode.COMPORT_STATE_CHANGED).Single());

            CMessageDecoder.sendGetVersionCommand();
            // Command 1 with no data plus two non-zero CRC bytes gives three bytes after the code
            // byte, hence code 4 and the closing zero.
            Assert.Equal(new byte[] { 0x04, 0x01, 0x7E, 0x80, 0x00 }, _instrument.readFrame());

            // Bytes 3,0 and 7,0 become version 3 and revision 7; the program then sends command 3
            // with its clock.
            _instrument.reply(1, 3, 0, 7, 0);
            byte[] time = _instrument.expect(3);
            Assert.Equal(3, _instrument.Device.FirmwareVersion);
            Assert.Equal(7, _instrument.Device.FirmwareRevision);
            // The time is counted on the local clock, as encodeTime counts it, and may be up to 5
            // s old by the time it is checked.
            int now = (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.InRange(BitConverter.ToInt32(time, 0), now - 5, now);

            _instrument.reply(3, time);
            Assert.Empty(_instrument.expect(2));

            // 1700000000 is sent little-endian; the program stores it and starts the parameter
            // reads with command 5 and tag 0.
            _instrument.reply(2, BitConverter.GetBytes(1700000000));
            Assert.Equal(new byte[] { 0 }, _instrument.expect(5));
            Assert.Equal(1700000000, _instrument.Device.DeviceTime);

            // Tag 3 carries 00 00 C0 3F, the float 1.5; tag 9 carries 0x3039, which is 12345. Tag
            // 11 carries four floats, 1.5, 2.5, 12.5 and 1.0, which pair up into two points. All
            // other tags are answered with no value.
            for (byte tag = 0; tag <= 12; tag++)
            {
                if (tag == 3)
                    _instrument.reply(5, 3, 0x00, 0x00, 0xC0, 0x3F);
                else if (tag == 9)
                    _instrument.reply(5, 9, 0x39, 0x30);
                else if (tag == 11)
                    _instrument.reply(5, 11, 0x00, 0x00, 0xC0, 0x3F, 0x00, 0x00, 0x20, 0x40, 0x00, 0x00, 0x48, 0x41, 0x00, 0x00, 0x80, 0x3F);
                else
                    _instrument.reply(5, tag);

                // Each reply makes the program ask for the next tag; after tag 12 it asks for
                // nothing more.
                if (tag < 12)
                    Assert.Equal(new byte[] { (byte)(tag + 1) }, _instrument.expect(5));
            }
            _instrument.expectNothing();

            Assert.Equal((ushort)12345, _instrument.Device.getTagValue(9));
            Assert.Equal(1.5f, _instrument.Device.getTagValue(3));
            Assert.Equal(new[] { new KeyValuePair<float, float>(1.5f, 2.5f), new KeyValuePair<float, float>(12.5f, 1f) },
                (List<KeyValuePair<float, float>>)_instrument.Device.getTagValue(11));
        }

        [Fact]
        public void measurementArrivesAsDataRecord()
        {
            CMessageDecoder.sendWorkModeCommand(2);
            // The work mode is sent as command 8 with a single byte.
            Assert.Equal(new byte[] { 2 }, _instrument.expect(8));

            // Layout is time 0x6553F100 (1700000000) little-endian, device ID 5, then the float
            // 12.5; the time decodes to 22:13:20 on 14 Nov 2023 without any time-zone shift.
            _instrument.reply(6, 0x00, 0xF1, 0x53, 0x65, 5, 0x00, 0x00, 0x48, 0x41);
            // The record reaches the bus only after the program has read the line, so the test
            // waits for it.
            CInstrument.waitFor(() => _instrument.messages(MessageCode.MEASURE_DATA_RECEIVED).Count == 1);
            CDataRecord record = (CDataRecord)_instrument.messages(MessageCode.MEASURE_DATA_RECEIVED)[0];
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), record.MeasureTime);
            Assert.Equal(5, record.DeviceID);
            Assert.Equal(12.5f, record.Value);
        }

        [Fact]
        public void deviceStatusIsStoredAndAsksForUnknownVersion()
        {
            // Device 2 with the 16-bit values 3300 and 12000, which are stored as 3.3 and 12.0.
            // The firmware version is still unknown, so the program asks for it with command 1.
            _instrument.reply(7, 0x00, 0xF1, 0x53, 0x65, 2, 0xE4, 0x0C, 0xE0, 0x2E);
            Assert.Empty(_instrument.expect(1));
            CDeviceStatusRecord status = _instrument.Device.StatusRecord;
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), status.MeasureTime);
            Assert.Equal(2, status.DeviceID);
            Assert.Equal(3.3f, status.BatteryVoltage);
            Assert.Equal(12.0f, status.ExternalVoltage);
            Assert.InRange(_instrument.Device.LastStatusMessageTime, DateTime.Now.AddSeconds(-5), DateTime.Now);

            // Once a version is known, the same status brings no request.
            _instrument.Device.FirmwareVersion = 3;
            _instrument.reply(7, 0x00, 0xF1, 0x53, 0x65, 2, 0xE4, 0x0C, 0xE0, 0x2E);
            _instrument.expectNothing();
        }

        [Fact]
        public void parameterWriteSendsTagAndValue()
        {
            CMessageDecoder.writeParameter(3, BitConverter.GetBytes(2.5f));
            // The tag comes first, then the value bytes; 2.5f is 00 00 20 40 little-endian.
            Assert.Equal(new byte[] { 3, 0x00, 0x00, 0x20, 0x40 }, _instrument.expect(4));
        }

        [Theory]
        [InlineData(300, 0xDE0E57CEu)]
        [InlineData(512, 0x0F498B0Eu)]
        public void firmwareUpdateSendsEveryPartThenSizeAndCrc(int size, uint crc)
        {
            byte[] image = Enumerable.Range(0, size).Select(i => (byte)((i * 7 + 3) % 256)).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            // The image is loaded into the device's buffer before the temporary file is deleted.
            _instrument.Device.FirmwareBuffer.readFirmwareFile(path);
            File.Delete(path);

            CMessageDecoder.sendEraseMemoryCommand();
            Assert.Empty(_instrument.expect(83));
            // Answering the erase starts the write of block 0, part 0.
            _instrument.reply(83);

            for (int block = 0; block <= 1; block++)
            {
                for (int part = 0; part <= 15; part++)
                {
                    byte[] expected = new byte[16];
                    // Each part holds 16 bytes from offset block*256+part*16, zero-filled past the
                    // image's end. With size 300, block 1 part 2 starts at 288 and has 12 image
                    // bytes, and part 3 starts at 304 and is all zeros.
                    int start = block * 256 + part * 16;
                    if (start < image.Length)
                        Array.Copy(image, start, expected, 0, Math.Min(16, image.Length - start));
                    byte[] data = _instrument.expect(80);
                    Assert.Equal(new byte[] { (byte)block, 0, (byte)part }.Concat(expected), data);
                    // Echoing block, 0 and part acknowledges the part and brings the next one.
                    _instrument.reply(80, data.Take(3).ToArray());
                }
                Assert.Equal(new byte[] { (byte)block, 0 }, _instrument.expect(81));
                _instrument.reply(81, (byte)block, 0);
            }

            // After the last block come the size and the image CRC-32, both little-endian;
            // answering with status 0 makes the program ask for the version again.
            Assert.Equal(BitConverter.GetBytes(size).Concat(BitConverter.GetBytes(crc)), _instrument.expect(82));
            _instrument.reply(82, 0);
            Assert.Empty(_instrument.expect(1));
            // The block total in the log is size/256 in integer division: 1 for 300 bytes and 2
            // for 512.
            Assert.Equal(new object[] { "Память очищена.", "Записан блок 0/" + size / 256, "Записан блок 1/" + size / 256, "Обновление завершено." },
                _instrument.messages(MessageCode.DIALOG_LOG_MESSAGE));
        }

        [Fact]
        public void tuningDataArrivesAsSamples()
        {
            // Pairs of bytes are read as little-endian 16-bit samples, 1 and 0x200; the unpaired
            // 0xFF is dropped.
            _instrument.reply(16, 0x01, 0x00, 0x00, 0x02, 0xFF);
            CInstrument.waitFor(() => _instrument.messages(MessageCode.MEASURE_DATA_RECEIVED).Count == 1);
            Assert.Equal(new List<ushort> { 1, 0x200 }, (List<ushort>)_instrument.messages(MessageCode.MEASURE_DATA_RECEIVED)[0]);
        }

        [Fact]
        public void portLogShowsFramesBothWays()
        {
            CMessageDecoder.sendGetVersionCommand();
            _instrument.readFrame();
            // The outgoing frame is written back unchanged, so the log gets one line per
            // direction: > for sent and < for received, each byte in hex followed by a space.
            _instrument.writeRaw(0x04, 0x01, 0x7E, 0x80, 0x00);
            CInstrument.waitFor(() => _instrument.messages(MessageCode.COMPORT_DATA_MESSAGE).Count == 2);
            Assert.Equal(new object[] { "> 04 01 7E 80 00 ", "< 04 01 7E 80 00 " }, _instrument.messages(MessageCode.COMPORT_DATA_MESSAGE));
        }

        [Fact]
        public void closeStopsSending()
        {
            _instrument.Adapter.closePort();
            Assert.False(_instrument.Device.isPortOpened);
            // Closing sends a second state message with the same name, and later sends reach the
            // line no more.
            Assert.Equal(new object[] { _instrument.PortName, _instrument.PortName }, _instrument.messages(MessageCode.COMPORT_STATE_CHANGED));

            CMessageDecoder.sendGetVersionCommand();
            _instrument.expectNothing();
        }
    }
}
