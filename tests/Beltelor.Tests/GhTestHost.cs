using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Beltelor.Tests
{
    /// <summary>
    /// Places, wires and solves components in a Grasshopper document the way examples/GhHost does:
    /// GH_Document.AddObject, an input's persistent data or AddSource, NewSolution, the output's VolatileData.
    /// </summary>
    internal sealed class GhTestHost
    {
        public GH_Document Document { get; } = new GH_Document();

        public T Add<T>() where T : IGH_DocumentObject, new()
        {
            var obj = new T();
            Document.AddObject(obj, false);
            return obj;
        }

        public void Solve() => Document.NewSolution(true);

        public static IGH_Param In(IGH_Component c, string name) => c.Params.Input.Single(p => p.Name == name || p.NickName == name);
        public static IGH_Param Out(IGH_Component c, string name) => c.Params.Output.Single(p => p.Name == name || p.NickName == name);

        /// <summary>Persistent data on an input: plain values or goo, or one tree (DataTree / GH_Structure).</summary>
        public static void Set(IGH_Component c, string input, params object[] values) => In(c, input).SetPersistentData(values);

        public static void Wire(IGH_Component to, string input, IGH_Param source) => In(to, input).AddSource(source);

        public static GH_Structure<IGH_Goo> Tree(IGH_Component c, string output) => Out(c, output).VolatileData;
        public static List<IGH_Goo> Items(IGH_Component c, string output) => Tree(c, output).AllData(false).ToList();

        public static T Item<T>(IGH_Component c, string output, int index = 0)
        {
            Items(c, output)[index].CastTo(out T value);
            return value;
        }

        /// <summary>Presses the button under the component, as a click on the canvas does.</summary>
        public static void Click(IGH_DocumentObject obj)
        {
            var attributes = obj.Attributes;
            attributes.PerformLayout();
            var at = new PointF(attributes.Bounds.X + attributes.Bounds.Width / 2, attributes.Bounds.Bottom - 11);
            var canvas = new GH_Canvas();
            var left = System.Windows.Forms.MouseButtons.Left;
            attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(left, at));
            attributes.RespondToMouseUp(canvas, new GH_CanvasMouseEvent(left, at));
        }

        /// <summary>A closed, outward-facing triangle mesh of the box between two corners.</summary>
        public static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var m = new Mesh();
            for (int i = 0; i < 8; i++) m.Vertices.Add((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            foreach (var q in quads) { m.Faces.AddFace(q[0], q[1], q[2]); m.Faces.AddFace(q[0], q[2], q[3]); }
            return m;
        }
    }
}
