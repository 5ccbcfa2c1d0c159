// Stand-in for RhinoCommon's Rhino.Display: conduits, a display pipeline that records what it is asked
// to draw (one text line per call, for a host to print), materials, views and viewports.
using System.Drawing;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle
    {
        RoundActivePoint,
        RoundSimple,
    }

    public partial class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }

        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }

    /// <summary>Records every draw call as a text line in <see cref="Calls"/>; nothing is rendered.</summary>
    public partial class DisplayPipeline
    {
        public List<string> Calls { get; } = new List<string>();

        /// <summary>Returns the recorded calls and clears them.</summary>
        public string[] TakeCalls()
        {
            lock (Calls)
            {
                var calls = Calls.ToArray();
                Calls.Clear();
                return calls;
            }
        }

        private void Record(string text)
        {
            lock (Calls) Calls.Add(text);
        }

        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static string P(Point3d p) => $"({F(p.X)},{F(p.Y)},{F(p.Z)})";
        private static string C(Color c) => $"argb({c.A},{c.R},{c.G},{c.B})";

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) =>
            Record($"DrawMeshShaded mesh V={mesh.Vertices.Count} F={mesh.Faces.Count} colour={C(material.Diffuse)} transparency={F(material.Transparency)}");

        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) =>
            Record($"DrawPoint {P(point)} style={style} radius={radius} colour={C(color)}");

        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) =>
            Record($"DrawLine {P(from)}-{P(to)} colour={C(color)} thickness={thickness}");

        public void DrawDottedLine(Line line, Color color) =>
            Record($"DrawDottedLine {P(line.From)}-{P(line.To)} colour={C(color)}");

        public void DrawArrow(Line line, Color color) =>
            Record($"DrawArrow {P(line.From)}-{P(line.To)} colour={C(color)}");

        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness)
        {
            var pts = polyline.ToList();
            double length = 0;
            for (int i = 1; i < pts.Count; i++) length += pts[i - 1].DistanceTo(pts[i]);
            Record($"DrawPolyline points={pts.Count} length={F(length)} colour={C(color)} thickness={thickness}");
        }
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public CalculateBoundingBoxEventArgs(DisplayPipeline display) : base(display) { }

        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Unset;

        public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
    }

    /// <summary>
    /// Base class for custom viewport drawing. Enabled conduits are kept in a static list;
    /// <see cref="DrawEnabled"/> runs them through the draw passes into a pipeline.
    /// </summary>
    public partial class DisplayConduit
    {
        private static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
        private bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                lock (s_enabled)
                {
                    if (value && !_enabled) s_enabled.Add(this);
                    if (!value && _enabled) s_enabled.Remove(this);
                    _enabled = value;
                }
            }
        }

        public static DisplayConduit[] EnabledConduits
        {
            get { lock (s_enabled) return s_enabled.ToArray(); }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        /// <summary>
        /// Runs every enabled conduit, in the order they were enabled, through the bounding-box pass and the
        /// post-draw pass into the pipeline; returns the box they reported.
        /// </summary>
        public static BoundingBox DrawEnabled(DisplayPipeline pipeline)
        {
            var conduits = EnabledConduits;
            var box = new CalculateBoundingBoxEventArgs(pipeline);
            foreach (var c in conduits) c.CalculateBoundingBox(box);
            var e = new DrawEventArgs(pipeline);
            foreach (var c in conduits) c.PostDrawObjects(e);
            return box.BoundingBox;
        }
    }

    public partial class RhinoViewport
    {
        private ConstructionPlane _cplane;

        internal RhinoViewport(string name, Plane cplane)
        {
            Name = name;
            _cplane = new ConstructionPlane { Plane = cplane };
        }

        public string Name { get; set; }

        /// <summary>A copy of this viewport's construction plane.</summary>
        public ConstructionPlane GetConstructionPlane() => new ConstructionPlane { Plane = _cplane.Plane };

        public void SetConstructionPlane(ConstructionPlane cplane) => _cplane = new ConstructionPlane { Plane = cplane.Plane };
    }

    /// <summary>A view with one viewport; Redraw draws the enabled conduits into its pipeline.</summary>
    public partial class RhinoView
    {
        internal RhinoView(string name, Plane cplane)
        {
            ActiveViewport = new RhinoViewport(name, cplane);
        }

        public RhinoViewport ActiveViewport { get; }
        public DisplayPipeline DisplayPipeline { get; } = new DisplayPipeline();

        /// <summary>Replaces what the view last drew with what the enabled conduits draw now.</summary>
        public void Redraw()
        {
            lock (DisplayPipeline.Calls) DisplayPipeline.Calls.Clear();
            DisplayConduit.DrawEnabled(DisplayPipeline);
        }
    }
}
