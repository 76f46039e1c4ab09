// Part of the stand-in for the update server: lays down a demo data set, the server's plain configs
// and files (with xdelta3 patches made here), an installed package "office" and its registry keys.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace UpdateServer
{
    /// <summary>
    /// Mono's registry store keeps key names in lower case, so the package is named "office" throughout;
    /// it writes changed keys to disk a few seconds later, so each key is flushed for the other processes.
    /// root\server is the folder to pack and serve; root\installed\Office the installed package;
    /// root\expected\Office the files as the update must leave them. Writer goes from release P900
    /// through Main, Delta1 and Delta2; Calc, at P901 Delta1, takes Delta2 only.
    /// </summary>
    public static class DemoData
    {
        public const string UpdateKey = @"Software\Talretec\VelroRio";

        public static void Lay(string root)
        {
            string server = Path.Combine(root, "server");
            string installed = Path.Combine(root, "installed", "Office");
            string expected = Path.Combine(root, "expected", "Office");
            foreach (string folder in new[] { server, installed, expected })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            Write(server, "hupdate.xml", "<Main><Precedence Name=\"office\"/><UpdateInfoPath><FrontNotice URL=\"http://localhost/notice\"/><office URL=\"http://localhost/office\"/></UpdateInfoPath></Main>");
            Write(server, "office.xml", "<Main><VersionInfo Package=\"office\" Version=\"9.0.1\" Project=\"P901\" Delta=\"2\"/><Product>"
                + "<Writer Project=\"P901\" Begin=\"P901\" End=\"Delta2\" NewVersion=\"9.0.1.2\" Update=\"Always\"/>"
                + "<Calc Project=\"P901\" Begin=\"P901\" End=\"Delta2\" NewVersion=\"9.0.1.2\" Update=\"Always\"/></Product></Main>");
            Write(server, @"Main/Writer.xml", "<Main><DownLoad Name=\"bin/writer.dll\" Type=\"2\"/><DownLoad Name=\"readme.txt\" Type=\"2\"/></Main>");
            Write(server, @"Delta1/Writer.xml", "<Main><DownLoad Name=\"bin/writer.dll\" Type=\"1\"/></Main>");
            Write(server, @"Delta2/Writer.xml", "<Main><DownLoad Name=\"bin/writer.dll\" Type=\"1\"/><DownLoad Name=\"log.txt\" Type=\"4\"/></Main>");
            Write(server, @"Delta2/Calc.xml", "<Main><DownLoad Name=\"calc.dll\" Type=\"1\"/><DownLoad Name=\"calc.ini\" Type=\"2\"/></Main>");

            string[] writer = { Build("writer", 0), Build("writer", 1), Build("writer", 2), Build("writer", 3) };
            string[] calc = { Build("calc", 1), Build("calc", 2) };
            Write(installed, @"bin/writer.dll", writer[0]);
            Write(installed, "calc.dll", calc[0]);
            Write(server, @"Main/Writer/bin/writer.dll", writer[1]);
            Write(server, @"Main/Writer/readme.txt", "Writer 9.0.1\n");
            MakePatch(root, writer[1], writer[2], Path.Combine(server, @"Delta1/Writer/bin/writer.dll"));
            MakePatch(root, writer[2], writer[3], Path.Combine(server, @"Delta2/Writer/bin/writer.dll"));
            MakePatch(root, calc[0], calc[1], Path.Combine(server, @"Delta2/Calc/calc.dll"));
            Write(server, @"Delta2/Writer/log.txt", string.Empty);
            Write(server, @"Delta2/Calc/calc.ini", "[Calc]\nVersion=9.0.1.2\n");

            Write(expected, @"bin/writer.dll", writer[3]);
            Write(expected, "readme.txt", "Writer 9.0.1\n");
            Write(expected, "log.txt", string.Empty);
            Write(expected, "calc.dll", calc[1]);
            Write(expected, "calc.ini", "[Calc]\nVersion=9.0.1.2\n");

            Registry.LocalMachine.DeleteSubKeyTree(UpdateKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdateKey))
            {
                key.SetValue("Protocol", "tcp");
                RegistryKey tcp = key.CreateSubKey(@"_protocol\tcp");
                tcp.SetValue("Path", "localhost");
                tcp.Flush();
                RegistryKey office = key.CreateSubKey("office");
                office.SetValue("Version", "9.0");
                office.SetValue("Path", installed);
                office.SetValue("ProductName", "Talretec Office");
                office.SetValue("ProductVersion", "9.0");
                office.SetValue("Pidkey", "DEMO-0000");
                office.SetValue("Project", "P900");
                office.SetValue("Delta", 0, RegistryValueKind.DWord);
                SetProduct(office, "Writer", Path.Combine(installed, @"bin/writer.dll"), installed, "P900", 0);
                SetProduct(office, "Calc", Path.Combine(installed, "calc.dll"), installed, "P901", 1);
                office.Flush();
                key.Flush();
            }
        }

        private static void SetProduct(RegistryKey package, string name, string filePath, string path, string project, int delta)
        {
            RegistryKey product = package.CreateSubKey(name);
            product.SetValue("FilePath", filePath);
            product.SetValue("Path", path);
            product.SetValue("Name", name);
            product.SetValue("Visible", "True");
            product.SetValue("Project", project);
            product.SetValue("Delta", delta, RegistryValueKind.DWord);
            product.Flush();
        }

        private static string Build(string name, int build)
        {
            StringBuilder text = new StringBuilder();
            for (int line = 0; line < 200; line++)
            {
                text.AppendFormat("{0} line {1} build {2}\n", name, line, (line % 7 == build % 7) ? build : 0);
            }
            return text.ToString();
        }

        private static void Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static void MakePatch(string root, string oldText, string newText, string patch)
        {
            string oldFile = Path.Combine(root, "old.tmp");
            string newFile = Path.Combine(root, "new.tmp");
            File.WriteAllText(oldFile, oldText);
            File.WriteAllText(newFile, newText);
            Directory.CreateDirectory(Path.GetDirectoryName(patch));
            using (Process xdelta = Process.Start(new ProcessStartInfo("xdelta3", string.Format("-e -f -s \"{0}\" \"{1}\" \"{2}\"", oldFile, newFile, patch)) { UseShellExecute = false }))
            {
                xdelta.WaitForExit();
                if (0 != xdelta.ExitCode)
                {
                    throw new InvalidOperationException("xdelta3 failed for " + patch);
                }
            }
            File.Delete(oldFile);
            File.Delete(newFile);
        }
    }
}
