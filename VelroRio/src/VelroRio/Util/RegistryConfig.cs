using System;
using Microsoft.Win32;

namespace VelroRio.Util
{
    /// <summary>
    /// Opens the update key HKLM\Software\Talretec\VelroRio, or a key under it.
    /// </summary>
    internal static class RegistryConfig
    {
        private const string UPDATE_KEY = @"Software\Talretec\VelroRio";

        /// <summary>
        /// Read only; key stays null where it is missing.
        /// </summary>
        public static void OpenUpdateHKLM(ref RegistryKey key)
        {
            OpenUpdateHKLM(ref key, string.Empty);
        }

        public static void OpenUpdateHKLM(ref RegistryKey key, string subKey)
        {
            key = Registry.LocalMachine.OpenSubKey(GetKeyName(subKey), false);
        }

        /// <summary>
        /// Writable, created where it is missing; null where this user may not write it.
        /// </summary>
        public static void OpenWriteUpdateHKLM(ref RegistryKey key)
        {
            OpenWriteUpdateHKLM(ref key, string.Empty);
        }

        public static void OpenWriteUpdateHKLM(ref RegistryKey key, string subKey)
        {
            try
            {
                key = Registry.LocalMachine.CreateSubKey(GetKeyName(subKey));
            }
            catch (Exception)
            {
                key = null;
            }
        }

        private static string GetKeyName(string subKey)
        {
            if (string.IsNullOrEmpty(subKey))
            {
                return UPDATE_KEY;
            }
            return UPDATE_KEY + "\\" + subKey;
        }
    }

    /// <summary>
    /// Value names under the update key; ToString() is the name.
    /// </summary>
    internal class _RegistryUpdateMain
    {
        public enum Key { LastUpdate }
    }

    /// <summary>
    /// Value names under _protocol\tcp and _protocol\ftp.
    /// </summary>
    internal class _RegistryProtocol
    {
        public enum Key { Path }
    }

    /// <summary>
    /// Value names of a package key.
    /// </summary>
    internal class _RegistryPackage
    {
        public enum Key { Version, Path, ProductName, ProductName_Enu, Project, Delta }
    }

    /// <summary>
    /// Value names of a product key under its package.
    /// </summary>
    internal class _RegistryProduct
    {
        public enum Key { FilePath, Path, Project, Delta }
    }
}
