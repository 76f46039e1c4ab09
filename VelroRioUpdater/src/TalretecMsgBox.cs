/*
 * Shows the updater's messages through the WPF MessageBox under the application title, and maps
 * its result to the updater's own DialogBoxResult.
 */
using System.Windows;
using VelroRio.Updater.Properties;

namespace VelroRio.Updater
{
    public enum DialogBoxType
    {
        DlgOK,
        DlgYesNo,
    }

    public enum DialogBoxResult
    {
        ButtonOK,
        ButtonYes,
        ButtonNo,
    }

    /// <summary>
    /// The updater's message box, titled with the application title.
    /// </summary>
    static class TalretecMsgBox
    {
        public static DialogBoxResult Show(string text)
        {
            return Show(text, DialogBoxType.DlgOK);
        }

        public static DialogBoxResult Show(string text, DialogBoxType type)
        {
            // Only DlgYesNo gets a question box; any other type shows an OK box.
            if (type == DialogBoxType.DlgYesNo)
            {
                MessageBoxResult result = MessageBox.Show(text, Resources.Str_AppTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any result other than Yes maps to ButtonNo.
                return result == MessageBoxResult.Yes ? DialogBoxResult.ButtonYes : DialogBoxResult.ButtonNo;
            }

            MessageBox.Show(text, Resources.Str_AppTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            // The OK box always reports ButtonOK.
            return DialogBoxResult.ButtonOK;
        }
    }
}
