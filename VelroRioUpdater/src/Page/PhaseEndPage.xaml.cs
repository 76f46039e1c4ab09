using System;
using System.Windows;
using System.Windows.Controls;
using EvreRio;
using VelroRio.Filter;

namespace VelroRio.Updater.Page
{
    /// <summary>
    /// The end page's product list: a row for each package with its products under it, and the
    /// information page of the selected row.
    /// </summary>
    public partial class PhaseEndPage : UserControl
    {
        public PhaseEndPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A row for an UpdateItem or an InstallItem; null for a package the user left out of the
        /// update (and for anything else), which gets no row.
        /// </summary>
        public EndCategoryItem AddCategoryItem(object item)
        {
            EndCategoryItem category = null;
            UpdateItem updateItem = item as UpdateItem;
            InstallItem installItem = item as InstallItem;

            if (updateItem != null && !updateItem.Except)
            {
                category = new EndCategoryItem(updateItem.GetName(), updateItem.GetUpdateInfoUri());
            }
            else if (installItem != null)
            {
                category = new EndCategoryItem(installItem.GetPackageName(), installItem.GetUpdateInfoUri());
            }

            if (category != null)
            {
                ItemTree.Items.Add(category);
            }
            return category;
        }

        /// <summary>
        /// A product row under category: an IProductItemBase (name, old and new version) or an
        /// InstallItem.InstallProduct (name and version). Hidden products and products the user
        /// left out get no row.
        /// </summary>
        public void AddUpdateItem(EndCategoryItem category, object subitem)
        {
            if (category == null)
            {
                return;
            }

            TreeViewItem row = null;
            IProductItemBase product = subitem as IProductItemBase;
            InstallItem.InstallProduct installed = subitem as InstallItem.InstallProduct;

            if (product != null && product.IsShowItem() && !product.IsRemoveMark())
            {
                row = new TreeViewItem();
                row.Header = string.Format("{0}  {1} \u2192 {2}", product.GetName(), product.GetOldVersion(), product.GetNewVersion());
                row.Tag = product.GetUpdateInfoUri();
            }
            else if (installed != null && installed.Visible)
            {
                row = new TreeViewItem();
                row.Header = string.Format("{0}  {1}", installed.Name, installed.Version);
                row.Tag = installed.UpdateInfoUri;
            }

            if (row != null)
            {
                category.Items.Add(row);
            }
        }

        /// <summary>
        /// Selects the first row and shows its information page.
        /// </summary>
        public void SelectItem()
        {
            if (ItemTree.Items.Count == 0)
            {
                return;
            }

            TreeViewItem first = (TreeViewItem)ItemTree.Items[0];
            first.IsSelected = true;
            ShowInformation(first.Tag as Uri);
        }

        /// <summary>
        /// The browser is a native window that the slide animation can't clip, so it is hidden
        /// before the page slides out.
        /// </summary>
        public void WebBrowserHide()
        {
            InfoBrowser.Visibility = Visibility.Hidden;
        }

        private void ShowInformation(Uri uri)
        {
            if (uri == null)
            {
                InfoBrowser.Visibility = Visibility.Hidden;
                return;
            }
            InfoBrowser.Visibility = Visibility.Visible;
            InfoBrowser.Navigate(uri);
        }

        private void ItemTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = e.NewValue as TreeViewItem;
            if (item != null)
            {
                ShowInformation(item.Tag as Uri);
            }
        }
    }
}
