using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;
using Beltelor.Core.Configs;

namespace Beltelor.Core.Calibration
{
    public static partial class CalibrationYamlWriter
    {
        /// <summary>
        /// Appends a verification record to the <c>verifications</c> of one mapping and returns the path written.
        /// A config in the user registry is updated in place. Any other config (a bundled one beside the plug-in)
        /// is left as it is: the record goes into a copy of it, with the same file name, in the user registry,
        /// where it replaces the bundled config.
        /// </summary>
        public static string AppendVerification(string configPath, string mappingId, VerificationRecordConfig record)
        {
            var file = RobotConfigLoader.LoadRaw(configPath);
            // Mapping ids match case-insensitively. A file that loads as null, or one without the
            // mapping, throws before anything is written.
            var mapping = file?.JointMappings?.FirstOrDefault(m => string.Equals(m.Id, mappingId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Mapping '" + mappingId + "' not found in " + configPath + ".");
            if (mapping.Verifications == null) mapping.Verifications = new List<VerificationRecordConfig>();
            // The new record goes after any existing verifications.
            mapping.Verifications.Add(record);

            // GetDirectoryName returns no trailing separator, so the registry path is trimmed to
            // compare equal.
            string registry = Path.GetFullPath(UserRegistryDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(configPath);
            if (!string.Equals(Path.GetDirectoryName(path), registry, StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(registry);
                // The copy keeps the source file name. An existing registry file of that name is
                // replaced by the loaded config plus the new record.
                path = Path.Combine(registry, Path.GetFileName(path));
            }
            var serializer = new SerializerBuilder()
                .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
                .Build();
            File.WriteAllText(path, serializer.Serialize(file));
            return path;
        }
    }
}
