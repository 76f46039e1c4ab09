using System;

namespace VelroRio.Updater
{
    /// <summary>
    /// How a page ended; Window1 picks the next page from State.
    /// </summary>
    public class PageEventArgs : EventArgs
    {
        public enum States
        {
            NextPage,
            Complete,
            Error,
            Delay,
            NoUpdate,
            Continue,
            UserCancel,
            Abort,
            Download,
            Terminate,
            SelfUpdate,
            Rollback,
        }

        private States m_state = States.NextPage;
        private string m_message = "";
        private bool m_noReport = false;

        public States State
        {
            get { return m_state; }
            set { m_state = value; }
        }

        /// <summary>
        /// Text for the end page's body.
        /// </summary>
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        /// <summary>
        /// True where no end page is to report this end.
        /// </summary>
        public bool NoReport
        {
            get { return m_noReport; }
            set { m_noReport = value; }
        }
    }
}
