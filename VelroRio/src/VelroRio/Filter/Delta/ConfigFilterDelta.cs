using EvreRio;
using VelroRio.Protocol;
using VelroRio.Util;
using System;

namespace VelroRio.Filter.Delta
{
    /// <summary>
    /// Filter for XML (delta-engine) packages; Prepare has to succeed before GetProductList returns a list.
    /// </summary>
    internal class ConfigFilterDelta : FilterInterface
    {
        private String m_packageName;
        private String m_downloadPath;
        private String m_packageConfigPath;
        private DeltaProductList m_productList;

        public ConfigFilterDelta(String downloadPath, String packageConfigPath, String packageName)
        {
            this.m_downloadPath = downloadPath;
            this.m_packageConfigPath = packageConfigPath;
            this.m_packageName = packageName;
        }

        /// <summary>
        /// OK with products to update; Success_No_Update without any, OK_Delay where a product was
        /// left out for a network failure and none is left; Error_Invalid_Xml_Config where the
        /// config names another package.
        /// </summary>
        public override UpdateServerResult Prepare(ProtocolBase protocol)
        {
            String str = XmlManager.getAttribute(XmlManager.getNode("Main/VersionInfo", this.m_packageConfigPath), "Package");
            if (str != this.m_packageName || this.m_packageName.Length == 0)
            {
                return UpdateServerResult.Error_Invalid_Xml_Config;
            }
            this.m_productList = new DeltaProductList(protocol, str, true, this.m_packageConfigPath, this.m_downloadPath);
            if (this.m_productList.Count == 0)
            {
                return this.m_productList.IsNetworkFail() ? UpdateServerResult.OK_Delay : UpdateServerResult.Success_No_Update;
            }
            return UpdateServerResult.OK;
        }

        public override ProductListBase GetProductList()
        {
            return m_productList;
        }

        public override void ExceptItem(Object removeSelect, bool except)
        {
            // Only items of this product list get the remove mark.
            if (0 <= m_productList.IndexOf(removeSelect))
            {
                DeltaProductItem item = removeSelect as DeltaProductItem;
                item.EnableRemoveMark(except);
            }
        }

        /// <summary>
        /// True where a product of the list updates the updater itself.
        /// </summary>
        public override bool GetSelfUpdate()
        {
            foreach (DeltaProductItem item in m_productList)
            {
                if (item.GetSelfUpdate())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
