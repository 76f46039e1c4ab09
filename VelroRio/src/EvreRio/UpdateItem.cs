using System;
using System.Collections;
using System.Xml;

using Microsoft.Win32;

using Talretec.Win32;

using VelroRio.Filter;
using VelroRio.Protocol;
using VelroRio.Util;

namespace EvreRio
{
    /// <summary>
    /// A package: an installed one (its key under the update key), one named by an old INI main
    /// config, or a new release offered though not installed. Its filter holds its product list.
    /// </summary>
    public class UpdateItem
    {
        private string m_product = string.Empty;
        private string m_name = string.Empty;
        private string m_path = string.Empty;
        private string m_installVersion = string.Empty;
        private string m_updateVersion = string.Empty;
        private bool m_newRelease = false;
        private FilterInterface m_filter = null;
        private string m_cdn = string.Empty;
        private string m_key = string.Empty;
        private Uri m_updateInfoUri = null;

        /// <summary>
        /// Left out of this update by the user.
        /// </summary>
        public bool Except { get; set; }

        /// <summary>
        /// Reads the package's key under the update key; false where the key or its Version is missing.
        /// </summary>
        public bool Initialize(string product)
        {
            RegistryKey key = null;
            RegistryConfig.OpenUpdateHKLM(ref key, product);
            if (null == key)
            {
                return false;
            }

            bool result = SetInfo(product, name => key.GetValue(name));
            key.Close();
            return result;
        }

        /// <summary>
        /// A package named in an old INI main config: the section of that name gives what the
        /// registry key would (Version, Path, ProductName, ProductName_Enu); false where it gives no Version.
        /// </summary>
        public bool Initialize(string product, string iniPath)
        {
            return SetInfo(product, name => INIManager.GetString(product, name, null, iniPath));
        }

        /// <summary>
        /// A new release: not installed, so no version, no install folder and no filter.
        /// </summary>
        public void InitializeNewPackage(string product, string mainConfigPath)
        {
            m_product = product;
            m_name = product;
            m_newRelease = true;
        }

        public string GetProduct()
        {
            return m_product;
        }

        /// <summary>
        /// The display name; the key name where the package gives none.
        /// </summary>
        public string GetName()
        {
            return m_name;
        }

        public string GetPath()
        {
            return m_path;
        }

        public string GetInstallVersion()
        {
            return m_installVersion;
        }

        /// <summary>
        /// The install version until SetInfoFromXml reads the package config's.
        /// </summary>
        public string GetUpdateVersion()
        {
            return m_updateVersion;
        }

        public bool IsNewRelease()
        {
            return m_newRelease;
        }

        public FilterInterface GetFilter()
        {
            return m_filter;
        }

        internal void SetFilter(FilterInterface filter)
        {
            m_filter = filter;
        }

        /// <summary>
        /// Asks the server for this package's CDN and key, and keeps them when it answers OK.
        /// </summary>
        public void SetCDN(ProtocolBase protocol)
        {
            string cdn = string.Empty;
            string key = string.Empty;
            int delay = 0;
            UpdateServerResult result = protocol.GetCDN(GetProduct(), ref cdn, ref key, ref delay);
            if (UpdateServerResult.OK == result)
            {
                m_cdn = cdn;
                m_key = key;
            }
            else
            {
                UpdateLog.WriteLog(string.Format("GetCDN ({0})", GetProduct()), result);
            }
        }

        public string GetCDN()
        {
            return m_cdn;
        }

        public string GetKey()
        {
            return m_key;
        }

        public void SetUpdateInfoUri(Uri uri)
        {
            m_updateInfoUri = uri;
        }

        public Uri GetUpdateInfoUri()
        {
            return m_updateInfoUri;
        }

        /// <summary>
        /// Takes the update version from the package config (Main/VersionInfo Version), which
        /// XmlManager already holds under packageConfigPath.
        /// </summary>
        public void SetInfoFromXml(string packageConfigPath)
        {
            XmlNode versionInfo = XmlManager.getNode("Main/VersionInfo", packageConfigPath);
            string version = XmlManager.getAttribute(versionInfo, "Version");
            if (0 < version.Length)
            {
                m_updateVersion = version;
            }
        }

        /// <summary>
        /// The filter's product list; empty where there is no filter or no list yet.
        /// </summary>
        public ArrayList GetProductList()
        {
            ArrayList list = null;
            if (null != m_filter)
            {
                list = m_filter.GetProductList();
            }
            return null != list ? list : new ArrayList();
        }

        /// <summary>
        /// Takes the package values (registry value names) that getValue gives; false without Version.
        /// </summary>
        private bool SetInfo(string product, Func<string, object> getValue)
        {
            m_product = product;
            m_name = product;

            object value = getValue(_RegistryPackage.Key.Version.ToString());
            if (null == value)
            {
                return false;
            }
            m_installVersion = value.ToString();
            m_updateVersion = m_installVersion;

            value = getValue(_RegistryPackage.Key.Path.ToString());
            if (null != value)
            {
                m_path = value.ToString();
            }

            value = null;
            if (IsEnglishName())
            {
                value = getValue(_RegistryPackage.Key.ProductName_Enu.ToString());
            }
            if (null == value)
            {
                value = getValue(_RegistryPackage.Key.ProductName.ToString());
            }
            if (null != value && 0 < value.ToString().Length)
            {
                m_name = value.ToString();
            }
            return true;
        }

        /// <summary>
        /// English names where the NorthAmerica option is set, or else where the user locale is en-US (1033).
        /// </summary>
        private static bool IsEnglishName()
        {
            RegistryKey option = Registry.LocalMachine.OpenSubKey(@"Software\Talretec\Shared\ExecuteOption90");
            if (null != option)
            {
                object northAmerica = option.GetValue("NorthAmerica");
                option.Close();
                if (null != northAmerica)
                {
                    return true;
                }
            }

            RegistryKey locale = Registry.CurrentUser.OpenSubKey(@"Software\TALRETEC\Global Settings\9.0\User Locales");
            if (null != locale)
            {
                object lcid = locale.GetValue("LCID");
                locale.Close();
                return lcid is int && 1033 == (int)lcid;
            }
            return false;
        }
    }
}
