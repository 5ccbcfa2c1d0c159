using System;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Implementation of the Waveshare Roarm-M2 (v4.0) firmware dictionary protocol.
    /// Handles high-level trajectory commands over serial port.
    /// </summary>
    public static class RoarmProtocol
    {
        /// <summary>
        /// Guards the single shared port. The process talks to one device at a time through this
        /// class.
        /// </summary>
        private static readonly object _lock = new object();
        private static PixoSerialPort _port;
        private static string _currentPortName;
        private static int _currentBaud;

        /// <summary>
        /// Gets an open serial port, handling DTR/RTS resets and boot sleep.
        /// </summary>
        public static PixoSerialPort GetOrOpenPort(string comPort, int baudRate = 115200, int bootWaitMs = 4000)
        {
            lock (_lock)
            {
                // The port is reused only when it is still open with the same name and baud.
                // Anything else closes the current port, even if it belongs to a different device.
                if (_port != null && _port.IsOpen && _currentPortName == comPort && _currentBaud == baudRate)
                    return _port;

                ClosePort();

                // DTR and RTS are left deasserted when the port opens.
                _port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                    DtrEnable = false,
                    RtsEnable = false,
                    NewLine = "\n"
                };
                // The Sleep below runs while _lock is held, so other callers block for bootWaitMs
                // (4000 ms by default).
                _port.Open();
                _currentPortName = comPort;
                _currentBaud = baudRate;

                // Allow device first JSON feedback or reboot boot chatter to settle
                Thread.Sleep(bootWaitMs);

                // Consume any boot chatter from the device reboot
                if (_port.BytesToRead > 0)
                    _port.DiscardInBuffer();

                return _port;
            }
        }

        public static void ClosePort()
        {
            lock (_lock)
            {
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                try { _port?.Dispose(); } catch { }
                _port = null;
                // _currentBaud is not cleared. A null _port already fails the reuse check.
                _currentPortName = null;
            }
        }

        /// <summary>
        /// Reads current joint angles from the Roarm M2 via feedback JSON command {"T":105}.
        /// Returns angles mapped directly to firmware space (ESP32 raw degrees), along with diagnostic logs.
        /// </summary>
        public static (double[] angles, string log) ReadCurrentPositions(string comPort, int baudRate = 115200, int timeoutMs = 2000)
        {
            var sb = new StringBuilder();
            // NaN marks a joint the reply did not contain. Callers must check each value.
            double[] values = new double[4];
            for (int i = 0; i < 4; i++) values[i] = double.NaN;

            try
            {
                var port = GetOrOpenPort(comPort, baudRate, 4000);

                // Purge any pending serial chatter
                if (port.BytesToRead > 0)
                    port.DiscardInBuffer();

                // Request feedback JSON
                string req = "{\"T\":105}\n";
                port.Write(req);

                string buffer = "";
                long start = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                while ((DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - start < timeoutMs)
                {
                    if (port.BytesToRead > 0)
                    {
                        buffer += port.ReadExisting();
                        // Reading stops early once "1051" appears, then waits 20 ms more for the
                        // rest of the line.
                        if (buffer.Contains("1051"))
                        {
                            Thread.Sleep(20); // Wait for remainder of JSON line
                            if (port.BytesToRead > 0)
                                buffer += port.ReadExisting();
                            break;
                        }
                    }
                    Thread.Sleep(5);
                }

                sb.AppendLine($"Raw Response: {buffer.Trim()}");

                // A reply made only of whitespace counts as no response, and all four values stay
                // NaN.
                if (string.IsNullOrWhiteSpace(buffer))
                {
                    sb.AppendLine("No response from Roarm M2. Check connection and baud rate (default 115200).");
                    return (values, sb.ToString());
                }

                // Using lightweight regex for parsing
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                // Only the first match in the buffer is used. The class accepts just digits, '-'
                // and '.', so a malformed number makes double.Parse throw.
                var matchB = System.Text.RegularExpressions.Regex.Match(buffer, @"""b""\s*:\s*([\-\d\.]+)");
                var matchS = System.Text.RegularExpressions.Regex.Match(buffer, @"""s""\s*:\s*([\-\d\.]+)");
                var matchE = System.Text.RegularExpressions.Regex.Match(buffer, @"""e""\s*:\s*([\-\d\.]+)");
                var matchT = System.Text.RegularExpressions.Regex.Match(buffer, @"""t""\s*:\s*([\-\d\.]+)");

                // Values are parsed in order, so if one parse throws, the earlier ones are kept
                // and the later ones stay NaN.
                if (matchB.Success) values[0] = double.Parse(matchB.Groups[1].Value, culture);
                if (matchS.Success) values[1] = double.Parse(matchS.Groups[1].Value, culture);
                if (matchE.Success) values[2] = double.Parse(matchE.Groups[1].Value, culture);
                if (matchT.Success) values[3] = double.Parse(matchT.Groups[1].Value, culture);

                sb.AppendLine($"Parsed (firmware-space): b={values[0]:F4}, s={values[1]:F4}, e={values[2]:F4}, t={values[3]:F4}");
            }
            catch (Exception ex)
            {
                // Every failure, including failing to open the port, ends up in the log. This
                // method never throws.
                sb.AppendLine($"Error: {ex.Message}");
            }

            return (values, sb.ToString());
        }

        /// <summary>
        /// Builds a Waveshare Roarm-M2 single-threaded trajectory control command (T:102).
        /// </summary>
        public static string BuildTrajectoryCommand(double[] firmwareAngles)
        {
            // The defaults are spd 0 and acc 10.
            return BuildTrajectoryCommand(firmwareAngles, 0, 10);
        }

        /// <summary>
        /// Builds a Waveshare Roarm-M2 single-threaded trajectory control command (T:102) with explicit speed and acceleration.
        /// </summary>
        public static string BuildTrajectoryCommand(double[] firmwareAngles, int spd, int acc)
        {
            // Only the first four values are sent. Extra elements are ignored.
            if (firmwareAngles == null || firmwareAngles.Length < 4)
                throw new ArgumentException($"Expected 4 firmware-space joint angles, got {(firmwareAngles?.Length ?? 0)}. " +
                    "Use JointMapping.ToFirmware() to convert from URDF space.", nameof(firmwareAngles));

            double b = firmwareAngles[0];
            double s = firmwareAngles[1];
            double e = firmwareAngles[2];
            double t = firmwareAngles[3];

            // Culture-invariant formatting keeps '.' as the decimal separator
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // Example: {0, 0, 1.5, 3} gives
            // {"T":102,"base":0,"shoulder":0,"elbow":1.5,"hand":3,"spd":0,"acc":10} followed by
            // "\n".
            return $"{{\"T\":102,\"base\":{b.ToString(culture)},\"shoulder\":{s.ToString(culture)},\"elbow\":{e.ToString(culture)},\"hand\":{t.ToString(culture)},\"spd\":{spd},\"acc\":{acc}}}\n";
        }

        /// <summary>
        /// Builds a Waveshare Roarm-M2 torque lock command (T:210).
        /// </summary>
        public static string BuildTorqueCommand(bool enable)
        {
            // Example: true gives {"T":210,"cmd":1} followed by "\n".
            return $"{{\"T\":210,\"cmd\":{(enable ? 1 : 0)}}}\n";
        }
    }
}
