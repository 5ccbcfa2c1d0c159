using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Beltelor.Slicer.DataStructures
{
    /// <summary>One toolpath point: where it is, the mesh normal there, the nozzle up direction and the TCP frame.</summary>
    public class PrintPoint
    {
        public PrintPoint(Point3d position, Vector3d meshNormal)
        {
            Position = position;
            MeshNormal = meshNormal;
            UpVector = Vector3d.ZAxis;
            ToolFrame = Plane.Unset;
        }

        public Point3d Position { get; set; }
        public Vector3d MeshNormal { get; set; }

        /// <summary>Before PrintOrganizer: the build direction here (slicers set it). After: the nozzle up direction.</summary>
        public Vector3d UpVector { get; set; }

        /// <summary>Origin at the point, X along the path, Z the up vector; the tool approaches along -Z.</summary>
        public Plane ToolFrame { get; set; }

        /// <summary>Print speed (mm/s), set by PrintOrganizer.</summary>
        public double Velocity { get; set; }

        /// <summary>
        /// A shallow copy. Every field here is a struct or a double, so changing the copy leaves
        /// the original untouched.
        /// </summary>
        public PrintPoint Copy() => (PrintPoint)MemberwiseClone();

        /// <summary>The point at fraction t from a to b; vectors blended and unitised.</summary>
        public static PrintPoint Lerp(PrintPoint a, PrintPoint b, double t)
        {
            // Starting from a copy of a means Velocity and ToolFrame come from a and are not
            // blended.
            var p = a.Copy();
            p.Position = a.Position + t * (b.Position - a.Position);
            var n = (1 - t) * a.MeshNormal + t * b.MeshNormal;
            // Unitize fails on a zero blend, e.g. opposite normals at t = 0.5. The normal from a
            // is then kept, and the same holds for the up vector below.
            if (n.Unitize()) p.MeshNormal = n;
            var u = (1 - t) * a.UpVector + t * b.UpVector;
            if (u.Unitize()) p.UpVector = u;
            return p;
        }
    }

    /// <summary>
    /// A continuous toolpath. A closed path is a loop whose last point repeats the first one's
    /// position (as its own point), so the loop is printed all the way round.
    /// </summary>
    public class PrintPath
    {
        public PrintPath(IEnumerable<PrintPoint> points, bool isClosed)
        {
            Points.AddRange(points);
            IsClosed = isClosed;
        }

        public List<PrintPoint> Points { get; } = new List<PrintPoint>();
        public bool IsClosed { get; set; }
        public int Count => Points.Count;

        public double Length
        {
            get
            {
                double length = 0.0;
                // For a closed path this includes the closing segment, because the last point
                // repeats the first. An empty or one-point path gives 0.
                for (int i = 1; i < Points.Count; i++) length += Points[i - 1].Position.DistanceTo(Points[i].Position);
                return length;
            }
        }

        /// <summary>The loop's points without the repeated last one (all points for an open path).</summary>
        public List<PrintPoint> Ring() => IsClosed && Points.Count > 1 ? Points.GetRange(0, Points.Count - 1) : new List<PrintPoint>(Points);

        /// <summary>Replaces the points; a closed path gets a copy of the first point appended to close it.</summary>
        public void SetRing(IList<PrintPoint> ring)
        {
            Points.Clear();
            Points.AddRange(ring);
            // The closing point is a copy, so moving one end of the loop never moves the other. An
            // empty ring leaves the path empty.
            if (IsClosed && ring.Count > 0) Points.Add(ring[0].Copy());
        }

        /// <summary>The closed loop as it was before SeamSmoother lifted its end (null when not lifted).</summary>
        public List<PrintPoint> UnrampedPoints { get; set; }

        /// <summary>Closest point on the polyline through the points.</summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            // An empty path gives Point3d.Unset; a one-point path gives that point.
            var best = Points.Count > 0 ? Points[0].Position : Point3d.Unset;
            double bestD = best.IsValid ? best.DistanceTo(testPoint) : double.MaxValue;
            for (int i = 1; i < Points.Count; i++)
            {
                // The true argument limits the result to the segment rather than its infinite
                // line.
                var q = new Line(Points[i - 1].Position, Points[i].Position).ClosestPoint(testPoint, true);
                double d = q.DistanceTo(testPoint);
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }
    }

    /// <summary>One layer of the print: its paths in print order.</summary>
    public class Layer
    {
        public List<PrintPath> Paths { get; } = new List<PrintPath>();

        /// <summary>Closest point on any of the layer's paths.</summary>
        public Point3d ClosestPoint(Point3d testPoint)
        {
            var best = Point3d.Unset;
            foreach (var path in Paths)
            {
                var q = path.ClosestPoint(testPoint);
                // Unset results from empty paths are skipped, so an empty layer returns Unset.
                if (q.IsValid && (!best.IsValid || q.DistanceTo(testPoint) < best.DistanceTo(testPoint))) best = q;
            }
            return best;
        }
    }
}
