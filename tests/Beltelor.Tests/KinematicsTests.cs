/*
 * Drives the kinematics components end to end inside a test host: each test adds components, sets
 * literal inputs or wires one component's output into another's input, calls Solve, then reads
 * outputs back by name. Every robot comes from the library component. Its URDF path output feeds
 * the IK solver, joint tester, reachability map, collision, trajectory and export components.
 * Several results are checked against a separate forward-kinematics run of the parsed chain.
 * Inputs are set before Solve, and changing an input and solving again recomputes the same
 * component, which the tests use to check warnings, clamping and cached scenes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Grasshopper.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class KinematicsTests
    {
        // Px-Robots with its auto-created dropdown set to the named robot.
        static RobotLibraryComponent Robot(GhTestHost host, string name)
        {
            // Adding the library component gives its Robot input exactly one dropdown source,
            // which Single asserts. FindIndex matches the display name exactly, so a misspelt name
            // yields index -1.
            var lib = host.Add<RobotLibraryComponent>();
            var list = (GH_ValueList)In(lib, "Robot").Sources.Single();
            list.SelectItem(list.ListItems.FindIndex(i => i.Name == name));
            return lib;
        }

        static IGH_Param Urdf(RobotLibraryComponent lib) => Out(lib, "URDF Path");

        /// <summary>
        /// Each config becomes its own branch {i}, so branch order is waypoint order and branch i
        /// holds config i.
        /// </summary>
        static DataTree<double> Configs(params double[][] configs)
        {
            var tree = new DataTree<double>();
            for (int i = 0; i < configs.Length; i++) tree.AddRange(configs[i], new GH_Path(i));
            return tree;
        }

        /// <summary>
        /// Casts every item of the named output to a string, in output order; used for list outputs
        /// such as collision pairs and link names.
        /// </summary>
        static List<string> Texts(IGH_Component c, string output) => Items(c, output).Select(g => { g.CastTo(out string s); return s; }).ToList();

        [Fact]
        public void RobotLibraryListsTheBundledRobotsAndWarnsOnAnUnknownOne()
        {
            var host = new GhTestHost();
            var lib = Robot(host, "SO-101");
            var list = (GH_ValueList)In(lib, "Robot").Sources.Single();
            // Names are sorted before comparing, so only the set of bundled robots matters, not
            // the dropdown order.
            Assert.Equal(new[] { "KUKA KR10 R1100 sixx", "SO-101", "Universal Robots UR5" }, list.ListItems.Select(i => i.Name).OrderBy(n => n));
            host.Solve();
            string path = Item<string>(lib, "URDF Path");
            Assert.Equal("so101.urdf", Path.GetFileName(path));
            // Parsing the emitted path separately confirms that it names a URDF the parser reads
            // as five degrees of freedom.
            Assert.Equal(5, URDFParser.Parse(path).DOF);

            // The added item goes after the three bundled entries, so index 3 selects it. Its
            // expression names ur10, which the component answers with a warning and an empty URDF
            // Path.
            list.ListItems.Add(new GH_ValueListItem("old", "\"ur10\""));
            list.SelectItem(3);
            host.Solve();
            Assert.Empty(Items(lib, "URDF Path"));
            Assert.Contains("Robot not found in bundled library: ur10", lib.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void IkSolverPutsTheToolTipOnTheTargetAndReportsWhatItHits()
        {
            var host = new GhTestHost();
            var lib = Robot(host, "Universal Robots UR5");
            var tcp = host.Add<CreateToolComponent>();
            // The TCP sits 100 mm along the flange Z axis, and the tool mesh is a 40 × 40 × 100
            // box filling the space from flange to tip.
            Set(tcp, "tcpOffset", new Plane(new Point3d(0, 0, 100), Vector3d.XAxis, Vector3d.YAxis));
            Set(tcp, "mesh", Box(-20, -20, 0, 20, 20, 100));
            var ik = host.Add<IKSolverComponent>();
            Wire(ik, "urdfPath", Urdf(lib));
            Wire(ik, "tool", Out(tcp, "tcp"));
            // The plane's Z is the cross product of its axes, (-Y) × (-X) = -Z.
            var target = new Plane(new Point3d(500, 250, 150), -Vector3d.YAxis, -Vector3d.XAxis);   // tool pointing down
            Set(ik, "targetPlane", target);
            Set(ik, "seedAngles", 20.0, -60.0, 80.0, -110.0, -90.0, 0.0);
            Set(ik, "run", true);
            // The first box ends at z 60, below the 150 mm target. The second spans z 170 to 200
            // just above it, where the 100 mm tool body stands, so only obstacle_1 (zero-based) is
            // hit.
            Set(ik, "obstacles", Box(400, 150, 0, 600, 350, 60), Box(480, 230, 170, 520, 270, 200));
            Set(ik, "collisionOn", true);
            host.Solve();

            var tip = Item<Plane>(ik, "tcpPlane");
            // The solver log is passed as the failure message, so a miss shows the solver's own
            // report.
            Assert.True(tip.Origin.DistanceTo(target.Origin) < 0.1, Item<string>(ik, "error"));
            Assert.True((tip.ZAxis - target.ZAxis).Length < 0.01);
            // Flange and tip stay exactly the 100 mm tool offset apart, checked to six decimals.
            Assert.Equal(100, Item<Plane>(ik, "eefPlane").Origin.DistanceTo(tip.Origin), 6);
            Assert.Contains("Target shift distance: 100.00 mm", Item<string>(ik, "error"));   // the flange target behind the tool
            Assert.False(Item<bool>(ik, "isCollisionFree"));
            Assert.Equal(new[] { "__tool__ vs obstacle_1" }, Texts(ik, "collisionPairs"));
        }

        [Fact]
        public void JointTesterClampsAndReportsTheRobotAndItsCollisions()
        {
            var host = new GhTestHost();
            var lib = Robot(host, "Universal Robots UR5");
            var jt = host.Add<URDFJointTesterComponent>();
            Wire(jt, "urdfPath", Urdf(lib));
            Set(jt, "jointAngles", 0.0, 0.0, 200.0);                           // elbow past its 180° limit, the rest 0
            Set(jt, "obstacles", Box(600, -10, 80, 640, 40, 120));
            Set(jt, "collisionOn", true);
            host.Solve();

            // Index 2 is the elbow, and its requested 200 is reported as the clamped 180.
            Assert.Equal(180, Item<double>(jt, "currentAngles", 2), 4);
            var chain = URDFParser.Parse(Item<string>(lib, "URDF Path"));
            // The reference pose is in radians, with the elbow at π, the clamped 180°. Like the
            // tester input it has only three values.
            var fk = chain.ComputeFK(new List<double> { 0, 0, System.Math.PI });
            Assert.True(Item<Plane>(jt, "eefPlane").Origin.DistanceTo(fk.Origin) < 1e-3);
            // One skeleton item per link: seven links from base_link to wrist_3_link.
            Assert.Equal(7, Items(jt, "skeleton").Count);
            Assert.Equal("elbow_joint", Item<string>(jt, "jointNames", 2));
            // Element 4 of the flat limit list must read -180.
            Assert.Equal(-180, Item<double>(jt, "jointLimits", 4), 4);
            Assert.Equal(new[] { "base_link", "shoulder_link", "upper_arm_link", "forearm_link", "wrist_1_link", "wrist_2_link", "wrist_3_link" },
                         Texts(jt, "linkNames"));
            Assert.InRange(Item<double>(jt, "reach"), 850, 950);
            string folded = Item<string>(jt, "collisionStatus");                  // folded back onto the shoulder, clear of the box
            Assert.Contains("shoulder_link vs forearm_link", folded);
            Assert.DoesNotContain("obstacle_0", folded);

            // A single zero angle leaves the arm stretched out, so the forearm now reaches the box
            // at x 600 to 640.
            Set(jt, "jointAngles", 0.0);
            host.Solve();
            Assert.Contains("forearm_link vs obstacle_0", Item<string>(jt, "collisionStatus"));
        }

        [Fact]
        public void WorkspaceMapGivesColouredPointsAndAClosedOutline()
        {
            var host = new GhTestHost();
            var map = host.Add<ReachabilityMapComponent>();
            Wire(map, "urdf", Urdf(Robot(host, "SO-101")));
            // Few steps keep the sampled workspace small, yet it must still exceed 100 points.
            Set(map, "steps", 4);
            Set(map, "run", true);
            host.Solve();

            var points = Items(map, "points");
            Assert.True(points.Count > 100);
            Assert.Equal(points.Count, Items(map, "colors").Count);
            // Finds the sampled point closest to the world origin; its colour must have red 0 and
            // blue 255.
            var distances = points.Select(g => { g.CastTo(out Point3d p); return p.DistanceTo(Point3d.Origin); }).ToList();
            var nearest = Item<System.Drawing.Color>(map, "colors", distances.IndexOf(distances.Min()));
            Assert.Equal((0, 255), (nearest.R, nearest.B));   // blue nearest the base
            var outline = Item<Curve>(map, "boundary");
            Assert.True(outline.IsClosed);
        }

        [Fact]
        public void CollisionCheckFlagsThePoseThatRunsIntoTheBox()
        {
            var host = new GhTestHost();
            var cc = host.Add<CollisionCheckComponent>();
            Wire(cc, "urdfPath", Urdf(Robot(host, "KUKA KR10 R1100 sixx")));
            Set(cc, "obstacles", Box(700, -100, 300, 800, 100, 500));
            // Two configs: all zeros, which the box at x 700 to 800 hits, and the second joint at
            // -60, which clears it. The verdicts come back per branch in that order.
            Set(cc, "jointAngles", Configs(new double[6], new double[] { 0, -60, 0, 0, 0, 0 }));
            host.Solve();

            Assert.Equal(new[] { false, true }, Items(cc, "isValid").Select(g => { g.CastTo(out bool b); return b; }));
            var pairs = Tree(cc, "collisionPairs");
            // A colliding branch lists each pair, and a clear branch holds the single text OK.
            Assert.Contains("link_4 vs obstacle_0", pairs.get_DataList(new GH_Path(0)).Select(g => g.ToString()));
            Assert.Equal("OK", pairs.get_DataList(new GH_Path(1)).Single().ToString());
            Assert.False(Item<bool>(cc, "allValid"));

            // The cached scene follows a moved box, and another robot of the same size (its hand raised clear of the base).
            Set(cc, "obstacles", Box(700, -100, 1300, 800, 100, 1500));
            host.Solve();
            Assert.True(Item<bool>(cc, "allValid"));
            // Each run writes fresh files under unique names; high is low plus a second .urdf
            // suffix.
            string low = Path.Combine(Path.GetTempPath(), "beltelor-" + System.Guid.NewGuid().ToString("N") + ".urdf"), high = low + ".urdf";
            File.WriteAllText(low, CollisionTests.Urdf);
            // Only the hand's joint origin changes, lifted by 0.3 in URDF units. If the search
            // text stops matching, Replace leaves the content unchanged and the high case fails.
            File.WriteAllText(high, CollisionTests.Urdf.Replace("<child link='hand'/><origin xyz='0.2 0 0'/>", "<child link='hand'/><origin xyz='0.2 0 0.3'/>"));
            var cc2 = host.Add<CollisionCheckComponent>();
            // A two-value config for the two-joint test robot. No obstacles are set on cc2, so its
            // verdict depends on the robot alone.
            Set(cc2, "jointAngles", Configs(new double[] { 0, 149 }));
            foreach (var (file, valid) in new[] { (low, false), (high, true) })
            {
                // The same component is re-solved with each file. The verdict changes, so the new
                // path is picked up.
                Set(cc2, "urdfPath", file);
                host.Solve();
                Assert.Equal(valid, Item<bool>(cc2, "allValid"));
            }
        }

        [Fact]
        public void ValidateTrajectoryChecksEveryWaypoint()
        {
            var host = new GhTestHost();
            var vt = host.Add<ValidateTrajectoryComponent>();
            Wire(vt, "urdfPath", Urdf(Robot(host, "KUKA KR10 R1100 sixx")));
            Set(vt, "obstacles", Box(700, -100, 300, 800, 100, 500));
            // Waypoint 1 is the all-zero pose that hits this box in the collision test above.
            // Waypoints 0 and 2 clear it, giving two of three.
            Set(vt, "trajectory", Configs(new double[] { 0, -60, 0, 0, 0, 0 }, new double[6], new double[] { 90, 0, 0, 0, 0, 0 }));
            host.Solve();

            Assert.Equal(new[] { true, false, true }, Items(vt, "isValid").Select(g => { g.CastTo(out bool b); return b; }));
            Assert.False(Item<bool>(vt, "trajectoryValid"));
            Assert.Contains("Collision-free: 2/3", Item<string>(vt, "summary"));
        }

        [Fact]
        public void InterpolatorFillsLinearAndCubicAndShowsAWidthMistake()
        {
            var host = new GhTestHost();
            var lin = host.Add<TrajectoryInterpolatorComponent>();
            var cub = host.Add<TrajectoryInterpolatorComponent>();
            foreach (var c in new[] { lin, cub })
            {
                Set(c, "trajectory", Configs(new[] { 0.0, 0 }, new[] { 30.0, -20 }, new[] { 60.0, 0 }));
                // Two subdivisions per segment: 3 waypoints plus 2 × 2 inserted points give 7
                // branches.
                Set(c, "subdivisions", 2);
            }
            // Method 1 is set on lin only, so cub keeps the component default.
            Set(lin, "method", 1);
            host.Solve();

            Assert.Equal(7, Tree(lin, "smoothTrajectory").PathCount);
            // Flat index 3 counts across branches of two values each, so it is joint 2 of branch
            // 1, one third of the way from (0, 0) to (30, -20).
            Assert.Equal(-20 / 3.0, Item<double>(lin, "smoothTrajectory", 3), 9);   // (10, -6.67)
            // Index 7 is joint 2 of branch 3, where waypoint 1 lands after two inserted points.
            Assert.Equal(-20, Item<double>(cub, "smoothTrajectory", 7), 9);         // waypoint 1 kept
            Assert.True(Item<double>(cub, "smoothTrajectory", 3) < -20 / 3.0);      // the spline bends below the line

            // A one-value waypoint among two-value ones is rejected, and the log names waypoint 1
            // and its width.
            Set(cub, "trajectory", Configs(new[] { 0.0, 0 }, new[] { 30.0 }));
            host.Solve();
            Assert.StartsWith("Error: Waypoint 1 has 1 values", Item<string>(cub, "log"));
        }

        [Fact]
        public void ExportJsonWritesFramesJointsAndVerdicts()
        {
            var host = new GhTestHost();
            var lib = Robot(host, "Universal Robots UR5");
            host.Solve();
            var chain = URDFParser.Parse(Item<string>(lib, "URDF Path"));
            // Joint angles are in degrees while FK takes radians, so the first frame is exactly
            // the flange pose q reaches.
            double[] q = { 20, -60, 80, -110, -90, 0 };
            Plane reached = chain.ComputeFK(q.Select(d => d * System.Math.PI / 180).ToList());
            var frames = new DataTree<Plane>();
            // Both frames share branch 0. The second, at (600, 0, 300), is not where q puts the
            // flange, so its status is 1 while the first is 0.
            frames.AddRange(new[] { reached, new Plane(new Point3d(600, 0, 300), Vector3d.XAxis, Vector3d.YAxis) }, new GH_Path(0));
            var pairs = new DataTree<string>();
            // One pair verdict per joint branch, both clear.
            pairs.Add("OK", new GH_Path(0));
            pairs.Add("OK", new GH_Path(1));
            string file = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".json");

            var ex = host.Add<JsonExportComponent>();
            Set(ex, "frames", frames);
            Set(ex, "joints", Configs(q, q));
            Set(ex, "collisionPairs", pairs);
            Wire(ex, "urdfPath", Urdf(lib));
            Set(ex, "file", file);
            Set(ex, "write", true);
            host.Solve();

            Assert.Equal(new[] { 0, 1 }, Items(ex, "status").Select(g => { g.CastTo(out int s); return s; }));
            Assert.Equal(file, Item<string>(ex, "file"));
            string json = File.ReadAllText(file);
            // The joint order written to the JSON starts with the UR5's first joint name.
            Assert.Contains("\"jointOrder\": [\"shoulder_pan_joint\"", json);
            // Only the first frame counts as feasible.
            Assert.Contains("\"feasibleCount\": 1", json);
        }
    }
}
