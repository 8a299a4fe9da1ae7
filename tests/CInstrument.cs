/*
 * Emulates the instrument for tests. It opens a POSIX pseudo-terminal and hands its slave path to
 * a CComPortAdapter that is bound to a fresh CModel. Every message-bus message with codes 0 to 7
 * is recorded for later assertions. Frames are written to and read from the master side with the
 * protocol's own CRC and COBS coding. Tests run one at a time because the bus is a single shared
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Koercitimeter.Adapter;
using Koercitimeter.Common;
using Koercitimeter.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Koercitimeter.Tests
{
    /// <summary>
    /// Plays the instrument on the master side of a pseudo-terminal whose slave side the program
    /// opens as its COM port; the program's objects are joined as CMainController joins them.
    /// </summary>
    public class CInstrument : IDisposable
    {
        /// <summary>
        /// These libc calls need a system with POSIX pseudo-terminals.
        /// </summary>
        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, UIntPtr count, int timeout);

        /// <summary>
        /// Field order and sizes must match the C pollfd struct that poll fills in through the ref.
        /// </summary>
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        /// <summary>
        /// Stays 0 when the constructor is told not to open a port; Dispose relies on that.
        /// </summary>
        private int _master;
        /// <summary>
        /// Bytes already read but not yet returned, because one read can take in more than one
        /// frame.
        /// </summary>
        private List<byte> _received = new List<byte>();
        /// <summary>
        /// Recorded bus messages in arrival order; both the handlers and messages lock it, because
        /// tests poll it with waitFor while messages arrive.
        /// </summary>
        private List<KeyValuePair<int, object>> _messages = new List<KeyValuePair<int, object>>();
        /// <summary>
        /// The token for code N sits at index N, which is the order Dispose unsubscribes in.
        /// </summary>
        private List<object> _tokens = new List<object>();

        public string PortName;
        public CModel Model = new CModel();
        public CComPortAdapter Adapter = new CComPortAdapter();

        public CInstrument(bool openPort = true)
        {
            // Subscribing before openPort means the port-state message sent on opening is recorded
            // too.
            for (int code = 0; code <= 7; code++)
            {
                // The copy gives each lambda its own code, because a for loop variable is shared
                // by all iterations.
                int c = code;
                _tokens.Add(CMessageBus.getInstance().subscribeToMessage(c, (arg) => { lock (_messages) _messages.Add(new KeyValuePair<int, object>(c, arg)); }));
            }

            Adapter.setModel(Model);
            // With openPort false there is no terminal, so PortName stays null and readFrame must
            // not be used.
            if (!openPort)
                return;

            // O_RDWR | O_NOCTTY
            _master = posix_openpt(2 | 0x100);
            // grantpt and unlockpt must both succeed before the program can open the slave path.
            Assert.True(_master >= 0 && grantpt(_master) == 0 && unlockpt(_master) == 0);
            // ptsname returns a pointer to a static buffer, so the path is copied into a string
            // right away.
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            Adapter.openPort(PortName);
        }

        public CDevice Device { get { return Model.getActiveDevice(); } }

        public List<object> messages(int code)
        {
            lock (_messages)
                return _messages.Where(m => m.Key == code).Select(m => m.Value).ToList();
        }

        /// <summary>
        /// Polls every 10 ms for up to 3 s. It then asserts once more, so a timeout fails the test
        /// instead of passing silently.
        /// </summary>
        public static void waitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(3);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// No framing is added, so tests can send broken, split or joined frames.
        /// </summary>
        public void writeRaw(params byte[] bytes)
        {
            write(_master, bytes, (IntPtr)bytes.Length);
        }

        //Ответ прибора: команда, данные, CRC младшим байтом вперед, COBS и 0
        public static byte[] frame(byte command, params byte[] data)
        {
            // Layout is command, data, then two CRC bytes. The CRC covers everything except those
            // two bytes, so frame(16, 1, 0) codes {16, 1, 0, lo, hi}, and the zero splits it into
            // two COBS blocks.
            byte[] message = new byte[data.Length + 3];
            message[0] = command;
            Buffer.BlockCopy(data, 0, message, 1, data.Length);
            ushort crc = CMessageHelper.getCrc(message, message.Length - 2);
            message[message.Length - 2] = (byte)(crc & 0xff);
            message[message.Length - 1] = (byte)(crc >> 8);
            return CMessageHelper.getEncodedData(message);
        }

        public void reply(byte command, params byte[] data)
        {
            writeRaw(frame(command, data));
        }

        //Следующий кадр с линии вместе с нулевым байтом; null, если за время ожидания его нет
        public byte[] readFrame(int timeout = 3000)
        {
            // One deadline is shared by all partial reads of a frame.
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            byte[] buffer = new byte[256];
            // A zero left over from an earlier read returns the next frame without touching the
            // line.
            while (!_received.Contains(0))
            {
                int left = (int)(end - DateTime.Now).TotalMilliseconds;
                PollFd fd = new PollFd { fd = _master, events = 1 };
                // events 1 is POLLIN; checking revents ignores wakeups that bring only a hangup or
                // an error.
                if (left <= 0 || poll(ref fd, (UIntPtr)1, left) <= 0 || (fd.revents & 1) == 0)
                    return null;
                int n = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                    return null;
                _received.AddRange(buffer.Take(n));
            }
            // The frame ends at the first zero, and everything after it stays buffered for the
            // next call.
            int index = _received.IndexOf(0);
            byte[] result = _received.Take(index + 1).ToArray();
            _received.RemoveRange(0, index + 1);
            return result;
        }

        //Ждет команду с линии, проверяет ее код и CRC и возвращает поле данных
        public byte[] expect(byte command)
        {
            byte[] raw = readFrame();
            Assert.NotNull(raw);
            // The closing zero is stripped first because the decoder takes frames without it; then
            // the CRC of all but the last two bytes must equal those bytes, low byte first.
            byte[] message = CMessageHelper.getDecodedData(raw.Take(raw.Length - 1).ToArray());
            ushort crc = CMessageHelper.getCrc(message, message.Length - 2);
            Assert.Equal(command, message[0]);
            Assert.Equal(new byte[] { (byte)(crc & 0xff), (byte)(crc >> 8) }, message.Skip(message.Length - 2).ToArray());
            return message.Skip(1).Take(message.Length - 3).ToArray();
        }

        public void expectNothing()
        {
            // Only 300 ms are watched, so a frame sent later would go unnoticed.
            Assert.Null(readFrame(300));
        }

        public void Dispose()
        {
            for (int code = 0; code <= 7; code++)
                CMessageBus.getInstance().unsubscribeFromMessage(code, _tokens[code]);
            Adapter.closePort();
            // Skips the close when no terminal was opened and _master is still 0.
            if (_master > 0)
                close(_master);
        }
    }
}
