namespace VelroRio.Updater.Page
{
    using System.Threading;
    using System.Windows.Threading;
    using VelroRio.Updater.Properties;

    /// <summary>
    /// Puts back what a stopped or failed update changed: the engine's DoRollback on its own
    /// thread, then the step ends as UserCancel.
    /// </summary>
    class PhaseRollback : PhaseData
    {
        private Thread m_thread;
        private Dispatcher m_dispatcher;

        public override PagePhase GetPhase()
        {
            return PagePhase.Rollback;
        }

        public override int GetVisibleButton()
        {
            return VisibleButton.None;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_PageMessage_Rollback;
        }

        public override bool IsEnableProgressBar()
        {
            return true;
        }

        public override void Begin()
        {
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_thread = new Thread(new ThreadStart(Thread_Rollback));
            m_thread.Start();
        }

        private void Thread_Rollback()
        {
            UpdateCore.GetInstance().GetServer().DoRollback();
            m_dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(delegate
            {
                RaiseEvent_Ended(this, PageEventArgs.States.UserCancel, Resources.Str_PageMessage_RollbackDone);
            }));
        }

        /// <summary>
        /// A rollback must not be cut off half way.
        /// </summary>
        public override bool IsApproveClose()
        {
            return m_thread == null || !m_thread.IsAlive;
        }
    }
}
