using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    [Collection("machine")]
    public class DialogTests
    {
        private static readonly MaintenanceUiText Text = MaintenanceUiText.ForLanguage("en");
        private readonly MachineState state;

        public DialogTests(MachineState state)
        {
            this.state = state;
        }

        private static Button Button(Form form, UiString caption) => Ui.Find<Button>(form, button => button.Text == Text[caption]);

        private static string Message(Form form) => Ui.Find<Label>(form, label => label.ForeColor == System.Drawing.Color.FromArgb(184, 49, 47)).Text;

        private static void Type(Form form, int index, string value) => form.Controls.Cast<Control>().SelectMany(Flatten).OfType<TextBox>().ElementAt(index).Text = value;

        private static System.Collections.Generic.IEnumerable<Control> Flatten(Control control) =>
            new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(Flatten));

        [Fact]
        public void TheUpdateChannelDialogValidatesAndAnswersEnable()
        {
            UpdateChannelDialog answered = null;
            Ui.Run(() => new UpdateChannelDialog(Text, null, null, false, false, 30), dialog =>
            {
                Type(dialog, 0, "http://127.0.0.1/v8/manifest.json");
                Button(dialog, UiString.EnableUpdates).PerformClick();
                Assert.Equal(Text[UiString.HttpsRequired], Message(dialog));

                Ui.Find<CheckBox>(dialog).Checked = true;
                Button(dialog, UiString.EnableUpdates).PerformClick();
                Assert.Equal(Text[UiString.CertificateRequired], Message(dialog));
                Assert.Equal(UpdateChannelAction.None, dialog.Action);

                Type(dialog, 1, "http://127.0.0.1/catalog.json");
                Type(dialog, 2, Repo.Fixture("signer.cer"));
                Ui.Find<NumericUpDown>(dialog).Value = 15;
                answered = dialog;
                Button(dialog, UiString.EnableUpdates).PerformClick();
                return Task.FromResult(0);
            });

            Assert.Equal((UpdateChannelAction.Enable, "http://127.0.0.1/v8/manifest.json", true, Repo.Fixture("signer.cer"), 15, "http://127.0.0.1/catalog.json", true),
                (answered.Action, answered.ManifestUrl, answered.AllowHttpUpdates, answered.CertificatePath, answered.UpdateIntervalMinutes, answered.PluginCatalogUrl, answered.PluginCatalogChanged));
        }

        [Fact]
        public void AConfiguredChannelKeepsItsCertificateUnlessTheManifestChangesAndDisablesAfterConfirmation()
        {
            const string manifest = "https://updates.example/v8/manifest.json";
            UpdateChannelDialog kept = null;
            Ui.Run(() => new UpdateChannelDialog(Text, manifest, null, false, true, 30), dialog =>
            {
                Assert.NotNull(Ui.Find<Label>(dialog, label => label.Text == Text[UiString.CertificateOptional]));
                Type(dialog, 0, "https://other.example/manifest.json");
                Button(dialog, UiString.EnableUpdates).PerformClick();
                Assert.Equal(Text[UiString.CertificateRequired], Message(dialog));
                Type(dialog, 0, manifest);
                kept = dialog;
                Button(dialog, UiString.EnableUpdates).PerformClick();
                return Task.FromResult(0);
            });
            Assert.Equal((UpdateChannelAction.Enable, null, false), (kept.Action, kept.CertificatePath, kept.PluginCatalogChanged));

            UpdateChannelDialog disabled = null;
            Ui.Run(() => new UpdateChannelDialog(Text, manifest, null, false, true, 30), dialog =>
            {
                var shown = Ui.AnswerMessageBoxes("Yes");
                disabled = dialog;
                Button(dialog, UiString.DisableUpdates).PerformClick();
                Assert.Equal(new[] { Text[UiString.ConfirmDisable] }, shown);
                return Task.FromResult(0);
            });
            Assert.Equal(UpdateChannelAction.Disable, disabled.Action);
        }

        [Fact]
        public void TheApiDialogStartsAtTheDetectedApi()
        {
            OnlineApiDialog answered = null;
            Ui.Run(() => new OnlineApiDialog(Text, new[] { "V7", "V8" }, "V8"), dialog =>
            {
                Assert.NotNull(Ui.Find<Label>(dialog, label => label.Text == Text.Format(UiString.SelectApiDescription, "V8")));
                answered = dialog;
                Button(dialog, UiString.Install).PerformClick();
                return Task.FromResult(0);
            });
            Assert.Equal("V8", answered.SelectedApiVersion);
        }

        [Fact]
        public void ThePosAccountDialogTakesASidAndRefusesAnUnresolvedName()
        {
            PosAccountDialog answered = null;
            Ui.Run(() => new PosAccountDialog(Text, null), dialog =>
            {
                Type(dialog, 0, "NO-SUCH-DOMAIN\\nobody");
                Button(dialog, UiString.Save).PerformClick();
                Assert.Equal(Text[UiString.InvalidAccount], Message(dialog));

                Type(dialog, 0, Scenario.Sid);
                answered = dialog;
                Button(dialog, UiString.Save).PerformClick();
                return Task.FromResult(0);
            });
            Assert.Equal(Scenario.Sid, answered.SelectedAccount);
        }

        [Fact]
        public void TheDashboardRunsItsStartupInstall()
        {
            using (var scenario = new Scenario(state))
            {
                // The installed host lies below the working folder, as the README starts the program.
                string workingDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = scenario.Directory;
                try
                {
                    Ui.Run(() => new MaintenanceDashboard(false, new[] { "install", "--package", Repo.Fixture("syvivel-v8-1.0.0.0.zip"),
                        "--plugins-directory", scenario.Plugins, "--pos-user", Scenario.Sid }), async dashboard =>
                    {
                        await Ui.Until(() => !Ui.Find<ProgressBar>(dashboard).Visible);
                        Assert.Equal(0, dashboard.ExitCode);
                        // Reinstall and the plugin manager can be started from the window.
                        var current = MaintenanceUiText.ForCurrentCulture();
                        Assert.NotNull(Ui.Find<Button>(dashboard, button => button.Text == current[UiString.Reinstall]));
                        Assert.NotNull(Ui.Find<Button>(dashboard, button => button.Text == current[UiString.ManagePlugins]));
                    });
                }
                finally
                {
                    Environment.CurrentDirectory = workingDirectory;
                }
                Assert.True(File.Exists(Path.Combine(scenario.PluginFolder, "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll")));
            }
        }

        [Fact]
        public void TheTrayReportsAnUnconfirmedAgentUntilAHeartbeatThenTheInstalledVersion()
        {
            using (var scenario = new Scenario(state))
            {
                UpdateTests.InstallWithUpdates(scenario);
                Assert.Equal(MaintenanceUiText.ForCurrentCulture()[UiString.UpdateAgentNotConfirmed], TrayStatus());

                new MaintenanceRuntimeStatus { LastAgentHeartbeatUtc = DateTime.UtcNow }.Save();
                Assert.Equal("SyviVel 1.0.0.0", TrayStatus());
            }
        }

        /// <summary>The status line of a tray started now.</summary>
        private static string TrayStatus() => Ui.Invoke(() =>
        {
            var tray = new MaintenanceTrayApplicationContext();
            try
            {
                return ((ToolStripMenuItem)typeof(MaintenanceTrayApplicationContext)
                    .GetField("statusItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray)).Text;
            }
            finally
            {
                tray.ExitThread();
            }
        });

        [Fact]
        public void ExportZipsOnlyTheMaintenanceLogsAndState()
        {
            using (var scenario = new Scenario(state))
            {
                Assert.Equal(0, scenario.Install().ExitCode);
                new MaintenanceRuntimeStatus { LastAgentHeartbeatUtc = DateTime.UtcNow }.Save();
                MaintenanceLog.Initialize();
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(MaintenanceLog.LogPath), "other.log"), "not SyviVel's");

                string zip = DiagnosticsBundle.Export(Path.Combine(scenario.Directory, "export"));

                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    string[] names = archive.Entries.Select(entry => entry.Name).ToArray();
                    Assert.Contains("state.json", names);
                    Assert.Contains("runtime-status.json", names);
                    Assert.Contains(Path.GetFileName(MaintenanceLog.LogPath), names);
                    Assert.DoesNotContain("other.log", names);
                }
            }
        }
    }
}
