using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Installs, backs up and rolls back the SyviVel plugin folder. Backups live in a folder beside
    /// Front.Net\Plugins, so Front never loads them and every move stays on one volume.
    /// </summary>
    internal sealed class PluginInstaller
    {
        internal const string PluginDirectoryName = "RenviNo.SyrvePOS.SyviVelScreenPlugin";
        private const string PluginAssemblyFileName = PluginDirectoryName + ".dll";
        private const string BackupRootName = "SyviVel.Backups";
        private const string BackupMarker = ".backup-";
        private const string HostExecutableName = "SyviVel.Maintenance.exe";

        public static string GetBackupRoot(string pluginsDirectory)
        {
            string plugins = Path.GetFullPath(pluginsDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string front = Directory.GetParent(plugins)?.FullName
                ?? throw new InstallationNotFoundException("The plugins directory has no parent folder for backups.");
            return Path.Combine(front, BackupRootName);
        }

        public InstallationResult Install(PluginPackage package, string pluginsDirectory)
        {
            string root = Path.GetFullPath(pluginsDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string destination = Path.Combine(root, PluginDirectoryName);
            string backupRoot = GetBackupRoot(root);
            Directory.CreateDirectory(backupRoot);
            string stagingDirectory = package.ExtractToStaging(backupRoot);
            string backupDirectory = Directory.Exists(destination) ? CreateBackupPath(backupRoot) : null;

            try
            {
                MoveIntoPlace(stagingDirectory, destination, backupDirectory);
                stagingDirectory = null;
                MaintenanceLog.Info("Installed SyviVel " + package.Version + " into " + destination + ".");
                return new InstallationResult(destination, backupDirectory, package.Version.ToString());
            }
            finally
            {
                if (stagingDirectory != null)
                    PluginPackage.TryDeleteDirectory(stagingDirectory);
            }
        }

        /// <summary>
        /// Copies the maintenance host shipped in the plugin folder to its installed location. A
        /// running host cannot be overwritten on Windows but can be renamed, so the old copy is
        /// moved aside first.
        /// </summary>
        public void DeployMaintenanceHost(string pluginDirectory)
        {
            Directory.CreateDirectory(MaintenancePaths.InstalledHostDirectory);
            foreach (string name in new[] { HostExecutableName, HostExecutableName + ".config" })
            {
                string target = Path.Combine(MaintenancePaths.InstalledHostDirectory, name);
                string previous = target + ".old";
                if (File.Exists(previous))
                    TryDeleteFile(previous);
                if (File.Exists(target))
                    File.Move(target, File.Exists(previous) ? previous + "-" + Guid.NewGuid().ToString("N") : previous);
                File.Copy(Path.Combine(pluginDirectory, name), target);
            }
        }

        /// <summary>
        /// Moves SyviVel copies and backups left inside Plugins, where Front would load them, to
        /// the backup root. Returns the configured backup at its current place, or null when it is
        /// gone.
        /// </summary>
        public string MigrateLegacyPluginCopies(string pluginsDirectory, string configuredBackup)
        {
            string root = Path.GetFullPath(pluginsDirectory);
            string backupRoot = GetBackupRoot(root);
            string knownBackup = string.IsNullOrWhiteSpace(configuredBackup) ? null : Path.GetFullPath(configuredBackup);

            foreach (string legacy in GetCopies(root))
            {
                Directory.CreateDirectory(backupRoot);
                string target = Path.Combine(backupRoot, Path.GetFileName(legacy));
                if (Directory.Exists(target) || File.Exists(target))
                    target += "-" + Guid.NewGuid().ToString("N");
                Directory.Move(legacy, target);
                MaintenanceLog.Info("Moved the legacy SyviVel copy " + legacy + " to " + target + ".");
                if (string.Equals(legacy, knownBackup, StringComparison.OrdinalIgnoreCase))
                    knownBackup = target;
            }

            return knownBackup != null && Directory.Exists(knownBackup) ? knownBackup : null;
        }

        /// <summary>Removes this plugin's backups other than the new one and the known one.</summary>
        public void DeleteStaleBackup(string pluginDirectory, string backupDirectory, string knownBackup)
        {
            string backupRoot = GetBackupRoot(Directory.GetParent(Path.GetFullPath(pluginDirectory)).FullName);
            if (!Directory.Exists(backupRoot))
                return;
            string[] keep = new[] { backupDirectory, knownBackup }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .ToArray();
            foreach (string backup in GetCopies(backupRoot))
            {
                if (!keep.Contains(backup, StringComparer.OrdinalIgnoreCase))
                    PluginPackage.TryDeleteDirectory(backup);
            }
        }

        /// <summary>
        /// Puts the backup back in place; the current folder becomes a backup in its turn.
        /// </summary>
        public InstallationResult Rollback(string pluginDirectory, string knownBackup)
        {
            if (string.IsNullOrWhiteSpace(knownBackup) || !Directory.Exists(knownBackup))
                throw new InstallationNotFoundException("The SyviVel rollback backup was not found.");

            string destination = Path.GetFullPath(pluginDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string backupRoot = GetBackupRoot(Directory.GetParent(destination).FullName);
            string displaced = Directory.Exists(destination) ? CreateBackupPath(backupRoot) : null;
            MoveIntoPlace(Path.GetFullPath(knownBackup), destination, displaced);

            Version version = AssemblyName.GetAssemblyName(Path.Combine(destination, PluginAssemblyFileName)).Version;
            MaintenanceLog.Info("Rolled SyviVel back to " + version + ".");
            return new InstallationResult(destination, displaced, version?.ToString());
        }

        /// <summary>
        /// Moves the current folder to its backup, then the source into place; when the second
        /// move fails, the current folder is put back.
        /// </summary>
        private static void MoveIntoPlace(string source, string destination, string backupDirectory)
        {
            if (backupDirectory != null)
                Directory.Move(destination, backupDirectory);
            try
            {
                Directory.Move(source, destination);
            }
            catch
            {
                if (backupDirectory != null && !Directory.Exists(destination) && Directory.Exists(backupDirectory))
                    Directory.Move(backupDirectory, destination);
                throw;
            }
        }

        /// <summary>
        /// Folders named after the plugin with a suffix, such as its backups; filtered by hand
        /// because the pattern "name.*" matches "name" itself on Windows.
        /// </summary>
        private static IEnumerable<string> GetCopies(string directory)
        {
            return Directory.GetDirectories(directory).Where(path =>
                Path.GetFileName(path).StartsWith(PluginDirectoryName + ".", StringComparison.OrdinalIgnoreCase));
        }

        private static string CreateBackupPath(string backupRoot)
        {
            Directory.CreateDirectory(backupRoot);
            string path = Path.Combine(backupRoot, PluginDirectoryName + BackupMarker
                + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            return Directory.Exists(path) || File.Exists(path) ? path + "-" + Guid.NewGuid().ToString("N") : path;
        }

        private static void TryDeleteFile(string path)
        {
            try { File.Delete(path); }
            catch (Exception exception) { MaintenanceLog.Warn("Cannot remove " + path + ": " + exception.Message); }
        }
    }

    /// <summary>Refuses work that would not fit on the target volume.</summary>
    internal static class DiskSpacePreflight
    {
        public static void EnsureAvailable(string directory, long bytes)
        {
            string path = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The drive whose root is the longest prefix of the path holds it; on Windows that is
            // its drive letter, elsewhere its mount point.
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(candidate => path.StartsWith(
                    candidate.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(candidate => candidate.RootDirectory.FullName.Length)
                .FirstOrDefault();
            if (drive != null && drive.AvailableFreeSpace < bytes)
            {
                throw new IOException(string.Format(CultureInfo.InvariantCulture,
                    "Not enough free disk space in {0}: {1} bytes are needed, {2} are available.", path, bytes, drive.AvailableFreeSpace));
            }
        }
    }
}
