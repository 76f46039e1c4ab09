/*
 * Base class for one step of the updater's page flow. Each virtual member supplies a default that
 * a step overrides as needed: no phase, a Close button, empty texts, no progress bar, no UI
 * element, Initialize succeeding and closing allowed. Steps report back through the Ended,
 * Progressing and Message events. Each raise helper checks for a subscriber first, so raising with
 * no handler attached does nothing. The nested VisibleButton constants are combined by steps to
 * choose their buttons, and OnClickButton receives the ID of the clicked button.
 */
namespace VelroRio.Updater.Page
{
    using System.Windows;
    using System.Windows.Threading;
    using EvreRio;

    public class PhaseData
    {
        public event Event_Ended Ended;
        public event Event_Progressing Progressing;
        public event Event_Message Message;
        public PhaseData()
        {
            Ended = null;
            Progressing = null;
            Message = null;
        }

        public virtual PagePhase GetPhase()
        {
            return PagePhase.Null;
        }

        public virtual int GetVisibleButton()
        {
            return VisibleButton.Close;
        }

        public virtual string GetMessageHead()
        {
            return "";
        }

        public virtual string GetMessageBody()
        {
            return "";
        }

        public virtual bool IsEnableProgressBar()
        {
            return false;
        }

        /// <summary>
        /// PhaseEnd overrides this to return its Enable flag instead of always true.
        /// </summary>
        public virtual bool Initialize()
        {
            return true;
        }

        public virtual void Begin()
        {
        }

        public virtual void End()
        {
        }
 
        public virtual void FinalizePhase()
        {
        }

        public virtual bool IsApproveClose()
        {
            return true;
        }

        public virtual void HandlingEngineNotify(Dispatcher dispatcher, UpdateControlEventArgs e)
        {
        }

        public virtual UIElement GetUiElement()
        {
            return null;
        }

        public virtual void OnClickButton(int clickBtnID)
        {
        }

        protected void RaiseEvent_Ended(PhaseData sender, PageEventArgs.States state)
        {	
            // Uses an empty message, so an Ended event built only from a state still carries a
            // non-null Message.
            RaiseEvent_Ended(sender, state, "");
	    }

        /// <summary>
        /// Passes a caller-built PageEventArgs through as it is.
        /// </summary>
        protected void RaiseEvent_Ended(PhaseData sender, PageEventArgs args)
        {
            if (Ended != null)
            {
                Ended(sender, args);
            }
        }

        /// <summary>
        /// The event args are built only when a handler is attached.
        /// </summary>
        protected void RaiseEvent_Ended(PhaseData sender, PageEventArgs.States state, string message)
        {
            if (Ended != null)
            {
                PageEventArgs args = new PageEventArgs();
                args.State = state;
                args.Message = message;

                Ended(sender, args);
            }
        }

        /// <summary>
        /// Ends the step for the engine's closing notice: Error and Abort carry the result's message,
        /// and after the user closed the window any end is Abort, which the closing window waits for.
        /// </summary>
        protected void RaiseEvent_EngineEnded(UpdateControlEventArgs e, PageEventArgs.States state, bool closeApproved)
        {
            // The phase, the engine's state and its result code are logged before the step ends.
            UpdateLog.WriteLog(true, string.Format("{0}: {1} {2}", GetPhase(), e.State, e.Result));
            string message = "";
            if (e.State == UpdateControlEventArgs.States.Error || e.State == UpdateControlEventArgs.States.Abort)
            {
                message = PageUtil.ErrorCodeToMessage(e.Result);
            }
            // The message depends only on e.State, while the state also depends on closeApproved.
            // For example, an Error notice with closeApproved false ends with the caller's state
            // and the error text. A Complete notice with closeApproved true ends as Abort with an
            // empty message.
            RaiseEvent_Ended(this, closeApproved ? PageEventArgs.States.Abort : state, message);
        }

        protected void SetProgressValue(PhaseData sender, double value)
        {
            if (Progressing != null)
            {
                // Both helpers raise their event with this object as the sender.
                Progressing(this, value);
            }
        }

        protected void SetMessage(PhaseData sender, string message)
        {
            if (Message != null)
            {
                Message(this, message);
            }
        }

        /// <summary>
        /// Values inside AgreeType (0x00FF) are numbered 1 to 4 and are not separate bits. No,
        /// Close and Cancel are single bits inside WrongType (0xFF00). For example, Close | Retry
        /// is 0x0200 | 0x0004 = 0x0204.
        /// </summary>
        public class VisibleButton
        {
            public const int None = 0; // 0x0000
            public const int AgreeType = 255; // 0x00FF
            public const int Yes = 1; // 0x0001
            public const int Update = 2; // 0x0002
            public const int Next = 3; // 0x0003
            public const int Retry = 4; // 0x0004
            public const int WrongType = 65280; // 0xFF00
            public const int No = 256; // 0x0100
            public const int Close = 512; // 0x0200
            public const int Cancel = 1024; // 0x0400
        }

        public delegate void Event_Ended(object sender, PageEventArgs e);
        public delegate void Event_Message(object sender, string message);
        public delegate void Event_Progressing(object sender, double value);
    }
}
