using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Draws a transient set of meshes directly in the Rhino viewport as a
    /// shaded ghost preview, outside Grasshopper's component preview.
    /// </summary>
    public class GhostPoseConduit : DisplayConduit
    {
        // Replaced whole by SetMeshes and read once per draw call.
        private volatile List<Mesh> _meshes;

        // Semi-transparent green used for the ghost preview.
        private readonly DisplayMaterial _material =
            new DisplayMaterial(Color.FromArgb(160, 80, 220, 120), 0.45);

        /// <summary>Replaces the drawn meshes. Pass null to draw nothing.</summary>
        public void SetMeshes(List<Mesh> meshes)
        {
            _meshes = meshes;
        }

        /// <summary>
        /// The meshes must be in the bounding box, or the viewport's clipping range can cut off
        /// ghost geometry lying outside the scene objects.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            base.CalculateBoundingBox(e);
            // The field is read once into a local so that a SetMeshes call during drawing cannot
            // swap the list mid-loop. Callers should pass a new list rather than change one
            // already handed in.
            var meshes = _meshes;
            if (meshes == null) return;
            // Null and invalid meshes are skipped here and when drawing, so the box and the drawn
            // set always match.
            foreach (var m in meshes)
                if (m != null && m.IsValid) e.IncludeBoundingBox(m.GetBoundingBox(false));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            base.PostDrawObjects(e);
            var meshes = _meshes;
            if (meshes == null) return;
            foreach (var m in meshes)
                if (m != null && m.IsValid) e.Display.DrawMeshShaded(m, _material);
        }
    }
}
