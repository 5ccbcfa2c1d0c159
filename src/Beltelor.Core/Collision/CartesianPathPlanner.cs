using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Core.Models;
using Beltelor.Core.Solvers;

namespace Beltelor.Collision
{
    /// <summary>One waypoint of a replayed path: a path frame's config, or an injected travel move.</summary>
    public class PathWaypoint
    {
        public double[] Config;
        public bool IsTravel;
        /// <summary>The frame the waypoint works to (solver convention); for travel, the retract plane it heads for.</summary>
        public Plane TcpTarget;
    }

    public class HandoffResult
    {
        public List<PathWaypoint> Waypoints { get; } = new List<PathWaypoint>();
        /// <summary>Branch boundaries that got a retract–travel–approach move.</summary>
        public int TravelInjections { get; set; }
        public int IkSolves { get; set; }
    }

    /// <summary>
    /// How a replay's path collisions compare with Px-PlacePart's per-frame verdict
    /// (frameOK: 0 ok, 1 unreached, 2 collision).
    /// </summary>
    public class PathCollisionClassification
    {
        public bool HasFrameStatus;
        /// <summary>Collisions on frames the verdict had already failed.</summary>
        public int ExpectedCollisions;
        /// <summary>Collisions on frames the verdict passed (every collision when there is no verdict).</summary>
        public int GenuineViolations;
        /// <summary>Frames the verdict marked as collisions.</summary>
        public int FlaggedCollisionFrames;
        /// <summary>Of those, the ones that replay collision-free here.</summary>
        public int CollidingFramesReplayedFree;
        /// <summary>Every flagged collision frame replays free: the two scenes differ.</summary>
        public bool SceneMismatchSuspected;
        public bool IsViolation => GenuineViolations > 0;
    }

    /// <summary>Cartesian path helpers shared by the path follower and the placement search.</summary>
    public static class CartesianPathPlanner
    {
        /// <summary>
        /// Multi-start IK (DLSSolver's seeds, each solved with SolveFromSeed). Among the solutions
        /// whose TCP lands within tolMm of the target, collision-free ones win when a scene is given,
        /// then the one nearest the seed; when none lands within tolMm, the lowest-error one.
        /// </summary>
        public static List<double> RecoverySolve(RobotChain chain, CollisionScene sceneOrNull, ToolData tool,
                                                 Plane target, List<double> seed, double rotWeight, double tolMm)
        {
            // best holds solutions within tolMm; bestAny is the lowest-error fallback whatever its
            // error.
            List<double> best = null, bestAny = null;
            double bestDist = double.MaxValue, bestErr = double.MaxValue;
            bool bestFree = false;
            foreach (var s in DLSSolver.BuildMultiStartSeeds(chain, seed))
            {
                var q = DLSSolver.SolveFromSeed(chain, target, s, out _, tool, rotWeight);
                double err = (target.Origin - TcpAt(chain, tool, q.ToArray()).Origin).Length;
                if (err < bestErr) { bestErr = err; bestAny = q; }
                // Solutions outside tolMm only compete for bestAny.
                if (err > tolMm) continue;

                bool free = sceneOrNull == null || sceneOrNull.IsConfigurationValid(q.ToArray());
                double dist = 0;
                for (int j = 0; j < q.Count; j++)
                {
                    // Joints beyond the seed's length are compared against 0.
                    double d = q[j] - (j < seed.Count ? seed[j] : 0.0);
                    dist += d * d;
                }
                // A free solution always beats a colliding one; among equals, the smaller squared
                // joint distance to the seed wins.
                if (best == null || (free && !bestFree) || (free == bestFree && dist < bestDist))
                {
                    best = q; bestDist = dist; bestFree = free;
                }
            }
            // Null only when no seed was tried.
            return best ?? bestAny;
        }

        /// <summary>
        /// Replays one config per frame, branch after branch, and between two branches injects a
        /// retract from the last frame (back along its approach axis by retractDist), a joint-space
        /// travel and the approach to the next branch's first frame, the retract points solved with
        /// RecoverySolve.
        /// </summary>
        public static HandoffResult SolveHandoff(RobotChain chain, ToolData tool, CollisionScene scene,
                                                 List<IReadOnlyList<Plane>> framesPerBranch, List<double[]> configs,
                                                 double rotWeight, double retractDist)
        {
            var result = new HandoffResult();
            // k runs over configs across all branches, so configs must hold one entry per frame,
            // flattened in branch order.
            int k = 0;
            double[] lastConfig = null;
            Plane lastFrame = Plane.Unset;
            foreach (var frames in framesPerBranch)
            {
                // An empty branch adds nothing and is not a boundary; lastConfig carries over to
                // the next non-empty branch.
                if (frames.Count == 0) continue;
                // With retractDist at 0.01 or less, branches join directly with no travel.
                if (lastConfig != null && retractDist > 0.01)
                {
                    // Plane is a struct, so these are copies moved back along their own Z axis;
                    // the frames themselves are untouched.
                    var lastRetract = lastFrame; lastRetract.Origin += lastFrame.ZAxis * -retractDist;
                    var firstRetract = frames[0]; firstRetract.Origin += frames[0].ZAxis * -retractDist;
                    var up = RecoverySolve(chain, scene, tool, lastRetract, lastConfig.ToList(), rotWeight, 5.0).ToArray();
                    // Seeded with the next branch's first config, since k has not yet moved past
                    // it.
                    var down = RecoverySolve(chain, scene, tool, firstRetract, configs[k].ToList(), rotWeight, 5.0).ToArray();
                    result.IkSolves += 2;
                    result.TravelInjections++;

                    result.Waypoints.Add(new PathWaypoint { Config = up, IsTravel = true, TcpTarget = lastRetract });
                    // About one step per 5 mm of straight distance between the retract points, at
                    // least 10: 120 mm gives 24 steps.
                    int steps = Math.Max(10, (int)Math.Ceiling((lastRetract.Origin - firstRetract.Origin).Length / 5.0));
                    // Starts at step 1 because up is already added; the last step (t = 1) equals
                    // down and serves as the approach start.
                    for (int step = 1; step <= steps; step++)
                    {
                        double t = (double)step / steps;
                        var iv = new double[up.Length];
                        // Linear in joint space, so the TCP does not follow a straight line during
                        // travel.
                        for (int j = 0; j < iv.Length; j++) iv[j] = up[j] + t * (down[j] - up[j]);
                        result.Waypoints.Add(new PathWaypoint { Config = iv, IsTravel = true, TcpTarget = firstRetract });
                    }
                }
                foreach (var frame in frames)
                {
                    lastConfig = configs[k++];
                    lastFrame = frame;
                    result.Waypoints.Add(new PathWaypoint { Config = lastConfig, IsTravel = false, TcpTarget = frame });
                }
            }
            return result;
        }

        /// <summary>The tool's TCP at a config (the flange when there is no tool).</summary>
        public static Plane TcpAt(RobotChain chain, ToolData tool, double[] config)
        {
            var fk = chain.ComputeFK(config.ToList());
            return tool != null ? tool.T0CFToTCF(fk) : fk;
        }

        /// <summary>
        /// Compares per-frame collisions found on replay with the frame verdicts (null when none
        /// was given, in which case every collision counts as a violation).
        /// </summary>
        public static PathCollisionClassification ClassifyPathCollisions(List<bool> collidedPerFrame, List<int> frameStatusOrNull)
        {
            // A null or empty status list leaves every status at 0, so every collision counts as
            // genuine.
            var c = new PathCollisionClassification { HasFrameStatus = frameStatusOrNull != null && frameStatusOrNull.Count > 0 };
            for (int i = 0; i < collidedPerFrame.Count; i++)
            {
                bool hit = collidedPerFrame[i];
                // When statuses are given, there must be at least one per replayed frame.
                int status = c.HasFrameStatus ? frameStatusOrNull[i] : 0;
                // Status 1 (unreached) also makes a collision expected.
                if (hit && status != 0) c.ExpectedCollisions++;
                if (hit && status == 0) c.GenuineViolations++;
                if (status == 2)
                {
                    c.FlaggedCollisionFrames++;
                    if (!hit) c.CollidingFramesReplayedFree++;
                }
            }
            // Needs at least one flagged frame, so a verdict with no collision frames never
            // suggests a mismatch.
            c.SceneMismatchSuspected = c.FlaggedCollisionFrames > 0 && c.CollidingFramesReplayedFree == c.FlaggedCollisionFrames;
            return c;
        }
    }
}
