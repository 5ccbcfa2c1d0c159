using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Rhino.Geometry;

namespace Beltelor.Slicer.Nesting
{
    public class NestingResult
    {
        /// <summary>Per sheet, the placed parts in sheet coordinates (sheet corner at the origin, z = 0).</summary>
        public List<List<Curve>> Sheets { get; } = new List<List<Curve>>();
        /// <summary>Per input part, the transform from its place in 3D onto its sheet (Unset when not placed).</summary>
        public List<Transform> Transformations { get; } = new List<Transform>();
        /// <summary>Per input part, the sheet it went on, or -1 when it fits on no sheet.</summary>
        public List<int> SheetIndices { get; } = new List<int>();
    }

    /// <summary>
    /// Lays flat parts (planar curves anywhere in 3D) onto sheets: each part is laid into its own fitted plane and packed
    /// by its bounding rectangle in shelves, tallest first, the spacing kept between parts.
    /// </summary>
    public static class Nester
    {
        /// <param name="rotations">Number of quarter-turn orientations a part may take: 1 keeps it as laid (long side along the sheet's width), 2 or more allows a 90° turn where only that fits.</param>
        public static NestingResult Pack(List<Curve> parts, double sheetWidth, double sheetHeight, double spacing, int rotations)
        {
            var result = new NestingResult();
            // The slack scales with the sheet, so a part exactly as large as the sheet still fits
            // after rounding. A 1000 mm sheet gives 1e-6.
            double tol = 1e-9 * Math.Max(sheetWidth, sheetHeight), width = sheetWidth + tol, height = sheetHeight + tol;
            var flat = new List<(Transform xf, double w, double h)>();
            foreach (var part in parts)
            {
                // Into the fitted plane, turned to the smallest rectangle along one of its edges and lying wide, rectangle corner
                // at the origin; then turned a quarter when only that makes it fit.
                var pts = Points(part);
                var xf = Transform.PlaneToPlane(FitPlane(pts), Plane.WorldXY);
                var flatPts = pts.Select(p => xf * p).ToList();
                double Area(Transform t) { var b = new BoundingBox(flatPts.Select(p => t * p)); return (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y); }
                // Tries turning each non-zero edge onto X and keeps the smallest bounding area.
                // The 1e-9 margin keeps the earlier candidate on near-ties, and identity wins when
                // nothing is clearly smaller.
                var turn = Enumerable.Range(1, flatPts.Count - 1).Select(k => flatPts[k] - flatPts[k - 1]).Where(d => d.Length > 1e-9)
                    .Select(d => Transform.Rotation(-Math.Atan2(d.Y, d.X), Vector3d.ZAxis, Point3d.Origin))
                    .Aggregate(Transform.Identity, (best, t) => Area(t) < Area(best) - 1e-9 ? t : best);
                xf = turn * xf;
                var box = new BoundingBox(pts.Select(p => xf * p));
                // Shifts the rectangle's corner to the origin, which the shelf placement relies
                // on.
                xf = Transform.Translation(-box.Min.X, -box.Min.Y, 0) * xf;
                double w = box.Max.X - box.Min.X, h = box.Max.Y - box.Min.Y;
                void Quarter()
                {
                    // Rotation(1, 0) is sin 1, cos 0, i.e. 90° counter-clockwise. x then spans
                    // [-h, 0], and the shift by h brings it back to [0, h].
                    xf = Transform.Translation(h, 0, 0) * Transform.Rotation(1, 0, Vector3d.ZAxis, Point3d.Origin) * xf;
                    (w, h) = (h, w);
                }
                // Lying wide: the long side goes along the sheet's width before any fit check.
                if (h > w) Quarter();
                // A second quarter turn happens only when the part as laid does not fit and the
                // turned one does. It undoes the first turn, so the long side runs along the
                // height.
                if (rotations > 1 && !(w <= width && h <= height) && h <= width && w <= height) Quarter();
                flat.Add((xf, w, h));
                result.Transformations.Add(Transform.Unset);
                result.SheetIndices.Add(-1);
            }

            // Shelves: (sheet, bottom y, height, next free x).
            var shelves = new List<(int sheet, double y, double h, double x)>();
            var sheetTop = new List<double>();
            // Tallest first, so every existing shelf is at least as tall as the part.
            // OrderByDescending is stable, so equal heights keep input order.
            foreach (int i in Enumerable.Range(0, parts.Count).OrderByDescending(i => flat[i].h))
            {
                var (xf, w, h) = flat[i];
                // A part larger than the sheet keeps sheet -1 and an Unset transform.
                if (w > width || h > height) continue;
                // First shelf with room. x already includes the spacing after the previous part.
                int s = shelves.FindIndex(sh => h <= sh.h + tol && sh.x + w <= width);
                if (s < 0)
                {
                    // A new sheet starts at -spacing, so its first shelf lands at y = 0. With
                    // height 100, spacing 5 and parts 40 high, shelves land at y = 0 and 45. A
                    // third needs 85 + 5 + 40 = 130, so it opens a new sheet.
                    int sheet = sheetTop.FindIndex(top => top + spacing + h <= height);
                    if (sheet < 0) { sheet = sheetTop.Count; sheetTop.Add(-spacing); result.Sheets.Add(new List<Curve>()); }
                    shelves.Add((sheet, sheetTop[sheet] + spacing, h, 0));
                    sheetTop[sheet] += spacing + h;
                    s = shelves.Count - 1;
                }
                var shelf = shelves[s];
                result.Transformations[i] = Transform.Translation(shelf.x, shelf.y, 0) * xf;
                result.SheetIndices[i] = shelf.sheet;
                shelves[s] = (shelf.sheet, shelf.y, shelf.h, shelf.x + w + spacing);
            }
            // Within each sheet, parts are added in input order, not placement order.
            for (int i = 0; i < parts.Count; i++)
            {
                if (result.SheetIndices[i] < 0) continue;
                var copy = parts[i].DuplicateCurve();
                copy.Transform(result.Transformations[i]);
                result.Sheets[result.SheetIndices[i]].Add(copy);
            }
            return result;
        }

        static List<Point3d> Points(Curve curve)
        {
            if (curve.TryGetPolyline(out Polyline pl)) return pl.ToList();
            return curve.DivideByCount(64, true).Select(curve.PointAt).ToList();
        }

        /// <summary>
        /// Least-squares plane of the points: through their centroid, normal along the least spread, X along the most;
        /// the normal is turned so the curve runs counter-clockwise about it.
        /// </summary>
        static Plane FitPlane(List<Point3d> pts)
        {
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var cov = Matrix<double>.Build.Dense(3, 3);
            foreach (var p in pts)
            {
                var d = Vector<double>.Build.DenseOfArray(new[] { p.X - c.X, p.Y - c.Y, p.Z - c.Z });
                cov += d.OuterProduct(d);
            }
            var ev = cov.Evd(Symmetricity.Symmetric).EigenVectors;   // eigenvalues ascending
            // Eigenvector columns: 2 has the largest spread and becomes X, 1 becomes Y, and 0, the
            // least, becomes the normal.
            var x = new Vector3d(ev[0, 2], ev[1, 2], ev[2, 2]);
            var y = new Vector3d(ev[0, 1], ev[1, 1], ev[2, 1]);
            var plane = new Plane(c, x, y);
            double area = 0;
            // Shoelace sum in plane coordinates, wrapping last to first; its sign is the winding.
            // A repeated closing point adds a zero term.
            for (int i = 0; i < pts.Count; i++)
            {
                plane.ClosestParameter(pts[i], out double ax, out double ay);
                plane.ClosestParameter(pts[(i + 1) % pts.Count], out double bx, out double by);
                area += ax * by - bx * ay;
            }
            // Negating Y flips the normal, so the curve runs counter-clockwise about it. A zero
            // area keeps the plane as fitted.
            return area < 0 ? new Plane(c, x, -y) : plane;
        }
    }
}
