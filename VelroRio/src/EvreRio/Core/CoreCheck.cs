using System;
using System.Xml;

using Microsoft.Win32;

using VelroRio.Protocol;
using VelroRio.Util;

namespace EvreRio.Core
{
    /// <summary>
    /// The quick check whether the server has an update, without building the update list.
    /// </summary>
    internal class CoreCheck : CoreCommon
    {
        /// <summary>
        /// True where an installed package that a Precedence node names has a release (package
        /// config VersionInfo Project/Delta) other than its registry key's, or where a NewRelease
        /// names a package that is not installed.
        /// </summary>
        internal bool IsOccurUpdate(ProtocolBase protocol)
        {
            string mainConfig = string.Empty;
            if (UpdateServerResult.OK != GetDownloadMainConfig(protocol, ref mainConfig))
            {
                return false;
            }
            // A package is installed where its key (with Version) opens by the name the node gives;
            // registry names are case-insensitive, and the node's spelling is the one the CDN knows.
            foreach (XmlNode node in XmlManager.getNodes("Main/Precedence", mainConfig))
            {
                UpdateItem item = new UpdateItem();
                if (!item.Initialize(XmlManager.getAttribute(node, "Name")))
                {
                    continue;
                }
                if (IsAbortedRun())
                {
                    return false;
                }

                string packageConfig;
                item.SetCDN(protocol);
                if (null != CreateFilter(protocol, item, out packageConfig) && IsOtherRelease(item.GetProduct(), packageConfig))
                {
                    UpdateLog.WriteLog("Update occurs", item.GetProduct());
                    return true;
                }
            }

            foreach (XmlNode node in XmlManager.getNodes("Main/NewRelease", mainConfig))
            {
                string name = XmlManager.getAttribute(node, "Name");
                if (0 < name.Length && !new UpdateItem().Initialize(name))
                {
                    UpdateLog.WriteLog("New release occurs", name);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True where the package config's release differs from the one in the package's key.
        /// </summary>
        private bool IsOtherRelease(string package, string packageConfig)
        {
            XmlNode versionInfo = XmlManager.getNode("Main/VersionInfo", packageConfig);
            string project = XmlManager.getAttribute(versionInfo, "Project");
            int delta;
            int.TryParse(XmlManager.getAttribute(versionInfo, "Delta"), out delta);

            object installedProject = null;
            object installedDelta = null;
            RegistryKey key = null;
            RegistryConfig.OpenUpdateHKLM(ref key, package);
            if (null != key)
            {
                installedProject = key.GetValue(_RegistryPackage.Key.Project.ToString());
                installedDelta = key.GetValue(_RegistryPackage.Key.Delta.ToString());
                key.Close();
            }

            int installedDeltaIndex;
            if (null == installedProject || null == installedDelta || !int.TryParse(installedDelta.ToString(), out installedDeltaIndex))
            {
                return true;
            }
            return project != installedProject.ToString() || delta != installedDeltaIndex;
        }
    }
}
