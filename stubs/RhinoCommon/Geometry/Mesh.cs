// Stand-in for RhinoCommon's Mesh: vertex (float), face, normal and colour lists, topology over
// coincident vertex positions, closest point, weld. Brep/SubD meshing is not rebuilt.
using System.Drawing;

namespace Rhino.Geometry;

public partial class Mesh : GeometryBase
{
    internal int Version;   // bumped on every vertex/face change; topology is rebuilt when it moves
    private MeshTopology _topology;

    public Mesh()
    {
        Vertices = new MeshVertexList(this);
        Faces = new MeshFaceList(this);
        Normals = new MeshVertexNormalList(this);
        FaceNormals = new MeshFaceNormalList(this);
        VertexColors = new MeshVertexColorList(this);
    }

    public MeshVertexList Vertices { get; private set; }
    public MeshFaceList Faces { get; private set; }
    public MeshVertexNormalList Normals { get; private set; }
    public MeshFaceNormalList FaceNormals { get; private set; }
    public MeshVertexColorList VertexColors { get; private set; }
    public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(Topology());
    public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(Topology());

    internal List<Point3f> V => Vertices.Items;
    internal List<MeshFace> F => Faces.Items;
    internal List<Vector3f> N => Normals.Items;
    internal List<Vector3f> FN => FaceNormals.Items;
    internal List<Color> C => VertexColors.Items;

    /// <summary>Not rebuilt here: B-rep meshing is unavailable, so always null.</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => null;

    /// <summary>Not rebuilt here: SubD meshing is unavailable, so always null.</summary>
    public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;

    /// <summary>At least one face and three vertices, every face using distinct in-range vertices, normals 0 or one per vertex.</summary>
    public override bool IsValid
    {
        get
        {
            if (F.Count < 1 || V.Count < 3) return false;
            if (N.Count != 0 && N.Count != V.Count) return false;
            foreach (var p in V) if (!p.IsValid) return false;
            foreach (var f in F) if (!f.IsValid(V.Count)) return false;
            return true;
        }
    }

    public Mesh DuplicateMesh() => (Mesh)Duplicate();

    public override GeometryBase Duplicate()
    {
        var m = (Mesh)base.Duplicate();
        m.Vertices = new MeshVertexList(m); m.V.AddRange(V);
        m.Faces = new MeshFaceList(m); m.F.AddRange(F);
        m.Normals = new MeshVertexNormalList(m); m.N.AddRange(N);
        m.FaceNormals = new MeshFaceNormalList(m); m.FN.AddRange(FN);
        m.VertexColors = new MeshVertexColorList(m); m.C.AddRange(C);
        return m;
    }

    internal override IEnumerable<Point3d> BoxPoints() => V.Select(p => (Point3d)p);

    /// <summary>Transforms vertices; vertex normals by the inverse transpose (re-unitised); face normals are recomputed.</summary>
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < V.Count; i++)
        {
            Point3d p = xform * (Point3d)V[i];
            V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        }
        Version++;
        double c00 = xform.M11 * xform.M22 - xform.M12 * xform.M21, c01 = xform.M12 * xform.M20 - xform.M10 * xform.M22, c02 = xform.M10 * xform.M21 - xform.M11 * xform.M20;
        double c10 = xform.M02 * xform.M21 - xform.M01 * xform.M22, c11 = xform.M00 * xform.M22 - xform.M02 * xform.M20, c12 = xform.M01 * xform.M20 - xform.M00 * xform.M21;
        double c20 = xform.M01 * xform.M12 - xform.M02 * xform.M11, c21 = xform.M02 * xform.M10 - xform.M00 * xform.M12, c22 = xform.M00 * xform.M11 - xform.M01 * xform.M10;
        double det = xform.M00 * c00 + xform.M01 * c01 + xform.M02 * c02;
        if (det == 0.0)
        {
            if (N.Count > 0) Normals.ComputeNormals();
            else if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }
        for (int i = 0; i < N.Count; i++)
        {
            Vector3d n = N[i];
            var m = new Vector3d(c00 * n.X + c01 * n.Y + c02 * n.Z, c10 * n.X + c11 * n.Y + c12 * n.Z, c20 * n.X + c21 * n.Y + c22 * n.Z) / det;
            m.Unitize();
            N[i] = new Vector3f((float)m.X, (float)m.Y, (float)m.Z);
        }
        if (FN.Count > 0) FaceNormals.ComputeFaceNormals();
        return true;
    }

    /// <summary>Adds the other mesh's vertices and faces; normals and colours stay only when both meshes carry them.</summary>
    public void Append(Mesh other)
    {
        if (other == null) return;
        int v0 = V.Count;
        bool keepN = N.Count == v0 && other.N.Count == other.V.Count;
        bool keepFN = FN.Count == F.Count && other.FN.Count == other.F.Count;
        bool keepC = C.Count == v0 && other.C.Count == other.V.Count;
        V.AddRange(other.V);
        foreach (var f in other.F) F.Add(new MeshFace(f.A + v0, f.B + v0, f.C + v0, f.D + v0));
        if (keepN) N.AddRange(other.N); else N.Clear();
        if (keepFN) FN.AddRange(other.FN); else FN.Clear();
        if (keepC) C.AddRange(other.C); else C.Clear();
        Version++;
    }

    public void Append(IEnumerable<Mesh> meshes)
    {
        foreach (var m in meshes) Append(m);
    }

    /// <summary>Drops vertices no face uses.</summary>
    public bool Compact()
    {
        Vertices.CullUnused();
        return true;
    }

    public bool RebuildNormals()
    {
        FaceNormals.ComputeFaceNormals();
        return Normals.ComputeNormals();
    }

    /// <summary>
    /// Merges coincident vertices; then, below an angle of pi, gives faces meeting along an edge at
    /// an angle at or above the tolerance their own vertices again. Normals are rebuilt.
    /// </summary>
    public void Weld(double angleToleranceRadians)
    {
        Vertices.CombineIdentical(true, true);
        if (angleToleranceRadians < Math.PI)
        {
            FaceNormals.ComputeFaceNormals();
            var parent = new int[F.Count * 4];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            int Corner(int f, int v) { var face = F[f]; return f * 4 + (face.A == v ? 0 : face.B == v ? 1 : face.C == v ? 2 : 3); }

            var edges = new Dictionary<(int, int), List<int>>();
            for (int f = 0; f < F.Count; f++)
            {
                var vs = F[f].Corners();
                for (int k = 0; k < vs.Length; k++)
                {
                    int a = vs[k], b = vs[(k + 1) % vs.Length];
                    var key = a < b ? (a, b) : (b, a);
                    if (!edges.TryGetValue(key, out var list)) edges[key] = list = new List<int>();
                    list.Add(f);
                }
            }
            foreach (var kv in edges)
                for (int i = 0; i < kv.Value.Count; i++)
                    for (int j = i + 1; j < kv.Value.Count; j++)
                    {
                        int fi = kv.Value[i], fj = kv.Value[j];
                        if (!(Vector3d.VectorAngle(FN[fi], FN[fj]) < angleToleranceRadians)) continue;
                        foreach (int v in new[] { kv.Key.Item1, kv.Key.Item2 })
                            parent[Find(Corner(fi, v))] = Find(Corner(fj, v));
                    }

            // The first corner group at a vertex keeps it; every further group gets a copy.
            var owner = new Dictionary<int, int>();          // vertex -> root keeping it
            var copies = new Dictionary<int, int>();         // root -> new vertex
            for (int f = 0; f < F.Count; f++)
            {
                var face = F[f];
                int[] idx = { face.A, face.B, face.C, face.D };
                int n = face.IsQuad ? 4 : 3;
                for (int k = 0; k < n; k++)
                {
                    int v = idx[k], root = Find(f * 4 + k);
                    if (!owner.TryGetValue(v, out int keeper)) { owner[v] = root; continue; }
                    if (keeper == root) continue;
                    if (!copies.TryGetValue(root, out int nv))
                    {
                        nv = V.Count;
                        V.Add(V[v]);
                        if (C.Count == nv) C.Add(C[v]);
                        copies[root] = nv;
                    }
                    idx[k] = nv;
                }
                F[f] = new MeshFace(idx[0], idx[1], idx[2], face.IsQuad ? idx[3] : idx[2]);
            }
            Version++;
        }
        RebuildNormals();
    }

    /// <summary>Closest point on any face (first face wins ties); null when none lies within maxDistance (0 = no limit).</summary>
    public MeshPoint ClosestMeshPoint(Point3d testPoint, double maxDistance)
    {
        MeshPoint best = null;
        double bestD = double.MaxValue;
        for (int f = 0; f < F.Count; f++)
        {
            var face = F[f];
            if (!face.IsValid(V.Count)) continue;
            Point3d a = V[face.A], b = V[face.B], c = V[face.C];
            var q = ClosestOnTriangle(testPoint, a, b, c, out double u, out double v, out double w);
            double d = q.DistanceTo(testPoint);
            if (d < bestD) { bestD = d; best = new MeshPoint(this, f, q, new[] { u, v, w, 0.0 }); }
            if (face.IsQuad)
            {
                q = ClosestOnTriangle(testPoint, a, c, V[face.D], out u, out v, out w);
                d = q.DistanceTo(testPoint);
                if (d < bestD) { bestD = d; best = new MeshPoint(this, f, q, new[] { u, 0.0, v, w }); }
            }
        }
        if (best != null && maxDistance > 0.0 && bestD > maxDistance) return null;
        return best;
    }

    public Vector3d NormalAt(MeshPoint meshPoint) =>
        NormalAt(meshPoint.FaceIndex, meshPoint.T[0], meshPoint.T[1], meshPoint.T[2], meshPoint.T[3]);

    /// <summary>Vertex normals blended by barycentric weights and unitised; Unset without vertex normals.</summary>
    public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
    {
        if (N.Count != V.Count || faceIndex < 0 || faceIndex >= F.Count) return Vector3d.Unset;
        var f = F[faceIndex];
        Vector3d n = t0 * (Vector3d)N[f.A] + t1 * (Vector3d)N[f.B] + t2 * (Vector3d)N[f.C] + t3 * (Vector3d)N[f.D];
        n.Unitize();
        return n;
    }

    // Closest point on triangle abc with its barycentric weights (region tests on the triangle's Voronoi cells).
    private static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0.0 && d2 <= 0.0) { u = 1; v = 0; w = 0; return a; }
        Vector3d bp = p - b;
        double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0.0 && d4 <= d3) { u = 0; v = 1; w = 0; return b; }
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
        {
            double t = d1 / (d1 - d3);
            u = 1 - t; v = t; w = 0;
            return a + t * ab;
        }
        Vector3d cp = p - c;
        double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0.0 && d5 <= d6) { u = 0; v = 0; w = 1; return c; }
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0)
        {
            double t = d2 / (d2 - d6);
            u = 1 - t; v = 0; w = t;
            return a + t * ac;
        }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0.0 && d4 - d3 >= 0.0 && d5 - d6 >= 0.0)
        {
            double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            u = 0; v = 1 - t; w = t;
            return b + t * (c - b);
        }
        double denom = 1.0 / (va + vb + vc);
        v = vb * denom; w = vc * denom; u = 1.0 - v - w;
        return a + v * ab + w * ac;
    }

    // Vertices grouped by exact position, edges between them, faces around each edge.
    internal MeshTopology Topology()
    {
        var t = _topology;
        if (t == null || t.Version != Version) _topology = t = new MeshTopology(this);
        return t;
    }

    // Remaps vertex indices (old -> new, -1 = dropped) and compacts vertex, normal and colour lists.
    internal void RemapVertices(int[] map, int newCount)
    {
        var v = new Point3f[newCount];
        var n = N.Count == V.Count ? new Vector3f[newCount] : null;
        var c = C.Count == V.Count ? new Color[newCount] : null;
        for (int i = V.Count - 1; i >= 0; i--)
        {
            int m = map[i];
            if (m < 0) continue;
            v[m] = V[i];
            if (n != null) n[m] = N[i];
            if (c != null) c[m] = C[i];
        }
        int Map(int i) => i >= 0 && i < map.Length ? map[i] : i;
        for (int f = 0; f < F.Count; f++) { var x = F[f]; F[f] = new MeshFace(Map(x.A), Map(x.B), Map(x.C), Map(x.D)); }
        V.Clear(); V.AddRange(v);
        N.Clear(); if (n != null) N.AddRange(n);
        C.Clear(); if (c != null) C.AddRange(c);
        Version++;
    }
}

public partial struct MeshFace
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }

    public bool IsQuad => C != D;

    public bool IsValid(int vertexCount) =>
        A >= 0 && A < vertexCount && B >= 0 && B < vertexCount && C >= 0 && C < vertexCount && D >= 0 && D < vertexCount
        && A != B && B != C && C != A && (C == D || (A != D && B != D));

    internal int[] Corners() => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };

    public override string ToString() => IsQuad ? $"Q({A}, {B}, {C}, {D})" : $"T({A}, {B}, {C})";
}

/// <summary>A point on a mesh face with barycentric weights T for the face's A, B, C, D.</summary>
public partial class MeshPoint
{
    internal MeshPoint(Mesh mesh, int faceIndex, Point3d point, double[] t)
    {
        Mesh = mesh; FaceIndex = faceIndex; Point = point; T = t;
    }

    public Mesh Mesh { get; }
    public int FaceIndex { get; }
    public Point3d Point { get; }
    public double[] T { get; }
}

public partial class MeshVertexList : IEnumerable<Point3f>
{
    private readonly Mesh _mesh;
    internal readonly List<Point3f> Items = new List<Point3f>();
    internal MeshVertexList(Mesh mesh) { _mesh = mesh; }

    public int Count => Items.Count;

    public Point3f this[int index]
    {
        get => Items[index];
        set { Items[index] = value; _mesh.Version++; }
    }

    public int Add(float x, float y, float z)
    {
        Items.Add(new Point3f(x, y, z));
        _mesh.Version++;
        return Items.Count - 1;
    }

    /// <summary>Stored in single precision, as mesh vertices are.</summary>
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

    public Point3d[] ToPoint3dArray() => Items.Select(p => (Point3d)p).ToArray();

    /// <summary>
    /// Merges vertices at exactly the same position (and with the same normal and colour unless ignored),
    /// keeping the first; faces are remapped. True when anything was merged.
    /// </summary>
    public bool CombineIdentical(bool ignoreNormals, bool ignoreColors)
    {
        bool useN = !ignoreNormals && _mesh.N.Count == Items.Count;
        bool useC = !ignoreColors && _mesh.C.Count == Items.Count;
        var seen = new Dictionary<(float, float, float, float, float, float, int), int>();
        var map = new int[Items.Count];
        for (int i = 0; i < Items.Count; i++)
        {
            var p = Items[i];
            var n = useN ? _mesh.N[i] : Vector3f.Zero;
            // + 0f turns -0 into +0 so both hash alike.
            var key = (p.X + 0f, p.Y + 0f, p.Z + 0f, n.X + 0f, n.Y + 0f, n.Z + 0f, useC ? _mesh.C[i].ToArgb() : 0);
            if (!seen.TryGetValue(key, out int m)) seen[key] = m = seen.Count;
            map[i] = m;
        }
        if (seen.Count == Items.Count) return false;
        _mesh.RemapVertices(map, seen.Count);
        return true;
    }

    /// <summary>Removes vertices no face uses; returns how many.</summary>
    public int CullUnused()
    {
        var used = new bool[Items.Count];
        foreach (var f in _mesh.F)
            foreach (int i in new[] { f.A, f.B, f.C, f.D })
                if (i >= 0 && i < used.Length) used[i] = true;
        var map = new int[Items.Count];
        int next = 0;
        for (int i = 0; i < used.Length; i++) map[i] = used[i] ? next++ : -1;
        int removed = Items.Count - next;
        if (removed > 0) _mesh.RemapVertices(map, next);
        return removed;
    }

    public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class MeshFaceList : IEnumerable<MeshFace>
{
    private readonly Mesh _mesh;
    internal readonly List<MeshFace> Items = new List<MeshFace>();
    internal MeshFaceList(Mesh mesh) { _mesh = mesh; }

    public int Count => Items.Count;

    public MeshFace this[int index]
    {
        get => Items[index];
        set { Items[index] = value; _mesh.Version++; }
    }

    public int AddFace(MeshFace face)
    {
        Items.Add(face);
        _mesh.Version++;
        return Items.Count - 1;
    }

    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));

    /// <summary>
    /// Faces with repeated corners (same index or same position) are reduced to their distinct corners;
    /// those left with fewer than three, or with out-of-range indices, are removed. Returns the number removed.
    /// </summary>
    public int CullDegenerateFaces()
    {
        var v = _mesh.V;
        bool keepFN = _mesh.FN.Count == Items.Count;
        bool Same(int i, int j) => i == j || v[i] == v[j];
        var faces = new List<MeshFace>();
        var normals = new List<Vector3f>();
        int removed = 0;
        for (int f = 0; f < Items.Count; f++)
        {
            var face = Items[f];
            var corners = new List<int>();
            foreach (int i in new[] { face.A, face.B, face.C, face.D })
            {
                if (i < 0 || i >= v.Count) { corners.Clear(); break; }
                if (corners.Count > 0 && (Same(corners[0], i) || Same(corners[corners.Count - 1], i))) continue;
                corners.Add(i);
            }
            if (corners.Count < 3) { removed++; continue; }
            faces.Add(corners.Count == 3 ? new MeshFace(corners[0], corners[1], corners[2]) : new MeshFace(corners[0], corners[1], corners[2], corners[3]));
            if (keepFN) normals.Add(_mesh.FN[f]);
        }
        Items.Clear(); Items.AddRange(faces);
        if (keepFN) { _mesh.FN.Clear(); _mesh.FN.AddRange(normals); }
        _mesh.Version++;
        return removed;
    }

    /// <summary>Splits each quad along its shorter diagonal; the second triangle is appended at the end.</summary>
    public bool ConvertQuadsToTriangles()
    {
        var v = _mesh.V;
        bool keepFN = _mesh.FN.Count == Items.Count;
        int count = Items.Count;
        for (int f = 0; f < count; f++)
        {
            var q = Items[f];
            if (!q.IsQuad || !q.IsValid(v.Count)) continue;
            double d0 = v[q.A].DistanceTo(v[q.C]), d1 = v[q.B].DistanceTo(v[q.D]);
            if (d0 <= d1)
            {
                Items[f] = new MeshFace(q.A, q.B, q.C);
                Items.Add(new MeshFace(q.A, q.C, q.D));
            }
            else
            {
                Items[f] = new MeshFace(q.A, q.B, q.D);
                Items.Add(new MeshFace(q.B, q.C, q.D));
            }
            if (keepFN) _mesh.FN.Add(_mesh.FN[f]);
        }
        _mesh.Version++;
        return true;
    }

    public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class MeshVertexNormalList
{
    private readonly Mesh _mesh;
    internal readonly List<Vector3f> Items = new List<Vector3f>();
    internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

    /// <summary>
    /// Per vertex: the unit normals of the faces using it, summed (last face first) and unitised; when they
    /// cancel, the first non-zero one of them. Not weighted by face area.
    /// </summary>
    public bool ComputeNormals()
    {
        var m = _mesh;
        if (m.F.Count == 0 || m.V.Count == 0) return false;
        m.FaceNormals.ComputeFaceNormals();
        var sum = new Vector3f[m.V.Count];
        var fallback = new Vector3f?[m.V.Count];
        for (int f = m.F.Count - 1; f >= 0; f--)
        {
            var face = m.F[f];
            if (!face.IsValid(m.V.Count)) continue;
            var fn = m.FN[f];
            foreach (int i in face.Corners())
            {
                sum[i] = sum[i] + fn;
                if (fallback[i] == null && fn.Length > 0.0) fallback[i] = fn;
            }
        }
        Items.Clear();
        for (int i = 0; i < sum.Length; i++)
        {
            var n = sum[i];
            if (!n.Unitize()) n = fallback[i] ?? Vector3f.Zero;
            Items.Add(n);
        }
        return true;
    }
}

public partial class MeshFaceNormalList
{
    private readonly Mesh _mesh;
    internal readonly List<Vector3f> Items = new List<Vector3f>();
    internal MeshFaceNormalList(Mesh mesh) { _mesh = mesh; }

    public int Count => Items.Count;

    /// <summary>Unit normal of each face from the cross product of its diagonals (zero when degenerate).</summary>
    public bool ComputeFaceNormals()
    {
        var m = _mesh;
        Items.Clear();
        foreach (var f in m.F)
        {
            var n = Vector3d.Zero;
            if (f.IsValid(m.V.Count))
            {
                n = Vector3d.CrossProduct(m.V[f.C] - m.V[f.A], m.V[f.D] - m.V[f.B]);
                if (!n.Unitize()) n = Vector3d.Zero;
            }
            Items.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
        }
        return m.F.Count > 0;
    }
}

public partial class MeshVertexColorList
{
    private readonly Mesh _mesh;
    internal readonly List<Color> Items = new List<Color>();
    internal MeshVertexColorList(Mesh mesh) { _mesh = mesh; }

    public Color this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    /// <summary>One colour per vertex; false when the count does not match the vertex count.</summary>
    public bool SetColors(Color[] colors)
    {
        if (colors == null || colors.Length != _mesh.V.Count) return false;
        Items.Clear();
        Items.AddRange(colors);
        return true;
    }
}

// Topology snapshot: topology vertices in order of first appearance, edges in order of first use by the faces.
internal sealed class MeshTopology
{
    internal readonly int Version;
    internal readonly List<Point3f> Positions = new List<Point3f>();
    internal readonly int[] VertexToTopo;
    internal readonly List<IndexPair> Edges = new List<IndexPair>();
    internal readonly List<List<int>> EdgeFaces = new List<List<int>>();

    internal MeshTopology(Mesh mesh)
    {
        Version = mesh.Version;
        var v = mesh.V;
        VertexToTopo = new int[v.Count];
        var byPosition = new Dictionary<(float, float, float), int>();
        for (int i = 0; i < v.Count; i++)
        {
            var key = (v[i].X + 0f, v[i].Y + 0f, v[i].Z + 0f);
            if (!byPosition.TryGetValue(key, out int t))
            {
                byPosition[key] = t = Positions.Count;
                Positions.Add(v[i]);
            }
            VertexToTopo[i] = t;
        }
        var edgeIndex = new Dictionary<(int, int), int>();
        for (int f = 0; f < mesh.F.Count; f++)
        {
            var face = mesh.F[f];
            if (face.IsValid(v.Count))
            {
                var c = face.Corners();
                for (int k = 0; k < c.Length; k++)
                {
                    int a = VertexToTopo[c[k]], b = VertexToTopo[c[(k + 1) % c.Length]];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    if (!edgeIndex.TryGetValue(key, out int e))
                    {
                        edgeIndex[key] = e = Edges.Count;
                        Edges.Add(new IndexPair(key.Item1, key.Item2));
                        EdgeFaces.Add(new List<int>());
                    }
                    EdgeFaces[e].Add(f);
                }
            }
        }
    }
}

public partial class MeshTopologyVertexList
{
    private readonly MeshTopology _t;
    internal MeshTopologyVertexList(MeshTopology topology) { _t = topology; }

    public int Count => _t.Positions.Count;
    public Point3f this[int topologyVertexIndex] => _t.Positions[topologyVertexIndex];
    public int TopologyVertexIndex(int vertexIndex) => _t.VertexToTopo[vertexIndex];
}

public partial class MeshTopologyEdgeList
{
    private readonly MeshTopology _t;
    internal MeshTopologyEdgeList(MeshTopology topology) { _t = topology; }

    public int Count => _t.Edges.Count;
    public int[] GetConnectedFaces(int topologyEdgeIndex) => _t.EdgeFaces[topologyEdgeIndex].ToArray();
}
