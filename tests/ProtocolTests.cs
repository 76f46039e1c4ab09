/*
 * Checks how the engine reacts to its update source: the delay and busy answers of the started
 * server, the error values when nothing listens, and a full update fetched over FTP. For FTP the
 * packed server data is served by a separate Python process. WaitForPort holds the engine back
 * until that process accepts connections.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvreRio;
using Microsoft.Win32;
using UpdateServer;
using Xunit;

namespace VelroRio.Tests
{
    public class ProtocolTests : EngineTest
    {
        [Fact]
        public void ServerDelayReachesTheCheckAndBusyGivesDelay()
        {
            // The delay set on the server comes back from IsOccurUpdate as the number itself, here
            // 30.
            StartServer().Delay = 30;
            Assert.Equal(30, NewEngine().IsOccurUpdate());

            Server.Busy = true;
            // A busy server makes Research return OK_Delay, and the last event still reports
            // Success, not Error.
            Assert.Equal(UpdateServerResult.OK_Delay, NewEngine().Research());
            Assert.Equal(UpdateControlEventArgs.States.Success, Events.Last().State);
        }

        [Fact]
        public void NoServerListeningGivesAnErrorValue()
        {
            UpdateMain engine = NewEngine();

            // Without StartServer nothing listens, so IsOccurUpdate returns 1 and raises an event
            // carrying Error_Unknown_Update_Server.
            Assert.Equal(1, engine.IsOccurUpdate());
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, Events.Last().Result);
            Assert.Equal(UpdateServerResult.Error_Unknown_Update_Server, engine.Research());
            Assert.Equal(UpdateControlEventArgs.States.Error, Events.Last().State);
        }

        [Fact]
        public void FtpProtocolTakesTheFilesFromTheFtpFolder()
        {
            StandInServer packer = new StandInServer(ServerData, Path.Combine(Root, "ftp"));
            packer.Key = string.Empty;
            packer.Pack();
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so the FTP process can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            RegistryKey update = Registry.LocalMachine.CreateSubKey(DemoData.UpdateKey);
            update.SetValue("Protocol", "ftp");
            // Protocol=ftp in the update key and the Path under _protocol\ftp point the engine at
            // the FTP root on the chosen port.
            update.CreateSubKey(@"_protocol\ftp").SetValue("Path", "ftp://localhost:" + port + "/");
            using (Process ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -d \"{1}\"", port, packer.PackedFolder)) { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    WaitForPort(port);
                    UpdateMain engine = NewEngine();

                    Assert.Equal(UpdateServerResult.OK, engine.Research());
                    Assert.Equal(UpdateServerResult.OK, engine.RunUpdate());

                    AssertInstalledEqualsExpected(new[] { "bin/writer.dll", "readme.txt", "log.txt", "calc.dll", "calc.ini" });
                }
                finally
                {
                    // Kill in finally stops the FTP process even when an assertion throws.
                    ftp.Kill();
                }
            }
        }

        private static void WaitForPort(int port)
        {
            // Tries 100 times with 100 ms pauses, about ten seconds. If the port never opens, the
            // loop ends without throwing and the engine calls that follow see the failure.
            for (int tries = 0; tries < 100; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
