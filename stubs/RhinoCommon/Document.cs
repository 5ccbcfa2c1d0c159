// Stand-in for RhinoCommon's document side: one active RhinoDoc with four standard views, each keeping its
// own construction plane; ConstructionPlane; and File3dm, which does not read .3dm files here.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private RhinoDoc() { Views = new ViewTable(); }

        /// <summary>The one document; a host may replace it (or set null for "no document").</summary>
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        /// <summary>A fresh document with the standard views.</summary>
        public static RhinoDoc CreateHeadless(string modelTemplateFileName) => new RhinoDoc();

        public ViewTable Views { get; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}

namespace Rhino.DocObjects
{
    public partial class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>Top, Front, Right and Perspective, with their standard construction planes; Perspective is active.</summary>
    public partial class ViewTable
    {
        private readonly List<RhinoView> _views = new List<RhinoView>
        {
            new RhinoView("Top", Plane.WorldXY),
            new RhinoView("Front", new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis)),
            new RhinoView("Right", Plane.WorldYZ),
            new RhinoView("Perspective", Plane.WorldXY),
        };

        internal ViewTable() { ActiveView = _views[3]; }

        public RhinoView ActiveView { get; set; }

        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) =>
            includeStandardViews ? _views.ToArray() : new RhinoView[0];

        public void Redraw()
        {
            foreach (var view in _views) view.Redraw();
        }
    }
}

namespace Rhino.FileIO
{
    /// <summary>.3dm reading is not rebuilt: Read always answers null, as for a file it cannot read.</summary>
    public partial class File3dm
    {
        private File3dm() { }

        public static File3dm Read(string path) => null;

        public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
    }

    public partial class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        private readonly List<File3dmObject> _objects = new List<File3dmObject>();

        public IEnumerator<File3dmObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class File3dmObject
    {
        public GeometryBase Geometry { get; internal set; }
    }
}
