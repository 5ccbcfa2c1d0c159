// Stand-in for Grasshopper's data trees; it does only what the plug-in and the host call.
using System.Collections;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}.</summary>
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is not null && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>What outputs accept as a tree: paths, each with its list of items.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
    }

    /// <summary>A tree of goo, kept sorted by path.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => _branches.Keys;
        public IList<List<T>> Branches => _branches.Values;
        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches.Add(path, branch = new List<T>());
            return branch;
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public bool PathExists(GH_Path path) => _branches.ContainsKey(path);
        public IList get_Branch(GH_Path path) => get_DataList(path);
        public List<T> get_DataList(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => _branches.Values.SelectMany(b => b).Where(g => g != null || !skipNulls).Cast<IGH_Goo>();
        public void Clear() => _branches.Clear();
    }
}

namespace Grasshopper
{
    /// <summary>A tree of plain values, as scripts and components build them.</summary>
    public class DataTree<T> : IGH_Structure
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new SortedList<GH_Path, List<T>>();

        public IList<GH_Path> Paths => _branches.Keys;
        public int BranchCount => _branches.Count;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches.Add(path, branch = new List<T>());
            return branch;
        }

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : null;
        public List<T> Branch(int index) => _branches.Values[index];
        IList IGH_Structure.get_Branch(GH_Path path) => Branch(path);
    }
}
