using Talretec.Win32;

using VelroRio.Filter.Delta;

namespace VelroRio.Filter.Old
{
    /// <summary>
    /// A product of an old-engine package: DeltaProductItem's rules and CDN check, applied to the
    /// keys of the product's section in the package INI instead of the package config's attributes.
    /// </summary>
    internal class OldProductItem : DeltaProductItem
    {
        public OldProductItem(string productName, string iniPath)
            : base(productName, 0, iniPath)
        {
        }

        protected override string GetConfigValue(string key, string path)
        {
            return INIManager.GetString(GetProductName(), key, string.Empty, path);
        }

        protected override string GetConfigPackage(string path)
        {
            return INIManager.GetString(_IniPackage.Section.Main, _IniPackage.Key.Package, string.Empty, path);
        }
    }
}
