using System;
using System.Collections;

using Microsoft.Win32;

using VelroRio.Filter;
using VelroRio.Filter.Delta;
using VelroRio.Filter.Old;
using VelroRio.Protocol;
using VelroRio.Util;

namespace EvreRio.Core
{
    /// <summary>
    /// What the check, the research and the run share: the main config, the installed packages,
    /// a package's filter and the abort check.
    /// </summary>
    internal class CoreCommon
    {
        private static readonly string MAIN_CONFIG = "hupdate.cab";
        private static readonly string ENGINE_OLD = "Old";

        /// <summary>
        /// Downloads the main config from the CDN root into the temp folder and loads it with the
        /// protocol's key; path is the name under which XmlManager then holds it.
        /// </summary>
        internal UpdateServerResult GetDownloadMainConfig(ProtocolBase protocol, ref string path)
        {
            string localPath = Path.AddBackslash(Path.GetDownloadTempPath()) + MAIN_CONFIG;

            protocol.SetSubDirectory(string.Empty);
            UpdateServerResult result = DownloadConfig(protocol, MAIN_CONFIG, localPath, protocol.GetKey());
            if (UpdateServerResult.OK == result)
            {
                path = localPath;
            }
            return result;
        }

        /// <summary>
        /// An UpdateItem for each key under the update key that is a package (has a Version).
        /// </summary>
        internal ArrayList GetInstalledInfo()
        {
            ArrayList installed = new ArrayList();

            RegistryKey updateKey = null;
            RegistryConfig.OpenUpdateHKLM(ref updateKey);
            if (null != updateKey)
            {
                foreach (string name in updateKey.GetSubKeyNames())
                {
                    UpdateItem item = new UpdateItem();
                    if (item.Initialize(name))
                    {
                        installed.Add(item);
                    }
                }
                updateKey.Close();
            }

            return installed;
        }

        internal FilterInterface CreateFilter(ProtocolBase protocol, UpdateItem item)
        {
            string packageConfig;
            return CreateFilter(protocol, item, out packageConfig);
        }

        /// <summary>
        /// Downloads the package config into the temp folder's package folder and attaches to the
        /// item the filter that its engine type names: Engine="Old" with its Ini downloaded beside
        /// it, otherwise the delta filter. Null where a download fails.
        /// </summary>
        internal FilterInterface CreateFilter(ProtocolBase protocol, UpdateItem item, out string packageConfig)
        {
            packageConfig = string.Empty;

            protocol.SetCDN(item.GetCDN());
            protocol.SetKey(item.GetKey());
            protocol.SetSubDirectory(string.Empty);

            string package = item.GetProduct();
            string downloadRoot = Path.AddBackslash(Path.GetDownloadTempPath()) + package;
            string configPath = Path.AddBackslash(downloadRoot) + package + ".cab";
            UpdateServerResult result = DownloadConfig(protocol, package + ".cab", configPath, item.GetKey());
            if (UpdateServerResult.OK != result)
            {
                return null;
            }

            FilterInterface filter;
            string engine = XmlManager.getAttribute("Main/VersionInfo", "Engine", configPath);
            if (ENGINE_OLD == engine)
            {
                // The INI is a plain file from the CDN root.
                string ini = XmlManager.getAttribute("Main/VersionInfo", "Ini", configPath);
                string iniPath = Path.AddBackslash(downloadRoot) + ini;
                result = protocol.DownloadFile(ini, iniPath);
                if (UpdateServerResult.OK != result)
                {
                    UpdateLog.WriteLog(string.Format("Download {0}", ini), result);
                    return null;
                }
                filter = new ConfigFilterOld(downloadRoot, iniPath, package);
            }
            else
            {
                filter = new ConfigFilterDelta(downloadRoot, configPath, package);
            }

            item.SetFilter(filter);
            packageConfig = configPath;
            return filter;
        }

        /// <summary>
        /// True where the user aborted (waits while the run is held).
        /// </summary>
        internal bool IsAbortedRun()
        {
            return Interrupter.IsAbortedRun_WithEvent();
        }

        /// <summary>
        /// Downloads a config cabinet to localPath and loads it into XmlManager under that path.
        /// </summary>
        private UpdateServerResult DownloadConfig(ProtocolBase protocol, string file, string localPath, string key)
        {
            System.IO.Directory.CreateDirectory(localPath.Substring(0, localPath.LastIndexOf('\\')));

            UpdateServerResult result = protocol.DownloadFile(file, localPath);
            if (UpdateServerResult.OK != result)
            {
                UpdateLog.WriteLog(string.Format("Download {0}", file), result);
                return result;
            }

            try
            {
                XmlManager.addXml(localPath, key);
            }
            catch (Exception ex)
            {
                UpdateLog.WriteLog(string.Format("Invalid config {0}", file), ex.Message);
                return UpdateServerResult.Error_Invalid_Xml_Config;
            }
            return UpdateServerResult.OK;
        }
    }
}
