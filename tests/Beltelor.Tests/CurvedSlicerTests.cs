/*
 * Checks curved slicing of tube-like meshes. This covers finding both open ends and a 0-to-1 field
 * between them, the Grasshopper components wrapping this, and the effect of geodesic distance on a
 * bent tube. Tube sweeps vertex rings along a spine, Taper is the standard 40 mm tapered tube, and
 * Soup gives each face its own vertices. Component tests set and wire inputs, solve once, then
 * read outputs and runtime messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Beltelor.Grasshopper.Components;
using Beltelor.Slicer.DataStructures;
using Beltelor.Slicer.ScalarField;
using Beltelor.Slicer.Slicers;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class CurvedSlicerTests
    {
        // A tube swept along a spine in the x-z plane, one ring of seg vertices per spine point, outward faces; caps close it.
        static Mesh Tube(IList<Point3d> spine, Func<int, double> radius, int seg, bool caps)
        {
            // Ring k holds vertices k·seg to k·seg + seg - 1, and each ring's tangent comes from
            // its neighbours, one-sided at the ends through the clamped indices. Cap centres are
            // added after all rings, and the two fans wind in opposite order so both face outward.
            var m = new Mesh();
            for (int k = 0; k < spine.Count; k++)
            {
                var t = spine[Math.Min(k + 1, spine.Count - 1)] - spine[Math.Max(k - 1, 0)];
                t.Unitize();
                // Y × t is unit and lies in the x-z plane only because the spine stays in that
                // plane, which keeps t perpendicular to Y. t × x then completes the frame.
                var x = Vector3d.CrossProduct(Vector3d.YAxis, t);
                var y = Vector3d.CrossProduct(t, x);
                for (int s = 0; s < seg; s++)
                    m.Vertices.Add(spine[k] + radius(k) * (Math.Cos(2 * Math.PI * s / seg) * x + Math.Sin(2 * Math.PI * s / seg) * y));
            }
            for (int k = 0; k + 1 < spine.Count; k++)
                for (int s = 0; s < seg; s++)
                {
                    int a = k * seg + s, b = k * seg + (s + 1) % seg;
                    m.Faces.AddFace(a, b, b + seg);
                    m.Faces.AddFace(a, b + seg, a + seg);
                }
            if (caps)
            {
                int c0 = m.Vertices.Add(spine[0]), c1 = m.Vertices.Add(spine[spine.Count - 1]), top = (spine.Count - 1) * seg;
                for (int s = 0; s < seg; s++)
                {
                    m.Faces.AddFace(c0, (s + 1) % seg, s);
                    m.Faces.AddFace(c1, top + s, top + (s + 1) % seg);
                }
            }
            return m;
        }

        // Radius 20 at z = 0 tapering to 8 at z = 40, 24 vertices a ring.
        static Mesh Taper(bool caps) => Tube(Enumerable.Range(0, 21).Select(k => new Point3d(0, 0, 2 * k)).ToList(), k => 20 - 0.6 * k, 24, caps);

        // Every face with its own three vertices, as an ASCII STL gives it.
        static Mesh Soup(Mesh m)
        {
            // A welded Taper has 21 rings of 24 vertices (504) and 20 × 24 × 2 = 960 faces, so its
            // soup has 2880 vertices.
            var soup = new Mesh();
            foreach (var f in m.Faces)
            {
                int a = soup.Vertices.Add((Point3d)m.Vertices[f.A]);
                soup.Vertices.Add((Point3d)m.Vertices[f.B]);
                soup.Vertices.Add((Point3d)m.Vertices[f.C]);
                soup.Faces.AddFace(a, a + 1, a + 2);
            }
            return soup;
        }

        /// <summary>
        /// Builds seg + 1 points, the last brought back to the first through s % seg, so the curve
        /// closes.
        /// </summary>
        static Curve Ring(Mesh m, int first, int seg) =>
            new PolylineCurve(Enumerable.Range(0, seg + 1).Select(s => (Point3d)m.Vertices[first + s % seg]));

        [Fact]
        public void BoundaryComponentFindsTheEndsByEveryMethodOrSaysWhyNot()
        {
            // auto picks its own method with visualisation on, and the four in methods force Met 1
            // to 4. closed uses the capped taper, which has no open ends, and bad gets an empty
            // mesh.
            var host = new GhTestHost();
            var input = Soup(Taper(false));
            var auto = host.Add<BoundaryExtractorComponent>();
            Set(auto, "M", input);
            Set(auto, "N", 3);
            Set(auto, "Vis", true);
            var methods = Enumerable.Range(1, 4).Select(k =>
            {
                var c = host.Add<BoundaryExtractorComponent>();
                Set(c, "M", input);
                Set(c, "Met", k);
                return c;
            }).ToList();
            var closed = host.Add<BoundaryExtractorComponent>();
            Set(closed, "M", Taper(true));
            Set(closed, "Met", 1);
            var bad = host.Add<BoundaryExtractorComponent>();
            Set(bad, "M", new Mesh());
            host.Solve();

            Assert.Equal(input.Faces.Count * 3, input.Vertices.Count);                  // the input stays as it was
            foreach (var c in methods.Prepend(auto))
            {
                Assert.True(Item<bool>(c, "V"), Item<string>(c, "I"));
                // The low end's circumference is about 2π·20 ≈ 125 mm and the high end's about
                // 2π·8 ≈ 50 mm, hence the 100 and 60 bounds. F holds one value per welded vertex,
                // 504.
                Assert.True(Item<Curve>(c, "CL").GetLength() > 100 && Item<Curve>(c, "CH").GetLength() < 60);
                Assert.Equal(504, Items(c, "F").Count);
            }
            Assert.StartsWith("Method: NakedEdge (Auto)", Item<string>(auto, "I"));
            Assert.Equal(3, Items(auto, "All").Count);
            Assert.Equal(new Vector3d(0, 0, 1), Item<Vector3d>(auto, "Ax"));
            Assert.Equal(504, Item<Mesh>(auto, "FM").Vertices.Count);
            var sf = Item<Mesh>(auto, "SF");
            // Vertex colours run from blue at the low end (z 0) to red at the high end (z 40).
            // Only the component with Vis set returns this mesh.
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), sf.VertexColors[sf.Vertices.ToList().FindIndex(v => v.Z == 0)].ToArgb());
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), sf.VertexColors[sf.Vertices.ToList().FindIndex(v => v.Z == 40)].ToArgb());
            Assert.Empty(Items(methods[0], "SF"));
            Assert.False(Item<bool>(closed, "V"));
            Assert.Contains("NakedEdge needs open boundary loops at both ends", Item<string>(closed, "I"));
            Assert.Contains("Invalid or null mesh.", bad.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void CurvedSliceComponentSlicesBetweenTheBoundariesOrOnTheFieldAndSaysWhatIsMissing()
        {
            var host = new GhTestHost();
            // ends works on the welded taper, and between gets a soup mesh plus the curves from
            // ends. onField gets the welded Field Mesh with its field. mismatch gets the soup with
            // the 504-value field and no curves, which raises both the warning and the error.
            var ends = host.Add<BoundaryExtractorComponent>();
            Set(ends, "M", Taper(false));
            var between = host.Add<CurvedSlicerComponent>();
            Set(between, "M", Soup(Taper(false)));
            Wire(between, "Lo", Out(ends, "CL"));
            Wire(between, "Hi", Out(ends, "CH"));
            Set(between, "H", 10.0);
            var onField = host.Add<CurvedSlicerComponent>();
            Wire(onField, "M", Out(ends, "FM"));
            Wire(onField, "F", Out(ends, "F"));
            Set(onField, "H", 10.0);
            var mismatch = host.Add<CurvedSlicerComponent>();
            Set(mismatch, "M", Soup(Taper(false)));
            Wire(mismatch, "F", Out(ends, "F"));
            host.Solve();

            // The wall runs from radius 20 at z 0 to radius 8 at z 40, √(12² + 40²) ≈ 41.8 mm. At
            // a 10 mm layer height that gives four layers, paths 0 to 3.
            Assert.Equal(4, Item<int>(between, "C"));                                   // 41.8 mm between the ends
            Assert.Contains("Mesh was unwelded (2880 → 504 verts after welding). Welded automatically so contours stay whole.",
                between.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            var top = Tree(between, "P").get_DataList(new GH_Path(3)).Select(g => ((GH_Point)g).Value).ToList();
            Assert.All(top, p => Assert.Equal(40.0, p.Z, 4));                           // the last layer is the high boundary
            Assert.Equal(top[0], top[top.Count - 1]);
            // The polyline closes on itself and its angles about Z sum to one full turn, so the
            // points go round once and in order.
            Assert.Equal(2 * Math.PI, top.Zip(top.Skip(1), (a, b) => Vector3d.VectorAngle(new Vector3d(a.X, a.Y, 0), new Vector3d(b.X, b.Y, 0))).Sum(), 6);   // once round, in order
            Assert.True(top[0].X > 7.9 && Math.Abs(top[0].Y) < 1e-6);                   // seam on the +X side
            var frame = Item<Plane>(between, "F");
            Assert.True(Vector3d.VectorAngle(frame.ZAxis, new Vector3d(-12, 0, 40)) < 0.05);  // up along the tapering wall
            Assert.Equal(4, Item<int>(onField, "C"));
            Assert.Contains("Field has 504 values but mesh has 2880 vertices — ignoring it. Feed Px-Boundary's Field Mesh (FM) into Mesh so they align.",
                mismatch.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Contains("Needs Low/High boundary curves, or a Field (+ Field Mesh) from Px-Boundary.", mismatch.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void FieldIsZeroOnTheLowEndAndOneOnTheHighOneWhereverSeedsOrASpinePutThem()
        {
            // On the open taper the field must be exactly 0 on the z 0 ring, exactly 1 on the z 40
            // ring, and strictly between elsewhere.
            var open = BoundaryExtraction.Extract(Taper(false), 4, null, Vector3d.Unset, 0.05, 0, null, null, false);
            var z = open.FieldMesh.Vertices.Select(v => v.Z).ToList();
            for (int i = 0; i < z.Count; i++)
                if (z[i] == 0) Assert.Equal(0.0, open.Field[i]);
                else if (z[i] == 40) Assert.Equal(1.0, open.Field[i]);
                else Assert.InRange(open.Field[i], 1e-3, 1 - 1e-3);

            // The capped taper has no naked edges, so its ends come from seeds or from a spine.
            // Both put the low end at the top cap centre (0, 0, 40) and the high end at the bottom
            // one, so the field runs against z.
            var horn = Taper(true);
            var seeded = BoundaryExtraction.Extract(horn, 4, null, Vector3d.Unset, 0.05, 0, new List<Point3d> { new Point3d(0, 0, 40) }, new List<Point3d> { Point3d.Origin }, false);
            var spined = BoundaryExtraction.Extract(horn, 3, new PolylineCurve(new[] { new Point3d(0, 0, 40), Point3d.Origin }), Vector3d.Unset, 0.05, 0, null, null, false);
            foreach (var r in new[] { seeded, spined })
            {
                Assert.True(r.Valid, r.Info);
                var v = r.FieldMesh.Vertices.ToList();
                Assert.Equal(0.0, r.Field[v.IndexOf(new Point3f(0, 0, 40))]);
                Assert.Equal(1.0, r.Field[v.IndexOf(new Point3f(0, 0, 0))]);
            }
        }

        [Fact]
        public void GeodesicDistanceFollowsABentTubeWhereStraightDistanceCutsAcross()
        {
            // A hairpin: down one arm, round a bend below, up the other; the two ends sit side by side at z = 40.
            var spine = Enumerable.Range(0, 20).Select(k => new Point3d(-10, 0, 40 - 2 * k))
                .Concat(Enumerable.Range(0, 17).Select(k => new Point3d(-10 * Math.Cos(Math.PI * k / 16), 0, -10 * Math.Sin(Math.PI * k / 16))))
                .Concat(Enumerable.Range(1, 20).Select(k => new Point3d(10, 0, 2 * k))).ToList();
            // The spine runs as 20 points down x -10 from z 40 to 2, then a 17-point half circle
            // of radius 10 below the origin, then 20 points up x 10 to z 40. That gives 57 rings
            // of 16 at radius 3, so the far end's ring starts at vertex 56 × 16.
            var tube = Tube(spine, k => 3, 16, false);
            double QuarterHeight(bool geodesic) => CurvedSlicer.Slice(tube, Ring(tube, 0, 16), Ring(tube, 56 * 16, 16), 1.0, geodesic, null, null, 0.0, 4.0, null)[0]
                .Paths.SelectMany(p => p.Points).Average(p => p.Position.Z);

            Assert.InRange(QuarterHeight(false), 30, 37);                                  // straight across the gap: near the tip
            // Along the spine the tube measures 40 + 10π + 40 ≈ 111 mm. A quarter of that is ≈ 28
            // mm, which on the first arm sits at z ≈ 12.
            Assert.InRange(QuarterHeight(true), 9, 17);                                    // a quarter of the way along (28 mm)
        }
    }
}
