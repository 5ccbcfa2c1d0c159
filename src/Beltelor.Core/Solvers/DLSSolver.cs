/*
 * Solves inverse kinematics for a RobotChain by damped least squares. Solve gets candidate seeds
 * from BuildMultiStartSeeds, runs SolveFromSeed on each, scores each result's remaining pose error
 * and returns the joints with the lowest score. Each SolveFromSeed iteration evaluates FK
 * (composed through the tool when one is given) and builds a capped error vector. It then takes a
 * damped pseudo-inverse step using CalculateJacobian's finite-difference Jacobian, adds a
 * null-space pull toward the joint midpoints and clamps the joints. TranslationalSigmaMin measures
 * how close a configuration is to a positional singularity. All members are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using Rhino.Geometry;
using Beltelor.Core;
using Beltelor.Core.Models;

namespace Beltelor.Core.Solvers
{
    public static class DLSSolver
    {
        // ---------------------------------------------------------------------

        // Default IK convergence tolerances.
        public const double DefaultPosTolMm = 0.05;
        /// <summary>
        /// Maximum orientation error, in radians, for a solve to count as converged, compared
        /// against the half-cross-product measure used throughout this class.
        /// </summary>
        public const double DefaultRotTolRad = 0.002;

        // A seed whose translational Jacobian has sigma_min below this value
        // is treated as singular.
        public const double SingularSeedSigmaMinMmPerRad = 5.0;

        // ---------------------------------------------------------------------
        // Multi-start IK
        // ---------------------------------------------------------------------

        // Multi-start IK: solves from every candidate seed and keeps the
        // best-scoring solution.  Stops early once a seed has converged.
        public static List<double> Solve(RobotChain chain, Plane target, List<double> seedAngles,
                                         out string debugLog,
                                         ToolData tool = null,
                                         double rotWeight = 50.0,
                                         bool multiStart = true,
                                         double posTolMm = DefaultPosTolMm,
                                         double rotTolRad = DefaultRotTolRad)
        {
            // The out parameter must be assigned before the early return on the next line.
            debugLog = "";
            // With no degrees of freedom, the caller's list instance is handed back unchanged.
            if (chain.DOF == 0) return seedAngles;

            // Build candidate seeds.
            var seeds = multiStart
                ? BuildMultiStartSeeds(chain, seedAngles)
                : new List<List<double>> { new List<double>(seedAngles) };

            // bestSol stays null if no seed produces a score below double.MaxValue, for example
            // when every score is NaN, since NaN never compares less.
            List<double> bestSol = null;
            double bestScore = double.MaxValue;
            string bestLog = "";

            for (int si = 0; si < seeds.Count; si++)
            {
                string seedLog;
                // Each seed is solved independently, and the seed lists are never shared between
                // runs.
                var q = SolveFromSeed(chain, target, seeds[si], out seedLog, tool, rotWeight,
                                       posTolMm, rotTolRad);

                // Compute final residual error (TCF-aware when tool is set).
                Plane fk = chain.ComputeFK(q);
                // The score is measured at the tool frame when a tool is given, the same frame
                // SolveFromSeed drove toward the target.
                if (tool != null) fk = tool.T0CFToTCF(fk);
                double posErr = (target.Origin - fk.Origin).Length;
                double rotErr = 0.0;
                // Chains with fewer than six active joints are scored on position alone, and
                // rotErr stays zero.
                if (chain.ActiveJoints.Count >= 6)
                {
                    // Half the sum of the axis cross products equals sin(theta) times the rotation
                    // axis. Example: a 90 degree twist about Z gives X cross Y = Z, Y cross -X = Z
                    // and Z cross Z = 0, so the result is Z with length 1.
                    var vOrient = Vector3d.Zero;
                    vOrient += Vector3d.CrossProduct(fk.XAxis, target.XAxis);
                    vOrient += Vector3d.CrossProduct(fk.YAxis, target.YAxis);
                    vOrient += Vector3d.CrossProduct(fk.ZAxis, target.ZAxis);
                    vOrient *= 0.5;
                    rotErr = vOrient.Length;
                }
                // rotWeight turns radians into millimetre-equivalents. Example: 1 mm and 0.01 rad
                // with weight 50 give a score of 1 + 0.5 = 1.5.
                double finalErr = posErr + rotErr * rotWeight;

                // The seed's own log is prefixed with its index and final errors so the winning
                // log identifies itself.
                seedLog = $"--- Seed {si}: FinalErr={finalErr:F2} (Pos:{posErr:F2}mm Rot:{rotErr:F3}rad) ---\n"
                          + seedLog;

                // The comparison is strict, so on a tie the earlier seed, and first of all the
                // user's seed, is kept.
                if (finalErr < bestScore)
                {
                    bestScore = finalErr;
                    bestSol = q;
                    bestLog = seedLog;
                }

                // Early exit once a seed has converged.
                if (posErr < posTolMm && rotErr < rotTolRad) break;
                // The user's seed alone gets a looser acceptance of 0.5 mm and 0.01 rad. A
                // near-converged answer near the user's configuration is kept without trying the
                // alternate seeds.
                if (si == 0 && posErr < 0.5 && rotErr < 0.01) break;
            }

            // bestScore mixes millimetres and weighted radians even though it is printed with an
            // mm suffix.
            debugLog = $"Multi-start: tried {seeds.Count} seeds, best err={bestScore:F2}mm\n{bestLog}";
            // Falls back to the input seed only when no seed produced a comparable score.
            return bestSol ?? seedAngles;
        }

        // Backwards-compatible overload (tool=null, default tolerances).
        public static List<double> Solve(RobotChain chain, Plane target, List<double> seedAngles, out string debugLog)
        {
            // Forwards to the full overload with no tool, rotation weight 50, multi-start on and
            // the default tolerances.
            return Solve(chain, target, seedAngles, out debugLog, null,
                         rotWeight: 50.0, multiStart: true);
        }

        // Build the user's seed plus three alternates: a joint-midpoint seed
        // (spread to alternating offsets when it is singular), a seed a
        // quarter range below the midpoints and one a quarter range above.
        public static List<List<double>> BuildMultiStartSeeds(RobotChain chain, List<double> userSeed)
        {
            int n = chain.DOF;

            // First seed is always the user's seed.
            var seeds = new List<List<double>> { new List<double>(userSeed) };

            // Per-joint range / midpoint tables used to construct alternates.
            var midpoints = new double[n];
            var ranges = new double[n];
            // For each joint, record the limit midpoint and a quarter of the limit span. Revolute
            // offsets are capped at pi/2. Example: limits of -2pi to 2pi give a quarter span of
            // pi, which is clamped to pi/2. Prismatic joints keep the full quarter span.
            for (int i = 0; i < n; i++)
            {
                double lo = chain.ActiveJoints[i].LimitLower;
                double hi = chain.ActiveJoints[i].LimitUpper;
                midpoints[i] = 0.5 * (lo + hi);
                double quarterRange = 0.25 * (hi - lo);
                // The type test is an exact string match, so any other spelling is treated as
                // rotary and capped.
                if (chain.ActiveJoints[i].Type != "prismatic" && quarterRange > Math.PI / 2)
                    quarterRange = Math.PI / 2;
                ranges[i] = quarterRange;
            }

            // Midpoint seed; when the translational Jacobian is singular there,
            // offset every joint after the first by alternating +/- range.
            var midSeed = new List<double>(midpoints);
            // A midpoint seed whose sigma_min is below 5 mm/rad is perturbed. Joint 0 stays at its
            // midpoint, joint 1 goes up by its range, joint 2 goes down, and so on. Chains with
            // fewer than three DOF always take this branch, because their J_pos * J_pos^T has rank
            // at most two and its smallest eigenvalue is about zero.
            if (TranslationalSigmaMin(chain, midSeed) < SingularSeedSigmaMinMmPerRad)
            {
                for (int i = 1; i < n; i++)
                    midSeed[i] = midpoints[i] + (i % 2 == 1 ? ranges[i] : -ranges[i]);
            }
            seeds.Add(midSeed);

            // Each offset is at most a quarter of the limit span, so the low and high seeds stay
            // inside ordered limits.
            var lowSeed = new List<double>(n);
            var highSeed = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                lowSeed.Add(midpoints[i] - ranges[i]);
                highSeed.Add(midpoints[i] + ranges[i]);
            }
            seeds.Add(lowSeed);
            seeds.Add(highSeed);

            // The list always holds four seeds in the order user, mid, low, high, and Solve tries
            // them in that order.
            return seeds;
        }

        // Compute sigma_min of the translational Jacobian J_pos = dP/dq.
        // Uses a 3 rows × n cols finite-difference Jacobian, then the
        // eigenvalues of the symmetric 3×3 J_pos * J_pos^T.
        public static double TranslationalSigmaMin(RobotChain chain, List<double> q)
        {
            int n = chain.DOF;
            // Forward-difference step in joint units. Each column is in millimetres per joint
            // unit.
            const double ep = 1e-4;
            Plane baseFk = chain.ComputeFK(q);
            var jRow = new double[3][];
            for (int i = 0; i < 3; i++) jRow[i] = new double[n];
            // The configuration is padded with zeros so every one of the n joints can be perturbed
            // even if q is short.
            var qEp = new List<double>(q);
            while (qEp.Count < n) qEp.Add(0.0);
            for (int i = 0; i < n; i++)
            {
                // Only one joint is perturbed at a time and it is restored afterwards, so each
                // column reflects that joint alone.
                double original = qEp[i];
                qEp[i] = original + ep;
                Plane perturbed = chain.ComputeFK(qEp);
                jRow[0][i] = (perturbed.Origin.X - baseFk.Origin.X) / ep;
                jRow[1][i] = (perturbed.Origin.Y - baseFk.Origin.Y) / ep;
                jRow[2][i] = (perturbed.Origin.Z - baseFk.Origin.Z) / ep;
                qEp[i] = original;
            }
            // 3×3 J * J^T.
            var jjT = new double[3][];
            // The product is always 3x3, whatever n is, so the eigen solve has a fixed size.
            for (int i = 0; i < 3; i++)
            {
                jjT[i] = new double[3];
                for (int j = 0; j < 3; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < n; k++) sum += jRow[i][k] * jRow[j][k];
                    jjT[i][j] = sum;
                }
            }
            var evals = SmallSymmetricEigen.Eigenvalues(jjT);
            // sigma_min(J) is the sqrt of the smallest eigenvalue of the
            // symmetric J * J^T, floored at 0.
            double eigMin = Math.Min(evals[0], Math.Min(evals[1], evals[2]));
            // A tiny negative eigenvalue from round-off is floored to 0 before the square root,
            // which avoids NaN.
            return Math.Sqrt(Math.Max(0, eigMin));
        }

        // ---------------------------------------------------------------------
        // When `tool` is non-null, the target plane is matched by the TCF:
        // every FK evaluation is composed through the tool before the error
        // is measured.  When `tool == null` this reduces to classical
        // flange-referenced IK.
        // ---------------------------------------------------------------------

        // posTolMm / rotTolRad are applied per-iteration to the residual
        // error before declaring convergence.
        public static List<double> SolveFromSeed(RobotChain chain, Plane target, List<double> seedAngles,
                                                 out string debugLog,
                                                 ToolData tool = null,
                                                 double rotWeight = 50.0,
                                                 double posTolMm = DefaultPosTolMm,
                                                 double rotTolRad = DefaultRotTolRad)
        {
            debugLog = "";
            int n = chain.DOF;
            // Works on a zero-padded copy so the caller's seed list is not modified, then clamps
            // it into the joint limits.
            var q = new List<double>(seedAngles);
            while (q.Count < n) q.Add(0.0);

            q = chain.ClampAngles(q);

            // Chains with fewer than six DOF cannot match an arbitrary orientation, so only the
            // three position rows are solved.
            bool posOnly = n < 6;
            int rows = posOnly ? 3 : 6;
            int maxIters = 300;

            // The null-space target moves each joint 5% of its distance to the limit midpoint per
            // iteration, before projection and capping.
            double nullSpaceGain = 0.05;

            for (int iter = 0; iter < maxIters; iter++)
            {
                Plane fkBase = chain.ComputeFK(q);
                Plane fk = tool != null ? tool.T0CFToTCF(fkBase) : fkBase;

                // First-iteration diagnostics: start pose, target and solve mode.
                if (iter == 0)
                {
                    debugLog += (tool != null ? "TCP" : "FK") + " at seed: ("
                              + $"{fk.Origin.X:F2}, {fk.Origin.Y:F2}, {fk.Origin.Z:F2}) mm\n";
                    debugLog += $"Target:     ("
                              + $"{target.Origin.X:F2}, {target.Origin.Y:F2}, {target.Origin.Z:F2}) mm\n";
                    debugLog += $"DOF={n}, Mode={(n < 6 ? "PosOnly(3)" : "Full6D")}" + (tool != null ? " [TCP-Aware]" : "") + "\n";
                }

                var e = Matrix<double>.Build.Dense(rows, 1);

                // Positional error vector — capped per iter.
                Vector3d vPos = target.Origin - fk.Origin;
                // The norm is taken before capping, so convergence and damping always see the true
                // distance.
                double posErrNorm = vPos.Length;
                const double MaxPosMovePerIter = 20.0;
                // Large errors are shortened to 20 mm per iteration. Example: a 100 mm error is
                // scaled by 0.2.
                if (vPos.Length > MaxPosMovePerIter)
                {
                    double scale = MaxPosMovePerIter / vPos.Length;
                    vPos *= scale;
                }
                e[0, 0] = vPos.X;
                e[1, 0] = vPos.Y;
                e[2, 0] = vPos.Z;

                // Rotational error vector from the sum of axis cross-products.
                double rotErrNorm = 0.0;
                if (!posOnly)
                {
                    var vOrient = Vector3d.Zero;
                    vOrient += Vector3d.CrossProduct(fk.XAxis, target.XAxis);
                    vOrient += Vector3d.CrossProduct(fk.YAxis, target.YAxis);
                    vOrient += Vector3d.CrossProduct(fk.ZAxis, target.ZAxis);
                    vOrient *= 0.5;
                    rotErrNorm = vOrient.Length;

                    // The orientation error is capped at 0.2 and then weighted. With weight 50, at
                    // most 10 mm-equivalent enters the error vector per axis norm.
                    const double MaxRotMovePerIter = 0.2;
                    if (vOrient.Length > MaxRotMovePerIter)
                    {
                        double scale = MaxRotMovePerIter / vOrient.Length;
                        vOrient *= scale;
                    }
                    e[3, 0] = vOrient.X * rotWeight;
                    e[4, 0] = vOrient.Y * rotWeight;
                    e[5, 0] = vOrient.Z * rotWeight;
                }

                if (iter == 0) debugLog += $"Initial Pos Error: {posErrNorm:F2} mm\n";

                // Convergence is tested before building the Jacobian, so an already-solved seed
                // costs only one FK evaluation.
                if (posOnly)
                {
                    if (posErrNorm < posTolMm) { debugLog += $"Converged (PosOnly) in {iter} iterations.\n"; break; }
                }
                else
                {
                    if (posErrNorm < posTolMm && rotErrNorm < rotTolRad)
                    {
                        debugLog += $"Converged (Full6D) in {iter} iterations.\n"; break;
                    }
                }

                // The same rotWeight is passed in so the Jacobian's rotation rows are scaled like
                // the error rows.
                Matrix<double> j = CalculateJacobian(chain, q, rows, tool, rotWeight);

                if (iter == 0)
                {
                    debugLog += "Jacobian Col Norms (sensitivity):\n";
                    for (int c = 0; c < n; c++)
                    {
                        double sumSq = 0;
                        for (int r = 0; r < rows; r++) sumSq += j[r, c] * j[r, c];
                        debugLog += $"  J[{c}]: {Math.Sqrt(sumSq):F3}\n";
                    }
                }

                // Adaptive damping: scale up damping when the error is
                // large (avoids overshoot in the wrong direction).
                double lambda = 50.0;
                // Damping is 50 above 50 mm of error, 10 between 10 and 50 mm, and 5 below 10 mm.
                // Heavier damping gives shorter, safer steps far from the target.
                if (posErrNorm < 50.0) lambda = 10.0;
                if (posErrNorm < 10.0) lambda = 5.0;

                // Zero Jacobian columns where a joint is at limit AND the
                // raw desired move is pushing past the limit.
                var jTe = j.Transpose() * e;
                for (int c = 0; c < n; c++)
                {
                    double limLo = chain.ActiveJoints[c].LimitLower;
                    double limHi = chain.ActiveJoints[c].LimitUpper;
                    double jointVal = q[c];
                    double rawDesired = jTe[c, 0];

                    bool atLimitAndPushingPast = false;
                    double eps = 0.001;
                    if (jointVal <= limLo + eps && rawDesired < 0) atLimitAndPushingPast = true;
                    if (jointVal >= limHi - eps && rawDesired > 0) atLimitAndPushingPast = true;

                    if (atLimitAndPushingPast)
                    {
                        for (int r = 0; r < rows; r++) j[r, c] = 0;
                    }
                }

                Matrix<double> jT = j.Transpose();
                Matrix<double> jjT = j * jT;

                // Damped Least Squares: add lambda^2 * I.
                for (int r = 0; r < rows; r++) jjT[r, r] += lambda * lambda;

                // Breaking here returns q as clamped at the end of the previous iteration.
                Matrix<double> invJjT = jjT.Inverse();
                // NaN guard: if any entry is NaN or ±Inf, the matrix is
                // degenerate — break out and return the last valid q.
                if (invJjT.Exists(v => double.IsNaN(v) || double.IsInfinity(v), Zeros.AllowSkip))
                {
                    break;
                }

                // Damped pseudo-inverse: J^T (J J^T + lambda^2 I)^-1.
                Matrix<double> jPinv = jT * invJjT;
                Matrix<double> dTheta = jPinv * e;

                // Secondary task: per-joint pull toward mid-limit plus an
                // evasive push inside the outer 10% of the range.
                Matrix<double> w = Matrix<double>.Build.Dense(n, 1);
                // Example: limits 0 to 2 with q = 0.1 give a centre pull of 0.05 * 0.9 = 0.045.
                // The 0.2 safe zone leaves a distance of 0.1, so urgency is 0.5, the push is 0.05
                // and w = 0.095.
                for (int i = 0; i < n; i++)
                {
                    double qi = q[i];
                    double ll = chain.ActiveJoints[i].LimitLower;
                    double ul = chain.ActiveJoints[i].LimitUpper;
                    double range = ul - ll;
                    double mid = (ll + ul) * 0.5;

                    double desiredMoveToCenter = (mid - qi) * nullSpaceGain;

                    double evasivePush = 0.0;
                    double safeZone = range * 0.1;
                    if (qi < ll + safeZone)
                    {
                        double distToLimit = qi - ll;
                        double urgency = 1.0 - (distToLimit / safeZone);
                        evasivePush = urgency * 0.1;
                    }
                    else if (qi > ul - safeZone)
                    {
                        double distToLimit = ul - qi;
                        double urgency = 1.0 - (distToLimit / safeZone);
                        evasivePush = -urgency * 0.1;
                    }

                    w[i, 0] = desiredMoveToCenter + evasivePush;
                }

                // Null-space projection: (I - J^+ J) w pulls joints toward
                // limit-center without disturbing the TCF position error.
                Matrix<double> identity = Matrix<double>.Build.DenseIdentity(n);
                // The secondary motion w is projected with I - J^+ J to steer it away from
                // directions that change the task error.
                Matrix<double> rowSpaceProjector = jPinv * j;
                Matrix<double> nullSpace = identity - rowSpaceProjector;
                Matrix<double> pullBack = nullSpace * w;

                // Cap the null-space step magnitude and each joint delta to 0.1 rad.
                const double dThetaCombinedCap = 0.1;
                double pullBackMag = 0.0;
                for (int i = 0; i < n; i++) pullBackMag += pullBack[i, 0] * pullBack[i, 0];
                pullBackMag = Math.Sqrt(pullBackMag);
                // The whole null-space vector is scaled down uniformly, which keeps its direction
                // while limiting its norm to 0.1.
                if (pullBackMag > dThetaCombinedCap)
                {
                    double scale = dThetaCombinedCap / pullBackMag;
                    for (int i = 0; i < n; i++) pullBack[i, 0] *= scale;
                }

                if (iter == 0)
                {
                    double dThetaTaskNorm = 0;
                    for (int i = 0; i < n; i++) dThetaTaskNorm += dTheta[i, 0] * dTheta[i, 0];
                    dThetaTaskNorm = Math.Sqrt(dThetaTaskNorm);

                    double dThetaNullNorm = 0;
                    for (int i = 0; i < n; i++) dThetaNullNorm += pullBack[i, 0] * pullBack[i, 0];
                    dThetaNullNorm = Math.Sqrt(dThetaNullNorm);

                    debugLog += $"dTheta Primary: {dThetaTaskNorm:F4}, Null: {dThetaNullNorm:F4}\n";
                }

                // The primary and null-space steps are summed and each joint is clamped to plus or
                // minus 0.1. Example: 0.08 + 0.05 = 0.13 becomes 0.1.
                for (int i = 0; i < n; i++)
                {
                    double dq = dTheta[i, 0] + pullBack[i, 0];
                    // Per-element joint-delta cap (±0.1 rad).
                    if (dq > dThetaCombinedCap) dq = dThetaCombinedCap;
                    if (dq < -dThetaCombinedCap) dq = -dThetaCombinedCap;
                    q[i] += dq;
                }

                // Clamping after every update keeps q inside the limits for the next FK and for
                // the at-limit test.
                q = chain.ClampAngles(q);
            }

            // Any exit without a convergence message, including the NaN break, appends this
            // per-joint limit report.
            if (!debugLog.Contains("Converged"))
            {
                debugLog += $"Reached max iterations ({maxIters}).\n";
                debugLog += "Final Joint States vs Limits:\n";
                for (int i = 0; i < n; i++)
                {
                    double v = q[i];
                    double ll = chain.ActiveJoints[i].LimitLower;
                    double ul = chain.ActiveJoints[i].LimitUpper;
                    // A zero-width range reports 0% instead of dividing by zero.
                    double pct = (ul > ll) ? ((v - ll) / (ul - ll)) * 100.0 : 0;
                    string status = "";
                    // When both limits lie within 0.001 of the value, the MAX tag overwrites the
                    // MIN tag.
                    if (Math.Abs(v - ll) < 0.001) status = " [HIT MIN]";
                    if (Math.Abs(v - ul) < 0.001) status = " [HIT MAX]";
                    debugLog += $"  J[{i}]: {v:F3} rad ({pct:F1}% of range){status}\n";
                }
            }

            return q;
        }

        /// <summary>
        /// Returns whether the Euclidean norm of the column vector err is below tol.
        /// </summary>
        private static bool CheckError(Matrix<double> err, double tol)
        {
            double mag = 0;
            for (int i = 0; i < err.RowCount; i++) mag += err[i, 0] * err[i, 0];
            return Math.Sqrt(mag) < tol;
        }

        // TCF-aware Jacobian.  Derivative rows are taken on the TCF plane
        // (after composing through the tool) when `tool` is set; otherwise
        // on the flange plane.
        private static Matrix<double> CalculateJacobian(RobotChain chain, List<double> q, int rows,
                                                        ToolData tool = null, double rotWeight = 500.0)
        {
            int n = chain.DOF;
            Matrix<double> j = Matrix<double>.Build.Dense(rows, n);

            Plane fkBase = chain.ComputeFK(q);
            Plane fk = tool != null ? tool.T0CFToTCF(fkBase) : fkBase;
            Vector3d p0 = new Vector3d(fk.Origin);

            // Forward-difference step shared by every column. The step is measured from the
            // unperturbed pose computed above.
            double eps = 0.0001;

            for (int i = 0; i < n; i++)
            {
                // A fresh copy per joint, so q must already hold at least n entries, as
                // SolveFromSeed ensures.
                var qEps = new List<double>(q);
                qEps[i] += eps;

                Plane fkBaseEps = chain.ComputeFK(qEps);
                Plane fkEps = tool != null ? tool.T0CFToTCF(fkBaseEps) : fkBaseEps;
                Vector3d pEps = new Vector3d(fkEps.Origin);

                // Dividing by eps gives the position sensitivity in millimetres per joint unit.
                Vector3d linDiff = pEps - p0; linDiff /= eps;
                j[0, i] = linDiff.X;
                j[1, i] = linDiff.Y;
                j[2, i] = linDiff.Z;

                if (rows > 3)
                {
                    // The orientation column uses the same half-cross-product measure as the error
                    // vector, here between the unperturbed and perturbed frames. Divided by eps,
                    // it approximates the joint's angular velocity contribution.
                    var vOrient = Vector3d.Zero;
                    vOrient += Vector3d.CrossProduct(fk.XAxis, fkEps.XAxis);
                    vOrient += Vector3d.CrossProduct(fk.YAxis, fkEps.YAxis);
                    vOrient += Vector3d.CrossProduct(fk.ZAxis, fkEps.ZAxis);
                    vOrient *= 0.5;
                    vOrient /= eps;

                    // Weighted identically to the error rows, so both sides of the least-squares
                    // step share units.
                    j[3, i] = vOrient.X * rotWeight;
                    j[4, i] = vOrient.Y * rotWeight;
                    j[5, i] = vOrient.Z * rotWeight;
                }
            }
            return j;
        }
    }
}
