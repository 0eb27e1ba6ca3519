using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    [Collection("machine")]
    public class MarketplaceTests
    {
        private readonly MachineState state;

        public MarketplaceTests(MachineState state)
        {
            this.state = state;
        }

        private static readonly (string File, string Name, string Api, string Version)[] Entries =
        {
            ("acme-tables-v8.zip", "Acme.Tables", "V8", "1.0.0.0"),
            ("acme-kitchen-v8.zip", "Acme.Kitchen", "V8", "2.1.0.0"),
            ("acme-legacy-v7.zip", "Acme.Legacy", "V7", "1.0.0.0")
        };

        /// <summary>Publishes the three sample packages and the signed catalog naming them.</summary>
        internal static void PublishCatalog(UpdateServer server, string forgedSha256For = null)
        {
            var plugins = new List<string>();
            foreach (var entry in Entries)
            {
                byte[] bytes = File.ReadAllBytes(Repo.Fixture(entry.File));
                server.Publish("plugins/" + entry.File, bytes);
                plugins.Add("{\"id\":\"" + entry.Name.ToLowerInvariant() + "\",\"displayName\":\"" + entry.Name + "\",\"directoryName\":\"" + entry.Name
                    + "\",\"fileName\":\"" + entry.Name + ".dll\",\"apiVersion\":\"" + entry.Api + "\",\"moduleId\":4242,\"version\":\"" + entry.Version
                    + "\",\"packageUrl\":\"" + UpdateServer.Url("plugins/" + entry.File) + "\",\"sha256\":\""
                    + (entry.Name == forgedSha256For ? new string('0', 64) : UpdateServer.Sha256(bytes)) + "\"}");
            }
            server.PublishSigned("catalog.json", "{\"publishedUtc\":\"" + DateTime.UtcNow.AddMinutes(-1).ToString("o") + "\",\"plugins\":[" + string.Join(",", plugins) + "]}");
        }

        private static MaintenanceConfiguration Channel() => new MaintenanceConfiguration
        {
            ApiVersion = "V8",
            UpdateManifestUrl = UpdateServer.Url("v8/manifest.json"),
            UpdateCertificateBase64 = Convert.ToBase64String(File.ReadAllBytes(Repo.Fixture("signer.cer"))),
            AllowHttpUpdates = true,
            PluginCatalogUrl = UpdateServer.Url("catalog.json")
        };

        private static string[] Rows(PluginManagerDialog dialog) =>
            Ui.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[1].Text).ToArray();

        private static string Message(PluginManagerDialog dialog) => Ui.Find<Label>(dialog, label => label.ForeColor == System.Drawing.Color.FromArgb(184, 49, 47)).Text;

        private static MarketplaceCatalogEntry Entry(PluginManagerDialog dialog, string name) =>
            Ui.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<MarketplaceCatalogEntry>().Single(entry => entry.DirectoryName == name);

        /// <summary>Opens the manager as the dashboard does and waits for the catalog.</summary>
        private static void WithManager(Scenario scenario, bool cachedOnly, Func<PluginManagerDialog, Task> script)
        {
            Ui.Run(() => new PluginManagerDialog(MaintenanceUiText.ForLanguage("en"), scenario.Plugins, "V8", Channel(), cachedOnly), async dialog =>
            {
                await Ui.Until(() => Rows(dialog).Length >= 3);
                await script(dialog);
            });
        }

        [Fact]
        public void APackageWhoseManifestNamesAnAssemblyOutsideItsFolderIsRefused()
        {
            string root = Path.Combine(Path.GetTempPath(), "syvivel-market-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string renamed = Path.Combine(root, "renamed.zip");
                File.Copy(Repo.Fixture("acme-kitchen-v8.zip"), renamed);
                using (ZipArchive archive = ZipFile.Open(renamed, ZipArchiveMode.Update))
                {
                    archive.GetEntry("Manifest.xml").Delete();
                    using (var writer = new StreamWriter(archive.CreateEntry("Manifest.xml").Open()))
                        writer.Write("<Manifest><FileName>..\\Acme.Kitchen.dll</FileName><ApiVersion>V8</ApiVersion><LicenseModuleId>4242</LicenseModuleId></Manifest>");
                }
                Assert.Throws<PackageValidationException>(() => MarketplacePluginPackage.Open(renamed));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TheManagerListsPluginsAndInstallsACatalogEntryWithoutItsSdk()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                Assert.Equal(0, scenario.Install().ExitCode);
                PublishCatalog(server);
                WithManager(scenario, false, async dialog =>
                {
                    Assert.Equal(new[] { "RenviNo.SyrvePOS.SyviVelScreenPlugin 1.0.0.0", "Acme.Tables 1.0.0.0", "Acme.Kitchen 2.1.0.0", "Acme.Legacy 1.0.0.0" }, Rows(dialog));
                    List<string> shown = Ui.AnswerMessageBoxes("OK");
                    await dialog.InstallCatalogEntryAsync(Entry(dialog, "Acme.Tables"));
                    Assert.Equal(new[] { MaintenanceUiText.ForLanguage("en")[UiString.PluginBundledApiWarning] }, shown);
                    Assert.Contains("Acme.Tables 1.0.0.0", Rows(dialog));
                });
                Assert.Equal(new[] { "Acme.Tables.dll", "Manifest.xml" }, Directory.GetFiles(Path.Combine(scenario.Plugins, "Acme.Tables")).Select(Path.GetFileName).OrderBy(name => name));
            }
        }

        [Fact]
        public void TheManagerRefusesAForgedPackageAndAnotherApi()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                PublishCatalog(server, forgedSha256For: "Acme.Kitchen");
                WithManager(scenario, false, async dialog =>
                {
                    await dialog.InstallCatalogEntryAsync(Entry(dialog, "Acme.Kitchen"));
                    Assert.StartsWith(MaintenanceUiText.ForLanguage("en")[UiString.UpdateFailed], Message(dialog));

                    List<string> shown = Ui.AnswerMessageBoxes("OK");
                    await dialog.InstallCatalogEntryAsync(Entry(dialog, "Acme.Legacy"));
                    Assert.Equal(new[] { "This package supports V7, but this Front uses V8." }, shown);
                });
                Assert.Empty(Directory.GetDirectories(scenario.Plugins));
            }
        }

        [Fact]
        public void APackageFileInstallsAndRemovalMovesItToTheBackupRoot()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                Assert.Equal(0, scenario.Install().ExitCode);
                PublishCatalog(server);
                WithManager(scenario, false, async dialog =>
                {
                    await dialog.InstallPackageFileAsync(Repo.Fixture("acme-kitchen-v8.zip"));
                    Assert.True(Directory.Exists(Path.Combine(scenario.Plugins, "Acme.Kitchen")));

                    Ui.AnswerMessageBoxes("Yes");
                    await dialog.RemovePluginAsync("Acme.Kitchen");
                    await dialog.RemovePluginAsync("RenviNo.SyrvePOS.SyviVelScreenPlugin");
                    Assert.Contains("dedicated maintenance workflow", Message(dialog));
                });
                Assert.False(Directory.Exists(Path.Combine(scenario.Plugins, "Acme.Kitchen")));
                Assert.Single(Directory.GetDirectories(Path.Combine(scenario.BackupRoot, "Marketplace"), "Acme.Kitchen.removed-*"));
                Assert.True(Directory.Exists(scenario.PluginFolder));
            }
        }

        [Fact]
        public void ACachedOnlyOpenShowsTheCatalogTheRefreshKept()
        {
            using (var scenario = new Scenario(state))
            {
                using (var server = new UpdateServer())
                using (var client = new SecureUpdateClient())
                {
                    PublishCatalog(server);
                    Assert.Equal(3, client.DownloadMarketplaceCatalogAsync(Channel(), CancellationToken.None).GetAwaiter().GetResult().Plugins.Count);
                }
                Assert.Contains("LastPluginCatalogCheckUtc", File.ReadAllText("/usr/share/SyviVel/Maintenance/runtime-status.json"));
                WithManager(scenario, true, dialog =>
                {
                    Assert.Equal(new[] { "Acme.Tables 1.0.0.0", "Acme.Kitchen 2.1.0.0", "Acme.Legacy 1.0.0.0" }, Rows(dialog));
                    return Task.FromResult(0);
                });
            }
        }
    }
}
