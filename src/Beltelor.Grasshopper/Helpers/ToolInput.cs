using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Beltelor.Core.Models;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Reads a <c>tool</c> input that is wired as a generic object. A value that
    /// is ToolData (directly or inside a GH_ObjectWrapper) is returned; anything
    /// else is ignored with a warning that tells the user what to wire instead.
    /// </summary>
    public static class ToolInput
    {
        /// <summary>
        /// Reads the tool, or returns null with <paramref name="warning"/> set
        /// when something was wired that is not ToolData. Nothing wired at all
        /// remains a SILENT null: tool-less is a legal run.
        /// </summary>
        public static ToolData Read(global::Grasshopper.Kernel.IGH_DataAccess DA, int index, out string warning)
        {
            warning = null;
            object raw = null;
            // GetData returns false when nothing is wired or the input has no data. That is a
            // tool-less run with no warning.
            if (!DA.GetData(index, ref raw)) return null; // nothing wired: legal, stays silent
            // A wired but null item is also treated as silent, not as a wrong type.
            if (raw == null) return null;
            if (raw is ToolData tool) return tool;
            // Generic-object inputs can arrive wrapped in GH_ObjectWrapper. Only one level of
            // wrapping is unwrapped.
            if (raw is GH_ObjectWrapper wrapper && wrapper.Value is ToolData wrapped) return wrapped;
            warning = Describe(raw);
            return null;
        }

        /// <summary>Read and add the warning as a runtime message on the owner.</summary>
        public static ToolData Read(global::Grasshopper.Kernel.GH_Component owner, global::Grasshopper.Kernel.IGH_DataAccess DA, int index)
        {
            var tool = Read(DA, index, out var warning);
            // The owner gets a message only when something other than ToolData was wired, never
            // for an empty input.
            if (warning != null) owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            return tool;
        }

        /// <summary>
        /// A message with a remedy, not a bare type name — the component is
        /// running tool-less and this is the user's second chance to notice.
        /// </summary>
        private static string Describe(object wired)
        {
            // The reported type is that of the wrapped value. A wrapper holding null reports the
            // wrapper's own type.
            object inner = wired is GH_ObjectWrapper w ? w.Value : wired;
            string type = inner?.GetType().Name ?? wired.GetType().Name;
            string hint;
            // A plane or point can arrive as a raw Rhino struct inside a wrapper or as its
            // Grasshopper goo type, so both forms are checked.
            if (inner is Rhino.Geometry.Plane || wired is GH_Plane)
                hint = "A PLANE was wired. Px-TCP has two outputs: 'tcp' is the ToolData — wire THAT one. " +
                       "'tcpLocal' is the resolved offset shown as a plane for inspection only. If you meant " +
                       "to give a tip location, use Px-PlacePart's 'tcpPlane'/'tcpPoint' inputs, which " +
                       "interpret it in WORLD space at 'tcpJointState'.";
            else if (inner is Rhino.Geometry.Point3d || wired is GH_Point)
                hint = "A POINT was wired. Use Px-PlacePart's 'tcpPoint' input for a tip location " +
                       "(interpreted in WORLD space at 'tcpJointState'), or build a ToolData with Px-TCP " +
                       "and wire its 'tcp' output.";
            else
                hint = "Wire the 'tcp' output of Px-TCP, or Px-PlacePart's 'tool' output " +
                       "(which carries the tool it actually used, explicit or derived).";
            return $"tool input is wired but is not ToolData (got {type}) — it was IGNORED, so this component " +
                   $"is running TOOL-LESS with the TCP at the URDF terminal frame. {hint}";
        }
    }
}
