using System;

namespace Beltelor.Core.Solvers
{
    /// <summary>Eigenvalues of a small symmetric matrix (cyclic Jacobi rotations).</summary>
    public static class SmallSymmetricEigen
    {
        /// <summary>The three real eigenvalues of a symmetric 3×3 matrix, unsorted.</summary>
        public static double[] Eigenvalues(double[][] symmetric3x3)
        {
            // Works on a copy, so the caller's rows are only read. Each must have at least 3
            // entries.
            var a = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    a[i, j] = symmetric3x3[i][j];

            // Capped at 50 sweeps. If the matrix has not converged by then, the current diagonal
            // is returned anyway.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                double diag = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
                // The test is relative to the diagonal, so scaling the matrix does not change when
                // iteration stops.
                if (off <= 1e-30 * Math.Max(diag, 1e-300)) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0.0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        // Taking the smaller root of t² + 2θt − 1 = 0 keeps the rotation within
                        // 45° and avoids cancellation. θ = 0 gives t = 1.
                        double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        double c = 1.0 / Math.Sqrt(t * t + 1.0), s = t * c;
                        // Columns are rotated first and rows second; together they zero a[p, q].
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                    }
            }
            return new[] { a[0, 0], a[1, 1], a[2, 2] };
        }
    }
}
