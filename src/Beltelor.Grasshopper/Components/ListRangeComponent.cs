/*
 * Cuts an inclusive sub-range A..B out of a list and outputs the items, the range as an interval,
 * and the list length. Any number sliders wired into Start and End are reset by reflection to span
 * 0 through count − 1. A negative End means the last item, and clamping keeps the range inside the
 * list and never reversed. An empty list yields only Count 0 and a warning.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Reflection;
using SysDrawing = System.Drawing;

namespace Beltelor.Grasshopper.Components
{
    public class ListRangeComponent : GH_Component
    {
        public ListRangeComponent()
            : base("Beltelor List Range", "Px-Range", "Select a sub-range from a list. Connected sliders auto-adapt to list length.", "Beltelor", "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("C9E5A3B2-74D6-4F8C-BA02-4F2C9D7E5B64");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("List", "L", "Input list of any type.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Start", "A", "Start index.", GH_ParamAccess.item, 0);
            // The default of −1 selects through the last item, so an untouched End covers the
            // whole tail of the list.
            pManager.AddIntegerParameter("End", "B", "End index (-1 = last).", GH_ParamAccess.item, -1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sub-List", "S", "Items from index A to B (inclusive).", GH_ParamAccess.list);
            pManager.AddIntervalParameter("Domain", "D", "Active range as an Interval {A, B}.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "N", "Total list length.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var items = new List<IGH_Goo>();
            int a = 0, b = -1;
            if (!DA.GetDataList(0, items)) return;
            DA.GetData(1, ref a);
            DA.GetData(2, ref b);

            int count = items.Count;
            if (count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Empty list.");
                DA.SetData(2, 0);
                return;
            }

            int maxIdx = count - 1;
            // Both sliders get the same range, so either one can reach any index.
            ModifySliders(Params.Input[1], 0, maxIdx);
            ModifySliders(Params.Input[2], 0, maxIdx);

            // Any negative End selects the last item, not only −1.
            if (b < 0) b = count - 1;

            // Start is clamped into [0, count − 1], then End into [Start, count − 1], so an End
            // below Start collapses the range to a single item. With 10 items, A = 7 and B = 3
            // gives [7..7], and A = 12 with B = −1 gives [9..9].
            a = Math.Max(0, Math.Min(a, count - 1));
            b = Math.Max(a, Math.Min(b, count - 1));

            var sub = new List<IGH_Goo>();
            // The upper bound is inclusive, so the sub-list holds b − a + 1 items, never fewer
            // than one.
            for (int i = a; i <= b; i++)
                sub.Add(items[i]);

            DA.SetDataList(0, sub);
            // The interval uses the clamped indices, so it always matches the items in the
            // sub-list.
            DA.SetData(1, new Interval(a, b));
            DA.SetData(2, count);
            Message = $"[{a}..{b}] / {count}";
        }

        /// <summary>
        /// Same reflection routine as in ListItemComponent. It finds sliders by type name, skips
        /// sources missing a member, and leaves a slider alone when its bounds already match.
        /// Otherwise it sets the new bounds, sets 0 decimal places, and calls FixDomain and
        /// FixValue when present.
        /// </summary>
        private static void ModifySliders(IGH_Param param, int min, int max)
        {
            if (param?.Sources == null) return;

            foreach (var src in param.Sources)
            {
                var srcType = src.GetType();
                if (srcType.Name != "GH_NumberSlider") continue;

                var sliderProp = srcType.GetProperty("Slider");
                if (sliderProp == null) continue;

                var slider = sliderProp.GetValue(src);
                if (slider == null) continue;

                var sliderType = slider.GetType();
                var minProp = sliderType.GetProperty("Minimum");
                var maxProp = sliderType.GetProperty("Maximum");
                var decProp = sliderType.GetProperty("DecimalPlaces");

                if (minProp == null || maxProp == null) continue;

                // Decimal bounds are truncated for the comparison, so 4.5 compares as 4.
                int currentMin = (int)(decimal)minProp.GetValue(slider);
                int currentMax = (int)(decimal)maxProp.GetValue(slider);

                if (currentMin == min && currentMax == max) continue;

                minProp.SetValue(slider, (decimal)min);
                maxProp.SetValue(slider, (decimal)max);
                decProp?.SetValue(slider, 0);

                var fixDomain = sliderType.GetMethod("FixDomain");
                var fixValue = sliderType.GetMethod("FixValue");
                fixDomain?.Invoke(slider, null);
                fixValue?.Invoke(slider, null);
            }
        }

        /// <summary>
        /// A new bitmap is decoded from the embedded base64 PNG each time the icon is requested.
        /// </summary>
        protected override SysDrawing.Bitmap Icon
        {
            get
            {
                var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAkklEQVR4nO1UUQ7AEAzVxXl2FsfhVjuGbxd6+5phtSFEJGvSpHj6Uq9KAMRI24Zmn0JgjLE9Ywo1CAHdDEDkWmvbM34QfLlwCjX44SLL3AEReXEAUCuOrSC8xK1rcL6Lckla7apGppuvRE7d8X4UEa0/KoZrEI0Kz8qQcS1YgmOfKAXl/kEJjq2gp63fRT/BfIIT02jaqhycb3sAAAAASUVORK5CYII="));
                return new SysDrawing.Bitmap(ms);
            }
        }
    }
}
