/*
 * Checks the slicing steps on box meshes and square contour curves, both through Grasshopper
 * components solved in GhTestHost and through the slicer, resampler, seam aligner, simplifier,
 * spiralizer and guide sorter called directly. Component tests read outputs by parameter nickname
 * and check the error text for bad input. In the direct tests, resampling, seam alignment and
 * simplification change the given layers in place, so the order of those calls decides what is
 * checked.
 */
using System.Collections.Generic;
using System.Linq;
using Beltelor.Grasshopper.Components;
using Beltelor.Slicer.DataStructures;
using Beltelor.Slicer.Organization;
using Beltelor.Slicer.PostProcessing;
using Beltelor.Slicer.Slicers;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class SlicerTests
    {
        // Closed box mesh with outward faces, corners shared.
        static Curve Square(double x, double z) => new PolylineCurve(new[] { new Point3d(x, 0, z), new Point3d(x + 2, 0, z), new Point3d(x + 2, 2, z), new Point3d(x, 2, z), new Point3d(x, 0, z) });

        [Fact]
        public void SliceComponentGivesClosedLayersOfToolFramesOrItsError()
        {
            var host = new GhTestHost();
            var slice = host.Add<SlicerComponent>();
            Set(slice, "M", Box(0, 0, 0, 10, 6, 5));
            // A box 5 high sliced at layer height 2 gives layers at z 2 and z 4.
            Set(slice, "H", 2.0);
            Set(slice, "PS", 1.0);
            var bad = host.Add<SlicerComponent>();
            Set(bad, "M", Box(0, 0, 0, 10, 6, 5));
            // Zero layer height is the error case checked at the end.
            Set(bad, "H", 0.0);
            host.Solve();

            // Two layers, one closed path each, at paths {0;0} and {1;0}.
            Assert.Equal(2, Item<int>(slice, "C"));
            var points = Tree(slice, "P");
            Assert.Equal(new[] { "{0;0}", "{1;0}" }, points.Paths.Select(p => p.ToString()));
            var layer = points.get_DataList(new GH_Path(1, 0)).Select(g => ((GH_Point)g).Value).ToList();
            // Closed paths repeat their first point at the end.
            Assert.Equal(layer[0], layer[layer.Count - 1]);
            Assert.All(layer, p => Assert.Equal(4.0, p.Z, 9));
            Assert.Equal(new Point3d(10, 3, 4), layer[0]);                      // seam mode 2: the middle of the +X side
            var frame = Item<Plane>(slice, "F");
            // On the +X side, counter-clockwise travel means moving in +Y, so the first frame's X
            // axis is world Y and its Z axis is world Z.
            Assert.True((frame.ZAxis - Vector3d.ZAxis).Length < 1e-9);
            Assert.True((frame.XAxis - Vector3d.YAxis).Length < 1e-9);         // counter-clockwise, along the path
            // The normal at the seam faces +X, away from the box side the seam lies on.
            Assert.Equal(new Vector3d(1, 0, 0), Item<Vector3d>(slice, "N"));
            Assert.Contains("Layer height must be positive.", bad.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void SortGuideComponentOrdersAlongTheGuideOrGivesItsError()
        {
            var host = new GhTestHost();
            var curves = new DataTree<Curve>();
            // Branch {0} holds squares at z 3 and z 1, and branch {1} holds one at z 2; the guide
            // rises along z through their common centre (1,1).
            curves.AddRange(new[] { Square(0, 3), Square(0, 1) }, new GH_Path(0));
            curves.Add(Square(0, 2), new GH_Path(1));
            var sort = host.Add<SortAlongGuideComponent>();
            Set(sort, "C", curves);
            Set(sort, "G", new PolylineCurve(new[] { new Point3d(1, 1, 0), new Point3d(1, 1, 10) }));
            Set(sort, "Gr", 1);
            var custom = host.Add<SortAlongGuideComponent>();
            Set(custom, "C", curves);
            Set(custom, "G", new PolylineCurve(new[] { new Point3d(1, 1, 0), new Point3d(1, 1, 10) }));
            // Mode 4 without custom points is the error case.
            Set(custom, "Md", 4);
            host.Solve();

            // Flat ordinals count branch {0} first (0 is z 3, 1 is z 1, 2 is z 2), so rising along
            // the guide gives 1, 2, 0; the parameters are z divided by the guide length of 10.
            Assert.Equal(new[] { 1, 2, 0 }, Items(sort, "O").Select(g => ((GH_Integer)g).Value));
            Assert.Equal(new[] { 0.1, 0.2, 0.3 }, Items(sort, "P").Select(g => ((GH_Number)g).Value));
            // Source paths follow that same order.
            Assert.Equal(new[] { "{0}", "{1}", "{0}" }, Items(sort, "SP").Select(g => ((GH_String)g).Value));
            Assert.Contains("Contours: 3 in (3 valid, 0 invalid)", Item<string>(sort, "R"));
            Assert.Contains("Mode 4 (CustomPoints) needs Custom Points matching the Curves tree.", custom.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void SeamGoesNearestTheSeamPoint()
        {
            // Layer height 1 on a box 4 high gives layers at z 1, 2, 3 and 4.
            var layers = PlanarSlicer.Slice(Box(0, 0, 0, 10, 6, 4), 1.0);
            PathResampler.ResamplePreservingCorners(layers, 1.0, 20.0);

            // The seam point (-1,7) lies beyond the (0,6) corner, which is the nearest path point
            // on every layer whatever the seam point's z.
            SeamAligner.Align(layers, SeamMode.NearestPoint, new Point3d(-1, 7, 0));
            Assert.All(layers, l => Assert.Equal(new Point3d(0, 6, l.Paths[0].Points[0].Position.Z), l.Paths[0].Points[0].Position));
            // Moving the seam keeps each path closed.
            Assert.All(layers, l => Assert.Equal(l.Paths[0].Points[0].Position, l.Paths[0].Points.Last().Position));
        }

        [Fact]
        public void SimplifyDropsStraightRunsButKeepsCornersAndTheirData()
        {
            var layers = PlanarSlicer.Slice(Box(0, 0, 0, 10, 6, 4), 2.0);
            SeamAligner.Align(layers, SeamMode.NearestPoint, new Point3d(10, 6, 0));
            PathResampler.ResamplePreservingCorners(layers, 0.5, 20.0);
            var path = layers[0].Paths[0];
            // At spacing 0.5 the 32-long perimeter gives 64 segments, so 65 points including the
            // closing repeat.
            Assert.Equal(65, path.Count);
            // Kept to check below that simplifying leaves this very instance in place.
            var corner = path.Points.First(p => p.Position == new Point3d(0, 0, 2));

            PathSimplifier.Simplify(layers, 0.01);
            // Only the four corners and the closing point remain, starting at the seam corner
            // (10,6).
            Assert.Equal(new[] { new Point3d(10, 6, 2), new Point3d(0, 6, 2), new Point3d(0, 0, 2), new Point3d(10, 0, 2), new Point3d(10, 6, 2) },
                path.Points.Select(p => p.Position));
            Assert.Same(corner, path.Points[2]);
        }

        [Fact]
        public void SpiralizeWarnsOfLayersWithTwoContoursAndRisesContinuously()
        {
            var mesh = Box(0, 0, 0, 10, 6, 4);
            // A second box beside the first gives every layer two contours.
            mesh.Append(Box(20, 0, 0, 24, 6, 4));
            var layers = PlanarSlicer.Slice(mesh, 1.0);

            var spiral = ContourSpiralizer.Spiralize(layers, mesh, out var warnings);
            // One warning for each of the 4 layers.
            Assert.Equal(4, warnings.Count);
            Assert.StartsWith("Layer 0 has 2 contours", warnings[0]);
            // The result is a single layer holding a single path.
            var path = Assert.Single(Assert.Single(spiral).Paths);
            Assert.False(path.IsClosed);
            var z = path.Points.Select(p => p.Position.Z).ToList();
            // No point lies more than 1e-9 below the point before it.
            Assert.True(z.Zip(z.Skip(1), (a, b) => b >= a - 1e-9).All(x => x));
            Assert.Equal(1.0, z[0], 9);
            Assert.Equal(4.0, z[z.Count - 1], 9);
            Assert.All(path.Points, p => Assert.InRange(p.Position.X, 0, 10));   // the larger box's contours
        }

        [Fact]
        public void GuideSortReversesWithTheGuideAndBreaksTiesByDistanceThenSource()
        {
            // Flat ordinals: branch 0 holds 0 (z 5), 1 (z 2, centred at x 6, off the guide) and 2
            // (z 1); branch 1 holds 3 (z 2.5, on the guide).
            var curves = new List<IReadOnlyList<Curve>> { new[] { Square(0, 5), Square(5, 2), Square(0, 1) }, new[] { Square(0, 2.5) } };
            Curve up = new PolylineCurve(new[] { new Point3d(1, 1, 0), new Point3d(1, 1, 10) });
            Curve down = new PolylineCurve(new[] { new Point3d(1, 1, 10), new Point3d(1, 1, 0) });
            // Global grouping sorts all curves into one output branch, read here as flat ordinals.
            List<int> Order(Curve guide, double tie) => GuideCurveSorter.Sort(curves, guide, GuideRepresentativeMode.Centroid, null,
                GuideGroupMode.Global, false, tie, 0.001).Branches[0].Select(r => r.FlatOrdinal).ToList();

            // Up the guide the order is z 1, 2, 2.5, 5; down the guide it reverses.
            Assert.Equal(new[] { 2, 1, 3, 0 }, Order(up, 0.0));
            Assert.Equal(new[] { 0, 3, 1, 2 }, Order(down, 0.0));
            // On the guide of length 10 these two sit at 0.2 and 0.25, which is within the 0.06
            // tie tolerance.
            Assert.Equal(new[] { 2, 3, 1, 0 }, Order(up, 0.06));          // z = 2 and 2.5 tie: the one on the guide first
            // One branch of custom points does not match the two curve branches, so Sort throws.
            Assert.Throws<System.ArgumentException>(() => GuideCurveSorter.Sort(curves, up, GuideRepresentativeMode.CustomPoints,
                new List<IReadOnlyList<Point3d>> { new[] { Point3d.Origin } }, GuideGroupMode.PerBranch, false, 0.0, 0.001));
        }
    }
}
