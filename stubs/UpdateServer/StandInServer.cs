// A stand-in for the update server: packs a folder of plain files into the CDN layout that the engine reads,
// serves it over HTTP on 127.0.0.1 and answers the update server's TCP lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    /// <summary>
    /// The update server and its CDN, in one object: Pack() builds the CDN folder, Start() packs and
    /// serves it, Stop() ends both listeners.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const int DefaultTcpPort = 49478;

        private readonly string m_dataFolder;
        private readonly string m_packedFolder;
        private readonly List<string> m_received = new List<string>();
        private TcpListener m_tcpListener;
        private TcpListener m_httpListener;

        /// <param name="dataFolder">plain config XML and files</param>
        /// <param name="packedFolder">the CDN folder that Pack() writes and HTTP serves</param>
        public StandInServer(string dataFolder, string packedFolder)
        {
            m_dataFolder = System.IO.Path.GetFullPath(dataFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            m_packedFolder = System.IO.Path.GetFullPath(packedFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            Key = string.Empty;
            TcpPort = DefaultTcpPort;
        }

        /// <summary>
        /// The key handed out with the CDN URL, and applied to the config XML by Pack(); empty = none.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The delay in seconds handed out with the CDN URL.
        /// </summary>
        public int Delay { get; set; }

        /// <summary>
        /// Answer BUSY to URL requests.
        /// </summary>
        public bool Busy { get; set; }

        /// <summary>
        /// The TCP port of the update server's lines (0 = any free port); after Start() the port in use.
        /// </summary>
        public int TcpPort { get; set; }

        /// <summary>
        /// The HTTP port of the CDN (0 = any free port); after Start() the port in use.
        /// </summary>
        public int HttpPort { get; set; }

        public string PackedFolder
        {
            get { return m_packedFolder; }
        }

        /// <summary>
        /// The CDN URL handed out to URL requests.
        /// </summary>
        public string CdnUrl
        {
            get { return "http://127.0.0.1:" + HttpPort; }
        }

        /// <summary>
        /// Every TCP line received so far (a copy).
        /// </summary>
        public List<string> Received
        {
            get
            {
                lock (m_received)
                {
                    return new List<string>(m_received);
                }
            }
        }

        /// <summary>
        /// Packs the data folder into the packed folder: each X.xml becomes X.cab, a cabinet holding the
        /// cabinet X.cab, which holds X.xml with its bytes XORed with the key; other files are copied.
        /// </summary>
        public void Pack()
        {
            if (m_dataFolder == m_packedFolder)
            {
                throw new ArgumentException("the packed folder must differ from the data folder");
            }

            string work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UpdateServer." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_packedFolder);
            Directory.CreateDirectory(work);
            try
            {
                foreach (string file in Directory.GetFiles(m_dataFolder, "*", SearchOption.AllDirectories))
                {
                    if (IsBelow(m_packedFolder, file))
                    {
                        continue;
                    }
                    string target = System.IO.Path.Combine(m_packedFolder, file.Substring(m_dataFolder.Length + 1));
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                    if (string.Equals(System.IO.Path.GetExtension(file), ".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        PackConfig(file, System.IO.Path.ChangeExtension(target, ".cab"), work);
                    }
                    else
                    {
                        File.Copy(file, target, true);
                    }
                }
            }
            finally
            {
                Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// Packs, then listens for HTTP and for the TCP lines on 127.0.0.1.
        /// </summary>
        public void Start()
        {
            if (m_tcpListener != null)
            {
                return;
            }
            Pack();
            try
            {
                m_httpListener = Listen(HttpPort, ServeHttp);
                HttpPort = ((IPEndPoint)m_httpListener.LocalEndpoint).Port;
                m_tcpListener = Listen(TcpPort, ServeLine);
                TcpPort = ((IPEndPoint)m_tcpListener.LocalEndpoint).Port;
            }
            catch
            {
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            if (m_tcpListener != null)
            {
                m_tcpListener.Stop();
                m_tcpListener = null;
            }
            if (m_httpListener != null)
            {
                m_httpListener.Stop();
                m_httpListener = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void PackConfig(string xml, string cab, string work)
        {
            string name = System.IO.Path.GetFileName(xml);
            string inner = System.IO.Path.Combine(work, name);
            string middle = System.IO.Path.Combine(work, System.IO.Path.GetFileName(cab));

            byte[] bytes = File.ReadAllBytes(xml);
            byte[] key = Encoding.UTF8.GetBytes(Key ?? string.Empty);
            for (int i = 0; key.Length > 0 && i < bytes.Length; i++)
            {
                bytes[i] ^= key[i % key.Length];
            }
            File.WriteAllBytes(inner, bytes);

            Gcab(middle, inner);
            Gcab(cab, middle);
            File.Delete(inner);
            File.Delete(middle);
        }

        /// <summary>
        /// Debian's gcab: a cabinet at cab holding the one file input, without its path.
        /// </summary>
        private static void Gcab(string cab, string input)
        {
            if (File.Exists(cab))
            {
                File.Delete(cab);
            }
            ProcessStartInfo info = new ProcessStartInfo("gcab", string.Format("-c -z -n \"{0}\" \"{1}\"", cab, input));
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            using (Process gcab = Process.Start(info))
            {
                gcab.StandardOutput.ReadToEnd();
                string error = gcab.StandardError.ReadToEnd();
                gcab.WaitForExit();
                if (gcab.ExitCode != 0)
                {
                    throw new IOException("gcab failed for " + input + ": " + error);
                }
            }
        }

        private static TcpListener Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        using (client)
                        {
                            try
                            {
                                client.ReceiveTimeout = 10000;
                                client.SendTimeout = 10000;
                                serve(client);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("error: " + ex.Message);
                            }
                        }
                    });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        /// <summary>
        /// One TCP line, one answer: URL -> OK cdnUrl key delay | BUSY; PATCH, DOWNLOAD, UPDATE -> OK.
        /// </summary>
        private void ServeLine(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            string line = ReadLine(stream);
            if (line == null)
            {
                return;
            }
            Console.WriteLine("TCP " + line);
            lock (m_received)
            {
                m_received.Add(line);
            }

            string answer;
            switch (line.Split('\t')[0])
            {
                case "URL":
                    answer = Busy ? "BUSY" : string.Join("\t", "OK", CdnUrl, Key ?? string.Empty, Delay.ToString());
                    break;
                case "PATCH":
                case "DOWNLOAD":
                case "UPDATE":
                    answer = "OK";
                    break;
                default:
                    answer = "ERROR";
                    break;
            }
            Write(stream, answer + "\n");
        }

        /// <summary>
        /// GET and HEAD of the packed folder's files, with Content-Length; 404 for anything else there.
        /// </summary>
        private void ServeHttp(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            string request = ReadLine(stream);
            if (request == null)
            {
                return;
            }
            string header;
            do
            {
                header = ReadLine(stream);
            }
            while (!string.IsNullOrEmpty(header));

            string[] parts = request.Split(' ');
            string method = parts[0];
            string file = parts.Length > 1 ? LocalFile(parts[1]) : null;
            int status = method != "GET" && method != "HEAD" ? 405 : file == null ? 404 : 200;
            Console.WriteLine("HTTP {0} {1}", request, status);

            if (status != 200)
            {
                Write(stream, string.Format("HTTP/1.1 {0} {1}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", status, status == 404 ? "Not Found" : "Method Not Allowed"));
                return;
            }
            using (FileStream content = File.OpenRead(file))
            {
                Write(stream, string.Format("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", content.Length));
                if (method == "GET")
                {
                    content.CopyTo(stream);
                }
            }
        }

        /// <summary>
        /// The packed folder's file that a request target names, or null where there is none.
        /// </summary>
        private string LocalFile(string target)
        {
            int query = target.IndexOfAny(new char[] { '?', '#' });
            if (query >= 0)
            {
                target = target.Substring(0, query);
            }
            string relative = Uri.UnescapeDataString(target).TrimStart('/');
            if (relative.Length == 0)
            {
                return null;
            }
            string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(m_packedFolder, relative));
            if (!IsBelow(m_packedFolder, file) || !File.Exists(file))
            {
                return null;
            }
            return file;
        }

        private static bool IsBelow(string folder, string path)
        {
            return path.StartsWith(folder + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// A line of UTF-8 up to '\n' (without it and a '\r' before it); null where the stream ends first.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int read;
            while ((read = stream.ReadByte()) != -1 && read != '\n')
            {
                line.WriteByte((byte)read);
            }
            if (read == -1 && line.Length == 0)
            {
                return null;
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
