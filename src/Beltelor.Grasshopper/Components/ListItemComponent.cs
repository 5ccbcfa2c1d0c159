/*
 * Picks one item from a list by index, clamps the index into range, and reports the list length.
 * Before clamping, it uses reflection to reach any number slider wired into Index and resets that
 * slider's range to 0 through count − 1 with whole-number steps, so the slider follows the list as
 * it grows or shrinks. An empty list yields only Count 0 and a warning.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Reflection;
using SysDrawing = System.Drawing;

namespace Beltelor.Grasshopper.Components
{
    public class ListItemComponent : GH_Component
    {
        public ListItemComponent()
            : base("Beltelor List Item", "Px-Item", "Pick a single item from a list. Connected slider auto-adapts to list length.", "Beltelor", "Utilities")
        { }

        public override Guid ComponentGuid => new Guid("D0F6B4C3-85E7-4A9D-CB13-5G3D0E8F6C75".Replace("G", "A"));

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("List", "L", "Input list of any type.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Index", "i", "Item index (auto-clamped).", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Item", "I", "The selected item.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "N", "Total list length.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var items = new List<IGH_Goo>();
            int index = 0;
            // If the list can't be read, the solve stops with every output empty.
            if (!DA.GetDataList(0, items)) return;
            DA.GetData(1, ref index);

            int count = items.Count;
            if (count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Empty list.");
                DA.SetData(1, 0);
                return;
            }

            // The index was read before this range change, which is why it is still clamped on the
            // next line.
            ModifySliders(Params.Input[1], 0, count - 1);

            // Clamps into [0, count − 1]: with 5 items, index 9 becomes 4 and index −2 becomes 0.
            index = Math.Max(0, Math.Min(index, count - 1));

            DA.SetData(0, items[index]);
            DA.SetData(1, count);
            // The message shows the clamped index, not the requested one.
            Message = $"{index} / {count}";
        }

        /// <summary>
        /// Finds sliders by type name and reflected members, and skips any source where a member is
        /// missing. A slider whose bounds already match is left alone, so it isn't rewritten on
        /// every solve. Otherwise the new bounds are set, decimal places go to 0 so the slider
        /// gives integers, and FixDomain and FixValue are called when present.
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

                // Bounds are read as decimal and truncated to int for the comparison, so a bound
                // of 4.5 compares as 4.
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
        /// A new bitmap is decoded from the embedded base64 PNG on every read.
        /// </summary>
        protected override SysDrawing.Bitmap Icon
        {
            get
            {
                var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAtUlEQVR4nO2U0QnDIBiE77pPfO4YZhbXMLPEMfKcDHR9MEL+0pIWTRtoD0T8he/UUykJR+pyKP0rBsMwTIcZFHhTE0mmxRin+1pN48dv0W9kgNnr6RygjK3IgEufSd1IUyeF2eeBS5DEqgy49CpmBg4AswdJmR1s4SGE63a1u3IJxmCtmR0UaOlflbqRkgiXDFwSm2YArEcFQBKBinfwCF7ABQ4AuxlU6/8XvWVwmr/o3Bm01g2f44bBwMlgGwAAAABJRU5ErkJggg=="));
                return new SysDrawing.Bitmap(ms);
            }
        }
    }
}
