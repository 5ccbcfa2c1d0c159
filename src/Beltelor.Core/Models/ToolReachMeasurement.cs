using System;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// How far a tool's own visual mesh actually reaches along its OWN approach axis — measured,
    /// in the unit that axis is expressed in.
    ///
    /// A single projection:
    ///   axis        = (TCPInFlange.ZAxis normalised)
    ///   meshReach   = max over vertices of (axis . v)   <- extent of the MESH along the axis
    ///   tcpReach    = axis . TCPInFlange.Origin         <- where the TCP is along the axis
    ///   shortfall   = tcpReach - meshReach              <- how far the TCP sits beyond the mesh = standoff
    /// It uses the ORIENTED axis rather than a per-axis max(|v|).
    /// </summary>
    public struct ToolReachMeasurement
    {
        /// <summary>False when no mesh or no approach axis was available to measure.</summary>
        public bool Measured;

        /// <summary>Extent of the mesh along the approach axis, mm.</summary>
        public double MeshAlongAxisMm;

        /// <summary>Where the TCP is along the approach axis, mm (positive = beyond the flange).</summary>
        public double TcpAlongAxisMm;

        /// <summary>
        /// TcpAlongAxisMm - MeshAlongAxisMm. POSITIVE = the TCP sits BEYOND the whole mesh: the mesh
        /// and the TCP disagree, and this much is the implied standoff.
        /// </summary>
        public double ShortfallMm;

        /// <summary>True when the TCP is measurably past the end of its own mesh.</summary>
        public bool Exceeds(double toleranceMm) => Measured && ShortfallMm > toleranceMm;
    }

    /// <summary>
    /// Shared reach measurement + diagnostic text for tool-mesh consumers.
    /// See ToolReachMeasurement for the method.
    /// </summary>
    public static class ToolMeshReach
    {
        /// <summary>Flagging threshold, mm.</summary>
        public const double DefaultToleranceMm = 5.0;

        /// <summary>Measures mesh reach + TCP station along the mesh's own approach axis.</summary>
        public static ToolReachMeasurement Measure(Rhino.Geometry.Mesh meshInFlange,
            Rhino.Geometry.Plane tcpInFlange)
        {
            var unmeasured = new ToolReachMeasurement { Measured = false };
            // A null or vertex-less mesh yields Measured = false, so Exceeds is then always false
            // whatever the tolerance.
            if (meshInFlange == null || meshInFlange.Vertices.Count == 0) return unmeasured;
            if (!tcpInFlange.IsValid) return unmeasured;

            var n = tcpInFlange.ZAxis;
            // A zero-length axis cannot be unitized. Unitizing the others keeps every dot product
            // below a true distance in the mesh's units.
            if (n.Length < 1e-9) return unmeasured;
            n.Unitize();

            // This projects the TCP origin, read as a vector from the flange origin, onto the
            // axis.
            double tcpAlong =
                tcpInFlange.Origin.X * n.X + tcpInFlange.Origin.Y * n.Y + tcpInFlange.Origin.Z * n.Z;

            // At least one vertex is guaranteed here, so the negative-infinity seed is always
            // replaced.
            double meshAlong = double.NegativeInfinity;
            foreach (var v in meshInFlange.Vertices.ToPoint3dArray())
                meshAlong = Math.Max(meshAlong, v.X * n.X + v.Y * n.Y + v.Z * n.Z);

            // With an axis along Z, a highest vertex at z = 80 and a TCP at z = 100, the shortfall
            // is 20, which exceeds DefaultToleranceMm.
            return new ToolReachMeasurement
            {
                Measured = true,
                MeshAlongAxisMm = meshAlong,
                TcpAlongAxisMm = tcpAlong,
                ShortfallMm = tcpAlong - meshAlong,
            };
        }

        /// <summary>One-line description of a measurement.</summary>
        public static string Echo(ToolReachMeasurement m) => m.Measured
            ? $"reaches {m.MeshAlongAxisMm:F1} mm along the approach axis (TCP at {m.TcpAlongAxisMm:F1} mm)"
            : "extent along the approach axis NOT MEASURABLE (no mesh or no approach axis)";

        /// <summary>One-line warning for a TCP that sits beyond its own tool mesh.</summary>
        public static string ShortfallMessage(ToolReachMeasurement m) =>
            $"TCP sits {m.ShortfallMm:F1} mm BEYOND the tool mesh along its own approach axis " +
            $"(mesh reaches {m.MeshAlongAxisMm:F1} mm, TCP is at {m.TcpAlongAxisMm:F1} mm). The mesh and " +
            "the TCP are wired separately and this is how they disagree — usually a longer mount was " +
            "specified in the TCP offset but the ORIGINAL tool mesh is still wired.";
    }
}
