namespace VelroRio.Updater.Page
{
    using System.Threading;
    using System.Windows.Threading;
    using EvreRio;
    using VelroRio.Updater.Properties;

    /// <summary>
    /// Asks the server whether there is an update; the engine's Research runs on its own thread
    /// and its notice ends the step.
    /// </summary>
    class PhaseCheck : PhaseData
    {
        private Thread m_thread;
        /// <summary>
        /// Research can give more than one notice (a list error is raised twice); only the first
        /// one ends the step.
        /// </summary>
        private bool m_ended;
        private bool m_closeApproved;
        private delegate void ThreadCall(UpdateControlEventArgs e);

        public override PagePhase GetPhase()
        {
            return PagePhase.Check;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_PageMessage_Check;
        }

        public override bool IsEnableProgressBar()
        {
            return true;
        }

        public override void Begin()
        {
            m_ended = false;
            m_closeApproved = false;

            m_thread = new Thread(new ThreadStart(Thread_Research));
            // Closing the window during the check must not wait for the server.
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        private void Thread_Research()
        {
            UpdateCore.GetInstance().GetServer().Research();
        }

        /// <summary>
        /// Closing during the check stops the engine. A running engine makes the window wait for
        /// its Abort notice; otherwise the window closes at once and this step reports nothing more.
        /// </summary>
        public override bool IsApproveClose()
        {
            if (m_thread != null && m_thread.IsAlive && !m_ended && !m_closeApproved)
            {
                UpdateMain server = UpdateCore.GetInstance().GetServer();
                server.Abort();
                if (server.IsRun())
                {
                    m_closeApproved = true;
                }
                else
                {
                    m_ended = true;
                }
            }
            return true;
        }

        public override void HandlingEngineNotify(Dispatcher dispatcher, UpdateControlEventArgs e)
        {
            ThreadCall call = new ThreadCall(EngineNotifyResult);
            dispatcher.Invoke(DispatcherPriority.Normal, call, e);
        }

        private void EngineNotifyResult(UpdateControlEventArgs e)
        {
            if (m_ended)
            {
                return;
            }

            PageEventArgs.States state;
            switch (e.State)
            {
                case UpdateControlEventArgs.States.Success:
                    if (e.Result == UpdateServerResult.OK)
                    {
                        state = PageEventArgs.States.NextPage;
                    }
                    else if (e.Result == UpdateServerResult.OK_Delay)
                    {
                        state = PageEventArgs.States.Delay;
                    }
                    else
                    {
                        state = PageEventArgs.States.NoUpdate;
                    }
                    break;

                case UpdateControlEventArgs.States.SelfUpdate:
                    state = PageEventArgs.States.SelfUpdate;
                    break;

                case UpdateControlEventArgs.States.Error:
                    state = PageEventArgs.States.Error;
                    break;

                case UpdateControlEventArgs.States.Abort:
                    state = PageEventArgs.States.Abort;
                    break;

                default:
                    return;
            }

            m_ended = true;
            RaiseEvent_EngineEnded(e, state, m_closeApproved);
        }

        /// <summary>
        /// Starts the engine's self-update (the check found the updater's own update).
        /// </summary>
        public void SelfUpdate()
        {
            UpdateCore.GetInstance().GetServer().SelfUpdate();
        }
    }
}
