using System.IO;
using System.Text;

namespace Beltelor.Core.SceneCapture
{
    /// <summary>
    /// Write-temp-then-MOVE replacement, so export is safe to re-run on the same folder and an
    /// interrupted write can never leave a truncated artifact under a live name.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>
        /// Text is stored as UTF-8 without a byte-order mark and goes through the same
        /// temp-then-move path as byte writes.
        /// </summary>
        public static void WriteAllText(string path, string text)
        {
            WriteAllBytes(path, ScenePackageSerializer.Utf8NoBom.GetBytes(text));
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part; passing that to CreateDirectory would
            // throw.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temp name is fixed, so a leftover from an interrupted run is overwritten rather
            // than piling up.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);

            // File.Move throws when the destination exists, so the old file must go first.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }

        /// <summary>Replace <paramref name="target"/> with a byte copy of <paramref name="source"/> (same temp-then-move pattern).</summary>
        public static void CopyReplace(string source, string target)
        {
            string temp = target + ".tmp";
            // Overwrite is on so a stale temp copy cannot block the copy.
            File.Copy(source, temp, true);

            if (File.Exists(target))
            {
                File.Delete(target);
            }

            File.Move(temp, target);
        }
    }
}
