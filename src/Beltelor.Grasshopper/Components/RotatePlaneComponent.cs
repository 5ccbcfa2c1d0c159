/*
 * Turns a Rhino plane by three angles given in degrees. It applies a roll, a pitch and a yaw in
 * that order, each one around an axis of the plane as it stands after the previous turn. Only the
 * plane input is required, and each angle defaults to 0, so an angle left unset changes nothing.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Component to rotate a plane using Euler angles (Roll, Pitch, Yaw).
    /// </summary>
    public class RotatePlaneComponent : GH_Component
    {
        public RotatePlaneComponent()
            : base("Beltelor Rotate Plane",
                   "Px-RotPlane",
                   "Rotates a plane using Euler angles (Roll, Pitch, Yaw)",
                   "Beltelor", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("plane", "plane", "Base plane to rotate", GH_ParamAccess.item);
            pManager.AddNumberParameter("angleX", "angleX", "Rotation around X-axis in degrees (Roll)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("angleY", "angleY", "Rotation around Y-axis in degrees (Pitch)", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("angleZ", "angleZ", "Rotation around Z-axis in degrees (Yaw)", GH_ParamAccess.item, 0.0);
            
            // Making the three angles optional lets any of them be left unwired and still read as
            // 0.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("tcpPlane", "tcpPlane", "Rotated TCP plane", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputPlane = Plane.WorldXY;
            double angleX = 0.0;
            double angleY = 0.0;
            double angleZ = 0.0;

            // Without a plane the solve stops and no output is produced. The angle reads need no
            // check because their defaults are already 0.
            if (!DA.GetData(0, ref inputPlane)) return;
            DA.GetData(1, ref angleX);
            DA.GetData(2, ref angleY);
            DA.GetData(3, ref angleZ);

            // Every turn is applied to this plane, and each axis is read after the previous turn,
            // so the three rotations are intrinsic and their order matters.
            var rotated = new Plane(inputPlane);
            
            // Rotate around X (Roll)
            rotated.Rotate(RhinoMath.ToRadians(angleX), rotated.XAxis);
            // Rotate around Y (Pitch)
            rotated.Rotate(RhinoMath.ToRadians(angleY), rotated.YAxis);
            // Rotate around Z (Yaw)
            rotated.Rotate(RhinoMath.ToRadians(angleZ), rotated.ZAxis);

            // The output is the turned plane, whose origin is the same as the input's.
            DA.SetData(0, rotated);
        }

        /// <summary>
        /// Each time the icon is read, a new bitmap is decoded from the embedded base64 PNG.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAFX0lEQVQ4EXXBb0zTdx4H8Pfn13+mYEHkpuNPSiv/rqvdCKs9ubpbuxn1AYcPdqM5tiej98BJjGJiFzQRc3ObaPSBAo9mDA8AeXDuAURHFJtZNULPjakTRSwCA0erizJa2n5/38/dkWvC/dnrRaoUAOFXMUAAA0RgBuHfGCAsIzBApEpBUAAQETKYGUAymVRV1Wg04n8QEQBmRgapUhAUIsIKzAwgFLrm8/laWlr8/r9EIo9TqdTGjQ4impmZicWiWq1u/fr1+fn5AJiZVCkIChEhQwhx9uzZkydPplKpyclJn8/X2dnZ29vb1tam1Wqbm/d5PN75+XkGm1ab7Ha7RqNhZlKlIChEhGVPnjyp99Ub9IZPP/2r272lr6+vvr4ey5g5FAodOnRoaWnp/PnzJSUlWIFUKQgKEQEYHx/3er1u9++//PKs0WjE/yOlPHHixOnTp4eGrpSVlSODVCkIChEtLi46nc5du3bp9fpoLFpRXjE3NyeEcLlcr9lf02q02dlZAGHZmTNn2jvaR0ZGsrOyATAzqVIQFCI6ePDgw4cP+/r6Ap8ErBbr1q1bnz17pqoiFnuWlZX1zbVvfn7+s8fjMRgMOTk5NTU179e/X7phw2effY5lpEpBUBYWFkpKSsLhsNVqHR4eTiQSWdlZ33373ejoaGFhocPhiEajZrO5xGKRqjo0NOT3+yORSHV19eRkxGTKYWZSpSAoPT09XV1dly5dBOjIkSNSSofD8fTp05ycHJvNVllZefny5dHR0YKCAq1W+8MP944dawOwY8f2Dz78sOHPDcxMqhQEpampyWw2HzhwAMCxtmO/raz0eLwTExN37nwfjcZKS0tv3ryp0Wg8Hk9RUdHCwss333QCOH78+OTkZHt7OzOTKgVBqa2tdTgci4uLBQUF7i3uqanpLKNxYmIiEonYbLa33toSjUZ1eoNWo0SjsWuha198/kUqlerq6rpw4W8DAwPMIFWKn57Ou91ui9WyZ8+ed7zvtLa2rl692uVypdPpvLw8EOetWTs4ODg2NuZ0OnU6XTweNxj0jY3+ioqKwsLCwcFBZiZViu3bdphMpubm5pqaGgDdPd3lZWUbNpSGQqHbt/+u0+ltNtvdu3eLi4s9Ho9Wq71161ZdXZ3P53v8+HF5eXl3dzczkyrFJqerp6cnmUza7XYAved7p6emLRbLk6mply9fVL1R5fV6Hzx4cP/+fSJSFCUcDp86dSqdTr/3p/dqNtcEAgFmJlWKkeGRjz5qnJ2d/frrS5s2uQKfBApeffUPb7+diCcAzM3NmUymYDD4/Pnzd7e+W1hQuLS0lJubu3fv3mAweOfO93b7RmYmVQqFNOfOnTt8+PDOnXX79jUPDw8XFRXlrV37aHz8+vXrubm5VVVVyWSytLT03r17Y2NjOp2uurq6t7f30aNHV69eJSIA9OPsj6pQ0+l0fn6+Xq+PxWIdHR3hcHhmZoaIjEYjgNQ/pdOrDAZzifl1h0OvNzQ0NLhcrv7+fqfTiWUUDAbj8fi6desSS4lXfvPK9PR0WVlZcXExAGZOJOJCqKtWrdLr9ci4ceNGY2Oj3+/fv38/MkiySlCQ0dHRcfTo0c7OjtraPxIRACmloijIEKqwWq0f7/o4EAgQETJIlYKgEBEyrly5snv37jVrchsaPti8+Xeh0PVodL6lpUWn06dSKa1WOzs7a7FYsAIzkyoFQSEirCCE6O/v/+qrC7dvfzs1NfXixYumpqbW1taLFy/+El+0mM3btm3HCsxMqhQEhYjwKwYGBlLp1M66nUQkpQRAy7ACM5OQqgJigPBfGP+BAAYIYAAMEAj/wgAB+AcwiIm7u/s7XgAAAABJRU5ErkJggg=="
        )));
        /// <summary>
        /// Grasshopper uses this id to identify the component in saved definitions, so it has to
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0F5B4E79-99B7-418E-9214-5B0B47A83ECA");
    }
}
