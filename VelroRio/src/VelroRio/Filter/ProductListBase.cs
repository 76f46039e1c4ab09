using System.Collections;
using Microsoft.Win32;
using VelroRio.Util;

namespace VelroRio.Filter
{
    /// <summary>
    /// The product items of one package, with the release that the package config names.
    /// </summary>
    public class ProductListBase : ArrayList
    {
        public string PackageName { get; set; }

        /// <summary>
        /// The package's folder in the temp folder; a phase downloads to DownloadRoot\ReleaseProject.
        /// </summary>
        public string DownloadRoot { get; set; }

        public string ReleaseProject { get; set; }

        public int ReleaseDelta { get; set; }

        /// <summary>
        /// The largest end delta of the items.
        /// </summary>
        public int GetPossibleEndDelta()
        {
            int endDelta = 0;
            foreach (IProductItemBase item in this)
            {
                if (endDelta < item.GetEndDeltaIndex())
                {
                    endDelta = item.GetEndDeltaIndex();
                }
            }
            return endDelta;
        }

        /// <summary>
        /// Writes the release each updated product now has (Project, Delta) under its product key.
        /// </summary>
        public void WriteUpdateVersion()
        {
            foreach (IProductItemBase item in this)
            {
                if (item.IsRemoveMark())
                {
                    continue;
                }
                RegistryKey key = null;
                RegistryConfig.OpenWriteUpdateHKLM(ref key, PackageName + "\\" + item.GetProductName());
                if (null != key)
                {
                    key.SetValue(_RegistryProduct.Key.Project.ToString(), item.GetProject(), RegistryValueKind.String);
                    key.SetValue(_RegistryProduct.Key.Delta.ToString(), item.GetEndDeltaIndex(), RegistryValueKind.DWord);
                    key.Close();
                }
            }
        }
    }
}
