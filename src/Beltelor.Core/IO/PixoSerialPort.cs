/*
 * Lets callers use the same serial-port calls on every OS. Off macOS each member forwards to a
 * SerialPort built in the constructor, and the settable properties are copied into it only at
 * Open. On macOS the port is the /dev node opened as a FileStream and configured through stty.
 * Reads drain a locked byte queue, calling Pump first. ReadLine keeps its own text buffer on top
 * of ReadExisting. Close and Dispose clear this state so a reopened port starts empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Cross-platform serial port that mirrors the System.IO.Ports.SerialPort calls used here.
    /// On non-macOS platforms it delegates 1:1 to SerialPort. On macOS it opens the BSD /dev
    /// node directly and configures it raw 8-N-1 with stty; received bytes are buffered and
    /// reads poll that buffer instead of blocking.
    /// </summary>
    public sealed partial class PixoSerialPort : IDisposable
    {
        /// <summary>
        /// Evaluated once per process; every member branches on it, so one instance never mixes the
        /// two back ends.
        /// </summary>
        static readonly bool IsMac =
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        readonly string _portName;
        readonly int _baudRate;
        SerialPort _sp;                       // non-Mac only
        FileStream _macStream;                // Mac only (owns the fd)
        /// <summary>
        /// -1 means closed on macOS and is what IsOpen tests; the value is taken from _macStream's
        /// handle, so it is meaningful only while that stream is alive.
        /// </summary>
        int _fd = -1;

        /// <summary>
        /// These values reach the SerialPort only inside Open, so changing them on an open non-Mac
        /// port has no effect until it is reopened; on macOS ReadLine reads ReadTimeout on every
        /// loop.
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public Encoding Encoding { get; set; } = new ASCIIEncoding();
        public string NewLine { get; set; } = "\n";
        public int BaudRate => _baudRate;

        // Mac backing buffers
        readonly byte[] _pumpBuf = new byte[4096];
        /// <summary>
        /// Guards _rx only; _lineBuf is not covered by this lock.
        /// </summary>
        readonly object _rxLock = new object();
        readonly Queue<byte> _rx = new Queue<byte>();
        readonly StringBuilder _lineBuf = new StringBuilder();

        public PixoSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = portName;
            _baudRate = baudRate;
            // On macOS _sp stays null. Anything but 8-N-1 is refused there because MacOpen always
            // configures cs8, no parity and one stop bit.
            if (!IsMac)
                _sp = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            else if (parity != Parity.None || dataBits != 8 || stopBits != StopBits.One)
                throw new NotSupportedException("PixoSerialPort on macOS supports 8-N-1 only.");
        }

        public bool IsOpen => IsMac ? _fd >= 0 : (_sp?.IsOpen ?? false);
        public int BytesToRead
        {
            get
            {
                if (!IsMac) return _sp.BytesToRead;
                // Pump is called before counting, so the count reflects the queue after that
                // refresh.
                Pump();
                lock (_rxLock) return _rx.Count;
            }
        }

        public void Open()
        {
            if (!IsMac)
            {
                _sp.ReadTimeout = ReadTimeout;
                _sp.WriteTimeout = WriteTimeout;
                _sp.Encoding = Encoding;
                _sp.NewLine = NewLine;
                _sp.DtrEnable = DtrEnable;
                _sp.RtsEnable = RtsEnable;
                _sp.Open();
            }
            else
            {
                MacOpen();
            }
        }

        public void Close()
        {
            if (!IsMac)
            {
                try { _sp.Close(); } catch { }
                return;
            }
            // _fd is cleared before the stream is disposed, so IsOpen reports false even if
            // disposal throws; the queue and line buffer are emptied so a later Open starts
            // without stale bytes.
            _fd = -1;
            try { _macStream?.Dispose(); } catch { }
            _macStream = null;
            lock (_rxLock) _rx.Clear();
            _lineBuf.Clear();
        }

        public void DiscardInBuffer()
        {
            if (!IsMac) { _sp.DiscardInBuffer(); return; }
            Pump();
            // Pump runs before the clear, so bytes already waiting are discarded as well rather
            // than showing up in the next read.
            lock (_rxLock) _rx.Clear();
            _lineBuf.Clear();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsMac) { _sp.Write(buffer, offset, count); return; }
            MacWrite(buffer, offset, count);
        }

        public void Write(string text)
        {
            if (!IsMac) { _sp.Write(text); return; }
            // The default ASCIIEncoding turns characters outside ASCII into question marks.
            var bytes = Encoding.GetBytes(text);
            MacWrite(bytes, 0, bytes.Length);
        }

        public void WriteLine(string text)
        {
            Write(text + NewLine);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // On macOS this never waits: it returns 0 when the queue is empty, whereas
            // SerialPort.Read blocks up to ReadTimeout, so callers such as ReadCurrentPositions
            // check BytesToRead and poll.
            if (!IsMac) return _sp.Read(buffer, offset, count);
            Pump();
            int n = 0;
            lock (_rxLock)
                while (n < count && _rx.Count > 0)
                    buffer[offset + n++] = _rx.Dequeue();
            return n;
        }

        public string ReadExisting()
        {
            if (!IsMac) return _sp.ReadExisting();
            Pump();
            byte[] bytes;
            lock (_rxLock)
            {
                if (_rx.Count == 0) return string.Empty;
                bytes = _rx.ToArray();
                _rx.Clear();
            }
            return Encoding.GetString(bytes);
        }

        public string ReadLine()
        {
            if (!IsMac) return _sp.ReadLine();
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Example with NewLine as a line feed: buffered text "ok", line feed, "next"
                // returns "ok" and keeps "next" for the following call.
                int idx = _lineBuf.ToString().IndexOf(NewLine, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    string line = _lineBuf.ToString(0, idx);
                    _lineBuf.Remove(0, idx + NewLine.Length);
                    return line;
                }
                // The search runs before this check, so a complete buffered line is still returned
                // after the timeout has passed.
                if (sw.ElapsedMilliseconds >= ReadTimeout)
                    throw new TimeoutException("PixoSerialPort.ReadLine timed out.");
                // Polls every 2 ms while nothing arrives; text beyond the first line ending stays
                // in _lineBuf for later calls.
                string chunk = ReadExisting();
                if (chunk.Length > 0) _lineBuf.Append(chunk);
                else Thread.Sleep(2);
            }
        }

        public void Dispose()
        {
            // Close is wrapped so Dispose itself does not throw; on macOS _sp is already null.
            try { Close(); } catch { }
            _sp?.Dispose();
            _sp = null;
        }

        // ------------------------- macOS BSD /dev implementation -------------------------

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        /// <summary>
        /// Native libc write; the returned IntPtr carries the byte count or -1, with errno kept
        /// through SetLastError.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        void MacOpen()
        {
            // A bare name gets /dev/ prepended; an absolute path is used unchanged.
            string path = _portName.StartsWith("/") ? _portName : "/dev/" + _portName;

            // Open the device node with a 1-byte buffer and keep its fd for raw I/O.
            _macStream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                                         FileShare.ReadWrite, bufferSize: 1);
            // The fd is borrowed from the FileStream, which still owns and closes it, so it must
            // not be used after _macStream is disposed.
            _fd = _macStream.SafeFileHandle.DangerousGetHandle().ToInt32();

            // Configure the tty raw, 8-N-1, no flow control, non-blocking reads.
            Stty("-f", path, "raw", _baudRate.ToString(), "cs8", "-parenb", "-cstopb", "clocal",
                 "-crtscts", "-hupcl", "min", "0", "time", "0");
        }

        /// <summary>
        /// Runs /bin/stty and waits up to 2 s. A failure is swallowed, so MacOpen can return an
        /// open port that still has its old settings. In MacOpen's call, min 0 time 0 makes a read
        /// return at once with what is available. clocal stops modem lines from blocking. -hupcl
        /// keeps the lines from dropping on close.
        /// </summary>
        static void Stty(params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo("/bin/stty")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Arguments are joined without quoting, so each one must be free of spaces,
                // including the device path.
                psi.Arguments = string.Join(" ", args);
                using (var p = Process.Start(psi))
                    p?.WaitForExit(2000);
            }
            catch
            {
                // stty failure is tolerated.
            }
        }
    }
}
