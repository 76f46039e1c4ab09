/*
 * Checks what Research finds in the served configuration. It covers the package with its products,
 * versions and delta ranges, and how a Begin attribute or missing section files narrow those
 * ranges. It also covers how a NewRelease entry is listed but blocks updating, and what the
 * installed-package list shows. Each test edits server data or registry values before StartServer,
 * then builds a fresh engine and inspects GetUpdateList or GetInstallList.
 */
using System.Collections;
using System.IO;
using System.Linq;
using EvreRio;
using Microsoft.Win32;
using VelroRio.Filter;
using Xunit;

namespace VelroRio.Tests
{
    public class ResearchTests : EngineTest
    {
        private static IProductItemBase Product(UpdateItem package, string name)
        {
            // SingleOrDefault returns null when no product has the name, which the missing-files
            // test relies on, and throws if two products share it.
            return package.GetProductList().Cast<IProductItemBase>().SingleOrDefault(p => p.GetProductName() == name);
        }

        [Fact]
        public void ResearchListsThePackageWithItsProductsAndDeltas()
        {
            StartServer();
            UpdateMain engine = NewEngine();

            // 0 here means an update is available. Elsewhere 30 carries the server delay, 1 an
            // unreachable server and -1 nothing to update.
            Assert.Equal(0, engine.IsOccurUpdate());
            Assert.Equal(UpdateServerResult.OK, engine.Research());

            Assert.Equal(UpdateControlEventArgs.States.Success, Events.Last().State);
            UpdateItem package = Assert.IsType<UpdateItem>(Assert.Single(engine.GetUpdateList()));
            Assert.Equal("Talretec Office", package.GetName());
            Assert.Equal("9.0", package.GetInstallVersion());
            Assert.Equal("9.0.1", package.GetUpdateVersion());
            IProductItemBase writer = Product(package, "Writer");
            Assert.Equal("9.0.1.2", writer.GetNewVersion());
            Assert.True(writer.IsPossibleMain());
            // Writer spans index 0, the main release, through delta 2, which is why IsPossibleMain
            // is true for it.
            Assert.Equal(new[] { 0, 2 }, new[] { writer.GetBeginDeltaIndex(), writer.GetEndDeltaIndex() });
            IProductItemBase calc = Product(package, "Calc");
            Assert.False(calc.IsPossibleMain());
            // Calc begins at 1, skipping the main release, so IsPossibleMain is false.
            Assert.Equal(new[] { 1, 2 }, new[] { calc.GetBeginDeltaIndex(), calc.GetEndDeltaIndex() });
            Assert.Equal("http://localhost/notice", engine.GetInformation().GetFrontNotice());
        }

        [Fact]
        public void BeginDeltaNamedInTheConfigSkipsMainAndEarlierDeltas()
        {
            string config = Path.Combine(ServerData, "office.xml");
            // Changing Writer's Begin from the project P901 to Delta1 moves its begin index from 0
            // to 1 and so clears IsPossibleMain.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<Writer Project=\"P901\" Begin=\"P901\"", "<Writer Project=\"P901\" Begin=\"Delta1\""));
            StartServer();
            UpdateMain engine = NewEngine();

            Assert.Equal(UpdateServerResult.OK, engine.Research());

            UpdateItem package = (UpdateItem)engine.GetUpdateList()[0];
            IProductItemBase writer = Product(package, "Writer");
            Assert.False(writer.IsPossibleMain());
            Assert.Equal(new[] { 1, 2 }, new[] { writer.GetBeginDeltaIndex(), writer.GetEndDeltaIndex() });
        }

        [Fact]
        public void ProductsWhoseSectionFilesAreMissingAreCutOrLeftOut()
        {
            // Removing a Writer file from Delta2 cuts Writer to end at delta 1. Removing Calc's
            // Delta2 file drops Calc from the list entirely, so Product returns null.
            File.Delete(Path.Combine(ServerData, @"Delta2/Writer/log.txt"));
            File.Delete(Path.Combine(ServerData, @"Delta2/Calc/calc.ini"));
            StartServer();
            UpdateMain engine = NewEngine();

            Assert.Equal(UpdateServerResult.OK, engine.Research());

            UpdateItem package = (UpdateItem)engine.GetUpdateList()[0];
            Assert.Equal(1, Product(package, "Writer").GetEndDeltaIndex());
            Assert.Null(Product(package, "Calc"));
        }

        [Fact]
        public void NewReleaseIsListedWithoutFilterAndBlocksTheRun()
        {
            string main = Path.Combine(ServerData, "hupdate.xml");
            // Adds a NewRelease element naming viewer, plus a viewer entry inside UpdateInfoPath
            // whose URL must become the item's update info URI.
            File.WriteAllText(main, File.ReadAllText(main).Replace("<UpdateInfoPath>", "<NewRelease Name=\"viewer\"/><UpdateInfoPath><viewer URL=\"http://localhost/viewer\"/>"));
            StartServer();
            UpdateMain engine = NewEngine();

            Assert.Equal(UpdateServerResult.OK, engine.Research());

            UpdateItem viewer = engine.GetUpdateList().Cast<UpdateItem>().Single(p => p.GetProduct() == "viewer");
            Assert.True(viewer.IsNewRelease());
            Assert.Equal("http://localhost/viewer", viewer.GetUpdateInfoUri().ToString());
            Assert.Null(viewer.GetFilter());
            // A listed new release has no filter, and its presence makes both IsPrepareDoUpdate
            // and RunUpdate return Error_Cannot_Create_Update_Engnie.
            Assert.Equal(UpdateServerResult.Error_Cannot_Create_Update_Engnie, engine.IsPrepareDoUpdate());
            Assert.Equal(UpdateServerResult.Error_Cannot_Create_Update_Engnie, engine.RunUpdate());
        }

        [Fact]
        public void NothingToUpdateWhenTheReleaseIsInstalled()
        {
            // Writing project P901 and delta 2 as a DWORD to the package key and to both product
            // keys marks the served release as installed. As a result IsOccurUpdate gives -1 and
            // the update list stays empty.
            foreach (string key in new[] { DemoKey, DemoKey + @"\Writer", DemoKey + @"\Calc" })
            {
                RegistryKey release = Registry.LocalMachine.CreateSubKey(key);
                release.SetValue("Project", "P901");
                release.SetValue("Delta", 2, RegistryValueKind.DWord);
            }
            StartServer();
            UpdateMain engine = NewEngine();

            Assert.Equal(-1, engine.IsOccurUpdate());
            Assert.Equal(UpdateServerResult.Success_No_Update, engine.Research());
            Assert.Empty(engine.GetUpdateList());
        }

        [Fact]
        public void InstallListShowsTheInstalledPackageAndProducts()
        {
            // Deleting Calc's Visible value checks that a product without it still reports Visible
            // as true.
            Registry.LocalMachine.OpenSubKey(DemoKey + @"\Calc", true).DeleteValue("Visible");
            StartServer();
            UpdateMain engine = NewEngine();
            engine.Research();

            InstallItem installed = Assert.IsType<InstallItem>(Assert.Single(engine.GetInstallList()));

            Assert.Equal("Talretec Office", installed.GetPackageName());
            Assert.Equal("http://localhost/office", installed.GetUpdateInfoUri().ToString());
            // Names are sorted so the check does not depend on the order of the product list.
            string[] names = installed.GetProductList().Cast<InstallItem.InstallProduct>().Select(p => p.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Calc", "Writer" }, names);
            Assert.All(installed.GetProductList().Cast<InstallItem.InstallProduct>(), p => Assert.True(p.Visible));
        }
    }
}
