using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Beltelor.Slicer.Slicers
{
    /// <summary>
    /// Sections of a mesh, computed from its vertices and faces: the triangles (quads split in two)
    /// are cut where a per-vertex value crosses a level, and the pieces are chained across shared
    /// edges into polylines — closed where the section goes round, open where it meets the mesh's
    /// naked edges. Vertices exactly at the level count as above it, so faces lying in the plane
    /// give their outline once. Each polyline runs the way the faces' winding gives it (on a closed
    /// mesh with outward faces: counter-clockwise about the plane normal around material).
    /// </summary>
    public static class MeshSection
    {
        /// <summary>Section by a plane. Vertices within tolerance of the plane count as on it; points closer than tolerance merge.</summary>
        public static List<Polyline> Contours(Mesh mesh, Plane plane, double tolerance)
        {
            return Contours(mesh, plane, tolerance, null);
        }

        /// <summary>As above; normals (when not null) receives, per polyline and point, the mesh normal there.</summary>
        public static List<Polyline> Contours(Mesh mesh, Plane plane, double tolerance, List<List<Vector3d>> normals)
        {
            var d = new double[mesh.Vertices.Count];
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = plane.DistanceTo(mesh.Vertices[i]);
                // Near-plane vertices are snapped to 0, so under the >= rule they count as on or
                // above the plane.
                if (Math.Abs(d[i]) <= tolerance) d[i] = 0.0;
            }
            var result = IsoContours(mesh, d, 0.0, tolerance, normals);
            foreach (var pl in result)
                for (int i = 0; i < pl.Count; i++) pl[i] = plane.ClosestPoint(pl[i]);
            return result;
        }

        /// <summary>
        /// Iso-lines of a per-vertex scalar field at a level, linearly interpolated along the edges.
        /// Points closer than tolerance merge; open pieces whose ends meet within tolerance are joined.
        /// </summary>
        public static List<Polyline> IsoContours(Mesh mesh, IList<double> field, double level, double tolerance, List<List<Vector3d>> normals)
        {
            var topo = mesh.TopologyVertices;
            var nodePoint = new Dictionary<long, Point3d>();
            var nodeNormal = new Dictionary<long, Vector3d>();
            var segA = new List<long>();
            var segB = new List<long>();
            var adjacent = new Dictionary<long, List<int>>();

            long Node(int i, int j)
            {
                int ti = topo.TopologyVertexIndex(i), tj = topo.TopologyVertexIndex(j);
                // The key is the sorted pair of topology vertices, so both faces on an edge share
                // one node even where their vertices are split. The (uint) cast stops tj's sign
                // bit from spilling into the upper half.
                long key = ti < tj ? ((long)ti << 32) | (uint)tj : ((long)tj << 32) | (uint)ti;
                // The first face to reach an edge fixes its point.
                if (!nodePoint.ContainsKey(key))
                {
                    // One end is at or above level and the other below, so the values differ. For
                    // example, values 0 and 4 at level 1 give t = 0.25.
                    double t = (level - field[i]) / (field[j] - field[i]);
                    Point3d a = mesh.Vertices[i], b = mesh.Vertices[j];
                    nodePoint[key] = a + t * (b - a);
                }
                return key;
            }

            void AddSegment(long a, long b, Vector3d n)
            {
                segA.Add(a); segB.Add(b);
                foreach (var k in new[] { a, b })
                {
                    if (!adjacent.TryGetValue(k, out var list)) adjacent[k] = list = new List<int>();
                    list.Add(segA.Count - 1);
                    // The face normals on both sides are summed and unitized later, giving their
                    // average direction.
                    nodeNormal[k] = (nodeNormal.TryGetValue(k, out var s) ? s : Vector3d.Zero) + n;
                }
            }

            void Triangle(int a, int b, int c)
            {
                int[] v = { a, b, c };
                Vector3d n = Vector3d.CrossProduct((Point3d)mesh.Vertices[b] - mesh.Vertices[a], (Point3d)mesh.Vertices[c] - mesh.Vertices[a]);
                // A degenerate triangle leaves a zero normal, which adds nothing.
                n.Unitize();
                long down = -1, up = -1;
                bool hasDown = false, hasUp = false;
                for (int k = 0; k < 3; k++)
                {
                    int i = v[k], j = v[(k + 1) % 3];
                    bool ai = field[i] >= level, aj = field[j] >= level;
                    // Under the >= rule a triangle has either no crossing edge, or one going down
                    // and one coming up.
                    if (ai && !aj) { down = Node(i, j); hasDown = true; }
                    else if (!ai && aj) { up = Node(i, j); hasUp = true; }
                }
                // Along the winding: from the edge going down through the level to the edge coming up.
                if (hasDown && hasUp) AddSegment(down, up, n);
            }

            foreach (var f in mesh.Faces)
            {
                if (!f.IsValid(mesh.Vertices.Count)) continue;
                Triangle(f.A, f.B, f.C);
                // Quads are split along A–C, as in MeshGraph.
                if (f.IsQuad) Triangle(f.A, f.C, f.D);
            }

            // Chain: open pieces start at ends used once, then the loops.
            var used = new bool[segA.Count];
            var chains = new List<List<long>>();
            var closed = new List<bool>();
            void Walk(long start)
            {
                var nodes = new List<long> { start };
                long cur = start;
                int forward = 0, backward = 0;
                bool isClosed = false;
                while (true)
                {
                    int next = -1;
                    // At a node with more than two segments, the first unused one in adjacency
                    // order is taken.
                    foreach (int s in adjacent[cur]) if (!used[s]) { next = s; break; }
                    if (next < 0) break;
                    used[next] = true;
                    if (segA[next] == cur) { forward++; cur = segB[next]; } else { backward++; cur = segA[next]; }
                    // The start node is not added again; closure is kept in isClosed.
                    if (cur == start) { isClosed = true; break; }
                    nodes.Add(cur);
                }
                // A chain is reversed when most of its segments were walked against their
                // direction, so it follows the faces' winding.
                if (backward > forward) nodes.Reverse();
                chains.Add(nodes);
                closed.Add(isClosed);
            }
            // Walking from ends used once first keeps open pieces from being started midway;
            // whatever is left afterwards is a loop.
            for (int s = 0; s < segA.Count; s++)
                foreach (var k in new[] { segA[s], segB[s] })
                    if (!used[s] && adjacent[k].Count == 1) Walk(k);
            for (int s = 0; s < segA.Count; s++)
                if (!used[s]) Walk(segA[s]);

            // Points and normals, near-duplicates merged.
            var polys = new List<List<Point3d>>();
            var norms = new List<List<Vector3d>>();
            foreach (var nodes in chains)
            {
                var pts = new List<Point3d>();
                var ns = new List<Vector3d>();
                foreach (var k in nodes)
                {
                    var p = nodePoint[k];
                    // A merged point drops its node's normal too, so points and normals stay in
                    // step.
                    if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(p) <= tolerance) continue;
                    var n = nodeNormal[k];
                    n.Unitize();
                    pts.Add(p); ns.Add(n);
                }
                polys.Add(pts); norms.Add(ns);
            }

            // Open pieces whose ends meet within tolerance are joined, then closed when their own ends meet.
            for (int i = 0; i < polys.Count; i++)
            {
                if (closed[i] || polys[i].Count == 0) continue;
                for (int j = 0; j < polys.Count; j++)
                {
                    if (j == i || closed[j] || polys[j].Count == 0) continue;
                    // Only an end meeting a start is joined, never two ends or two starts.
                    if (polys[i][polys[i].Count - 1].DistanceTo(polys[j][0]) > tolerance) continue;
                    // j's first point lies within tolerance of i's last, so it is skipped.
                    polys[i].AddRange(polys[j].GetRange(1, polys[j].Count - 1));
                    norms[i].AddRange(norms[j].GetRange(1, norms[j].Count - 1));
                    polys[j].Clear();
                    // Restarts the scan, since the grown end may now meet a piece already passed.
                    j = -1;
                }
                var poly = polys[i];
                // More than three points, so at least three remain after dropping the repeated
                // end.
                if (poly.Count > 3 && poly[0].DistanceTo(poly[poly.Count - 1]) <= tolerance)
                {
                    poly.RemoveAt(poly.Count - 1); norms[i].RemoveAt(norms[i].Count - 1);
                    closed[i] = true;
                }
            }

            var result = new List<Polyline>();
            for (int i = 0; i < polys.Count; i++)
            {
                var pts = polys[i];
                if (closed[i])
                {
                    // Trailing points that came back to the start are removed before the first
                    // point is repeated to close the polyline.
                    while (pts.Count > 1 && pts[pts.Count - 1].DistanceTo(pts[0]) <= tolerance) { pts.RemoveAt(pts.Count - 1); norms[i].RemoveAt(norms[i].Count - 1); }
                    if (pts.Count < 3) continue;
                    pts.Add(pts[0]); norms[i].Add(norms[i][0]);
                }
                else if (pts.Count < 2) continue;
                result.Add(new Polyline(pts));
                // normals gets an entry only for returned polylines, so its indices match result.
                normals?.Add(norms[i]);
            }
            return result;
        }
    }
}
