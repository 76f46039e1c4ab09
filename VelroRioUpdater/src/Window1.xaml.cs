/*
 * Hosts the main window, which steps through phase pages (continue, check, begin, select,
 * do-update, rollback, end) and closes itself with slide animations. Each page change runs on a
 * BackgroundWorker. The worker asks the UI thread, through the Dispatcher, to slide the current
 * phase out and the next one in, and blocks on one ManualResetEvent that the storyboard Completed
 * handlers set. Phases report through their Ended event to PageEvent_Ended, which picks the next
 * page from the reported state, while engine notices go to whichever phase is current. Closing
 * runs two state machines: one waits for the close animation, the other for the engine's Abort
 * notice when the update server is still running.
 */
using System;
using System.Windows;
using System.Threading;
using System.ComponentModel;

namespace VelroRio.Updater
{
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
    public partial class Window1 : Window, IEngineNotify
    {
        /// <summary>
        /// One instance of each phase page lives as long as the window. SetPage and GetNextPhase
        /// hand these same objects around, so a phase shown twice is the same object with
        /// Initialize called again.
        /// </summary>
        private Page.PhaseContinue m_phaseContinue = new Page.PhaseContinue();
        private Page.PhaseCheck m_phaseCheck = new Page.PhaseCheck();
        private Page.PhaseBegin m_phaseBegin = new Page.PhaseBegin();
        private Page.PhaseEnd m_phaseEnd = new Page.PhaseEnd();
        private Page.PhaseSelect m_phaseSelect = new Page.PhaseSelect();
		private Page.PhaseDoUpdate m_phaseDoUpdate = new Page.PhaseDoUpdate();
        private Page.PhaseRollback m_phaseRollback = new Page.PhaseRollback();
        /// <summary>
        /// The phase shown before the current one, which PageEvent_Ended reads to spot a cancel
        /// that follows the continue phase. Both phase fields are null until the first page opens
        /// and are written on the SetPage worker thread.
        /// </summary>
        private Page.PhaseData m_prevPhaseData;
        private Page.PhaseData m_currentPhaseData;
        /// <summary>
        /// Kept as a one-element array so it can be passed to WaitHandle.WaitAny. Set means no
        /// slide is running: a worker Resets it, starts a slide on the UI thread and waits until a
        /// Completed handler, or a path with nothing to animate, sets it again.
        /// </summary>
        private ManualResetEvent[] m_aniCompleteEvent = new ManualResetEvent[1];
        /// <summary>
        /// Created by the Abort branch when a close is waiting for the engine; its tick calls
        /// Close.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_idleTimer;
        /// <summary>
        /// True when the command line holds /intranet; every page change then ends with an
        /// automatic Yes click (see SetPage).
        /// </summary>
        private Boolean m_intranetAutoUpdate = false;

        /// <summary>
        /// Element 0 is the program path, so the argument scan starts at index 1.
        /// </summary>
        private String[] m_cmd_args = Environment.GetCommandLineArgs();
        /// <summary>
        /// Set to false only before a self-update close, so that Window_Closing then skips the
        /// server's Clear call.
        /// </summary>
        private Boolean ClearTemp = true;

        public Window1()
        {
			InitializeComponent();

			Title = Properties.Resources.Str_AppTitle;

			// 인트라넷용 운영체제 자동 업데이트.
			m_intranetAutoUpdate = IsIntranetAutoUpdate();

			// 아랍어 (ar) 처리
			if (Properties.Resources.Culture.IetfLanguageTag == "ar-SA")
			{	// 왼쪽정렬을 오른쪽정렬로 변경
				// Mirrors the whole window's layout only when the resource culture tag is exactly
				// ar-SA; other Arabic tags do not match.
				FlowDirection = FlowDirection.RightToLeft;
			}
            // The startup check decides the first action. The three error cases only show a
            // message or raise the running window. The completion event is created, already
            // signaled, only in the default case, and later page changes Reset it and wait on it.
            switch (App.GetCheckStartup())
            {
                // 중복실행
                case CheckStartup.Duplicate:
                    ProcDuplicate();
                    break;
                // 이전버전 Updater.exe 가 실행됨.
                case CheckStartup.RunOldUpdate:
                    TalretecMsgBox.Show(Properties.Resources.Str_Message_RunOldUpdate, DialogBoxType.DlgOK);
                    break;
                // CreateMutex 시 에러 발생
                case CheckStartup.Abort_NoMutex:
                    TalretecMsgBox.Show(Properties.Resources.Str_Error_CannotCreateMutex, DialogBoxType.DlgOK);
                    break;
                // 에러가 아니면 애니메이션 종료로 설정해준다.
                default:
                    // 애니메이션 초기화
                    if (this.m_aniCompleteEvent[0] == null)
                    {
                        this.m_aniCompleteEvent[0] = new ManualResetEvent(true);
                    }
                    break;
            }
        }

		/// <summary>
		/// Exact, case-sensitive match: /Intranet or /intranet:x does not count. Example: args
		/// {path, /intranet} returns true at i = 1.
		/// </summary>
		private Boolean IsIntranetAutoUpdate()
		{
			// 0 : 버전 인자
			for (Int32 i = 1; i < m_cmd_args.Length; i++)
			{
				if (m_cmd_args[i].Equals("/intranet"))
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// 중복실행 처리
        /// foreground로 가져옴
        /// </summary>
        private void ProcDuplicate()
        {
            // Stays empty if the process path cannot be read, because the exception is swallowed.
            // In that case only a window whose module path is also empty can match.
            String PathName = "";
            try
            {
                PathName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
            }
            catch
            {
            }

            Talretec.Win32.EnumWindowsList winList = new Talretec.Win32.EnumWindowsList(); //window 리스트 검색

            // Keeps the visible windows from the list and compares each module path with this
            // executable's path using an exact, case-sensitive string compare. The first match is
            // restored and brought to the front, and the loop stops.
            foreach (Talretec.Win32.EnumWindowsList.EnWindow item in winList) //window리스트
            {
                if (Talretec.Win32.LoadDllBase.IsWindowVisible(item.hWnd)) //정보 표시되지 않는 숨겨진 윈도우인지 확인
                {
                    String ModulePath = Talretec.Win32.WinHandle.GetWindowModuleFileName(item.hWnd);
                    if (ModulePath == PathName) //else if로 잡으면 CreteProcess에서 x65 처리시 preFix가 y86으로 잡혀서 체크 안됌
                    {
                        Talretec.Win32.LoadDllBase.ShowWindow(item.hWnd, Talretec.Win32.LoadDllBase.SW_NORMAL); //윈도우 표시
                        Talretec.Win32.LoadDllBase.SetForegroundWindow(item.hWnd); //윈도우 foreground로 가져옴
                        break;
                    }
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registering this window with the engine routes engine notices to
            // HandlingEngineNotify, which hands them to the current phase.
            UpdateCore uControlMgr = UpdateCore.GetInstance();
            uControlMgr.SetHandleEngineNotify(this); //엔진의 메세지핸들러를 업데이트 메세지핸들러로 등록

            this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
            this.Dispatcher.UnhandledExceptionFilter += new System.Windows.Threading.DispatcherUnhandledExceptionFilterEventHandler(Dispatcher_UnhandledExceptionFilter);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			// If the server reports an aborted, unfinished update, the continue page is offered
			// first; otherwise the run starts at the check page.
			Boolean abortedUpdate = uControlMgr.GetServer().IsAbortUpdate();
            EvreRio.UpdateLog.WriteLog(true, string.Format("Window_Loaded(): abort: {0}", abortedUpdate.ToString()));
            if (abortedUpdate)
            {   //아직 업데이트/다운로드가 완료되지 않은 경우 "Continue"페이지로/ 아닌 경우 바로 업데이트 시작
                SetPage(m_phaseContinue);
            }
            else
            {
                SetPage(m_phaseCheck);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Appends to a UTF-8 text file in the application base directory, so the file keeps
            // growing across runs.
            String FilePath = System.AppDomain.CurrentDomain.BaseDirectory;
            FilePath += "CurrentDomain_UnhandledException.txt";
            System.IO.StreamWriter file = new System.IO.StreamWriter(FilePath, true, System.Text.Encoding.UTF8);
            file.WriteLine("[Sender]");
            file.WriteLine(sender.GetType().ToString());                         // .NET Class
            file.WriteLine("");
            file.WriteLine("[UnhandledExceptionEventArgs.ExceptionObject]");
            file.WriteLine(e.ExceptionObject.ToString());
            file.Close();
        }

        /// <summary>
        /// Neither dispatcher handler sets Handled, so writing the log does not stop the exception
        /// from propagating.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            String FilePath = System.AppDomain.CurrentDomain.BaseDirectory;
            FilePath += "Dispatcher_UnhandledException.txt";
            System.IO.StreamWriter file = new System.IO.StreamWriter(FilePath, true, System.Text.Encoding.UTF8);
            this.ExceptionWrite(ref file, e.Exception);
            file.Close();
        }

        /// <summary>
        /// The filter event is raised ahead of the dispatcher's UnhandledException event, so one
        /// exception can end up written to both files.
        /// </summary>
        private void Dispatcher_UnhandledExceptionFilter(object sender, System.Windows.Threading.DispatcherUnhandledExceptionFilterEventArgs e)
        {
            String FilePath = System.AppDomain.CurrentDomain.BaseDirectory;
            FilePath += "Dispatcher_UnhandledExceptionFilter.txt";
            System.IO.StreamWriter file = new System.IO.StreamWriter(FilePath, true, System.Text.Encoding.UTF8);
            this.ExceptionWrite(ref file, e.Exception);
            file.Close();
        }

        /// <summary>
        /// Writes the message, source, stack trace and help link, then Data.ToString(), which gives
        /// the collection's type name rather than its entries. It then recurses into each
        /// InnerException under an inner-exception marker, so a chain of three exceptions yields
        /// three blocks.
        /// </summary>
        private void ExceptionWrite(ref System.IO.StreamWriter writer, Exception e)
        {
            writer.WriteLine("[e.Message]");
            writer.WriteLine(e.Message);                 // 예외가 발생한 이유
            writer.WriteLine("");
            writer.WriteLine("[e.Source]");
            writer.WriteLine(e.Source);                  // 예외가 발생한 dll 이름
            writer.WriteLine("");
            writer.WriteLine("[e.StackTrace]");
            writer.WriteLine(e.StackTrace);              // 예외가 발생하기 까지의 호출스택
            writer.WriteLine("");
            writer.WriteLine("[e.HelpLink]");
            writer.WriteLine(e.HelpLink);                // 도움 파일의 링크
            writer.WriteLine("");
            writer.WriteLine("[e.Data]");
            writer.WriteLine(e.Data.ToString());         // 예외에 대한 추가 데이터. Hashtable 타입
            writer.WriteLine("");
            writer.WriteLine("");

            if (e.InnerException != null)
            {
                writer.WriteLine("<< Inner exception >>");
                this.ExceptionWrite(ref writer, e.InnerException);
            }
        }

        /// <summary>
        /// All seven phases share one Ended handler, which tells them apart by the sender. The main
        /// page's button clicks and the minimize button are wired here as well.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.m_phaseCheck.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
            this.m_phaseBegin.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
            this.m_phaseContinue.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
            this.m_phaseEnd.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
            this.m_phaseSelect.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
	        this.m_phaseDoUpdate.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);
            this.m_phaseRollback.Ended += new Page.PhaseData.Event_Ended(PageEvent_Ended);

            this.MainPage.OnClickEvent += new Page.MainPage.Event_OnClickEvent(MainPage_OnClickEvent);
            this.MainPage.ButtonMinimize.Click += new RoutedEventHandler(ButtonMinimize_Click);	// Minimize 버튼 Event Handler
        }

        /// <summary>
        /// The window handles Close and Retry itself, and Retry restarts at the check page. Any
        /// other button ID goes to the current phase and is dropped if no phase is current yet.
        /// </summary>
        private void MainPage_OnClickEvent(object sender, int buttonVisibleID)
        {
            if (buttonVisibleID == Page.PhaseData.VisibleButton.Close)
            {
                Close();
            }
            else if (buttonVisibleID == Page.PhaseData.VisibleButton.Retry)    // phaseBegin -> phaseCheck로 이동
            {
                SetPage(m_phaseCheck); //업데이트 시작
            }
            else
            {
                if (this.m_currentPhaseData != null)
                {
                    this.m_currentPhaseData.OnClickButton(buttonVisibleID);
                }
            }
        }

        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// Pressing the left button anywhere on the base layout starts dragging the window.
        /// </summary>
        private void BaseLayout_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Runs on its own thread so it can block on the completion event while the UI thread plays
        /// the slide-out. Setting BeginAnimation first makes Window_Closing cancel any Close that
        /// arrives in the meantime.
        /// </summary>
        private void Thread_CloseAnimationFunc()
        {
            this.m_closeAnimationState = _CloseAnimationState.BeginAnimation;
            if (m_currentPhaseData != null)
            {
                // The slide-out is started synchronously on the UI thread. The wait ends when
                // closeSlideStory_Completed sets the event, or at once when no phase UI is placed.
                this.m_aniCompleteEvent[0].Reset();
                this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new InvokeCloseSlide(Function_CloseSlide),
                        0
                        );
                WaitHandle.WaitAny(this.m_aniCompleteEvent);
            }

            // After the animation the Close below closes the window, unless the close still waits
            // for the engine's Abort notice (WaitSign), which then closes it.
            this.m_closeAnimationState = _CloseAnimationState.EndAnimation;
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new InvokeCloseApp(Function_CloseApp));
        }

        private void Function_CloseApp()
        {
            Close();
        }

        /// <summary>
        /// Close bookkeeping: the animation state tracks the slide-out run by
        /// Thread_CloseAnimationFunc, and the abort state tracks whether the engine was running
        /// when the close was asked for.
        /// </summary>
        private System.Threading.Thread m_threadCloseAnimation;
        private _CloseAnimationState m_closeAnimationState = _CloseAnimationState.None;
        private _CloseAbortState m_closeAbortState = _CloseAbortState.None;

        /// <summary>
        /// If the engine is idle, the abort state goes from None to ReadyToEnd, the animation
        /// thread starts and this close is cancelled; the thread's later Close takes the early
        /// return and goes through. If the engine is running, the abort state becomes WaitSign and
        /// the animation runs. The thread's Close then moves the animation state to ReadyToEnd but
        /// is still cancelled, until the Abort event sets ReadyToEnd and the idle timer calls Close
        /// again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            EvreRio.UpdateLog.WriteLog(true, "Window_Closing()");
            // ReadyToEnd skips the phase's approval and the animation. This is how Terminate,
            // SelfUpdate and the timer after Abort close at once.
            if (m_closeAbortState == _CloseAbortState.ReadyToEnd)
            {
                if (ClearTemp)
                    UpdateCore.GetInstance().GetServer().Clear();
                return;
            }

            // The current phase can veto the close; a vetoed close changes no state.
            if (m_currentPhaseData != null && !m_currentPhaseData.IsApproveClose())
            {
                e.Cancel = true;
                return;
            }

            // Only the first close request checks the server; WaitSign then stays until the Abort
            // event.
            switch (m_closeAbortState)
            {
                case _CloseAbortState.None:
                    if (UpdateCore.GetInstance().GetServer().IsRun())
                    {
                        m_closeAbortState = _CloseAbortState.WaitSign;
                        e.Cancel = true;
                    }
                    else
                        m_closeAbortState = _CloseAbortState.ReadyToEnd;
                    break;
            }

            // Even when the abort state was just set to WaitSign, this switch still starts the
            // slide-out thread, so the animation and the wait for the engine run side by side.
            switch (this.m_closeAnimationState)
            {
                case _CloseAnimationState.None:
                    this.m_threadCloseAnimation = new System.Threading.Thread(new ThreadStart(Thread_CloseAnimationFunc));
                    this.m_threadCloseAnimation.Start();
                    e.Cancel = true;
                    break;

                case _CloseAnimationState.BeginAnimation:
                    e.Cancel = true;
                    break;

                case _CloseAnimationState.EndAnimation:
                    this.m_closeAnimationState = _CloseAnimationState.ReadyToEnd;
                    break;

            }
            if (e.Cancel)
            {
                return;
            }
            EvreRio.UpdateLog.WriteLog(true, "Window_Closing() 1");
            // Reached once the animation is finished; while the abort state is still WaitSign, the
            // close falls through to the cancel below.
            if (this.m_closeAnimationState == _CloseAnimationState.None || this.m_closeAnimationState == _CloseAnimationState.ReadyToEnd)
            {
                if (this.m_closeAbortState == _CloseAbortState.None || this.m_closeAbortState == _CloseAbortState.ReadyToEnd)
                {
                    if (ClearTemp)
                        UpdateCore.GetInstance().GetServer().Clear();
                    return;
                }
            }
            EvreRio.UpdateLog.WriteLog(true, "Window_Closing() 2");
            e.Cancel = true;   
        }

        /// <summary>
        /// Fires after the Abort branch has returned. By then the abort state is ReadyToEnd, so
        /// this Close takes Window_Closing's early return.
        /// </summary>
        private void idleTimer_Tick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// End phase로 넘어감
        /// </summary>
        /// <param name="e"></param>
        private void SetEndPage(PageEventArgs e)
        {
            // The end phase receives the event arguments before it is shown, so its message
            // matches the state that ended the previous phase.
            m_phaseEnd.SetMessage(e);
            SetPage(m_phaseEnd);
            // When the window is minimized, the taskbar button flashes so the result gets noticed.
            if (WindowState == System.Windows.WindowState.Minimized)	// 인트라넷 자동 업데이트
            {
                System.IntPtr ptr = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                System.Windows.Interop.HwndSource src = System.Windows.Interop.HwndSource.FromHwnd(ptr);
                Talretec.Win32.LoadDllBase.FlashWindow(src.Handle, Talretec.Win32.LoadDllBase.SW_NORMAL);
            }
        }

        /// <summary>
        /// Chooses the next page from the state a phase reports. Most outcomes (Complete, Delay,
        /// NoUpdate, Download, and errors outside DoUpdate) land on the end page, while failures
        /// during DoUpdate go through rollback first.
        /// </summary>
        private void PageEvent_Ended(object sender, PageEventArgs e)
        {
            Page.PhaseData phaseData = sender as Page.PhaseData;

            if (phaseData == null)
                return;

            switch (e.State)
            {
                case PageEventArgs.States.NextPage:
                    // NextPage from the end phase means the run is over, so the window closes here
                    // instead of asking GetNextPhase, which returns null for End.
                    if (phaseData.GetPhase() == PagePhase.End)
                        Close();
                    else
                        NextPage(sender);
                    break;

                case PageEventArgs.States.Complete:
                    SetEndPage(e);
                    break;

                case PageEventArgs.States.Error:
                    // The choice uses the current phase rather than the sender. Only DoUpdate
                    // takes the rollback path, after the error message has been dismissed.
                    switch (this.m_currentPhaseData.GetPhase())
                    {
                        case PagePhase.IsContinue:
                            SetEndPage(e);
                            break;

                        case PagePhase.DoUpdate:
                            TalretecMsgBox.Show(Properties.Resources.Str_PageMessage_Error, DialogBoxType.DlgOK);
                            SetPage(m_phaseRollback);
                            break;

                        default:
                            SetEndPage(e);
                            break;
                    }
                    break;

                case PageEventArgs.States.Delay:
                    SetEndPage(e);
                    break;
                case PageEventArgs.States.NoUpdate:
                    SetEndPage(e);
                    break;
                case PageEventArgs.States.Continue:
                    SetPage(m_phaseDoUpdate);
                    break;
                case PageEventArgs.States.UserCancel:
                    // A cancel from the current phase whose predecessor was the continue phase
                    // goes back to the check page instead of ending. For example, cancelling the
                    // do-update page that was entered from the continue page sends the user to the
                    // check page.
                    if (this.m_currentPhaseData == phaseData &&
                        this.m_prevPhaseData != null &&
                        this.m_prevPhaseData.GetPhase() == PagePhase.IsContinue)
                    {
                        SetPage(m_phaseCheck);
                    }
                    else
                        SetEndPage(e);
                    break;

                case PageEventArgs.States.Abort:
                    // When a close is pending on the engine, this Abort is the awaited sign and
                    // the page logic below is skipped.
                    if (this.m_closeAbortState == _CloseAbortState.WaitSign)
                    {
                        m_closeAbortState = _CloseAbortState.ReadyToEnd;
                        // The close that waited for the engine is carried out once this event is done.
                        m_idleTimer = new System.Windows.Threading.DispatcherTimer();
                        m_idleTimer.Tick += new EventHandler(idleTimer_Tick);
                        m_idleTimer.Start();
                        break;
                    }
                    // 리포트 안함 (No request to report)
                    if (e.NoReport)
                    {
                        // Nothing shown here sets this flag back to true, so it stays off for the
                        // rest of the window's life.
                        m_phaseEnd.Enable = false;
                    }
                    // Aborts during the continue or do-update phase go through rollback; aborts in
                    // other phases go straight to the end page.
                    switch (this.m_currentPhaseData.GetPhase())
                    {
                        case PagePhase.IsContinue:
                            SetPage(m_phaseRollback);
                            break;

                        case PagePhase.DoUpdate:
                            SetPage(m_phaseRollback);
                            break;

                        default:
                            SetEndPage(e);
                            break;
                    }
                    break;
                case PageEventArgs.States.Download:
                    SetEndPage(e);
                    break;
                case PageEventArgs.States.Terminate:
                    // Marking ReadyToEnd first lets this Close pass Window_Closing at once, with
                    // no approval and no slide-out.
                    m_closeAbortState = _CloseAbortState.ReadyToEnd;
                    Close();
                    break;

                case PageEventArgs.States.SelfUpdate:
                    DialogBoxResult result = VelroRio.Updater.TalretecMsgBox.Show(Updater.Properties.Resources.Str_Question_SelfUpdate, DialogBoxType.DlgYesNo);
                    if (DialogBoxResult.ButtonNo == result)
                    {
                        SetEndPage(e);
                        break;
                    }
                    // The check phase performs the self-update, then the window closes
                    // immediately. With ClearTemp false, the server's Clear does not run during
                    // this close.
                    this.m_phaseCheck.SelfUpdate();
                    m_closeAbortState = _CloseAbortState.ReadyToEnd;
                    ClearTemp = false;
                    Close();
                    break;

                // A rollback report needs no page change here.
                case PageEventArgs.States.Rollback:
                    break;

            }
        }

        /// <summary>
        /// Engine notices that arrive while no phase is current are dropped. The Dispatcher is
        /// passed so the phase can run its UI work on the window's thread.
        /// </summary>
        public virtual void HandlingEngineNotify(EvreRio.UpdateControlEventArgs e)
        {
            if (this.m_currentPhaseData != null)
            {
                this.m_currentPhaseData.HandlingEngineNotify(this.Dispatcher, e);
            }
        }

        private void NextPage(object currentPage)
        {
            SetPage(GetNextPhase(this.m_currentPhaseData));
        }

        /// <summary>
        /// Fixed order Check, Begin, Select, DoUpdate, End, with IsContinue and Null leading to
        /// Check and Rollback leading to End. DoUpdate and any unlisted phase fall to the default
        /// End. End returns null, which Function_OpenSlide treats as the signal to close.
        /// </summary>
        private Page.PhaseData GetNextPhase(Page.PhaseData current)
        {
            if (current == null)
                return m_phaseCheck;

            switch (current.GetPhase())
            {
                case PagePhase.Null:
                    return m_phaseCheck;

                case PagePhase.IsContinue:
                    return m_phaseCheck;

                case PagePhase.Check:
                    return m_phaseBegin;

                case PagePhase.Begin:
                    return m_phaseSelect;

                case PagePhase.Select:
                    return m_phaseDoUpdate;

                case PagePhase.Rollback:
                    return m_phaseEnd;

                case PagePhase.End:
                    return null;

                default:
                    return m_phaseEnd;
            }
        }

        /// <summary>
        /// Runs after each page change in intranet mode. It hides the Yes/No buttons and feeds the
        /// Yes button's ID into the click handler, which answers the new page automatically.
        /// </summary>
        private void Handle_SetPageComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            MainPage.ButtonYes.Visibility = Visibility.Hidden;
            MainPage.ButtonNo.Visibility = Visibility.Hidden;
            MainPage_OnClickEvent(MainPage.ButtonYes, MainPage.ButtonYes.ButtonID);
        }

        /// <summary>
        /// 다음 페이지를 Setting
        /// 기존 phaseData가 있는 경우 disable 한 후 ui에서 제거함
        /// 다음 mainform hanlder를 설정해줌
        /// </summary>
        /// <param name="phaseData"></param>
        private void SetPage(Page.PhaseData phaseData)
        {
            // Returns at once; the switch happens on a BackgroundWorker thread so the UI thread
            // stays free to play the slides the worker waits on. Two SetPage calls close together
            // each start their own worker, and nothing here orders them.
            EvreRio.UpdateLog.WriteLog(true, string.Format("SetPage(): phaseData: {0}", phaseData.ToString()));

            BackgroundWorker bw = new BackgroundWorker();

            // define the event handlers
            bw.DoWork += new DoWorkEventHandler(Thread_SetPageFunc);
            if (m_intranetAutoUpdate)
            {
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Handle_SetPageComplete);
            }
            // start the asynchronous operation
            bw.RunWorkerAsync(phaseData);
        }

        /// <summary>
        /// Each Dispatcher.Invoke is synchronous but only starts a storyboard, so the end of the
        /// animation is marked by the completion event, not by Invoke returning. The order is:
        /// slide the old phase out, swap the previous and current fields, then slide the new phase
        /// in.
        /// </summary>
        private void Thread_SetPageFunc(object sender, DoWorkEventArgs e)
        {
            EvreRio.UpdateLog.WriteLog(true, "Thread_SetPageFunc()");
            Page.PhaseData phaseData = (Page.PhaseData)e.Argument;

            EvreRio.UpdateLog.WriteLog(true, string.Format("Thread_SetPageFunc(): phaseData: {0}", phaseData.ToString()));
            if (m_currentPhaseData != null) //이미 보여지고있는 window가 있는 경우
            {
                m_aniCompleteEvent[0].Reset();
                this.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new InvokeCloseSlide(Function_CloseSlide),
                        0
                        );
                WaitHandle.WaitAny(m_aniCompleteEvent); //닫기 애니메이션 진행
            }

            this.m_prevPhaseData = this.m_currentPhaseData; //이전에 보여지던 윈도우를 저장
            this.m_currentPhaseData = phaseData; //새로 열릴 윈도우를 현재 윈도우로 저장

            m_aniCompleteEvent[0].Reset();
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new InvokeCloseSlide(Function_OpenSlide),
                0
                );
            WaitHandle.WaitAny(m_aniCompleteEvent);
        }

        //
        // Open Slide
        //

        public void Function_OpenSlide(int temparg)
        {
            EvreRio.UpdateLog.WriteLog(true, string.Format("Function_OpenSlide(): m_currentPhaseData: {0}", m_currentPhaseData.ToString()));
            // Phases whose Initialize returns false are skipped along GetNextPhase. Example: from
            // Select, a false Initialize moves to DoUpdate; if that also fails, to End; if End
            // fails, null ends the loop and the window closes.
            while (!m_currentPhaseData.Initialize())
            {
                m_currentPhaseData = GetNextPhase(m_currentPhaseData);
                EvreRio.UpdateLog.WriteLog(true, string.Format("Function_OpenSlide(): m_currentPhaseData: {0}", m_currentPhaseData));
                if (m_currentPhaseData == null)
                    break;
            }
            OpenPhaseUISlide();
        }

        private void OpenPhaseUISlide()
        {
            EvreRio.UpdateLog.WriteLog(true, string.Format("OpenPhaseUISlide(): m_currentPhaseData: {0}", m_currentPhaseData));
            // No phase is left, so the waiting worker is released before Close and does not stay
            // blocked.
            if (m_currentPhaseData == null)
            {
                m_aniCompleteEvent[0].Set();
                Close();
                return;
            }
            UIElement pageContent = m_currentPhaseData.GetUiElement();

            // phase에 의한 ui 없음. 
            if (pageContent == null)
            {
                MainPage.Initialize(m_currentPhaseData);
                m_currentPhaseData.Begin();
                m_aniCompleteEvent[0].Set();
                return;
            }


			// phase UI 추가
			PhaseUIPlacement.Children.Add(pageContent);

			// phase ui가 자신의 크기를 모르는경우 창의 최대 끝까지 늘어남. phase ui 에서 크기를 알려줘야함
			if (pageContent.DesiredSize.Width == 0 || pageContent.DesiredSize.Height == 0)
				pageContent.Measure(new Size(Double.PositiveInfinity,Double.PositiveInfinity));
			PhaseGrid.Width = pageContent.DesiredSize.Width;
			PhaseGrid.Height = pageContent.DesiredSize.Height;

            var action = FindResource("OpenSlideStory") as System.Windows.Media.Animation.Storyboard;
            // Opening Slide Animation

            // Set slide size
            foreach (System.Windows.Media.Animation.Timeline item in action.Children)
            {
                if (item.GetType() == typeof(System.Windows.Media.Animation.DoubleAnimation))
                {
                    System.Windows.Media.Animation.DoubleAnimation ani = item as System.Windows.Media.Animation.DoubleAnimation;
                    ani.To = pageContent.DesiredSize.Width;
                }
            }

            // The storyboard is shared by every open, so its handler is taken off before it is added
            // again; the phase then begins once.
            action.Completed -= new EventHandler(openSlideStory_Completed);
            action.Completed += new EventHandler(openSlideStory_Completed);

            // Animation 시작
            action.Begin(this);
            return;
        }

        /// <summary>
        /// The phase's UI is already in place when MainPage.Initialize and Begin run. Setting the
        /// event last means the worker's page change finishes only after Begin.
        /// </summary>
        private void openSlideStory_Completed(object sender, EventArgs e)
        {
            EvreRio.UpdateLog.WriteLog(true, "openSlideStory_Completed()");
            MainPage.Initialize(m_currentPhaseData);
            m_currentPhaseData.Begin();
            m_aniCompleteEvent[0].Set();
        }

        //
        // Close Slide
        //

        public delegate void InvokeCloseSlide(int temparg);

        /// <summary>
        /// Called both for page changes and for the window's close animation.
        /// </summary>
        public void Function_CloseSlide(int temparg)
        {
            EvreRio.UpdateLog.WriteLog(true, string.Format("Function_CloseSlide(): m_currentPhaseData: {0}", m_currentPhaseData.ToString()));
            // End runs before the slide-out and FinalizePhase after it is started; the slide itself
            // completes later through closeSlideStory_Completed.
            m_currentPhaseData.End();
            ClosePhaseUISlide();
            m_currentPhaseData.FinalizePhase();
        }

        private void ClosePhaseUISlide()
        {
            EvreRio.UpdateLog.WriteLog(true, "ClosePhaseUISlide()");
            // With nothing to slide out, the waiting worker is released at once.
            if (this.PhaseUIPlacement.Children.Count == 0)
            {
                m_aniCompleteEvent[0].Set();
                return;
            }

            var action = FindResource("CloseSlideStory") as System.Windows.Media.Animation.Storyboard;
            if (action != null)
            {
                // The close storyboard is shared as well, so the handler is detached before it is
                // attached again, and each completion runs it once.
                action.Completed -= new EventHandler(closeSlideStory_Completed);
                action.Completed += new EventHandler(closeSlideStory_Completed);

                // Animation 시작
                action.Begin(this);
            }
        }

        /// <summary>
        /// Clearing the placement lets the next ClosePhaseUISlide see zero children and skip its
        /// animation when no new UI has been added in between.
        /// </summary>
        private void closeSlideStory_Completed(object sender, EventArgs e)
        {
            EvreRio.UpdateLog.WriteLog(true, "closeSlideStory_Completed()");
            this.PhaseGrid.Width = 0;
            this.PhaseUIPlacement.Children.Clear();
            m_aniCompleteEvent[0].Set();
        }

        /// <summary>
        /// Lets the close thread run Close on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void InvokeCloseApp();

        /// <summary>
        /// None: no close asked for yet. WaitSign: the engine was running at the first close, so
        /// the window waits for its Abort notice. ReadyToEnd: the next Window_Closing lets the
        /// window close without further checks.
        /// </summary>
        private enum _CloseAbortState
        {
            None,
            WaitSign,
            ReadyToEnd,
        }

        /// <summary>
        /// None: no slide-out yet. BeginAnimation: slide-out running, so closes are cancelled.
        /// EndAnimation: slide-out done, set just before the thread's own Close. ReadyToEnd: that
        /// Close has been seen, and from then on the abort state alone decides.
        /// </summary>
        private enum _CloseAnimationState
        {
            None,
            BeginAnimation,
            EndAnimation,
            ReadyToEnd,
        }
    }
}
