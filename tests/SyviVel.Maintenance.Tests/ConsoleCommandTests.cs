/*
 * Runs the maintenance program end to end through Scenario and checks its exit codes and output.
 * The codes are 0 on success, 10 for a malformed command line, 20 for a package that fails
 * verification, and 40 for status with no saved state. The tests sit in the "machine" xUnit
 * collection, so they do not run in parallel with other tests in that collection, and each one
 * receives the shared MachineState. Every Scenario is disposed at the end of its test.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    [Collection("machine")]
    public class ConsoleCommandTests
    {
        private readonly MachineState state;

        public ConsoleCommandTests(MachineState state)
        {
            this.state = state;
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            using (var scenario = new Scenario(state))
            {
                RunResult result = scenario.Run("help");
                Assert.Equal(0, result.ExitCode);
                Assert.Contains("verify-package --package <zip>", result.Output);
                Assert.Contains("install-online --api <V7|V8>", result.Output);
            }
        }

        [Fact]
        public void VerifyPackageReportsAValidPackage()
        {
            using (var scenario = new Scenario(state))
            {
                RunResult result = scenario.Run("verify-package", "--package", Repo.Fixture("syvivel-v8-1.0.0.0.zip"));
                Assert.Equal(0, result.ExitCode);
                // The summary line lists the fixture's API, module id, version and port in this
                // order.
                Assert.Contains("API=V8; module=21016318; version=1.0.0.0; port=8123.", result.Output);
            }
        }

        [Fact]
        public void VerifyPackageRefusesAWrongModuleOrAMissingFile()
        {
            using (var scenario = new Scenario(state))
            {
                RunResult wrongModule = scenario.Run("verify-package", "--package", Repo.Fixture("syvivel-v8-wrong-module.zip"));
                Assert.Equal(20, wrongModule.ExitCode);
                Assert.Contains("Module id mismatch for V8", wrongModule.Output);
                // A missing package file gives the same exit code 20 as a wrong module.
                Assert.Equal(20, scenario.Run("verify-package", "--package", Path.Combine(scenario.Directory, "none.zip")).ExitCode);
            }
        }

        [Fact]
        public void PackageChecksRefuseUnsafeContent()
        {
            using (var scenario = new Scenario(state))
            {
                string bundled = Path.Combine(scenario.Directory, "bundled.zip");
                File.Copy(Repo.Fixture("syvivel-v8-1.0.0.0.zip"), bundled);
                // The empty entry is added to a copy, so the fixture is left untouched. The
                // archive is disposed before Inspect because Update mode writes its changes on
                // dispose.
                using (ZipArchive archive = ZipFile.Open(bundled, ZipArchiveMode.Update))
                    archive.CreateEntry("lib/Resto.Front.Api.V8.dll");
                // A package that bundles the Front API SDK assembly itself is refused.
                Assert.Contains("Front API SDK", Assert.Throws<PackageValidationException>(() => PluginPackage.Inspect(bundled)).Message);

                string traversal = Path.Combine(scenario.Directory, "traversal.zip");
                File.Copy(Repo.Fixture("syvivel-v8-1.0.0.0.zip"), traversal);
                using (ZipArchive archive = ZipFile.Open(traversal, ZipArchiveMode.Update))
                    archive.CreateEntry("../outside.txt");
                // An entry name that climbs out with ".." is refused.
                Assert.Contains("parent path", Assert.Throws<PackageValidationException>(() => PluginPackage.Inspect(traversal)).Message);
            }
        }

        [Fact]
        public void StatusWithoutSavedStateExits40()
        {
            // A fresh Scenario is expected to hold no saved state.
            using (var scenario = new Scenario(state))
                Assert.Equal(40, scenario.Run("status").ExitCode);
        }

        [Fact]
        public void AMalformedCommandLineExits10()
        {
            using (var scenario = new Scenario(state))
            {
                // --package is the last argument, so it has no value.
                RunResult result = scenario.Run("install", "--package");
                Assert.Equal(10, result.ExitCode);
                Assert.Contains("--package requires a value.", result.Output);
            }
        }
    }
}
