using System;
using System.Windows.Controls;

namespace VelroRio.Updater.Page
{
    /// <summary>
    /// A package row of the end page; its products are its child rows. Tag holds its information page.
    /// </summary>
    public class EndCategoryItem : TreeViewItem
    {
        public EndCategoryItem(string name, Uri updateInfoUri)
        {
            Header = name;
            Tag = updateInfoUri;
            IsExpanded = true;
        }
    }
}
