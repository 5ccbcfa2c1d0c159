/*
 * Copies a plane into a Rhino viewport as its construction plane, but only while the boolean input
 * is true. The plane is always passed through to the first output, even when nothing is set. A
 * viewport can be chosen by name. If the name is empty or not found, the active view is used. The
 * viewport change is sent to the UI thread, and a text summary of the plane is returned.
 */
using System;
using System.Text;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    public class SetCPlaneComponent : GH_Component
    {
        public SetCPlaneComponent()
            : base("Beltelor Set CPlane",
                   "Px-SetCPlane",
                   "Sets the active Rhino viewport's construction plane (CPlane) to the input plane.\n\n" +
                   "Use this to model custom tools directly on the robot flange plane — " +
                   "draw geometry in the correct orientation for TCP Setup.\n\n" +
                   "Toggle 'set' to TRUE to apply. The CPlane resets each time you toggle.",
                   "Beltelor", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("plane", "plane",
                "The target construction plane to set in Rhino.\n" +
                "Tip: wire the flange output of Px-JointTst here, then draw your tool directly on the robot's mounting face.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("set", "set",
                "Toggle to apply the CPlane.\nUse a Toggle or Button — keeps CPlane stable during recomputes.",
                GH_ParamAccess.item, false);
            pManager.AddTextParameter("viewName", "viewName",
                "Optional: name of the viewport to target (e.g. 'Perspective', 'Top').\nLeave empty to use the currently active viewport.",
                GH_ParamAccess.item, "");

            // Only the view name is optional. The trigger has its own default of false, and the
            // plane is required.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("result", "result", "The plane that was set (pass-through)", GH_ParamAccess.item);
            pManager.AddTextParameter("info", "info", "Status message", GH_ParamAccess.item);
        }

        protected override System.Drawing.Bitmap Icon => new(new System.IO.MemoryStream(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAm0lEQVR4nO2UzQ2AIAyFLQt0mB7Y/+jBERiCCepJ80Io0BiMUXsC8nhffwikqsvMCFPdvweQJCpJXEN7VgU/4OWAnLPiGveXAZbZCKQJsDJlZuppjqDab2qZyrqe51uM1INXAXgJxWiOkN69gAJLNBJW2wIKSpEHUCZ3eN0/gxaoVaHV0iagZsbM5JnVEKCEjJq7AAjyvDA3wBs70HWWIcKeEMkAAAAASUVORK5CYII="
        )));
        public override Guid ComponentGuid => new("A3E7C1D9-8F2B-4A6E-B5C0-7D9E1F3A2B4C");

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane inputPlane = Plane.WorldXY;
            bool trigger     = false;
            string targetViewName = "";

            if (!DA.GetData(0, ref inputPlane)) return;
            DA.GetData(1, ref trigger);
            DA.GetData(2, ref targetViewName);

            // An invalid plane produces an error and stops before anything is output, so no
            // pass-through happens either.
            if (!inputPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input plane is invalid.");
                return;
            }

            // The pass-through is set before the trigger check, so downstream components receive
            // the plane even while 'set' is false.
            DA.SetData(0, inputPlane); // Always pass through the plane

            // While the trigger is false, the viewport is left untouched and only a ready message
            // is output.
            if (!trigger)
            {
                DA.SetData(1, "Ready — toggle 'set' to TRUE to apply CPlane.");
                return;
            }

            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document found.");
                    return;
                }

                // Find the target view — by name if provided, otherwise use active view
                Rhino.Display.RhinoView? targetView = null;

                // Whitespace-only names count as empty. The search compares viewport names without
                // regard to case and stops at the first match.
                if (!string.IsNullOrWhiteSpace(targetViewName))
                {
                    // The list is requested with the first flag true and the second false, which
                    // selects standard model views and leaves out page views.
                    foreach (var view in doc.Views.GetViewList(true, false))
                    {
                        if (string.Equals(view.ActiveViewport.Name, targetViewName, StringComparison.OrdinalIgnoreCase))
                        {
                            targetView = view;
                            break;
                        }
                    }
                    if (targetView == null)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Viewport '{targetViewName}' not found. Using active viewport instead.");
                }

                // Fall back to active view
                targetView ??= doc.Views.ActiveView;

                if (targetView == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active viewport found.");
                    return;
                }

                // The input plane is wrapped in a ConstructionPlane object, since that is what
                // SetConstructionPlane takes.
                var cplane = new ConstructionPlane { Plane = inputPlane };

                // Must be on the UI thread — delegate to main thread
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    targetView.ActiveViewport.SetConstructionPlane(cplane);
                    targetView.Redraw();
                }));

                var sb = new StringBuilder();
                // The info text is built from the input plane values, with the origin at two
                // decimals and each axis at three, and not read back from the viewport. For
                // example, WorldXY gives an origin of (0.00, 0.00, 0.00) and a normal of (0.000,
                // 0.000, 1.000).
                sb.AppendLine($"✓ CPlane set on viewport: {targetView.ActiveViewport.Name}");
                sb.AppendLine($"Origin: ({inputPlane.Origin.X:F2}, {inputPlane.Origin.Y:F2}, {inputPlane.Origin.Z:F2})");
                sb.AppendLine($"X-Axis: ({inputPlane.XAxis.X:F3}, {inputPlane.XAxis.Y:F3}, {inputPlane.XAxis.Z:F3})");
                sb.AppendLine($"Y-Axis: ({inputPlane.YAxis.X:F3}, {inputPlane.YAxis.Y:F3}, {inputPlane.YAxis.Z:F3})");
                sb.AppendLine($"Normal: ({inputPlane.ZAxis.X:F3}, {inputPlane.ZAxis.Y:F3}, {inputPlane.ZAxis.Z:F3})");

                DA.SetData(1, sb.ToString());
            }
            catch (Exception ex)
            {
                // An exception here leaves the pass-through plane already set but the info output
                // empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }
    }
}
