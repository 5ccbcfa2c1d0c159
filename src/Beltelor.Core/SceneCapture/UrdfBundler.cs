using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Beltelor.Core.Parsers;

namespace Beltelor.Core.SceneCapture
{
    /// <summary>
    /// Result of bundling a URDF into a scene package. Paths recorded by the writer come from
    /// here (the bundled file), so no re-derivation elsewhere.
    /// </summary>
    public sealed class UrdfBundleResult
    {
        public string BundledUrdfRelativePath;
        public int CopiedDependencyCount;
        public List<string> UnresolvedReferences = new List<string>();
        public List<string> Messages = new List<string>();
    }

    /// <summary>
    /// Copies the URDF and its referenced mesh files into the scene folder's <c>robot/</c>
    /// folder with deterministic relative names, rewrites the in-file mesh references to those
    /// relative names, and reports unresolved references.
    /// </summary>
    public static class UrdfBundler
    {
        public static UrdfBundleResult Bundle(string sourceUrdfPath, string sceneRoot)
        {
            if (string.IsNullOrWhiteSpace(sourceUrdfPath))
            {
                throw new ArgumentException("URDF path is required.");
            }

            // An absolute path gives an absolute source folder, which relative mesh references are
            // resolved against.
            sourceUrdfPath = Path.GetFullPath(sourceUrdfPath);
            if (!File.Exists(sourceUrdfPath))
            {
                throw new FileNotFoundException("URDF file was not found.", sourceUrdfPath);
            }

            UrdfBundleResult result = new UrdfBundleResult();
            string sourceDir = Path.GetDirectoryName(sourceUrdfPath);
            string robotRoot = Path.Combine(sceneRoot, "robot");
            Directory.CreateDirectory(robotRoot);

            XDocument doc;
            try
            {
                // Whitespace is preserved and saved unformatted, so the output differs from the
                // source only in rewritten attributes.
                doc = XDocument.Load(sourceUrdfPath, LoadOptions.PreserveWhitespace);
            }
            catch (Exception ex)
            {
                // Only the message of the parse error is kept.
                throw new InvalidOperationException("Could not parse URDF XML: " + ex.Message);
            }

            // Source path -> robot-relative bundled path (content-addressed name).
            Dictionary<string, string> bundled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Every attribute named "filename" is considered, at any depth and on any element.
            foreach (XAttribute attribute in doc.Descendants().Attributes("filename"))
            {
                string reference = attribute.Value.Trim();
                if (string.IsNullOrWhiteSpace(reference))
                {
                    continue;
                }

                string resolved = URDFParser.ResolveMeshReference(sourceDir, reference);
                // Unresolved references are left unchanged in the bundled file.
                if (resolved == null || !File.Exists(resolved))
                {
                    result.UnresolvedReferences.Add(reference);
                    continue;
                }

                string relative;
                // A file referenced several times is hashed and copied once, so
                // CopiedDependencyCount counts distinct files. Keys ignore case.
                if (!bundled.TryGetValue(resolved, out relative))
                {
                    relative = BuildAssetRelativePath(resolved);
                    // The stored path uses '/' for the XML and is converted to the platform
                    // separator for disk.
                    string destination = Path.Combine(robotRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    AtomicFile.CopyReplace(resolved, destination);
                    bundled[resolved] = relative;
                    result.CopiedDependencyCount++;
                }

                // The rewritten value is relative to robot/, where the bundled URDF sits beside
                // assets/.
                attribute.Value = relative;
            }

            // The bundled file keeps the source's sanitized name, so re-running replaces it.
            string fileName = SanitizeFileName(Path.GetFileName(sourceUrdfPath));
            string bundledUrdf = Path.Combine(robotRoot, fileName);

            AtomicFile.WriteAllText(
                bundledUrdf,
                doc.ToString(SaveOptions.DisableFormatting) + "\n");

            // The recorded path always uses '/', whatever the platform.
            result.BundledUrdfRelativePath = "robot/" + fileName;

            result.Messages.Add(
                "Bundled URDF: " + result.BundledUrdfRelativePath
                + " (" + result.CopiedDependencyCount + " dependencies copied, "
                + result.UnresolvedReferences.Count + " unresolved)");

            return result;
        }

        /// <summary>
        /// <c>assets/&lt;first 12 hex of sha-256&gt;-&lt;name&gt;&lt;ext&gt;</c>, relative to the
        /// <c>robot/</c> folder. Identical names with different content get different prefixes.
        /// </summary>
        private static string BuildAssetRelativePath(string resolvedPath)
        {
            string name = SanitizeFileName(Path.GetFileNameWithoutExtension(resolvedPath));
            // The extension is lowercased and the name is not, so "Base.STL" becomes "assets/<12
            // hex>-Base.stl".
            string extension = Path.GetExtension(resolvedPath).ToLowerInvariant();
            // Twelve hex characters keep 48 of the 256 digest bits.
            string hash = ComputeSha256(resolvedPath).Substring(0, 12);
            return "assets/" + hash + "-" + name + extension;
        }

        public static string ComputeSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(stream);
                // This gives lowercase hex, two characters per byte, 64 characters in all.
                return string.Concat(hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with <c>_</c> and trims the
        /// result; an empty result becomes <c>unnamed</c>.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "unnamed";
            }

            // Invalid characters depend on the platform, so one name can sanitize differently on
            // Windows and Linux.
            char[] invalid = Path.GetInvalidFileNameChars();
            string sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "unnamed" : sanitized;
        }
    }
}
