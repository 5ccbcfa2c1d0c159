/*
 * Wraps RadialWaffle as a Grasshopper component. It reads a mesh and slicing settings, and when no
 * plane is wired it falls back to a plane at the mesh bounding-box centre, aligned to world Z.
 * Everything is handed to RadialWaffle in a single constructor call. The radial and horizontal rib
 * curves go out as flat lists. The label curves go out as trees, with branch i holding the text
 * curves of rib i. The icon is drawn once and kept in a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Beltelor.Slicer.Waffle;

namespace Beltelor.Grasshopper.Components.Waffle
{
    public class RadialWaffleComponent : GH_Component
    {
        /// <summary>
        /// Shared across all instances and filled lazily by the Icon getter, so the bitmap is built
        /// at most once per session unless drawing fails.
        /// </summary>
        private static Bitmap _cachedIcon = null;

        public RadialWaffleComponent()
          : base("Beltelor Radial Waffle", "Px-RWaffle",
              "Like Px-Waffle, but the ribs radiate out from a centre instead of crossing in a grid — better for round and domed forms.\n\nFeed the ribs into Px-Nest to lay them out for cutting.",
              "Beltelor", "Slicer")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Solid Mesh to waffle", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Base Plane", "P", "Base plane for slicing direction (center of radial array)", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Count Radial", "R", "Number of radial/vertical slices", GH_ParamAccess.item, 10);
            pManager.AddIntegerParameter("Count Z", "Z", "Number of horizontal slices", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Inner Radius", "IR", "Hollow inner radius", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Thickness", "T", "Material thickness of the ribs", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Extra Slit Depth", "D", "Extra depth added to the interlocking slits for tolerance", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Text Size", "S", "Scale modifier for single-line text labelling", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Ribs Radial", "Rr", "Interlocked vertical radial rib curves", GH_ParamAccess.list);
            pManager.AddCurveParameter("Ribs Z", "Rz", "Interlocked horizontal Z rib curves", GH_ParamAccess.list);
            pManager.AddCurveParameter("Text Radial", "Tr", "Single-line text labels for Radial ribs", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Text Z", "Tz", "Single-line text labels for Z ribs", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            Plane basePlane = Plane.Unset;
            int countRadial = 10;
            int countZ = 5;
            double innerR = 0.0;
            double thickness = 2.0;
            double extraD = 0.0;
            double textScale = 1.0;

            // Without a mesh the solve stops before any other input is read, and all four outputs
            // stay empty.
            if (!DA.GetData(0, ref mesh)) return;
            // GetData is always called, because it comes first in the condition. The bounding-box
            // fallback runs only when the plane is unwired and the mesh is valid; otherwise the
            // plane stays Unset and the mesh check below returns anyway.
            if (!DA.GetData(1, ref basePlane) && mesh != null && mesh.IsValid)
                basePlane = new Plane(mesh.GetBoundingBox(false).Center, Vector3d.ZAxis);
            DA.GetData(2, ref countRadial);
            DA.GetData(3, ref countZ);
            DA.GetData(4, ref innerR);
            DA.GetData(5, ref thickness);
            DA.GetData(6, ref extraD);
            DA.GetData(7, ref textScale);

            // Validity is checked only after every input has been read, so an invalid mesh gives a
            // warning and no outputs.
            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid Mesh.");
                return;
            }

            // The argument order differs from the input order: radius, thickness and slit depth
            // come before the two counts, and text scale comes last.
            var waffler = new RadialWaffle(mesh, basePlane, innerR, thickness, extraD, countRadial, countZ, textScale);
            DA.SetDataList(0, waffler.RibsRadial);
            DA.SetDataList(1, waffler.RibsZ);

            // Each rib's label curves get their own path, e.g. the labels of the third radial rib
            // land in branch {2}, so branch indices line up with list indices in the Rr output.
            var treeR = new DataTree<Curve>();
            for (int i = 0; i < waffler.TextCurvesRadial.Count; i++) treeR.AddRange(waffler.TextCurvesRadial[i], new GH_Path(i));
            DA.SetDataTree(2, treeR);

            // Same layout as the radial tree, with branch i matching item i of the Rz output.
            var treeZ = new DataTree<Curve>();
            for (int i = 0; i < waffler.TextCurvesZ.Count; i++) treeZ.AddRange(waffler.TextCurvesZ[i], new GH_Path(i));
            DA.SetDataTree(3, treeZ);
        }

        protected override Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // A 24×24 canvas, the standard Grasshopper component icon size.
                    var bmp = new Bitmap(24, 24);
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            using (var pen = new Pen(Color.FromArgb(255, 120, 130, 150), 2.0f))
                            {
                                g.DrawEllipse(pen, 4, 4, 16, 16);
                                g.DrawLine(pen, 12, 2, 12, 22);
                                g.DrawLine(pen, 2, 12, 22, 12);
                            }
                            // The clone is cached, and the clone rather than the drawing surface's
                            // bitmap is what later calls return.
                            _cachedIcon = (Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing throws, an embedded base64 PNG is used as the icon instead.
                        using (Stream stream = new MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg==")))
                        {
                            _cachedIcon = new Bitmap(stream);
                        }
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2b3c4e5e-6b7c-8d9e-0f1a-2b3c4d5e6f7a");
    }
}
