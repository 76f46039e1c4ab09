using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EvreRio;
using Microsoft.Win32;
using VelroRio.Filter;
using Xunit;

namespace VelroRio.Tests
{
    public class InterruptTests : EngineTest
    {
        private readonly byte[] m_writer;
        private readonly byte[] m_calc;

        public InterruptTests()
        {
            m_writer = File.ReadAllBytes(Path.Combine(Installed, "bin/writer.dll"));
            m_calc = File.ReadAllBytes(Path.Combine(Installed, "calc.dll"));
            StartServer();
        }

        private void AssertInstalledAsBefore()
        {
            Assert.Equal(m_writer, File.ReadAllBytes(Path.Combine(Installed, "bin/writer.dll")));
            Assert.Equal(m_calc, File.ReadAllBytes(Path.Combine(Installed, "calc.dll")));
        }

        [Fact]
        public void AbortDuringDownloadStopsTheRun()
        {
            UpdateMain engine = NewEngine();
            engine.Research();
            // Abort is called from inside the engine's event at the first Progress, and again at
            // any later one; the run must return Error_UserAbort with an Abort event last.
            OnEvent = e => { if (UpdateControlEventArgs.States.Progress == e.State) engine.Abort(); };

            Assert.Equal(UpdateServerResult.Error_UserAbort, engine.RunUpdate());

            Assert.Equal(UpdateControlEventArgs.States.Abort, Events.Last().State);
        }

        [Fact]
        public void HoldStopsTheRunUntilContinue()
        {
            UpdateMain engine = NewEngine();
            engine.Research();
            bool continued = false;
            List<bool> laterProgress = new List<bool>();
            OnEvent = e =>
            {
                if (UpdateControlEventArgs.States.Progress != e.State)
                {
                    return;
                }
                // Only the first Progress event holds the run. The thread sets continued before
                // calling ContinueUpdate, so any Progress raised while the run is held would
                // record false and fail the check on the rest.
                if (0 == laterProgress.Count)
                {
                    engine.HoldUpdate();
                    new Thread(() => { Thread.Sleep(300); continued = true; engine.ContinueUpdate(); }).Start();
                }
                laterProgress.Add(continued);
            };

            Assert.Equal(UpdateServerResult.OK, engine.RunUpdate());

            Assert.False(laterProgress[0]);
            Assert.All(laterProgress.Skip(1), Assert.True);
        }

        [Fact]
        public void RunStoppedInDownloadIsResumedForItsTargetsOnly()
        {
            UpdateMain engine = NewEngine();
            engine.Research();
            // Calc is excluded from this first package's filter, so the resumed run must leave
            // calc.dll as the snapshot while the other files reach the expected bytes.
            UpdateItem package = (UpdateItem)engine.GetUpdateList()[0];
            package.GetFilter().ExceptItem(package.GetProductList().Cast<IProductItemBase>().Single(p => p.GetProductName() == "Calc"), true);
            OnEvent = e => { if (UpdateControlEventArgs.States.Progress == e.State) engine.Abort(); };
            Assert.Equal(UpdateServerResult.Error_UserAbort, engine.RunUpdate());
            NewProcess();
            OnEvent = null;

            UpdateMain next = NewEngine();
            // NewProcess re-reads the log from Temp, so the stopped run shows as an abort pending.
            // It stays pending through IsResumeDoUpdate and clears only once RunUpdate completes,
            // as the check after the next restart shows.
            Assert.True(next.IsAbortUpdate());
            Assert.Equal(UpdateServerResult.OK, next.IsResumeDoUpdate());
            Assert.True(next.IsAbortUpdate());
            Assert.Equal(UpdateServerResult.OK, next.RunUpdate());

            AssertInstalledEqualsExpected(new[] { "bin/writer.dll", "readme.txt", "log.txt" });
            Assert.Equal(m_calc, File.ReadAllBytes(Path.Combine(Installed, "calc.dll")));
            NewProcess();
            Assert.False(NewEngine().IsAbortUpdate());
        }

        [Fact]
        public void RollbackAfterAStopInFinalizeRestoresFilesAndRegistry()
        {
            UpdateMain engine = NewEngine();
            engine.Research();
            bool finalize = false;
            OnEvent = e =>
            {
                // Once any event carries DoUpdateStep.Finalize as its Value, finalize stays true.
                // The throw then comes at the first Progress whose Value is the double 1.0 (a
                // boxed int 1 would not match), standing for the process ending.
                finalize |= DoUpdateStep.Finalize.Equals(e.Value);
                if (finalize && UpdateControlEventArgs.States.Progress == e.State && 1.0.Equals(e.Value))
                {
                    throw new InvalidOperationException("the process ends");
                }
            };
            Assert.Throws<InvalidOperationException>(() => engine.RunUpdate());
            // The stopped run has already written the new Project value, so the rollback has a
            // registry change to undo as well as files.
            Assert.Equal("P901", Registry.LocalMachine.OpenSubKey(DemoKey).GetValue("Project"));
            NewProcess();
            OnEvent = null;

            UpdateMain next = NewEngine();
            Assert.True(next.IsAbortUpdate());
            Assert.Equal(UpdateServerResult.OK, next.DoRollback());

            AssertInstalledAsBefore();
            Assert.False(File.Exists(Path.Combine(Installed, "readme.txt")));
            Assert.False(File.Exists(Path.Combine(Installed, "calc.ini")));
            RegistryKey office = Registry.LocalMachine.OpenSubKey(DemoKey);
            Assert.Equal(new object[] { "P900", 0 }, new[] { office.GetValue("Project"), office.GetValue("Delta") });
            Assert.Equal(new object[] { "P900", 0 }, new[] { office.OpenSubKey("Writer").GetValue("Project"), office.OpenSubKey("Writer").GetValue("Delta") });
            // Calc's subkey is expected at P901 and 1, unlike the office key and Writer, which
            // return to P900 and 0.
            Assert.Equal(new object[] { "P901", 1 }, new[] { office.OpenSubKey("Calc").GetValue("Project"), office.OpenSubKey("Calc").GetValue("Delta") });
            NewProcess();
            Assert.False(NewEngine().IsAbortUpdate());
        }

        [Fact]
        public void RollbackRestoresRegistryValuesOfEveryKindAfterAValueThatWasNeverCreated()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(DemoKey + @"\Kinds");
            key.SetValue("Multi", new[] { "a", "b" }, RegistryValueKind.MultiString);
            key.SetValue("Bytes", new byte[] { 0, 10, 13, 255 }, RegistryValueKind.Binary);
            key.SetValue("Lines", "first\r\nsecond");
            key.SetValue("Expand", @"%HOME%\bin", RegistryValueKind.ExpandString);
            // The base constructor deleted Temp, so it is made again before Rollback is given it.
            Directory.CreateDirectory(Temp);
            VelroRio.Core.Rollback rollback = new VelroRio.Core.Rollback(Temp);
            // Missing is registered ahead of the key's real values. The loop below then turns
            // every value into the string changed, dropping each kind, so the rollback must bring
            // back line breaks, binary bytes and kinds exactly.
            rollback.AddRegistryValue(key, "Missing");
            rollback.AddRegistry(key);
            foreach (string name in key.GetValueNames())
            {
                key.SetValue(name, "changed");
            }

            rollback.DoRollback();

            // Mono's store gives up the test's handle once the rollback closes its own on the same key.
            key = Registry.LocalMachine.OpenSubKey(DemoKey + @"\Kinds");

            Assert.Equal(new[] { "a", "b" }, key.GetValue("Multi"));
            Assert.Equal(new byte[] { 0, 10, 13, 255 }, key.GetValue("Bytes"));
            Assert.Equal("first\r\nsecond", key.GetValue("Lines"));
            // DoNotExpandEnvironmentNames compares the raw %HOME% text, and the kind check shows
            // the value came back as ExpandString, not a plain string.
            Assert.Equal(@"%HOME%\bin", key.GetValue("Expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Expand"));
        }
    }
}
