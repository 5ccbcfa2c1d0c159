/*
 * Reads the construction plane of a Rhino viewport and outputs it with a text summary. A non-empty
 * view name is matched case-insensitively against the standard views. If no view matches, a
 * warning is issued and the active view is used. A missing document or view, or an invalid plane,
 * ends the solve with an error and no outputs set.
 */
using System;
using System.Text;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Grasshopper component that exposes the active viewport's construction plane (CPlane).
    /// </summary>
    public class GetCPlaneComponent : GH_Component
    {
        /// <summary>
        /// Static, so the icon is drawn once and shared by every instance.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        public GetCPlaneComponent()
            : base(
                name: "Beltelor Get CPlane",
                nickname: "Px-GetCPlane",
                description: "Retrieves the active Rhino viewport's construction plane (CPlane).\n\nUse this to get the orientation and origin of the current viewport's construction grid.",
                category: "Beltelor",
                subCategory: "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("viewName", "viewName",
                "Optional: name of the viewport to target (e.g. 'Perspective', 'Top').\nLeave empty to use the currently active viewport.",
                GH_ParamAccess.item, "");
            // This input is read in SolveInstance, but nothing later depends on its value.
            pManager.AddBooleanParameter("refresh", "refresh",
                "Optional toggle/trigger to refresh/retrieve the CPlane.",
                GH_ParamAccess.item, true);

            // Both inputs also have defaults, so the component solves with nothing connected.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("plane", "plane", "The retrieved construction plane", GH_ParamAccess.item);
            pManager.AddTextParameter("info", "info", "Status message", GH_ParamAccess.item);
        }

        /// <summary>
        /// Every Rhino call sits inside the try block, so failures are reported as an error message
        /// rather than thrown to the canvas.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string viewName = "";
            bool refresh = true;
            DA.GetData(0, ref viewName);
            DA.GetData(1, ref refresh);

            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document found.");
                    return;
                }

                RhinoView view = null;
                if (!string.IsNullOrWhiteSpace(viewName))
                {
                    // GetViewList(true, false) lists standard model views and leaves out layout
                    // page views, so a page name never matches.
                    foreach (var v in doc.Views.GetViewList(true, false))
                    {
                        if (string.Equals(v.ActiveViewport.Name, viewName, StringComparison.OrdinalIgnoreCase))
                        {
                            view = v;
                            break;
                        }
                    }

                    // The warning is raised only when a name was given and no view matched it. An
                    // empty or blank name falls through to the active view silently.
                    if (view == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Viewport '{viewName}' not found. Using active viewport instead.");
                    }
                }

                if (view == null)
                {
                    view = doc.Views.ActiveView;
                }

                if (view == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active viewport found.");
                    return;
                }

                // The plane is taken from the chosen view's active viewport, the same one whose
                // name is matched above and reported below.
                Plane plane = view.ActiveViewport.GetConstructionPlane().Plane;

                if (!plane.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Retrieved construction plane is invalid.");
                    return;
                }

                DA.SetData(0, plane);

                // The status text uses fixed precision: two decimals for the origin and three for
                // the unit axes.
                var info = new StringBuilder();
                info.AppendLine($"✓ CPlane retrieved from viewport: {view.ActiveViewport.Name}");
                info.AppendLine($"Origin: ({plane.Origin.X:F2}, {plane.Origin.Y:F2}, {plane.Origin.Z:F2})");
                info.AppendLine($"X-Axis: ({plane.XAxis.X:F3}, {plane.XAxis.Y:F3}, {plane.XAxis.Z:F3})");
                info.AppendLine($"Y-Axis: ({plane.YAxis.X:F3}, {plane.YAxis.Y:F3}, {plane.YAxis.Z:F3})");
                info.AppendLine($"Normal: ({plane.ZAxis.X:F3}, {plane.ZAxis.Y:F3}, {plane.ZAxis.Z:F3})");

                DA.SetData(1, info.ToString());
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // This bitmap is not in a using block. It is disposed after its clone is
                    // cached, or cached itself if drawing throws.
                    var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);
                            using (var pen = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(120, 150, 150, 150), 1.2f))
                            {
                                // Draw a sleek geometric quadrilateral grid representing a 3D construction plane
                                System.Drawing.PointF[] pts = {
                                    new System.Drawing.PointF(4f, 15f),
                                    new System.Drawing.PointF(14f, 10f),
                                    new System.Drawing.PointF(20f, 14f),
                                    new System.Drawing.PointF(10f, 19f)
                                };
                                g.DrawPolygon(pen, pts);
                                g.DrawLine(pen, 9f, 12.5f, 15f, 16.5f);
                                g.DrawLine(pen, 7f, 17f, 17f, 12f);
                            }
                            // Draw a centered orange normal/axis vector pointing upward
                            using (var pen = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(255, 255, 120, 80), 2.0f))
                            {
                                g.DrawLine(pen, 12f, 14f, 12f, 4f);
                                g.DrawLine(pen, 12f, 4f, 9f, 7f);
                                g.DrawLine(pen, 12f, 4f, 15f, 7f);
                            }
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                        bmp.Dispose();
                    }
                    catch
                    {
                        // If drawing fails partway, the partly drawn bitmap is cached as the icon,
                        // so the icon is still non-null.
                        _cachedIcon = bmp;
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper uses this Guid to recognize the component in saved definitions, so it must
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B4E8C2D0-9F3C-5B7F-A6D1-8E0F2A4C3B5D");
    }
}
