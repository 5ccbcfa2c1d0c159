using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.Organization
{
    /// <summary>Turns sliced paths into printable ones: winding, mesh normals, nozzle up vectors, speed and tool frames.</summary>
    public static class PrintOrganizer
    {
        /// <summary>
        /// Closed paths are made to run counter-clockwise about their build direction (the frame's Y then points into
        /// the loop), keeping their start. Normals come from the mesh face closest to each point; the up vector is the
        /// build direction laid into the surface there (perpendicular to the normal), smoothed along the path
        /// (each pass moves it by smoothStrength towards its neighbours' mean). Frames: X along the path, Z up.
        /// </summary>
        public static void Organize(List<Layer> layers, Mesh mesh, double velocity, double smoothStrength, int smoothIterations)
        {
            foreach (var layer in layers)
                foreach (var path in layer.Paths)
                {
                    var ring = path.Ring();
                    int n = ring.Count;
                    if (n == 0) continue;
                    // Each point's build direction is its own up vector made unit. A missing or
                    // zero one falls back to world Z.
                    var build = ring.Select(p => { var b = p.UpVector; return b.IsValid && b.Unitize() ? b : Vector3d.ZAxis; }).ToList();

                    if (path.IsClosed && n > 2)
                    {
                        var axis = Vector3d.Zero;
                        foreach (var b in build) axis += b;
                        // The mean build direction is the winding axis. If the directions cancel
                        // out, world Z is used.
                        if (!axis.Unitize()) axis = Vector3d.ZAxis;
                        var c = Point3d.Origin;
                        foreach (var p in ring) c += p.Position;
                        c /= n;
                        // Summing cross products about the centroid and projecting on the axis
                        // gives twice the signed area. It is negative when the loop runs clockwise
                        // about the axis.
                        double area = 0.0;
                        for (int i = 0; i < n; i++)
                            area += Vector3d.CrossProduct(ring[i].Position - c, ring[(i + 1) % n].Position - c) * axis;
                        if (area < 0)
                        {
                            // Reversing from index 1 keeps the start: A B C D becomes A D C B.
                            ring.Reverse(1, n - 1);
                            // Reversed in step so each point keeps its own build direction.
                            build.Reverse(1, n - 1);
                        }
                    }

                    var ups = new Vector3d[n];
                    for (int i = 0; i < n; i++)
                    {
                        var mp = mesh?.ClosestMeshPoint(ring[i].Position, 0.0);
                        var normal = mp != null ? FaceNormal(mesh, mp.FaceIndex) : ring[i].MeshNormal;
                        // Only a valid non-zero normal replaces the point's stored one.
                        if (normal.IsValid && normal.Length > 0) ring[i].MeshNormal = normal;
                        var g = build[i];
                        // The build direction with its normal component removed, which assumes a
                        // unit normal. If the build direction is parallel to the normal, nothing
                        // is left and the build direction itself is used.
                        var u = g - (g * ring[i].MeshNormal) * ring[i].MeshNormal;
                        ups[i] = u.Unitize() ? u : g;
                    }

                    double s = Math.Max(0, Math.Min(1, smoothStrength));
                    // The open-end rule reads neighbours 1 and n-2, which needs at least three
                    // points.
                    for (int it = 0; it < smoothIterations && n > 2; it++)
                    {
                        // A fresh buffer makes each pass read only the previous pass's vectors.
                        var next = new Vector3d[n];
                        for (int i = 0; i < n; i++)
                        {
                            bool end = !path.IsClosed && (i == 0 || i == n - 1);
                            var mean = end ? ups[i == 0 ? 1 : n - 2] : 0.5 * (ups[(i + n - 1) % n] + ups[(i + 1) % n]);
                            var u = (1 - s) * ups[i] + s * mean;
                            next[i] = u.Unitize() ? u : ups[i];
                        }
                        ups = next;
                    }

                    for (int i = 0; i < n; i++)
                    {
                        var p = ring[i];
                        p.UpVector = ups[i];
                        p.Velocity = velocity;
                        Vector3d t;
                        // A single point has no tangent.
                        if (n < 2) t = Vector3d.XAxis;
                        else if (path.IsClosed) t = ring[(i + 1) % n].Position - ring[(i + n - 1) % n].Position;
                        else t = ring[Math.Min(i + 1, n - 1)].Position - ring[Math.Max(i - 1, 0)].Position;
                        // The tangent is made perpendicular to the up vector, so the frame's Z
                        // comes out as ups[i].
                        var x = t - (t * ups[i]) * ups[i];
                        p.ToolFrame = x.Unitize()
                            ? new Plane(p.Position, x, Vector3d.CrossProduct(ups[i], x))
                            : new Plane(p.Position, ups[i]);
                    }
                    path.SetRing(ring);
                }
        }

        /// <summary>Unit normal of a mesh face from its corners (diagonals for a quad).</summary>
        internal static Vector3d FaceNormal(Mesh mesh, int faceIndex)
        {
            var f = mesh.Faces[faceIndex];
            Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C], d = mesh.Vertices[f.D];
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n.Unitize();
            return n;
        }
    }
}
