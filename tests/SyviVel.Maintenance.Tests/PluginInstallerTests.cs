using System;
using System.IO;
using Xunit;

namespace SyviVel.Maintenance.Tests
{
    public class PluginInstallerTests : IDisposable
    {
        private const string Name = "RenviNo.SyrvePOS.SyviVelScreenPlugin";
        private readonly string front = Path.Combine(Path.GetTempPath(), "syvivel-installer-" + Guid.NewGuid().ToString("N"), "Front.Net");
        private readonly PluginInstaller installer = new PluginInstaller();

        public PluginInstallerTests()
        {
            Directory.CreateDirectory(Plugins);
        }

        private string Plugins => Path.Combine(front, "Plugins");
        private string BackupRoot => Path.Combine(front, "SyviVel.Backups");

        [Fact]
        public void MigrationMovesCopiesOutOfPluginsAndFollowsTheConfiguredBackup()
        {
            Directory.CreateDirectory(Path.Combine(Plugins, Name));
            Directory.CreateDirectory(Path.Combine(Plugins, "Acme.Tables"));
            Directory.CreateDirectory(Path.Combine(Plugins, Name + ".old"));
            string configured = Path.Combine(Plugins, Name + ".backup-20240101000000");
            Directory.CreateDirectory(configured);

            string kept = installer.MigrateLegacyPluginCopies(Plugins, configured);

            Assert.Equal(Path.Combine(BackupRoot, Name + ".backup-20240101000000"), kept);
            Assert.True(Directory.Exists(Path.Combine(BackupRoot, Name + ".old")));
            Assert.Equal(2, Directory.GetDirectories(Plugins).Length);
            Assert.Null(installer.MigrateLegacyPluginCopies(Plugins, Path.Combine(Plugins, Name + ".backup-gone")));
        }

        [Fact]
        public void StaleBackupsGoButTheNewAndTheKnownOnesStay()
        {
            string[] backups = { "new", "known", "stale" };
            foreach (string backup in backups)
                Directory.CreateDirectory(Path.Combine(BackupRoot, Name + ".backup-" + backup));
            Directory.CreateDirectory(Path.Combine(BackupRoot, "Marketplace"));

            installer.DeleteStaleBackup(Path.Combine(Plugins, Name), Path.Combine(BackupRoot, Name + ".backup-new"), Path.Combine(BackupRoot, Name + ".backup-known"));

            Assert.True(Directory.Exists(Path.Combine(BackupRoot, Name + ".backup-new")));
            Assert.True(Directory.Exists(Path.Combine(BackupRoot, Name + ".backup-known")));
            Assert.False(Directory.Exists(Path.Combine(BackupRoot, Name + ".backup-stale")));
            Assert.True(Directory.Exists(Path.Combine(BackupRoot, "Marketplace")));
        }

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(front), true);
        }
    }
}
