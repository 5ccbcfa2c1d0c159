/*
 * Turns a name, a tool tip plane, an optional flange frame, an optional tool mesh and a weight
 * into a ToolData whose TCP and mesh are both in flange-local coordinates. SolveInstance first
 * resolves the flange-local TCP plane, converting world inputs when a valid flangeRef is wired. It
 * then measures how far the mesh reaches along the tool axis, builds the ToolData and writes a
 * text summary. Several checks raise warnings without stopping the solve: an exactly world-aligned
 * tip plane, a large off-axis local offset, a mesh that stops short of the TCP, and a near-zero
 * offset.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Beltelor.Core.Models;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Builds a <see cref="ToolData"/> object — a named tool attached to the end of the robot arm.
    ///
    /// The tool is defined by its TCP (Tool Center Point) offset in the FLANGE frame — the plane of the
    /// mounting face at the very end of the arm. Two ways to give it:
    ///
    ///   • flangeRef UNCONNECTED – tcpOffset is used directly as a flange-local plane.
    ///
    ///   • flangeRef CONNECTED   – tcpOffset is treated as a WORLD tip plane and converted into the
    ///                             flange frame given by flangeRef.
    ///
    /// A POINT wired into tcpOffset arrives as a world-oriented plane.
    /// </summary>
    public class CreateToolComponent : GH_Component
    {
        public CreateToolComponent()
          : base("Beltelor TCP Setup", "Px-TCP",
              "Tells the robot where its tool tip is.\n\nThe TCP (Tool Center Point) is the point that does the work — nozzle, pen tip, grip point. It is measured from the FLANGE, the mounting face at the end of the arm.\n\nLeave flangeRef empty to give an offset from the flange; wire it to pick the tip where it actually sits in the model.",
              "Beltelor", "Kinematics")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("name", "name", "Name for this TCP configuration (e.g. 'GripperTip', 'Extruder', 'Pen')", GH_ParamAccess.item, "TCP");
            pManager.AddPlaneParameter("tcpOffset", "tcpOffset", "A plane at the tool tip: origin = the tip, Z = the direction the tool points.\n\nWithout flangeRef: measured from the flange, e.g. Plane(0,0,50) = 50 mm out.\nWith flangeRef: where the tip actually sits in the model.\n\n⚠ A bare POINT here means 'tool points straight down'. Wrong for angled or side-mounted tools — give it an oriented plane.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddPlaneParameter("flangeRef", "flangeRef", "Optional — the robot's current flange frame (wire Px-JointTst's flange output).\n\nConnected: tcpOffset is read as the tip's actual position, and the offset is worked out for you. Not connected: tcpOffset is an offset from the flange.\n\n⚠ Use the flange frame from the SAME pose you picked the tip at, or the offset is wrong with no error.", GH_ParamAccess.item);
            pManager.AddMeshParameter("mesh", "mesh", "Optional — a mesh of the tool itself, used for display and for collision checking.\nModel it relative to the flange, or draw it in place and use Px-SetCPlane first.", GH_ParamAccess.item);
            pManager.AddNumberParameter("weight", "weight", "Tool weight in kg (for reference)", GH_ParamAccess.item, 0.0);

            // flangeRef and mesh have no defaults and may stay unwired; name, tcpOffset and weight
            // fall back to "TCP", world XY and 0.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("tcp", "tcp", "The finished tool. Wire it into Px-IKSolve, Px-CartPath, Px-PlacePart or Px-RRT.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("tcpLocal", "tcpLocal", "The resulting tip offset, measured from the flange.", GH_ParamAccess.item);
            pManager.AddTextParameter("info", "info", "TCP setup summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ── Inputs ───────────────────────────────────────────────────────
            string name = "TCP";
            // With the world-XY default, an unwired tcpOffset gives a zero offset, which later
            // triggers the identity warning.
            Plane tcpTargetOrOffset = Plane.WorldXY;
            Plane flangeRef = Plane.Unset;          // unset = not connected
            Mesh inputMesh = null;
            double weight = 0.0;

            DA.GetData(0, ref name);
            DA.GetData(1, ref tcpTargetOrOffset);
            // GetData's return value records whether flangeRef was supplied; the plane must also
            // be valid before the world conversion is used.
            bool flangeRefConnected = DA.GetData(2, ref flangeRef);
            DA.GetData(3, ref inputMesh);
            DA.GetData(4, ref weight);

            try
            {
                // ── Resolve tcpLocal: always a FLANGE-LOCAL plane (tool ↔ flange) ──
                Plane tcpLocal;
                string modeStr;
                // The summary repeats this same test later, so the reported mode and the mesh note
                // always agree with the branch taken here.
                if (flangeRefConnected && flangeRef.IsValid)
                {
                    // World tip plane + world flange frame → tip expressed in flange-local coords.
                    var td = ToolData.FromTipPlaneAtFlange(flangeRef, tcpTargetOrOffset, "tcpPlane");
                    // Only the flange-local plane is taken from this helper result; the ToolData
                    // that is output is built further down.
                    tcpLocal = td.TCPInFlange;
                    // An exact match with world X and Z, within 1e-9, is what a point cast to a
                    // plane produces; a hand-made oriented plane rarely lands on it.
                    if (tcpTargetOrOffset.XAxis.EpsilonEquals(Vector3d.XAxis, 1e-9) &&
                        tcpTargetOrOffset.ZAxis.EpsilonEquals(Vector3d.ZAxis, 1e-9))
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "tcpOffset orientation is exactly world-XY — if you wired a POINT, Grasshopper " +
                            "cast it to a world-oriented plane and the tool approach axis was NOT captured. " +
                            "For side-mounted or angled tools, wire an ORIENTED plane (origin = tip, Z = the direction the tool points).");
                    // Move the visual mesh from world into the flange frame as well.
                    if (inputMesh != null)
                    {
                        // Maps flangeRef onto world XY, so a mesh drawn in place ends up in the
                        // same flange-local frame as tcpLocal.
                        var flangeInverse = Transform.PlaneToPlane(flangeRef, Plane.WorldXY);
                        // The transform is applied to a duplicate so the mesh coming in from
                        // upstream is left unchanged.
                        inputMesh = inputMesh.DuplicateMesh();
                        inputMesh.Transform(flangeInverse);
                    }
                    modeStr = "World Plane Target → Auto Local (offset + rotation)";
                }
                else
                {
                    // Without a valid flangeRef the plane is taken as given, already flange-local.
                    tcpLocal = tcpTargetOrOffset;
                    modeStr = "Local Offset";

                    // A large offset that lies mostly off the tool axis usually means a world tip
                    // plane was wired without 'flangeRef'; warn rather than block.
                    double reachMag = tcpLocal.Origin.DistanceTo(Point3d.Origin);
                    double zComp    = Math.Abs(tcpLocal.Origin.Z);
                    // For example, origin (200, 0, 50) gives reach ≈ 206.2 and 50 < 185.6, so it
                    // warns; (0, 0, 200) has all 200 along Z and passes. An offset of 150 or less
                    // never warns.
                    if (reachMag > 150.0 && zComp < 0.9 * reachMag)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"tcpOffset is being read as a FLANGE-LOCAL offset ({reachMag:F0} mm from the flange, " +
                            $"only {zComp:F0} mm of it along the tool axis) because 'flangeRef' is not wired. " +
                            "A genuine tool offset points mostly along its own axis; an off-axis offset this large usually " +
                            "means a WORLD tool-tip plane was wired. If so, wire 'flangeRef' — the flange plane at " +
                            "the pose the tip was measured at — and this becomes a world target, converted for you. " +
                            "If the offset really is flange-local, ignore this.");
                }

                // ── Reach of the visual mesh along the tool axis (ToolMeshReach) ─────────
                var reach = ToolMeshReach.Measure(inputMesh, tcpLocal);
                // NaN marks a reach that was not measured and keeps the reach clause out of the
                // summary text.
                double meshReachMm = reach.Measured ? reach.MeshAlongAxisMm : double.NaN;
                double tcpReachMm  = reach.Measured ? reach.TcpAlongAxisMm  : double.NaN;

                // ── Warn when the visual mesh stops short of the TCP ─────────
                if (reach.Exceeds(ToolMeshReach.DefaultToleranceMm))
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        ToolMeshReach.ShortfallMessage(reach) +
                        "\n\nThis is NOT cosmetic. The visual mesh becomes the __tool__ COLLISION body and is what Px-CaptureScene writes to tool/tool.stl, " +
                        "so the run will draw the tool off the toolpath, check collisions against geometry that stops short, and freeze both into the package — " +
                        "while still reporting a correct TCP position error, because the kinematics use tcpOffset and are unaffected.\n\n" +
                        "Px-CaptureScene now REFUSES such a tool outright, so this warning is also the last point at which it is cheap to fix." +
                        "\n\nWire a mesh of the WHOLE assembly (everything past the flange — mount included; the collision body is one convex hull, so the mount's shape does not matter, only its extent).");


                // ── Build TCP ────────────────────────────────────────────────────
                // inputMesh is in flange-local coords; VisualMeshOrigin is identity.
                var tool = new ToolData
                {
                    Name = name,
                    TCPInFlange = tcpLocal,
                    VisualMesh = inputMesh,
                    VisualMeshOrigin = Transform.Identity,
                    Weight = weight,
                    Centroid = tcpLocal.Origin
                };

                // Outputs are set before the summary is built, so tcp and tcpLocal keep their
                // values even if the summary step throws.
                DA.SetData(0, tool);
                DA.SetData(1, tcpLocal);

                // ── Summary ──────────────────────────────────────────────────────
                double distFromFlange = tcpLocal.Origin.DistanceTo(Point3d.Origin);
                // The reach clause is added only when the measured value is finite.
                string meshInfo = inputMesh == null
                    ? "None"
                    : $"{inputMesh.Vertices.Count} vertices" +
                      (!double.IsNaN(meshReachMm) && !double.IsInfinity(meshReachMm)
                          ? $", reaches {meshReachMm:F1} mm along the approach axis (TCP at {tcpReachMm:F1} mm)"
                          : "");

                // Below 1e-3 the tip sits on the flange origin; this test looks at position only,
                // so a rotated tool with no offset still counts as identity.
                bool isIdentity = distFromFlange < 1e-3;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"TCP: \"{name}\"  [{modeStr}]");
                sb.AppendLine($"Local Offset: ({tcpLocal.Origin.X:F2}, {tcpLocal.Origin.Y:F2}, {tcpLocal.Origin.Z:F2}) mm");
                sb.AppendLine($"Distance from Flange: {distFromFlange:F2} mm");
                // Tool Z and X both equal to the flange axes within 1e-6 means there is no
                // rotation between tool and flange.
                bool isStandardTool = tcpLocal.ZAxis.EpsilonEquals(Vector3d.ZAxis, 1e-6)
                                   && tcpLocal.XAxis.EpsilonEquals(Vector3d.XAxis, 1e-6);
                sb.AppendLine($"Approach Axis (TCP Z in flange frame): ({tcpLocal.ZAxis.X:F3}, {tcpLocal.ZAxis.Y:F3}, {tcpLocal.ZAxis.Z:F3})" +
                              (isStandardTool ? "  [identity rotation: tool approach = flange Z]" : ""));
                if (flangeRefConnected && flangeRef.IsValid)
                {
                    sb.AppendLine($"World Target: ({tcpTargetOrOffset.Origin.X:F2}, {tcpTargetOrOffset.Origin.Y:F2}, {tcpTargetOrOffset.Origin.Z:F2})");
                    sb.AppendLine($"Flange Ref:   ({flangeRef.Origin.X:F2}, {flangeRef.Origin.Y:F2}, {flangeRef.Origin.Z:F2})");
                }
                // Weight is listed only when positive, so the default 0 is left out.
                if (weight > 0) sb.AppendLine($"Weight: {weight:F2} kg");
                // The note states which frame the mesh was read in, using the same test as the
                // mode choice.
                if (inputMesh != null)
                    sb.AppendLine($"Visual Mesh: {meshInfo}  [interpreted as {(flangeRefConnected && flangeRef.IsValid ? "WORLD at flangeRef → converted to flange-local" : "flange-local as wired")}]");
                if (isIdentity)
                {
                    sb.AppendLine("⚠ Identity: TCP = Flange (no offset)");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "TCP offset ≈ 0: the flange itself is the tool tip. "
                        + "If the target was picked at the flange origin, re-pick it at the "
                        + "PHYSICAL tool tip — a zero-offset TCP reproduces the no-tool failure "
                        + "mode (wrist embedded in the part at every contact frame).");
                }

                // info is written last; if anything above throws, the catch raises only a runtime
                // error and info is not set.
                DA.SetData(2, sb.ToString());
            }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // A new bitmap is decoded on every access; nothing is cached.
                string base64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAA2UlEQVR4nLWU2w3DIAxFTdU5GAImyXT8sAOTeIks4n4RJVaxr9vEEgrhcQ9+QBIRetJe4R21hk4UBwQtBpinD3iBA7QoCMEAU4w5Xb4AJJlVFEnohGoTEb+VIlKKHH09ZjTbA8+b1alPhidZiwHiRASGSIcrsP7xi/ZGF27bJkREgzkd/THuycEURMdDAC3SWhNrXptZpnrzvu/EzKnWKjnny9pVuJYefBO3/leeQDk4i51DpCE/A/6xMKD3fj9AJ9QbhwC6KrQYWkXua4pcJutGuyHyngNv/gNgfu+UMcwP9gAAAABJRU5ErkJggg==";
                byte[] bytes = Convert.FromBase64String(base64);
                return new System.Drawing.Bitmap(new System.IO.MemoryStream(bytes));
            }
        }

        /// <summary>
        /// Fixed identity that Grasshopper uses to match saved instances to this class; it must
        /// differ from every other component's.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B1D2F3A4-5E6C-7D8B-9A0F-1C2D3E4F5A6B");
    }
}
