using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Collision
{
    /// <summary>
    /// Convex shapes as a point set swept by a sphere: a capsule is two points and a
    /// radius, a convex hull its vertices and radius 0. Overlap is tested with GJK
    /// on the support functions.
    /// </summary>
    internal static class ConvexGeometry
    {
        /// <summary>Point of pts (swept by radius) farthest along d.</summary>
        static Vector3d Support(Point3d[] pts, double radius, Vector3d d)
        {
            int best = 0;
            double bestDot = double.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                double v = pts[i].X * d.X + pts[i].Y * d.Y + pts[i].Z * d.Z;
                if (v > bestDot) { bestDot = v; best = i; }
            }
            var p = new Vector3d(pts[best].X, pts[best].Y, pts[best].Z);
            double len = d.Length;
            // Moves the point by radius along the unit direction; a zero direction gets no sweep.
            return radius > 0 && len > 0 ? p + d * (radius / len) : p;
        }

        /// <summary>
        /// Support of the Minkowski difference A − B; the bodies overlap exactly when it contains
        /// the origin.
        /// </summary>
        static Vector3d SupportDiff(Point3d[] a, double ra, Point3d[] b, double rb, Vector3d d) =>
            Support(a, ra, d) - Support(b, rb, -d);

        static Vector3d Cross(Vector3d a, Vector3d b) => Vector3d.CrossProduct(a, b);
        static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        static Vector3d TripleCross(Vector3d a, Vector3d b, Vector3d c) => Cross(Cross(a, b), c);

        /// <summary>True when the two swept point sets overlap or touch (GJK).</summary>
        public static bool Intersects(Point3d[] a, double ra, Point3d[] b, double rb)
        {
            Vector3d d = new Vector3d(a[0].X - b[0].X, a[0].Y - b[0].Y, a[0].Z - b[0].Z);
            // Coincident first points give no direction, so X is used.
            if (d.SquareLength < 1e-18) d = Vector3d.XAxis;
            var simplex = new List<Vector3d> { SupportDiff(a, ra, b, rb, d) };
            d = -simplex[0];
            // A run that exhausts the 64 iterations reports contact.
            for (int it = 0; it < 64; it++)
            {
                if (d.SquareLength < 1e-18) return true;            // origin on the simplex
                Vector3d p = SupportDiff(a, ra, b, rb, d);
                // Strictly negative: a support exactly on the plane (touching) keeps searching.
                if (Dot(p, d) < 0) return false;                    // origin beyond the farthest point: apart
                simplex.Add(p);
                if (ContainsOrigin(simplex, ref d)) return true;
            }
            return true;                                            // touching: no separating direction found
        }

        // Reduces the simplex to the feature nearest the origin and sets the next search direction.
        static bool ContainsOrigin(List<Vector3d> s, ref Vector3d d)
        {
            // a is the newest point; older points sit at lower indices.
            Vector3d a = s[s.Count - 1], ao = -a;
            if (s.Count == 2)
            {
                Vector3d ab = s[0] - a;
                // If the origin lies on the segment's line, the triple cross is zero and the next
                // iteration reports contact.
                if (Dot(ab, ao) > 0) d = TripleCross(ab, ao, ab);
                else { s.RemoveAt(0); d = ao; }
                return false;
            }
            if (s.Count == 3) return Triangle(s, ref d);

            Vector3d b = s[2], c = s[1], e = s[0];
            Vector3d ab2 = b - a, ac2 = c - a, ae = e - a;
            Vector3d abc = Cross(ab2, ac2), ace = Cross(ac2, ae), aeb = Cross(ae, ab2);
            // Face normals point away from the opposite vertex.
            if (Dot(abc, ae) > 0) abc = -abc;
            if (Dot(ace, ab2) > 0) ace = -ace;
            if (Dot(aeb, ac2) > 0) aeb = -aeb;
            // The removals keep the newest point last, as Triangle expects.
            if (Dot(abc, ao) > 0) { s.RemoveAt(0); return Triangle(s, ref d); }                       // c, b, a
            if (Dot(ace, ao) > 0) { s.RemoveAt(2); return Triangle(s, ref d); }                       // e, c, a
            if (Dot(aeb, ao) > 0) { s.RemoveAt(1); return Triangle(s, ref d); }                       // e, b, a
            return true;
        }

        static bool Triangle(List<Vector3d> s, ref Vector3d d)
        {
            Vector3d a = s[2], b = s[1], c = s[0], ao = -a;
            Vector3d ab = b - a, ac = c - a, abc = Cross(ab, ac);
            if (Dot(Cross(abc, ac), ao) > 0)
            {
                if (Dot(ac, ao) > 0) { s.Clear(); s.Add(c); s.Add(a); d = TripleCross(ac, ao, ac); }
                else return Edge(s, a, b, ref d);
            }
            else if (Dot(Cross(ab, abc), ao) > 0) return Edge(s, a, b, ref d);
            else
            {
                double side = Dot(abc, ao);
                // The origin on the triangle's plane, within a relative tolerance, counts as
                // contact.
                if (Math.Abs(side) <= 1e-12 * abc.Length * ao.Length) return true;   // origin in the triangle
                if (side > 0) d = abc;
                else { s.Clear(); s.Add(b); s.Add(c); s.Add(a); d = -abc; }
            }
            return false;
        }

        static bool Edge(List<Vector3d> s, Vector3d a, Vector3d b, ref Vector3d d)
        {
            Vector3d ab = b - a, ao = -a;
            s.Clear();
            if (Dot(ab, ao) > 0) { s.Add(b); s.Add(a); d = TripleCross(ab, ao, ab); }
            else { s.Add(a); d = ao; }
            return false;
        }

        /// <summary>
        /// Capsule holding every point: axis along the principal direction through the
        /// centroid, radius the largest distance from that axis, ends drawn in as far as the
        /// points allow. Returns the two end points and the radius.
        /// </summary>
        public static (Point3d[] ends, double radius) FitCapsule(IList<Point3d> pts)
        {
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            Vector3d axis = Vector3d.Zero;
            foreach (var p in pts)
            {
                Vector3d v = p - c;
                xx += v.X * v.X; xy += v.X * v.Y; xz += v.X * v.Z; yy += v.Y * v.Y; yz += v.Y * v.Z; zz += v.Z * v.Z;
                // The power iteration starts from the point farthest from the centroid, so it does
                // not begin orthogonal to a clearly elongated set.
                if (v.SquareLength > axis.SquareLength) axis = v;
            }
            if (axis.SquareLength < 1e-18) return (new[] { c, c }, 0.0);
            for (int i = 0; i < 50; i++)   // power iteration on the covariance
            {
                var n = new Vector3d(xx * axis.X + xy * axis.Y + xz * axis.Z,
                                     xy * axis.X + yy * axis.Y + yz * axis.Z,
                                     xz * axis.X + yz * axis.Y + zz * axis.Z);
                // Stops if the covariance sends the axis to nearly zero.
                if (n.SquareLength < 1e-30) break;
                n.Unitize();
                axis = n;
            }
            axis.Unitize();
            double r2 = 0;
            var t = new double[pts.Count];
            var rho2 = new double[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3d v = pts[i] - c;
                t[i] = Dot(v, axis);
                // Squared distance from the axis, clamped at 0 against rounding.
                rho2[i] = Math.Max(0, v.SquareLength - t[i] * t[i]);
                r2 = Math.Max(r2, rho2[i]);
            }
            double top = double.MinValue, bottom = double.MaxValue;
            for (int i = 0; i < pts.Count; i++)
            {
                // h is how far a cap sphere of radius r may sit along the axis and still hold the
                // point. Points on the axis at ±50 with r = 10 give ends at ±40.
                double h = Math.Sqrt(Math.Max(0, r2 - rho2[i]));
                top = Math.Max(top, t[i] - h);
                bottom = Math.Min(bottom, t[i] + h);
            }
            // Every point fits in one sphere, so both ends collapse to its middle.
            if (top < bottom) top = bottom = 0.5 * (top + bottom);   // every point within r of one centre
            return (new[] { c + axis * bottom, c + axis * top }, Math.Sqrt(r2));
        }

        /// <summary>
        /// Vertices of the convex hull of pts (incremental hull). Flat or tiny sets come
        /// back as they are, which the support function handles just the same.
        /// </summary>
        public static Point3d[] HullVertices(IList<Point3d> pts)
        {
            int n = pts.Count;
            // With four or fewer points, the support over the raw points equals the hull's
            // support.
            if (n <= 4) return pts.ToArray();
            var box = new BoundingBox(pts);
            // Tolerance scales with the set's size: a 1000 mm diagonal gives 1e-6.
            double eps = 1e-9 * Math.Max(box.Diagonal.Length, 1e-9);

            int i0 = 0, i1 = -1, i2 = -1, i3 = -1;
            // Lowest X, ties by Y then Z: always a hull vertex (an end of a collinear set).
            for (int i = 1; i < n; i++)
                if (pts[i].X < pts[i0].X || pts[i].X == pts[i0].X && (pts[i].Y < pts[i0].Y || pts[i].Y == pts[i0].Y && pts[i].Z < pts[i0].Z)) i0 = i;
            // Seeds are the farthest point from i0, then from their line, then from their plane;
            // each degenerate stage returns early, and a coplanar set is returned whole.
            double best = eps;
            for (int i = 0; i < n; i++) { double v = pts[i].DistanceTo(pts[i0]); if (v > best) { best = v; i1 = i; } }
            if (i1 < 0) return new[] { pts[i0] };
            best = eps;
            Vector3d e01 = pts[i1] - pts[i0];
            for (int i = 0; i < n; i++) { double v = Cross(e01, pts[i] - pts[i0]).Length / e01.Length; if (v > best) { best = v; i2 = i; } }
            if (i2 < 0) return new[] { pts[i0], pts[i1] };
            Vector3d nrm = Cross(e01, pts[i2] - pts[i0]); nrm.Unitize();
            best = eps;
            for (int i = 0; i < n; i++) { double v = Math.Abs(Dot(nrm, pts[i] - pts[i0])); if (v > best) { best = v; i3 = i; } }
            if (i3 < 0) return pts.ToArray();

            var faces = new List<int[]>();
            void AddFace(int a, int b, int c, Point3d inside)
            {
                Vector3d fn = Cross(pts[b] - pts[a], pts[c] - pts[a]);
                // The winding is chosen so normals point away from the seed tetrahedron's
                // centroid.
                faces.Add(Dot(fn, inside - pts[a]) > 0 ? new[] { a, c, b } : new[] { a, b, c });
            }
            var mid = new Point3d((pts[i0].X + pts[i1].X + pts[i2].X + pts[i3].X) / 4,
                                  (pts[i0].Y + pts[i1].Y + pts[i2].Y + pts[i3].Y) / 4,
                                  (pts[i0].Z + pts[i1].Z + pts[i2].Z + pts[i3].Z) / 4);
            AddFace(i0, i1, i2, mid); AddFace(i0, i1, i3, mid); AddFace(i0, i2, i3, mid); AddFace(i1, i2, i3, mid);

            bool Visible(int[] f, Point3d p)
            {
                Vector3d fn = Cross(pts[f[1]] - pts[f[0]], pts[f[2]] - pts[f[0]]);
                double len = fn.Length;
                // Visible only when more than eps outside the face, so near-coplanar points are
                // treated as inside.
                return len > 0 && Dot(fn, p - pts[f[0]]) > eps * len;
            }
            for (int k = 0; k < n; k++)
            {
                if (k == i0 || k == i1 || k == i2 || k == i3) continue;
                var visible = faces.Where(f => Visible(f, pts[k])).ToList();
                if (visible.Count == 0) continue;
                var edges = new HashSet<(int, int)>();
                foreach (var f in visible) { edges.Add((f[0], f[1])); edges.Add((f[1], f[2])); edges.Add((f[2], f[0])); }
                // Edges of visible faces whose reverse is not also present form the horizon.
                faces.RemoveAll(f => visible.Contains(f));
                foreach (var (a, b) in edges)
                    if (!edges.Contains((b, a))) faces.Add(new[] { a, b, k });   // horizon edge, same winding
            }
            // Unordered distinct hull vertices.
            return faces.SelectMany(f => f).Distinct().Select(i => pts[i]).ToArray();
        }
    }
}
