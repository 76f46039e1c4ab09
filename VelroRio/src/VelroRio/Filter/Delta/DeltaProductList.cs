using System;
using System.Xml;

using EvreRio;
using VelroRio.Protocol;
using VelroRio.Util;

namespace VelroRio.Filter.Delta
{
    /// <summary>
    /// The products of a delta-engine package config (Main/Product/*) with its release
    /// (Main/VersionInfo Project, Delta).
    /// </summary>
    internal class DeltaProductList : ProductListBase
    {
        private bool m_networkFail = false;

        /// <summary>
        /// With verify, keeps only the products whose sections VerifyConfig finds on the CDN.
        /// </summary>
        public DeltaProductList(ProtocolBase protocol, string package, bool verify, string packageConfig, string downloadRoot)
        {
            PackageName = package;
            DownloadRoot = downloadRoot;

            XmlNode versionInfo = XmlManager.getNode("Main/VersionInfo", packageConfig);
            ReleaseProject = XmlManager.getAttribute(versionInfo, "Project");
            int delta;
            int.TryParse(XmlManager.getAttribute(versionInfo, "Delta"), out delta);
            ReleaseDelta = delta;

            XmlNode products = XmlManager.getNode("Main/Product", packageConfig);
            if (null == products)
            {
                return;
            }
            foreach (XmlNode node in products.ChildNodes)
            {
                if (XmlNodeType.Element != node.NodeType)
                {
                    continue;
                }
                DeltaProductItem item = new DeltaProductItem(node.Name, 0, packageConfig);
                if (verify && !item.VerifyConfig(protocol))
                {
                    // A product whose Main section could not be checked is a network failure; one
                    // with no valid section left has nothing to update.
                    m_networkFail |= item.m_network_fail;
                    UpdateLog.WriteLog(string.Format("Skip product ({0}), network fail", node.Name), item.m_network_fail);
                    continue;
                }
                Add(item);
            }
        }

        /// <summary>
        /// True where a product was left out because its check failed on the network.
        /// </summary>
        public bool IsNetworkFail()
        {
            return m_networkFail;
        }
    }
}
