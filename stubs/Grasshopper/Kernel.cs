// Stand-in for Grasshopper's kernel (objects, parameters, document, solution); it does only what the plug-in and the host call.
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_DocumentContext { Open, Loaded, Close }

    [Flags]
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4 }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public interface IGH_DocumentObject
    {
        Guid ComponentGuid { get; }
        string Name { get; }
        string NickName { get; set; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
        void ExpireSolution(bool recompute);
        bool AppendMenuItems(ToolStripDropDown menu);
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; }
        bool Optional { get; set; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        void AddSource(IGH_Param source);
        GH_Structure<IGH_Goo> VolatileData { get; }
        GH_Structure<IGH_Goo> PersistentData { get; }
        void SetPersistentData(params object[] values);
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
        bool Locked { get; set; }
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    /// <summary>Everything placed in a document: description, attributes, expiry, menu and file I/O.</summary>
    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        private string _name, _nickName, _description, _category, _subCategory;
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;
        internal bool Expired = true;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            _name = name; _nickName = nickname; _description = description; _category = category; _subCategory = subCategory;
        }

        public abstract Guid ComponentGuid { get; }
        public virtual string Name { get => _name; set => _name = value; }
        public virtual string NickName { get => _nickName; set => _nickName = value; }
        public virtual string Description { get => _description; set => _description = value; }
        public virtual string Category { get => _category; set => _category = value; }
        public virtual string SubCategory { get => _subCategory; set => _subCategory = value; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        public virtual void CreateAttributes() => m_attributes = new GH_Attributes<IGH_DocumentObject>(this);

        public virtual GH_Document OnPingDocument() => Document;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        /// <summary>Marks this object and everything downstream out of date; with recompute a solution follows.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            var doc = OnPingDocument();
            if (doc == null) { Expired = true; return; }
            doc.Expire(this);
            if (recompute) doc.NewSolution(false);
        }

        public void OnDisplayExpired(bool redraw) => Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
        /// <summary>
        /// Records nothing in this stub; in Grasshopper it adds an undo record with this name to
        /// the document's undo history.
        /// </summary>
        public void RecordUndoEvent(string name) { }

        /// <summary>Runs this object's part of a solution (sources are solved already).</summary>
        internal virtual void ComputeData() { }
        internal virtual IEnumerable<IGH_Param> Inputs => Enumerable.Empty<IGH_Param>();

        public virtual bool AppendMenuItems(ToolStripDropDown menu) => false;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click = null, bool enabled = true, bool @checked = false)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        public static void Menu_AppendSeparator(ToolStrip menu) => menu.Items.Add(new ToolStripSeparator());

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetString("NickName", NickName);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            string nick = null;
            if (reader.TryGetString("NickName", ref nick)) NickName = nick;
            return true;
        }
    }

    /// <summary>What the solution needs of any parameter, whatever its goo type.</summary>
    internal interface IParamInternal
    {
        GH_DocumentObject Owner { get; }
        bool IsGeometry { get; }
        IGH_Goo Convert(object value);
        void CollectData(GH_Component owner);
    }

    /// <summary>A parameter holding goo of type T: persistent data, sources, and the data of the last solution.</summary>
    public class GH_Param<T> : GH_DocumentObject, IGH_Param, IParamInternal where T : class, IGH_Goo
    {
        internal GH_DocumentObject Owner;

        public GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
            Owner = this;
        }

        /// <summary>
        /// Every GH_Param&lt;T&gt; in this stub shares this one fixed Guid and can be created
        /// directly; in Grasshopper, GH_Param&lt;T&gt; is abstract and each parameter type has its
        /// own Guid.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7c1f5e3a-2b4d-4e8a-9f60-1d2c3b4a5e6f");
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public int SourceCount => Sources.Count;
        public GH_Structure<IGH_Goo> VolatileData { get; } = new GH_Structure<IGH_Goo>();
        public GH_Structure<IGH_Goo> PersistentData { get; } = new GH_Structure<IGH_Goo>();
        GH_DocumentObject IParamInternal.Owner => Owner;
        bool IParamInternal.IsGeometry => typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T));
        internal override IEnumerable<IGH_Param> Inputs => Sources;
        public override GH_Document OnPingDocument() => Owner == this ? Document : Owner.OnPingDocument();

        public void AddSource(IGH_Param source) { Sources.Add(source); Owner.ExpireSolution(false); }

        /// <summary>Values (plain or goo) as persistent data: a single tree keeps its paths, anything else goes to {0}.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            if (values.Length == 1 && values[0] is IGH_Structure tree)
            {
                foreach (var path in tree.Paths)
                {
                    PersistentData.EnsurePath(path);
                    foreach (var item in tree.get_Branch(path)) PersistentData.Append(GH_Convert.ToGoo(item), path);
                }
            }
            else
                foreach (var value in values) PersistentData.Append(GH_Convert.ToGoo(value), new GH_Path(0));
            Owner.ExpireSolution(false);
        }

        /// <summary>Turns a value into this parameter's goo, or null when it does not convert.</summary>
        IGH_Goo IParamInternal.Convert(object value)
        {
            if (value == null) return null;
            if (typeof(T) == typeof(IGH_Goo)) return GH_Convert.ToGoo(value);
            if (value is T same) return same;
            var goo = (T)Activator.CreateInstance(typeof(T));
            return goo.CastFrom(value) ? goo : null;
        }

        /// <summary>Gathers data from the sources (or the persistent data when nothing is wired) into VolatileData.</summary>
        void IParamInternal.CollectData(GH_Component owner)
        {
            VolatileData.Clear();
            foreach (var data in Sources.Count > 0 ? Sources.Select(s => s.VolatileData) : new[] { PersistentData })
                foreach (var path in data.Paths)
                {
                    VolatileData.EnsurePath(path);
                    foreach (var item in data.get_DataList(path))
                    {
                        var goo = ((IParamInternal)this).Convert(item);
                        if (item != null && goo == null)
                            owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {item.TypeName} to {typeof(T).Name.Replace("GH_", "")}");
                        VolatileData.Append(goo, path);
                    }
                }
        }

        internal override void ComputeData() => ((IParamInternal)this).CollectData(null);
    }

    namespace Parameters
    {
        public class Param_Integer : GH_Param<GH_Integer>
        {
            public Param_Integer(string name, string nickname, string description, GH_ParamAccess access)
                : base(name, nickname, description, "Params", "Primitive", access) { }

            public Dictionary<string, int> NamedValues { get; } = new Dictionary<string, int>();
            public void AddNamedValue(string name, int value) => NamedValues[name] = value;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    /// <summary>A component: registers its parameters, and solves once per solution over what its inputs collected.</summary>
    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(this, Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(this, Params.Output));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public bool Locked { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.Any(p => ((IParamInternal)p).IsGeometry);
        /// <summary>
        /// Always empty in this stub; Grasshopper's default is worked out from the geometry that
        /// the component previews.
        /// </summary>
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        internal override IEnumerable<IGH_Param> Inputs => Params.Input.SelectMany(p => p.Sources);

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        /// <summary>
        /// Both preview methods draw nothing by default in this stub; Grasshopper's defaults draw
        /// the geometry held in the component's outputs.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <summary>
        /// Only the component's own extra items are added here; Grasshopper's component menu also
        /// holds its standard entries, such as Preview, Enabled and Bake, around them.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>Writes the nickname and every input's persistent data.</summary>
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (int i = 0; i < Params.Input.Count; i++)
            {
                var data = Params.Input[i].PersistentData;
                var chunk = writer.CreateChunk("param_input", i);
                int n = 0;
                foreach (var path in data.Paths)
                    foreach (var goo in data.get_DataList(path))
                    {
                        string text = GH_Convert.ToText(goo);
                        if (text == null) continue;
                        chunk.SetString("path", n, path.ToString());
                        chunk.SetString("item", n++, text);
                    }
                chunk.SetInt32("count", n);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            for (int i = 0; i < Params.Input.Count; i++)
            {
                var chunk = reader.FindChunk("param_input", i);
                if (chunk == null) continue;
                var param = Params.Input[i];
                param.PersistentData.Clear();
                for (int n = 0; n < chunk.GetInt32("count"); n++)
                {
                    var path = new GH_Path(chunk.GetString("path", n).Trim('{', '}').Split(';').Select(int.Parse).ToArray());
                    param.PersistentData.Append(GH_Convert.FromText(chunk.GetString("item", n)), path);
                }
            }
            return true;
        }

        /// <summary>One solution of this component: clear, collect inputs, check them, solve.</summary>
        internal override void ComputeData()
        {
            _messages.Clear();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            foreach (var input in Params.Input) ((IParamInternal)input).CollectData(this);
            foreach (var input in Params.Input)
                if (!input.Optional && input.VolatileData.IsEmpty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    return;
                }
            // SolveInstance runs exactly once per solution here, whatever the inputs' access or
            // item counts; Grasshopper calls it once for each iteration of its data matching over
            // item and list inputs.
            try { SolveInstance(new DataAccess(this)); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
        }

        public class GH_InputParamManager
        {
            private readonly GH_Component _owner;
            private readonly List<IGH_Param> _list;

            internal GH_InputParamManager(GH_Component owner, List<IGH_Param> list) { _owner = owner; _list = list; }

            public IGH_Param this[int index] => _list[index];

            private int Add<T>(GH_Param<T> param, object @default) where T : class, IGH_Goo
            {
                param.Owner = _owner;
                if (@default is IEnumerable values && !(@default is string))
                    foreach (var v in values) param.PersistentData.Append(GH_Convert.ToGoo(v), new GH_Path(0));
                else if (@default != null)
                    param.PersistentData.Append(GH_Convert.ToGoo(@default), new GH_Path(0));
                _list.Add(param);
                return _list.Count - 1;
            }

            private int Add<T>(string name, string nickname, string description, GH_ParamAccess access, object @default) where T : class, IGH_Goo
                => Add(new GH_Param<T>(name, nickname, description, "Params", "Primitive", access), @default);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Number>(name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null)
                => Add(new Parameters.Param_Integer(name, nickname, description, access), @default);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_String>(name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Boolean>(name, nickname, description, access, @default);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Point>(name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Vector>(name, nickname, description, access, @default);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Plane>(name, nickname, description, access, @default);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Line>(name, nickname, description, access, @default);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Interval>(name, nickname, description, access, @default);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Colour>(name, nickname, description, access, @default);
            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Transform>(name, nickname, description, access, @default);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Curve>(name, nickname, description, access, @default);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<GH_Mesh>(name, nickname, description, access, @default);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access, object @default = null) => Add<IGH_Goo>(name, nickname, description, access, @default);
        }

        public class GH_OutputParamManager : GH_InputParamManager
        {
            internal GH_OutputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list) { }
        }

        /// <summary>Data access for the one iteration a solution runs.</summary>
        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _c;
            public DataAccess(GH_Component component) { _c = component; }

            private int Out(string name) => _c.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);

            private bool Get<T>(IGH_Goo goo, out T value)
            {
                value = default;
                if (goo == null) return false;
                if (goo is T same) { value = same; return true; }
                if (goo.CastTo(out value)) return true;
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
                {
                    var target = (IGH_Goo)Activator.CreateInstance(typeof(T));
                    if (target.CastFrom(goo)) { value = (T)target; return true; }
                }
                _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {goo.TypeName} » {typeof(T).Name}");
                return false;
            }

            public bool GetData<T>(int index, ref T destination)
            {
                // Always the first item of the whole input tree, because there is only one
                // iteration; in Grasshopper each iteration reads the item that its data matching
                // picks.
                var goo = _c.Params.Input[index].VolatileData.AllData(false).FirstOrDefault();
                if (!Get(goo, out T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                var data = _c.Params.Input[index].VolatileData;
                foreach (var goo in data.AllData(false))
                    if (goo == null) list.Add(default);   // an empty item stays in the list, as in Grasshopper
                    else if (Get(goo, out T value)) list.Add(value);
                return !data.IsEmpty;
            }

            public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
            {
                var data = _c.Params.Input[index].VolatileData;
                tree = new GH_Structure<T>();
                foreach (var path in data.Paths)
                {
                    tree.EnsurePath(path);
                    foreach (var goo in data.get_DataList(path))
                        tree.Append(Get(goo, out T value) ? value : default, path);
                }
                return true;
            }

            private void Put(int index, object value, GH_Path path)
            {
                var param = _c.Params.Output[index];
                var goo = ((IParamInternal)param).Convert(value);
                if (value != null && goo == null)
                    _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Output {param.NickName}: cannot convert {value.GetType().Name}");
                param.VolatileData.Append(goo, path);
            }

            public bool SetData(int index, object data)
            {
                _c.Params.Output[index].VolatileData.Clear();
                Put(index, data, new GH_Path(0));
                return true;
            }

            public bool SetData(string name, object data) => SetData(Out(name), data);

            public bool SetDataList(int index, IEnumerable data)
            {
                _c.Params.Output[index].VolatileData.Clear();
                _c.Params.Output[index].VolatileData.EnsurePath(new GH_Path(0));
                foreach (var item in data) Put(index, item, new GH_Path(0));
                return true;
            }

            public bool SetDataTree(int index, IGH_Structure tree)
            {
                var output = _c.Params.Output[index].VolatileData;
                output.Clear();
                foreach (var path in tree.Paths)
                {
                    output.EnsurePath(path);
                    foreach (var item in tree.get_Branch(path)) Put(index, item, path);
                }
                return true;
            }
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    /// <summary>What a plug-in says about itself.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual Bitmap Icon => null;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
    }

    /// <summary>The objects of a definition and the solution that runs over them.</summary>
    public class GH_Document
    {
        private bool _solving;

        public List<IGH_DocumentObject> Objects { get; } = new List<IGH_DocumentObject>();
        public string FilePath { get; set; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(FilePath);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj.Attributes == null) obj.CreateAttributes();
            ((GH_DocumentObject)obj).Document = this;
            ((GH_DocumentObject)obj).Expired = true;
            Objects.Insert(index < 0 || index > Objects.Count ? Objects.Count : index, obj);
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Expires the object and everything fed by it.</summary>
        internal void Expire(GH_DocumentObject obj)
        {
            if (obj.Expired) return;
            obj.Expired = true;
            if (obj is GH_Component c) foreach (var output in c.Params.Output) output.VolatileData.Clear();
            foreach (GH_DocumentObject other in Objects)
                if (other.Inputs.Any(s => ((IParamInternal)s).Owner == obj)) Expire(other);
        }

        /// <summary>Solves every expired object, sources before the objects they feed.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (_solving) return;
            if (expireAllObjects) foreach (GH_DocumentObject obj in Objects) obj.Expired = true;
            _solving = true;
            try { foreach (GH_DocumentObject obj in Objects.ToList()) Solve(obj); }
            finally { _solving = false; }
        }

        private void Solve(GH_DocumentObject obj)
        {
            if (!obj.Expired) return;
            obj.Expired = false;
            foreach (var source in obj.Inputs) Solve(((IParamInternal)source).Owner);
            obj.ComputeData();
        }

        /// <summary>After the delay, on the UI thread: the callback, then a new solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // Each call starts its own timer, so two calls give two callbacks and two solutions;
            // Grasshopper keeps a single pending schedule and uses the earliest requested time.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, delay) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                callback?.Invoke(this);
                NewSolution(false);
            };
            timer.Start();
        }
    }
}
