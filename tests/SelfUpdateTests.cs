/*
 * Tests self-update of the updater package. The constructor adds a Precedence entry for
 * talretecutils, compiles two recorder programs, packs them into the updater cabinet and registers
 * the installed package. ResearchSelfUpdate writes the Execute entry with the given path, then
 * checks that Research stops at OK_SelfUpdate with only that package listed. ArgumentsGot waits
 * for the started program's args.txt and returns null when none appears.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EvreRio;
using Microsoft.CSharp;
using Microsoft.Win32;
using UpdateServer;
using Xunit;

namespace VelroRio.Tests
{
    /// <summary>
    /// The server offers a new updater (package TalretecUtils); its cabinet holds Updater\setup.exe and
    /// setup.exe, each a program that writes the arguments it got to args.txt in the folder named first.
    /// </summary>
    public class SelfUpdateTests : EngineTest
    {
        private readonly string m_prepare;

        public SelfUpdateTests()
        {
            // This is the folder under Temp where the cabinet is expected to be extracted.
            m_prepare = Path.Combine(Temp, "PrepareInstallTemp");
            string main = Path.Combine(ServerData, "hupdate.xml");
            File.WriteAllText(main, File.ReadAllText(main).Replace("<UpdateInfoPath>", "<Precedence Name=\"talretecutils\"/><UpdateInfoPath>"));
            File.WriteAllText(Path.Combine(ServerData, "talretecutils.xml"), "<Main><VersionInfo Package=\"talretecutils\" Version=\"9.0.2\" Project=\"U100\" Delta=\"0\"/>"
                + "<Product><Updater Project=\"U100\" Begin=\"U100\" End=\"Delta0\" SelfUpdate=\"True\" Update=\"Always\"/></Product></Main>");
            string staging = Path.Combine(Root, "selfupdate");
            Directory.CreateDirectory(Path.Combine(staging, "Updater"));
            foreach (string program in new[] { "Updater/setup.exe", "setup.exe" })
            {
                // Each recorder writes its arguments, joined by |, to args.txt inside the folder
                // given as its first argument.
                CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                    new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(staging, program) },
                    "class Recorder { static void Main(string[] args) { System.IO.File.WriteAllText(args[0] + \"\\\\args.txt\", string.Join(\"|\", args)); } }");
                Assert.Empty(compiled.Errors);
            }
            Directory.CreateDirectory(Path.Combine(ServerData, "Main/Updater"));
            // Run from the staging folder, the cabinet keeps Updater/setup.exe in its subfolder
            // next to the top-level setup.exe.
            using (Process gcab = Process.Start(new ProcessStartInfo("gcab", "-c \"" + Path.Combine(ServerData, "Main/Updater/updater.cab") + "\" Updater/setup.exe setup.exe") { WorkingDirectory = staging, UseShellExecute = false }))
            {
                gcab.WaitForExit();
            }
            // The installed version 9.0 is below the served 9.0.2, and the updater's FilePath
            // points at the staged setup.exe.
            using (RegistryKey package = Registry.LocalMachine.CreateSubKey(DemoData.UpdateKey + @"\TalretecUtils"))
            {
                package.SetValue("Version", "9.0");
                package.SetValue("Path", staging);
                package.CreateSubKey("Updater").SetValue("FilePath", Path.Combine(staging, "setup.exe"));
            }
        }

        private UpdateMain ResearchSelfUpdate(string executePath)
        {
            File.WriteAllText(Path.Combine(ServerData, "Main/Updater.xml"), "<Main><DownLoad Name=\"updater.cab\" Type=\"2\"/><Execute Path=\"" + executePath + "\" Para=\"\" SelfUpdate=\"True\"/></Main>");
            StartServer();
            UpdateMain engine = NewEngine();
            Assert.Equal(UpdateServerResult.OK_SelfUpdate, engine.Research());
            Assert.Equal(UpdateControlEventArgs.States.SelfUpdate, Events.Last().State);
            Assert.Equal("talretecutils", ((UpdateItem)Assert.Single(engine.GetUpdateList())).GetProduct());
            return engine;
        }

        private static string ArgumentsGot(string folder)
        {
            string file = Path.Combine(folder, "args.txt");
            // Polls up to 50 times at 100 ms, since the started program runs on its own and may
            // not have written the file yet.
            for (int tries = 0; tries < 50 && !File.Exists(file); tries++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        [Fact]
        public void SelfUpdateStartsTheNewUpdaterWithItsFolderProjectAndDelta()
        {
            ResearchSelfUpdate("setup.exe").SelfUpdate();

            string folder = Path.Combine(m_prepare, "Updater");
            // Only the last path part of each argument is compared: the extract folder named
            // Updater, project U100 and delta 0.
            Assert.Equal(new[] { "Updater", "U100", "0" }, ArgumentsGot(folder).Split('|').Select(a => a.Trim().Split('\\', '/').Last()));
        }

        [Fact]
        public void SelfUpdateSkipsAProgramOutsideTheExtractFolder()
        {
            // A path leading out of the extract folder still gets the cabinet unpacked, but
            // nothing is started, so no args.txt appears.
            ResearchSelfUpdate(@"..\setup.exe").SelfUpdate();

            Assert.True(File.Exists(Path.Combine(m_prepare, "setup.exe")));
            Assert.Null(ArgumentsGot(Path.Combine(m_prepare, "Updater")));
        }
    }
}
