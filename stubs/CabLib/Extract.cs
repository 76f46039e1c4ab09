// Stand-in for the cabinet library that the engine calls (CabLib.Extract): it tests and extracts
// cabinets by running Debian's cabextract (which must be installed and on PATH), to a folder or
// to memory, and applies the key transform of the update configs to the extracted bytes.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CabLib
{
    /// <summary>
    /// Extracts a cabinet to a folder or to memory.
    /// </summary>
    public class Extract
    {
        /// <summary>
        /// The target of ExtractFile that hands every file to evAfterCopyFile instead of a folder.
        /// </summary>
        private const string MEMORY = "MEMORY";

        /// <summary>
        /// What IsFileCabinet learnt of the cabinet's header.
        /// </summary>
        public struct kHeaderInfo
        {
        }

        /// <summary>
        /// Raised for each file that ExtractFile extracts to memory.
        /// </summary>
        /// <param name="s_File">the file's name in the cabinet</param>
        /// <param name="u8_ExtractMem">the file's bytes, with the key transform applied</param>
        public delegate void delAfterCopyFile(string s_File, byte[] u8_ExtractMem);

        public event delAfterCopyFile evAfterCopyFile;

        private byte[] m_key = new byte[0];
        private string m_singleFile = null;
        private string m_workFolder = null;

        /// <summary>
        /// True where the file is a sound cabinet (cabextract -t).
        /// </summary>
        public bool IsFileCabinet(string path, out kHeaderInfo info)
        {
            info = new kHeaderInfo();
            string cabPath = ToUnixPath(path);
            if (!File.Exists(cabPath))
            {
                return false;
            }

            string error;
            return RunCabExtract(new string[] { "-q", "-t", cabPath }, out error) == 0;
        }

        /// <summary>
        /// Removes what an earlier extraction left behind.
        /// </summary>
        public void CleanUp()
        {
            if (m_workFolder != null && Directory.Exists(m_workFolder))
            {
                Directory.Delete(m_workFolder, true);
            }
            m_workFolder = null;
        }

        /// <summary>
        /// The key that the extracted bytes are transformed with: each byte XOR the key's UTF-8
        /// bytes in turn. Empty or null leaves them as they are.
        /// </summary>
        public void SetDecryptionKey(string key)
        {
            m_key = string.IsNullOrEmpty(key) ? new byte[0] : Encoding.UTF8.GetBytes(key);
        }

        /// <summary>
        /// Extracts only the file stored under this name (case-insensitive); null or empty extracts every file.
        /// </summary>
        public void SetSingleFile(string name)
        {
            m_singleFile = string.IsNullOrEmpty(name) ? null : name.Replace('/', '\\');
        }

        /// <summary>
        /// Extracts the cabinet into a folder (created where missing), or with "MEMORY" raises
        /// evAfterCopyFile for each file.
        /// </summary>
        public void ExtractFile(string cabPath, string folderOrMemory)
        {
            string cabFile = ToUnixPath(cabPath);
            if (!File.Exists(cabFile))
            {
                throw new FileNotFoundException("The cabinet file does not exist.", cabPath);
            }
            if (string.IsNullOrEmpty(folderOrMemory))
            {
                throw new ArgumentException("No folder to extract to.", "folderOrMemory");
            }
            bool toMemory = MEMORY == folderOrMemory;

            CleanUp();
            m_workFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CabLib-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(m_workFolder);
                string error;
                if (RunCabExtract(new string[] { "-q", "-d", m_workFolder, cabFile }, out error) != 0)
                {
                    throw new IOException(string.Format("Cannot extract the cabinet {0}: {1}", cabPath, error.Trim()));
                }

                int count = 0;
                foreach (string extracted in Directory.GetFiles(m_workFolder, "*", SearchOption.AllDirectories))
                {
                    string name = extracted.Substring(m_workFolder.Length + 1);
                    if (m_singleFile != null && !string.Equals(name.Replace('/', '\\'), m_singleFile, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    count++;

                    byte[] data = Transform(File.ReadAllBytes(extracted));
                    if (toMemory)
                    {
                        if (evAfterCopyFile != null)
                        {
                            evAfterCopyFile(name.Replace('/', '\\'), data);
                        }
                    }
                    else
                    {
                        string target = System.IO.Path.Combine(ToUnixPath(folderOrMemory), name);
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        if (File.Exists(target))
                        {
                            File.SetAttributes(target, FileAttributes.Normal);
                        }
                        File.WriteAllBytes(target, data);
                    }
                }

                if (m_singleFile != null && count == 0)
                {
                    throw new FileNotFoundException(string.Format("The cabinet {0} holds no file {1}.", cabPath, m_singleFile), m_singleFile);
                }
            }
            finally
            {
                CleanUp();
            }
        }

        private byte[] Transform(byte[] data)
        {
            if (m_key.Length > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] ^= m_key[i % m_key.Length];
                }
            }
            return data;
        }

        /// <summary>
        /// The engine builds Windows paths; cabextract and the file system here want slashes.
        /// </summary>
        private static string ToUnixPath(string path)
        {
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// Runs cabextract and returns its exit code; its error output goes to error.
        /// </summary>
        private static int RunCabExtract(string[] args, out string error)
        {
            StringBuilder arguments = new StringBuilder();
            foreach (string arg in args)
            {
                arguments.Append(arguments.Length > 0 ? " \"" : "\"").Append(arg.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }

            ProcessStartInfo start = new ProcessStartInfo("cabextract", arguments.ToString());
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;

            using (Process process = Process.Start(start))
            {
                Task<string> errorText = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errorText.Result;
                return process.ExitCode;
            }
        }
    }
}
