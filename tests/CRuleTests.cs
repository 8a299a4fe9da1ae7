/*
 * Checks the rules the program keeps on the edges of its input. The line reader drops bad frames,
 * joins split frames and separates frames that arrive together. Device tags keep old values on
 * short replies, a calibration's X is the mean of its records, and bus unsubscription removes only
 * the given handler. Opening a missing port reports an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Koercitimeter.Common;
using Koercitimeter.Model;
using Xunit;

namespace Koercitimeter.Tests
{
    public class CRuleTests
    {
        [Fact]
        public void framesAreCutWholeAndBadOnesIgnored()
        {
            using (CInstrument instrument = new CInstrument())
            {
                // An empty frame, a frame that is not COBS, a command with the high bit set, a
                // version reply with a wrong CRC and one too short for its handler.
                byte[] notCobs = CInstrument.frame(16, 1, 2);
                // Raising the first code byte makes the block lengths disagree with the frame, so
                // it cannot decode cleanly.
                notCobs[0]++;
                instrument.writeRaw(0x00);
                instrument.writeRaw(notCobs);
                instrument.writeRaw(CInstrument.frame(0x81, 3, 0, 7, 0));
                instrument.writeRaw(CMessageHelper.getEncodedData(new byte[] { 1, 3, 0, 7, 0, 0x1B, 0xB5 }));
                // This frame is well formed, but its two data bytes are too few for a version
                // reply.
                instrument.reply(1, 3, 0);
                instrument.expectNothing();
                // None of these frames led to a time request or set a version, so the default -1
                // remains.
                Assert.Equal(-1, instrument.Device.FirmwareVersion);
                Assert.Empty(instrument.messages(MessageCode.MEASURE_DATA_RECEIVED));

                byte[] version = CInstrument.frame(1, 3, 0, 7, 0);
                // Half a frame followed by the rest after a pause must still be joined into one
                // frame and handled.
                instrument.writeRaw(version.Take(3).ToArray());
                Thread.Sleep(100);
                instrument.writeRaw(version.Skip(3).ToArray());
                instrument.expect(3);
                Assert.Equal(3, instrument.Device.FirmwareVersion);

                // Two frames in one write must both be handled, each giving one tuning message.
                instrument.writeRaw(CInstrument.frame(16, 1, 0).Concat(CInstrument.frame(16, 2, 0)).ToArray());
                CInstrument.waitFor(() => instrument.messages(MessageCode.MEASURE_DATA_RECEIVED).Count == 2);
            }
        }

        [Fact]
        public void deviceTagsParseRepliesAndKeepOldValuesOnShortOnes()
        {
            CDevice device = new CDevice();
            // The first array byte is the tag itself, as in a parameter reply, and 0x39 0x30 is
            // 12345.
            device.setTagValuefromArray(0, new byte[] { 0, 0x39, 0x30 });
            // A reply too short for the tag's type keeps the earlier value; the same holds for
            // tags 4 and 7 below.
            device.setTagValuefromArray(0, new byte[] { 0, 0x01 });
            device.setTagValuefromArray(4, new byte[] { 4, 0x00, 0x00, 0xC0, 0x3F });
            device.setTagValuefromArray(4, new byte[] { 4, 0x00, 0x00, 0x20 });
            device.setTagValuefromArray(7, new byte[] { 7, 200 });
            device.setTagValuefromArray(7, new byte[] { 7 });
            // Two floats and two spare bytes: the spare bytes are too few for a third float, so
            // the list holds 1.5 and 2.5.
            device.setTagValuefromArray(12, new byte[] { 12, 0x00, 0x00, 0xC0, 0x3F, 0x00, 0x00, 0x20, 0x40, 0x01, 0x02 });
            device.setTagValuefromArray(20, new byte[] { 20, 1, 2, 3 });

            Assert.Equal(12345, device.getTagValueUshort(0));
            Assert.Equal(1.5f, device.getTagValue(4));
            Assert.Equal("200", device.getTagValueString(7));
            Assert.Equal(new List<float> { 1.5f, 2.5f }, (List<float>)device.getTagValue(12));
            // An unknown tag gives null as a string and 0 as a number.
            Assert.Null(device.getTagValueString(20));
            Assert.Equal(0, device.getTagValueUshort(20));
        }

        [Fact]
        public void calibrationXIsTheMeanOfItsRecords()
        {
            CCalibrationRecord record = new CCalibrationRecord();
            record.X = 5;
            // With no records, X becomes 0 instead of keeping the 5 set above.
            record.updateX();
            Assert.Equal(0.0, record.X);

            record.DataRecords.Add(new CDataRecord(1, DateTime.Now, 2));
            record.DataRecords.Add(new CDataRecord(1, DateTime.Now, 4));
            record.updateX();
            // The mean of 2 and 4 is 3.
            Assert.Equal(3.0, record.X);
        }

        [Fact]
        public void unsubscribedHandlerNoLongerRuns()
        {
            CMessageBus bus = CMessageBus.getInstance();
            List<string> calls = new List<string>();
            // Code 100 lies outside the 0 to 7 range that CInstrument records.
            object first = bus.subscribeToMessage(100, (arg) => calls.Add("first " + arg));
            object second = bus.subscribeToMessage(100, (arg) => calls.Add("second " + arg));

            bus.unsubscribeFromMessage(100, first);
            bus.sendMessage(100, "a");
            bus.unsubscribeFromMessage(100, second);
            bus.sendMessage(100, "b");

            // Removing one token leaves the other handler working, and after both are gone "b"
            // reaches no one.
            Assert.Equal(new[] { "second a" }, calls);
        }

        [Fact]
        public void openingAMissingPortReportsAnError()
        {
            // Built without a terminal, so Dispose has no master descriptor to close.
            using (CInstrument instrument = new CInstrument(false))
            {
                instrument.Adapter.openPort("/dev/no-such-port");
                Assert.False(instrument.Device.isPortOpened);
                Assert.StartsWith("Open port error", (string)instrument.messages(MessageCode.ERROR_MESSAGE).Single());
            }
        }
    }
}
