/*
 * Exercises RunUpdate end to end, plus its failure paths. The successful run is checked for its
 * step events, registry writes and reports sent to the server. The other tests cover a run whose
 * installed source file is gone, a direct patch that does not fit its source, the disk space
 * check, a run by an unprivileged user that only downloads, and a run without a prior Research.
 * UpdatedFiles is the expected content of the installed folder after a full update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvreRio;
using Microsoft.Win32;
using UpdateServer;
using Xunit;

namespace VelroRio.Tests
{
    public class RunUpdateTests : EngineTest
    {
        private static readonly string[] UpdatedFiles = { "bin/writer.dll", "readme.txt", "log.txt", "calc.dll", "calc.ini" };

        [Fact]
        public void RunUpdatePatchesTheProductsWritesTheReleaseAndReports()
        {
            StartServer();
            UpdateMain engine = NewEngine();
            Assert.Equal(UpdateServerResult.OK, engine.Research());
            Assert.Equal(UpdateServerResult.OK, engine.IsPrepareDoUpdate());

            Assert.Equal(UpdateServerResult.OK, engine.RunUpdate());

            object[] steps = Events.Where(e => e.State == UpdateControlEventArgs.States.Step).Select(e => e.Value).ToArray();
            // Step events must arrive exactly in this order, each once.
            Assert.Equal(new object[] { DoUpdateStep.Download, DoUpdateStep.Apply, DoUpdateStep.Finalize, DoUpdateStep.Done }, steps);
            // The last progress event reports 1.0, a completed run.
            Assert.Equal(1.0, Events.Last(e => e.State == UpdateControlEventArgs.States.Progress).Value);
            Assert.Equal(UpdateControlEventArgs.States.Success, Events.Last().State);
            AssertInstalledEqualsExpected(UpdatedFiles);
            RegistryKey package = Registry.LocalMachine.OpenSubKey(DemoKey);
            foreach (RegistryKey key in new[] { package, package.OpenSubKey("Writer"), package.OpenSubKey("Calc") })
            {
                Assert.Equal("P901", key.GetValue("Project"));
                Assert.Equal(2, key.GetValue("Delta"));
            }
            // LastUpdate is stored as an integer built from today's date in yyyyMMdd form.
            Assert.Equal(int.Parse(DateTime.Now.ToString("yyyyMMdd")), Registry.LocalMachine.OpenSubKey(DemoData.UpdateKey).GetValue("LastUpdate"));
            foreach (string report in new[] { "PATCH", "DOWNLOAD", "UPDATE" })
            {
                // Each report line sent to the server begins with its tag followed by a tab.
                Assert.Contains(Server.Received, line => line.StartsWith(report + "\t"));
            }

            // After a successful run Clear removes the temp folder. A new engine then finds
            // nothing, because the registry already holds the release.
            engine.Clear();
            Assert.False(Directory.Exists(Temp));
            Assert.Equal(UpdateServerResult.Success_No_Update, NewEngine().Research());
        }

        [Fact]
        public void DeltaWhoseSourceIsMissingFailsTheRunAndClearKeepsTheTempFolder()
        {
            StartServer();
            UpdateMain engine = NewEngine();
            engine.Research();
            // Deleting calc.dll after Research leaves the Calc delta without its source, so
            // applying it fails.
            File.Delete(Path.Combine(Installed, "calc.dll"));

            Assert.Equal(UpdateServerResult.FALSE, engine.RunUpdate());

            Assert.Equal(UpdateControlEventArgs.States.Error, Events.Last().State);
            // The last tab-separated field of the UPDATE report is 0 for the failed run.
            Assert.Equal("0", Server.Received.Single(line => line.StartsWith("UPDATE\t")).Split('\t').Last());
            engine.Clear();
            // Unlike after a successful run, Clear keeps the temp folder after a failure.
            Assert.True(Directory.Exists(Temp));
        }

        [Fact]
        public void DeltaIntoAnotherFolderFailsWhereItDoesNotApplyToTheSource()
        {
            string delta = Path.Combine(Root, "delta");
            Directory.CreateDirectory(delta);
            // The delta content is Writer's file copied under the name calc.dll, so patching the
            // installed calc.dll with it gives Error_Cannot_Apply_Delta.
            File.Copy(Path.Combine(ServerData, @"Delta1/Writer/bin/writer.dll"), Path.Combine(delta, "calc.dll"), true);
            string list = Path.Combine(Root, "delta.lst");
            File.WriteAllText(list, ",calc.dll,1\n");

            Assert.Equal(UpdateServerResult.Error_Cannot_Apply_Delta, new EvreRio.Core.Delta().Patch(Installed, Path.Combine(Root, "patched"), delta, list));
        }

        [Fact]
        public void NotEnoughDiskSpaceForWhatTheCdnReports()
        {
            StartServer();
            using (FileStream sparse = File.OpenWrite(Path.Combine(Server.PackedFolder, @"Main/Writer/readme.txt")))
            {
                // SetLength makes the packed readme twice the size of the installed drive without
                // writing data, so the reported download size exceeds any free space.
                sparse.SetLength(new DriveInfo(Installed).TotalSize * 2);
            }
            UpdateMain engine = NewEngine();
            engine.Research();

            Assert.Equal(UpdateServerResult.Error_Not_Enough_Diskspace, engine.IsPrepareDoUpdate());
        }

        [Fact]
        public void RunUpdateByAUserWhoIsNotAdministratorOnlyDownloads()
        {
            StartServer();
            byte[] writer = File.ReadAllBytes(Path.Combine(Installed, "bin/writer.dll"));
            string home = Path.Combine(Root, "nobody");
            Directory.CreateDirectory(home);
            // Gives everyone read access under the test root and write access to the new home, so
            // the nobody user can read the registry folder and store downloads.
            Process.Start("chmod", "-R a+rX " + Root).WaitForExit();
            Process.Start("chmod", "a+w " + home).WaitForExit();
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelroRioExample.exe");
            // Runs the example program as nobody, with HOME and TMPDIR set to the new folder and
            // MONO_REGISTRY_PATH set to the test registry. It therefore sees the same registry
            // without administrator rights.
            ProcessStartInfo start = new ProcessStartInfo("runuser", string.Format("-u nobody -- env HOME={0} TMPDIR={0} MONO_IOMAP=all MONO_REGISTRY_PATH={1} mono {2}", home, Path.Combine(Root, "registry"), example));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;

            using (Process run = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child process.
                Assert.Contains("RunUpdate: OK_Download", run.StandardOutput.ReadToEnd());
                run.WaitForExit();
            }

            // The installed writer.dll stays byte-identical, while the Calc delta lands under the
            // user's home.
            Assert.Equal(writer, File.ReadAllBytes(Path.Combine(Installed, "bin/writer.dll")));
            Assert.True(Directory.Exists(Path.Combine(home, @"VelroRio/office/P901/Delta2/Calc")));
        }

        [Fact]
        public void RunUpdateFirstResearchesWhenNothingWasChecked()
        {
            StartServer();

            // A fresh engine without Research still updates every file through RunUpdate.
            Assert.Equal(UpdateServerResult.OK, NewEngine().RunUpdate());

            AssertInstalledEqualsExpected(UpdatedFiles);
        }
    }
}
