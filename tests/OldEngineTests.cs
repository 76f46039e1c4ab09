/*
 * Tests packages whose server config routes them through an INI file. One test runs a full
 * Research and RunUpdate on such a package. The other calls the INI filter directly with a wrong
 * package name and with an empty product list. Both tests start from the shared Ini text.
 */
using System.IO;
using EvreRio;
using Microsoft.Win32;
using VelroRio.Filter.Old;
using Xunit;

namespace VelroRio.Tests
{
    public class OldEngineTests : EngineTest
    {
        /// <summary>
        /// Main declares the package, project, delta count and a ProductCount that indexes Product0
        /// and Product1. Each product section begins at the project itself and ends at Delta2,
        /// matching Delta=2 in Main.
        /// </summary>
        private const string Ini = "[Main]\nPackage=office\nProject=P901\nDelta=2\nProductCount=2\nProduct0=Writer\nProduct1=Calc\n"
            + "[Writer]\nProject=P901\nBegin=P901\nEnd=Delta2\nNewVersion=9.0.1.2\nUpdate=Always\n"
            + "[Calc]\nProject=P901\nBegin=P901\nEnd=Delta2\nNewVersion=9.0.1.2\nUpdate=Always\n";

        [Fact]
        public void OldEnginePackageIsUpdatedFromItsIni()
        {
            // Engine="Old" with Ini="office.ini" is what the test expects to select
            // ConfigFilterOld. The INI is written beside the config before StartServer.
            File.WriteAllText(System.IO.Path.Combine(ServerData, "office.xml"), "<Main><VersionInfo Package=\"office\" Version=\"9.0.1\" Project=\"P901\" Delta=\"2\" Engine=\"Old\" Ini=\"office.ini\"/></Main>");
            File.WriteAllText(System.IO.Path.Combine(ServerData, "office.ini"), Ini);
            StartServer();
            UpdateMain engine = NewEngine();

            Assert.Equal(UpdateServerResult.OK, engine.Research());
            UpdateItem package = (UpdateItem)engine.GetUpdateList()[0];
            Assert.IsType<ConfigFilterOld>(package.GetFilter());
            Assert.Equal(2, package.GetProductList().Count);
            Assert.Equal(UpdateServerResult.OK, engine.RunUpdate());

            AssertInstalledEqualsExpected(new[] { "bin/writer.dll", "readme.txt", "log.txt", "calc.dll", "calc.ini" });
            Assert.Equal("P901", Registry.LocalMachine.OpenSubKey(DemoKey + @"\Calc").GetValue("Project"));
            // Delta is compared with an int, so the value must be stored as a number, not as text.
            Assert.Equal(2, Registry.LocalMachine.OpenSubKey(DemoKey + @"\Calc").GetValue("Delta"));
        }

        [Fact]
        public void OldFilterRejectsAnotherPackageAndFindsNothingInAnEmptyList()
        {
            string ini = System.IO.Path.Combine(Root, "office.ini");
            File.WriteAllText(ini, Ini.Replace("Package=office", "Package=viewer"));
            // Only the Package line changes, so the package mismatch alone yields
            // Error_Invalid_Xml_Config.
            Assert.Equal(UpdateServerResult.Error_Invalid_Xml_Config, new ConfigFilterOld(Root, ini, "office").Prepare(null));

            File.WriteAllText(ini, "[Main]\nPackage=office\nProductCount=0\n");
            // A Main section with ProductCount=0 and no product sections gives Success_No_Update
            // rather than an error.
            Assert.Equal(UpdateServerResult.Success_No_Update, new ConfigFilterOld(Root, ini, "office").Prepare(null));
        }
    }
}
