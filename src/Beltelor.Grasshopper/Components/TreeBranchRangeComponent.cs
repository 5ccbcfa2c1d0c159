/*
 * Copies a contiguous run of branches, from a start index to an end index inclusive, into a new
 * tree that keeps the original path values. Both indices are clamped to the tree's path range; a
 * negative end means the last branch, and an end before start is raised to start. Number sliders
 * wired to either index input have their domain set to 0…last path index through reflection, and
 * the chosen range is reported as an interval and in the component message.
 */
using System;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    public class TreeBranchRangeComponent : GH_Component
    {
        public TreeBranchRangeComponent()
          : base("Beltelor Tree Branch Range", "Px-TrRange",
              "Select a sub-range of branches from a DataTree. Connected sliders auto-adapt to path count.",
              "Beltelor", "Utilities")
        {
        }

        public override Guid ComponentGuid => new Guid("A1B2C3D4-E5F6-4A7B-8C9D-0E1F2A3B4C5D");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Tree", "T", "Input DataTree of any type.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Start", "A", "Start branch index.", GH_ParamAccess.item, 0);
            // The default of −1 selects through the last branch; after ModifySliders runs, a
            // connected slider's range starts at 0, so it cannot pick −1.
            pManager.AddIntegerParameter("End", "B", "End branch index (-1 = last).", GH_ParamAccess.item, -1);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Sub-Tree", "S", "DataTree subset from branch index A to B (inclusive). Paths retain their original values.", GH_ParamAccess.tree);
            pManager.AddIntervalParameter("Domain", "D", "Active range as an Interval {A, B}.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "N", "Total number of paths in the tree.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> tree = null;
            int start = 0;
            int end = -1;

            if (!DA.GetDataTree(0, out tree)) return;
            DA.GetData(1, ref start);
            DA.GetData(2, ref end);

            int pathCount = tree.PathCount;
            // An empty tree sets only Count (to 0); the sub-tree and domain outputs stay empty.
            if (pathCount == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Empty tree.");
                DA.SetData(2, 0);
                return;
            }

            int lastIdx = pathCount - 1;
            // Both index inputs get the same domain, 0 to the last path index; the values read
            // above are from before any change.
            ModifySliders(Params.Input[1], 0, lastIdx);
            ModifySliders(Params.Input[2], 0, lastIdx);

            // Any negative end, not only −1, is read as the last branch.
            if (end < 0) end = pathCount - 1;
            start = Math.Max(0, Math.Min(start, pathCount - 1));
            // End is kept at or after start, so the range always holds at least one branch; with 6
            // paths, start 4 and end 2 give the single branch 4.
            end = Math.Max(start, Math.Min(end, pathCount - 1));

            var outTree = new GH_Structure<IGH_Goo>();
            for (int i = start; i <= end; i++)
            {
                GH_Path p = tree.Paths[i];
                // Creating the path first keeps empty branches in the output, which Append alone
                // would not add.
                outTree.EnsurePath(p);
                foreach (var item in tree.get_Branch(p))
                    outTree.Append((IGH_Goo)item, p);
            }

            DA.SetDataTree(0, outTree);
            // The interval holds branch indices, not path values; with 6 paths and defaults it is
            // {0, 5}.
            DA.SetData(1, new Interval(start, end));
            DA.SetData(2, pathCount);
            // Shows the inclusive index range against the total path count, e.g. "[1..3] / 6".
            Message = $"[{start}..{end}] / {pathCount}";
        }

        /// <summary>
        /// Matches ModifySliders in TreeBranchItemComponent: number slider sources, matched by type
        /// name and changed through reflection, get bounds [min, max] and zero decimal places, and
        /// sliders already at those bounds are skipped.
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

                // The int cast drops fractions, so a slider whose bounds are not whole numbers may
                // compare as matching and be left as it is.
                int curMin = (int)(decimal)minProp.GetValue(inner);
                int curMax = (int)(decimal)maxProp.GetValue(inner);
                if (curMin == min && curMax == max) continue;

                minProp.SetValue(inner, (decimal)min);
                maxProp.SetValue(inner, (decimal)max);
                if (decProp != null) decProp.SetValue(inner, 0);

                var fixDomain = innerType.GetMethod("FixDomain");
                var fixValue = innerType.GetMethod("FixValue");
                // Runs after the new bounds, so the slider's domain and current value are brought
                // into the new range; missing methods are skipped.
                fixDomain?.Invoke(inner, null);
                fixValue?.Invoke(inner, null);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // Drawn again on every Icon read, with no cache.
                var bmp = new System.Drawing.Bitmap(24, 24);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);

                    var trunkColor = System.Drawing.Color.FromArgb(255, 255, 120, 80);
                    var selColor = System.Drawing.Color.FromArgb(255, 255, 180, 50);
                    var greyedColor = System.Drawing.Color.FromArgb(120, 150, 150, 150);

                    var trunkStart = new System.Drawing.PointF(4, 12);
                    var branches = new[] {
                        new System.Drawing.PointF(17,  3),
                        new System.Drawing.PointF(18,  8),
                        new System.Drawing.PointF(18, 13),
                        new System.Drawing.PointF(18, 18),
                        new System.Drawing.PointF(17, 21) };

                    // The outer branches (0 and 4) are greyed, so branches 1 to 3 stand for the
                    // selected range.
                    using (var pen = new System.Drawing.Pen(greyedColor, 1.6f))
                    {
                        g.DrawLine(pen, trunkStart, branches[0]);
                        g.DrawLine(pen, trunkStart, branches[4]);
                    }

                    using (var pen = new System.Drawing.Pen(trunkColor, 1.8f))
                    {
                        g.DrawLine(pen, trunkStart, branches[1]);
                        g.DrawLine(pen, trunkStart, branches[2]);
                        g.DrawLine(pen, trunkStart, branches[3]);
                    }

                    using (var b = new System.Drawing.SolidBrush(trunkColor))
                        g.FillEllipse(b, trunkStart.X - 2.5f, trunkStart.Y - 2.5f, 5, 5);

                    using (var b = new System.Drawing.SolidBrush(selColor))
                    {
                        g.FillEllipse(b, branches[1].X - 2f, branches[1].Y - 2f, 4, 4);
                        g.FillEllipse(b, branches[2].X - 2f, branches[2].Y - 2f, 4, 4);
                        g.FillEllipse(b, branches[3].X - 2f, branches[3].Y - 2f, 4, 4);
                    }

                    using (var pen = new System.Drawing.Pen(selColor, 1.6f))
                    {
                        // The bracket on the right marks the selected span of branches 1 to 3.
                        g.DrawLine(pen, 22, 6, 22, 20);
                        g.DrawLine(pen, 20, 6, 22, 6);
                        g.DrawLine(pen, 20, 20, 22, 20);
                    }
                }
                return bmp;
            }
        }
    }
}
