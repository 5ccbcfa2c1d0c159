using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Slicer.Waffle
{
    /// <summary>
    /// Radial waffle of a closed mesh: upright fins radiating from the base plane's Z axis at equal angles, and
    /// horizontal ribs spread evenly over the mesh's height. Where a fin crosses a horizontal rib, the fin is slit from
    /// its inner edge and the horizontal rib from its outer edge, each half the crossing plus the extra depth.
    /// Material inside the inner radius is removed from the horizontal ribs: a rib lying wholly inside it is dropped, a rib
    /// around it gets the hole as a further closed curve (after all ribs in RibsZ).
    /// </summary>
    public class RadialWaffle
    {
        public List<Curve> RibsRadial { get; } = new List<Curve>();
        public List<Curve> RibsZ { get; } = new List<Curve>();
        public List<List<Curve>> TextCurvesRadial { get; } = new List<List<Curve>>();
        public List<List<Curve>> TextCurvesZ { get; } = new List<List<Curve>>();

        public RadialWaffle(Mesh mesh, Plane basePlane, double innerRadius, double thickness, double extraSlitDepth, int countRadial, int countZ, double textScale)
        {
            var box = mesh.GetBoundingBox(basePlane);
            var fins = new List<(Vector3d dir, WaffleRib rib)>();
            var levels = new List<(double z, WaffleRib rib)>();
            for (int k = 0; k < countRadial; k++)
            {
                // Fins are spaced at equal angles over the full circle, e.g. 6 fins at 60°. A
                // count of 0 skips the loop, so there is no division by zero.
                double a = 2 * Math.PI * k / countRadial;
                // Horizontal ribs share the base X and Y axes and have their origin on the axis,
                // so this direction is also the fin's line in their local coordinates.
                var dir = new Vector3d(Math.Cos(a), Math.Sin(a), 0);
                // The fin's local u runs outward along dir from the axis and its v equals base z,
                // so a horizontal rib at height z lies along v = z.
                var plane = new Plane(basePlane.Origin, Math.Cos(a) * basePlane.XAxis + Math.Sin(a) * basePlane.YAxis, basePlane.ZAxis);
                // The clip keeps only the u >= 0 half. Otherwise the full section through the axis
                // would appear as two opposite fins.
                fins.AddRange(WaffleRib.Section(mesh, plane, WaffleRib.ClipPositiveU).Select(r => (dir, r)));
            }
            for (int j = 0; j < countZ; j++)
            {
                double z = box.Min.Z + (box.Max.Z - box.Min.Z) * (j + 1) / (countZ + 1);
                var plane = new Plane(basePlane.PointAt(0, 0, z), basePlane.XAxis, basePlane.YAxis);
                foreach (var rib in WaffleRib.Section(mesh, plane))
                {
                    // Local coordinates have their origin on the axis, so the distance to
                    // Point3d.Origin is the distance from the axis.
                    if (innerRadius > 0 && rib.Outline.All(p => p.DistanceTo(Point3d.Origin) <= innerRadius)) continue;
                    levels.Add((z, rib));
                }
            }

            // In a fin the horizontal rib lies along v = z, outwards; in a horizontal rib the fin lies along its direction.
            var outward = Vector3d.XAxis;
            var slits = new List<(WaffleRib fin, WaffleRib level, Vector3d dir, double z, double lo, double hi)>();
            foreach (var (dir, fin) in fins)
                foreach (var (z, level) in levels)
                {
                    var a = fin.Span(new Point3d(0, z, 0), outward);
                    var b = level.Span(Point3d.Origin, dir);
                    if (a == null || b == null) continue;
                    // The overlap starts no nearer the axis than innerRadius, since the horizontal
                    // ribs lose their material inside it.
                    double lo = Math.Max(Math.Max(a.Value.T0, b.Value.T0), innerRadius), hi = Math.Min(a.Value.T1, b.Value.T1);
                    if (hi > lo) slits.Add((fin, level, dir, z, lo, hi));
                }
            foreach (var s in slits)
            {
                double depth = (s.hi - s.lo) / 2 + extraSlitDepth;
                // Example: lo 20, hi 80, extra 1 gives depth 31. The fin is cut from its inner
                // edge out to 51, and the level from its outer edge in to 49.
                s.fin.Slit(new Point3d(0, s.z, 0), outward, thickness, false, s.lo + depth);
                s.level.Slit(Point3d.Origin, s.dir, thickness, true, s.hi - depth);
            }

            // Holes are appended only after every rib, so RibsZ[j] stays aligned with
            // TextCurvesZ[j].
            var holes = new List<Curve>();
            for (int k = 0; k < fins.Count; k++)
            {
                RibsRadial.Add(fins[k].rib.ToCurve());
                TextCurvesRadial.Add(fins[k].rib.Label("R" + k, textScale));
            }
            for (int j = 0; j < levels.Count; j++)
            {
                var rib = levels[j].rib;
                // A hole is made only when the axis is inside the outline and no edge comes within
                // the radius; otherwise the circle would cross the outline.
                if (innerRadius > 0 && WaffleRib.Inside(rib.Outline, Point3d.Origin) && ClearOf(rib.Outline, innerRadius))
                {
                    // A counter-clockwise 64-gon with its vertices on the circle. It is added to
                    // Holes before Label, so the label avoids it.
                    var hole = Enumerable.Range(0, 64).Select(i => 2 * Math.PI * i / 64)
                        .Select(a => new Point3d(innerRadius * Math.Cos(a), innerRadius * Math.Sin(a), 0)).ToList();
                    rib.Holes.Add(hole);
                    // The hole is drawn in the rib's own plane, so it lands at that level's
                    // height.
                    holes.Add(WaffleRib.ToCurve(hole, rib.Plane));
                }
                RibsZ.Add(rib.ToCurve());
                TextCurvesZ.Add(rib.Label("Z" + j, textScale));
            }
            RibsZ.AddRange(holes);
        }

        // True when every edge of the outline stays farther than the radius from the centre.
        static bool ClearOf(List<Point3d> outline, double radius)
        {
            for (int i = 0; i < outline.Count; i++)
            {
                // The modulo index closes the loop through the last-to-first edge; the
                // segment-limited distance is used, not the infinite line.
                var edge = new Line(outline[i], outline[(i + 1) % outline.Count]);
                if (edge.DistanceTo(Point3d.Origin, true) <= radius) return false;
            }
            return true;
        }
    }
}
