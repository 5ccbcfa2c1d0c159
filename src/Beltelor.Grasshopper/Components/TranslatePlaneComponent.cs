/*
 * Moves a plane by three distances measured along axes chosen by a mode: the plane's own axes, the
 * world axes, or the axes of a reference plane. SolveInstance picks the three axis vectors,
 * combines them with the distances into one world-space vector, and shifts only the origin, so the
 * orientation of the output plane matches the input. Unknown modes and a Custom mode without a
 * usable reference plane fall back to the local axes with a warning.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    public class TranslatePlaneComponent : GH_Component
    {
        public TranslatePlaneComponent()
          : base("Beltelor Translate Plane", "Px-MovPlane",
              "Translates (moves) a plane along X, Y, Z distances.\nChoose whether to move along the plane's own local axes, the world axes, or a custom reference frame.",
              "Beltelor", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("plane", "plane", "Base plane to translate", GH_ParamAccess.item);
            // Distances scale the chosen axis vectors directly, so the resulting length is in
            // model units only when those axes have unit length.
            pManager.AddNumberParameter("distX", "distX", "Distance along X-axis (mm)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("distY", "distY", "Distance along Y-axis (mm)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("distZ", "distZ", "Distance along Z-axis (mm)", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("mode", "mode", "Coordinate system for translation:\n0 = Local (plane's own XYZ axes)\n1 = World (global XYZ axes)\n2 = Custom (use refPlane's XYZ axes)", GH_ParamAccess.item, 0);
            pManager.AddPlaneParameter("refPlane", "refPlane", "Reference plane for mode=2 (Custom). Ignored in other modes.", GH_ParamAccess.item);

            // Only the base plane is required; a missing distance keeps its 0.0 default and adds
            // no movement along that axis.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;

            // Attaches names to the three mode values when the parameter is the built-in integer
            // type; the solve still only reads the integer.
            if (pManager[4] is global::Grasshopper.Kernel.Parameters.Param_Integer modeParam)
            {
                modeParam.AddNamedValue("Local", 0);
                modeParam.AddNamedValue("World", 1);
                modeParam.AddNamedValue("Custom", 2);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("plane", "plane", "Translated plane", GH_ParamAccess.item);
            pManager.AddVectorParameter("translation", "translation", "The applied translation vector (in world coordinates)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane basePlane = Plane.WorldXY;
            double distX = 0.0, distY = 0.0, distZ = 0.0;
            int mode = 0;
            // Starts as Unset so that Custom mode can tell a missing or invalid refPlane apart
            // from a real one.
            Plane refPlane = Plane.Unset;

            if (!DA.GetData(0, ref basePlane)) return;
            DA.GetData(1, ref distX);
            DA.GetData(2, ref distY);
            DA.GetData(3, ref distZ);
            DA.GetData(4, ref mode);
            // The result is kept because GetData returns false when nothing is connected to
            // refPlane.
            bool hasRefPlane = DA.GetData(5, ref refPlane);

            Vector3d xAxis, yAxis, zAxis;

            switch (mode)
            {
                case 0:
                    xAxis = basePlane.XAxis;
                    yAxis = basePlane.YAxis;
                    zAxis = basePlane.ZAxis;
                    break;
                // World axes ignore the plane's orientation, so a rotated plane with distX = 5
                // still moves 5 along global X.
                case 1:
                    xAxis = Vector3d.XAxis;
                    yAxis = Vector3d.YAxis;
                    zAxis = Vector3d.ZAxis;
                    break;
                case 2:
                    // Both checks are needed: a connected but invalid plane fails IsValid even
                    // though GetData succeeded.
                    if (!hasRefPlane || !refPlane.IsValid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Custom mode selected but no valid refPlane provided. Falling back to Local (0).");
                        xAxis = basePlane.XAxis;
                        yAxis = basePlane.YAxis;
                        zAxis = basePlane.ZAxis;
                    }
                    else
                    {
                        xAxis = refPlane.XAxis;
                        yAxis = refPlane.YAxis;
                        zAxis = refPlane.ZAxis;
                    }
                    break;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Unknown mode {mode}. Using Local (0). Valid: 0=Local, 1=World, 2=Custom");
                    xAxis = basePlane.XAxis;
                    yAxis = basePlane.YAxis;
                    zAxis = basePlane.ZAxis;
                    break;
            }

            // Example: mode 0 with a plane whose X axis is (0,1,0), distX = 10 and the other
            // distances 0 gives a translation of (0,10,0) in world coordinates.
            Vector3d translation = (xAxis * distX) + (yAxis * distY) + (zAxis * distZ);

            // Copying the base plane keeps its axes; only the origin is replaced, so the plane
            // moves and does not rotate.
            Plane outPlane = new Plane(basePlane);
            outPlane.Origin = basePlane.Origin + translation;

            DA.SetData(0, outPlane);
            DA.SetData(1, translation);
        }

        protected override Bitmap Icon
        {
            get
            {
                const string iconBase64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAA5klEQVR4nOWUOw6DMBBEx1FO5C1yIbZwDhQK+0Ipdq/kFAiCP0lsEBJSpjIg5s16wCbGiCN1OdR9C4AIXSN3AXrNuwFbQOfpIE/dOoXp+UxnUxGY1neuze414JOKdHKTBL6rg9wsv94NaNEuwHqLaumBjpKZOap6AIC1DB00eW6DXdbe+wXWVDIzR2vtqAoHIDEfdBgnAuBCcJDOkmfz5caDSnMAquoAAEQR9N66r1uUmwcb3LyW+69okz5OUCRfJW41h4ipTlAzr0lV3bpQEMW8gwLAzM1nR2L+QV1n0Rad+0/+D8ALcyVrx6YUetAAAAAASUVORK5CYII=";
                // Decoded again on every Icon read; nothing is cached here.
                return new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(iconBase64)));
            }
        }

        public override Guid ComponentGuid => new Guid("A3C4D5E6-7F8A-9B0C-DE12-3F4A5B6C7D8E");
    }
}
