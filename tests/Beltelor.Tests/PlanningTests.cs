/*
 * Tests motion planning: the RRT component and planner, and the Cartesian path component, which
 * turns curves, points or replayed joint configs into one joint trajectory with travel moves
 * between branches. Planner output is checked separately, either by wiring it into the collision
 * check component or by running forward kinematics of the parsed UR5 on trajectory rows. Joint
 * values on component inputs and outputs are in degrees while the chain and planner take radians,
 * so Rad converts before each FK call. The last test checks, on its own, how path collisions are
 * classified against per-frame statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beltelor.Collision;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Beltelor.Grasshopper.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class PlanningTests
    {
        /// <summary>
        /// Selects the UR5 in the library component's auto-created dropdown and returns its URDF
        /// path output for wiring.
        /// </summary>
        static IGH_Param Ur5(GhTestHost host)
        {
            var lib = host.Add<RobotLibraryComponent>();
            var list = (GH_ValueList)In(lib, "Robot").Sources.Single();
            list.SelectItem(list.ListItems.FindIndex(i => i.Name == "Universal Robots UR5"));
            return Out(lib, "URDF Path");
        }

        static RobotChain Ur5Chain() => URDFParser.Parse(CollisionTests.RobotFile("ur5"));

        /// <summary>
        /// Reads one branch of a tree output as doubles, the joint values of one trajectory row.
        /// </summary>
        static double[] Row(GH_Structure<IGH_Goo> tree, int branch) =>
            tree.get_DataList(new GH_Path(branch)).Select(g => { g.CastTo(out double v); return v; }).ToArray();

        static List<double> Rad(IEnumerable<double> degrees) => degrees.Select(d => d * Math.PI / 180).ToList();

        /// <summary>
        /// IK seed in degrees for the UR5, shared by the Cartesian tests.
        /// </summary>
        static readonly double[] Seed = { 20, -60, 80, -110, -90, 0 };

        [Fact]
        public void RrtGoesOverTheBoxAndGivesUpWithTooFewIterationsOrAStartOutOfLimits()
        {
            var host = new GhTestHost();
            var urdf = Ur5(host);
            var rrt = host.Add<UniversalRRTComponent>();
            Wire(rrt, "urdfPath", urdf);
            Set(rrt, "startConfig", 0.0, -60.0, 60.0, -90.0, -90.0, 0.0);
            Set(rrt, "goalConfig", 120.0, -60.0, 60.0, -90.0, -90.0, 0.0);   // the straight sweep hits the box at 60°
            Set(rrt, "obstacles", Box(200, 550, 0, 350, 800, 600));
            Set(rrt, "collisionOn", true);
            var cc = host.Add<CollisionCheckComponent>();
            Wire(cc, "urdfPath", urdf);
            // The RRT trajectory is re-checked by a separate collision component against the same
            // box.
            Wire(cc, "jointAngles", Out(rrt, "trajectory"));
            Set(cc, "obstacles", Box(200, 550, 0, 350, 800, 600));
            host.Solve();

            var path = Tree(rrt, "trajectory");
            // Values are rounded to 9 decimals so degree and radian round trips still compare
            // equal to the start and goal.
            Assert.Equal(new[] { 0.0, -60, 60, -90, -90, 0 }, Row(path, 0).Select(v => Math.Round(v, 9)));
            Assert.Equal(new[] { 120.0, -60, 60, -90, -90, 0 }, Row(path, path.PathCount - 1).Select(v => Math.Round(v, 9)));
            for (int i = 1; i < path.PathCount; i++)
            {
                var a = Row(path, i - 1); var b = Row(path, i);
                // Consecutive rows may differ by at most 0.1 rad of joint-space distance,
                // expressed in degrees (about 5.73) plus a small tolerance.
                Assert.True(Math.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum()) <= 0.1 * 180 / Math.PI + 1e-6);
            }
            Assert.True(Item<bool>(cc, "allValid"));
            Assert.Contains("path found", Item<string>(rrt, "log"));

            // Twenty iterations are too few to get around the box. The trajectory empties and
            // exactly one warning is raised.
            Set(rrt, "maxIter", 20);
            host.Solve();
            Assert.Empty(Items(rrt, "trajectory"));
            Assert.Contains("no path found within maxIter=20", Item<string>(rrt, "log"));
            Assert.Single(rrt.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            Set(rrt, "startConfig", 0.0, -60.0, 200.0, -90.0, -90.0, 0.0);    // elbow past 180°
            host.Solve();
            string log = Item<string>(rrt, "log");
            // The log names the joint that puts the start out of limits.
            Assert.Contains("Start: OUT OF JOINT LIMITS — elbow_joint", log);
            Assert.Contains("start configuration is invalid", log);
        }

        [Fact]
        public void RrtRefusesACollidingGoal()
        {
            var chain = Ur5Chain();
            var scene = new CollisionScene(chain, null);
            scene.Build();
            scene.AddObstacle("box", Box(200, 550, 0, 350, 800, 600));
            // Limits come from the active joints and are compared with the radian configs below.
            double[] lo = chain.ActiveJoints.Select(j => j.LimitLower).ToArray(), hi = chain.ActiveJoints.Select(j => j.LimitUpper).ToArray();
            // inBox is the 60° sweep position that hits the box in the previous test.
            double[] clear = Rad(new[] { 0.0, -60, 60, -90, -90, 0 }).ToArray(), inBox = Rad(new[] { 60.0, -60, 60, -90, -90, 0 }).ToArray();

            // With the goal inside the box, Plan returns null and says why in its log.
            Assert.Null(RrtPlanner.Plan(clear, inBox, lo, hi, 0.1, 5000, 0.15, scene.IsConfigurationValid, out string log));
            Assert.Contains("goal configuration is invalid", log);
        }

        [Fact]
        public void CartPathFollowsCurveBranchesWithTravelBetweenAndReportsCollisions()
        {
            var host = new GhTestHost();
            var urdf = Ur5(host);
            var tcp = host.Add<CreateToolComponent>();
            Set(tcp, "tcpOffset", new Plane(new Point3d(0, 0, 100), Vector3d.XAxis, Vector3d.YAxis));
            Set(tcp, "mesh", Box(-20, -20, 0, 20, 20, 100));
            var cp = host.Add<CartesianPathComponent>();
            Wire(cp, "urdfPath", urdf);
            Wire(cp, "tool", Out(tcp, "tcp"));
            var paths = new DataTree<Curve>();
            // Branch 0 is a right-angle polyline at z 200.
            paths.Add(new PolylineCurve(new[] { new Point3d(400, 100, 200), new Point3d(500, 100, 200), new Point3d(500, 200, 200) }), new GH_Path(0));
            paths.Add(new PolylineCurve(new[] { new Point3d(400, 300, 100), new Point3d(500, 300, 100) }), new GH_Path(1));   // through the box top
            Set(cp, "path", paths);
            // Six samples per branch give 12 path frames in all.
            Set(cp, "subdivisions", 6);
            Set(cp, "seedAngles", Seed.Cast<object>().ToArray());
            // Travel between branches lifts 30 along the tool before crossing.
            Set(cp, "retractDist", 30.0);
            Set(cp, "obstacles", Box(380, 280, 0, 520, 320, 120));
            Set(cp, "collisionOn", true);
            Set(cp, "run", true);
            host.Solve();

            var chain = Ur5Chain();
            var traj = Tree(cp, "trajectory");
            var tips = Items(cp, "tcpPoints").Select(g => { g.CastTo(out Point3d p); return p; }).ToList();
            Assert.Equal(traj.PathCount, tips.Count);
            Assert.True(traj.PathCount > 12 + 10);                             // 12 samples and the travel between
            var frames = Items(cp, "frames").Select(g => { g.CastTo(out Plane p); return p; }).ToList();
            Assert.Equal(12, frames.Count);
            for (int i = 0; i < 12; i++)
            {
                // Row index of sample i: the first six rows are branch 0, the last six branch 1,
                // and the travel rows sit in between.
                int w = i < 6 ? i : traj.PathCount - 12 + i;
                var reached = chain.ComputeFK(Rad(Row(traj, w)));
                Assert.True((reached.Origin + reached.ZAxis * 100).DistanceTo(frames[i].Origin) < 0.1);             // the tip, 100 along the flange Z
                Assert.True((reached.ZAxis + Vector3d.ZAxis).Length < 0.01);                                    // tool pointing down
                Assert.True(tips[w].DistanceTo(frames[i].Origin) < 0.1);
            }
            Assert.InRange(tips[6].Z, 220, 230);                               // lifted towards 30 above the last point of branch 0 ...
            Assert.Equal(130, tips[traj.PathCount - 7].Z, 0);                  // ... and 30 above the first point of branch 1

            var pairs = Tree(cp, "collisionPairs");
            Assert.Equal("OK", pairs.get_DataList(new GH_Path(0)).Single().ToString());
            // The last row is branch 1's final sample, where the tool mesh meets the box.
            Assert.Equal("__tool__ vs obstacle_0", pairs.get_DataList(new GH_Path(traj.PathCount - 1)).Single().ToString());
            // The log counts colliding rows, six here.
            Assert.Contains("Collisions: 6/", Item<string>(cp, "log"));
            Assert.Contains($"Avg TCP error: {Enumerable.Range(0, 12).Average(i => tips[i < 6 ? i : traj.PathCount - 12 + i].DistanceTo(frames[i].Origin)):F3} mm", Item<string>(cp, "log"));   // over the 12 path waypoints only
        }

        [Fact]
        public void CartPathAimsPointsAtTheReferenceMeshAndHoldsLockedJoints()
        {
            var host = new GhTestHost();
            var cp = host.Add<CartesianPathComponent>();
            Wire(cp, "urdfPath", Ur5(host));
            var slope = new Mesh();                                            // rising 45° towards +X
            // The slope has z = x - 300 over y 0 to 400, so both targets at x 550 sit 10 above its
            // surface at z 250.
            slope.Vertices.Add(500, 0, 200); slope.Vertices.Add(700, 0, 400); slope.Vertices.Add(700, 400, 400); slope.Vertices.Add(500, 400, 200);
            slope.Faces.AddFace(0, 1, 2); slope.Faces.AddFace(0, 2, 3);
            Set(cp, "path", new Point3d(550, 150, 260), new Point3d(550, 250, 260));
            Set(cp, "refMesh", slope);
            Set(cp, "seedAngles", Seed.Cast<object>().ToArray());
            Set(cp, "run", true);
            host.Solve();

            // Unit normal of the slope, facing up and towards -X. Every output frame's Z must
            // equal it.
            var normal = new Vector3d(-1, 0, 1); normal.Unitize();
            foreach (var g in Items(cp, "frames")) { g.CastTo(out Plane f); Assert.True((f.ZAxis - normal).Length < 1e-6); }
            var chain = Ur5Chain();
            // No tool is wired, so the flange itself must reach the point with its Z opposite the
            // normal.
            var reached = chain.ComputeFK(Rad(Row(Tree(cp, "trajectory"), 1)));
            Assert.True(reached.Origin.DistanceTo(new Point3d(550, 250, 260)) < 0.1);
            Assert.True((reached.ZAxis + normal).Length < 0.01);               // the tool points into the slope

            // The first lock names a real joint at 30°. The second names a joint the robot lacks
            // and must only raise a warning quoting that entry.
            Set(cp, "lockJoints", "wrist_3_joint=30", "wrist_9_joint=10");
            host.Solve();
            // The locked joint drops out of the trajectory, so each row has five values.
            Assert.Equal(5, Row(Tree(cp, "trajectory"), 0).Length);
            string error = null;
            // The reference chain gets the same lock, 30° as π/6 radians, before FK on a
            // five-value row.
            Assert.True(chain.LockJoint("wrist_3_joint", Math.PI / 6, ref error));
            Assert.True(chain.ComputeFK(Rad(Row(Tree(cp, "trajectory"), 1))).Origin.DistanceTo(new Point3d(550, 250, 260)) < 0.1);
            Assert.Contains(cp.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("'wrist_9_joint=10'"));
        }

        [Fact]
        public void CartPathReplaysIkConfigsAndCrossChecksThemAgainstFrameOk()
        {
            var host = new GhTestHost();
            var urdf = Ur5(host);
            var targets = new[] { new Point3d(400, 100, 200), new Point3d(450, 100, 200), new Point3d(400, 300, 100), new Point3d(450, 300, 100) };
            var configs = new DataTree<double>();
            // One IK solve per target, each appended as a new branch; BranchCount before adding is
            // the next index.
            foreach (var t in targets)
            {
                var ik = host.Add<IKSolverComponent>();
                Wire(ik, "urdfPath", urdf);
                Set(ik, "targetPlane", new Plane(t, Vector3d.XAxis, -Vector3d.YAxis));   // solver frame: Z along the tool
                Set(ik, "seedAngles", Seed.Cast<object>().ToArray());
                Set(ik, "run", true);
                host.Solve();
                configs.AddRange(Items(ik, "jointAngles").Select(g => { g.CastTo(out double v); return v; }), new GH_Path(configs.BranchCount));
            }
            var cp = host.Add<CartesianPathComponent>();
            Wire(cp, "urdfPath", urdf);
            var frames = new DataTree<Plane>();
            // Frames 0 and 1 form branch 0 and frames 2 and 3 form branch 1, since i / 2
            // truncates.
            for (int i = 0; i < 4; i++) frames.Add(new Plane(targets[i], Vector3d.XAxis, Vector3d.YAxis), new GH_Path(i / 2));
            Set(cp, "path", frames);
            Set(cp, "configs", configs);
            var frameOk = new DataTree<int>();
            // Only the fourth frame is marked 2, so a hit there is expected and a hit on the third
            // is not.
            frameOk.AddRange(new[] { 0, 0 }, new GH_Path(0)); frameOk.AddRange(new[] { 0, 2 }, new GH_Path(1));
            Set(cp, "frameOK", frameOk);
            Set(cp, "obstacles", Box(380, 280, 0, 520, 320, 120));   // the second branch runs into it
            Set(cp, "collisionOn", true);
            Set(cp, "run", true);
            host.Solve();

            var traj = Tree(cp, "trajectory");
            // Replayed configs appear unchanged as the first and last trajectory rows.
            Assert.Equal(configs.Branch(0), Row(traj, 0));
            Assert.Equal(configs.Branch(3), Row(traj, traj.PathCount - 1));
            string log = Item<string>(cp, "log");
            Assert.Contains("4 validated configs replayed across 2 branch(es)", log);
            // One branch boundary needs travel, found with two IK solves.
            Assert.Contains("Travel injections: 1 boundary(ies), 2 IK solves", log);
            // Branch 0 ends at (450, 100, 200), so the first travel point, index 2, is 5 above it
            // at z 205.
            Assert.True(Item<Point3d>(cp, "tcpPoints", 2).DistanceTo(new Point3d(450, 100, 205)) < 0.1);   // retract: 5 back along the tool from branch 0's end
            Assert.Contains("1 collision(s) on frames it had already marked unreachable (expected), 1 on frames it said were fine", log);
            // The third-frame hit contradicts its status of 0, one frame out of four.
            Assert.Contains(cp.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("DISAGREES WITH Px-PlacePart: 1/4"));

            var three = new DataTree<double>();
            for (int i = 0; i < 3; i++) three.AddRange(configs.Branch(i), new GH_Path(i));
            // Dropping one config leaves 4 frames against 3 configs, which is an error, not a
            // warning.
            Set(cp, "configs", three);
            host.Solve();
            Assert.Contains(cp.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("HANDOFF requires one config per frame: 4 frames vs 3 configs"));
        }

        [Fact]
        public void PathCollisionsAreClassifiedAgainstTheFrameVerdicts()
        {
            // One hit flag per frame: frames 0 and 2 collide.
            var hits = new List<bool> { true, false, true, false };
            // Without statuses every hit counts as genuine: 2 violations.
            var none = CartesianPathPlanner.ClassifyPathCollisions(hits, null);
            Assert.False(none.HasFrameStatus);
            Assert.Equal(2, none.GenuineViolations);
            Assert.True(none.IsViolation);

            // With statuses 2, 0, 1, 0, the hits on frame 0 (status 2) and frame 2 (status 1) are
            // both expected and none is genuine. Only frame 0 counts as a flagged collision frame,
            // and it was hit, so none replayed free.
            var agreed = CartesianPathPlanner.ClassifyPathCollisions(hits, new List<int> { 2, 0, 1, 0 });
            Assert.Equal((2, 0, 1, 0), (agreed.ExpectedCollisions, agreed.GenuineViolations, agreed.FlaggedCollisionFrames, agreed.CollidingFramesReplayedFree));
            Assert.False(agreed.IsViolation);
            Assert.False(agreed.SceneMismatchSuspected);

            // Frame 1 hits with status 0, giving one genuine violation. Frames 0 and 2 are flagged
            // 2 yet replay clear, so two replayed free and a scene mismatch is suspected.
            var mismatch = CartesianPathPlanner.ClassifyPathCollisions(new List<bool> { false, true, false }, new List<int> { 2, 0, 2 });
            Assert.Equal((1, 2, 2), (mismatch.GenuineViolations, mismatch.FlaggedCollisionFrames, mismatch.CollidingFramesReplayedFree));
            Assert.True(mismatch.SceneMismatchSuspected);
            Assert.True(mismatch.IsViolation);
        }
    }
}
