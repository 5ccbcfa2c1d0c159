using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Slicer.Waffle
{
    /// <summary>
    /// Egg-crate waffle of a closed mesh: X ribs stand perpendicular to the base plane's X axis, Y ribs perpendicular
    /// to its Y axis, both upright along its Z axis, spread evenly over the mesh's extent. Where an X rib crosses a Y rib
    /// both get a slit of the material's thickness: the X rib from its top edge, the Y rib from its bottom edge, each
    /// half the height of the crossing plus the extra depth, so the two slot together.
    /// </summary>
    public class PlanarWaffle
    {
        public List<Curve> RibsX { get; } = new List<Curve>();
        public List<Curve> RibsY { get; } = new List<Curve>();
        public List<List<Curve>> TextCurvesX { get; } = new List<List<Curve>>();
        public List<List<Curve>> TextCurvesY { get; } = new List<List<Curve>>();

        public PlanarWaffle(Mesh mesh, Plane basePlane, double thickness, double extraSlitDepth, int countX, int countY, double textSize)
        {
            var box = mesh.GetBoundingBox(basePlane);
            var ribsX = new List<(double x, WaffleRib rib)>();
            var ribsY = new List<(double y, WaffleRib rib)>();
            for (int i = 0; i < countX; i++)
            {
                // Ribs sit at interior fractions, never on the box faces. Example: countX 3 over X
                // 0..100 gives 25, 50 and 75. A count of 0 gives no ribs.
                double x = box.Min.X + (box.Max.X - box.Min.X) * (i + 1) / (countX + 1);
                // The rib's local u runs along the base Y axis from a point with y = 0, so local u
                // equals the base y coordinate, and local v equals base z.
                var plane = new Plane(basePlane.PointAt(x, 0), basePlane.YAxis, basePlane.ZAxis);
                // One plane can yield several outer loops; each becomes its own rib with the same
                // x.
                ribsX.AddRange(WaffleRib.Section(mesh, plane).Select(r => (x, r)));
            }
            for (int j = 0; j < countY; j++)
            {
                double y = box.Min.Y + (box.Max.Y - box.Min.Y) * (j + 1) / (countY + 1);
                var plane = new Plane(basePlane.PointAt(0, y), basePlane.XAxis, basePlane.ZAxis);
                ribsY.AddRange(WaffleRib.Section(mesh, plane).Select(r => (y, r)));
            }

            // Crossings first, on the uncut outlines: in an X rib the Y rib stands at u = y, in a Y rib the X rib at u = x.
            var up = Vector3d.YAxis;
            // Slit replaces a rib's outline, so every span is measured before any cut. Cutting
            // inside this loop would let earlier slits shorten later spans.
            var slits = new List<(WaffleRib xRib, WaffleRib yRib, double x, double y, double lo, double hi)>();
            foreach (var (x, rx) in ribsX)
                foreach (var (y, ry) in ribsY)
                {
                    var a = rx.Span(new Point3d(y, 0, 0), up);
                    var b = ry.Span(new Point3d(x, 0, 0), up);
                    if (a == null || b == null) continue;
                    // This is the vertical range where both ribs have material. Example: X rib
                    // over v 0..40 and Y rib over 10..50 give lo 10 and hi 40.
                    double lo = Math.Max(a.Value.T0, b.Value.T0), hi = Math.Min(a.Value.T1, b.Value.T1);
                    // Ribs that only touch, or don't overlap, get no slit.
                    if (hi > lo) slits.Add((rx, ry, x, y, lo, hi));
                }
            foreach (var s in slits)
            {
                // Example: lo 10, hi 40, extra 0.5 gives depth 15.5. The X rib is cut down to 24.5
                // and the Y rib up to 25.5, so the slits overlap by twice the extra depth.
                double depth = (s.hi - s.lo) / 2 + extraSlitDepth;
                s.xRib.Slit(new Point3d(s.y, 0, 0), up, thickness, true, s.hi - depth);
                s.yRib.Slit(new Point3d(s.x, 0, 0), up, thickness, false, s.lo + depth);
            }

            // Labels number the ribs across all planes, so a plane with two loops uses two
            // consecutive indices.
            for (int i = 0; i < ribsX.Count; i++)
            {
                RibsX.Add(ribsX[i].rib.ToCurve());
                TextCurvesX.Add(ribsX[i].rib.Label("X" + i, textSize));
            }
            for (int j = 0; j < ribsY.Count; j++)
            {
                RibsY.Add(ribsY[j].rib.ToCurve());
                TextCurvesY.Add(ribsY[j].rib.Label("Y" + j, textSize));
            }
        }
    }
}
