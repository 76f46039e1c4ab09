/*
 * Holds the single UpdateMain server for the process and forwards its Notify events to the
 * IEngineNotify handler registered last. The instance is created once in a static field, so the
 * Notify subscription is made once.
 */
using EvreRio;
using System.ServiceProcess;
using System.Windows;
using VelroRio.Updater.Properties;

namespace VelroRio.Updater
{
    class UpdateCore
    {
        static private UpdateCore m_this = new UpdateCore();

        private UpdateMain m_server = new UpdateMain();
        private IEngineNotify m_notify = null;

        private UpdateCore()
        {
            m_notify = null;
            m_server.Notify +=new UpdateMain.Event_Notify(m_server_Notify);
        }

        private void m_server_Notify(UpdateControlEventArgs e)
        {
            // Notices raised while no handler is registered are dropped.
            if (m_notify != null)
            {
                m_notify.HandlingEngineNotify(e);
            }
        }

        static public UpdateCore GetInstance()
        {
            return m_this;
        }

        public UpdateMain GetServer()
        {
            return m_server;
        }

        public void SetHandleEngineNotify(IEngineNotify notify)
        {
            m_notify = notify;
        }
    }
}
