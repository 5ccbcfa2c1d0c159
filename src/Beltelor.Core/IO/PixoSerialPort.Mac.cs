using System;
using System.Diagnostics;
using System.Threading;

namespace Beltelor.Core.IO
{
    // The raw /dev node half of PixoSerialPort: buffered non-blocking reads and whole-slice writes.
    public sealed partial class PixoSerialPort
    {
        /// <summary>Drains whatever the non-blocking fd holds into the receive queue.</summary>
        void Pump()
        {
            // Without an open descriptor this does nothing, so callers can pump whether or not the
            // port is open.
            if (_fd < 0) return;
            while (true)
            {
                long n = read(_fd, _pumpBuf, (IntPtr)_pumpBuf.Length).ToInt64();
                // stty sets "min 0 time 0", so read returns 0 at once when nothing is waiting.
                // Zero or a negative result ends the drain.
                if (n <= 0) return;
                lock (_rxLock)
                    for (int i = 0; i < n; i++) _rx.Enqueue(_pumpBuf[i]);
            }
        }

        /// <summary>Writes the whole slice, retrying partial writes until WriteTimeout.</summary>
        void MacWrite(byte[] buffer, int offset, int count)
        {
            if (_fd < 0) throw new InvalidOperationException("PixoSerialPort is not open.");
            var sw = Stopwatch.StartNew();
            int done = 0;
            while (done < count)
            {
                var rest = new byte[count - done];
                Array.Copy(buffer, offset + done, rest, 0, rest.Length);
                long n = write(_fd, rest, (IntPtr)rest.Length).ToInt64();
                if (n > 0) { done += (int)n; continue; }
                // The timeout runs from the start of the whole write, not from the last progress,
                // so a slow trickle can still time out.
                if (sw.ElapsedMilliseconds >= WriteTimeout)
                    throw new TimeoutException("PixoSerialPort.Write timed out.");
                Thread.Sleep(1);
            }
        }
    }
}
