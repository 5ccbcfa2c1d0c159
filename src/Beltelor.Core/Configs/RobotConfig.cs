/*
 * Plain property classes that YamlDotNet fills from YAML, plus one result object that holds a
 * finished load. Each YamlMember alias binds a snake_case YAML key to a property. A key missing
 * from the YAML leaves the property at its C# default: null for strings, lists and nested objects,
 * 0 for numbers, false for bools. RobotConfigFile and ConventionProfileFile are the two top-level
 * document shapes, and every other class here is nested beneath them. Strings such as
 * from_description, to_firmware, calibration_ref, produces and inherits_profile are plain text,
 * and nothing in these classes checks them against the id fields of other records.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Beltelor.Core.Models;

namespace Beltelor.Core.Configs
{
    /// <summary>
    /// YAML configuration file for a robot model.
    /// </summary>
    public class RobotConfigFile
    {
        /// <summary>
        /// An int, so a file without schema_version reads as 0 rather than failing; any version
        /// check has to happen wherever the file is consumed.
        /// </summary>
        [YamlMember(Alias = "schema_version")] public int SchemaVersion { get; set; }

        [YamlMember(Alias = "robot_model")] public RobotModelConfig RobotModel { get; set; }

        /// <summary>
        /// Each list stays null, not empty, when its key is absent, so code that walks these lists
        /// needs a null check first.
        /// </summary>
        [YamlMember(Alias = "kinematic_descriptions")]
        public List<KinematicDescriptionConfig> KinematicDescriptions { get; set; }

        [YamlMember(Alias = "firmware_profiles")]
        public List<FirmwareProfileConfig> FirmwareProfiles { get; set; }

        [YamlMember(Alias = "joint_mappings")]
        public List<JointMappingConfig> JointMappings { get; set; }

        [YamlMember(Alias = "calibrations")]
        public List<CalibrationRecordConfig> Calibrations { get; set; }
    }

    public class RobotModelConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }
        [YamlMember(Alias = "name")] public string Name { get; set; }
        [YamlMember(Alias = "manufacturer")] public string Manufacturer { get; set; }
        /// <summary>
        /// An absent dof reads as 0, and nothing here compares it with the length of joint_names,
        /// servo_ids or a mapping's entries.
        /// </summary>
        [YamlMember(Alias = "dof")] public int Dof { get; set; }
        [YamlMember(Alias = "url")] public string Url { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
        [YamlMember(Alias = "inherits_profile")] public string InheritsProfile { get; set; }
    }

    public class KinematicDescriptionConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }

        [YamlMember(Alias = "role")] public string Role { get; set; }

        [YamlMember(Alias = "format")] public string Format { get; set; }

        [YamlMember(Alias = "path")] public string Path { get; set; }

        /// <summary>
        /// The joint_names and axis_conventions lists are independent, and nothing here requires
        /// them to have the same length.
        /// </summary>
        [YamlMember(Alias = "joint_names")] public List<string> JointNames { get; set; }
        [YamlMember(Alias = "axis_conventions")] public List<string> AxisConventions { get; set; }
        /// <summary>SHA-256 of the file content.</summary>
        [YamlMember(Alias = "checksum_sha256")] public string ChecksumSha256 { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
    }

    public class FirmwareProfileConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }
        [YamlMember(Alias = "protocol")] public string Protocol { get; set; }
        [YamlMember(Alias = "baud_rate")] public int BaudRate { get; set; }
        /// <summary>
        /// A list of ints, so a non-numeric YAML item makes deserialization fail instead of being
        /// skipped.
        /// </summary>
        [YamlMember(Alias = "servo_ids")] public List<int> ServoIds { get; set; }
        [YamlMember(Alias = "angle_unit")] public string AngleUnit { get; set; }
        [YamlMember(Alias = "home_description")] public string HomeDescription { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
    }

    public class JointMappingConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }
        [YamlMember(Alias = "from_description")] public string FromDescription { get; set; }
        [YamlMember(Alias = "to_firmware")] public string ToFirmware { get; set; }

        /// <summary>
        /// Absent tier reads as 0, the same value as an explicit 0, so the two cases can't be told
        /// apart after loading.
        /// </summary>
        [YamlMember(Alias = "tier")] public int Tier { get; set; }

        /// <summary>
        /// Provenance: method / source / author / date / calibration_ref.
        /// </summary>
        [YamlMember(Alias = "provenance")] public ProvenanceConfig Provenance { get; set; }

        /// <summary>
        /// The entries list from the YAML; the non-null values in entry_overrides are kept apart
        /// from it rather than merged into it here.
        /// </summary>
        [YamlMember(Alias = "entries")] public List<JointMapEntryConfig> Entries { get; set; }

        /// <summary>Explicit per-entry overrides.</summary>
        [YamlMember(Alias = "entry_overrides")] public List<EntryOverrideConfig> EntryOverrides { get; set; }

        /// <summary>
        /// Read as a plain string, the same way as the robot model's inherits_profile key.
        /// </summary>
        [YamlMember(Alias = "inherits_profile")] public string InheritsProfile { get; set; }

        /// <summary>Verification records attesting to this mapping's correctness.</summary>
        [YamlMember(Alias = "verifications")] public List<VerificationRecordConfig> Verifications { get; set; }
    }

    /// <summary>
    /// YAML form of a per-model verification record.
    /// </summary>
    public class VerificationRecordConfig
    {
        [YamlMember(Alias = "method")] public string Method { get; set; }
        [YamlMember(Alias = "date")] public string Date { get; set; }
        [YamlMember(Alias = "operator")] public string Operator { get; set; }
        [YamlMember(Alias = "result")] public string Result { get; set; }
        [YamlMember(Alias = "oracle")] public string Oracle { get; set; }
        /// <summary>
        /// A plain int, so an omitted poses_tested reads as 0, while the two residual fields below
        /// are nullable so that an omitted value stays null instead of becoming 0.
        /// </summary>
        [YamlMember(Alias = "poses_tested")] public int PosesTested { get; set; }
        [YamlMember(Alias = "max_joint_residual_rad")] public double? MaxJointResidualRad { get; set; }
        [YamlMember(Alias = "max_tcp_error")] public double? MaxTcpError { get; set; }
        [YamlMember(Alias = "calibration_ref")] public string CalibrationRef { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
    }

    public class ProvenanceConfig
    {
        [YamlMember(Alias = "method")] public string Method { get; set; }
        [YamlMember(Alias = "source")] public string Source { get; set; }
        [YamlMember(Alias = "author")] public string Author { get; set; }
        [YamlMember(Alias = "date")] public string Date { get; set; }
        [YamlMember(Alias = "calibration_ref")] public string CalibrationRef { get; set; }
    }

    public class JointMapEntryConfig
    {
        /// <summary>
        /// Absent source_index reads as 0, which can't be told apart from a real first index.
        /// </summary>
        [YamlMember(Alias = "source_index")] public int SourceIndex { get; set; }
        /// <summary>
        /// Non-nullable, so an entry without a scale key deserializes with Scale 0.0, not 1.0; a
        /// value x times a scale of 0 plus an offset of 5 gives 5, whatever x is.
        /// </summary>
        [YamlMember(Alias = "scale")] public double Scale { get; set; }
        [YamlMember(Alias = "offset")] public double Offset { get; set; }
        [YamlMember(Alias = "joint_name")] public string JointName { get; set; }
        [YamlMember(Alias = "joint_role")] public string JointRole { get; set; }
        /// <summary>
        /// Terms stays null when omitted, and each term carries its own source_index and
        /// coefficient beside the entry's single source_index.
        /// </summary>
        [YamlMember(Alias = "terms")] public List<MapTermConfig> Terms { get; set; }
    }

    public class MapTermConfig
    {
        /// <summary>
        /// Coefficient is a non-nullable double, so a term written without a coefficient key reads
        /// as 0.
        /// </summary>
        [YamlMember(Alias = "source_index")] public int SourceIndex { get; set; }
        [YamlMember(Alias = "coefficient")] public double Coefficient { get; set; }
    }

    public class EntryOverrideConfig
    {
        [YamlMember(Alias = "source_index")] public int SourceIndex { get; set; }
        /// <summary>
        /// Nullable, unlike the entry fields, so an omitted scale stays null and can be told apart
        /// from an explicit scale: 0; joint_name likewise stays null when omitted.
        /// </summary>
        [YamlMember(Alias = "scale")] public double? Scale { get; set; }
        [YamlMember(Alias = "offset")] public double? Offset { get; set; }
        [YamlMember(Alias = "joint_name")] public string JointName { get; set; }
    }

    public class CalibrationRecordConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }
        /// <summary>
        /// Dates here and in the provenance and verification records stay as raw strings and are
        /// not parsed into date values.
        /// </summary>
        [YamlMember(Alias = "date")] public string Date { get; set; }
        [YamlMember(Alias = "operator")] public string Operator { get; set; }
        [YamlMember(Alias = "reference_pose")] public ReferencePoseConfig ReferencePose { get; set; }
        [YamlMember(Alias = "method_details")] public string MethodDetails { get; set; }
        [YamlMember(Alias = "firmware_serial")] public string FirmwareSerial { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
        [YamlMember(Alias = "produces")] public string Produces { get; set; }
        /// <summary>
        /// Holds one fit result per item; nothing here checks joint_index against the robot's dof
        /// or against other items.
        /// </summary>
        [YamlMember(Alias = "fit_results")] public List<JointFitResultConfig> FitResults { get; set; }
    }

    public class JointFitResultConfig
    {
        [YamlMember(Alias = "joint_index")] public int JointIndex { get; set; }
        [YamlMember(Alias = "joint_name")] public string JointName { get; set; }
        /// <summary>
        /// A plain int with no range enforced by this class, so any integer in the YAML is kept as
        /// written.
        /// </summary>
        [YamlMember(Alias = "direction_sign")] public int DirectionSign { get; set; }
        [YamlMember(Alias = "fitted_gain")] public double FittedGain { get; set; }
        [YamlMember(Alias = "residual_rms")] public double ResidualRms { get; set; }
        [YamlMember(Alias = "residual_max")] public double ResidualMax { get; set; }
        [YamlMember(Alias = "samples")] public int Samples { get; set; }
        /// <summary>
        /// Absent low_confidence reads as false.
        /// </summary>
        [YamlMember(Alias = "low_confidence")] public bool LowConfidence { get; set; }
        [YamlMember(Alias = "note")] public string Note { get; set; }
    }

    public class ReferencePoseConfig
    {
        [YamlMember(Alias = "description")] public string Description { get; set; }
        /// <summary>
        /// Both angle lists are independent, and their lengths aren't tied to each other or to dof
        /// here.
        /// </summary>
        [YamlMember(Alias = "urdf_angles")] public List<double> UrdfAngles { get; set; }
        [YamlMember(Alias = "firmware_angles")] public List<double> FirmwareAngles { get; set; }
    }

    /// <summary>
    /// YAML form of a convention profile.
    /// </summary>
    public class ConventionProfileFile
    {
        /// <summary>
        /// A separate top-level document from RobotConfigFile, with its own schema_version that
        /// also reads as 0 when missing.
        /// </summary>
        [YamlMember(Alias = "schema_version")] public int SchemaVersion { get; set; }
        [YamlMember(Alias = "convention_profile")] public ConventionProfileConfig ConventionProfile { get; set; }
    }

    public class ConventionProfileConfig
    {
        [YamlMember(Alias = "id")] public string Id { get; set; }
        [YamlMember(Alias = "name")] public string Name { get; set; }
        [YamlMember(Alias = "manufacturer")] public string Manufacturer { get; set; }
        [YamlMember(Alias = "description")] public string Description { get; set; }
        /// <summary>
        /// A null firmware_defaults or mapping_template means that block was absent from the file.
        /// </summary>
        [YamlMember(Alias = "firmware_defaults")] public FirmwareDefaultsConfig FirmwareDefaults { get; set; }
        [YamlMember(Alias = "mapping_template")] public MappingTemplateConfig MappingTemplate { get; set; }
        [YamlMember(Alias = "notes")] public string Notes { get; set; }
    }

    /// <summary>
    /// Carries protocol, baud_rate, angle_unit and home_description under the same keys
    /// FirmwareProfileConfig uses, but has no id, servo_ids or notes.
    /// </summary>
    public class FirmwareDefaultsConfig
    {
        [YamlMember(Alias = "protocol")] public string Protocol { get; set; }
        [YamlMember(Alias = "baud_rate")] public int BaudRate { get; set; }
        [YamlMember(Alias = "angle_unit")] public string AngleUnit { get; set; }
        [YamlMember(Alias = "home_description")] public string HomeDescription { get; set; }
    }

    /// <summary>
    /// Reuses ProvenanceConfig and JointMapEntryConfig, so template entries have the same shape and
    /// the same defaults (scale 0.0 when omitted) as a mapping's entries.
    /// </summary>
    public class MappingTemplateConfig
    {
        [YamlMember(Alias = "provenance")] public ProvenanceConfig Provenance { get; set; }
        [YamlMember(Alias = "entries")] public List<JointMapEntryConfig> Entries { get; set; }
    }

    /// <summary>
    /// Result of loading a robot configuration.
    /// </summary>
    public class LoadedRobotConfig
    {
        public string RobotModelId { get; }
        public string DisplayName { get; }
        public int Dof { get; }
        public string SourceFile { get; }
        public string ProfileId { get; }
        /// <summary>
        /// The read-only interface only limits what callers of this property can do; the underlying
        /// object is the Dictionary passed to the constructor.
        /// </summary>
        public IReadOnlyDictionary<string, JointMapping> Mappings { get; }

        public LoadedRobotConfig(string robotModelId, string displayName, int dof, string sourceFile,
            string profileId, Dictionary<string, JointMapping> mappings)
        {
            RobotModelId = robotModelId;
            DisplayName = displayName;
            Dof = dof;
            SourceFile = sourceFile;
            ProfileId = profileId;
            // The dictionary is stored by reference, not copied, so later changes the caller makes
            // to it show up through Mappings.
            Mappings = mappings;
        }
    }
}
