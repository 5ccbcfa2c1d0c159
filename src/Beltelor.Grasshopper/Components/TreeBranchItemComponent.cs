/*
 * Outputs one branch of a data tree, chosen by index, along with its path text and the tree's
 * total path count. The index is clamped into range, and any number slider wired to the index
 * input has its domain set to the valid index range through reflection, so it stays in step as the
 * tree grows or shrinks. The component message shows the chosen index against the path count.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Beltelor.Grasshopper.Components
{
    public class TreeBranchItemComponent : GH_Component
    {
        public TreeBranchItemComponent()
          : base("Beltelor Tree Branch Item", "Px-TrItem",
              "Pick a single branch from a DataTree. Connected slider auto-adapts to path count.",
              "Beltelor", "Utilities")
        {
        }

        public override Guid ComponentGuid => new Guid("B5D1A2C3-7E4F-4C8D-9A0B-1F2C3D4E5B6A");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Tree", "T", "Input DataTree of any type.", GH_ParamAccess.tree);
            // Any integer is accepted, because SolveInstance clamps it to the tree's path range.
            pManager.AddIntegerParameter("Index", "i", "Branch index (auto-clamped).", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Branch", "B", "The items in the selected branch.", GH_ParamAccess.list);
            pManager.AddTextParameter("Path", "P", "The path of the selected branch.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "N", "Total number of paths in the tree.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> tree = null;
            int index = 0;

            if (!DA.GetDataTree(0, out tree)) return;
            DA.GetData(1, ref index);

            int pathCount = tree.PathCount;
            // With no paths there is nothing to index, so only Count is set (to 0) and Branch and
            // Path stay empty.
            if (pathCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Empty tree.");
                DA.SetData(2, 0);
                return;
            }

            // Runs before the clamp but after the index was read, so a slider moved by this call
            // affects later solves, not the current one.
            ModifySliders(Params.Input[1], 0, pathCount - 1);

            // Example: with 5 paths, index 7 becomes 4 and index −2 becomes 0.
            index = Math.Max(0, Math.Min(index, pathCount - 1));
            // Index counts paths in stored order, so index 2 is the third branch, whatever its
            // path value is.
            GH_Path path = tree.Paths[index];
            var branch = tree.get_Branch(path);

            DA.SetDataList(0, branch);
            DA.SetData(1, path.ToString());
            DA.SetData(2, pathCount);

            // The index is zero-based and the count is not, so the last branch of 5 shows as "4 /
            // 5".
            Message = $"{index} / {pathCount}";
        }

        /// <summary>
        /// Sets the domain of every number slider wired to the input to [min, max] with
        /// whole-number steps. Sliders are found by runtime type name and changed through
        /// reflection, and any source that lacks one of the needed members is skipped.
        /// </summary>
        private static void ModifySliders(IGH_Param param, int min, int max)
        {
            if (param?.Sources == null) return;
            foreach (var src in param.Sources)
            {
                var type = src.GetType();
                if (type.Name != "GH_NumberSlider") continue;

                var sliderProp = type.GetProperty("Slider");
                if (sliderProp == null) continue;
                var inner = sliderProp.GetValue(src);
                if (inner == null) continue;

                var innerType = inner.GetType();
                var minProp = innerType.GetProperty("Minimum");
                var maxProp = innerType.GetProperty("Maximum");
                var decProp = innerType.GetProperty("DecimalPlaces");
                if (minProp == null || maxProp == null) continue;

                // Slider bounds are decimals; the int cast cuts off fractions, so a maximum of 4.7
                // compares as 4.
                int curMin = (int)(decimal)minProp.GetValue(inner);
                int curMax = (int)(decimal)maxProp.GetValue(inner);
                // Skips sliders whose domain already matches, so repeated solves leave an
                // up-to-date slider unchanged.
                if (curMin == min && curMax == max) continue;

                minProp.SetValue(inner, (decimal)min);
                maxProp.SetValue(inner, (decimal)max);
                // Zero decimal places makes the slider step through whole indices only.
                if (decProp != null) decProp.SetValue(inner, 0);

                var fixDomain = innerType.GetMethod("FixDomain");
                var fixValue = innerType.GetMethod("FixValue");
                // Called after the new bounds are set, so the domain and the current value are
                // brought into line with them; either call is skipped if the method is not found.
                fixDomain?.Invoke(inner, null);
                fixValue?.Invoke(inner, null);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A new bitmap is drawn on every Icon read; nothing is cached.
                var bmp = new System.Drawing.Bitmap(24, 24);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);

                    var branchColor = System.Drawing.Color.FromArgb(255, 255, 120, 80);
                    var sel = System.Drawing.Color.FromArgb(255, 255, 180, 50);
                    var greyed = System.Drawing.Color.FromArgb(120, 150, 150, 150);

                    var trunkStart = new System.Drawing.PointF(4, 12);
                    var branch = new[] {
                        new System.Drawing.PointF(17,  3),
                        new System.Drawing.PointF(18,  8),
                        new System.Drawing.PointF(18, 13),
                        new System.Drawing.PointF(18, 18),
                        new System.Drawing.PointF(17, 21) };

                    using (var pen = new System.Drawing.Pen(greyed, 1.6f))
                    using (var b = new System.Drawing.SolidBrush(greyed))
                        foreach (int i in new[] { 0, 1, 3, 4 })
                        {
                            g.DrawLine(pen, trunkStart, branch[i]);
                            g.FillEllipse(b, branch[i].X - 1.5f, branch[i].Y - 1.5f, 3, 3);
                        }

                    using (var pen = new System.Drawing.Pen(branchColor, 2.0f))
                        g.DrawLine(pen, trunkStart, branch[2]);
                    using (var b = new System.Drawing.SolidBrush(branchColor))
                        g.FillEllipse(b, trunkStart.X - 2.5f, trunkStart.Y - 2.5f, 5, 5);
                    using (var b = new System.Drawing.SolidBrush(sel))
                        g.FillEllipse(b, branch[2].X - 3, branch[2].Y - 3, 6, 6);
                    using (var pen = new System.Drawing.Pen(branchColor, 1.4f))
                        g.DrawEllipse(pen, branch[2].X - 4.5f, branch[2].Y - 4.5f, 9, 9);
                }
                return bmp;
            }
        }
    }
}
