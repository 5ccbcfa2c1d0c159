/*
 * Reads a mesh, an optional slicing plane and rib settings, builds a PlanarWaffle from them and
 * publishes its X and Y rib curves and their label curves. When no plane is wired in, one is
 * centred on the mesh's bounding box with a world-Z normal. Labels come back as one curve list per
 * entry, and each list goes on branch i of a tree so it keeps its list index as its branch index.
 * The icon follows the same draw-once, static-cache pattern with an embedded fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Beltelor.Slicer.Waffle;

namespace Beltelor.Grasshopper.Components.Waffle
{
    public class WaffleComponent : GH_Component
    {
        private static Bitmap? _cachedIcon;

        public WaffleComponent()
          : base("Beltelor Waffle Structure", "Px-Waffle",
            "Turns a solid shape into a slot-together egg-crate frame: two sets of flat ribs crossing at right angles, notched so they interlock.\n\nFor building a large form out of sheet material. Feed the ribs into Px-Nest to lay them out for cutting.",
            "Beltelor", "Slicer")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Solid Mesh to waffle", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Base Plane", "P", "Base plane for slicing direction", GH_ParamAccess.item);
            // The plane is optional so that SolveInstance can default it to the mesh's centre.
            pManager[1].Optional = true;

            pManager.AddIntegerParameter("Count X", "X", "Number of slips in X direction", GH_ParamAccess.item, 5);
            pManager.AddIntegerParameter("Count Y", "Y", "Number of slips in Y direction", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Thickness", "T", "Material thickness of the ribs", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Extra Slit Depth", "D", "Extra depth added to the interlocking slits for tolerance", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Text Size", "S", "Scale modifier for single-line text labelling", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Ribs X", "Rx", "Interlocked rib curves in the X direction", GH_ParamAccess.list);
            pManager.AddCurveParameter("Ribs Y", "Ry", "Interlocked rib curves in the Y direction", GH_ParamAccess.list);
            pManager.AddCurveParameter("Text X", "Tx", "Single-line text labels for X ribs", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Text Y", "Ty", "Single-line text labels for Y ribs", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh? mesh = null;
            Plane basePlane = Plane.Unset;
            int countX = 5;
            int countY = 5;
            double thickness = 2.0;
            double extraSlitDepth = 0.0;
            double textSize = 1.0;

            // A missing mesh ends the solve with no outputs and no message, while a null or
            // invalid one gets the error below.
            if (!DA.GetData(0, ref mesh)) return;
            if (!DA.GetData(1, ref basePlane))
            {
                if (mesh != null && mesh.IsValid)
                {
                    // GetBoundingBox(false) asks for the quick box rather than the tight one, so
                    // this centre can differ slightly from the exact one.
                    basePlane = new Plane(mesh.GetBoundingBox(false).Center, Vector3d.ZAxis);
                }
            }
            DA.GetData(2, ref countX);
            DA.GetData(3, ref countY);
            DA.GetData(4, ref thickness);
            DA.GetData(5, ref extraSlitDepth);
            DA.GetData(6, ref textSize);

            // The check runs after all inputs are read; with an invalid mesh the default plane was
            // never set, so returning here keeps Plane.Unset from reaching PlanarWaffle.
            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid Mesh.");
                return;
            }

            // All geometry comes from the constructor, and its argument order puts thickness and
            // slit depth before the two counts.
            var waffle = new PlanarWaffle(mesh, basePlane, thickness, extraSlitDepth, countX, countY, textSize);

            DA.SetDataList(0, waffle.RibsX);
            DA.SetDataList(1, waffle.RibsY);

            // global:: is needed because the enclosing Beltelor.Grasshopper namespace would
            // otherwise shadow the root Grasshopper namespace.
            var textTreeX = new global::Grasshopper.DataTree<Curve>();
            for (int i = 0; i < waffle.TextCurvesX.Count; i++)
            {
                // Branch {i} gets every label curve of entry i, so one rib's label curves stay
                // together in the tree.
                textTreeX.AddRange(waffle.TextCurvesX[i], new global::Grasshopper.Kernel.Data.GH_Path(i));
            }
            DA.SetDataTree(2, textTreeX);

            var textTreeY = new global::Grasshopper.DataTree<Curve>();
            for (int i = 0; i < waffle.TextCurvesY.Count; i++)
            {
                textTreeY.AddRange(waffle.TextCurvesY[i], new global::Grasshopper.Kernel.Data.GH_Path(i));
            }
            DA.SetDataTree(3, textTreeY);
        }

        protected override Bitmap Icon
        {
            get
            {
                // The bitmap is built on first access only and then shared by all instances
                // through the static field.
                if (_cachedIcon == null)
                {
                    var bmp = new Bitmap(24, 24);
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            var bodyColor = Color.FromArgb(255, 120, 130, 150);
                            using (var pPen = new Pen(bodyColor, 2.0f))
                            {
                                g.DrawLine(pPen, 8, 2, 8, 22);
                                g.DrawLine(pPen, 16, 2, 16, 22);
                                g.DrawLine(pPen, 2, 8, 22, 8);
                                g.DrawLine(pPen, 2, 16, 22, 16);
                            }
                            _cachedIcon = (Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing throws, embedded image bytes are decoded instead, so Icon
                        // still returns a bitmap.
                        var fallbackBase64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg==";
                        var bytes = Convert.FromBase64String(fallbackBase64);
                        using (var ms = new System.IO.MemoryStream(bytes))
                        {
                            _cachedIcon = new Bitmap(ms);
                        }
                    }
                }
                return _cachedIcon;
            }
        }

        public override Guid ComponentGuid
        {
            // Saved definitions find this component by this fixed GUID, so changing it breaks
            // existing files.
            get { return new Guid("1A2B3D4A-5A6B-7C8D-9E0F-1A2B3C4D5E6F"); }
        }
    }
}
