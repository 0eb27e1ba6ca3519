using System.IO;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    [Collection("machine")]
    public class InstallationTests
    {
        private const string Prefix = "http://*:8123/api/";
        private static readonly string ReservationFile = "/usr/share/SyviVelStandIns/urlacl.txt";
        private readonly MachineState state;

        public InstallationTests(MachineState state)
        {
            this.state = state;
        }

        [Fact]
        public void InstallSetsUpThePluginReservationFirewallAndHost()
        {
            using (var scenario = new Scenario(state))
            {
                RunResult result = scenario.Install();
                Assert.True(result.ExitCode == 0, result.ToString());

                Assert.True(File.Exists(Path.Combine(scenario.PluginFolder, "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll")));
                Assert.Contains("\"InstalledVersion\":\"1.0.0.0\"", File.ReadAllText("/usr/share/SyviVel/Maintenance/state.json"));
                Assert.Contains(Prefix + "\tD:(A;;GX;;;" + Scenario.Sid + ")", File.ReadAllLines(ReservationFile));
                Assert.Contains("<LocalPorts>8123</LocalPorts>", File.ReadAllText("/usr/share/SyviVelStandIns/firewall/SyviVel Local API.xml"));
                Assert.Equal(0, scenario.RunHost(Path.Combine(scenario.Directory, "SyviVel", "Maintenance", "SyviVel.Maintenance.exe"), "repair").ExitCode);

                RunResult status = scenario.Run("status");
                Assert.Equal(0, status.ExitCode);
                Assert.Contains("installation=installed; port=8123;", status.Output);
            }
        }

        [Fact]
        public void AnUpgradeKeepsABackupThatRollbackRestoresOnce()
        {
            using (var scenario = new Scenario(state))
            {
                Assert.Equal(0, scenario.Install().ExitCode);
                Assert.Equal(0, scenario.Install("syvivel-v8-1.0.1.0.zip").ExitCode);
                Assert.Single(Directory.GetDirectories(scenario.BackupRoot, "RenviNo.SyrvePOS.SyviVelScreenPlugin.backup-*"));
                Assert.Contains("version=1.0.1.0", scenario.Run("status").Output);

                RunResult rollback = scenario.Run("rollback");
                Assert.True(rollback.ExitCode == 0, rollback.ToString());
                Assert.Contains("version 1.0.0.0", rollback.Output);
                Assert.Contains("version=1.0.0.0; installation=installed", scenario.Run("status").Output);
                Assert.Equal(40, scenario.Run("rollback").ExitCode);
            }
        }

        [Fact]
        public void InstallRefusesARunningFrontAndAnotherApiWithoutChangingAnything()
        {
            using (var scenario = new Scenario(state))
            {
                scenario.StartFront();
                RunResult running = scenario.Install();
                Assert.Equal(30, running.ExitCode);
                Assert.Contains("iikoFront.Net", running.Output);
                scenario.StopFronts();

                Assert.Equal(20, scenario.Install("syvivel-v8-1.0.0.0.zip", "--api", "V7").ExitCode);
                Assert.Empty(Directory.GetFileSystemEntries(scenario.Plugins));
                Assert.False(File.Exists("/usr/share/SyviVel/Maintenance/state.json"));
                Assert.False(File.Exists(ReservationFile));
            }
        }

        [Fact]
        public void RepairReportsAReservationConflictAndReplacesItOnRequest()
        {
            using (var scenario = new Scenario(state))
            {
                Assert.Equal(0, scenario.Install().ExitCode);
                File.WriteAllText(ReservationFile, Prefix + "\tD:(A;;GX;;;S-1-5-21-9-9-9-500)\n");

                RunResult conflict = scenario.Run("repair");
                Assert.Equal(55, conflict.ExitCode);
                Assert.Contains("already exists with different permissions", conflict.Output);

                Assert.Equal(0, scenario.Run("repair", "--replace-url-reservation").ExitCode);
                Assert.Equal(new[] { Prefix + "\tD:(A;;GX;;;" + Scenario.Sid + ")" }, File.ReadAllLines(ReservationFile));
            }
        }

        [Fact]
        public void TheSetupBuildInstallsItsEmbeddedPackage()
        {
            using (var scenario = new Scenario(state))
            {
                RunResult result = scenario.RunHost(Repo.SetupHost, "install", "--plugins-directory", scenario.Plugins, "--pos-user", Scenario.Sid);
                Assert.True(result.ExitCode == 0, result.ToString());
                Assert.Contains("SyviVel V8 1.0.0.0 installed successfully.", result.Output);
                Assert.True(Directory.Exists(scenario.PluginFolder));
            }
        }
    }
}
