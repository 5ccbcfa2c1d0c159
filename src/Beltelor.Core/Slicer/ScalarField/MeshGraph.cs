using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Slicer.ScalarField
{
    /// <summary>
    /// A mesh as a graph over its topology vertices (coincident vertices are one node), computed from its vertices
    /// and faces: edges with cotangent weights, naked-edge loops, shortest edge-path distances, harmonic fields and
    /// field gradients. Quads count as two triangles.
    /// </summary>
    public sealed class MeshGraph
    {
        public MeshGraph(Mesh mesh)
        {
            Mesh = mesh;
            var topo = mesh.TopologyVertices;
            Node = new int[mesh.Vertices.Count];
            // Each mesh vertex maps to its topology vertex, so vertices split at seams share one
            // node.
            for (int i = 0; i < Node.Length; i++) Node[i] = topo.TopologyVertexIndex(i);
            Points = new Point3d[topo.Count];
            for (int k = 0; k < Points.Length; k++) Points[k] = topo[k];

            var weights = Points.Select(_ => new Dictionary<int, double>()).ToArray();
            var uses = new Dictionary<(int, int), int>();
            void Corner(int a, int b, int c)
            {
                // Half the cotangent of the angle at a goes to the opposite edge bc.
                Vector3d u = Points[b] - Points[a], v = Points[c] - Points[a];
                // cot = (u·v) / |u×v|, the cosine over the sine of the corner angle; a corner with
                // no area gives 0 rather than dividing by zero.
                double s = Vector3d.CrossProduct(u, v).Length, cot = s > 1e-12 ? u * v / s : 0.0;
                // An interior edge gets half a cotangent from each of its two triangles, giving
                // the (cot α + cot β) / 2 weight. The weight is mirrored so both ends hold the
                // same value.
                weights[b][c] = (weights[b].TryGetValue(c, out double w) ? w : 0.0) + cot / 2;
                weights[c][b] = weights[b][c];
                var key = b < c ? (b, c) : (c, b);
                // Counts the triangles on each edge: one means naked, two interior. A quad's A–C
                // diagonal counts twice, so it is not naked while both halves are kept.
                uses[key] = (uses.TryGetValue(key, out int n) ? n : 0) + 1;
            }
            foreach (var t in Triangles())
            {
                Corner(t.Item1, t.Item2, t.Item3);
                Corner(t.Item2, t.Item3, t.Item1);
                Corner(t.Item3, t.Item1, t.Item2);
            }
            // Negative weights (obtuse corners) are clipped so the field keeps to its ends' values.
            Neighbours = weights.Select(w => w.Keys.ToArray()).ToArray();
            // A dictionary's Keys and Values enumerate in the same order, so Weights[i][k] belongs
            // to Neighbours[i][k].
            Weights = weights.Select(w => w.Values.Select(x => Math.Max(x, 1e-6)).ToArray()).ToArray();
            // Edges on three or more triangles are not naked either.
            NakedEdges = uses.Where(e => e.Value == 1).Select(e => e.Key).ToList();
        }

        public Mesh Mesh { get; }
        /// <summary>Node of each mesh vertex.</summary>
        public int[] Node { get; }
        public Point3d[] Points { get; }
        public int[][] Neighbours { get; }
        public double[][] Weights { get; }
        public List<(int, int)> NakedEdges { get; }

        /// <summary>The faces' triangles as node triples (quads split along A–C), skipping collapsed ones.</summary>
        public IEnumerable<(int, int, int)> Triangles()
        {
            foreach (var f in Mesh.Faces)
            {
                if (!f.IsValid(Mesh.Vertices.Count)) continue;
                // This is the same A–C split as in MeshSection, so both walk the same triangles in
                // the faces' winding.
                var tris = f.IsQuad ? new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) } : new[] { (f.A, f.B, f.C) };
                foreach (var (a, b, c) in tris)
                {
                    int na = Node[a], nb = Node[b], nc = Node[c];
                    // Triangles with two corners on one node are skipped; they would add
                    // self-loops and zero-area terms.
                    if (na != nb && nb != nc && nc != na) yield return (na, nb, nc);
                }
            }
        }

        /// <summary>The nodes of each connected run of naked edges (each open boundary loop).</summary>
        public List<List<int>> NakedLoops()
        {
            var parent = new Dictionary<int, int>();
            // Union-find with path halving.
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            foreach (var (a, b) in NakedEdges)
            {
                if (!parent.ContainsKey(a)) parent[a] = a;
                if (!parent.ContainsKey(b)) parent[b] = b;
                // Loops that touch at a node end up in one group, and a group's nodes come in no
                // particular order.
                parent[Find(a)] = Find(b);
            }
            // Keys are copied first because Find rewrites parent entries while the groups are
            // built.
            return parent.Keys.ToList().GroupBy(Find).Select(g => g.ToList()).ToList();
        }

        public int Nearest(Point3d p)
        {
            int best = 0;
            // Linear scan; on a tie the lower index wins.
            for (int i = 1; i < Points.Length; i++) if (Points[i].DistanceTo(p) < Points[best].DistanceTo(p)) best = i;
            return best;
        }

        /// <summary>Per-node values from per-mesh-vertex ones (a node takes its last vertex's value).</summary>
        public double[] ToNodes(IList<double> vertexValues)
        {
            var values = new double[Points.Length];
            for (int i = 0; i < Node.Length; i++) values[Node[i]] = vertexValues[i];
            return values;
        }

        public double[] ToVertices(double[] nodeValues) => Node.Select(k => nodeValues[k]).ToArray();

        /// <summary>Shortest distance along the edges from the sources (node → starting distance); unreached nodes stay infinite.</summary>
        public double[] Distances(IDictionary<int, double> sources)
        {
            var d = Enumerable.Repeat(double.PositiveInfinity, Points.Length).ToArray();
            // The sorted set of (distance, node) serves as the priority queue; its smallest tuple
            // is the nearest unsettled node.
            var queue = new SortedSet<(double, int)>();
            foreach (var s in sources) d[s.Key] = Math.Min(d[s.Key], s.Value);
            foreach (var s in sources.Keys) queue.Add((d[s], s));
            while (queue.Count > 0)
            {
                var (di, i) = queue.Min;
                queue.Remove(queue.Min);
                foreach (int j in Neighbours[i])
                {
                    double dj = di + Points[i].DistanceTo(Points[j]);
                    // Written as !(dj < d[j]) so a NaN distance is skipped too.
                    if (!(dj < d[j])) continue;
                    // The old entry is removed before the distance changes, since the set finds it
                    // by its (distance, node) value. For an unreached node there is nothing to
                    // remove.
                    queue.Remove((d[j], j));
                    d[j] = dj;
                    queue.Add((dj, j));
                }
            }
            return d;
        }

        /// <summary>
        /// The discrete Laplace equation with cotangent weights, 0 on the zero nodes and 1 on the one nodes, solved by
        /// conjugate gradients with a diagonal preconditioner. Nodes joined to neither end stay 0.
        /// </summary>
        public double[] Harmonic(IEnumerable<int> zero, IEnumerable<int> one)
        {
            int n = Points.Length;
            var x = new double[n];
            var isFixed = new bool[n];
            foreach (int i in zero) isFixed[i] = true;
            // The one nodes are set after the zero nodes, so a node in both is fixed at 1.
            foreach (int i in one) { isFixed[i] = true; x[i] = 1.0; }
            // The diagonal sums the weights to all neighbours, fixed ones included, which keeps
            // the system positive definite on every part joined to a fixed node.
            var diag = Weights.Select(w => w.Sum()).ToArray();
            double Dot(double[] a, double[] b) { double s = 0; for (int i = 0; i < n; i++) s += a[i] * b[i]; return s; }
            // Multiplies by the Laplacian restricted to the free nodes; fixed rows and columns are
            // left out, so x keeps its fixed values.
            double[] Apply(double[] v)
            {
                var y = new double[n];
                for (int i = 0; i < n; i++)
                {
                    if (isFixed[i]) continue;
                    y[i] = diag[i] * v[i];
                    for (int k = 0; k < Neighbours[i].Length; k++) if (!isFixed[Neighbours[i][k]]) y[i] -= Weights[i][k] * v[Neighbours[i][k]];
                }
                return y;
            }

            var r = new double[n];
            // With 0 on the free nodes, the residual starts as the right-hand side: the weights to
            // fixed neighbours times their values. Only edges to one nodes contribute.
            for (int i = 0; i < n; i++)
                if (!isFixed[i])
                    for (int k = 0; k < Neighbours[i].Length; k++) if (isFixed[Neighbours[i][k]]) r[i] += Weights[i][k] * x[Neighbours[i][k]];
            var z = r.Select((ri, i) => diag[i] > 0 ? ri / diag[i] : 0.0).ToArray();
            var p = (double[])z.Clone();
            // Stops once the residual's norm falls to 1e-12 of its start.
            double rz = Dot(r, z), stop = 1e-24 * Dot(r, r);
            // The loop runs at most 10n steps. rz reaching 0 ends it with x unchanged.
            for (int it = 0; it < 10 * n && Dot(r, r) > stop && rz > 0; it++)
            {
                var ap = Apply(p);
                double alpha = rz / Dot(p, ap);
                for (int i = 0; i < n; i++) { x[i] += alpha * p[i]; r[i] -= alpha * ap[i]; }
                for (int i = 0; i < n; i++) z[i] = diag[i] > 0 ? r[i] / diag[i] : 0.0;
                double rzNext = Dot(r, z), beta = rzNext / rz;
                rz = rzNext;
                for (int i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
            }
            // Clamped to [0, 1] to remove rounding overshoot.
            return x.Select(v => Math.Max(0.0, Math.Min(1.0, v))).ToArray();
        }

        /// <summary>Per node, the area-weighted sum of the gradients of a per-node field over the triangles around it (its direction).</summary>
        public Vector3d[] Gradients(double[] nodeValues)
        {
            var g = new Vector3d[Points.Length];
            foreach (var (a, b, c) in Triangles())
            {
                var normal = Vector3d.CrossProduct(Points[b] - Points[a], Points[c] - Points[a]);
                // Triangles with no area have no normal and are skipped.
                if (!normal.Unitize()) continue;
                // Twice the area times the gradient: the sum of each corner's value times the normal crossed with the opposite edge.
                var sum = nodeValues[a] * Vector3d.CrossProduct(normal, Points[c] - Points[b])
                        + nodeValues[b] * Vector3d.CrossProduct(normal, Points[a] - Points[c])
                        + nodeValues[c] * Vector3d.CrossProduct(normal, Points[b] - Points[a]);
                // Adding the same sum to all three corners weights each triangle by its area. For
                // example, a=(0,0,0), b=(1,0,0), c=(0,1,0) with values 0, 1, 0 and normal +Z give
                // sum (1,0,0): twice the area (1) times the gradient (1,0,0).
                g[a] += sum; g[b] += sum; g[c] += sum;
            }
            return g;
        }
    }
}
