// Stand-in for GH_IO (Grasshopper's file chunks); it does only what the plug-in and the host call.
using System.Globalization;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetString(string name, int index, string value);
        void SetInt32(string name, int value);
        void SetBoolean(string name, bool value);
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
    }

    public interface GH_IReader
    {
        bool ItemExists(string name);
        string GetString(string name);
        string GetString(string name, int index);
        int GetInt32(string name);
        bool GetBoolean(string name);
        bool TryGetString(string name, ref string value);
        bool TryGetInt32(string name, ref int value);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
    }

    /// <summary>A named chunk of items and child chunks; items are kept as invariant text.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name, int index = -1) { Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }
        public IList<GH_Chunk> Chunks => _chunks;

        private static string Key(string name, int index) => index < 0 ? name : name + "[" + index + "]";
        private static string Text(IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);

        public void SetString(string name, string value) => _items[name] = value;
        public void SetString(string name, int index, string value) => _items[Key(name, index)] = value;
        public void SetInt32(string name, int value) => _items[name] = Text(value);
        public void SetBoolean(string name, bool value) => _items[name] = value.ToString();
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);

        public GH_IWriter CreateChunk(string name, int index)
        {
            var chunk = new GH_Chunk(name, index);
            _chunks.Add(chunk);
            return chunk;
        }

        public bool ItemExists(string name) => _items.ContainsKey(name);
        public string GetString(string name) => _items[name];
        public string GetString(string name, int index) => _items[Key(name, index)];
        public int GetInt32(string name) => int.Parse(_items[name], CultureInfo.InvariantCulture);
        public bool GetBoolean(string name) => bool.Parse(_items[name]);

        public bool TryGetString(string name, ref string value)
        {
            if (!ItemExists(name)) return false;
            value = GetString(name);
            return true;
        }

        public bool TryGetInt32(string name, ref int value)
        {
            if (!ItemExists(name)) return false;
            value = GetInt32(name);
            return true;
        }

        public GH_IReader FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        internal XElement ToXml() => new XElement("chunk", new XAttribute("name", Name), new XAttribute("index", Index),
            _items.Select(i => new XElement("item", new XAttribute("name", i.Key), i.Value)), _chunks.Select(c => c.ToXml()));

        internal static GH_Chunk FromXml(XElement e)
        {
            var chunk = new GH_Chunk((string)e.Attribute("name"), (int)e.Attribute("index"));
            foreach (var item in e.Elements("item")) chunk._items[(string)item.Attribute("name")] = item.Value;
            foreach (var child in e.Elements("chunk")) chunk._chunks.Add(FromXml(child));
            return chunk;
        }
    }

    /// <summary>A file's worth of chunks under one top-level node, written and read as XML.</summary>
    public class GH_Archive
    {
        public GH_Chunk GetRootNode { get; private set; }

        public GH_Chunk CreateTopLevelNode(string name) => GetRootNode = new GH_Chunk(name);
        /// <summary>
        /// The XML written here uses chunk and item elements and stores every item as text. This is
        /// not the layout of GH_IO's own .ghx archives, so text written by one does not load in the
        /// other.
        /// </summary>
        public string Serialize_Xml() => new XDocument(GetRootNode.ToXml()).ToString();

        /// <summary>
        /// This stub never answers false. Malformed text throws from XDocument.Parse instead,
        /// whereas GH_IO's archive reports a failed read by returning false.
        /// </summary>
        public bool Deserialize_Xml(string xml)
        {
            GetRootNode = GH_Chunk.FromXml(XDocument.Parse(xml).Root);
            return true;
        }
    }
}
