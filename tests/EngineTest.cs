using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EvreRio;
using UpdateServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroRio.Tests
{
    /// <summary>
    /// Each test gets the demo data set laid anew (its own registry store and temp folder for this test
    /// process), the stand-in server over it, and engines whose events it records.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velrorio-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        protected readonly string Temp;
        protected readonly string Installed;
        protected readonly string Expected;
        protected readonly string ServerData;
        protected const string DemoKey = DemoData.UpdateKey + @"\office";
        protected readonly List<UpdateControlEventArgs> Events = new List<UpdateControlEventArgs>();
        protected Action<UpdateControlEventArgs> OnEvent;
        protected StandInServer Server;
        private readonly List<UpdateMain> m_engines = new List<UpdateMain>();

        static EngineTest()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", System.IO.Path.Combine(Root, "registry"));
        }

        protected EngineTest()
        {
            Temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VelroRio");
            DeleteTemp();
            DemoData.Lay(Root);
            Installed = System.IO.Path.Combine(Root, "installed", "Office");
            Expected = System.IO.Path.Combine(Root, "expected", "Office");
            ServerData = System.IO.Path.Combine(Root, "server");
            NewProcess();
        }

        /// <summary>
        /// Starts the stand-in server over the server data as it is now.
        /// </summary>
        protected StandInServer StartServer(string key = "k3y")
        {
            string cdn = System.IO.Path.Combine(Root, "cdn");
            if (Directory.Exists(cdn))
            {
                Directory.Delete(cdn, true);
            }
            Server = new StandInServer(ServerData, cdn);
            Server.Key = key;
            Server.Start();
            return Server;
        }

        /// <summary>
        /// What a new start of the program has: no abort pending in the interrupter and the log's
        /// state read again from the temp folder.
        /// </summary>
        protected void NewProcess()
        {
            Type interrupter = typeof(UpdateMain).Assembly.GetType("EvreRio.Interrupter");
            interrupter.GetField("m_this", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Activator.CreateInstance(interrupter, true));
            UpdateLog.Clear();
        }

        protected UpdateMain NewEngine()
        {
            UpdateMain engine = new UpdateMain();
            engine.Notify += Record;
            m_engines.Add(engine);
            return engine;
        }

        private void Record(UpdateControlEventArgs e)
        {
            Events.Add(e);
            if (null != OnEvent)
            {
                OnEvent(e);
            }
        }

        protected void AssertInstalledEqualsExpected(string[] files)
        {
            foreach (string file in files)
            {
                Assert.Equal(File.ReadAllBytes(System.IO.Path.Combine(Expected, file)), File.ReadAllBytes(System.IO.Path.Combine(Installed, file)));
            }
        }

        public void Dispose()
        {
            foreach (UpdateMain engine in m_engines)
            {
                engine.Notify -= Record;
            }
            if (null != Server)
            {
                Server.Dispose();
            }
            // A run a test stopped would otherwise be resumed by the next start, such as the README's example.
            DeleteTemp();
        }

        private void DeleteTemp()
        {
            if (Directory.Exists(Temp))
            {
                Directory.Delete(Temp, true);
            }
        }
    }
}
