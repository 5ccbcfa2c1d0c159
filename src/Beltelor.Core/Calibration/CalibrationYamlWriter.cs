using System;
using System.IO;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// Writes robot configs into the user registry.
    /// </summary>
    public static partial class CalibrationYamlWriter
    {
        /// <summary>%APPDATA%\Beltelor\Registry — user configs, loaded after the bundled ones.</summary>
        public static string UserRegistryDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Beltelor", "Registry");
    }
}
