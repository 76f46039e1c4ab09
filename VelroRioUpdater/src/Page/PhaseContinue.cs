/*
 * Asks the user whether to continue a resumed update, with Yes and No buttons. A click first asks
 * the server whether the update can be resumed. Four failure results show a message box. On
 * Success the step ends as Continue for Yes or as Abort for any other button. Engine notices run
 * on the dispatcher's thread, where an Error notice ends the step with that error's message.
 */
namespace VelroRio.Updater.Page
{
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using EvreRio;
    using VelroRio.Updater.Properties;

    class PhaseContinue : PhaseData
    {
        private Thread m_thread;
        /// <summary>
        /// Set on the first click so that repeated clicks are ignored. It is cleared only after one
        /// of the four failures shown to the user, which lets the user try again.
        /// </summary>
        private bool m_checkDuplicateClick;
        private bool m_threadEventRaise_NoAbort;
        /// <summary>
        /// Lets EngineNotifyResult be passed to Dispatcher.Invoke together with its single
        /// argument.
        /// </summary>
        private delegate void ThreadCall(UpdateControlEventArgs e);
        public override PagePhase GetPhase()
        {
            return PagePhase.IsContinue;
        }

        public override int GetVisibleButton()
        {
            // Yes is 0x0001 and No is 0x0100, so the result is 0x0101.
            return VisibleButton.Yes | VisibleButton.No;
        }

        public override string GetMessageHead()
        {
            return Resources.Str_Question_ContinueUpdate;
        }

        private void EngineNotifyResult(UpdateControlEventArgs e)
        {
            switch (e.State)
            {
                case UpdateControlEventArgs.States.Error:
                    m_threadEventRaise_NoAbort = true;
                    RaiseEvent_Ended(this, PageEventArgs.States.Error, PageUtil.ErrorCodeToMessage(e.Result));
                    break;
            }
        }

        public override void HandlingEngineNotify(Dispatcher dispatcher, UpdateControlEventArgs e)
        {
            ThreadCall call = new ThreadCall(EngineNotifyResult);
            // Invoke blocks until EngineNotifyResult has run on the dispatcher's thread, so Ended
            // is raised on that thread and not on the caller's.
            dispatcher.Invoke(DispatcherPriority.Normal, call, e);
        }

        public override void OnClickButton(int clickBtnID)
        {
            if (m_checkDuplicateClick)
            {
                return;
            }
            m_checkDuplicateClick = true;

            UpdateMain server = UpdateCore.GetInstance().GetServer();
            // The check runs before the clicked button is looked at, so even No needs Success to
            // end the step.
            UpdateServerResult updateResult = server.IsResumeDoUpdate();

            if (updateResult == UpdateServerResult.FunctionBadMethod ||
                updateResult == UpdateServerResult.FunctionBadMirror ||
                updateResult == UpdateServerResult.FunctionBadServer ||
                updateResult == UpdateServerResult.ResumeLoginFail)
            {
                TalretecMsgBox.Show(PageUtil.ErrorCodeToMessage(updateResult));
                m_checkDuplicateClick = false;
                return;
            }

            // Other results leave the guard set: after the engine's Error notice, EngineNotifyResult
            // has already ended the page; a prepare failure raises none and leaves the page as it is.
            if (updateResult == UpdateServerResult.Success)
            {
                if (clickBtnID == PhaseData.VisibleButton.Yes)
                {
                    RaiseEvent_Ended(this, PageEventArgs.States.Continue);
                }
                else
                {
                    RaiseEvent_Ended(this, PageEventArgs.States.Abort);
                }
            }
        }
    }

}
