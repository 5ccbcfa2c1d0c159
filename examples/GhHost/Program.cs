// Does Grasshopper's part for the plug-in (see README.md, "The host example"): loads the built plug-in, places, wires and solves
// the components a small definition names, and prints what they give back.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GhHost
{
    /// <summary>
    /// Runs a small command script against Grasshopper objects, one command per line. All state
    /// lives in the static fields below and is shared by every command, so the order of lines
    /// matters: objects must be added before they are set, wired or shown, and "solve" must come
    /// before "show" for outputs to hold data.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used for every number the host parses or prints, so a script and its output read the
        /// same whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The types that "add" and "open" can create. Main appends every concrete document object
        /// type the plug-in exports, and lookups take the first match in this order.
        /// </summary>
        private static readonly List<Type> Types = new List<Type> { typeof(GH_BooleanToggle), typeof(GH_ValueList) };
        /// <summary>
        /// Filled through RhinoApp.UiThreadHook from any thread; the queued actions run only on the
        /// main thread during a "wait" command.
        /// </summary>
        private static readonly ConcurrentQueue<Action> UiQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// Not readonly because "open" replaces it with a fresh document.
        /// </summary>
        private static GH_Document _doc = new GH_Document();
        /// <summary>
        /// Maps script ids to objects. "add" with an id already in use overwrites the entry, and
        /// "open" clears and refills it.
        /// </summary>
        private static readonly Dictionary<string, IGH_DocumentObject> Ids = new Dictionary<string, IGH_DocumentObject>();

        /// <summary>
        /// Windows Forms menus, controls and the canvas used by "click" and "menu" need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            Thread.CurrentThread.CurrentCulture = Inv;
            // From here on, anything the plug-in hands to the UI thread waits in UiQueue until a
            // "wait" command pumps it.
            Rhino.RhinoApp.UiThreadHook = UiQueue.Enqueue;
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Beltelor.Grasshopper.dll"));
            // Only non-abstract types that are document objects, so both "list" and "add" can
            // instantiate them with Activator.
            var components = plugin.GetExportedTypes().Where(t => !t.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(t)).ToList();
            Types.AddRange(components);
            // The single argument "list" prints the plug-in's assembly info and each component
            // instead of running a script.
            if (args.Length == 1 && args[0] == "list")
            {
                // Takes the first exported GH_AssemblyInfo subclass; First throws if the plug-in
                // has none.
                var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetExportedTypes().First(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
                Console.WriteLine($"{info.Name}  {info.Id}  {info.Description}");
                foreach (var obj in components.Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)))
                    Console.WriteLine($"  {obj.Name} ({obj.NickName})  {obj.Category}/{obj.SubCategory}");
                return 0;
            }
            // The script comes from the file named by the first argument or else from standard
            // input; a '\r' left by the '\n' split is removed by the Trim below.
            var lines = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
            foreach (var raw in lines)
            {
                // Everything after the first '#' is dropped, including a '#' inside a quoted
                // value, and blank lines are skipped.
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                // The first failing line stops the script: it prints "! line: message" and the
                // process exits with 1.
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine($"! {line}: {ex.Message}"); return 1; }
            }
            return 0;
        }

        private static void Run(string line)
        {
            // At most three parts, so the value keeps its inner spaces: "set a.Points [1, 2]"
            // gives "set", "a.Points" and "[1, 2]".
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string cmd = parts[0], target = parts.Length > 1 ? parts[1] : null, rest = parts.Length > 2 ? parts[2].Trim() : null;
            switch (cmd)
            {
                case "add":
                    // Creates a throwaway instance of each candidate type to compare its NickName
                    // with the last word; First throws if none matches.
                    var type = Types.First(t => ((IGH_DocumentObject)Activator.CreateInstance(t)).NickName == rest);
                    var added = (IGH_DocumentObject)Activator.CreateInstance(type);
                    Ids[target] = added;
                    _doc.AddObject(added, false);
                    break;
                case "set":
                    var input = Input(target);
                    var value = new ValueParser(rest).Value();
                    // A bracketed list becomes several persistent values on the input; anything
                    // else becomes one value.
                    if (value is List<object> list) input.SetPersistentData(list.ToArray());
                    else input.SetPersistentData(value);
                    break;
                case "wire":
                    // "wire a.In b.Out" makes b's output a source of a's input; a bare id on
                    // either side means that object is itself a parameter.
                    Input(target).AddSource(Output(rest));
                    break;
                case "pick":
                    // Without a dot the target is a toggle's id and the value must be "true" or
                    // "false"; with a dot it names an input whose first value-list source is
                    // driven instead.
                    if (!target.Contains('.'))
                    {
                        var toggle = (GH_BooleanToggle)Ids[target];
                        toggle.Value = bool.Parse(rest);
                        // Passing false only marks the toggle expired, so its new value reaches
                        // downstream objects at the next "solve".
                        toggle.ExpireSolution(false);
                        break;
                    }
                    var valueList = Input(target).Sources.OfType<GH_ValueList>().First();
                    // Quotes around the item name are stripped, so both Blue and "Blue" select an
                    // item named Blue.
                    int item = valueList.ListItems.FindIndex(i => i.Name == rest.Trim('"'));
                    if (item < 0) throw new ArgumentException("the value list has no item " + rest);
                    valueList.SelectItem(item);
                    break;
                case "solve":
                    // Passing true expires every object before solving, so the whole definition
                    // recomputes.
                    _doc.NewSolution(true);
                    break;
                case "show":
                    Show(target, Ids[target]);
                    break;
                case "click":
                    var attributes = Ids[target].Attributes;
                    // Layout first, so Bounds reflect the object's current parameters before the
                    // click point is taken from them.
                    attributes.PerformLayout();
                    // Aims at the horizontal centre, 11 units above the bottom edge; for bounds at
                    // X 0, width 120 and bottom 40 this gives (60, 29).
                    var at = new System.Drawing.PointF(attributes.Bounds.X + attributes.Bounds.Width / 2, attributes.Bounds.Bottom - 11);
                    var canvas = new GH_Canvas();
                    // A down followed by an up at the same point on a throwaway canvas stands in
                    // for one left click.
                    attributes.RespondToMouseDown(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, at));
                    attributes.RespondToMouseUp(canvas, new GH_CanvasMouseEvent(MouseButtons.Left, at));
                    break;
                case "menu":
                    var menu = new ToolStripDropDown();
                    Ids[target].AppendMenuItems(menu);
                    // With no item name the whole menu tree is printed; otherwise the first item
                    // at any depth whose trimmed text matches is clicked, and First throws if none
                    // does.
                    if (rest == null) PrintMenu(menu.Items, "  ");
                    else MenuItems(menu.Items).First(i => i.Text.Trim() == rest).PerformClick();
                    break;
                case "wait":
                    // Seconds are parsed with the invariant culture; until the time is up the loop
                    // runs queued UI actions and Windows Forms messages every 10 ms.
                    var end = DateTime.Now.AddSeconds(double.Parse(target, Inv));
                    while (DateTime.Now < end)
                    {
                        while (UiQueue.TryDequeue(out var action)) action();
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    break;
                case "save":
                    // Relative paths are resolved against the current directory.
                    Save(Path.GetFullPath(target));
                    break;
                case "open":
                    Open(Path.GetFullPath(target));
                    break;
                default:
                    throw new ArgumentException("unknown command " + cmd);
            }
        }

        private static IGH_Param Input(string target)
        {
            var (obj, name) = Split(target);
            // "id.Name" picks a component input by Name or NickName; a bare id returns the object
            // itself, and the cast throws if it is not a parameter.
            return obj is IGH_Component c ? c.Params.Input.First(p => p.Name == name || p.NickName == name) : (IGH_Param)obj;
        }

        private static IGH_Param Output(string target)
        {
            var (obj, name) = Split(target);
            return obj is IGH_Component c ? c.Params.Output.First(p => p.Name == name || p.NickName == name) : (IGH_Param)obj;
        }

        private static (IGH_DocumentObject, string) Split(string target)
        {
            int dot = target.IndexOf('.');
            // Splits at the first dot only, so a parameter name may itself contain dots.
            return dot < 0 ? (Ids[target], null) : (Ids[target.Substring(0, dot)], target.Substring(dot + 1));
        }

        /// <summary>
        /// Flattens the menu depth-first, each item before its own sub-items, so a parent name wins
        /// over a child with the same text.
        /// </summary>
        private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items) =>
            items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(MenuItems(i.DropDownItems)));

        private static void PrintMenu(ToolStripItemCollection items, string indent)
        {
            foreach (ToolStripItem item in items)
            {
                // Separators print as "----", and each menu level is indented two more spaces than
                // its parent.
                if (item is ToolStripSeparator) { Console.WriteLine(indent + "----"); continue; }
                var menuItem = (ToolStripMenuItem)item;
                Console.WriteLine(indent + menuItem.Text + (menuItem.Enabled ? "" : "  (disabled)") + (menuItem.Checked ? "  (checked)" : ""));
                PrintMenu(menuItem.DropDownItems, indent + "  ");
            }
        }

        /// <summary>
        /// Prints a header, then for a GH_Component its message and runtime messages at every
        /// level, then each output's volatile data branch by branch, then preview draw calls and
        /// enabled conduits.
        /// </summary>
        private static void Show(string id, IGH_DocumentObject obj)
        {
            Console.WriteLine($"== {id} ({obj.NickName})");
            // A standalone parameter is listed as its own single output.
            var outputs = obj is IGH_Component c ? c.Params.Output : new List<IGH_Param> { (IGH_Param)obj };
            if (obj is GH_Component component)
            {
                if (!string.IsNullOrEmpty(component.Message)) Console.WriteLine("message: " + component.Message);
                foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                    foreach (var message in component.RuntimeMessages(level))
                        Console.WriteLine($"{level}: {message}");
            }
            foreach (var output in outputs)
            {
                Console.WriteLine($"{output.Name}:");
                foreach (var path in output.VolatileData.Paths)
                {
                    var branch = output.VolatileData.get_DataList(path);
                    Console.WriteLine($"  {path} ({branch.Count})");
                    // Multi-line text is indented under its branch and trailing whitespace is
                    // trimmed.
                    foreach (var goo in branch) Console.WriteLine("    " + Text(goo).Replace("\n", "\n    ").TrimEnd());
                }
            }
            // Only a preview-capable component that is not hidden is drawn; the mesh and wire
            // passes share one pipeline, so "drew:" lists both in that order, or says nothing.
            if (obj is GH_Component drawn && drawn.IsPreviewCapable && !drawn.Hidden)
            {
                var display = new Rhino.Display.DisplayPipeline();
                drawn.DrawViewportMeshes(new Preview { Display = display });
                drawn.DrawViewportWires(new Preview { Display = display });
                var calls = display.TakeCalls();
                Console.WriteLine("drew:" + (calls.Length == 0 ? " nothing" : ""));
                foreach (var call in calls) Console.WriteLine("  " + call);
            }
            // Enabled conduits draw into their own fresh pipeline, and each of their calls is
            // printed with a "conduit:" prefix.
            var conduits = new Rhino.Display.DisplayPipeline();
            Rhino.Display.DisplayConduit.DrawEnabled(conduits);
            foreach (var call in conduits.TakeCalls()) Console.WriteLine("  conduit: " + call);
        }

        /// <summary>
        /// The minimal preview arguments the draw calls receive: only Display is set.
        /// </summary>
        private sealed class Preview : IGH_PreviewArgs
        {
            public Rhino.Display.DisplayPipeline Display { get; set; }
        }

        /// <summary>
        /// Rounds to six decimals so floating noise does not show: 0.1 + 0.2 prints as 0.3.
        /// </summary>
        private static string N(double x) => Math.Round(x, 6).ToString(Inv);
        private static string P(Point3d p) => $"({N(p.X)}, {N(p.Y)}, {N(p.Z)})";
        private static string V(Vector3d v) => $"({N(v.X)}, {N(v.Y)}, {N(v.Z)})";

        private static string Text(IGH_Goo goo)
        {
            switch (goo)
            {
                case null: return "<null>";
                case GH_Number n: return N(n.Value);
                case GH_Integer i: return i.Value.ToString(Inv);
                case GH_Boolean b: return b.Value ? "true" : "false";
                // An empty string is printed as "" so it stays visible; trailing whitespace is
                // trimmed.
                case GH_String s: return s.Value.Length == 0 ? "\"\"" : s.Value.TrimEnd();
                case GH_Point p: return "point " + P(p.Value);
                case GH_Vector v: return "vector " + V(v.Value);
                case GH_Plane pl: return $"plane origin {P(pl.Value.Origin)} X {V(pl.Value.XAxis)} Y {V(pl.Value.YAxis)} Z {V(pl.Value.ZAxis)}";
                case GH_Interval iv: return $"interval {N(iv.Value.T0)} to {N(iv.Value.T1)}";
                case GH_Mesh m:
                    var box = m.Value.GetBoundingBox(true);
                    return $"mesh {m.Value.Vertices.Count} vertices, {m.Value.Faces.Count} faces, box {P(box.Min)} to {P(box.Max)}";
                case GH_Curve cv:
                    cv.Value.TryGetPolyline(out var polyline);
                    // The point count is that of the polyline form, and 0 when the curve is not a
                    // polyline.
                    return $"curve {polyline?.Count ?? 0} points, length {N(cv.Value.GetLength())}, {(cv.Value.IsClosed ? "closed" : "open")}";
                // Other types fall back to their type name followed by their own ToString.
                default: return goo.TypeName + " " + goo;
            }
        }

        /// <summary>Every object: the host's id, its type (ComponentGuid), its wires, and what it writes itself.</summary>
        private static void Save(string file)
        {
            // One "Object" chunk per document object in document order; its index k is what other
            // objects' wires refer to, so Open must keep the same order.
            var archive = new GH_Archive();
            var root = archive.CreateTopLevelNode("Definition");
            var objects = _doc.Objects;
            for (int k = 0; k < objects.Count; k++)
            {
                var obj = objects[k];
                var chunk = root.CreateChunk("Object", k);
                // Objects without a script id are saved as "#k" and stay unnamed after Open.
                chunk.SetString("Id", Ids.FirstOrDefault(e => e.Value == obj).Key ?? "#" + k);
                chunk.SetString("ComponentGuid", obj.ComponentGuid.ToString());
                var inputs = obj is IGH_Component c ? c.Params.Input : new List<IGH_Param> { (IGH_Param)obj };
                int n = 0;
                for (int i = 0; i < inputs.Count; i++)
                    foreach (var source in inputs[i].Sources)
                    {
                        // The source is either a standalone parameter in the document or an output
                        // of some component in it; First throws if neither holds.
                        var owner = objects.First(o => o == source || (o is IGH_Component oc && oc.Params.Output.Contains(source)));
                        int outIndex = owner is IGH_Component sc ? sc.Params.Output.IndexOf(source) : -1;
                        // Each wire is "input|source object|output"; the output is -1 when the
                        // source is a standalone parameter. A wire from output 1 of object 0 into
                        // input 2 is "2|0|1".
                        chunk.SetString("Wire", n++, $"{i}|{objects.IndexOf(owner)}|{outIndex}");
                    }
                chunk.SetInt32("WireCount", n);
                // Each object writes its own settings into a "Data" sub-chunk that Open hands back
                // to Read.
                obj.Write(chunk.CreateChunk("Data"));
            }
            File.WriteAllText(file, archive.Serialize_Xml());
            _doc.FilePath = file;
        }

        /// <summary>Fresh objects read back, wired, then added to a new document.</summary>
        private static void Open(string file)
        {
            var archive = new GH_Archive();
            // Builds fresh objects by ComponentGuid, then reads data and wires by index before any
            // are added to the new document, and only then tells each object it was loaded.
            archive.Deserialize_Xml(File.ReadAllText(file));
            var chunks = archive.GetRootNode.Chunks;
            var objects = chunks.Select(ch => (IGH_DocumentObject)Activator.CreateInstance(
                Types.First(t => ((IGH_DocumentObject)Activator.CreateInstance(t)).ComponentGuid.ToString() == ch.GetString("ComponentGuid")))).ToList();
            // Ids and the document are replaced only after every object has been created, so a
            // missing type leaves the previous state untouched.
            Ids.Clear();
            _doc = new GH_Document { FilePath = file };
            for (int k = 0; k < chunks.Count; k++)
            {
                // Data is read before wiring, so the inputs and outputs that the wire indices
                // point to exist as the saved object had them.
                objects[k].Read(chunks[k].FindChunk("Data"));
                for (int n = 0; n < chunks[k].GetInt32("WireCount"); n++)
                {
                    // Splits "input|source object|output" back into three numbers; the source
                    // object is found by its position among the root chunks.
                    var wire = chunks[k].GetString("Wire", n).Split('|').Select(int.Parse).ToArray();
                    var source = objects[wire[1]];
                    var input = objects[k] is IGH_Component c ? c.Params.Input[wire[0]] : (IGH_Param)objects[k];
                    // An output index of -1 never reaches Params.Output, because the source is
                    // then a standalone parameter and is used itself.
                    input.AddSource(source is IGH_Component sc ? sc.Params.Output[wire[2]] : (IGH_Param)source);
                }
                string id = chunks[k].GetString("Id");
                // Ids starting with "#" mark objects saved without a script id.
                if (!id.StartsWith("#")) Ids[id] = objects[k];
            }
            foreach (var obj in objects) _doc.AddObject(obj, false);
            // Objects are told of the load only after all of them are in the document.
            foreach (var obj in objects) obj.DocumentContextChanged(_doc, GH_DocumentContext.Loaded);
        }

        /// <summary>The values of README.md's host section: numbers, text, geometry, lists and trees.</summary>
        private sealed class ValueParser
        {
            private readonly string _s;
            private int _i;

            public ValueParser(string s) { _s = s; }

            /// <summary>
            /// Skips whitespace before every token and returns '\0' at the end of the text.
            /// </summary>
            private char Peek()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
                return _i < _s.Length ? _s[_i] : '\0';
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw new FormatException($"'{c}' expected at {_i} in {_s}");
                _i++;
            }

            public object Value()
            {
                char c = Peek();
                if (c == '"')
                {
                    // Quoted text has no escapes; it ends at the next double quote.
                    int end = _s.IndexOf('"', _i + 1);
                    string text = _s.Substring(_i + 1, end - _i - 1);
                    _i = end + 1;
                    return text;
                }
                if (c == '[') return Items(']');
                if (char.IsLetter(c))
                {
                    int start = _i;
                    while (_i < _s.Length && char.IsLetter(_s[_i])) _i++;
                    string name = _s.Substring(start, _i - start);
                    // true and false are the only bare words; any other word must be followed by
                    // '(' and names a constructor or a tree.
                    if (name == "true" || name == "false") return name == "true";
                    Expect('(');
                    return name == "tree" ? Tree() : Make(name, Groups());
                }
                int from = _i;
                while (_i < _s.Length && "+-.0123456789eE".IndexOf(_s[_i]) >= 0) _i++;
                string number = _s.Substring(from, _i - from);
                if (int.TryParse(number, NumberStyles.Integer, Inv, out int integer)) return integer;
                return double.Parse(number, Inv);
            }

            private List<object> Items(char close)
            {
                Expect('[');
                var items = new List<object>();
                // Commas between items are optional and a trailing comma is accepted.
                while (Peek() != close)
                {
                    items.Add(Value());
                    if (Peek() == ',') _i++;
                }
                _i++;
                return items;
            }

            /// <summary>Arguments up to ')': groups split by ';', values split by ','.</summary>
            private List<List<object>> Groups()
            {
                // Starts with one empty group, so "pt(1, 2, 3)" gives [[1, 2, 3]] and
                // "polyline(0,0,0; 1,0,0)" gives two groups of three.
                var groups = new List<List<object>> { new List<object>() };
                while (Peek() != ')')
                {
                    groups[groups.Count - 1].Add(Value());
                    if (Peek() == ',') _i++;
                    else if (Peek() == ';') { _i++; groups.Add(new List<object>()); }
                }
                _i++;
                return groups;
            }

            private Grasshopper.DataTree<object> Tree()
            {
                var tree = new Grasshopper.DataTree<object>();
                // Each branch is a path in braces followed by a list: "tree({0;1}[1, 2] {0;2}[3])"
                // puts 1 and 2 at {0;1} and 3 at {0;2}.
                while (Peek() == '{')
                {
                    int end = _s.IndexOf('}', _i);
                    var path = new GH_Path(_s.Substring(_i + 1, end - _i - 1).Split(';').Select(x => int.Parse(x.Trim(), Inv)).ToArray());
                    _i = end + 1;
                    tree.AddRange(Items(']'), path);
                }
                Expect(')');
                return tree;
            }

            private static object Make(string name, List<List<object>> groups)
            {
                // Only the first group is read as numbers; a string counts as 0.0, so mesh("file")
                // does not throw here.
                var d = groups[0].Select(x => x is string ? 0.0 : Convert.ToDouble(x, Inv)).ToArray();
                switch (name)
                {
                    case "pt": return new Point3d(d[0], d[1], d[2]);
                    case "vec": return new Vector3d(d[0], d[1], d[2]);
                    case "plane":
                        // Three numbers move the world XY plane to that origin; nine give the
                        // origin, the X direction and the Y direction.
                        if (d.Length == 3) { var plane = Plane.WorldXY; plane.Origin = new Point3d(d[0], d[1], d[2]); return plane; }
                        return new Plane(new Point3d(d[0], d[1], d[2]), new Vector3d(d[3], d[4], d[5]), new Vector3d(d[6], d[7], d[8]));
                    case "interval": return new Interval(d[0], d[1]);
                    // Channels are truncated to int; the result is fully opaque.
                    case "color": return System.Drawing.Color.FromArgb((int)d[0], (int)d[1], (int)d[2]);
                    // The first value is a file path, resolved against the current directory.
                    case "mesh": return Beltelor.Core.IO.MeshLoader.Load(Path.GetFullPath((string)groups[0][0]));
                    case "polyline":
                        // Each ';'-separated group is one point of the polyline.
                        return new PolylineCurve(groups.Select(g => g.Select(x => Convert.ToDouble(x, Inv)).ToArray()).Select(p => new Point3d(p[0], p[1], p[2])));
                    case "box":
                        var mesh = new Mesh();
                        // box(x0, y0, z0, x1, y1, z1): bit 0 of k picks the x, bit 1 the y and bit
                        // 2 the z, so vertex 5 (binary 101) is (x1, y0, z1).
                        for (int k = 0; k < 8; k++) mesh.Vertices.Add(d[(k & 1) == 0 ? 0 : 3], d[(k & 2) == 0 ? 1 : 4], d[(k & 4) == 0 ? 2 : 5]);
                        // Twelve triangles, two per side of the box; the first two join vertices 0
                        // to 3, the side at z0.
                        var f = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
                        for (int k = 0; k < f.Length; k += 3) mesh.Faces.AddFace(f[k], f[k + 1], f[k + 2]);
                        mesh.Normals.ComputeNormals();
                        return mesh;
                    default: throw new FormatException("unknown value " + name);
                }
            }
        }
    }
}
