/*
 * Tests part placement at three levels. The first is the component that runs an optimisation on
 * demand and reports a transform, trajectories and per-frame statuses. The second is the optimizer
 * alone against a synthetic quadratic evaluator. The third is the fitness evaluator's scoring,
 * frame statuses, pivot transform and screening stride. The component test follows a
 * click-then-poll cycle, since results arrive only after the background search finishes and are
 * withdrawn when inputs change. The optimizer test needs the search to be repeatable and every
 * evaluator the factory creates to be disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Beltelor.Grasshopper.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class PlacementTests
    {
        // Four print frames (Z up, tool pointing down) 10 mm above a 100 mm part, in two branches.
        static List<Plane> Frames() => new[] { (-40, -40), (40, -40), (40, 40), (-40, 40) }
            .Select(p => new Plane(new Point3d(p.Item1, p.Item2, 60), Vector3d.XAxis, Vector3d.YAxis)).ToList();

        /// <summary>
        /// Converts degrees to radians, runs FK for the flange plane, then maps it to the tool's
        /// TCP frame.
        /// </summary>
        static Plane Tcp(RobotChain chain, ToolData tool, IEnumerable<double> degrees) =>
            tool.T0CFToTCF(chain.ComputeFK(degrees.Select(d => d * Math.PI / 180).ToList()));

        [Fact]
        public void PlacePartFindsAFeasiblePlacementOnTheButtonAndMarksItStaleAfterAChange()
        {
            var host = new GhTestHost();
            var tcp = host.Add<CreateToolComponent>();
            Set(tcp, "tcpOffset", new Plane(new Point3d(0, 0, 100), Vector3d.XAxis, Vector3d.YAxis));
            Set(tcp, "mesh", Box(-20, -20, 0, 20, 20, 100));
            var place = host.Add<PlacePartComponent>();
            Set(place, "urdf", CollisionTests.RobotFile("ur5"));
            Wire(place, "tool", Out(tcp, "tcp"));
            var frames = new DataTree<Plane>();
            // The four frames are corners of an 80 mm square at z 60, split over paths {0;0} and
            // {0;1}. The placed output must keep that structure.
            frames.AddRange(Frames().Take(2), new GH_Path(0, 0));
            frames.AddRange(Frames().Skip(2), new GH_Path(0, 1));
            Set(place, "F", frames);
            Set(place, "M", Box(-50, -50, 0, 50, 50, 50));
            Set(place, "obs", Box(350, -200, 0, 450, -100, 300));
            Set(place, "bX", new Interval(300, 600));
            Set(place, "bY", new Interval(-200, 200));
            // Small grid, population and generation counts keep the search short.
            Set(place, "grid", 2);
            Set(place, "pop", 4);
            Set(place, "gens", 2);
            host.Solve();
            // Without a click the component only reports readiness and outputs no transform.
            Assert.Equal("ready — click Optimize", place.Message);
            Assert.Empty(Items(place, "T"));

            Click(place);
            var sw = Stopwatch.StartNew();
            // The search runs in the background, and each Solve picks up its state until the
            // message reads done, giving up after 60 s.
            while (place.Message != "done" && sw.Elapsed.TotalSeconds < 60) { Thread.Sleep(50); host.Solve(); }

            var report = Item<string>(place, "log");
            Assert.Contains("Validation (all 4 frames): 4 feasible", report);
            Assert.Equal(1.0, Item<double>(place, "ff"));
            Assert.True(Item<double>(place, "s") < PlacementFitnessEvaluator.InfeasiblePenalty);
            // Status 0 on every frame, the code the fitness test gets for its reachable,
            // collision-free placement.
            Assert.All(Items(place, "ok"), g => Assert.Equal(0, ((GH_Integer)g).Value));
            var t = Item<Transform>(place, "T");
            var placed = Tree(place, "placedFrames");
            Assert.Equal(new[] { new GH_Path(0, 0), new GH_Path(0, 1) }, placed.Paths);
            var traj = Tree(place, "traj");
            Assert.Equal(4, traj.PathCount);
            var chain = URDFParser.Parse(CollisionTests.RobotFile("ur5"));
            var tool = new ToolData { TCPInFlange = new Plane(new Point3d(0, 0, 100), Vector3d.XAxis, Vector3d.YAxis) };
            // Flattening keeps branch order, so flat[i] lines up with Frames()[i] and trajectory
            // branch i.
            var flat = placed.AllData(false).Select(g => ((GH_Plane)g).Value).ToList();
            for (int i = 0; i < 4; i++)
            {
                // f is a copy of frame i, moved by the found transform.
                var f = Frames()[i]; f.Transform(t);
                Assert.True(f.Origin.DistanceTo(flat[i].Origin) < 1e-9);
                var tip = Tcp(chain, tool, traj.Branches[i].Select(g => ((GH_Number)g).Value));
                Assert.True(tip.Origin.DistanceTo(f.Origin) < 1.0);
                Assert.True(tip.ZAxis * f.ZAxis < -0.99);                 // the tool approaches along -frame Z
            }

            // A same-sized box elsewhere still counts as a change, so the result is cleared.
            Set(place, "obs", Box(350, -300, 0, 450, -200, 300));     // moved, with the same vertex count
            host.Solve();
            Assert.Empty(Items(place, "T"));
            // Restoring the original box brings the result back without another click.
            Set(place, "obs", Box(350, -200, 0, 450, -100, 300));
            host.Solve();
            Assert.NotEmpty(Items(place, "T"));
            // Changing tol also invalidates the result and raises a stale warning.
            Set(place, "tol", 2.0);
            host.Solve();
            Assert.Empty(Items(place, "T"));
            Assert.Contains(place.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("result is stale"));
        }

        // A bowl with its floor at (1.3, -0.7, 0.25) and no grid point on it.
        sealed class Bowl : IPlacementEvaluator
        {
            /// <summary>
            /// Counts live instances with Interlocked, since evaluators are created for parallel
            /// workers. The test expects it back at 0.
            /// </summary>
            public static int Open;
            public Bowl() => Interlocked.Increment(ref Open);
            /// <summary>
            /// Score is 0 only at the floor, and the x[2] term is weighted 4.
            /// </summary>
            public PlacementScore Evaluate(double[] x) => new PlacementScore
            {
                Score = Math.Pow(x[0] - 1.3, 2) + Math.Pow(x[1] + 0.7, 2) + 4 * Math.Pow(x[2] - 0.25, 2),
                Feasible = true, FeasibleFraction = 1
            };
            public void Dispose() => Interlocked.Decrement(ref Open);
        }

        /// <summary>
        /// A 3 × 3 × 2 grid gives 18 starting evaluations, then a population of 10 per generation.
        /// </summary>
        static PlacementSearchSettings BowlSettings() => new PlacementSearchSettings
        {
            LowerBounds = new[] { -2.0, -2.0, -1.0 }, UpperBounds = new[] { 2.0, 2.0, 1.0 },
            GridDivisions = new[] { 3, 3, 2 }, Population = 10, MaxGenerations = 80, MaxDegreeOfParallelism = 4
        };

        [Fact]
        public void OptimizerFindsTheBowlFloorTheSameWayEveryRunAndCancelsWithTheBestSoFar()
        {
            // Two independent runs must give identical results, so the search is repeatable.
            var runs = Enumerable.Range(0, 2).Select(_ => PlacementOptimizer.Search(BowlSettings(), () => new Bowl(), null, CancellationToken.None)).ToList();
            var r = runs[0];
            Assert.Equal(1.3, r.BestX[0], 2);
            Assert.Equal(-0.7, r.BestX[1], 2);
            Assert.Equal(0.25, r.BestX[2], 2);
            Assert.Equal(r.BestX, runs[1].BestX);
            Assert.Equal(r.GenerationBestHistory, runs[1].GenerationBestHistory);
            // 18 grid evaluations plus 10 per generation; for example, 40 generations would give
            // 418.
            Assert.Equal(18 + r.Generations * 10, r.TotalEvaluations);
            Assert.False(r.Cancelled);

            using (var cts = new CancellationTokenSource())
            {
                var progress = new List<PlacementProgress>();
                // The progress callback cancels on its first report.
                var c = PlacementOptimizer.Search(BowlSettings(), () => new Bowl(), p => { progress.Add(p); cts.Cancel(); }, cts.Token);
                Assert.True(c.Cancelled);
                Assert.Equal(10, c.TotalEvaluations);                      // the first grid batch only
                Assert.Equal(0, c.Generations);
                // Exactly one progress report, from the grid stage, carrying the best point found
                // so far.
                Assert.Equal("grid", progress.Single().Stage);
                Assert.Equal(c.BestX, progress.Single().BestX);
            }
            // Every Bowl from both the full and the cancelled runs has been disposed.
            Assert.Equal(0, Bowl.Open);
        }

        [Fact]
        public void FitnessRanksEveryInfeasiblePlacementBelowAFeasibleOneAndSaysWhyFramesFail()
        {
            var chain = URDFParser.Parse(CollisionTests.RobotFile("ur5"));
            var tool = new ToolData { TCPInFlange = new Plane(new Point3d(0, 0, 100), Vector3d.XAxis, Vector3d.YAxis) };
            var part = Box(-50, -50, 0, 50, 50, 50);
            var pillar = Box(400, -300, 0, 460, -240, 800);
            // All four weights are set to 100, so path length, manipulability, joint limits and
            // windup all feed the score.
            var options = new PlacementFitnessOptions { WPathLength = 100, WManipulability = 100, WJointLimit = 100, WWindup = 100 };
            using var ev = new PlacementFitnessEvaluator(chain, tool, Frames(), part, new List<Mesh> { pillar }, options);

            // x is (tx, ty, rotation in radians), as the transform check below shows.
            var ok = ev.Validate(new[] { 450.0, 100, 0 });
            var far = ev.Validate(new[] { 2000.0, 0, 0 });
            var hit = ev.Validate(new[] { 430.0, -270, 0 });                // the part sits in the pillar
            // Status per frame: 0 reachable and clear, 1 out of reach at x 2000, 2 in collision.
            Assert.Equal(new[] { 0, 0, 0, 0 }, ok.FrameStatus);
            Assert.Equal(new[] { 1, 1, 1, 1 }, far.FrameStatus);
            Assert.Equal(new[] { 2, 2, 2, 2 }, hit.FrameStatus);
            Assert.True(hit.CollidingPairs.Keys.All(k => k.Contains("workpiece") || k.Contains("obstacle_0")));
            Assert.True(ok.Score.Feasible && !far.Score.Feasible && !hit.Score.Feasible);
            // Both infeasible placements score above the feasible one.
            Assert.True(ok.Score.Score < far.Score.Score && ok.Score.Score < hit.Score.Score);
            // Evaluate gives the same score as Validate, to nine decimals.
            Assert.Equal(ok.Score.Score, ev.Evaluate(new[] { 450.0, 100, 0 }).Score, 9);

            // The pivot (part box centre) goes to (tx, ty); the part turns about it.
            var pivot = PlacementFitnessEvaluator.ComputePivot(part, Frames());
            // Worked case: the pivot (0, 0, 25) goes to (100, 50, 25). The point (10, 0, 25) lies
            // 10 along X from it, turns 90° to 10 along Y, and lands at (100, 60, 25).
            var t = PlacementFitnessEvaluator.BuildPlacementTransform(new[] { 100.0, 50, Math.PI / 2 }, pivot);
            Assert.True((t * pivot).DistanceTo(new Point3d(100, 50, 25)) < 1e-9);
            Assert.True((t * new Point3d(10, 0, 25)).DistanceTo(new Point3d(100, 60, 25)) < 1e-9);

            // A zero stride is resolved from the count: 40 gives 1, 68 gives 2 and 4000 gives 30.
            // A non-zero stride such as 7 is kept.
            Assert.Equal(1, PlacementFitnessOptions.ResolveScreeningStride(0, 40));
            Assert.Equal(2, PlacementFitnessOptions.ResolveScreeningStride(0, 68));
            Assert.Equal(30, PlacementFitnessOptions.ResolveScreeningStride(0, 4000));
            Assert.Equal(7, PlacementFitnessOptions.ResolveScreeningStride(7, 68));
        }
    }
}
