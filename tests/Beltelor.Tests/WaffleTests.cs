/*
 * Checks the rectangular and radial waffle components, the nesting of their ribs onto sheets
 * through GhTestHost, and Nester.Pack called directly. Rib shapes are checked through curve
 * lengths, start points and, for slits, counts of how often a rib outline crosses a given height.
 * Nesting is checked by moving each rib with its reported transform and finding the result among
 * the nested curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Beltelor.Grasshopper.Components.Nesting;
using Beltelor.Grasshopper.Components.Waffle;
using Beltelor.Slicer.Nesting;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class WaffleTests
    {
        // Crossings of a curve lying in a plane of constant x or y with the horizontal line at height z.
        static int CrossingsAt(Curve c, double z)
        {
            c.TryGetPolyline(out var pl);
            int n = 0;
            for (int i = 1; i < pl.Count; i++) if ((pl[i - 1].Z < z) != (pl[i].Z < z)) n++;
            return n;
        }

        static Curve Rect(Plane plane, double w, double h) => new Rectangle3d(plane, w, h).ToNurbsCurve();

        static List<Curve> Curves(IGH_Component c, string output) => Items(c, output).Select(g => ((GH_Curve)g).Value).ToList();

        [Fact]
        public void WaffleComponentGivesSlitRibsWithLabelsOrItsError()
        {
            var host = new GhTestHost();
            var waffle = host.Add<WaffleComponent>();
            // A 100×60×40 box with 3 ribs across x and 2 across y.
            Set(waffle, "M", Box(0, 0, 0, 100, 60, 40));
            Set(waffle, "X", 3);
            Set(waffle, "Y", 2);
            var bad = host.Add<WaffleComponent>();
            // An empty mesh is the error case.
            Set(bad, "M", new Mesh());
            host.Solve();

            var ribsX = Curves(waffle, "Rx");
            // X ribs at 25, 50 and 75 split the length of 100 into four.
            Assert.Equal(new[] { 25.0, 50.0, 75.0 }, ribsX.Select(c => c.PointAtStart.X));       // default plane: bounding-box centre
            // The outline is 2·(60+40) = 200, and each of two slits adds 20 down and 20 up.
            Assert.All(ribsX, c => Assert.Equal(200 + 2 * 2 * 20, c.GetLength(), 6));            // two slits 20 deep
            // At z 20.5, just above half height, the two vertical sides cross, plus both walls of
            // each of the two slits.
            Assert.All(ribsX, c => Assert.Equal(2 + 2 * 2, CrossingsAt(c, 20.5)));                // from the top edge
            // A Y rib's outline is 2·(100+40) = 280, which is 200 + 80, plus three slits of 20
            // each way.
            Assert.All(Curves(waffle, "Ry"), c => Assert.Equal(200 + 2 * 3 * 20 + 80, c.GetLength(), 6));
            // One label branch per X rib, and the labels of rib 1 end at x 50.
            Assert.Equal(new[] { "{0}", "{1}", "{2}" }, Tree(waffle, "Tx").Paths.Select(p => p.ToString()));
            Assert.All(Tree(waffle, "Tx").Branches[1].Cast<GH_Curve>(), g => Assert.Equal(50.0, g.Value.PointAtEnd.X, 9));
            Assert.Equal(2, Tree(waffle, "Ty").PathCount);
            Assert.Contains("Invalid Mesh.", bad.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void RadialWaffleComponentGivesSlitFinsAndHollowedLevels()
        {
            var host = new GhTestHost();
            var waffle = host.Add<RadialWaffleComponent>();
            // A 100×100×60 box centred on the z axis, with 4 fins, 2 levels and an inner radius of
            // 10.
            Set(waffle, "M", Box(-50, -50, 0, 50, 50, 60));
            Set(waffle, "R", 4);
            Set(waffle, "Z", 2);
            Set(waffle, "IR", 10.0);
            host.Solve();

            // Crossings run from the inner radius to the box side (10 to 50): fins are slit from the axis to 30, levels from the side to 30.
            Assert.All(Curves(waffle, "Rr"), c => Assert.Equal(220 + 2 * 2 * 30, c.GetLength(), 6));
            var levels = Curves(waffle, "Rz");
            // The first two curves are levels at z 20 and 40, followed by two more at the same
            // heights.
            Assert.Equal(new[] { 20.0, 40.0, 20.0, 40.0 }, levels.Select(c => c.PointAtStart.Z));
            // 400 is the perimeter of the 100×100 square, plus four slits 20 deep both ways.
            Assert.All(levels.Take(2), c => Assert.Equal(400 + 4 * 2 * 20, c.GetLength(), 6));
            // The last two are closed and fit in a 20 by 20 square, twice the inner radius.
            Assert.All(levels.Skip(2), c => Assert.True(c.IsClosed && c.GetBoundingBox(false).Diagonal.Length < 2 * Math.Sqrt(2) * 10 + 1e-9));
            Assert.Equal(4, Tree(waffle, "Tr").PathCount);
            Assert.Equal(2, Tree(waffle, "Tz").PathCount);
        }

        [Fact]
        public void NestComponentLaysRibsOntoSheetsAtTheBoundary()
        {
            var host = new GhTestHost();
            var waffle = host.Add<WaffleComponent>();
            Set(waffle, "M", Box(0, 0, 0, 100, 60, 40));
            Set(waffle, "X", 3);
            Set(waffle, "Y", 2);
            var nest = host.Add<NestingComponent>();
            // Both rib outputs wired into one input give five parts.
            Wire(nest, "P", Out(waffle, "Rx"));
            Wire(nest, "P", Out(waffle, "Ry"));
            // A 130×100 sheet with its corner at (1000,500).
            Set(nest, "B", new Rectangle3d(new Plane(new Point3d(1000, 500, 0), Vector3d.ZAxis), 130, 100).ToNurbsCurve());
            host.Solve();

            // Two sheets are used, with one outline each; the first holds 2 parts and the second
            // 3.
            Assert.Equal(2, Item<int>(nest, "U"));
            Assert.Equal(2, Items(nest, "B").Count);
            Assert.Equal(new[] { 2, 3 }, Tree(nest, "N").Branches.Select(b => b.Count));
            var ribs = Curves(waffle, "Rx").Concat(Curves(waffle, "Ry")).ToList();
            var nested = Curves(nest, "N");
            // Each rib moved by its own transform T[i] must match some nested curve at both ends.
            for (int i = 0; i < ribs.Count; i++)
            {
                var copy = ribs[i].DuplicateCurve();
                copy.Transform(Item<Transform>(nest, "T", i));
                Assert.Contains(nested, n => n.PointAtStart.DistanceTo(copy.PointAtStart) < 1e-6 && n.PointAtEnd.DistanceTo(copy.PointAtEnd) < 1e-6);
            }
            var first = Tree(nest, "N").Branches[0].Cast<GH_Curve>().Select(g => g.Value.GetBoundingBox(false)).ToList();
            // Every part on the first sheet lies within that sheet's bounds.
            Assert.All(first, b => Assert.True(b.Min.X >= 1000 - 1e-6 && b.Max.X <= 1130 + 1e-6 && b.Min.Y >= 500 - 1e-6 && b.Max.Y <= 600 + 1e-6));
        }

        [Fact]
        public void PartLargerThanTheSheetIsLeftUnplaced()
        {
            var parts = new List<Curve> { Rect(Plane.WorldXY, 50, 20), Rect(Plane.WorldXY, 300, 10) };
            // The 300-long part fits no 200×100 sheet and gets sheet index -1.
            var r = Nester.Pack(parts, 200, 100, 5, 4);
            Assert.Equal(new[] { 0, -1 }, r.SheetIndices);
            Assert.Single(r.Sheets);
            Assert.Single(r.Sheets[0]);
        }

        [Fact]
        public void QuarterTurnOnlyWhenRotationIsAllowed()
        {
            var parts = new List<Curve> { Rect(Plane.WorldXY, 150, 50) };   // fits the 100 × 200 sheet only turned upright
            // The last argument, 1 here and 4 below, decides whether the quarter turn is tried.
            Assert.Equal(-1, Nester.Pack(parts, 100, 200, 5, 1).SheetIndices[0]);
            var r = Nester.Pack(parts, 100, 200, 5, 4);
            Assert.Equal(0, r.SheetIndices[0]);
            var box = r.Sheets[0][0].GetBoundingBox(false);
            // Turned, the part spans 50 in x and 150 in y.
            Assert.Equal(50, box.Max.X - box.Min.X, 6);
            Assert.Equal(150, box.Max.Y - box.Min.Y, 6);
        }
    }
}
