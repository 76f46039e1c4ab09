namespace VelroRio.Updater.Page
{
    using System.Threading;
    using System.Windows.Threading;
    using EvreRio;
    using VelroRio.Updater.Properties;

    /// <summary>
    /// Runs the update: the engine's RunUpdate on its own thread, its progress and steps on the
    /// page, and its final notice ends the step.
    /// </summary>
    class PhaseDoUpdate : PhaseData
    {
        private Thread m_thread;
        private bool m_ended;
        private bool m_cancelled;
        private bool m_closeApproved;
        /// <summary>
        /// Closed while the user is asked whether to stop; the engine's notices wait for it.
        /// </summary>
        private ManualResetEvent m_notifyGate = new ManualResetEvent(true);
        private delegate void ThreadCall(UpdateControlEventArgs e);

        public override PagePhase GetPhase()
        {
            return PagePhase.DoUpdate;
        }

        public override int GetVisibleButton()
        {
            return VisibleButton.Cancel;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_PageMessage_DoUpdate;
        }

        public override bool IsEnableProgressBar()
        {
            return true;
        }

        public override void Begin()
        {
            m_ended = false;
            m_cancelled = false;
            m_closeApproved = false;

            UpdateServerResult result = UpdateCore.GetInstance().GetServer().IsPrepareDoUpdate();
            if (result != UpdateServerResult.OK)
            {
                UpdateLog.WriteLog(true, string.Format("PhaseDoUpdate: IsPrepareDoUpdate {0}", result));
                m_ended = true;
                // Ended after Begin has returned, so the window has finished showing this step.
                string message = PageUtil.ErrorCodeToMessage(result);
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(delegate
                {
                    RaiseEvent_Ended(this, PageEventArgs.States.Error, message);
                }));
                return;
            }

            m_thread = new Thread(new ThreadStart(Thread_RunUpdate));
            m_thread.Start();
        }

        private void Thread_RunUpdate()
        {
            UpdateCore.GetInstance().GetServer().RunUpdate();
        }

        private bool IsRunning()
        {
            return m_thread != null && m_thread.IsAlive && !m_ended;
        }

        /// <summary>
        /// The Cancel button stops the engine; its Abort notice ends the step.
        /// </summary>
        public override void OnClickButton(int clickBtnID)
        {
            if ((clickBtnID & VisibleButton.WrongType) == 0 || !IsRunning() || m_cancelled)
            {
                return;
            }
            m_cancelled = true;
            SetMessage(this, Resources.Str_Message_Canceling);
            UpdateCore.GetInstance().GetServer().Abort();
        }

        /// <summary>
        /// While the update runs the user is asked, with the engine held and its notices kept
        /// back so that no page changes inside the window's closing; a yes stops the engine.
        /// </summary>
        public override bool IsApproveClose()
        {
            if (!IsRunning() || m_closeApproved)
            {
                return true;
            }

            UpdateMain server = UpdateCore.GetInstance().GetServer();
            server.HoldUpdate();
            m_notifyGate.Reset();
            bool approve = TalretecMsgBox.Show(Resources.Str_Question_StopUpdate, DialogBoxType.DlgYesNo) == DialogBoxResult.ButtonYes;
            if (approve)
            {
                server.Abort();
                // A running engine makes the window wait for its Abort notice; otherwise the
                // window closes at once and this step reports nothing more.
                if (server.IsRun())
                {
                    m_closeApproved = true;
                }
                else
                {
                    m_ended = true;
                }
            }
            else
            {
                server.ContinueUpdate();
            }
            m_notifyGate.Set();
            return approve;
        }

        public override void HandlingEngineNotify(Dispatcher dispatcher, UpdateControlEventArgs e)
        {
            m_notifyGate.WaitOne();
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
                case UpdateControlEventArgs.States.Progress:
                    // The ratio is NaN while the step has no maximum.
                    if (e.Value is double && !double.IsNaN((double)e.Value))
                    {
                        SetProgressValue(this, (double)e.Value);
                    }
                    return;

                case UpdateControlEventArgs.States.Step:
                    // A Step notice also carries process ids; only the steps are shown.
                    if (e.Value is DoUpdateStep && !m_cancelled)
                    {
                        SetMessage(this, GetStepMessage((DoUpdateStep)e.Value));
                    }
                    return;

                case UpdateControlEventArgs.States.Success:
                    state = PageEventArgs.States.Complete;
                    break;

                case UpdateControlEventArgs.States.Download:
                    state = PageEventArgs.States.Download;
                    break;

                case UpdateControlEventArgs.States.Terminate:
                    state = PageEventArgs.States.Terminate;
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

        private static string GetStepMessage(DoUpdateStep step)
        {
            switch (step)
            {
                case DoUpdateStep.Download:
                    return Resources.Str_Step_Download;
                case DoUpdateStep.Apply:
                    return Resources.Str_Step_Apply;
                case DoUpdateStep.Finalize:
                    return Resources.Str_Step_Finalize;
                default:
                    return Resources.Str_Step_Done;
            }
        }
    }
}
