/*
 * Final step of the page flow, showing how an update ended. SetMessage receives the ending event.
 * It picks the heading and body text and records the state, and for Complete and NoUpdate it also
 * creates a PhaseEndPage. Initialize then fills that page from the server's update list or install
 * list. Complete, NoUpdate and UserCancel offer only Close, and every other state also offers
 * Retry. Begin selects an item on the page and End hides its browser, both only when a page was
 * created.
 */
namespace VelroRio.Updater.Page
{
    using System.Collections;
    using System.Windows;
    using EvreRio;
    using VelroRio.Updater.Properties;

    class PhaseEnd : PhaseData
    {
        private string m_messageHead = "";
        private string m_messageBody = "";
        /// <summary>
        /// Starts as Error, so the step offers Close and Retry until SetMessage records another
        /// state.
        /// </summary>
        private PageEventArgs.States m_state = PageEventArgs.States.Error;
        /// <summary>
        /// Returned by Initialize, so setting it to false makes Initialize report false whatever
        /// the state.
        /// </summary>
        private bool m_enable = true;
        /// <summary>
        /// Created only by SetMessage for Complete or NoUpdate. Otherwise it stays null, and
        /// GetUiElement then returns null.
        /// </summary>
        private PhaseEndPage m_completeNoteUi;

        public bool Enable
        {
            get { return m_enable; } 
            set { m_enable = value; }
        }
  
        public override PagePhase GetPhase()
        {
            return PagePhase.End;
        }

        public override int GetVisibleButton()
        {
            if (m_state == PageEventArgs.States.Complete ||
                m_state == PageEventArgs.States.NoUpdate ||
                m_state == PageEventArgs.States.UserCancel)
            {
                return VisibleButton.Close;
            }
            
            // For example, the Error state gives 0x0200 | 0x0004 = 0x0204.
            return VisibleButton.Close | VisibleButton.Retry;
        }

        public override string GetMessageHead()
        {
            return m_messageHead;
        }

        public override string GetMessageBody()
        {
            return m_messageBody;
        }

        public override bool Initialize()
        {
            // The page exists only after SetMessage has seen Complete or NoUpdate, so SetMessage
            // must run before Initialize for any list to be filled.
            if (m_completeNoteUi != null)
            {
                if (m_state == PageEventArgs.States.Complete)
                {
                	SetUpdateEndProductItem();
				}

		        else if (m_state == PageEventArgs.States.NoUpdate) 
            	{
                	SetNoUpdateEndProductItem();
                }
            } 

            return this.Enable;
        }

        public override void Begin()
        {
            UpdateLog.WriteLog(true, "DEBUG: Entering PhaseEnd.Begin()", UpdateServerResult.Success);	
            switch (m_state)
            {
	            case PageEventArgs.States.Complete:
			        break;
                case PageEventArgs.States.NoUpdate:
                    break;
                case PageEventArgs.States.Continue:                	
                    break;
                case PageEventArgs.States.Abort:
                    break;
                case PageEventArgs.States.UserCancel:
                    break;
            }

	        if (m_completeNoteUi != null)
	        {
                m_completeNoteUi.SelectItem();
	        }
        }

        public override void End()
	    {
            if (m_completeNoteUi != null)
            {
                m_completeNoteUi.WebBrowserHide();
            }
        }

        public override UIElement GetUiElement()
        {
            return m_completeNoteUi;
        }

        private void SetUpdateEndProductItem()
        {
            UpdateMain server = UpdateCore.GetInstance().GetServer();
            // Items are handled in list order and each gets a category entry. Only items whose
            // runtime type is exactly UpdateItem have their products listed under that entry.
            ArrayList updateList = server.GetUpdateList();

            EndCategoryItem endCategoryItem;
            foreach (object item in updateList)
            {
                endCategoryItem = m_completeNoteUi.AddCategoryItem(item);

                // The exact type comparison leaves out subclasses of UpdateItem. A null category
                // entry skips the products of that item.
                if (endCategoryItem != null && item.GetType() == typeof(UpdateItem))
                {
                    UpdateItem updateItem = (UpdateItem)item;

                    ArrayList updateProductList = updateItem.GetProductList();
                    foreach (object subitem in updateProductList)
                    {
                        m_completeNoteUi.AddUpdateItem(endCategoryItem, subitem);
                    }
                }
            }
        }

        private void SetNoUpdateEndProductItem()
        {
            UpdateMain server = UpdateCore.GetInstance().GetServer();
            ArrayList productList = server.GetInstallList();
            // A null install list leaves the page without entries.
            if (productList == null)
            {
                return;
           }

            // Unlike the update-list path, each item is cast straight to InstallItem, and its
            // products are added whatever AddCategoryItem returned.
            foreach (object item in productList)
            {
                EndCategoryItem endNoUpdate = m_completeNoteUi.AddCategoryItem(item);
                InstallItem installItem = (InstallItem)item;

                ArrayList installProductList = installItem.GetProductList();

                foreach (object subitem in installProductList)
                {
                    m_completeNoteUi.AddUpdateItem(endNoUpdate, subitem);
                }
            }
        }

        public void SetMessage(PageEventArgs e)
        {
            // States without a case here, such as Continue, keep the previous texts and page, but
            // the state is still recorded below.
            switch (e.State)
            {
                case PageEventArgs.States.Complete:
                    m_messageHead = Resources.Str_PageMessage_Complete;
                    m_messageBody = "";
				    // Each Complete or NoUpdate call creates a new page that replaces any earlier
				    // one.
				    m_completeNoteUi = new PhaseEndPage();
                    break;

                case PageEventArgs.States.Error:
                    m_messageHead = Resources.Str_PageMessage_Error;
                    // The body is the event's own message, for engine errors the text built by
                    // PageUtil.ErrorCodeToMessage from the result code.
                    m_messageBody = e.Message;
                    break;

                case PageEventArgs.States.Abort:
                    m_messageHead = Resources.Str_UpdateCancel;
                    m_messageBody = e.Message;
                    break;

                case PageEventArgs.States.Download:
                    m_messageHead = Resources.Str_PageMessage_Download;
                    m_messageBody = e.Message;
                    break;

                case PageEventArgs.States.UserCancel:
                    m_messageHead = Resources.Str_UpdateCancel;
                    m_messageBody = e.Message;
                    break;

                case PageEventArgs.States.SelfUpdate:
                    m_messageHead = Resources.Str_PageMessage_SelfUpdateCancel;
                    m_messageBody = e.Message;
                    break;

                case PageEventArgs.States.NoUpdate:
                    m_messageHead = Resources.Str_PageMessage_NoUpdate;
                    m_messageBody = "";
                    m_completeNoteUi = new PhaseEndPage();
                    break;

                case PageEventArgs.States.Delay:
                    m_messageHead = Resources.Str_PageMessage_Delay;
                    m_messageBody = "";
                    break;
            }
            // Recorded after the texts, so GetVisibleButton, Initialize and GetPhaseStates all see
            // this state.
            m_state = e.State;
        }

        /// <summary>
        /// Replaces the heading chosen by SetMessage. A later SetMessage call for a handled state
        /// sets it again.
        /// </summary>
        public void SetMessageHead(string messageHead)
        {
            m_messageHead = messageHead;
        }

        public void SetMessageBody(string messageBody)
        {
            m_messageBody = messageBody;
        }

        public PageEventArgs.States GetPhaseStates()
        {
            return m_state;
        }
    }
}
