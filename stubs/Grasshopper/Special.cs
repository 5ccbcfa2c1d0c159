// Stand-in for Grasshopper's special objects (value list, toggle, slider); it does only what the plug-in and the host call.
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>One entry of a value list; its value is its expression evaluated.</summary>
    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>A quoted string gives text, a number a number, true/false a boolean.</summary>
        public IGH_Goo Value
        {
            // Here, only a quoted string, true or false, or a plain number gives a value. Any
            // other expression, such as arithmetic or a named constant, gives null, whereas
            // Grasshopper's value list evaluates the expression.
            get
            {
                string e = Expression.Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                if (bool.TryParse(e, out bool b)) return new GH_Boolean(b);
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_Number(d);
                return null;
            }
        }
    }

    /// <summary>A drop-down list whose selected item is its output.</summary>
    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("a3b5c7d9-1e2f-4a6b-8c0d-2e4f6a8b0c1d");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected) ?? ListItems.FirstOrDefault();

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
            ExpireSolution(false);
        }

        internal override void ComputeData()
        {
            VolatileData.Clear();
            var item = FirstSelectedItem;
            if (item != null) VolatileData.Append(item.Value, new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ItemCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                writer.SetString("Name", i, ListItems[i].Name);
                writer.SetString("Expression", i, ListItems[i].Expression);
                writer.SetString("Selected", i, ListItems[i].Selected.ToString());
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ListItems.Clear();
            for (int i = 0; i < reader.GetInt32("ItemCount"); i++)
                ListItems.Add(new GH_ValueListItem(reader.GetString("Name", i), reader.GetString("Expression", i)) { Selected = bool.Parse(reader.GetString("Selected", i)) });
            return true;
        }
    }

    /// <summary>A true/false switch whose value is its output.</summary>
    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("5e0b22ab-f3aa-4cc2-8329-7e548bb9a58b");
        public bool Value { get; set; }

        internal override void ComputeData()
        {
            VolatileData.Clear();
            VolatileData.Append(new GH_Boolean(Value), new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("ToggleValue", Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            Value = reader.GetBoolean("ToggleValue");
            return true;
        }
    }

    /// <summary>A number slider: its value kept within its domain and rounded to its decimal places.</summary>
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("6b1e8f2c-4d3a-4c5b-9e7f-0a1b2c3d4e5f");
        /// <summary>
        /// This slider adds nothing to Write or Read, so its domain, value and decimal places are
        /// not kept in a chunk. Grasshopper's slider saves them with the file.
        /// </summary>
        public SliderBase Slider { get; } = new SliderBase();

        internal override void ComputeData()
        {
            VolatileData.Clear();
            VolatileData.Append(new GH_Number((double)Slider.Value), new GH_Path(0));
        }

        public class SliderBase
        {
            public decimal Minimum { get; set; }
            public decimal Maximum { get; set; } = 10;
            public decimal Value { get; set; }
            public int DecimalPlaces { get; set; } = 3;

            public void FixDomain() { if (Maximum < Minimum) (Minimum, Maximum) = (Maximum, Minimum); }
            public void FixValue() => Value = Math.Round(Math.Max(Minimum, Math.Min(Maximum, Value)), DecimalPlaces);
        }
    }
}
