using System;
using System.IO;

namespace Bbr.Setup
{
    internal static class Paths
    {
        /// <summary>
        /// Throws when any existing folder above the path is a reparse point (a junction or a
        /// symbolic link), so no import, copy or delete is redirected through a link.
        /// </summary>
        internal static void CheckParents(string path)
        {
            for (DirectoryInfo folder = new DirectoryInfo(Path.GetFullPath(path)).Parent;
                folder != null; folder = folder.Parent)
            {
                if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The folder " + folder.FullName + " is a link or junction. " +
                        "Choose a folder that is not redirected.");
            }
        }

        /// <summary>
        /// The full path of relative under root. Throws when relative is rooted or leaves root,
        /// so a recorded path can never point outside the folder it belongs to.
        /// </summary>
        internal static string Child(string root, string relative)
        {
            // Recorded paths use backslashes; they are separators wherever this runs.
            string normalized = relative.Replace('\\', Path.DirectorySeparatorChar);
            string parent = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.IsPathRooted(normalized) ? null : Path.GetFullPath(Path.Combine(parent, normalized));
            if (full == null || !full.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The path " + relative + " is outside " + root + ".");
            return full;
        }
    }
}
