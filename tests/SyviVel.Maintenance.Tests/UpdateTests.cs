using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    /// <summary>
    /// Tests in this collection share fixed machine paths such as StateFile and TaskFile, and xUnit
    /// never runs tests of one collection in parallel.
    /// </summary>
    [Collection("machine")]
    public class UpdateTests
    {
        private const string StateFile = "/usr/share/SyviVel/Maintenance/state.json";
        private const string TaskFile = "/usr/share/SyviVelStandIns/tasks/SyviVel Secure Update.xml";
        private readonly MachineState state;

        public UpdateTests(MachineState state)
        {
            this.state = state;
        }

        /// <summary>Installs 1.0.0.0 and enables the signed channel served by server.</summary>
        internal static void InstallWithUpdates(Scenario scenario, params string[] more)
        {
            Assert.Equal(0, scenario.Install().ExitCode);
            RunResult repair = scenario.Run(new[] { "repair", "--pos-user", Scenario.Sid, "--update-manifest", UpdateServer.Url("v8/manifest.json"),
                "--update-certificate", Repo.Fixture("signer.cer"), "--allow-http-updates", "--update-interval-minutes", "15" }.Concat(more).ToArray());
            // The full run result is the failure message, so its output shows up when repair
            // fails.
            Assert.True(repair.ExitCode == 0, repair.ToString());
        }

        [Fact]
        public void RepairEnablesSignedUpdatesWithTheTask()
        {
            using (var scenario = new Scenario(state))
            {
                InstallWithUpdates(scenario);
                Assert.Contains("<Arguments>background-agent</Arguments>", File.ReadAllText(TaskFile));
                Assert.Contains("updates=enabled (15 minutes, task=healthy)", scenario.Run("status").Output);

                Assert.Equal(0, scenario.Run("repair", "--disable-updates").ExitCode);
                Assert.False(File.Exists(TaskFile));
                // With updates disabled, update exits 60, the same code the refused updates below
                // return.
                Assert.Equal(60, scenario.Run("update").ExitCode);
            }
        }

        [Fact]
        public void UpdateInstallsANewerVersionAndReportsACurrentOne()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                InstallWithUpdates(scenario);
                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip");
                RunResult update = scenario.Run("update");
                Assert.True(update.ExitCode == 0, update.ToString());
                Assert.Contains("1.0.1.0 update installed successfully", update.Output);
                Assert.Contains("version=1.0.1.0; installation=installed", scenario.Run("status").Output);
                Assert.Contains("SyviVel is up to date (1.0.1.0)", scenario.Run("update").Output);
            }
        }

        [Fact]
        public void AnUpdateWaitsForFrontToStop()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                InstallWithUpdates(scenario);
                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip");
                scenario.StartFront();
                // While Front runs, the package is only staged under packages and reported as
                // pending.
                Assert.Contains("will be installed after Front is stopped", scenario.Run("update").Output);
                Assert.Contains("pending=/usr/share/SyviVel/Maintenance/packages/SyviVel-1.0.1.0-", scenario.Run("status").Output);

                scenario.StopFronts();
                Assert.Contains("1.0.1.0 update installed successfully", scenario.Run("update").Output);
                Assert.Contains("version=1.0.1.0; installation=installed; port=8123; updates=enabled (15 minutes, task=healthy); marketplace=not configured; pending=none", scenario.Run("status").Output);
            }
        }

        [Fact]
        public void AForgedManifestOrPackageIsRefusedAndChangesNothing()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                InstallWithUpdates(scenario);
                string before = File.ReadAllText(StateFile);

                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip");
                // A genuine signature, but over different bytes than the published manifest, so
                // verification must fail with 60.
                server.Publish("v8/manifest.json.sig", Encoding.ASCII.GetBytes(UpdateServer.Sign(Encoding.UTF8.GetBytes("{}"))));
                Assert.Equal(60, scenario.Run("update").ExitCode);

                // The manifest stays signed but carries a well-formed hash that differs from the
                // zip, so the failure comes from the mismatch and not from the format.
                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip", new string('0', 64));
                RunResult forged = scenario.Run("update");
                Assert.Equal(60, forged.ExitCode);
                Assert.Contains("does not match its signed SHA-256", forged.Output);

                // A refused update must leave the state byte-for-byte unchanged and stage no
                // package.
                Assert.Equal(before, File.ReadAllText(StateFile));
                Assert.False(Directory.Exists("/usr/share/SyviVel/Maintenance/packages"));
            }
        }

        [Fact]
        public void TheSetupBuildInstallsFromItsOnlineChannel()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip");
                RunResult v7 = scenario.RunHost(Repo.SetupHost, "install-online", "--api", "V7", "--plugins-directory", scenario.Plugins, "--pos-user", Scenario.Sid);
                // V7 has no online channel, so setup exits 100 and leaves the plugins directory
                // empty.
                Assert.Equal(100, v7.ExitCode);
                Assert.Contains("No online channel is available for Front API V7", v7.Output);
                Assert.Empty(Directory.GetFileSystemEntries(scenario.Plugins));

                RunResult v8 = scenario.RunHost(Repo.SetupHost, "install-online", "--api", "V8", "--plugins-directory", scenario.Plugins, "--pos-user", Scenario.Sid);
                Assert.True(v8.ExitCode == 0, v8.ToString());
                Assert.Contains("SyviVel V8 1.0.1.0 installed successfully", v8.Output);
                // This online install reports a 30-minute interval, not the 15 minutes set by
                // InstallWithUpdates.
                Assert.Contains("updates=enabled (30 minutes, task=healthy); marketplace=enabled", scenario.RunHost(Repo.SetupHost, "status").Output);
            }
        }

        [Fact]
        public void TheAgentRecordsAHeartbeatAppliesAStagedPackageAndChecksTheCatalog()
        {
            using (var scenario = new Scenario(state))
            using (var server = new UpdateServer())
            {
                // Run before anything is installed, the agent must still exit 0.
                Assert.Equal(0, scenario.Run("background-agent").ExitCode);

                MarketplaceTests.PublishCatalog(server);
                InstallWithUpdates(scenario, "--plugin-catalog", UpdateServer.Url("catalog.json"));
                server.PublishRelease("1.0.1.0", "syvivel-v8-1.0.1.0.zip");
                scenario.StartFront();
                Assert.Contains("will be installed after Front is stopped", scenario.Run("update").Output);
                scenario.StopFronts();

                using (Process agent = Process.Start(new ProcessStartInfo("mono", "\"" + Repo.Host + "\" background-agent")
                       { UseShellExecute = false, WorkingDirectory = scenario.Directory }))
                {
                    try
                    {
                        // Polls up to 300 times, 100 ms apart, so the agent gets about 30 seconds
                        // to apply the staged package; a timeout is reported by the assertion
                        // below.
                        for (int attempt = 0; attempt < 300 && !File.ReadAllText(StateFile).Contains("\"InstalledVersion\":\"1.0.1.0\""); attempt++)
                            Thread.Sleep(100);
                        Assert.Contains("LastAgentHeartbeatUtc", File.ReadAllText("/usr/share/SyviVel/Maintenance/runtime-status.json"));
                        Assert.Contains("\"InstalledVersion\":\"1.0.1.0\"", File.ReadAllText(StateFile));
                        Assert.Contains("Marketplace catalog was verified; entries=3.",
                            string.Concat(Directory.GetFiles("/usr/share/SyviVel/Maintenance/logs").Select(File.ReadAllText)));
                    }
                    finally
                    {
                        // Killed in finally so a failed assertion does not leave the agent running
                        // against the shared state for the next test.
                        agent.Kill();
                        agent.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void AMalformedSignatureOrHashIsRefusedAsAnUpdateSecurityFault()
        {
            string certificate = Convert.ToBase64String(File.ReadAllBytes(Repo.Fixture("signer.cer")));
            Assert.Throws<UpdateSecurityException>(() => SecureUpdateClient.VerifySignature(certificate, Encoding.UTF8.GetBytes("{}"), Encoding.ASCII.GetBytes("not base64!")));
            // Has the right length of 64 but is not hexadecimal, so it must fail the format check.
            Assert.Throws<UpdateSecurityException>(() => SecureUpdateClient.ValidateSha256(new string('g', 64)));
        }
    }
}
