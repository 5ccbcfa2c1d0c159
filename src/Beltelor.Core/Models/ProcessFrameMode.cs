namespace Beltelor.Core.Models
{
    /// <summary>Which per-vertex stream gives the process vector (see ProcessFrameBuilder).</summary>
    public enum ProcessFrameMode
    {
        /// <summary>
        /// The values are explicit, so reordering members does not change them.
        /// </summary>
        PlanarPrint = 0,
        NonPlanarPrint = 1,
        SurfaceFollow = 2,
        Custom = 3
    }
}
