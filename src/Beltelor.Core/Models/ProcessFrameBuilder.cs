using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// Builds the per-vertex tool frame.
    ///
    ///   tool +Z = process vector, tool +X = the geometric path tangent
    ///   projected ⟂ the process vector, tool +Y = Z × X.
    ///
    /// Stream semantics:
    ///   PlanarPrint               → no stream required; frames are vertical.
    ///   NonPlanarPrint            → `upVectors` is the slicer's own per-vertex
    ///                               `U` output — never derived from the normal.
    ///   SurfaceFollow             → `normals` is the per-vertex `N` output —
    ///                               never computed here.
    ///   Custom                    → explicit per-vertex approach vectors (tool -Z).
    /// </summary>
    public static class ProcessFrameBuilder
    {
        /// <summary>
        /// Tilt-deviation audit of a finished frame list (deviation of the
        /// frame's process axis from world -Z).
        /// </summary>
        public static ProcessFrameStats ComputeStats(IEnumerable<Plane> frames)
        {
            var st = new ProcessFrameStats();
            int vertical = 0;
            bool sawSoft = false, sawHard = false;
            foreach (Plane f in frames)
            {
                st.FrameCount++;
                // The angle between -ZAxis and world -Z equals the angle between ZAxis and world
                // +Z, in degrees from 0 to 180. A frame tilted to horizontal gives 90, and one
                // pointing straight down gives 180.
                double dev = Vector3d.VectorAngle(-f.ZAxis, -Vector3d.ZAxis) * 180.0 / Math.PI;
                if (dev < st.MinDeviationDeg) st.MinDeviationDeg = dev;
                if (dev > st.MaxDeviationDeg) st.MaxDeviationDeg = dev;
                // Frames within 5° of world +Z count as vertical. This count is only turned into a
                // fraction when at least one frame exists.
                if (dev <= 5.0) vertical++;
                if (dev < 15.0) sawSoft = true;
                if (dev > 75.0) sawHard = true;
            }
            if (st.FrameCount > 0) st.VerticalFraction = (double)vertical / st.FrameCount;
            else { st.MinDeviationDeg = 0; st.MaxDeviationDeg = 0; }
            // The flag is set when some frames are near vertical (under 15°) and others are steep
            // (over 75°) in the same list.
            st.MixedConventionFlag = sawSoft && sawHard;
            return st;
        }

        public static List<Plane> BuildBranch(IReadOnlyList<Point3d> points,
                                              ProcessFrameMode mode,
                                              IReadOnlyList<Vector3d> normals,
                                              IReadOnlyList<Vector3d> upVectors,
                                              IReadOnlyList<Vector3d> customApproach)
        {
            if (points == null || points.Count == 0)
                return new List<Plane>();

            // PlanarPrint maps to null and skips validation, since it reads no stream.
            IReadOnlyList<Vector3d> streamForMode =
                  mode == ProcessFrameMode.NonPlanarPrint ? upVectors
                : mode == ProcessFrameMode.SurfaceFollow  ? normals
                : mode == ProcessFrameMode.Custom        ? customApproach
                : null;
            // The name is only used in error text. PlanarPrint falls into "customVectors" but
            // never throws.
            string streamName =
                  mode == ProcessFrameMode.NonPlanarPrint ? "upVectors (slicer 'U' output)"
                : mode == ProcessFrameMode.SurfaceFollow  ? "normals (slicer 'N' output)"
                                                          : "customVectors";

            if (mode != ProcessFrameMode.PlanarPrint)
            {
                if (streamForMode == null)
                    throw new ArgumentException(
                        "Mode " + mode + " requires the " + streamName + " stream — it is not wired. No silent fallback.");
                // Equal counts guarantee that indexing by i below stays in range.
                if (streamForMode.Count != points.Count)
                    throw new ArgumentException(
                        "Mode " + mode + ": " + streamName + " has " + streamForMode.Count +
                        " values but the branch has " + points.Count + " points — streams must be parallel per branch.");
            }

            var frames = new List<Plane>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                Vector3d processVec;
                switch (mode)
                {
                    case ProcessFrameMode.PlanarPrint:
                        processVec = Vector3d.ZAxis; // no usable signal — vertical
                        break;
                    case ProcessFrameMode.NonPlanarPrint:
                        processVec = upVectors[i];
                        break;
                    case ProcessFrameMode.SurfaceFollow:
                        processVec = normals[i];
                        break;
                    default: // Custom — explicit approach, used exactly as given
                        // Custom vectors are tool -Z, so they are negated to get the +Z process
                        // vector.
                        processVec = -customApproach[i];
                        break;
                }

                // A zero-length vector has no direction and cannot be unitized, so it falls back
                // to vertical.
                if (processVec.Length < 1e-9) processVec = Vector3d.ZAxis; // degenerate vector
                processVec.Unitize();

                // Path tangent (forward difference; last vertex carries second-to-last).
                Vector3d tangent;
                // A single point has no neighbour to difference against, so world X stands in as
                // the tangent.
                if (points.Count == 1) tangent = Vector3d.XAxis;
                else if (i == points.Count - 1) tangent = points[i] - points[i - 1];
                else tangent = points[i + 1] - points[i];

                // Project tangent ⟂ process vector (Gram-Schmidt).
                Vector3d xAxis = tangent - (tangent * processVec) * processVec;
                // This also catches duplicate consecutive points, where the difference is a zero
                // tangent.
                if (xAxis.Length < 1e-9)
                {
                    // Tangent parallel to process vector — world-XY-derived
                    // tool frame, never a crash.
                    xAxis = Vector3d.XAxis - (Vector3d.XAxis * processVec) * processVec;
                    // World X is only parallel to the process vector when that vector is ±X, and
                    // then world Y is used instead.
                    if (xAxis.Length < 1e-9)
                        xAxis = Vector3d.YAxis - (Vector3d.YAxis * processVec) * processVec;
                }
                xAxis.Unitize();

                // Z × X keeps the frame right-handed, so the plane normal X × Y equals processVec.
                Vector3d yAxis = Vector3d.CrossProduct(processVec, xAxis);
                frames.Add(new Plane(points[i], xAxis, yAxis));
            }

            return frames;
        }
    }
}
