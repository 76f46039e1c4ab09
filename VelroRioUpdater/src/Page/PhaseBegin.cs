namespace VelroRio.Updater.Page
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using VelroRio.Updater.Properties;

    /// <summary>
    /// An update was found: shows the front notice page, if the server names one, and asks
    /// whether to go on.
    /// </summary>
    class PhaseBegin : PhaseData
    {
        private WebBrowser m_browser;
        private bool m_ended;

        public override PagePhase GetPhase()
        {
            return PagePhase.Begin;
        }

        public override int GetVisibleButton()
        {
            return VisibleButton.Yes | VisibleButton.No;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_PageMessage_Begin;
        }

        public override string GetMessageBody()
        {
            return Resources.Str_Question_BeginUpdate;
        }

        public override bool Initialize()
        {
            m_ended = false;
            // The browser of an earlier showing has left the window by now.
            if (m_browser != null)
            {
                m_browser.Dispose();
                m_browser = null;
            }

            Uri frontNotice;
            string url = UpdateCore.GetInstance().GetServer().GetInformation().GetFrontNotice();
            if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out frontNotice))
            {
                m_browser = new WebBrowser();
                m_browser.Width = 480;
                m_browser.Height = 360;
                m_browser.Navigate(frontNotice);
            }
            return true;
        }

        public override UIElement GetUiElement()
        {
            return m_browser;
        }

        /// <summary>
        /// The browser is a native window that the slide animation can't clip.
        /// </summary>
        public override void End()
        {
            if (m_browser != null)
            {
                m_browser.Visibility = Visibility.Hidden;
            }
        }

        public override void OnClickButton(int clickBtnID)
        {
            if (m_ended)
            {
                return;
            }

            if ((clickBtnID & VisibleButton.AgreeType) != 0)
            {
                m_ended = true;
                RaiseEvent_Ended(this, PageEventArgs.States.NextPage);
            }
            else if ((clickBtnID & VisibleButton.WrongType) != 0)
            {
                m_ended = true;
                RaiseEvent_Ended(this, PageEventArgs.States.UserCancel);
            }
        }
    }
}
