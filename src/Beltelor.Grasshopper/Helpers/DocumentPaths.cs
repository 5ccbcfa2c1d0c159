using System;
using System.IO;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Turns a path typed into a component into a full one. Absolute paths are
    /// used as given; relative paths are resolved against the folder the
    /// definition is saved in.
    /// </summary>
    internal static class DocumentPaths
    {
        /// <summary>
        /// Resolves the path. Surrounding whitespace and quotes are removed
        /// first; a rooted path is returned as its full form, a relative one
        /// needs a saved definition.
        /// </summary>
        /// <returns>The full path, or null with <paramref name="problem"/> set.</returns>
        internal static string Resolve(global::Grasshopper.Kernel.IGH_DocumentObject owner, string path, out string problem)
        {
            problem = null;
            // Trimming spaces, then quotes, then spaces again accepts a pasted value such as ` "
            // C:\a b.urdf " `. A null path becomes null here and gets the same "no file path"
            // result as an empty one.
            string trimmed = path?.Trim().Trim('"').Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                problem = "no file path given.";
                return null;
            }
            // IsPathRooted and GetFullPath throw on illegal characters or bad formats. The catch
            // below turns that into a problem message instead of an exception.
            try
            {
                if (Path.IsPathRooted(trimmed))
                    return Path.GetFullPath(trimmed);

                // A null owner, or one not in a document, gives no document and takes the "not
                // saved yet" path.
                var document = owner?.OnPingDocument();
                if (document == null || !document.IsFilePathDefined)
                {
                    problem = "'" + trimmed + "' is relative to the folder this definition is saved in, " +
                              "and it has not been saved yet. Save it, or give a full path.";
                    return null;
                }
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(document.FilePath), trimmed));
            }
            catch (Exception ex)
            {
                problem = $"not a usable path: '{trimmed}' ({ex.Message}).";
                return null;
            }
        }
    }
}
