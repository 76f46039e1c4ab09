/*
 * Builds the select step's view from the engine's update list and, once the user agrees, turns the
 * check box choices into filter exclusions before the step ends. Initialize walks each UpdateItem
 * once. It adds a bold package heading, then a checked CheckBox for each shown product the user
 * may deselect, or plain text for a shown product that is not selectable. The check boxes are also
 * kept in m_checkBoxes, with the product as Tag, so ApplySelection can match them to their
 * packages later. OnClickButton ends the step once: agree applies the selection and goes to the
 * next page, and cancel ends it as UserCancel.
 */
namespace VelroRio.Updater.Page
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using EvreRio;
    using VelroRio.Filter;
    using VelroRio.Updater.Properties;

    /// <summary>
    /// Lists the packages of the update and their shown products; the products the user may
    /// leave out get a check box, checked at first.
    /// </summary>
    class PhaseSelect : PhaseData
    {
        private ScrollViewer m_ui;
        /// <summary>
        /// The check box of each user-selectable product; its Tag is the product.
        /// </summary>
        private List<CheckBox> m_checkBoxes = new List<CheckBox>();
        /// <summary>
        /// Set by the first agree or cancel click; later clicks return at once, so the end event is
        /// raised at most once and ApplySelection never runs twice.
        /// </summary>
        private bool m_ended;

        public override PagePhase GetPhase()
        {
            return PagePhase.Select;
        }

        public override int GetVisibleButton()
        {
            return VisibleButton.Update | VisibleButton.Cancel;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_PageMessage_Select;
        }

        public override bool Initialize()
        {
            // Both are reset so that a second Initialize starts clean; without Clear, check boxes
            // of an earlier list would stay in m_checkBoxes and still reach ExceptItem.
            m_ended = false;
            m_checkBoxes.Clear();

            StackPanel list = new StackPanel();
            list.Margin = new Thickness(0, 12, 12, 12);
            foreach (UpdateItem updateItem in UpdateCore.GetInstance().GetServer().GetUpdateList())
            {
                TextBlock packageName = new TextBlock();
                packageName.Text = updateItem.GetName();
                packageName.FontWeight = FontWeights.Bold;
                packageName.Margin = new Thickness(0, 6, 0, 2);
                list.Children.Add(packageName);

                foreach (object productRaw in updateItem.GetProductList())
                {
                    // Entries that are not IProductItemBase, or that IsShowItem reports hidden,
                    // get no line and no check box, so ApplySelection never passes them to
                    // ExceptItem.
                    IProductItemBase product = productRaw as IProductItemBase;
                    if (product == null || !product.IsShowItem())
                    {
                        continue;
                    }

                    string text = string.Format("{0}  {1} \u2192 {2}", product.GetName(), product.GetOldVersion(), product.GetNewVersion());
                    // Only selectable products are tracked in m_checkBoxes; the others are shown
                    // as text, and their filter state is left untouched.
                    if (product.IsEnableUserSelect())
                    {
                        CheckBox checkBox = new CheckBox();
                        checkBox.Content = text;
                        checkBox.IsChecked = true;
                        checkBox.Tag = product;
                        checkBox.Margin = new Thickness(12, 2, 0, 2);
                        m_checkBoxes.Add(checkBox);
                        list.Children.Add(checkBox);
                    }
                    else
                    {
                        TextBlock productName = new TextBlock();
                        productName.Text = text;
                        productName.Margin = new Thickness(12, 2, 0, 2);
                        list.Children.Add(productName);
                    }
                }
            }

            // The width is fixed and the height is capped at 300; with Auto, the vertical scroll
            // bar appears only when the list is taller than that.
            m_ui = new ScrollViewer();
            m_ui.Content = list;
            m_ui.Width = 320;
            m_ui.MaxHeight = 300;
            m_ui.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            return true;
        }

        public override UIElement GetUiElement()
        {
            return m_ui;
        }

        public override void OnClickButton(int clickBtnID)
        {
            if (m_ended)
            {
                return;
            }

            // clickBtnID is tested as a bit mask against the agree and wrong groups, and agree is
            // tested first, so an ID with bits of both counts as agree. A click matching neither
            // leaves the step running.
            if ((clickBtnID & VisibleButton.AgreeType) != 0)
            {
                m_ended = true;
                ApplySelection();
                RaiseEvent_Ended(this, PageEventArgs.States.NextPage);
            }
            else if ((clickBtnID & VisibleButton.WrongType) != 0)
            {
                m_ended = true;
                RaiseEvent_Ended(this, PageEventArgs.States.UserCancel);
            }
        }

        /// <summary>
        /// Unchecked products are left out through their package's filter; a package with no
        /// filter, or with every product left out, is taken out of the update list.
        /// </summary>
        private void ApplySelection()
        {
            System.Collections.ArrayList updateList = UpdateCore.GetInstance().GetServer().GetUpdateList();
            // ToArray iterates over a copy, so updateList.Remove inside the loop does not change
            // the collection being enumerated.
            foreach (UpdateItem updateItem in updateList.ToArray())
            {
                FilterInterface filter = updateItem.GetFilter();
                // Starts true and stays true when filter is null, which is why a package without a
                // filter is dropped.
                bool allRemoved = true;
                if (filter != null)
                {
                    foreach (CheckBox checkBox in m_checkBoxes)
                    {
                        // Every box of this package is passed, not only the unchecked ones: an
                        // unchecked box passes true to ExceptItem, and a checked one passes false.
                        if (updateItem.GetProductList().Contains(checkBox.Tag))
                        {
                            filter.ExceptItem(checkBox.Tag, checkBox.IsChecked != true);
                        }
                    }

                    // allRemoved ends true only when IsRemoveMark holds for every product of the
                    // package, hidden and non-selectable ones included; an empty product list also
                    // leaves it true.
                    foreach (IProductItemBase product in updateItem.GetProductList())
                    {
                        allRemoved &= product.IsRemoveMark();
                    }
                }
                if (allRemoved)
                {
                    updateList.Remove(updateItem);
                }
            }
        }
    }
}
