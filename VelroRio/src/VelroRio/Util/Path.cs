/*
 * Builds engine paths by appending a separator only where one is missing, tests whether a file's
 * full path lies under a folder's, and resets file attributes or deletes a folder only when the
 * target exists.
 */
using System;
using System.IO;

namespace VelroRio.Util
{
    /// <summary>
    /// Path helpers of the engine; its paths are built with backslashes.
    /// </summary>
    internal static class Path
    {
        private const string TEMP_FOLDER = "VelroRio";

        /// <summary>
        /// The engine's work folder: the system temp folder + VelroRio.
        /// </summary>
        public static string GetDownloadTempPath()
        {
            string temp = System.IO.Path.GetTempPath();
            // GetTempPath normally ends in a separator already; the check keeps "C:\Temp\" as is,
            // giving "C:\Temp\VelroRio" with no trailing backslash.
            AddBackslash(ref temp);
            return temp + TEMP_FOLDER;
        }

        public static void AddBackslash(ref string path)
        {
            // The length test comes first so an empty string is never indexed at -1; "" becomes
            // "\".
            if (0 == path.Length || '\\' != path[path.Length - 1])
            {
                path += "\\";
            }
        }

        /// <summary>
        /// Strings are immutable, so the caller's variable is left unchanged and only the returned
        /// copy has the backslash.
        /// </summary>
        public static string AddBackslash(string path)
        {
            AddBackslash(ref path);
            return path;
        }

        public static void AddSlash(ref string url)
        {
            if (0 == url.Length || '/' != url[url.Length - 1])
            {
                url += "/";
            }
        }

        /// <summary>
        /// True when file lies in folder or below it.
        /// </summary>
        public static bool IsIncludedPath(string folder, string file)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file))
            {
                return false;
            }
            try
            {
                // Trimming then adding one separator keeps "C:\Data" from matching
                // "C:\Database\x"; the folder itself does not count as included.
                string fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                return System.IO.Path.GetFullPath(file).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath rejects count as not included.
                return false;
            }
        }

        public static void UncheckReadonly(string file)
        {
            if (File.Exists(file))
            {
                // Normal replaces every attribute, so hidden and system flags are cleared along
                // with read-only.
                File.SetAttributes(file, FileAttributes.Normal);
            }
        }

        public static void UncheckReadonly(string folder, bool recursive)
        {
            if (Directory.Exists(folder))
            {
                UncheckReadonly(new DirectoryInfo(folder), recursive);
            }
        }

        public static void UncheckReadonly(DirectoryInfo folder, bool recursive)
        {
            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (FileInfo file in folder.GetFiles("*", option))
            {
                file.Attributes = FileAttributes.Normal;
            }
        }

        public static void RemoveDirectory(string folder, bool recursive)
        {
            if (Directory.Exists(folder))
            {
                // Without recursive, a non-empty folder makes Delete throw.
                Directory.Delete(folder, recursive);
            }
        }
    }
}
