using System;
using System.Collections.Generic;

namespace Beltelor.Core.Solvers
{
    /// <summary>
    /// Rapidly-exploring random tree in joint space (radians). Samples uniformly within the
    /// joint limits (the goal itself with probability goalBias), grows the tree from the
    /// nearest node by at most stepSize, and accepts an edge only when every configuration
    /// along it, at stepSize resolution, passes isValid. The path is not smoothed.
    /// </summary>
    public static class RrtPlanner
    {
        // Fixed seed: the same inputs plan the same path on every solve.
        private const int RandomSeed = 12345;

        /// <summary>
        /// Plans a path start … goal. Returns null when start or goal is invalid or the tree
        /// does not reach the goal within maxIter expansions; log says why.
        /// </summary>
        public static List<double[]> Plan(double[] start, double[] goal, double[] lower, double[] upper,
                                          double stepSize, int maxIter, double goalBias,
                                          Func<double[], bool> isValid, out string log)
        {
            int n = start.Length;
            // The negated test also rejects NaN. A zero step would make EdgeValid divide by zero
            // at its first check.
            if (!(stepSize > 0)) { log = $"RRT: stepSize must be > 0 (got {stepSize})."; return null; }
            if (!isValid(start)) { log = "RRT: start configuration is invalid (collision or outside the joint limits)."; return null; }
            if (!isValid(goal)) { log = "RRT: goal configuration is invalid (collision or outside the joint limits)."; return null; }

            var nodes = new List<double[]> { (double[])start.Clone() };
            // parents[i] is the index of node i's parent. The root's -1 is what ends the walk back
            // to start at 66.
            var parents = new List<int> { -1 };
            var rng = new Random(RandomSeed);
            double closest = Distance(start, goal);

            for (int iter = 1; iter <= maxIter; iter++)
            {
                var sample = new double[n];
                if (rng.NextDouble() < goalBias) Array.Copy(goal, sample, n);
                else for (int j = 0; j < n; j++) sample[j] = lower[j] + rng.NextDouble() * (upper[j] - lower[j]);

                int near = 0;
                double best = double.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    double d = Distance(nodes[i], sample);
                    if (d < best) { best = d; near = i; }
                }
                // A sample on top of an existing node gives no direction to grow in, and stepSize
                // / best at 53 would divide by zero.
                if (best < 1e-12) continue;

                var from = nodes[near];
                var q = new double[n];
                // s is capped at 1 so q never overshoots a sample nearer than one step. For
                // example, stepSize 0.1 and best 0.4 give s = 0.25.
                double s = Math.Min(1.0, stepSize / best);
                for (int j = 0; j < n; j++) q[j] = from[j] + s * (sample[j] - from[j]);
                if (!EdgeValid(from, q, stepSize, isValid)) continue;

                nodes.Add(q);
                parents.Add(near);
                double toGoal = Distance(q, goal);
                closest = Math.Min(closest, toGoal);

                if (toGoal <= stepSize && EdgeValid(q, goal, stepSize, isValid))
                {
                    // The goal is appended only when q is not already on it. After the Add, Count
                    // - 2 is q's index, so q becomes the goal's parent.
                    if (toGoal > 1e-12) { nodes.Add((double[])goal.Clone()); parents.Add(nodes.Count - 2); }
                    var path = new List<double[]>();
                    // Walks parent links from the last node back to the root. Reversing then puts
                    // start first and the goal last.
                    for (int i = nodes.Count - 1; i >= 0; i = parents[i]) path.Add(nodes[i]);
                    path.Reverse();
                    log = $"RRT: path found after {iter} iterations — {path.Count} waypoints, {nodes.Count} tree nodes.";
                    return path;
                }
            }

            log = $"RRT: no path found within maxIter={maxIter} iterations ({nodes.Count} tree nodes, " +
                  $"closest approach {closest:F3} rad from the goal). Raise maxIter or stepSize, or move the obstacles.";
            return null;
        }

        // Checks the configurations from a (exclusive) to b (inclusive), no more than stepSize apart.
        private static bool EdgeValid(double[] a, double[] b, double stepSize, Func<double[], bool> isValid)
        {
            // At least one check is made, so even a zero-length edge tests b. For example, length
            // 0.25 with stepSize 0.1 gives 3 checks, at t = 1/3, 2/3 and 1.
            int steps = Math.Max(1, (int)Math.Ceiling(Distance(a, b) / stepSize));
            // One buffer is reused for every check. isValid sees it overwritten afterwards, so it
            // must not hold on to the array.
            var q = new double[a.Length];
            // k starts at 1 because a is already a tree node that passed isValid.
            for (int k = 1; k <= steps; k++)
            {
                double t = (double)k / steps;
                for (int j = 0; j < a.Length; j++) q[j] = a[j] + t * (b[j] - a[j]);
                if (!isValid(q)) return false;
            }
            return true;
        }

        private static double Distance(double[] a, double[] b)
        {
            double sum = 0;
            for (int j = 0; j < a.Length; j++) sum += (a[j] - b[j]) * (a[j] - b[j]);
            return Math.Sqrt(sum);
        }
    }
}
