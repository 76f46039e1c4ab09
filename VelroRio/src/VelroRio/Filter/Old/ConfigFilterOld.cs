/*
 * Filter for the INI-based old package format. It keeps the download path, INI path and expected
 * package name it was given. Prepare checks that the INI's Main package name equals the expected,
 * non-empty name, then builds an OldProductList from the protocol and paths. GetProductList and
 * ExceptItem both use that list, so Prepare must run first: before it, GetProductList returns
 * null.
 */
using EvreRio;
using VelroRio.Protocol;
using Talretec.Win32;
using System;
using System.Collections;

namespace VelroRio.Filter.Old
{
    internal class ConfigFilterOld : FilterInterface 
    {
        private String m_packageName;
        private String m_downloadPath;
        private String m_iniPath;
        private OldProductList m_productList;
        private ArrayList m_featureList = new ArrayList();

        public ConfigFilterOld(String downloadPath, String iniPath, String packageName)
        {
            this.m_downloadPath = downloadPath;
            this.m_iniPath = iniPath;
            this.m_packageName = packageName;
        }

        public override UpdateServerResult Prepare(ProtocolBase protocol)
        {
            String packageName = INIManager.GetString(_IniPackage.Section.Main, _IniPackage.Key.Package, "", this.m_iniPath);
            // A mismatched or empty name returns Error_Invalid_Xml_Config without building the
            // list.
            if (packageName != this.m_packageName || this.m_packageName.Length == 0) 
            {
                return UpdateServerResult.Error_Invalid_Xml_Config;
            }
            this.m_productList = new OldProductList(protocol, packageName, this.m_iniPath, this.m_downloadPath);
            // An empty list still stays stored, so GetProductList returns it. The non-OK result
            // makes GetUpdateList drop the package.
            if (this.m_productList.Count == 0)
            {
                UpdateLog.WriteLog(true, "DEBUG: in ConfigFilterOld.Prepare(). m_productList", UpdateServerResult.OK);
                return UpdateServerResult.Success_No_Update;
            }
            return UpdateServerResult.OK;
        }

        public override ProductListBase GetProductList()
        {
            return m_productList;
        }

        public override void ExceptItem(Object removeSelect, bool except)
        {
            // Items outside the list are ignored. Members get their removal mark set or cleared
            // according to except.
            if (0 <= m_productList.IndexOf(removeSelect))
            {
                OldProductItem item = removeSelect as OldProductItem;
                item.EnableRemoveMark(except);
            }
        }
    }
}
