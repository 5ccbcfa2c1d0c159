using System;
using System.Collections.Generic;
using System.Linq;
using Beltelor.Slicer.Nesting;
using Beltelor.Slicer.Waffle;
using Rhino.Geometry;
using Xunit;

namespace Beltelor.Tests
{
    public class WaffleTests
    {
        internal static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var m = new Mesh();
            foreach (var z in new[] { z0, z1 }) foreach (var y in new[] { y0, y1 }) foreach (var x in new[] { x0, x1 }) m.Vertices.Add(x, y, z);
            void Quad(int a, int b, int c, int d) { m.Faces.AddFace(a, b, c); m.Faces.AddFace(a, c, d); }
            Quad(0, 2, 3, 1); Quad(4, 5, 7, 6); Quad(0, 1, 5, 4); Quad(2, 6, 7, 3); Quad(0, 4, 6, 2); Quad(1, 3, 7, 5);
            return m;
        }

        // Crossings of a curve lying in a plane of constant x or y with the horizontal line at height z.
        static int CrossingsAt(Curve c, double z)
        {
            c.TryGetPolyline(out var pl);
            int n = 0;
            for (int i = 1; i < pl.Count; i++) if ((pl[i - 1].Z < z) != (pl[i].Z < z)) n++;
            return n;
        }

        static Curve Rect(Plane plane, double w, double h) => new Rectangle3d(plane, w, h).ToNurbsCurve();

        [Fact]
        public void EachRibHasOneSlitPerCrossingRibFromItsOwnEdge()
        {
            // 100 × 60 × 40 box, 3 X ribs and 2 Y ribs: every crossing is 40 high, slits reach 20 + 1 from their edge.
            var w = new PlanarWaffle(Box(0, 0, 0, 100, 60, 40), new Plane(new Point3d(50, 30, 20), Vector3d.ZAxis), 2, 1, 3, 2, 1);
            Assert.Equal(3, w.RibsX.Count);
            Assert.Equal(2, w.RibsY.Count);
            Assert.All(w.RibsX, r => Assert.Equal(2 + 2 * 2, CrossingsAt(r, 19.5)));   // from the top, down to z = 19
            Assert.All(w.RibsX, r => Assert.Equal(2, CrossingsAt(r, 18.5)));
            Assert.All(w.RibsY, r => Assert.Equal(2 + 2 * 3, CrossingsAt(r, 20.5)));   // from the bottom, up to z = 21
            Assert.All(w.RibsY, r => Assert.Equal(2, CrossingsAt(r, 21.5)));
        }

        [Fact]
        public void PartLargerThanTheSheetIsLeftUnplaced()
        {
            var parts = new List<Curve> { Rect(Plane.WorldXY, 50, 20), Rect(Plane.WorldXY, 300, 10) };
            var r = Nester.Pack(parts, 200, 100, 5, 4);
            Assert.Equal(new[] { 0, -1 }, r.SheetIndices);
            Assert.Single(r.Sheets);
            Assert.Single(r.Sheets[0]);
        }

        [Fact]
        public void TransformsMapPartsOntoTheirNestedCopies()
        {
            var tilted = new Plane(new Point3d(10, -40, 70), new Vector3d(1, 1, 0), new Vector3d(0, 1, 2));
            var parts = new List<Curve> { Rect(tilted, 80, 30), Rect(Plane.WorldYZ, 60, 40), Rect(tilted, 90, 70), Rect(Plane.WorldXY, 40, 40) };
            var r = Nester.Pack(parts, 120, 100, 5, 4);
            Assert.True(r.Sheets.Count >= 2);
            for (int i = 0; i < parts.Count; i++)
            {
                parts[i].TryGetPolyline(out var src);
                var nested = r.Sheets[r.SheetIndices[i]].Select(c => { c.TryGetPolyline(out var pl); return pl; })
                    .Single(pl => pl.Zip(src, (a, b) => a.DistanceTo(r.Transformations[i] * b)).Max() < 1e-6);
                Assert.All(nested, p => Assert.True(Math.Abs(p.Z) < 1e-6 && p.X > -1e-6 && p.X < 120 + 1e-6 && p.Y > -1e-6 && p.Y < 100 + 1e-6));
            }
        }

        [Fact]
        public void QuarterTurnOnlyWhenRotationIsAllowed()
        {
            var parts = new List<Curve> { Rect(Plane.WorldXY, 150, 50) };   // fits the 100 × 200 sheet only turned upright
            Assert.Equal(-1, Nester.Pack(parts, 100, 200, 5, 1).SheetIndices[0]);
            var r = Nester.Pack(parts, 100, 200, 5, 4);
            Assert.Equal(0, r.SheetIndices[0]);
            var box = r.Sheets[0][0].GetBoundingBox(false);
            Assert.Equal(50, box.Max.X - box.Min.X, 6);
            Assert.Equal(150, box.Max.Y - box.Min.Y, 6);
        }
    }
}
