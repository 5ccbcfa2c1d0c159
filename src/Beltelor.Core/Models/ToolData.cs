using System.Collections.Generic;
using Rhino.Geometry;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// Visual mesh + TCP offset for a tool.
    /// TCPInFlange = Plane.WorldXY + offset:
    ///   X = forward reach (along flange +X), Z = height above flange.
    /// World TCP = applyFK(basePose, joints) compose TCPInFlange
    /// </summary>
    public class ToolData
    {
        // Cached FlangeToTCP and TCPToFlange (computed once per change)
        private Transform? _flangeToTCP;
        /// <summary>
        /// Setting TCPInFlange does not clear these caches, so InvalidateCache must be called after
        /// changing it or both getters keep returning transforms for the old offset.
        /// </summary>
        private Transform? _tcpToFlange;

        /// <summary>
        /// Tool identifier (e.g., "default", "gripper", "pen").
        /// </summary>
        public string Name { get; set; } = "DefaultTool";

        /// <summary>
        /// TCP offset in flange coordinate system.
        /// Origin at TCP, axes in Plane.WorldXY convention:
        ///   X = forward reach (along flange X),
        ///   Y = across,
        ///   Z = tool axis (along drilling/grasping direction).
        /// </summary>
        public Plane TCPInFlange { get; set; } = Plane.WorldXY;

        /// <summary>
        /// The mesh data for visualization, unscaled and unoriented.
        /// </summary>
        public Mesh? VisualMesh { get; set; }

        /// <summary>
        /// Transform to apply to the visual mesh to align it with the robot's tool flange.
        /// </summary>
        public Transform VisualMeshOrigin { get; set; } = Transform.Identity;

        /// <summary>
        /// Scalar weight.
        /// </summary>
        public double Weight { get; set; } = 0.0;

        /// <summary>
        /// Centroid of the visual mesh.
        /// Useful for debugging and weight calculations.
        /// </summary>
        public Point3d Centroid { get; set; } = Point3d.Origin;

        // Cached FlangeToTCP
        public Transform FlangeToTCP
        {
            get
            {
                if (!_flangeToTCP.HasValue)
                {
                    // Maps flange-local coordinates onto the TCP frame: a TCPInFlange at (0, 0,
                    // 100) with world-aligned axes gives a pure +100 translation along Z.
                    _flangeToTCP = Transform.PlaneToPlane(Plane.WorldXY, TCPInFlange);
                }
                return _flangeToTCP.Value;
            }
        }

        // Cached TCPToFlange
        public Transform TCPToFlange
        {
            get
            {
                if (!_tcpToFlange.HasValue)
                {
                    // The cached FlangeToTCP is inverted, so it too must be current before this
                    // runs.
                    if (FlangeToTCP.TryGetInverse(out Transform invTransform))
                    {
                        _tcpToFlange = invTransform;
                    }
                    else
                    {
                        // When the inverse does not exist, identity is cached, and this getter
                        // then returns no offset at all.
                        _tcpToFlange = Transform.Identity;
                    }
                }
                return _tcpToFlange.Value;
            }
        }

        /// <summary>
        /// Given a target tool-tip plane (TCF), returns the flange plane (T0CF) that puts the TCP on it.
        /// Use for "go to point with this tool".
        /// </summary>
        public Plane TCFToT0CF(Plane tcfTarget)
        {
            // T0CF = TCF transformed by inverse of TCPInFlange (flange-relative orientation)
            Plane result = Plane.WorldXY;
            // The order matters: the TCP offset is stripped first, then the result is placed on
            // the target. A TCP at (0, 0, 100) with aligned axes and a WorldXY target gives a
            // flange at (0, 0, -100).
            result.Transform(Transform.PlaneToPlane(TCPInFlange, Plane.WorldXY));
            result.Transform(Transform.PlaneToPlane(Plane.WorldXY, tcfTarget));
            return result;
        }

        /// <summary>
        /// Inverse of TCFToT0CF: given the flange plane (T0CF), returns the tool-tip plane (TCF).
        /// </summary>
        public Plane T0CFToTCF(Plane t0cfPlane)
        {
            // TCF = TCPInFlange expressed in the flange frame
            Plane result = new Plane(TCPInFlange);
            // TCPInFlange is flange-local, so mapping WorldXY onto the flange plane carries it
            // into world coordinates.
            result.Transform(Transform.PlaneToPlane(Plane.WorldXY, t0cfPlane));
            return result;
        }

        /// <summary>
        /// Call after changing TCPInFlange, since the cached transforms are not refreshed by the
        /// setter.
        /// </summary>
        public void InvalidateCache() { _flangeToTCP = null; _tcpToFlange = null; }

        /// <summary>Tool where tipWorld is in world coordinates at identity state.
        /// Offset = tipWorld expressed in flange-local coordinates.</summary>
        public static ToolData FromTipPlaneAtFlange(Plane flangeWorld, Plane tipWorld, string name = "tcpPlane")
        {
            Plane relative = tipWorld;
            // This expresses the tip in flange-local coordinates: a flange at (500, 0, 300) with
            // world axes and a tip at (500, 0, 400) give an origin of (0, 0, 100).
            relative.Transform(Transform.PlaneToPlane(flangeWorld, Plane.WorldXY));
            return new ToolData
            {
                Name = name,
                TCPInFlange = relative
            };
        }

        /// <summary>Tool where tipWorld is in world coordinates at joint state.
        /// Computes flange FK internally; offset = tipWorld relative to flange.</summary>
        public static ToolData FromTipPlane(RobotChain chain, List<double> jointState, Plane tipWorld, string name = "tcpPlane")
        {
            Plane flange = chain.ComputeFK(jointState);
            return FromTipPlaneAtFlange(flange, tipWorld, name);
        }

        /// <summary>Tool where tipWorld point is in world coords at joint state.
        /// Creates a plane at that point with the flange's orientation, then computes relative offset.</summary>
        public static ToolData FromTipPoint(RobotChain chain, List<double> jointState, Point3d tipWorld, string name = "tcpPoint")
        {
            Plane flange = chain.ComputeFK(jointState);
            // The tip reuses the flange's axes, so the resulting TCPInFlange keeps WorldXY axes
            // and the offset is a pure translation.
            Plane tipPlane = new Plane(tipWorld, flange.XAxis, flange.YAxis);
            return FromTipPlaneAtFlange(flange, tipPlane, name);
        }

        public override string ToString()
        {
            // The format assumes millimetres and kilograms and rounds the TCP to one decimal.
            return $"Tool(\"{Name}\", TCP=({TCPInFlange.Origin.X:F1}, {TCPInFlange.Origin.Y:F1}, {TCPInFlange.Origin.Z:F1})mm, Weight={Weight:F2}kg)";
        }
    }
}
