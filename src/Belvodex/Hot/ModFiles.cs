/*
 * Looks for a mod file at its slash path under the mod folder first, then by its bare name in the
 * folder itself, and returns null when neither exists.
 */
using System.IO;

namespace Belvodex.Hot
{
    // Where a mod's own files are: the path as given under the mod folder,
    // else the bare file name directly in that folder.
    internal static class ModFiles
    {
        internal static string Find(string folder, string relative)
        {
            string primary = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(primary)) return primary;

            // For example, a missing "assets/x.bundle" falls back to "x.bundle" in the folder.
            string fallback = Path.Combine(folder, Path.GetFileName(primary));
            return File.Exists(fallback) ? fallback : null;
        }
    }
}
