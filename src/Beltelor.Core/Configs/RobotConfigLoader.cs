using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using Beltelor.Core.Calibration;
using Beltelor.Core.Models;

namespace Beltelor.Core.Configs
{
    /// <summary>
    /// Loads the robot config registry: the configs bundled next to the plug-in
    /// (<c>Configs/robots/*.yaml</c>, convention profiles in <c>Configs/profiles/*.yaml</c>)
    /// and then the user registry, whose configs replace bundled ones with the same robot id.
    /// </summary>
    public static class RobotConfigLoader
    {
        /// <summary>
        /// Shared by every call, so warnings from a direct LoadFile call stay here until the next
        /// LoadAll clears them.
        /// </summary>
        private static readonly List<string> _warnings = new List<string>();

        /// <summary>One line per config file the last <see cref="LoadAll"/> skipped.</summary>
        public static IEnumerable<string> LastLoadWarnings => _warnings.ToArray();

        /// <summary>
        /// Bundled configs load first, then the user registry, so a user file with the same robot
        /// id replaces the bundled one. Missing directories are skipped; if neither exists the
        /// result is empty.
        /// </summary>
        public static Dictionary<string, LoadedRobotConfig> LoadAll(string ghaDir)
        {
            _warnings.Clear();
            var configs = new Dictionary<string, LoadedRobotConfig>();
            foreach (var dir in new[] { Path.Combine(ghaDir, "Configs", "robots"), CalibrationYamlWriter.UserRegistryDirectory })
            {
                if (!Directory.Exists(dir)) continue;
                // Ordinal order makes duplicates resolve the same way on every machine: within one
                // directory, the last file name in ordinal order wins.
                foreach (var path in Directory.GetFiles(dir, "*.yaml").OrderBy(p => p, StringComparer.Ordinal))
                {
                    var config = LoadFile(path, ghaDir);
                    // The indexer overwrites a duplicate id where Add would throw.
                    if (config != null) configs[config.RobotModelId] = config;
                }
            }
            return configs;
        }

        public static RobotConfigFile LoadRaw(string path)
        {
            using (var reader = new StreamReader(path))
                return new DeserializerBuilder().Build().Deserialize<RobotConfigFile>(reader);
        }

        /// <returns>null when the file is not a valid robot config (the reason goes to the warnings).</returns>
        public static LoadedRobotConfig LoadFile(string path, string ghaDir)
        {
            try
            {
                var file = LoadRaw(path);
                var model = file?.RobotModel;
                // The id is the dictionary key, so a blank or whitespace-only id rejects the whole
                // file.
                if (string.IsNullOrWhiteSpace(model?.Id))
                    throw new InvalidDataException("no robot_model id.");

                var mappings = new Dictionary<string, JointMapping>();
                // A missing joint_mappings list gives a config with no mappings. If two mappings
                // share an id, the later one is kept.
                foreach (var m in file.JointMappings ?? new List<JointMappingConfig>())
                    mappings[m.Id] = ToJointMapping(m, ghaDir);
                return new LoadedRobotConfig(model.Id, model.Name ?? model.Id, model.Dof, path, model.InheritsProfile, mappings);
            }
            catch (Exception ex)
            {
                // Any failure (YAML syntax, an unknown profile, I/O) skips only this file, so one
                // bad config does not stop the rest of the load.
                _warnings.Add($"Skipped robot config '{Path.GetFileName(path)}': {ex.Message}");
                return null;
            }
        }

        /// <returns>null when no bundled profile has that id.</returns>
        public static ConventionProfileConfig FindProfile(string profileId, string ghaDir)
        {
            var dir = Path.Combine(ghaDir, "Configs", "profiles");
            if (!Directory.Exists(dir)) return null;
            // Every profile file is deserialized until one matches. A file that fails to parse
            // throws out of here, and LoadFile then skips the robot config that asked for it.
            foreach (var path in Directory.GetFiles(dir, "*.yaml"))
            {
                ConventionProfileFile file;
                using (var reader = new StreamReader(path))
                    file = new DeserializerBuilder().Build().Deserialize<ConventionProfileFile>(reader);
                if (file?.ConventionProfile?.Id == profileId) return file.ConventionProfile;
            }
            return null;
        }

        /// <summary>
        /// A mapping naming <c>inherits_profile</c> starts from that profile's mapping template
        /// (unless it lists entries of its own); <c>entry_overrides</c> then replace scale/offset
        /// of the entry with the same source index.
        /// </summary>
        private static JointMapping ToJointMapping(JointMappingConfig m, string ghaDir)
        {
            var entries = m.Entries;
            var provenance = m.Provenance;
            if (!string.IsNullOrWhiteSpace(m.InheritsProfile))
            {
                var profile = FindProfile(m.InheritsProfile, ghaDir)
                    ?? throw new InvalidDataException($"mapping '{m.Id}' inherits unknown convention profile '{m.InheritsProfile}'.");
                // The mapping's own entries take precedence over the template, and an empty list
                // counts as none.
                if (entries == null || entries.Count == 0) entries = profile.MappingTemplate?.Entries;
                provenance ??= profile.MappingTemplate?.Provenance;
            }
            if (entries == null || entries.Count == 0)
                throw new InvalidDataException($"mapping '{m.Id}' has no entries.");

            var mapEntries = entries.Select(e =>
            {
                // If several overrides name the same source index, the last one applies. Terms are
                // never overridden.
                var o = m.EntryOverrides?.LastOrDefault(x => x.SourceIndex == e.SourceIndex);
                return new JointMapEntry(e.SourceIndex, o?.Scale ?? e.Scale, o?.Offset ?? e.Offset,
                    e.Terms?.Select(t => new JointMapTerm(t.SourceIndex, t.Coefficient)).ToArray());
            }).ToArray();

            // Only the last passing verification counts, with "pass" matched ignoring case. With
            // none, both the verification method and the date are null.
            var verification = m.Verifications?.LastOrDefault(v => string.Equals(v.Result, "pass", StringComparison.OrdinalIgnoreCase));
            // A tier of zero or below means no tier.
            return new JointMapping(m.Id, mapEntries, m.Tier > 0 ? m.Tier : (int?)null,
                ToProvenanceMethod(provenance?.Method), ToProvenanceMethod(verification?.Method), verification?.Date);
        }

        /// <summary>
        /// A method string names a <see cref="ProvenanceMethod"/> member, ignoring case, spaces,
        /// hyphens and underscores ("empirical calibration", "vendor-simulator-verification").
        /// A "live-readback" verification is a check on the hardware itself. Unknown: null.
        /// </summary>
        internal static ProvenanceMethod? ToProvenanceMethod(string method)
        {
            if (string.IsNullOrWhiteSpace(method)) return null;
            // Keeps only letters and digits, so "vendor-simulator-verification" becomes
            // "vendorsimulatorverification" and is compared to the enum names ignoring case.
            var key = new string(method.Where(char.IsLetterOrDigit).ToArray());
            // Checked before the enum names because "livereadback" matches no member; it counts as
            // EmpiricalCalibration.
            if (string.Equals(key, "livereadback", StringComparison.OrdinalIgnoreCase))
                return ProvenanceMethod.EmpiricalCalibration;
            foreach (ProvenanceMethod p in Enum.GetValues(typeof(ProvenanceMethod)))
                if (string.Equals(key, p.ToString(), StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }
    }
}
