using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beltelor.Core.SceneCapture;
using Rhino.Geometry;
using Xunit;

namespace Beltelor.Tests
{
    public class SceneCaptureTests
    {
        internal static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var m = new Mesh();
            for (int i = 0; i < 8; i++) m.Vertices.Add((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var q in quads) { m.Faces.AddFace(q[0], q[1], q[2]); m.Faces.AddFace(q[0], q[2], q[3]); }
            return m;
        }

        /// <summary>A one-link URDF beside an STL mesh it references by a relative path.</summary>
        internal static string WriteUrdfWithMesh(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "meshes"));
            using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "meshes", "base.stl"))))
            {
                w.Write(new byte[80]); w.Write(1u);
                foreach (var f in new float[] { 0, 0, 1, 0, 0, 0, 0.1f, 0, 0, 0, 0.1f, 0 }) w.Write(f);
                w.Write((ushort)0);
            }
            string urdf = Path.Combine(dir, "arm.urdf");
            File.WriteAllText(urdf, "<robot name='arm'><link name='base'><visual><geometry><mesh filename='meshes/base.stl'/></geometry></visual></link>"
                + "<link name='tool0'/><joint name='j1' type='revolute'><parent link='base'/><child link='tool0'/><origin xyz='0 0 0.1'/><axis xyz='0 0 1'/><limit lower='-1' upper='1'/></joint></robot>");
            return urdf;
        }

        [Fact]
        public void JsonTreeWritesTheSameBytesAfterParsing()
        {
            var o = new JsonObject();
            o.Add("z", new JsonString("quote\" back\\ tab\t nl\n ctrl\u0001 é € 😀"));
            var nums = new JsonArray();
            // 0.84551240822557006 is a value net48's "R" prints without round-tripping.
            foreach (var d in new[] { 0.1, 1.0 / 3, -0.0, 1e-5, 2.5e20, 5e-324, double.MaxValue, 0.84551240822557006 }) nums.Add(new JsonNumber(d));
            nums.Add(new JsonNumber(12345678901L));
            o.Add("a", nums);
            o.Add("m", null);
            var inner = new JsonArray();
            inner.Add(new JsonObject());
            inner.Add(new JsonBool(false));
            o.Add("nested", inner);

            string text = o.ToJsonText();
            var back = (JsonObject)JsonNode.Parse(text);
            Assert.Equal(text, back.ToJsonText());
            Assert.True(text.IndexOf("\"z\"") < text.IndexOf("\"a\"") && text.IndexOf("\"a\"") < text.IndexOf("\"m\""));
            Assert.Equal(o.GetString("z"), back.GetString("z"));
            Assert.Equal(nums.Items.Select(n => ((JsonNumber)n).Value), ((JsonArray)back.Get("a")).Items.Select(n => ((JsonNumber)n).Value));
            Assert.IsType<JsonNull>(back.Get("m"));

            foreach (var bad in new[] { "{\"a\":1,}", "[1] x", "{\"a\":1,\"a\":2}", "\"open", "01", "{'a':1}" })
                Assert.Throws<FormatException>(() => JsonNode.Parse(bad));
        }

        [Fact]
        public void TamperedOrMissingPackageFilesFailValidation()
        {
            string dir = Path.Combine(Path.GetTempPath(), "beltelor-scene-" + Guid.NewGuid().ToString("N"));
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
            Assert.True(ScenePackageValidator.Validate(ScenePackageReader.Load(result.SceneFolder)).Passed);

            // One byte of an indexed asset changed.
            string stl = Path.Combine(result.SceneFolder, "geometry", "obstacle_0.stl");
            byte[] bytes = File.ReadAllBytes(stl);
            bytes[100] ^= 0x01;
            File.WriteAllBytes(stl, bytes);
            var report = ScenePackageValidator.Validate(ScenePackageReader.Load(result.SceneFolder));
            Assert.False(report.Passed);
            Assert.True(report.HasError(ScenePackageValidator.CodeHashMismatch));

            // A missing document and a malformed one are load issues, not exceptions.
            File.Delete(Path.Combine(result.SceneFolder, "frames.json"));
            File.WriteAllText(Path.Combine(result.SceneFolder, "expected.json"), "{\"schema\": ");
            var pkg = ScenePackageReader.Load(result.SceneFolder);
            Assert.Null(pkg.Frames);
            Assert.Null(pkg.Expected);
            Assert.Contains(pkg.LoadIssues, i => i.StartsWith("frames.json"));
            Assert.Contains(pkg.LoadIssues, i => i.StartsWith("expected.json"));
            Assert.True(ScenePackageValidator.Validate(pkg).HasError(ScenePackageValidator.CodeLoad));
        }
    }
}
