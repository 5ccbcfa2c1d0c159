using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// Robot-agnostic reach estimate. The maximum radial (XY) extent of the
    /// chain's FK frame across its declared joint limits, sampled
    /// deterministically (uniform LIMIT_LOWER..LIMIT_UPPER, seed 7,
    /// 300 samples). The result is the URDF-declared upper bound, NOT a
    /// proven solve-time reach.
    /// </summary>
    public static class ReachEstimate
    {
        /// <summary>Deterministic sampling parameters.</summary>
        public const int Seed = 7;
        public const int Samples = 300;

        /// <summary>
        /// Fail-soft floor — the estimate is never below this.
        /// NOT a reach guarantee.
        /// </summary>
        public const double MinimumMm = 100.0;

        /// <summary>
        /// Return the URDF-declared upper bound on the FK frame's radial (XY)
        /// distance from the world origin in mm, given a loaded RobotChain.
        /// Returns MinimumMm when no chain is given, and never less than it.
        /// </summary>
        public static double FlangeRadialMm(RobotChain? chain)
        {
            if (chain == null) return MinimumMm;

            // The fixed seed makes repeated calls on the same chain return the same value.
            var rng = new Random(Seed);
            double maxExtent = 0.0;
            for (int i = 0; i < Samples; i++)
            {
                // One angle is produced per entry in ActiveJoints, in that order.
                var angles = new List<double>(chain.DOF);
                foreach (JointData j in chain.ActiveJoints)
                    angles.Add(j.LimitLower + rng.NextDouble() * (j.LimitUpper - j.LimitLower));
                Point3d o = chain.ComputeFK(angles).Origin;
                // Only XY distance counts, so height never enlarges the estimate.
                double r = Math.Sqrt(o.X * o.X + o.Y * o.Y);
                if (r > maxExtent) maxExtent = r;
            }
            // Example: a sampled maximum of 80 mm returns 100 mm.
            return Math.Max(maxExtent, MinimumMm);
        }

        /// <summary>
        /// Enumerate the link names that actually carry collision geometry.
        /// Walks links in tree order (BFS from BaseLink) plus any link
        /// not in BFS, skipping links whose `CollisionGeometry` AND
        /// `CollisionPrimitives` are both empty.
        /// </summary>
        public static List<string> CollisionLinkNames(RobotChain? chain)
        {
            var outp = new List<string>();
            if (chain == null) return outp;

            // This set is shared by the BFS and the later passes, so each name is output at most
            // once.
            var emitted = new HashSet<string>();
            void TryAdd(string name)
            {
                if (string.IsNullOrEmpty(name) || emitted.Contains(name)) return;
                // Names that are unknown or map to a null link are ignored.
                if (!chain.Links.TryGetValue(name, out LinkData? ld) || ld == null) return;
                if ((ld.CollisionGeometry == null || ld.CollisionGeometry.Count == 0) &&
                    (ld.CollisionPrimitives == null || ld.CollisionPrimitives.Count == 0))
                    return;
                emitted.Add(name);
                outp.Add(name);
            }

            // BFS from BaseLink for the tree order.
            var visited = new HashSet<string>();
            var queue = new Queue<LinkData>();
            if (chain.BaseLink != null)
            {
                queue.Enqueue(chain.BaseLink);
                // Links are marked on enqueue, so a link reached by two joints is queued only
                // once.
                visited.Add(chain.BaseLink.Name);
            }
            while (queue.Count > 0)
            {
                LinkData current = queue.Dequeue();
                TryAdd(current.Name);
                if (current.ChildrenJoints != null)
                    foreach (JointData j in current.ChildrenJoints)
                    {
                        string? c = j?.ChildLinkName;
                        if (!string.IsNullOrEmpty(c) && !visited.Contains(c))
                        {
                            visited.Add(c);
                            // A child name missing from Links is still marked visited but never
                            // queued.
                            if (chain.Links.TryGetValue(c, out LinkData? child) && child != null)
                                queue.Enqueue(child);
                        }
                    }
            }

            // Then any link defined in URDF but never reached from BaseLink.
            foreach (var joint in chain.AllJoints) TryAdd(joint.ChildLinkName);
            // This catches links that are neither reachable from BaseLink nor named as any joint's
            // child.
            foreach (KeyValuePair<string, LinkData> kvp in chain.Links) TryAdd(kvp.Key);

            return outp;
        }
    }
}
