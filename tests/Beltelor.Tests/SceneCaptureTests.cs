/*
 * Checks the scene-capture pipeline from component to files and back again. The first test has
 * CaptureSceneComponent write a package from frames, meshes, a tool wired from
 * CreateToolComponent, a URDF with a mesh, upstream provenance and report texts. It then loads the
 * package with ScenePackageReader, checks the exact file list, the frame count and the provenance
 * chain, and confirms that a second run leaves every file byte-identical. It also round-trips
 * awkward JSON and requires JsonNode.Parse to reject malformed text. The other tests cover
 * component input errors, and validation after files of a ScenePackageWriter package are altered,
 * deleted or truncated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beltelor.Core.SceneCapture;
using Beltelor.Grasshopper.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Xunit;
using static Beltelor.Tests.GhTestHost;

namespace Beltelor.Tests
{
    public class SceneCaptureTests
    {
        /// <summary>A one-link URDF beside an STL mesh it references by a relative path.</summary>
        internal static string WriteUrdfWithMesh(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "meshes"));
            using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "meshes", "base.stl"))))
            {
                // Binary STL layout: an 80-byte header and a triangle count of 1, then for each
                // triangle a normal and three vertices as floats, and a 2-byte attribute count.
                w.Write(new byte[80]); w.Write(1u);
                // The normal is (0, 0, 1), followed by the vertices (0, 0, 0), (0.1, 0, 0) and (0,
                // 0.1, 0).
                foreach (var f in new float[] { 0, 0, 1, 0, 0, 0, 0.1f, 0, 0, 0, 0.1f, 0 }) w.Write(f);
                w.Write((ushort)0);
            }
            string urdf = Path.Combine(dir, "arm.urdf");
            // The revolute joint j1 joins base to tool0, sits 0.1 above base along Z and has
            // limits of −1 to 1. The mesh filename is relative to the URDF file.
            File.WriteAllText(urdf, "<robot name='arm'><link name='base'><visual><geometry><mesh filename='meshes/base.stl'/></geometry></visual></link>"
                + "<link name='tool0'/><joint name='j1' type='revolute'><parent link='base'/><child link='tool0'/><origin xyz='0 0 0.1'/><axis xyz='0 0 1'/><limit lower='-1' upper='1'/></joint></robot>");
            return urdf;
        }

        [Fact]
        public void CaptureSceneWritesAPackageThatReadsBackAndPasses()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-scene-" + Guid.NewGuid().ToString("N"));
            var host = new GhTestHost();
            var tcp = host.Add<CreateToolComponent>();
            // The TCP sits 80 along flange Z, which matches the top of the tool box.
            Set(tcp, "tcpOffset", new Plane(new Point3d(0, 0, 80), Vector3d.ZAxis));
            Set(tcp, "mesh", Box(-10, -10, 0, 10, 10, 80));
            var cap = host.Add<CaptureSceneComponent>();
            var frames = new DataTree<Plane>();
            // Three frames in two branches, so the package must keep both paths.
            frames.AddRange(new[] { new Plane(new Point3d(100, 0, 20), Vector3d.ZAxis), new Plane(new Point3d(110, 0, 20), Vector3d.YAxis, -Vector3d.XAxis) }, new GH_Path(0));
            frames.Add(new Plane(new Point3d(120, 5, 25), Vector3d.ZAxis), new GH_Path(1));
            Set(cap, "frames", frames);
            Set(cap, "workpiece", Box(80, -20, 0, 140, 20, 20));
            Set(cap, "obstacles", Box(200, 0, 0, 220, 20, 100), Box(-50, -200, 0, 50, -180, 30));
            // The tool arrives by wire from CreateTool instead of through a tcpPlane input.
            Wire(cap, "tool", Out(tcp, "tcp"));
            Set(cap, "urdfFile", WriteUrdfWithMesh(Path.Combine(dir, "src")));
            // This upstream provenance record is kept, and the capture's own record is appended
            // after it.
            Set(cap, "provenanceJson", "{\"producer\": \"Px-Slice\", \"schema\": \"beltelor.slice.v1\", \"layer\": 0.4}");
            Set(cap, "reportTexts", "0 collisions", "3/3 reached");
            // Names pair with texts by index: "collision" gains .txt, while "ik.txt" keeps its
            // name.
            Set(cap, "reportNames", "collision", "ik.txt");
            Set(cap, "outputFolder", dir);
            Set(cap, "sceneName", "cell");
            Set(cap, "notes", "two obstacles");
            Set(cap, "write", true);
            host.Solve();

            string package = Item<string>(cap, "packageDir");
            Assert.Contains("Scene package validation: PASS (0 error(s), 0 warning(s))", Item<string>(cap, "report"));
            var pkg = ScenePackageReader.Load(package);
            // The file set is compared exactly, as forward-slash paths relative to the package, in
            // ordinal order. Files under robot/assets/ are left out of the comparison.
            Assert.Equal(new[] { "assets.json", "expected.json", "frames.json", "geometry/obstacle_0.stl", "geometry/obstacle_1.stl",
                                 "geometry/workpiece.stl", "provenance.json", "reports/collision.txt", "reports/ik.txt", "robot/arm.urdf",
                                 "scene.json", "tool/tool.json", "tool/tool.stl" },
                Directory.GetFiles(package, "*", SearchOption.AllDirectories).Select(f => f.Substring(package.Length + 1).Replace('\\', '/'))
                    .Where(f => !f.StartsWith("robot/assets/")).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal(3, pkg.Frames.FrameCount);
            Assert.Equal(new[] { "Px-Slice", "Px-CaptureScene" }, pkg.Provenance.Records.Select(r => r.Producer));

            // Takes a snapshot of every file's bytes before a second run with write still true.
            var before = Directory.GetFiles(package, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllBytes).ToList();
            // Expiring without recomputing lets the next Solve run the component again.
            cap.ExpireSolution(false);
            host.Solve();
            Assert.Contains("Preserved existing expected.json", Item<string>(cap, "report"));
            // The rerun keeps expected.json and writes nothing different.
            Assert.Equal(before, Directory.GetFiles(package, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllBytes).ToList());

            // Escapes and a number net48's "R" prints without round-tripping read back as written; the reader is strict.
            var json = new JsonObject();
            // A quote, a backslash, a tab, a control character, a non-ASCII letter and a
            // surrogate-pair emoji, each needing escaping or careful encoding.
            json.Add("s", new JsonString("quote\" back\\ tab\t ctrl\u0001 é 😀"));
            json.Add("n", new JsonNumber(0.84551240822557006));
            var back = (JsonObject)JsonNode.Parse(json.ToJsonText());
            Assert.Equal((json.GetString("s"), 0.84551240822557006), (back.GetString("s"), ((JsonNumber)back.Get("n")).Value));
            // A trailing comma, text after the value, a duplicate key, an unterminated string, a
            // leading zero and single quotes must each throw.
            foreach (var bad in new[] { "{\"a\":1,}", "[1] x", "{\"a\":1,\"a\":2}", "\"open", "01", "{'a':1}" })
                Assert.Throws<FormatException>(() => JsonNode.Parse(bad));
        }

        [Fact]
        public void CaptureSceneRefusesAnInvalidFrameAMissingUrdfOrNoFolder()
        {
            var host = new GhTestHost();
            // Builds a component with one frame, a small workpiece and a tcpPlane, varying only
            // the frame, the URDF path and the output folder.
            CaptureSceneComponent Capture(Plane frame, string urdf, string folder)
            {
                var cap = host.Add<CaptureSceneComponent>();
                Set(cap, "frames", frame);
                Set(cap, "workpiece", Box(0, 0, 0, 10, 10, 10));
                Set(cap, "tcpPlane", new Plane(new Point3d(0, 0, 50), Vector3d.ZAxis));
                Set(cap, "urdfFile", urdf);
                Set(cap, "outputFolder", folder);
                Set(cap, "sceneName", "s");
                Set(cap, "write", true);
                return cap;
            }
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-scene-" + Guid.NewGuid().ToString("N"));
            string urdf = WriteUrdfWithMesh(dir);
            // Zero axes make the frame invalid.
            var badFrame = Capture(new Plane(Point3d.Origin, Vector3d.Zero, Vector3d.Zero), urdf, dir);
            var noUrdf = Capture(Plane.WorldXY, Path.Combine(dir, "missing.urdf"), dir);
            var noFolder = Capture(Plane.WorldXY, urdf, "");
            host.Solve();

            Assert.Contains("is not a valid plane", badFrame.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("URDF file was not found.", noUrdf.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            Assert.Equal("outputFolder is required.", noFolder.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single());
            // All three components also start their report with CAPTURE FAILED.
            Assert.All(new[] { badFrame, noUrdf, noFolder }, c => Assert.StartsWith("CAPTURE FAILED", Item<string>(c, "report")));
        }

        [Fact]
        public void TamperedOrMissingPackageFilesFailValidation()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-scene-" + Guid.NewGuid().ToString("N"));
            // The writer is called directly, without a component or host.
            var result = ScenePackageWriter.Export(new SceneExportInput
            {
                SceneName = "cell",
                OutputFolder = dir,
                UrdfPath = WriteUrdfWithMesh(Path.Combine(dir, "src")),
                WorkpieceMesh = Box(0, 0, 0, 40, 30, 10),
                ObstacleMeshes = new List<Mesh> { Box(100, 0, 0, 120, 20, 50) },
                Tool = new ToolExportInput { TcpInFlange = new Plane(new Point3d(0, 0, 80), Vector3d.ZAxis) },
                Branches = new List<FrameBranchInput> { new FrameBranchInput { Path = new[] { 0 }, Planes = { Plane.WorldXY } } },
            });
            // The untouched package passes, so the failures below come from the changes made to
            // it.
            Assert.True(ScenePackageValidator.Validate(ScenePackageReader.Load(result.SceneFolder)).Passed);

            // One byte of an indexed asset changed.
            string stl = Path.Combine(result.SceneFolder, "geometry", "obstacle_0.stl");
            byte[] bytes = File.ReadAllBytes(stl);
            // Flipping one bit of byte 100 changes the file's content but not its size, and the
            // validator reports this as a hash mismatch.
            bytes[100] ^= 0x01;
            File.WriteAllBytes(stl, bytes);
            var report = ScenePackageValidator.Validate(ScenePackageReader.Load(result.SceneFolder));
            Assert.False(report.Passed);
            Assert.True(report.HasError(ScenePackageValidator.CodeHashMismatch));

            // A missing document and a malformed one are load issues, not exceptions.
            File.Delete(Path.Combine(result.SceneFolder, "frames.json"));
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(Path.Combine(result.SceneFolder, "expected.json"), "{\"schema\": ");
            var pkg = ScenePackageReader.Load(result.SceneFolder);
            // Both documents come back null, each with a load issue that starts with its file
            // name.
            Assert.Null(pkg.Frames);
            Assert.Null(pkg.Expected);
            Assert.Contains(pkg.LoadIssues, i => i.StartsWith("frames.json"));
            Assert.Contains(pkg.LoadIssues, i => i.StartsWith("expected.json"));
            // The load issues appear in validation as a CodeLoad error.
            Assert.True(ScenePackageValidator.Validate(pkg).HasError(ScenePackageValidator.CodeLoad));
        }
    }
}
