/*
 * Drives a chain of serial-bus servos for the calibration session through one serial port, which
 * is opened in the constructor and held until Dispose. A move is a single sync-write packet that
 * gives every addressed servo the same fixed speed. A position read asks each servo in turn for
 * its present-position register and waits up to the read timeout, leaving NaN for any servo that
 * does not answer. SafeStop combines the two: it reads all positions and re-commands them only
 * when every servo answered.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Beltelor.Core.IO;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// Feetech SCS/STS serial transport for a 6-servo chain: sync-write moves,
    /// per-servo position reads and torque switching.
    /// </summary>
    public sealed class FeetechHexTransport : ICalibrationTransport, IDisposable
    {
        /// <summary>
        /// Speed sent with every target in each sync-write, so all joints jog at the same rate.
        /// </summary>
        private const ushort JogSpeed = 150;

        private readonly PixoSerialPort _port;
        private readonly byte[] _servoIds;
        private readonly int _readTimeoutMs;

        public int Dof { get { return _servoIds.Length; } }
        public string Description { get; }
        public bool SupportsTorqueControl { get { return true; } }

        public FeetechHexTransport(string comPort, int baudRate, byte[] servoIds, int readTimeoutMs = 150)
        {
            // A null id list falls back to the default ids; Dof is the id count, so the session's
            // plan length must equal it.
            _servoIds = servoIds ?? FeetechSender.DefaultServoIds;
            _readTimeoutMs = readTimeoutMs;
            Description = "Feetech hex on " + comPort + " @ " + baudRate;

            _port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = readTimeoutMs,
                WriteTimeout = 500,
                DtrEnable = true,
                RtsEnable = true
            };
            // The port stays open for the object's lifetime; every other member writes to it
            // without reopening.
            _port.Open();
        }

        public void MoveJoints(double[] firmwareAngles)
        {
            // Only the shorter length is sent: with 4 angles and 6 ids, only the first 4 servos
            // move and the rest get no command.
            int count = Math.Min(firmwareAngles.Length, _servoIds.Length);
            var ids = new byte[count];
            var positions = new ushort[count];
            var speeds = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                ids[i] = _servoIds[i];
                positions[i] = FeetechPacket.RadiansToServoPosition(firmwareAngles[i]);
                speeds[i] = JogSpeed;
            }
            byte[] packet = FeetechPacket.BuildSyncWritePositionAndSpeed(ids, positions, speeds);
            _port.Write(packet, 0, packet.Length);
        }

        public double[] ReadPositions()
        {
            var result = new double[_servoIds.Length];
            for (int i = 0; i < _servoIds.Length; i++)
            {
                // NaN is preset so a timeout, an exception or an unparsable reply all leave this
                // joint as NaN.
                result[i] = double.NaN;
                try
                {
                    // Stale bytes are dropped first so a late reply from the previous servo is not
                    // parsed as this servo's answer.
                    _port.DiscardInBuffer();
                    // Present-position register, 2 bytes.
                    byte[] packet = FeetechPacket.BuildReadPacket(_servoIds[i], FeetechPacket.REG_PRESENT_POSITION_L, 2);
                    _port.Write(packet, 0, packet.Length);

                    byte[] response = new byte[32];
                    int count = 0;
                    var sw = Stopwatch.StartNew();
                    // Polling ends at the timeout, when the 32-byte buffer is full, or as soon as
                    // at least 8 bytes have arrived.
                    while (sw.ElapsedMilliseconds < _readTimeoutMs && count < response.Length)
                    {
                        if (_port.BytesToRead > 0)
                        {
                            count += _port.Read(response, count, Math.Min(_port.BytesToRead, response.Length - count));
                            if (count >= 8) break;
                        }
                        else Thread.Sleep(1);
                    }

                    byte[] data = FeetechPacket.ParseReadResponse(response, count);
                    if (data != null && data.Length >= 2)
                    {
                        // The two register bytes are combined low byte first.
                        ushort raw = (ushort)(data[0] | (data[1] << 8));
                        result[i] = FeetechPacket.ServoPositionToRadians(raw);
                    }
                }
                catch
                {
                    // Leave NaN for this joint; the session treats that as a failure signal.
                }
            }
            return result;
        }

        public void SetTorque(bool enable)
        {
            byte value = enable ? (byte)1 : (byte)0;
            foreach (byte id in _servoIds)
            {
                byte[] packet = FeetechPacket.BuildWritePacket(id, FeetechPacket.INST_WRITE, new byte[] { FeetechPacket.REG_TORQUE_ENABLE, value });
                _port.Write(packet, 0, packet.Length);
                Thread.Sleep(5);
            }
        }

        public void SafeStop()
        {
            // Errors are swallowed so that, when called from the session's catch block, a stop
            // failure does not replace the exception being rethrown.
            try
            {
                // Hold: re-command current position so the servo does not drift toward
                // wherever any in-flight trajectory was heading.
                double[] now = ReadPositions();
                // Any unread joint cancels the hold, so a servo is never commanded from a NaN
                // position.
                bool anyNan = false;
                foreach (var v in now) { if (double.IsNaN(v)) { anyNan = true; break; } }
                if (!anyNan) MoveJoints(now);
            }
            catch { }
        }

        public double ClampFirmware(int jointIndex, double firmwareAngle)
        {
            // Every joint uses the same bound of ±(π − 0.02): 3.2 becomes about 3.1216 and −4
            // becomes about −3.1216.
            const double Limit = Math.PI - 0.02;
            return firmwareAngle < -Limit ? -Limit : (firmwareAngle > Limit ? Limit : firmwareAngle);
        }

        public void Dispose()
        {
            // Close and Dispose are guarded separately so a failing Close still lets Dispose run.
            try { if (_port.IsOpen) _port.Close(); } catch { }
            try { _port.Dispose(); } catch { }
        }
    }
}
