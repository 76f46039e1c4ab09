using System.Runtime.InteropServices;

namespace EvreRio.Core
{
    /// <summary>
    /// The delta-patch DLL: applies a patch file to an old file, writing the new file.
    /// </summary>
    internal static class PatchApi
    {
        /// <summary>
        /// True where newFile was written from oldFile and patchFile. Paths go as UTF-16 and the
        /// result comes back as a 4-byte BOOL.
        /// </summary>
        [DllImport("mspatcha.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ApplyPatchToFileW(string patchFile, string oldFile, string newFile, uint applyOptionFlags);
    }
}
