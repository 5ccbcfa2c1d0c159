using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.Slicers
{
    /// <summary>Horizontal slicing: one layer per plane, one layer height apart, from one layer height above the lowest point.</summary>
    public static class PlanarSlicer
    {
        /// <summary>
        /// Used both as the slack that keeps a top plane landing on the box maximum despite
        /// rounding, and as the section tolerance.
        /// </summary>
        private const double Tolerance = 1e-6;

        /// <summary>Layers bottom to top; each contour a path with positions and mesh normals. Layers without contours are dropped.</summary>
        public static List<Layer> Slice(Mesh mesh, double layerHeight)
        {
            // The negated comparison also rejects NaN; a zero or negative height would never
            // advance the plane.
            if (mesh == null || !(layerHeight > 0)) throw new ArgumentException("A mesh and a positive layer height are needed.");
            var box = mesh.GetBoundingBox(true);
            var layers = new List<Layer>();
            // k starts at 1, so the first plane is one layer height above the lowest point.
            // Example: Min.Z 0, Max.Z 1.0, height 0.25 gives planes 0.25, 0.5, 0.75 and 1.0.
            for (int k = 1; box.Min.Z + k * layerHeight <= box.Max.Z + Tolerance; k++)
            {
                var plane = new Plane(new Point3d(0, 0, box.Min.Z + k * layerHeight), Vector3d.ZAxis);
                var normals = new List<List<Vector3d>>();
                // normals is filled in step with the contours: normals[c][i] is read as the normal
                // at contours[c][i].
                var contours = MeshSection.Contours(mesh, plane, Tolerance, normals);
                if (contours.Count == 0) continue;
                var layer = new Layer();
                for (int c = 0; c < contours.Count; c++)
                    layer.Paths.Add(new PrintPath(contours[c].Select((p, i) => new PrintPoint(p, normals[c][i])), contours[c].IsClosed));
                layers.Add(layer);
            }
            return layers;
        }
    }
}
