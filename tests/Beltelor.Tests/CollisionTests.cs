/*
 * Checks which body pairs CollisionScene reports for a joint configuration, and which pairs it
 * excuses. The tests use either the UR5 URDF found beside the Grasshopper project or the small
 * sphere robot in Urdf, with GhTestHost boxes as obstacles. Each test builds the scene, may learn
 * allowed pairs from a pose or allow tool contact, then compares the reported pairs as ordered "a
 * vs b" lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beltelor.Collision;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Rhino.Geometry;
using Xunit;

namespace Beltelor.Tests
{
    public class CollisionTests
    {
        // Spheres (mm): base r60 at the origin, arm r60 at (0,0,100), hand r60 200 mm out along the
        // hand from (200,0,100); j2 = 2.6 swings the hand into the base. tool0 300 mm out from the hand frame.
        internal const string Urdf = @"<robot name='c'>
  <link name='base'><collision><geometry><sphere radius='0.06'/></geometry></collision></link>
  <link name='arm'><collision><geometry><sphere radius='0.06'/></geometry></collision></link>
  <link name='hand'><collision><origin xyz='0.2 0 0'/><geometry><sphere radius='0.06'/></geometry></collision></link>
  <link name='tool0'/>
  <joint name='j1' type='revolute'><parent link='base'/><child link='arm'/><origin xyz='0 0 0.1'/><axis xyz='0 0 1'/><limit lower='-3' upper='3'/></joint>
  <joint name='j2' type='revolute'><parent link='arm'/><child link='hand'/><origin xyz='0.2 0 0'/><axis xyz='0 1 0'/><limit lower='-3' upper='3'/></joint>
  <joint name='flange' type='fixed'><parent link='hand'/><child link='tool0'/><origin xyz='0.3 0 0'/></joint>
</robot>";

        /// <summary>
        /// Walks up from the test binary folder until one holds src/Beltelor.Grasshopper/Robots, so
        /// the lookup works from any build output depth.
        /// </summary>
        internal static string RobotFile(string id)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "src", "Beltelor.Grasshopper", "Robots"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "src", "Beltelor.Grasshopper", "Robots", id + ".urdf");
        }

        static List<string> Pairs(CollisionScene scene, double[] q) =>
            scene.GetCollisions(q).Select(p => { var (a, b) = scene.Names.Resolve(p); return a + " vs " + b; }).ToList();

        [Fact]
        public void CapsuleHitsABoxInItsWayAndMissesOneBeside()
        {
            var chain = URDFParser.Parse(RobotFile("ur5"));
            var scene = new CollisionScene(chain, null);
            scene.Build();
            // Learning at the home pose, before any obstacle is added, excuses the robot's own
            // overlaps there and leaves only obstacle hits to report.
            scene.LearnAllowedFromPose(new double[chain.DOF]);
            scene.AddObstacle("on_forearm", GhTestHost.Box(600, -10, 80, 640, 40, 120));     // the forearm runs along x at y 16, z 89
            scene.AddObstacle("above_forearm", GhTestHost.Box(600, -10, 160, 640, 40, 200));
            Assert.Equal(new[] { "forearm_link vs on_forearm" }, Pairs(scene, new double[6]));
            Assert.Empty(Pairs(scene, new double[] { 0, -0.6, 0, 0, 0, 0 }));      // shoulder lifts the arm clear of both
            Assert.Equal(9, scene.Names.Count);

            // A rod across the forearm, its points listed from the middle: its hull keeps both ends.
            var rod = new Mesh();
            foreach (double y in new[] { 200.0, 700, -100, 500, 300 }) rod.Vertices.Add(620, y, 89);
            scene.AddObstacle("rod", rod);
            Assert.Equal(new[] { "forearm_link vs on_forearm", "forearm_link vs rod" }, Pairs(scene, new double[6]));
        }

        [Fact]
        public void AdjacentLinksAreNeverReportedAndLearnedPairsAreExcused()
        {
            var chain = CoreTests.LoadChain(Urdf);
            var scene = new CollisionScene(chain, null);
            scene.Build();
            var swung = new double[] { 0, 2.6, 99 };                                  // extra value ignored
            Assert.True(scene.IsConfigurationValid(new double[0]));                 // base/arm and arm/hand overlap: joined
            // At j2 = 2.6 the hand sphere centre swings from (400, 0, 100) to about (29, 0, -3).
            // That is some 29 mm from the base centre, well inside the 120 mm sum of radii. It is
            // also about 107 mm from the arm, but arm and hand are joined.
            Assert.Equal(new[] { "base vs hand" }, Pairs(scene, swung));
            Assert.Equal(1, scene.LearnAllowedFromPose(swung));
            Assert.Equal(1, scene.LearnedSelfOverlapPairs);
            Assert.True(scene.IsConfigurationValid(swung));
        }

        [Fact]
        public void ToolContactIsAllowedOnlyWithTheNamedBody()
        {
            var chain = CoreTests.LoadChain(Urdf);
            // At the zero pose tool0 sits at 200 + 300 = 500 mm along x with world-aligned axes.
            // The tool box therefore spans x 490..510 and z 100..120, reaching into the workpiece
            // above z 115 and into obstacle_0 past x 505.
            var tool = new ToolData { VisualMesh = GhTestHost.Box(-10, -10, 0, 10, 10, 20) };   // tool0 at (500,0,100)
            var scene = new CollisionScene(chain, tool);
            scene.Build();
            scene.AddObstacle("workpiece", GhTestHost.Box(490, -10, 115, 510, 10, 140));
            scene.AddObstacle("obstacle_0", GhTestHost.Box(505, -10, 100, 530, 10, 110));
            Assert.Equal(new[] { "__tool__ vs workpiece", "__tool__ vs obstacle_0" }, Pairs(scene, new double[2]));
            scene.AllowToolContactWith("workpiece");
            Assert.Equal(new[] { "__tool__ vs obstacle_0" }, Pairs(scene, new double[2]));
            // The remaining pair involves an obstacle, so it is learned only with includeEnv and
            // is not counted as a self overlap.
            Assert.Equal(0, scene.LearnAllowedFromPose(new double[2]));              // environment only with includeEnv
            Assert.Equal(1, scene.LearnAllowedFromPose(new double[2], includeEnv: true));
            Assert.Equal(0, scene.LearnedSelfOverlapPairs);
        }
    }
}
