using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.Slicers;

namespace Beltelor.Slicer.Waffle
{
    /// <summary>
    /// One flat rib of a waffle: its outline in its own plane's coordinates (z = 0, counter-clockwise,
    /// no repeated end point), cut with interlocking slits and drawn back into 3D with a text label.
    /// </summary>
    internal class WaffleRib
    {
        public Plane Plane;
        public List<Point3d> Outline;
        public List<List<Point3d>> Holes = new List<List<Point3d>>();

        /// <summary>The outer outlines of the mesh's section by the plane (loops lying inside another loop are left out).</summary>
        public static List<WaffleRib> Section(Mesh mesh, Plane plane, Func<List<Point3d>, List<Point3d>> clip = null)
        {
            // The tolerance scales with mesh size, e.g. a diagonal of 1000 gives 0.001.
            double tol = mesh.GetBoundingBox(false).Diagonal.Length * 1e-6;
            var loops = new List<List<Point3d>>();
            foreach (var pl in MeshSection.Contours(mesh, plane, tol))
            {
                // Only closed polylines (first point repeated at the end) with at least three
                // distinct points become ribs.
                if (pl.Count < 4 || pl[0] != pl[pl.Count - 1]) continue;
                var pts = new List<Point3d>();
                for (int i = 0; i < pl.Count - 1; i++)
                {
                    plane.RemapToPlaneSpace(pl[i], out Point3d q);
                    pts.Add(new Point3d(q.X, q.Y, 0));
                }
                // Slit and Crossings rely on counter-clockwise winding, so clockwise loops are
                // reversed.
                if (Area(pts) < 0) pts.Reverse();
                if (clip != null) pts = clip(pts);
                // Clipping can leave fewer than three points or a sliver; loops below tol² in area
                // are dropped.
                if (pts.Count >= 3 && Area(pts) > tol * tol) loops.Add(pts);
            }
            // A loop whose first point lies inside another loop counts as a hole and is left out,
            // along with anything nested in it.
            return loops.Where(l => !loops.Any(o => o != l && Inside(o, l[0])))
                .Select(l => new WaffleRib { Plane = plane, Outline = l }).ToList();
        }

        public static double Area(List<Point3d> p)
        {
            double a = 0;
            // Shoelace sum, positive for counter-clockwise. Example: the unit square in CCW order
            // gives 1.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += p[j].X * p[i].Y - p[i].X * p[j].Y;
            return 0.5 * a;
        }

        /// <summary>Even-odd point in polygon.</summary>
        public static bool Inside(List<Point3d> p, Point3d q)
        {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].Y > q.Y) != (p[j].Y > q.Y) && q.X < p[j].X + (q.Y - p[j].Y) / (p[i].Y - p[j].Y) * (p[i].X - p[j].X))
                    inside = !inside;
            return inside;
        }

        /// <summary>The part of a polygon on the side u >= 0 (Sutherland–Hodgman against one line).</summary>
        public static List<Point3d> ClipPositiveU(List<Point3d> p)
        {
            var r = new List<Point3d>();
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                if (a.X >= 0) r.Add(a);
                // Example: a = (−1, 0), b = (1, 2) gives the cut point (0, 1). A point with X
                // exactly 0 is kept and produces no cut point.
                if ((a.X >= 0) != (b.X >= 0)) r.Add(new Point3d(0, a.Y + (b.Y - a.Y) * (-a.X) / (b.X - a.X), 0));
            }
            return r;
        }

        // Local frame of a crossing line: s along dir from origin, w across it (dir turned -90°, so (w, s) keeps the winding).
        static Vector3d Across(Vector3d dir) => new Vector3d(dir.Y, -dir.X, 0);

        /// <summary>Where the outline crosses the line origin + s·dir shifted sideways by w, as values of s.</summary>
        public List<(int edge, double s)> Crossings(Point3d origin, Vector3d dir, double w)
        {
            var across = Across(dir);
            var r = new List<(int, double)>();
            int n = Outline.Count;
            for (int i = 0; i < n; i++)
            {
                Point3d a = Outline[i], b = Outline[(i + 1) % n];
                // These are signed offsets from the shifted line; a sign change means the edge
                // crosses it. Zero counts as non-negative, so a vertex on the line is met once.
                double wa = (a - origin) * across - w, wb = (b - origin) * across - w;
                if ((wa < 0) == (wb < 0)) continue;
                double sa = (a - origin) * dir, sb = (b - origin) * dir;
                // Linear interpolation: the crossing is at fraction wa / (wa − wb) along the edge.
                r.Add((i, sa + (sb - sa) * wa / (wa - wb)));
            }
            return r;
        }

        /// <summary>Extent [lo, hi] of the outline along a line, or null when the line misses it.</summary>
        public Interval? Span(Point3d origin, Vector3d dir)
        {
            var c = Crossings(origin, dir, 0);
            // A closed loop crosses a line an even number of times, so fewer than two means a
            // miss.
            if (c.Count < 2) return null;
            // For concave outlines the span runs between the outermost crossings, gaps included.
            return new Interval(c.Min(x => x.s), c.Max(x => x.s));
        }

        /// <summary>
        /// Cuts a slit of the given width centred on the line origin + s·dir, from the outline's edge at the
        /// far end of the line (fromEnd) or at its near end, reaching to s = depthTo. False when the line misses the rib.
        /// </summary>
        public bool Slit(Point3d origin, Vector3d dir, double width, bool fromEnd, double depthTo)
        {
            var across = Across(dir);
            // Counter-clockwise, the far edge is walked from +w to -w and the near edge from -w to +w.
            double wa = fromEnd ? width / 2 : -width / 2, wb = -wa;
            var ca = Crossings(origin, dir, wa);
            var cb = Crossings(origin, dir, wb);
            if (ca.Count == 0 || cb.Count == 0) return false;
            // Take the outermost crossing on each side of the slit: the farthest for fromEnd,
            // otherwise the nearest.
            var a = fromEnd ? ca.OrderBy(x => x.s).Last() : ca.OrderBy(x => x.s).First();
            var b = fromEnd ? cb.OrderBy(x => x.s).Last() : cb.OrderBy(x => x.s).First();
            Point3d At(double w, double s) => origin + w * across + s * dir;
            int n = Outline.Count;
            var r = new List<Point3d>();
            // Keep the outline from just past b's edge round to a's edge; the stretch between the
            // two slit sides is replaced by the four slit corners.
            for (int k = (b.edge + 1) % n; ; k = (k + 1) % n)
            {
                r.Add(Outline[k]);
                if (k == a.edge) break;
            }
            r.Add(At(wa, a.s));
            r.Add(At(wa, depthTo));
            r.Add(At(wb, depthTo));
            r.Add(At(wb, b.s));
            // Later Span and Slit calls see the cut outline; Holes are unchanged.
            Outline = r;
            return true;
        }

        public static Curve ToCurve(List<Point3d> loop, Plane plane)
        {
            // Consecutive points closer than 1e-9 are dropped, then the first point is repeated to
            // close the polyline.
            var pts = loop.Where((p, i) => p.DistanceTo(loop[(i + 1) % loop.Count]) > 1e-9).Select(p => plane.PointAt(p.X, p.Y)).ToList();
            pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }

        public Curve ToCurve() => ToCurve(Outline, Plane);

        /// <summary>
        /// Label strokes in the rib's plane: character height a tenth of the rib's smaller side times the scale, placed at the
        /// spot nearest the middle of the rib where the whole label lies on material, clear of slits and holes.
        /// </summary>
        public List<Curve> Label(string text, double scale)
        {
            var box = new BoundingBox(Outline);
            double w = box.Max.X - box.Min.X, h = box.Max.Y - box.Min.Y;
            // Example: a 200 × 80 rib at scale 1 gives size 8, so "X3" is (12 − 2) × 8 / 6 ≈ 13.3
            // wide.
            double size = 0.1 * scale * Math.Min(w, h);
            double lw = StrokeFont.Width(text, size);
            var loops = new List<List<Point3d>> { Outline };
            loops.AddRange(Holes);
            // Even-odd over the outline and holes: inside the outline and not in a hole.
            bool OnMaterial(Point3d q) => loops.Count(l => Inside(l, q)) % 2 == 1;
            bool Fits(Point3d c)
            {
                double x0 = c.X - lw / 2, x1 = c.X + lw / 2, y0 = c.Y - size / 2, y1 = c.Y + size / 2;
                var corners = new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) };
                // Whether the edge passes the line a = at between lo and hi along b.
                bool Crosses(double at, double a0, double a1, double b0, double b1, double lo, double hi)
                {
                    if ((a0 < at) == (a1 < at)) return false;
                    double m = b0 + (at - a0) / (a1 - a0) * (b1 - b0);
                    return m > lo && m < hi;
                }
                bool Cuts(Point3d a, Point3d b) =>
                    (a.X > x0 && a.X < x1 && a.Y > y0 && a.Y < y1)
                    || Crosses(y0, a.Y, b.Y, a.X, b.X, x0, x1) || Crosses(y1, a.Y, b.Y, a.X, b.X, x0, x1)
                    || Crosses(x0, a.X, b.X, a.Y, b.Y, y0, y1) || Crosses(x1, a.X, b.X, a.Y, b.Y, y0, y1);
                // Corners alone would miss a slit poking into the box, so every loop edge is also
                // tested against it.
                return corners.All(OnMaterial) && !loops.Any(l => l.Where((p, i) => Cuts(p, l[(i + 1) % l.Count])).Any());
            }
            var candidates = new List<Point3d>();
            // Candidates are a 19 × 19 grid at twentieths of the box. The one nearest the centre
            // that fits wins; if none fits, the centre is used anyway.
            for (int i = 1; i < 20; i++)
                for (int j = 1; j < 20; j++)
                    candidates.Add(new Point3d(box.Min.X + w * i / 20, box.Min.Y + h * j / 20, 0));
            var mid = box.Center;
            var spot = candidates.OrderBy(c => c.DistanceTo(mid)).Where(Fits).DefaultIfEmpty(mid).First();
            // spot is the label's centre; the strokes start at its lower left corner.
            return StrokeFont.Strokes(text, new Point3d(spot.X - lw / 2, spot.Y - size / 2, 0), size)
                .Select(s => (Curve)new PolylineCurve(s.Select(p => Plane.PointAt(p.X, p.Y)))).ToList();
        }
    }
}
