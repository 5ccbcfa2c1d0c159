using System;
using System.Collections.Generic;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Builds Feetech STS serial packets for servo control.
    ///
    /// Packet format: [0xFF, 0xFF, ID, Length, Instruction, Params..., Checksum]
    /// Checksum: ~(ID + Length + Instruction + Param1 + ... + ParamN) & 0xFF
    /// </summary>
    public static class FeetechPacket
    {
        // Instructions
        public const byte INST_PING = 0x01;
        public const byte INST_READ = 0x02;
        public const byte INST_WRITE = 0x03;
        public const byte INST_REG_WRITE = 0x04;
        public const byte INST_ACTION = 0x05;
        public const byte INST_SYNC_WRITE = 0x83;

        // Memory registers
        public const byte REG_GOAL_POSITION_L = 0x2A;
        public const byte REG_GOAL_POSITION_H = 0x2B;
        public const byte REG_GOAL_SPEED_L = 0x2E;
        public const byte REG_GOAL_SPEED_H = 0x2F;
        public const byte REG_TORQUE_ENABLE = 0x28;
        public const byte REG_PRESENT_POSITION_L = 0x38;
        public const byte REG_PRESENT_POSITION_H = 0x39;

        /// <summary>Build a WRITE packet for a servo.</summary>
        public static byte[] BuildWritePacket(byte id, byte instruction, byte[] parameters)
        {
            // The length byte counts the instruction, the parameters and the checksum, but not the
            // header, ID or length byte. Example: a goal position write has 3 params, so length is
            // 5 and the packet is 9 bytes.
            byte length = (byte)(parameters.Length + 2); // Instruction + Params + Checksum
            var packet = new List<byte> { 0xFF, 0xFF, id, length, instruction };
            packet.AddRange(parameters);

            // The sum is taken in an int and only the low byte of its complement is kept. Example:
            // id 1, length 4, READ, params 0x38, 2 sum to 65 (0x41), giving checksum 0xBE.
            int checksum = id + length + instruction;
            for (int i = 0; i < parameters.Length; i++)
                checksum += parameters[i];

            byte cs = (byte)((~checksum) & 0xFF);
            packet.Add(cs);

            return packet.ToArray();
        }

        /// <summary>Build a goal position write packet (12-bit position: 0-4095).</summary>
        public static byte[] BuildGoalPositionPacket(byte id, ushort position)
        {
            // Little-endian, because the L register precedes H. Example: 2048 is sent as 0x00,
            // 0x08.
            byte posL = (byte)(position & 0xFF);
            byte posH = (byte)((position >> 8) & 0xFF);
            return BuildWritePacket(id, INST_WRITE, new byte[] { REG_GOAL_POSITION_L, posL, posH });
        }

        /// <summary>Build SYNC WRITE packet for multiple servos simultaneously.</summary>
        public static byte[] BuildSyncWritePacket(byte[] ids, ushort[] positions)
        {
            // The length byte caps this packet at 83 servos (2 + 83*3 + 2 = 253).
            if (ids.Length != positions.Length || ids.Length == 0)
                throw new ArgumentException("IDs and positions must have the same non-zero length.");

            byte startAddr = REG_GOAL_POSITION_L; // 0x2A = 42
            byte dataPerServo = 2; // position goal only = 2 bytes (Goal_Position_L + H)
            // Example: 6 servos give 2 + 6*3 + 2 = 22.
            byte length = (byte)(2 + ids.Length * (1 + dataPerServo) + 2); // Instruction + StartAddr + DataLen + Data + Checksum

            // A single broadcast frame carries every servo's slot, each tagged with its own id.
            var packet = new List<byte> { 0xFF, 0xFF, 0xFE, length }; // 0xFE = broadcast
            packet.Add(INST_SYNC_WRITE);
            packet.Add(startAddr);
            packet.Add(dataPerServo);

            for (int i = 0; i < ids.Length; i++)
            {
                packet.Add(ids[i]);
                packet.Add((byte)(positions[i] & 0xFF));
                packet.Add((byte)((positions[i] >> 8) & 0xFF));
            }

            // Checksum excludes the 0xFF prefix (we built from index 2 onward)
            int cksum = 0;
            // Starting at index 2 sums the same bytes as BuildWritePacket does: id, length,
            // instruction and parameters.
            for (int i = 2; i < packet.Count; i++) cksum += packet[i];
            byte cs = (byte)((~cksum) & 0xFF);
            packet.Add(cs);

            return packet.ToArray();
        }

        /// <summary>
        /// SYNC WRITE that sets goal position and speed for each servo.
        /// Data layout per servo: Goal_Position_L, H, Goal_Time_L, H (0), Goal_Speed_L, H = 6 bytes.
        /// </summary>
        public static byte[] BuildSyncWritePositionAndSpeed(byte[] ids, ushort[] positions, ushort[] speeds)
        {
            if (ids.Length != positions.Length || ids.Length != speeds.Length || ids.Length == 0)
                throw new ArgumentException("IDs, positions, and speeds must have the same non-zero length.");

            byte startAddr = REG_GOAL_POSITION_L; // 0x2A = 42 (Goal_Position_L)
            byte dataPerServo = 6; // 6 bytes: posL, posH, timeL, timeH, speedL, speedH
            // 7 bytes per servo (id plus 6 data), so at most 35 servos fit in the length byte.
            // Example: 6 servos give 46.
            byte length = (byte)(2 + ids.Length * (1 + dataPerServo) + 2);

            var packet = new List<byte> { 0xFF, 0xFF, 0xFE, length };
            packet.Add(INST_SYNC_WRITE);
            packet.Add(startAddr);
            packet.Add(dataPerServo);

            for (int i = 0; i < ids.Length; i++)
            {
                packet.Add(ids[i]);
                packet.Add((byte)(positions[i] & 0xFF));
                packet.Add((byte)((positions[i] >> 8) & 0xFF));
                // Writing is contiguous from 0x2A, so these two zeros fill 0x2C–0x2D and the speed
                // lands on 0x2E, REG_GOAL_SPEED_L.
                packet.Add(0);
                packet.Add(0);
                packet.Add((byte)(speeds[i] & 0xFF));
                packet.Add((byte)((speeds[i] >> 8) & 0xFF));
            }

            int cksum = 0;
            for (int i = 2; i < packet.Count; i++) cksum += packet[i];
            byte cs = (byte)((~cksum) & 0xFF);
            packet.Add(cs);

            return packet.ToArray();
        }

        /// <summary>
        /// Computes a servo speed (position steps per second) for moving deltaRadians within delayMs.
        /// Returns 0 when no time is given or the speed exceeds 4000.
        /// </summary>
        public static ushort ComputeServoSpeed(double deltaRadians, int delayMs)
        {
            // Example: 0.1 rad in 50 ms is 0.1/(2π)*4096 = 65.19 steps, divided by 0.05 s, which
            // rounds to 1304.
            if (delayMs <= 0) return 0;
            // steps per second = delta_angle (in 4096-step units) / time (s)
            int speed = (int)Math.Round(Math.Abs(deltaRadians) / (2.0 * Math.PI) * 4096.0 / (delayMs / 1000.0));
            // A zero or tiny delta becomes 1, so a result of 0 only comes from the delay and 4000
            // limit branches.
            if (speed <= 0) speed = 1;
            if (speed > 4000) return 0;
            return (ushort)speed;
        }

        /// <summary>Convert radians to Feetech servo position (0-4095 for -π to π).</summary>
        public static ushort RadiansToServoPosition(double radians)
        {
            // Clamp to [-π, π]
            if (radians < -Math.PI) radians = -Math.PI;
            // Angles beyond ±π saturate at the ends instead of wrapping.
            if (radians > Math.PI) radians = Math.PI;

            // Map [-π, π] to [0, 4095]
            int position = (int)Math.Round((radians + Math.PI) / (2 * Math.PI) * 4095.0);
            // Example: 0 rad gives 2047.5, which Math.Round (half to even) turns into 2048; -π
            // gives 0 and π gives 4095.
            if (position < 0) position = 0;
            if (position > 4095) position = 4095;
            return (ushort)position;
        }

        /// <summary>Convert degrees to Feetech servo position.</summary>
        public static ushort DegreesToServoPosition(double degrees)
        {
            return RadiansToServoPosition(degrees * Math.PI / 180.0);
        }

        /// <summary>Convert Feetech servo position back to radians.</summary>
        public static double ServoPositionToRadians(ushort position)
        {
            // Inverse of RadiansToServoPosition, but not exact: 2048 returns about 0.00077 rad,
            // not 0.
            return (position / 4095.0) * 2.0 * Math.PI - Math.PI;
        }

        /// <summary>Build a READ packet requesting servo registers.</summary>
        public static byte[] BuildReadPacket(byte id, byte startAddr, byte dataLength)
        {
            // Always an 8-byte packet, so the checksum index is fixed at 7.
            byte length = 4; // INST_READ + 2 params + checksum
            var packet = new byte[]
            {
                0xFF, 0xFF, id, length, INST_READ,
                startAddr, dataLength,
                0x00 // checksum, filled in below
            };

            int checksum = id + length + INST_READ + startAddr + dataLength;
            packet[7] = (byte)((~checksum) & 0xFF);

            return packet;
        }

        /// <summary>
        /// Parse a READ response packet and extract data bytes.
        /// Returns null if packet is invalid or malformed.
        /// </summary>
        public static byte[] ParseReadResponse(byte[] buffer, int count)
        {
            // 6 bytes is the shortest possible frame: header, id, length, error, checksum.
            if (buffer == null || count < 6) return null;

            // Find header: 0xFF 0xFF
            int headerIdx = -1;
            // Leading noise is skipped up to the first 0xFF 0xFF pair.
            for (int i = 0; i < count - 1; i++)
            {
                if (buffer[i] == 0xFF && buffer[i + 1] == 0xFF)
                {
                    headerIdx = i;
                    break;
                }
            }

            if (headerIdx < 0 || headerIdx + 4 >= count) return null;

            byte id = buffer[headerIdx + 2];
            byte length = buffer[headerIdx + 3];
            byte error = buffer[headerIdx + 4];

            // Length = number of data bytes + 2 (error byte and checksum)
            int dataLen = length - 2;
            // The reply length counts the error byte, the data and the checksum. The checksum at
            // headerIdx+5+dataLen must lie within count. Example: a 2-byte read has length 4 in an
            // 8-byte frame.
            if (dataLen < 0 || headerIdx + 4 + dataLen + 1 >= count) return null;

            int cksum = id + length + error;
            var data = new byte[dataLen];
            for (int i = 0; i < dataLen; i++)
            {
                data[i] = buffer[headerIdx + 5 + i];
                cksum += data[i];
            }

            byte expectedChecksum = (byte)((~cksum) & 0xFF);
            byte rxChecksum = buffer[headerIdx + 5 + dataLen];

            // A bad checksum and a servo error flag both give null, so callers cannot tell them
            // apart.
            if (expectedChecksum != rxChecksum) return null;
            if (error != 0) return null; // Servo returned error flag

            return data;
        }
    }
}
