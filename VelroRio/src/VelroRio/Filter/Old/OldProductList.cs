using EvreRio;
using Talretec.Win32;
using VelroRio.Protocol;

namespace VelroRio.Filter.Old
{
    /// <summary>
    /// The products of an old-engine package INI ([Main] ProductCount, Product0 …) with its release
    /// ([Main] Project, Delta); only the products whose sections are found on the CDN stay.
    /// </summary>
    internal class OldProductList : ProductListBase
    {
        public OldProductList(ProtocolBase protocol, string package, string iniPath, string downloadPath)
        {
            PackageName = package;
            DownloadRoot = downloadPath;
            ReleaseProject = INIManager.GetString(_IniPackage.Section.Main, _IniPackage.Key.Project, string.Empty, iniPath);
            ReleaseDelta = INIManager.GetInt(_IniPackage.Section.Main, _IniPackage.Key.Delta, 0, iniPath);

            int count = INIManager.GetInt(_IniPackage.Section.Main, _IniPackage.Key.ProductCount, 0, iniPath);
            for (int i = 0; i < count; i++)
            {
                string name = INIManager.GetString(_IniPackage.Section.Main, _IniPackage.Key.Product.ToString() + i, string.Empty, iniPath);
                if (0 == name.Length)
                {
                    continue;
                }
                OldProductItem item = new OldProductItem(name, iniPath);
                if (!item.VerifyConfig(protocol))
                {
                    UpdateLog.WriteLog("Skip product", name);
                    continue;
                }
                Add(item);
            }
        }
    }
}
