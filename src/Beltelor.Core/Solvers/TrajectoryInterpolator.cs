using System;
using System.Collections.Generic;

namespace Beltelor.Core.Solvers
{
    /// <summary>
    /// Densifies a joint-space trajectory: the waypoints are kept and `subdivisions`
    /// samples are inserted between each consecutive pair.
    /// </summary>
    public static class TrajectoryInterpolator
    {
        /// <summary>Straight joint-space lines between waypoints.</summary>
        public static List<double[]> LinearInterpolate(List<double[]> waypoints, int subdivisions)
        {
            return Interpolate(waypoints, subdivisions, (j, seg, u) =>
                waypoints[seg][j] + (waypoints[seg + 1][j] - waypoints[seg][j]) * u);
        }

        /// <summary>
        /// A natural cubic spline per joint through every waypoint (waypoints at
        /// unit parameter spacing).
        /// </summary>
        public static List<double[]> CubicInterpolate(List<double[]> waypoints, int subdivisions)
        {
            CheckWidths(waypoints);
            int n = waypoints.Count;
            // An empty list gives dof 0, so the result is empty.
            int dof = n > 0 ? waypoints[0].Length : 0;
            // Second derivatives per joint (natural ends: zero), from the tridiagonal system
            // M[i-1] + 4 M[i] + M[i+1] = 6 (y[i+1] - 2 y[i] + y[i-1]).
            var m = new double[dof][];
            for (int j = 0; j < dof; j++)
            {
                m[j] = new double[n];
                // With fewer than 3 waypoints every M stays 0, and the spline reduces to straight
                // lines.
                if (n < 3) continue;
                var c = new double[n];
                var d = new double[n];
                // Forward sweep of the tridiagonal solve. M[0] = 0 drops out, so the first pivot
                // is exactly 4.
                for (int i = 1; i < n - 1; i++)
                {
                    double rhs = 6 * (waypoints[i + 1][j] - 2 * waypoints[i][j] + waypoints[i - 1][j]);
                    double den = 4 - (i > 1 ? c[i - 1] : 0);
                    c[i] = 1 / den;
                    d[i] = (rhs - (i > 1 ? d[i - 1] : 0)) / den;
                }
                // Back-substitution. m[j][n-1] keeps its 0, which is the natural end condition.
                for (int i = n - 2; i >= 1; i--)
                    m[j][i] = d[i] - c[i] * m[j][i + 1];
            }
            return Interpolate(waypoints, subdivisions, (j, seg, u) =>
            {
                double y0 = waypoints[seg][j], y1 = waypoints[seg + 1][j];
                double m0 = m[j][seg], m1 = m[j][seg + 1];
                double v = 1 - u;
                // At u = 0 this gives y0 and at u = 1 it gives y1. With m0 = m1 = 0 it is the
                // linear blend.
                return v * y0 + u * y1 + ((v * v * v - v) * m0 + (u * u * u - u) * m1) / 6;
            });
        }

        private static List<double[]> Interpolate(List<double[]> waypoints, int subdivisions,
                                                  Func<int, int, double, double> valueAt)
        {
            CheckWidths(waypoints);
            var result = new List<double[]>();
            for (int seg = 0; seg < waypoints.Count; seg++)
            {
                // Waypoints are cloned, so the result shares no arrays with the input.
                result.Add((double[])waypoints[seg].Clone());
                if (seg == waypoints.Count - 1) break;
                for (int k = 1; k <= subdivisions; k++)
                {
                    // u never reaches 0 or 1, so no waypoint is repeated. For example,
                    // subdivisions 3 gives u = 0.25, 0.5, 0.75. With subdivisions ≤ 0 only the
                    // waypoints are returned.
                    double u = (double)k / (subdivisions + 1);
                    var q = new double[waypoints[seg].Length];
                    for (int j = 0; j < q.Length; j++) q[j] = valueAt(j, seg, u);
                    result.Add(q);
                }
            }
            return result;
        }

        private static void CheckWidths(List<double[]> waypoints)
        {
            // Empty and single-waypoint lists pass.
            for (int i = 1; i < waypoints.Count; i++)
                if (waypoints[i].Length != waypoints[0].Length)
                    throw new ArgumentException(
                        $"Waypoint {i} has {waypoints[i].Length} values but waypoint 0 has {waypoints[0].Length}; every waypoint needs one value per joint.");
        }
    }
}
