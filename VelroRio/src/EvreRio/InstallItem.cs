using System;
using System.Collections;

namespace EvreRio
{
    /// <summary>
    /// An installed package as the end page lists it when there is no update: its name, its
    /// information page and its products.
    /// </summary>
    public class InstallItem
    {
        /// <summary>
        /// An installed product of the package.
        /// </summary>
        public class InstallProduct
        {
            public InstallProduct(string name, string version, Uri updateInfoUri, bool visible)
            {
                Name = name;
                Version = version;
                UpdateInfoUri = updateInfoUri;
                Visible = visible;
            }

            public string Name { get; }

            /// <summary>
            /// The file version of the product's main file.
            /// </summary>
            public string Version { get; }

            public Uri UpdateInfoUri { get; }

            public bool Visible { get; }
        }

        private string m_packageName = string.Empty;
        private Uri m_updateInfoUri = null;
        private ArrayList m_productList = new ArrayList();

        public void SetUpdateInfoUri(Uri uri)
        {
            m_updateInfoUri = uri;
        }

        public Uri GetUpdateInfoUri()
        {
            return m_updateInfoUri;
        }

        public void SetPackageName(string name)
        {
            m_packageName = name;
        }

        public string GetPackageName()
        {
            return m_packageName;
        }

        public void AddProduct(string name, string version, Uri uri, bool visible)
        {
            m_productList.Add(new InstallProduct(name, version, uri, visible));
        }

        /// <summary>
        /// The InstallProduct objects, in the order added.
        /// </summary>
        public ArrayList GetProductList()
        {
            return m_productList;
        }
    }
}
