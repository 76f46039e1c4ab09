using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace VelroRio.Updater
{
    /// <summary>
    /// What App.GetCheckStartup() found at start.
    /// </summary>
    public enum CheckStartup
    {
        OK,
        Duplicate,
        RunOldUpdate,
        Abort_NoMutex,
    }

    /// <summary>
    /// Interaction logic for App.xaml: starts Window1, and lets only one updater run.
    /// </summary>
    public partial class App : Application
    {
        private const string MUTEX_NAME = "VelroRioUpdater";
        /// <summary>
        /// Process name of the older updater (Updater.exe), which must not run beside this one.
        /// </summary>
        private const string OLD_UPDATER_PROCESS = "Updater";

        /// <summary>
        /// Held for the life of the process; the next updater finds it and is a duplicate.
        /// </summary>
        private static Mutex m_mutex;
        private static bool m_checked = false;
        private static CheckStartup m_checkStartup = CheckStartup.OK;

        public App()
        {
            VelroRio.Updater.Properties.Resources.Culture = CultureInfo.CurrentUICulture;

            // Window1 tells the user why it can't start in its constructor; it must then close
            // instead of starting the update in its own Loaded handler, which this class handler
            // runs before and stops.
            EventManager.RegisterClassHandler(typeof(Window1), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window1_Loaded));
        }

        /// <summary>
        /// Checked once; later calls answer the same.
        /// </summary>
        public static CheckStartup GetCheckStartup()
        {
            if (!m_checked)
            {
                m_checkStartup = CheckStartupOnce();
                m_checked = true;
            }
            return m_checkStartup;
        }

        private static CheckStartup CheckStartupOnce()
        {
            try
            {
                bool createdNew;
                m_mutex = new Mutex(true, MUTEX_NAME, out createdNew);
                if (!createdNew)
                {
                    return CheckStartup.Duplicate;
                }
            }
            catch (Exception)
            {
                return CheckStartup.Abort_NoMutex;
            }

            if (0 < Process.GetProcessesByName(OLD_UPDATER_PROCESS).Length)
            {
                return CheckStartup.RunOldUpdate;
            }
            return CheckStartup.OK;
        }

        private static void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            if (GetCheckStartup() != CheckStartup.OK)
            {
                e.Handled = true;
                ((Window)sender).Close();
            }
        }
    }
}
