using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;
using Beltelor.Slicer.Organization;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Vase mode: the layers' contours joined into one continuously rising path.</summary>
    public static class ContourSpiralizer
    {
        /// <summary>
        /// One layer with one open path: each layer's contour (the longest, with a warning, where a layer has several),
        /// started nearest the previous one's start, rises along its arc length towards the next layer's contour and runs
        /// into it (seam-smoothed contours are taken as they were before, the spiral easing every layer change); the points are laid back onto the mesh. The top contour stays flat.
        /// </summary>
        public static List<Layer> Spiralize(List<Layer> layers, Mesh mesh, out List<string> warnings)
        {
            warnings = new List<string>();
            var rings = new List<PrintPath>();
            for (int li = 0; li < layers.Count; li++)
            {
                // Paths of fewer than two points don't count, and a layer with none is left out of
                // the spiral.
                var paths = layers[li].Paths.Where(p => p.Count > 1).ToList();
                if (paths.Count == 0) continue;
                if (paths.Count > 1)
                    warnings.Add($"Layer {li} has {paths.Count} contours; spiralize keeps the longest only (single-wall prints).");
                // Ties go to the earlier path.
                var path = paths.OrderByDescending(p => p.Length).First();
                // Copies, so moving points below leaves the input layers untouched. The unramped
                // points form a loop, hence closed.
                var copy = path.UnrampedPoints != null
                    ? new PrintPath(path.UnrampedPoints.Select(p => p.Copy()), true)
                    : new PrintPath(path.Points.Select(p => p.Copy()), path.IsClosed);
                // The first contour keeps its start, and open contours keep their order.
                if (rings.Count > 0 && copy.IsClosed)
                {
                    var ring = copy.Ring();
                    copy.SetRing(SeamAligner.Rotate(ring, SeamAligner.Nearest(ring, new[] { rings[rings.Count - 1].Points[0].Position })));
                }
                rings.Add(copy);
            }

            var spiral = new List<PrintPoint>();
            for (int r = 0; r < rings.Count; r++)
            {
                var pts = rings[r].Points;
                if (r == rings.Count - 1) { spiral.AddRange(pts); break; }
                double length = rings[r].Length;
                var run = new double[pts.Count];
                // run[i] is the arc length from the start to point i.
                for (int i = 1; i < pts.Count; i++) run[i] = run[i - 1] + pts[i - 1].Position.DistanceTo(pts[i].Position);
                var next = rings[r + 1];
                // The last point is where the next turn starts.
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var p = pts[i];
                    // Example: on a contour 100 long, the point 25 along moves a quarter of the
                    // way to the next contour. The start stays put.
                    double f = length > 0 ? run[i] / length : 0.0;
                    if (f > 0)
                    {
                        var target = p.Position + f * (next.ClosestPoint(p.Position) - p.Position);
                        var mp = mesh?.ClosestMeshPoint(target, 0.0);
                        // Without a mesh, or if no mesh point is found, the interpolated position
                        // is used.
                        p.Position = mp != null ? mp.Point : target;
                        if (mp != null) p.MeshNormal = PrintOrganizer.FaceNormal(mesh, mp.FaceIndex);
                    }
                    spiral.Add(p);
                }
            }

            var result = new List<Layer>();
            // No usable contour gives an empty list, not an empty layer.
            if (spiral.Count > 0)
            {
                var layer = new Layer();
                layer.Paths.Add(new PrintPath(spiral, false));
                result.Add(layer);
            }
            return result;
        }
    }
}
