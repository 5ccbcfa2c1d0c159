/*
 * Drives the plugin's Grasshopper components end to end. Each test builds its own GhTestHost, adds
 * components, feeds inputs with Set or wires a slider, calls Solve, and then reads outputs, the
 * component Message and runtime warnings or errors. The first test loads the plugin assembly by
 * reflection, creates every exported document object and checks the assembly info, unique
 * component GUIDs and the expected nicknames. Near compares geometry within 1e-9 because rotations
 * and frame changes leave floating-point residue, and P builds branch paths for the data-tree
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Components;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Compares by distance rather than by exact equality, and the message prints both values
        /// so a failure shows how far apart they are.
        /// </summary>
        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-9, $"{expected} != {actual}");
        static void Near(Vector3d expected, Vector3d actual) => Assert.True((expected - actual).Length < 1e-9, $"{expected} != {actual}");

        /// <summary>
        /// P(0, 2) gives the path {0;2}, which is the form the tree tests assert as strings.
        /// </summary>
        static GH_Path P(params int[] i) => new GH_Path(i);

        [Fact]
        public void PluginIsFoundByReflectionAsGrasshopperLoadsIt()
        {
            // Loads the file that holds ListItemComponent, so its types are listed from the
            // assembly on disk, as a loader scanning plugin files would see them.
            var plugin = Assembly.LoadFrom(typeof(ListItemComponent).Assembly.Location);
            // Single() fails the test when the assembly exports no GH_AssemblyInfo subclass or
            // more than one.
            var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetExportedTypes().Single(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
            Assert.Equal("Beltelor", info.Name);
            // Each non-abstract exported document object is created through its parameterless
            // constructor, and a type without one makes CreateInstance throw and fails the test.
            var objects = plugin.GetExportedTypes().Where(t => !t.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(t))
                .Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)).ToList();
            // The distinct count matches the total only when no two objects share a ComponentGuid.
            Assert.Equal(objects.Count, objects.Select(o => o.ComponentGuid).Distinct().Count());
            var nicks = objects.Select(o => o.NickName).ToList();
            // Each listed nickname must be present, and other objects may exist alongside them.
            foreach (var job in new[] { "Px-GetCPlane", "Px-SetCPlane", "Px-RotPlane", "Px-MovPlane", "Px-Item", "Px-Range", "Px-TrItem",
                                        "Px-TrRange", "Px-ListToPose", "Px-Reset", "Px-TCP", "Px-JSON", "Px-ProcFrames" })
                Assert.Contains(job, nicks);
        }

        [Fact]
        public void SetCPlaneThenGetCPlaneReturnsTheNewPlane()
        {
            // A headless document is made the active one before any component is added, so the
            // construction-plane components have a document to act on without a viewport window.
            RhinoDoc.ActiveDoc = RhinoDoc.CreateHeadless(null);
            var host = new GhTestHost();
            var set = host.Add<SetCPlaneComponent>();
            // An X axis along world Y and a Y axis along −X turn the plane 90° about Z. Its normal
            // stays world Z, so the origin and X axis pin the plane down.
            var target = new Plane(new Point3d(10, 20, 30), Vector3d.YAxis, -Vector3d.XAxis);
            Set(set, "plane", target);
            Set(set, "set", true);
            var get = host.Add<GetCPlaneComponent>();
            // A headless document has no viewport called Side, which triggers the fallback warning
            // asserted below.
            Set(get, "viewName", "Side");
            host.Solve();

            var plane = Item<Plane>(get, "plane");
            Near(target.Origin, plane.Origin);
            Near(target.XAxis, plane.XAxis);
            Assert.Contains("Viewport 'Side' not found. Using active viewport instead.", get.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void RotatePlaneTurnsAboutItsOwnAxesInTurn()
        {
            var host = new GhTestHost();
            var rot = host.Add<RotatePlaneComponent>();
            Set(rot, "plane", new Point3d(1, 2, 3));     // a point arrives as a world-XY plane
            Set(rot, "angleX", 90.0);
            // The angle arrives as text, and the component must read "90" as a number.
            Set(rot, "angleZ", "90");
            host.Solve();

            var p = Item<Plane>(rot, "tcpPlane");
            Near(new Point3d(1, 2, 3), p.Origin);
            Near(Vector3d.ZAxis, p.XAxis);                // roll about X, then yaw about the rolled Z (= -Y)
            // The second turn is about the plane's own Z, so Z keeps its rolled value −Y, while X
            // turned 90° about −Y lands on +Z.
            Near(-Vector3d.YAxis, p.ZAxis);
        }

        [Fact]
        public void TranslatePlaneMovesAlongLocalWorldOrCustomAxes()
        {
            var host = new GhTestHost();
            var basePlane = new Plane(new Point3d(1, 2, 3), Vector3d.YAxis, -Vector3d.XAxis);
            // Builds four components with modes 0, 1, 2 and 2. Only the third gets a refPlane
            // below, which leaves the fourth to test the case with no reference plane.
            var modes = new[] { 0, 1, 2, 2 }.Select(m =>
            {
                var mv = host.Add<TranslatePlaneComponent>();
                Set(mv, "plane", basePlane);
                Set(mv, "distX", 5.0);
                Set(mv, "mode", m);
                return mv;
            }).ToList();
            // The reference plane's X axis is world Z, so distX 5 becomes (0, 0, 5) and the origin
            // (1, 2, 3) moves to (1, 2, 8).
            Set(modes[2], "refPlane", new Plane(Point3d.Origin, Vector3d.ZAxis, Vector3d.YAxis));
            host.Solve();

            // Local mode moves along the base plane's X axis, which is world Y, so 5 units give
            // (0, 5, 0). World mode gives (5, 0, 0).
            Near(new Vector3d(0, 5, 0), Item<Vector3d>(modes[0], "translation"));
            Near(new Vector3d(5, 0, 0), Item<Vector3d>(modes[1], "translation"));
            Near(new Vector3d(0, 0, 5), Item<Vector3d>(modes[2], "translation"));
            Near(new Point3d(1, 2, 8), Item<Plane>(modes[2], "plane").Origin);
            Near(new Vector3d(0, 5, 0), Item<Vector3d>(modes[3], "translation"));   // no refPlane: local, with a warning
            Assert.Single(modes[3].RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ListItemClampsTheIndexAndFitsTheSlider()
        {
            var host = new GhTestHost();
            var item = host.Add<ListItemComponent>();
            // Four items of different types, so the valid indices run from 0 to 3.
            Set(item, "List", 1, "two", new Point3d(1, 2, 3), 4.5);
            var slider = host.Add<GH_NumberSlider>();
            // A slider value of 7 lies past the last index and must be clamped.
            slider.Slider.Value = 7;
            Wire(item, "Index", slider);
            host.Solve();

            // Index 7 clamps to 3, which is the last item, 4.5. The message shows the index used
            // over the count.
            Assert.Equal(4.5, Item<double>(item, "Item"));
            Assert.Equal(4, Item<int>(item, "Count"));
            Assert.Equal("3 / 4", item.Message);
            // The component rewrites the wired slider itself, lowering its maximum to the last
            // index and pulling its value down to match.
            Assert.Equal(3m, slider.Slider.Maximum);
            Assert.Equal(3m, slider.Slider.Value);
        }

        [Fact]
        public void ListRangeTakesAToBWithMinusOneAsTheLast()
        {
            var host = new GhTestHost();
            var range = host.Add<ListRangeComponent>();
            Set(range, "List", 10, 11, 12, 13, 14);
            // End is left unset, and its default of −1 means the last item, so the range is 2..4.
            Set(range, "Start", 2);
            host.Solve();

            // Items 2 through 4, inclusive, of [10..14] are 12, 13 and 14.
            Assert.Equal(new[] { 12, 13, 14 }, Items(range, "Sub-List").Select(g => ((GH_Integer)g).Value));
            var domain = Item<Interval>(range, "Domain");
            Assert.Equal((2.0, 4.0), (domain.T0, domain.T1));
            // Count reports the whole input list, 5, not the 3 items of the sub-list.
            Assert.Equal(5, Item<int>(range, "Count"));
        }

        [Fact]
        public void TreeBranchItemPicksTheBranchAtTheIndexInPathOrder()
        {
            var host = new GhTestHost();
            var tr = host.Add<TreeBranchItemComponent>();
            var tree = new DataTree<object>();
            // Branches are added in the order {0}, {1}, {0;2}.
            tree.AddRange(new object[] { 1, 2 }, P(0));
            tree.Add(3, P(1));
            tree.AddRange(new object[] { 4, 5, 6 }, P(0, 2));
            Set(tr, "Tree", tree);
            // Sorted by path, the branches run {0}, {0;2}, {1}, so index 1 picks {0;2}. Insertion
            // order would have picked {1}.
            Set(tr, "Index", 1);
            host.Solve();

            Assert.Equal("{0;2}", Item<string>(tr, "Path"));
            Assert.Equal(new[] { 4, 5, 6 }, Items(tr, "Branch").Select(g => ((GH_Integer)g).Value));
            Assert.Equal(3, Item<int>(tr, "Count"));
        }

        [Fact]
        public void TreeBranchRangeKeepsPathsEvenOfEmptyBranches()
        {
            var host = new GhTestHost();
            var tr = host.Add<TreeBranchRangeComponent>();
            var tree = new DataTree<object>();
            tree.AddRange(new object[] { 1, 2 }, P(0));
            // EnsurePath creates {1} with no items, so the tree has four branches, one of them
            // empty.
            tree.EnsurePath(P(1));
            tree.Add(3, P(2));
            tree.Add(9, P(3));
            Set(tr, "Tree", tree);
            Set(tr, "Start", 1);
            Set(tr, "End", 2);
            host.Solve();

            var sub = Tree(tr, "Sub-Tree");
            // Branches 1 to 2 are taken inclusively, and the empty {1} keeps its path instead of
            // being dropped.
            Assert.Equal(new[] { "{1}", "{2}" }, sub.Paths.Select(p => p.ToString()));
            Assert.Empty(sub.get_DataList(P(1)));
            // The message shows the chosen range over the input's branch count of four.
            Assert.Equal("[1..2] / 4", tr.Message);
        }

        [Fact]
        public void ListToPoseJoinsTrimmedAnglesAndDropsBlanks()
        {
            var host = new GhTestHost();
            var pose = host.Add<ListToPoseComponent>();
            Set(pose, "numbers", "0", " -45 ", ", ", null, "90,", "", "12.5");
            host.Solve();

            // Each entry is trimmed of spaces and trailing commas: " -45 " gives -45 and "90,"
            // gives 90. The entries ", ", null and "" end up blank and are dropped before the rest
            // are joined with commas.
            Assert.Equal("0,-45,90,12.5", Item<string>(pose, "pose"));
        }

        [Fact]
        public void ResetToggleReadsBackFalse()
        {
            var reset = new ResetToggleComponent { Value = true };
            var chunk = new GH_Chunk("Object");
            reset.Write(chunk);
            var reopened = new ResetToggleComponent { Value = true };
            // The chunk was written while Value was true, and the reopened component also starts
            // as true, so the false read back comes from Read itself and not from a default.
            reopened.Read(chunk);

            Assert.False(reopened.Value);
        }

        /// <summary>
        /// Builds a triangle in the XZ plane with a base 10 wide at height z0, centred on x, and an
        /// apex at z1. Its bounding-box Z range shows whether the mesh was moved.
        /// </summary>
        static Mesh Triangle(double x, double z0, double z1)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(x - 5, 0, z0);
            mesh.Vertices.Add(x + 5, 0, z0);
            mesh.Vertices.Add(x, 0, z1);
            mesh.Faces.AddFace(0, 1, 2);
            return mesh;
        }

        [Fact]
        public void TcpSetupTakesAnOffsetOrAWorldTipAtTheFlange()
        {
            var host = new GhTestHost();
            // Without flangeRef, the offset plane is taken as already in flange coordinates and
            // the mesh stays where it is, so its top remains at 62.
            var local = host.Add<CreateToolComponent>();
            Set(local, "name", "Nozzle");
            Set(local, "tcpOffset", new Plane(new Point3d(0, 0, 60), Vector3d.XAxis, Vector3d.YAxis));
            Set(local, "mesh", Triangle(0, 0, 62));
            var world = host.Add<CreateToolComponent>();
            var flange = new Plane(new Point3d(100, 0, 100), Vector3d.XAxis, -Vector3d.YAxis);   // flange Z points down
            // The tip at (100, 0, 40) lies 60 below a flange whose Z points down, so in flange
            // coordinates it is (0, 0, 60), with its Z along flange Z.
            Set(world, "tcpOffset", new Plane(new Point3d(100, 0, 40), Vector3d.XAxis, -Vector3d.YAxis));
            Set(world, "flangeRef", flange);
            // The mesh spans z 40 to 100 in world coordinates. Measured along the downward flange
            // Z from z 100, that becomes 60 to 0.
            Set(world, "mesh", Triangle(100, 40, 100));
            // A component with no inputs has a zero offset, which must raise the warning checked
            // at the end.
            var bare = host.Add<CreateToolComponent>();
            host.Solve();

            var tool = Item<ToolData>(local, "tcp");
            Assert.Equal("Nozzle", tool.Name);
            Near(new Point3d(0, 0, 60), tool.TCPInFlange.Origin);
            Assert.Equal(62, tool.VisualMesh.GetBoundingBox(true).Max.Z, 9);

            var placed = Item<ToolData>(world, "tcp");
            Near(new Point3d(0, 0, 60), placed.TCPInFlange.Origin);
            Near(Vector3d.ZAxis, placed.TCPInFlange.ZAxis);
            var box = placed.VisualMesh.GetBoundingBox(true);                              // moved into the flange frame
            Assert.Equal((0.0, 60.0), (Math.Round(box.Min.Z, 9), Math.Round(box.Max.Z, 9)));
            Assert.Empty(world.RuntimeMessages(GH_RuntimeMessageLevel.Warning));

            Assert.Contains(bare.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("TCP offset ≈ 0"));
        }

        [Fact]
        public void JsonToolpathReadsRowsConvertsUnitsAndRefusesObjects()
        {
            // A fresh folder for each run keeps the test independent of files left by earlier
            // runs.
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The file opens with a line comment and ends its array with a trailing comma, so the
            // reader must accept both.
            File.WriteAllText(Path.Combine(dir, "pts.json"), "// mm\n[[0, 0, 0], [100, 0, 0], [100, 200, 50],]");
            // The top level is an object rather than an array of rows, which the component rejects
            // with an error.
            File.WriteAllText(Path.Combine(dir, "export.json"), "{\"frames\": []}");
            var host = new GhTestHost();
            // Relative file paths resolve against the folder of this document path, so "pts.json"
            // finds the file written above.
            host.Document.FilePath = Path.Combine(dir, "def.gh");
            var json = host.Add<JsonToolpathComponent>();
            Set(json, "File Path", "pts.json");
            Set(json, "From Unit", "mm");
            Set(json, "To Unit", "m");
            Set(json, "Scale Around Center", false);
            var obj = host.Add<JsonToolpathComponent>();
            Set(obj, "File Path", Path.Combine(dir, "export.json"));
            host.Solve();

            Assert.Equal(3, Item<int>(json, "Count"));
            // Row 2 is (100, 200, 50) mm. Converted to metres and scaled about the origin, it
            // becomes (0.1, 0.2, 0.05).
            Near(new Point3d(0.1, 0.2, 0.05), Item<Point3d>(json, "Points", 2));
            var rows = Tree(json, "Rows");
            Assert.Equal(3, rows.PathCount);
            // Rows keep the numbers as written in the file, one branch per row, without the unit
            // conversion.
            Assert.Equal(new[] { 100.0, 200.0, 50.0 }, rows.get_DataList(P(2)).Select(g => ((GH_Number)g).Value));
            Assert.StartsWith("This file holds a JSON object", obj.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());

            host.Document.FilePath = null;                                                      // unsaved: a relative path cannot resolve
            host.Solve();
            Assert.Contains("has not been saved yet", json.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
        }

        [Fact]
        public void ProcessFramesOrientsEachModeAndKeepsTheTree()
        {
            var host = new GhTestHost();
            var points = new DataTree<Point3d>();
            points.AddRange(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) }, P(0));
            points.Add(new Point3d(0, 10, 5), P(1));
            var vectors = new DataTree<Vector3d>();
            vectors.AddRange(new[] { Vector3d.ZAxis, Vector3d.XAxis }, P(0));
            vectors.Add(Vector3d.ZAxis, P(1));
            // Four components, one for each mode from 0 to 3, share the same two-branch point
            // tree.
            var frames = Enumerable.Range(0, 4).Select(mode =>
            {
                var pf = host.Add<ProcessFramesComponent>();
                Set(pf, "points", points);
                Set(pf, "mode", mode);
                // Mode 1 takes upVectors, mode 2 takes normals and mode 3 takes customVectors.
                // Mode 0 needs no vectors, so slot 0 is blank and never used.
                if (mode > 0) Set(pf, new[] { "", "upVectors", "normals", "customVectors" }[mode], vectors);
                return pf;
            }).ToList();
            host.Solve();

            // The output keeps the input paths {0} and {1}.
            Assert.Equal(new[] { "{0}", "{1}" }, Tree(frames[0], "frames").Paths.Select(p => p.ToString()));
            Assert.All(Items(frames[0], "frames"), g => Near(Vector3d.ZAxis, ((GH_Plane)g).Value.ZAxis));   // planar: approach straight down
            // Index 1 is the second point, (10, 0, 0), and its vector is world X.
            Near(Vector3d.XAxis, Item<Plane>(frames[1], "frames", 1).ZAxis);                                 // non-planar: Z = up-vector
            Near(Vector3d.XAxis, Item<Plane>(frames[2], "frames", 1).ZAxis);                                 // surface: Z = normal
            Near(-Vector3d.XAxis, Item<Plane>(frames[3], "frames", 1).ZAxis);                                // custom: Z = -approach
            // The origin stays at the input point, and only the orientation depends on the mode.
            Near(new Point3d(10, 0, 0), Item<Plane>(frames[3], "frames", 1).Origin);
        }

        [Fact]
        public void ProcessFramesRefusesAMissingStreamABadModeOrAMismatchedTree()
        {
            var host = new GhTestHost();
            var noUp = host.Add<ProcessFramesComponent>();
            // Mode 1 without upVectors must fail.
            Set(noUp, "points", new Point3d(0, 0, 0));
            Set(noUp, "mode", 1);
            var badMode = host.Add<ProcessFramesComponent>();
            Set(badMode, "points", new Point3d(0, 0, 0));
            // Modes run from 0 to 3, so 7 is rejected.
            Set(badMode, "mode", 7);
            var mismatch = host.Add<ProcessFramesComponent>();
            var points = new DataTree<Point3d>();
            points.Add(Point3d.Origin, P(0));
            points.Add(new Point3d(1, 0, 0), P(1));
            Set(mismatch, "points", points);
            Set(mismatch, "mode", 2);
            // The points carry branches {0} and {1} but only one normal is given, so the error
            // names the unmatched branch {1}.
            Set(mismatch, "normals", Vector3d.ZAxis);
            host.Solve();

            Assert.Contains("upVectors", noUp.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("mode 7 is not a valid mode (0–3).", badMode.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Contains("has no branch {1}", mismatch.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            // None of the three failing components outputs any frames.
            Assert.All(new[] { noUp, badMode, mismatch }, c => Assert.Empty(Items(c, "frames")));
        }
    }
}
