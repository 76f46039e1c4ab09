// A stand-in for the update server: the program around StandInServer.
using System;
using System.IO;
using System.Threading;

namespace UpdateServer
{
    internal static class Program
    {
        private const string USAGE =
            "UpdateServer.exe (--data DIR --out DIR | --demo ROOT) [--key KEY] [--delay SECONDS] [--busy]\n" +
            "                 [--tcp-port PORT] [--http-port PORT] [--pack-only]\n" +
            "Packs DIR into the CDN layout in --out; serves it over HTTP on 127.0.0.1 and answers the\n" +
            "update server's TCP lines (port 49478 unless given; 0 = any free port) until Enter or Ctrl+C.\n" +
            "--demo lays the demo data set and its registry keys under ROOT and serves ROOT/server from ROOT/cdn.";

        public static int Main(string[] args)
        {
            string data = null, packed = null, demo = null, key = string.Empty;
            int delay = 0, tcpPort = StandInServer.DefaultTcpPort, httpPort = 0;
            bool busy = false, packOnly = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--data": data = args[++i]; break;
                        case "--out": packed = args[++i]; break;
                        case "--demo": demo = args[++i]; break;
                        case "--key": key = args[++i]; break;
                        case "--delay": delay = int.Parse(args[++i]); break;
                        case "--busy": busy = true; break;
                        case "--tcp-port": tcpPort = int.Parse(args[++i]); break;
                        case "--http-port": httpPort = int.Parse(args[++i]); break;
                        case "--pack-only": packOnly = true; break;
                        default: throw new ArgumentException(args[i]);
                    }
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine(USAGE);
                return 1;
            }
            if (demo != null)
            {
                data = data ?? System.IO.Path.Combine(demo, "server");
                packed = packed ?? System.IO.Path.Combine(demo, "cdn");
            }
            if (data == null || packed == null)
            {
                Console.Error.WriteLine(USAGE);
                return 1;
            }

            using (StandInServer server = new StandInServer(data, packed))
            {
                server.Key = key;
                server.Delay = delay;
                server.Busy = busy;
                server.TcpPort = tcpPort;
                server.HttpPort = httpPort;
                try
                {
                    if (demo != null)
                    {
                        DemoData.Lay(demo);
                    }
                    if (packOnly)
                    {
                        server.Pack();
                        Console.WriteLine("packed {0} into {1}", data, server.PackedFolder);
                        return 0;
                    }
                    server.Start();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("error: " + ex.Message);
                    return 2;
                }
                Console.WriteLine("packed {0} into {1}", data, server.PackedFolder);
                Console.WriteLine("CDN {0}, TCP 127.0.0.1:{1}", server.CdnUrl, server.TcpPort);

                // Enter ends the run only where it holds the terminal: a background job that touches the
                // terminal is stopped by it. Otherwise (and at the end of stdin) Ctrl+C or a kill ends it.
                if (!IsForeground() || Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }

        /// <summary>
        /// True where this process is in its terminal's foreground process group (Linux /proc).
        /// </summary>
        private static bool IsForeground()
        {
            try
            {
                // after "pid (comm) ": state ppid pgrp session tty_nr tpgid
                string stat = File.ReadAllText("/proc/self/stat");
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                return fields[2] == fields[5];
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
