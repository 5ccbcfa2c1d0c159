/*
 * Checks the core robot model: URDF parsing into active joints, forward kinematics with and
 * without a tool, the DLS inverse solver, joint locking, Feetech servo packets and STL loading.
 * Most tests parse the small robot in Urdf through LoadChain, which writes it to a temp file
 * because the parser takes a path; CollisionTests reuses LoadChain. Lengths given in metres come
 * back in millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Beltelor.Core.IO;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Rhino.Geometry;
using Xunit;

namespace Beltelor.Tests
{
    public class CoreTests
    {
        // base -j1(rev, z)-> l1 -j2(rev, no <axis>, yaw 90°)-> l2 -j3(prismatic z, 0..50 mm)-> l3 -fixed-> tool0
        const string Urdf = @"<robot name='t'>
  <link name='base'/><link name='l1'/><link name='l2'/><link name='l3'/><link name='tool0'/>
  <joint name='j1' type='revolute'><parent link='base'/><child link='l1'/><origin xyz='0 0 0.1'/><axis xyz='0 0 2'/><limit lower='-1.5' upper='1.5'/></joint>
  <joint name='j2' type='revolute'><parent link='l1'/><child link='l2'/><origin xyz='0 0 0.2' rpy='0 0 1.5707963267948966'/><limit lower='-1' upper='1'/></joint>
  <joint name='j3' type='prismatic'><parent link='l2'/><child link='l3'/><axis xyz='0 0 1'/><limit lower='0' upper='0.05'/></joint>
  <joint name='flange' type='fixed'><parent link='l3'/><child link='tool0'/><origin xyz='0.3 0 0'/></joint>
</robot>";

        /// <summary>
        /// Each call writes a new, uniquely named temp file and leaves it in place.
        /// </summary>
        internal static RobotChain LoadChain(string urdf)
        {
            string path = Path.Combine(Path.GetTempPath(), "beltelor-" + Guid.NewGuid().ToString("N") + ".urdf");
            File.WriteAllText(path, urdf);
            return URDFParser.Parse(path);
        }

        [Fact]
        public void UrdfParsesUnitsLimitsAndDefaultAxis()
        {
            var chain = LoadChain(Urdf);
            Assert.Equal(new[] { "j1", "j2", "j3" }, chain.ActiveJoints.ConvertAll(j => j.Name));
            Assert.Equal("tool0", chain.TargetLinkName);
            Assert.Equal(Vector3d.XAxis, chain.ActiveJoints[1].Axis);     // no <axis>: (1,0,0)
            Assert.Equal(1.0, chain.ActiveJoints[0].Axis.Length, 12);      // axis unitised
            Assert.Equal(-1.0, chain.ActiveJoints[1].LimitLower);
            // The prismatic limit of 0.05 m becomes 50 mm, while the revolute limits above stay in
            // radians.
            Assert.Equal(50.0, chain.ActiveJoints[2].LimitUpper, 9);      // prismatic limits in mm
        }

        [Fact]
        public void ForwardKinematicsMatchesHandComputedPose()
        {
            var chain = LoadChain(Urdf);
            Plane fk = chain.ComputeFK(new List<double> { 0.0, 0.5, 20.0 });
            // Trans(0,0,300)·Rz(90°)·Rx(0.5)·(300, 0, 20)
            double s = Math.Sin(0.5), c = Math.Cos(0.5);
            // The 90° yaw turns j2's default X axis onto world Y, so 0.5 rad tilts the frame's Z
            // to (sin 0.5, 0, cos 0.5). The 20 mm slide follows that Z from z 300, and the 300 mm
            // flange offset along the yawed X lands on world +Y.
            Assert.Equal(0, fk.Origin.DistanceTo(new Point3d(20 * s, 300, 300 + 20 * c)), 6);
            Assert.Equal(0, (fk.ZAxis - new Vector3d(s, 0, c)).Length, 9);
            Assert.Equal(0, (fk.XAxis - Vector3d.YAxis).Length, 9);
        }

        [Fact]
        public void DlsSolverReachesAnFkTarget()
        {
            var chain = LoadChain(Urdf);
            // The target comes from FK of a known configuration, so it is reachable. The solver
            // starts from zeros, must land within 0.1 mm, and passes its log as the failure
            // message.
            Plane target = chain.ComputeFK(new List<double> { 0.3, -0.4, 10.0 });
            var q = DLSSolver.Solve(chain, target, new List<double> { 0, 0, 0 }, out string log);
            Assert.True(chain.ComputeFK(q).Origin.DistanceTo(target.Origin) < 0.1, log);
            chain.ActiveTool = new ToolData { TCPInFlange = new Plane(new Point3d(0, 0, 40), Vector3d.XAxis, Vector3d.YAxis) };
            Assert.Equal(40, chain.ComputeFKWithTool(q).Origin.DistanceTo(chain.ComputeFK(q).Origin), 6);   // the tool tip, 40 along the flange Z
        }

        [Fact]
        public void LockJointRefusesBadRequestsAndFoldsTheValue()
        {
            var chain = LoadChain(Urdf);
            string error = null;
            // An unknown name is refused with the active joint names listed, a fixed joint is
            // refused as already fixed, and 1.2 rad is refused as outside j2's -1..1 limits. None
            // of these refusals changes DOF.
            Assert.False(chain.LockJoint("nope", 0, ref error));
            Assert.Contains("j1, j2, j3", error);
            Assert.False(chain.LockJoint("flange", 0, ref error));
            Assert.Contains("already fixed", error);
            Assert.False(chain.LockJoint("j2", 1.2, ref error));
            Assert.Contains("outside", error);
            Assert.Equal(3, chain.DOF);

            // On success the error resets to null and j2 is folded into the chain. FK then takes
            // only j1 and j3, and must match the full chain with j2 at 0.5.
            Assert.True(chain.LockJoint("j2", 0.5, ref error));
            Assert.Null(error);
            Assert.Equal(2, chain.DOF);
            Plane locked = chain.ComputeFK(new List<double> { 0.0, 20.0 });
            var full = LoadChain(Urdf).ComputeFK(new List<double> { 0.0, 0.5, 20.0 });
            Assert.Equal(0, locked.Origin.DistanceTo(full.Origin), 9);
        }

        [Fact]
        public void FeetechPacketsCarryChecksumAndPositions()
        {
            // WRITE goal position 2048 to id 1: FF FF 01 05 03 2A 00 08 ~(1+5+3+42+0+8)
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x01, 0x05, 0x03, 0x2A, 0x00, 0x08, 0xC4 },
                         FeetechPacket.BuildGoalPositionPacket(1, 2048));
            // 0 rad is mid-range 2048. -4 rad falls below the range and is held at 0, and the top
            // value 4095 maps back to π.
            Assert.Equal(2048, FeetechPacket.RadiansToServoPosition(0));
            Assert.Equal(0, FeetechPacket.RadiansToServoPosition(-4));
            Assert.Equal(4095, FeetechPacket.RadiansToServoPosition(Math.PI));
            Assert.Equal(4095, FeetechPacket.DegreesToServoPosition(270));
            Assert.Equal(Math.PI, FeetechPacket.ServoPositionToRadians(4095), 12);

            // Expected bytes: broadcast id FE, then length 18 (two servos of id plus six data
            // bytes, plus 4), then SYNC WRITE 0x83 at address 0x2A with 6 bytes per servo. Each
            // servo's data is the position little-endian, two zero bytes, then the speed, so
            // 0x0102 becomes 02 01 and 300 becomes 2C 01.
            var sync = FeetechPacket.BuildSyncWritePositionAndSpeed(new byte[] { 1, 2 }, new ushort[] { 0x0102, 4095 }, new ushort[] { 300, 0 });
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFE, 18, 0x83, 0x2A, 6, 1, 0x02, 0x01, 0, 0, 0x2C, 0x01, 2, 0xFF, 0x0F, 0, 0, 0, 0 }, sync.Take(sync.Length - 1).ToArray());
            // The checksum is the inverted low byte of the sum of every byte after the two FF
            // header bytes.
            int sum = 0;
            for (int i = 2; i < sync.Length - 1; i++) sum += sync[i];
            Assert.Equal((byte)(~sum & 0xFF), sync[sync.Length - 1]);

            // status packet: id 1, len 4, no error, position 0x0800
            var reply = new byte[] { 0x00, 0xFF, 0xFF, 0x01, 0x04, 0x00, 0x00, 0x08, 0xF2 };
            Assert.Equal(new byte[] { 0x00, 0x08 }, FeetechPacket.ParseReadResponse(reply, reply.Length));
            reply[7] = 0x09;
            Assert.Null(FeetechPacket.ParseReadResponse(reply, reply.Length));
            // Here the checksum is right, ~(1 + 4 + 0x20 + 0 + 8) = 0xD2, so the null comes from
            // the nonzero error byte 0x20.
            var servoError = new byte[] { 0xFF, 0xFF, 0x01, 0x04, 0x20, 0x00, 0x08, 0xD2 };
            Assert.Null(FeetechPacket.ParseReadResponse(servoError, servoError.Length));
        }

        [Fact]
        public void MeshLoaderReadsBinaryAndAsciiStl()
        {
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stl");
            using (var w = new BinaryWriter(File.Create(bin)))
            {
                // This binary header starts with "solid", as ASCII files do, so telling the format
                // by that word alone would fail here.
                w.Write(System.Text.Encoding.ASCII.GetBytes("solid part, binary".PadRight(80)));
                w.Write(2u);
                float[][] tris = { new float[] { 0, 0, 0, 10, 0, 0, 10, 10, 0 }, new float[] { 0, 0, 0, 10, 10, 0, 0, 10, 0 } };
                foreach (var t in tris)
                {
                    w.Write(0f); w.Write(0f); w.Write(1f);
                    foreach (var v in t) w.Write(v);
                    w.Write((ushort)0);
                }
            }
            var m = MeshLoader.Load(bin);
            Assert.Equal(2, m.Faces.Count);
            Assert.Equal(4, m.Vertices.Count);   // shared corners welded
            Assert.Equal(10.0, m.GetBoundingBox(false).Max.Y, 6);

            string ascii = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".stl");
            File.WriteAllText(ascii, "solid t\n facet normal 0 0 1\n  outer loop\n   vertex 0 0 5\n   vertex 1.5 0 5\n   vertex 0 2 5\n  endloop\n endfacet\nendsolid t\n");
            var a = MeshLoader.Load(ascii);
            Assert.Equal(1, a.Faces.Count);
            Assert.Equal(1.5, a.GetBoundingBox(false).Max.X, 6);
            // A missing file yields an empty mesh rather than an exception.
            Assert.Equal(0, MeshLoader.Load(Path.Combine(Path.GetTempPath(), "missing.stl")).Faces.Count);
        }
    }
}
