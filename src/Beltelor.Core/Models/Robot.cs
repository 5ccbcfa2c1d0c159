/*
 * Holds the robot model data that the URDF parser fills in: links with visual meshes, collision
 * meshes and collision primitives, plus the joints between them with origin, axis and limits.
 * JointData turns a joint value into the rigid transform that joint contributes. JointMapping
 * converts joint vectors between URDF space and firmware space using one affine entry per firmware
 * joint, and it refuses any entry that carries coupled terms. ProvenanceLabels turns a mapping's
 * provenance and verification into display text and into the warning shown before a live send.
 * ProcessFrameStats holds counters that are filled in elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// A mesh reference together with its loaded mesh; the parser stores LoadedMesh already scaled
    /// to millimeters and keeps Origin separate rather than applying it to the mesh.
    /// </summary>
    public class VisualData
    {
        public string MeshPath { get; set; }
        public Mesh LoadedMesh { get; set; }
        public Transform Origin { get; set; }
        public Color? Color { get; set; } = null;
    }

    public class CollisionPrimitive
    {
        public enum PrimitiveType { Box, Cylinder, Sphere }
        public PrimitiveType Type { get; set; }
        /// <summary>
        /// The layout depends on Type: as URDFParser fills it, a box holds three half-extents, a
        /// cylinder holds radius then length, and a sphere holds only its radius, all in
        /// millimeters.
        /// </summary>
        public double[] Dimensions { get; set; }
        public Transform Origin { get; set; } = Transform.Identity;
    }

    /// <summary>
    /// CollisionGeometry holds collision meshes and CollisionPrimitives holds box, cylinder and
    /// sphere shapes read from the same collision elements; ChildrenJoints lists the joints whose
    /// parent is this link, which is how the tree is linked downward.
    /// </summary>
    public class LinkData
    {
        public string Name { get; set; } = "unnamed";
        public List<VisualData> Visuals { get; set; } = new List<VisualData>();
        public List<VisualData> CollisionGeometry { get; set; } = new List<VisualData>();
        public List<CollisionPrimitive> CollisionPrimitives { get; set; } = new List<CollisionPrimitive>();
        public List<JointData> ChildrenJoints { get; set; } = new List<JointData>();
    }

    public class JointData
    {
        public string Name { get; set; } = "unnamed";
        /// <summary>
        /// A joint built without data is fixed, has limits of ±π and uses the Z axis; when a URDF
        /// joint has no axis element, the parser sets X instead.
        /// </summary>
        public string Type { get; set; } = "fixed";
        public Transform Origin { get; set; } = Transform.Identity;
        public Vector3d Axis { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// Radians for revolute joints; for prismatic joints the parser scales both limits to
        /// millimeters.
        /// </summary>
        public double LimitLower { get; set; } = -Math.PI;
        public double LimitUpper { get; set; } = Math.PI;
        public string ParentLinkName { get; set; }
        public string ChildLinkName { get; set; }
        /// <summary>
        /// Resolved by name from ChildLinkName during parsing; it stays null when no parsed link
        /// has that name.
        /// </summary>
        public LinkData ChildLink { get; set; }
        public double? LockedValue { get; set; }

        /// <summary>
        /// The rigid transform this joint contributes at the given joint value:
        /// a rotation about the axis for revolute joints, a translation along it
        /// for prismatic joints, identity otherwise.
        /// </summary>
        public Transform GetDynamicTransform(double value)
        {
            if (Type == "revolute")
            {
                // Pivots about Point3d.Origin, which is the joint's own frame, and takes the value
                // in radians; for example, axis Z with value π/2 turns +X into +Y.
                return Transform.Rotation(value, Axis, Point3d.Origin);
            }
            else if (Type == "prismatic")
            {
                // The distance is the value times the axis, and the parser unitizes the axis; for
                // example, value 25 with axis (0,0,1) moves 25 along Z.
                return Transform.Translation(Axis * value);
            }
            // Fixed joints and any other type string ignore the value.
            return Transform.Identity;
        }
    }

    /// <summary>
    /// One extra source index and coefficient pair that a coupled entry can carry; every conversion
    /// in JointMapping throws on an entry that has any of these.
    /// </summary>
    public readonly struct JointMapTerm
    {
        public readonly int SourceIndex;
        public readonly double Coefficient;
        public JointMapTerm(int sourceIndex, double coefficient)
        {
            SourceIndex = sourceIndex;
            Coefficient = coefficient;
        }
    }

    /// <summary>
    /// An affine map for one firmware joint: firmware = Scale × urdf[SourceIndex] + Offset,
    /// inverted as urdf = (firmware − Offset) / Scale.
    /// </summary>
    public readonly struct JointMapEntry
    {
        public readonly int SourceIndex;
        public readonly double Scale;
        public readonly double Offset;
        public readonly JointMapTerm[] AdditionalTerms;

        public JointMapEntry(int sourceIndex, double scale, double offset)
            : this(sourceIndex, scale, offset, null)
        { }

        public JointMapEntry(int sourceIndex, double scale, double offset, JointMapTerm[] additionalTerms)
        {
            // A zero scale is rejected because every URDF-ward conversion divides by Scale.
            if (scale == 0.0) throw new ArgumentException("Scale must not be zero.", nameof(scale));
            SourceIndex     = sourceIndex;
            Scale           = scale;
            Offset          = offset;
            AdditionalTerms = additionalTerms;
        }

        /// <summary>True when this entry is a single-source affine term.</summary>
        public bool IsDiagonal => AdditionalTerms == null || AdditionalTerms.Length == 0;
    }

    public static class ProvenanceLabels
    {
        /// <summary>
        /// Enum values not listed here fall back to the enum name.
        /// </summary>
        public static string ToDisplayLabel(ProvenanceMethod method)
        {
            switch (method)
            {
                case ProvenanceMethod.EmpiricalCalibration:     return "Verified on hardware";
                case ProvenanceMethod.ConventionTranscription:  return "Based on manufacturer standard";
                case ProvenanceMethod.TwoUrdfDerivation:        return "Derived from URDF comparison";
                case ProvenanceMethod.HandAuthored:             return "Hand-authored estimate";
                case ProvenanceMethod.VendorSimulatorVerification: return "Verified against vendor simulator";
                default:                                            return method.ToString();
            }
        }

        public static string ToLiveSendWarning(ProvenanceMethod method)
        {
            switch (method)
            {
                // Only hardware calibration gives null, meaning no warning is shown.
                case ProvenanceMethod.EmpiricalCalibration:
                    return null;
                case ProvenanceMethod.ConventionTranscription:
                    return "This mapping is based on a manufacturer standard, not verified on your specific robot — move slowly and check joint directions before running.";
                case ProvenanceMethod.TwoUrdfDerivation:
                    return "This mapping is derived from URDF comparison, not verified on hardware — move slowly and check joint directions before running.";
                case ProvenanceMethod.HandAuthored:
                    return "This mapping is a hand-authored estimate, not verified on hardware — move slowly and check joint directions before running.";
                case ProvenanceMethod.VendorSimulatorVerification:
                    return "This mapping was verified against a vendor simulator/oracle, but has NOT been calibrated on your physical robot — move slowly on first contact with real hardware.";
                default:
                    return "This mapping has unknown provenance — move slowly and check joint directions before running.";
            }
        }

        /// <summary>
        /// EmpiricalCalibration is checked first, so it gives null whatever the verification is.
        /// Otherwise a vendor-simulator verification replaces the method's own warning; for
        /// example, HandAuthored with VendorSimulatorVerification returns the simulator warning.
        /// </summary>
        public static string ToLiveSendWarning(ProvenanceMethod method, ProvenanceMethod? verification)
        {
            if (method == ProvenanceMethod.EmpiricalCalibration)
                return null;

            if (verification == ProvenanceMethod.VendorSimulatorVerification)
            {
                return ToLiveSendWarning(ProvenanceMethod.VendorSimulatorVerification);
            }

            return ToLiveSendWarning(method);
        }
    }

    /// <summary>
    /// An ordered, fixed set of entries indexed by firmware joint, with optional tier and
    /// provenance metadata used for warnings.
    /// </summary>
    public sealed class JointMapping
    {
        private readonly JointMapEntry[] _entries;

        public string Name { get; }
        /// <summary>
        /// The tier the owning model assigns to this mapping; null when none is declared.
        /// </summary>
        public int? Tier { get; }
        public ProvenanceMethod? Provenance { get; }
        public ProvenanceMethod? Verification { get; }
        public string VerificationDate { get; }

        public int Count => _entries.Length;

        public JointMapping(
            string           name,
            JointMapEntry[]  entries,
            int?             tier        = null,
            ProvenanceMethod? provenance = null,
            ProvenanceMethod? verification = null,
            string           verificationDate = null)
        {
            Name             = name    ?? throw new ArgumentNullException(nameof(name));
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            // The entries are copied so that later changes to the caller's array do not alter the
            // mapping; GetEntries hands out a copy for the same reason.
            _entries         = new JointMapEntry[entries.Length];
            Array.Copy(entries, _entries, entries.Length);
            Tier             = tier;
            Provenance       = provenance;
            Verification     = verification;
            VerificationDate = verificationDate;
        }

        /// <returns>null when no provenance is declared or no warning applies.</returns>
        public string GetLiveSendWarning()
        {
            // A mapping with no declared provenance gets no warning at all, not the
            // unknown-provenance one.
            if (!Provenance.HasValue)
                return null;
            return ProvenanceLabels.ToLiveSendWarning(Provenance.Value, Verification);
        }

        public JointMapEntry[] GetEntries()
        {
            var copy = new JointMapEntry[_entries.Length];
            Array.Copy(_entries, copy, _entries.Length);
            return copy;
        }

        /// <summary>
        /// Converts a firmware-space joint vector to URDF space, per joint,
        /// requiring every entry at those indices to be diagonal. Values past
        /// the mapped entries are passed through unchanged.
        /// </summary>
        public double[] FirmwareToUrdfPerJoint(double[] firmware)
        {
            // The output is as long as the input and uses the entry at the same index i;
            // SourceIndex is not read here. For example, with RoarmM2Waveshare entry 2, firmware
            // 2.0708 gives (2.0708 − π/2) / 1 ≈ 0.5.
            var urdf = new double[firmware.Length];
            for (int i = 0; i < firmware.Length; i++)
            {
                if (i < _entries.Length)
                {
                    var entry = _entries[i];
                    if (!entry.IsDiagonal)
                        throw new NotSupportedException(PerJointCoupledMessage(i));
                    urdf[i] = (firmware[i] - entry.Offset) / entry.Scale;
                }
                else
                {
                    urdf[i] = firmware[i];
                }
            }
            return urdf;
        }

        /// <summary>
        /// Converts a URDF-space joint vector to firmware space, per joint,
        /// requiring every entry to be diagonal. Missing URDF values count as 0.
        /// </summary>
        public double[] UrdfToFirmwarePerJoint(double[] urdfPerJoint)
        {
            // The output always has one value per entry, whatever the input length.
            var fw = new double[_entries.Length];
            for (int j = 0; j < _entries.Length; j++)
            {
                var entry = _entries[j];
                if (!entry.IsDiagonal)
                    throw new NotSupportedException(PerJointCoupledMessage(j));
                double u = j < urdfPerJoint.Length ? urdfPerJoint[j] : 0.0;
                fw[j] = entry.Scale * u + entry.Offset;
            }
            return fw;
        }

        private string PerJointCoupledMessage(int i)
        {
            return $"Mapping '{Name}' entry {i} carries coupled (sparse-row) terms — the sparse " +
                   "linear map is a reserved schema extension, not implemented yet.";
        }

        /// <summary>
        /// Reads URDF values through SourceIndex, so entries can reorder joints; the output has one
        /// value per entry. With RoarmM2Waveshare, urdf 0.3 on J1 gives −0.3, and a source index
        /// past the input end reads 0, so for example J4 gives its offset π.
        /// </summary>
        public double[] ToFirmware(double[] urdfAngles)
        {
            var fw = new double[_entries.Length];
            for (int j = 0; j < _entries.Length; j++)
            {
                var entry = _entries[j];
                if (!entry.IsDiagonal)
                    throw new NotSupportedException(
                        $"Mapping '{Name}' entry {j} carries coupled (sparse-row) terms. " +
                        "The sparse linear map is a reserved schema extension and is not implemented yet — refusing to convert rather than convert wrongly.");
                double u = entry.SourceIndex < urdfAngles.Length ? urdfAngles[entry.SourceIndex] : 0.0;
                fw[j] = entry.Scale * u + entry.Offset;
            }
            return fw;
        }

        public double[] ToUrdf(double[] fwAngles, double[] existingUrdf)
        {
            // Starts from a copy of existingUrdf, so joints that no entry covers keep their
            // current values and the caller's array is not changed.
            var urdf = new double[existingUrdf.Length];
            Array.Copy(existingUrdf, urdf, existingUrdf.Length);

            // Only the first min(entries, firmware values) entries are converted; for example, 4
            // entries, 3 firmware values and 6 URDF values write through the first 3 entries and
            // keep the rest.
            int count = Math.Min(_entries.Length, fwAngles.Length);
            for (int j = 0; j < count; j++)
            {
                var entry = _entries[j];
                if (!entry.IsDiagonal)
                    throw new NotSupportedException(
                        $"Mapping '{Name}' entry {j} carries coupled (sparse-row) terms. " +
                        "The sparse linear map is a reserved schema extension and is not implemented yet — refusing to convert rather than convert wrongly.");
                // An entry whose source index falls outside the URDF vector is skipped without
                // error.
                if (entry.SourceIndex < urdf.Length)
                    urdf[entry.SourceIndex] = (fwAngles[j] - entry.Offset) / entry.Scale;
            }
            return urdf;
        }

        public double[] ToUrdf(double[] fwAngles, int urdfDof)
        {
            return ToUrdf(fwAngles, new double[urdfDof]);
        }

        // Identity: firmware[i] == urdf[i] for i in 0..dof-1.
        public static JointMapping Identity(int dof)
        {
            // Each entry maps an index to itself with scale 1 and offset 0, so values pass through
            // unchanged; ToFirmware still pads or truncates its output to dof values.
            var entries = new JointMapEntry[dof];
            for (int i = 0; i < dof; i++)
                entries[i] = new JointMapEntry(i, 1.0, 0.0);
            return new JointMapping("Identity", entries);
        }

        // Convenience: 6-DOF identity.
        public static readonly JointMapping Identity6 = Identity(6);

        /// <summary>
        /// Signs reverse J1 and J2; J3 adds π/2, so urdf 0.5 becomes 0.5 + π/2 ≈ 2.0708 in
        /// firmware.
        /// </summary>
        public static readonly JointMapping RoarmM2Waveshare = new JointMapping("RoarmM2Waveshare", new JointMapEntry[]
        {
            new JointMapEntry(0, -1.0, 0.0),   // J1 (base): direction reversed
            new JointMapEntry(1, -1.0, 0.0),   // J2: direction reversed
            new JointMapEntry(2, +1.0, +Math.PI / 2),  // J3 (wrist): +π/2 offset
            new JointMapEntry(3, +1.0, +Math.PI),      // J4 (roll): π offset
        });

        // Placeholder: identity over the first four joints.
        public static readonly JointMapping RoarmM3Placeholder = new JointMapping("RoarmM3", new JointMapEntry[]
        {
            new JointMapEntry(0, 1.0, 0.0),
            new JointMapEntry(1, 1.0, 0.0),
            new JointMapEntry(2, 1.0, 0.0),
            new JointMapEntry(3, 1.0, 0.0),
        });
    }

    /// <summary>
    /// Accumulates process-frame statistics over a run's frames.
    /// </summary>
    public class ProcessFrameStats
    {
        public int FrameCount;

        /// <summary>
        /// These start at the opposite extremes so that the first deviation recorded replaces both.
        /// </summary>
        public double MinDeviationDeg = double.MaxValue;
        public double MaxDeviationDeg = double.MinValue;

        public double VerticalFraction;
        public bool MixedConventionFlag;
    }
}
