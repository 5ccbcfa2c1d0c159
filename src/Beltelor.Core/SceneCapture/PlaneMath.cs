using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

// Beltelor.Core.SceneCapture — rigid-frame helpers and the validation report
// types for scene packages.

namespace Beltelor.Core.SceneCapture
{
    #region Plane/frame math and structural validation
    // Rigid-frame math for scene packages. Kept free of any RhinoCommon
    // dependency so it can run without a Rhino process.
    //
    // A frame is an origin plus three axes expressed in the world frame.
    public static class PlaneMath
    {
        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        public static double[] Cross(double[] a, double[] b) => new[]
        {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0],
        };

        public static double Length(double[] v) => Math.Sqrt(Dot(v, v));

        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        /// <summary>
        /// Call this before the other helpers. They index [0..2] with no null or length check.
        /// </summary>
        public static bool AllFinite(PlaneDto p)
            => new[] { p.Origin, p.XAxis, p.YAxis, p.ZAxis }.All(v => v != null && v.Length == 3 && v.All(d => !double.IsNaN(d) && !double.IsInfinity(d)));

        /// <summary>
        /// Maximum deviation from a unit-norm, mutually perpendicular, right-handed
        /// (x cross y = z) orthonormal frame. 0 for a valid frame.
        /// </summary>
        public static double OrthonormalityError(PlaneDto p)
        {
            double e = 0;
            // Errors are absolute, not squared. An axis of length 1.001 contributes 0.001, and the
            // largest single term wins.
            e = Math.Max(e, Math.Abs(Length(p.XAxis) - 1));
            e = Math.Max(e, Math.Abs(Length(p.YAxis) - 1));
            e = Math.Max(e, Math.Abs(Length(p.ZAxis) - 1));
            e = Math.Max(e, Math.Abs(Dot(p.XAxis, p.YAxis)));
            e = Math.Max(e, Math.Abs(Dot(p.XAxis, p.ZAxis)));
            e = Math.Max(e, Math.Abs(Dot(p.YAxis, p.ZAxis)));
            // Triple product x·(y×z) is 1 only for a right-handed frame; a mirrored frame gives
            // −1, an error of 2.
            e = Math.Max(e, Math.Abs(Dot(Cross(p.XAxis, p.YAxis), p.ZAxis) - 1));
            return e;
        }

        /// <summary>
        /// Expresses the target plane in the frame's own axes: the target origin as
        /// (dot(target - frame.origin, frame axes)) and each axis as
        /// (dot(target axis, frame axes)).
        /// </summary>
        public static PlaneDto ExpressInFrame(PlaneDto frame, PlaneDto target)
        {
            // Only the origin is translated before projecting. For example, frame origin (1,0,0)
            // and target origin (3,0,0) with identity axes give local origin (2,0,0).
            double[] d = Sub(target.Origin, frame.Origin);
            return new PlaneDto
            {
                Origin = new[] { Dot(d, frame.XAxis), Dot(d, frame.YAxis), Dot(d, frame.ZAxis) },
                XAxis = RotateIntoFrame(frame, target.XAxis),
                YAxis = RotateIntoFrame(frame, target.YAxis),
                ZAxis = RotateIntoFrame(frame, target.ZAxis),
            };
        }

        /// <summary>
        /// Axes are directions, so they are projected without subtracting the origin. The result
        /// equals the target's axes in frame coordinates only if the frame itself is orthonormal.
        /// </summary>
        private static double[] RotateIntoFrame(PlaneDto frame, double[] v)
            => new[] { Dot(v, frame.XAxis), Dot(v, frame.YAxis), Dot(v, frame.ZAxis) };

        /// <summary>Max absolute per-component difference across origin/x/y/z.</summary>
        public static double MaxAbsDifference(PlaneDto a, PlaneDto b)
        {
            double max = 0;
            // Tolerance is absolute and shared by position and axis components. Origin units and
            // unitless axis values are compared against the same threshold.
            foreach (var (x, y) in new[] { (a.Origin, b.Origin), (a.XAxis, b.XAxis), (a.YAxis, b.YAxis), (a.ZAxis, b.ZAxis) })
                for (int i = 0; i < 3; i++) max = Math.Max(max, Math.Abs(x[i] - y[i]));
            return max;
        }
    }

    // Validation issues and the report that collects them.

    public sealed class ValidationIssue
    {
        public string Code;
        public ValidationSeverity Severity;
        public string File;
        public string Message;
        public override string ToString() => $"[{Severity}] {Code} ({File}): {Message}";
    }

    public sealed class ValidationReport
    {
        public List<ValidationIssue> Issues = new List<ValidationIssue>();
        public IEnumerable<ValidationIssue> Errors => Issues.Where(i => i.Severity == ValidationSeverity.Error);
        public IEnumerable<ValidationIssue> Warnings => Issues.Where(i => i.Severity == ValidationSeverity.Warning);
        /// <summary>
        /// Warnings never cause a failure; only Error-severity issues do.
        /// </summary>
        public bool Passed => !Errors.Any();
        public bool HasError(string code) => Errors.Any(i => i.Code == code);
        public string Format()
        {
            var lines = new List<string> { $"Scene package validation: {(Passed ? "PASS" : "FAIL")} ({Errors.Count()} error(s), {Warnings.Count()} warning(s))" };
            lines.AddRange(Issues.Select(i => "  " + i));
            return string.Join("\n", lines);
        }
    }
    #endregion
}
