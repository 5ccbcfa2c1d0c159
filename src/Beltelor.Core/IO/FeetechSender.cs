using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Sends trajectory data to Feetech STS servos over serial port.
    /// </summary>
    public static class FeetechSender
    {
        /// <summary>
        /// Sends trajectory to servos with speed profiling and timing.
        /// </summary>
        public static async Task<string> SendTrajectoryAsync(
            List<double[]> trajectory,
            string comPort,
            int baudRate = 1000000,
            int delayMs = 50,
            byte[] servoIds = null,
            bool useSpeedControl = true)
        {
            // The shared default array is only read, never written.
            if (servoIds == null)
                servoIds = DefaultServoIds;

            var log = new StringBuilder();
            log.AppendLine($"Opening {comPort} at {baudRate} baud...");
            log.AppendLine($"Speed control: {(useSpeedControl ? "ON" : "OFF")}");

            PixoSerialPort port = null;

            try
            {
                // Open serial port (Windows COM ports don't need /dev/ prefix)
                port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 500,
                    WriteTimeout = 500,
                    DtrEnable = true,
                    RtsEnable = true
                };

                port.Open();

                log.AppendLine($"Port opened. Sending {trajectory.Count} waypoints...");

                // Send each waypoint with proper timing
                for (int waypointIdx = 0; waypointIdx < trajectory.Count; waypointIdx++)
                {
                    var joints = trajectory[waypointIdx];

                    // Build servo arrays for this waypoint
                    int jointCount = Math.Min(joints.Length, servoIds.Length);
                    // Extra joints are ignored, and servos beyond the joint count are not sent. A
                    // waypoint with no joints makes the packet builder throw, which ends the whole
                    // run.
                    var ids = new byte[jointCount];
                    var positions = new ushort[jointCount];
                    var speeds = new ushort[jointCount];

                    for (int i = 0; i < jointCount; i++)
                    {
                        ids[i] = servoIds[i];
                        positions[i] = FeetechPacket.RadiansToServoPosition(joints[i]);

                        // Speed from the angular change to the next waypoint over delayMs.
                        if (useSpeedControl && waypointIdx < trajectory.Count - 1)
                        {
                            var nextJoints = trajectory[waypointIdx + 1];
                            // If the next waypoint has fewer joints, delta is 0 and
                            // ComputeServoSpeed returns 1.
                            double delta = i < nextJoints.Length ? Math.Abs(nextJoints[i] - joints[i]) : 0.0;
                            speeds[i] = FeetechPacket.ComputeServoSpeed(delta, delayMs);
                        }
                        else
                        {
                            speeds[i] = 0;
                        }
                    }

                    // Select packet format
                    byte[] packet;
                    // Speed control selects the 6-byte-per-servo layout; otherwise only goal
                    // positions are written.
                    if (useSpeedControl)
                    {
                        packet = FeetechPacket.BuildSyncWritePositionAndSpeed(ids, positions, speeds);
                    }
                    else
                    {
                        packet = FeetechPacket.BuildSyncWritePacket(ids, positions);
                    }

                    port.Write(packet, 0, packet.Length);
                    log.AppendLine($"  Waypoint {waypointIdx + 1}/{trajectory.Count}: {packet.Length}B");

                    // Wait before next waypoint (except last)
                    if (waypointIdx < trajectory.Count - 1)
                    {
                        // The delay does not include write time, so a run lasts at least
                        // (waypoints − 1) * delayMs.
                        await Task.Delay(delayMs);
                    }
                }

                log.AppendLine("Trajectory complete.");
            }
            catch (Exception ex)
            {
                // Errors are reported only through the returned log, never thrown. Waypoints
                // already written stay in effect.
                log.AppendLine($"Error: {ex.Message}");
            }
            finally
            {
                if (port != null && port.IsOpen)
                {
                    port.Close();
                    port.Dispose();
                    log.AppendLine("Port closed.");
                }
            }

            return log.ToString();
        }

        /// <summary>
        /// Default servo IDs for 6-DOF arm (servo 1-6).
        /// </summary>
        public static readonly byte[] DefaultServoIds = new byte[] { 1, 2, 3, 4, 5, 6 };

        /// <summary>
        /// Reads the current 12-bit position from each Feetech servo (Present_Position register, addr 0x38).
        /// Returns per-servo radians in servo order (index 0 = servoIds[0], etc.). A servo that does not
        /// respond within the timeout yields <c>double.NaN</c> for that slot so the caller can detect a
        /// missing/unpowered servo rather than mistaking it for a real position.
        /// </summary>
        public static (double[] radians, string log) ReadCurrentPositions(string comPort, int baudRate = 1000000,
            byte[] servoIds = null, int timeoutMs = 100)
        {
            if (servoIds == null) servoIds = DefaultServoIds;

            var log = new StringBuilder();
            // Prefilled with NaN so servos never reached, such as after an exception, still read
            // as missing.
            var result = Enumerable.Repeat(double.NaN, servoIds.Length).ToArray();

            PixoSerialPort port = null;
            try
            {
                port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = timeoutMs,
                    WriteTimeout = 200,
                    DtrEnable = true,
                    RtsEnable = true
                };
                port.Open();

                for (int s = 0; s < servoIds.Length; s++)
                {
                    byte id = servoIds[s];

                    // Flush any stale bytes before querying.
                    port.DiscardInBuffer();

                    // Request 2 bytes from Present_Position (L then H).
                    var packet = FeetechPacket.BuildReadPacket(id, FeetechPacket.REG_PRESENT_POSITION_L, 2);
                    // The input buffer is discarded just before this write, so rx holds only bytes
                    // that arrive after this servo's request.
                    port.Write(packet, 0, packet.Length);

                    // Give the servo a moment, then read until we have a full response or time out.
                    System.Threading.Thread.Sleep(5);

                    // Room for more than the 8-byte reply, so a few noise bytes before the header
                    // still leave a full frame.
                    var rx = new byte[32];
                    int rxCount = 0;
                    try
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // Reaching timeoutMs ends the loop without an exception. The partial data
                        // then fails parsing and is logged as an invalid response. Worst case per
                        // servo is about 5 + timeoutMs ms.
                        while (sw.ElapsedMilliseconds < timeoutMs && rxCount < rx.Length)
                        {
                            if (port.BytesToRead > 0)
                            {
                                // Reads are capped at the space left in rx.
                                rxCount += port.Read(rx, rxCount, Math.Min(port.BytesToRead, rx.Length - rxCount));
                                // A well-formed response is 8 bytes (FF FF id len err d0 d1 cksum); stop once complete.
                                if (rxCount >= 8) break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(1);
                            }
                        }
                        sw.Stop();
                    }
                    catch (TimeoutException)
                    {
                        log.AppendLine($"  Servo {id}: read timeout");
                        result[s] = double.NaN;
                        continue;
                    }

                    var data = FeetechPacket.ParseReadResponse(rx, rxCount);
                    if (data != null && data.Length >= 2)
                    {
                        // Low byte first. Example: 0x00, 0x08 is 2048, about 0.00077 rad.
                        ushort pos = (ushort)(data[0] | (data[1] << 8));
                        result[s] = FeetechPacket.ServoPositionToRadians(pos);
                        log.AppendLine($"  Servo {id}: pos={pos} → {result[s] * 180.0 / Math.PI:F2}°");
                    }
                    else
                    {
                        log.AppendLine($"  Servo {id}: invalid response ({rxCount} bytes)");
                        result[s] = double.NaN;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, and the servos not yet read keep NaN.
                log.AppendLine($"Error: {ex.Message}");
            }
            finally
            {
                if (port != null && port.IsOpen)
                {
                    port.Close();
                    port.Dispose();
                }
            }

            return (result, log.ToString());
        }

        /// <summary>
        /// Sets Feetech torque on or off for each servo in the group. When torque is OFF the arm is
        /// back-drivable (free to move by hand); when ON, the servo actively holds whatever position it is
        /// commanded to.
        /// </summary>
        public static string SetTorque(string comPort, bool enable, int baudRate = 1000000, byte[] servoIds = null)
        {
            if (servoIds == null) servoIds = DefaultServoIds;

            var log = new StringBuilder();
            log.AppendLine($"Setting torque {(enable ? "ON" : "OFF")} on {servoIds.Length} servos...");

            PixoSerialPort port = null;
            try
            {
                port = new PixoSerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 200,
                    WriteTimeout = 200,
                    DtrEnable = true,
                    RtsEnable = true
                };
                port.Open();

                // 1 engages holding torque, 0 releases it.
                byte value = (byte)(enable ? 1 : 0);
                foreach (var id in servoIds)
                {
                    // Torque_Enable at 0x28: 1 engages the holding torque, 0 releases it (back-drivable).
                    // Params: [startAddr=0x28, value].
                    var packet = FeetechPacket.BuildWritePacket(id, FeetechPacket.INST_WRITE,
                                                                new byte[] { FeetechPacket.REG_TORQUE_ENABLE, value });
                    // No reply is read, so the log below records the command that was sent, not a
                    // confirmation.
                    port.Write(packet, 0, packet.Length);
                    System.Threading.Thread.Sleep(5);
                    log.AppendLine($"  Servo {id}: torque {(enable ? "ON" : "OFF")}");
                }

                log.AppendLine("Done.");
            }
            catch (Exception ex)
            {
                // A failure partway leaves earlier servos switched and later ones unchanged.
                log.AppendLine($"Error: {ex.Message}");
            }
            finally
            {
                if (port != null && port.IsOpen)
                {
                    port.Close();
                    port.Dispose();
                }
            }

            return log.ToString();
        }
    }
}
