using System.Windows;
using System.Windows.Controls;

namespace VelroRio.Updater.Page
{
    /// <summary>
    /// The fixed left part of the window: the current phase's text, progress and buttons.
    /// </summary>
    public partial class MainPage : UserControl
    {
        public delegate void Event_OnClickEvent(object sender, int buttonID);
        /// <summary>
        /// A button was clicked; buttonID is the PhaseData.VisibleButton value it shows.
        /// </summary>
        public event Event_OnClickEvent OnClickEvent;

        private PhaseData m_phase;

        public MainPage()
        {
            InitializeComponent();
            ButtonMinimize.Content = Properties.Resources.Str_Button_Minimize;
        }

        /// <summary>
        /// Shows the phase's text, its buttons and its progress bar, and follows its Progressing
        /// and Message events until the next phase.
        /// </summary>
        public void Initialize(PhaseData phase)
        {
            if (m_phase != null)
            {
                m_phase.Progressing -= new PhaseData.Event_Progressing(Phase_Progressing);
                m_phase.Message -= new PhaseData.Event_Message(Phase_Message);
            }
            m_phase = phase;

            TextHead.Text = phase.GetMessageHead();
            TextBody.Text = phase.GetMessageBody();

            int visible = phase.GetVisibleButton();
            SetButton(ButtonYes, visible & PhaseData.VisibleButton.AgreeType);
            SetButton(ButtonNo, visible & PhaseData.VisibleButton.WrongType);

            // Indeterminate until the phase reports a value.
            PhaseProgress.Visibility = phase.IsEnableProgressBar() ? Visibility.Visible : Visibility.Collapsed;
            PhaseProgress.IsIndeterminate = true;
            PhaseProgress.Value = 0;

            phase.Progressing += new PhaseData.Event_Progressing(Phase_Progressing);
            phase.Message += new PhaseData.Event_Message(Phase_Message);
        }

        private void SetButton(PageButton button, int buttonID)
        {
            button.ButtonID = buttonID;
            button.Content = GetButtonText(buttonID);
            button.Visibility = buttonID == PhaseData.VisibleButton.None ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string GetButtonText(int buttonID)
        {
            switch (buttonID)
            {
                case PhaseData.VisibleButton.Yes:
                    return Properties.Resources.Str_Button_Yes;
                case PhaseData.VisibleButton.Update:
                    return Properties.Resources.Str_Button_Update;
                case PhaseData.VisibleButton.Next:
                    return Properties.Resources.Str_Button_Next;
                case PhaseData.VisibleButton.Retry:
                    return Properties.Resources.Str_Button_Retry;
                case PhaseData.VisibleButton.No:
                    return Properties.Resources.Str_Button_No;
                case PhaseData.VisibleButton.Close:
                    return Properties.Resources.Str_Button_Close;
                case PhaseData.VisibleButton.Cancel:
                    return Properties.Resources.Str_Button_Cancel;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The phases raise these on the UI thread.
        /// </summary>
        private void Phase_Progressing(object sender, double value)
        {
            PhaseProgress.IsIndeterminate = false;
            PhaseProgress.Value = value;
        }

        private void Phase_Message(object sender, string message)
        {
            TextBody.Text = message;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OnClickEvent != null)
            {
                OnClickEvent(this, ((PageButton)sender).ButtonID);
            }
        }
    }

    /// <summary>
    /// A MainPage button that carries the PhaseData.VisibleButton value it shows.
    /// </summary>
    public class PageButton : Button
    {
        public int ButtonID { get; set; }
    }
}
