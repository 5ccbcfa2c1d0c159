/*
 * Builds a complete robot config from one calibration result and saves it as YAML in the user
 * registry. WriteCalibratedConfig fills a RobotConfigFile with the model, one URDF description,
 * one firmware profile, one tier-2 joint mapping and one calibration record. Those sections point
 * at each other through shared ids: the description id, the mapping id, the protocol string and a
 * calibration id built from the model id and the run time. Sha256 hashes the URDF for the
 * description's checksum. The file is named after the model id, so a later calibration of the same
 * model replaces the earlier file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using YamlDotNet.Serialization;
using Beltelor.Core.Configs;

namespace Beltelor.Core.Calibration
{
    public static partial class CalibrationYamlWriter
    {
        /// <summary>What the emitted config says about the robot it was measured on.</summary>
        public class RobotIdentity
        {
            /// <summary>
            /// Used as the file name, as the prefix of the calibration id, and as the display name
            /// when Name is null.
            /// </summary>
            public string ModelId;
            public string Name;
            public string Manufacturer;
            public int Dof;
            public string InheritsProfile;
            public string UrdfPath;
            public List<string> JointNames;
            /// <summary>
            /// Serves as the firmware profile's id and as the mapping's ToFirmware target, which is
            /// how the mapping finds its profile.
            /// </summary>
            public string Protocol;
            public int BaudRate;
            public List<int> ServoIds;
            /// <summary>
            /// Recorded both as the mapping provenance author and as the calibration record's
            /// operator.
            /// </summary>
            public string Operator;
        }

        /// <summary>
        /// Writes <c>&lt;user registry&gt;/&lt;modelId&gt;.yaml</c>: the robot, its URDF (with checksum),
        /// the firmware profile, a tier-2 joint mapping from the measured scale/offset of each
        /// firmware joint, and the calibration record it came from. Returns the path written.
        /// </summary>
        public static string WriteCalibratedConfig(RobotIdentity identity, CalibrationResult result)
        {
            // The invariant culture keeps the digits and separators independent of the machine's
            // locale; this day-only form fills both Provenance.Date and the record's Date.
            string date = result.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Resolution is one second, so two results stamped within the same second share an id.
            string calibrationId = identity.ModelId + "-calibration-" + result.Date.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            // FromDescription and Produces refer to these constants, which tie the mapping to the
            // description and the record to the mapping.
            const string DescriptionId = "urdf", MappingId = "calibrated";

            var file = new RobotConfigFile
            {
                SchemaVersion = 1,
                RobotModel = new RobotModelConfig
                {
                    Id = identity.ModelId,
                    Name = identity.Name ?? identity.ModelId,
                    Manufacturer = identity.Manufacturer,
                    Dof = identity.Dof,
                    InheritsProfile = identity.InheritsProfile
                },
                KinematicDescriptions = new List<KinematicDescriptionConfig>
                {
                    new KinematicDescriptionConfig
                    {
                        // The checksum is null when no file exists at UrdfPath, and the OmitNull
                        // serializer then leaves the field out.
                        Id = DescriptionId,
                        Role = "calibrated",
                        Format = "urdf",
                        Path = identity.UrdfPath,
                        JointNames = identity.JointNames,
                        ChecksumSha256 = File.Exists(identity.UrdfPath) ? Sha256(identity.UrdfPath) : null
                    }
                },
                FirmwareProfiles = new List<FirmwareProfileConfig>
                {
                    new FirmwareProfileConfig
                    {
                        Id = identity.Protocol,
                        Protocol = identity.Protocol,
                        BaudRate = identity.BaudRate,
                        ServoIds = identity.ServoIds,
                        AngleUnit = "radians",
                        HomeDescription = "Firmware readback at the URDF zero pose: [" +
                            string.Join(", ", result.ReferenceFirmware.Select(v => v.ToString("F4", CultureInfo.InvariantCulture))) + "]"
                    }
                },
                JointMappings = new List<JointMappingConfig>
                {
                    new JointMappingConfig
                    {
                        // Holds one entry per element of result.Joints, in that order. Each entry
                        // keeps the measured scale and offset plus the SourceIndex of the URDF
                        // joint it drives.
                        Id = MappingId,
                        FromDescription = DescriptionId,
                        ToFirmware = identity.Protocol,
                        Tier = 2,
                        Provenance = new ProvenanceConfig
                        {
                            Method = "empirical calibration",
                            Source = "Px-CalibrateMapping",
                            Author = identity.Operator,
                            Date = date,
                            CalibrationRef = calibrationId
                        },
                        Entries = result.Joints.Select(j => new JointMapEntryConfig
                        {
                            SourceIndex = j.SourceIndex,
                            Scale = j.Scale,
                            Offset = j.Offset,
                            JointName = j.JointName
                        }).ToList()
                    }
                },
                Calibrations = new List<CalibrationRecordConfig>
                {
                    new CalibrationRecordConfig
                    {
                        // MethodDetails records the composite error only when it was measured: a
                        // NaN CompositeMaxError is written as "skipped". An empty Warning becomes
                        // a null Note, so the note is omitted.
                        Id = calibrationId,
                        Date = date,
                        Operator = identity.Operator,
                        ReferencePose = new ReferencePoseConfig
                        {
                            Description = "URDF zero pose, confirmed by the operator against the viewport ghost",
                            UrdfAngles = result.ReferenceUrdf?.ToList(),
                            FirmwareAngles = result.ReferenceFirmware?.ToList()
                        },
                        MethodDetails = "Per joint: direction jog, range sweep, affine fit of reported against commanded firmware angle; " +
                            (double.IsNaN(result.CompositeMaxError) ? "composite multi-joint check skipped."
                                : "composite multi-joint check, max error " + result.CompositeMaxError.ToString("F5", CultureInfo.InvariantCulture) + " rad."),
                        Produces = MappingId,
                        FitResults = result.Joints.Select(j => new JointFitResultConfig
                        {
                            JointIndex = j.FirmwareIndex,
                            JointName = j.JointName,
                            DirectionSign = j.DirectionSign,
                            FittedGain = j.FittedGain,
                            ResidualRms = j.ResidualRms,
                            ResidualMax = j.ResidualMax,
                            Samples = j.Samples,
                            LowConfidence = j.LowConfidence,
                            Note = string.IsNullOrEmpty(j.Warning) ? null : j.Warning
                        }).ToList()
                    }
                }
            };

            // Creates the registry folder on first use and does nothing when it already exists.
            Directory.CreateDirectory(UserRegistryDirectory);
            string path = Path.Combine(UserRegistryDirectory, identity.ModelId + ".yaml");
            // OmitNull leaves null members out of the YAML instead of writing them as explicit
            // nulls.
            var serializer = new SerializerBuilder()
                .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
                .Build();
            // Replaces any config already in the registry under the same model id.
            File.WriteAllText(path, serializer.Serialize(file));
            return path;
        }

        /// <summary>
        /// Returns the digest as lowercase hex, two characters per byte, so 64 characters in all.
        /// </summary>
        private static string Sha256(string path)
        {
            // Both the hasher and the file stream are disposed once the hash is computed, so the
            // URDF is not held open.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
