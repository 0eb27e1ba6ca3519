/*
 * Installs and removes marketplace plugins as direct subfolders of a plugins directory, and
 * defines the catalog model that is checked before a package is used. Install extracts the package
 * into staging under a marketplace backup folder, moves any current copy into a timestamped
 * archive, then moves staging into place, moving the old copy back if that last move fails. Remove
 * archives a plugin folder instead of deleting it. Catalog bytes go through Deserialize, then
 * Validate checks the entry count, the publication time, each entry and duplicates, and
 * EnsureMatches compares one entry with a package's own details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Both public methods refuse the reserved plugin directory name and any name that does not
    /// resolve to a direct child of the plugins folder.
    /// </summary>
    internal sealed class MarketplacePluginInstaller
    {
        private const string MarketplaceBackupDirectoryName = "Marketplace";
        /// <summary>
        /// Marks an archive of a copy replaced by Install, while RemovedMarker marks one moved away
        /// by Remove.
        /// </summary>
        private const string BackupMarker = ".backup-";
        private const string RemovedMarker = ".removed-";
        /// <summary>
        /// Gives one-second resolution, so two archives of the same plugin within a second would
        /// collide without the GUID fallback in CreateArchivePath.
        /// </summary>
        private const string TimestampFormat = "yyyyMMddHHmmss";

        public InstallationResult Install(
            MarketplacePluginPackage package,
            string pluginsDirectory)
        {
            if (package == null) { throw new ArgumentNullException("package"); }
            // The name is compared case-insensitively, so any casing of the reserved name is
            // refused.
            if (string.Equals(package.Details.DirectoryName, "RenviNo.SyrvePOS.SyviVelScreenPlugin", StringComparison.OrdinalIgnoreCase))
            {
                throw new PackageValidationException(
                    "SyviVel must be installed with its dedicated maintenance workflow.");
            }

            string root = Path.GetFullPath(pluginsDirectory);
            // Path.Combine returns the second argument when it is rooted, and GetFullPath resolves
            // "..", so the next check catches absolute names, parent hops and nested names.
            string destination = Path.GetFullPath(Path.Combine(root, package.Details.DirectoryName));
            EnsureDirectChild(root, destination);
            string backupRoot = GetMarketplaceBackupRoot(root);
            Directory.CreateDirectory(backupRoot);
            // Extraction runs before the try block and before the current copy is touched, so a
            // failing extraction leaves the installed plugin as it was.
            string stagingDirectory = package.ExtractToStaging(backupRoot);
            // A null backup path means a fresh install, and it is passed unchanged into the
            // result.
            string backupDirectory = Directory.Exists(destination)
                ? CreateArchivePath(package.Details.DirectoryName, backupRoot, BackupMarker)
                : null;

            try
            {
                if (backupDirectory != null)
                {
                    // The current copy must be moved away first because Directory.Move fails when
                    // its target already exists.
                    Directory.Move(destination, backupDirectory);
                }

                try
                {
                    Directory.Move(stagingDirectory, destination);
                    // Clearing the variable keeps the finally block from deleting the folder that
                    // is now the installed plugin.
                    stagingDirectory = null;
                }
                catch
                {
                    // The old copy is restored only when nothing reached the destination and the
                    // archive is still there; if that restoring move throws, its exception
                    // replaces the original one.
                    if (backupDirectory != null
                        && !Directory.Exists(destination)
                        && Directory.Exists(backupDirectory))
                    {
                        Directory.Move(backupDirectory, destination);
                    }
                    throw;
                }

                MaintenanceLog.Info("Installed managed plugin " + package.Details.DirectoryName + " version " + package.Details.Version + ".");
                return new InstallationResult(destination, backupDirectory, package.Details.Version);
            }
            finally
            {
                // Runs on every failure path, including a failed move of the old copy, so staging
                // folders are not left behind.
                if (stagingDirectory != null)
                {
                    PluginPackage.TryDeleteDirectory(stagingDirectory);
                }
            }
        }

        /// <summary>
        /// Returns the archive path; empty or whitespace names get the same message as the reserved
        /// name.
        /// </summary>
        public string Remove(string pluginsDirectory, string directoryName)
        {
            if (string.IsNullOrWhiteSpace(directoryName)
                || string.Equals(directoryName, "RenviNo.SyrvePOS.SyviVelScreenPlugin", StringComparison.OrdinalIgnoreCase))
            {
                throw new PackageValidationException(
                    "SyviVel must be removed with its dedicated maintenance workflow.");
            }

            string root = Path.GetFullPath(pluginsDirectory);
            string destination = Path.GetFullPath(Path.Combine(root, directoryName));
            EnsureDirectChild(root, destination);
            if (!Directory.Exists(destination))
            {
                // A missing folder raises a separate exception type, so callers can tell it apart
                // from a rejected name.
                throw new InstallationNotFoundException("The selected plugin directory does not exist.");
            }

            string backupRoot = GetMarketplaceBackupRoot(root);
            Directory.CreateDirectory(backupRoot);
            string archive = CreateArchivePath(directoryName, backupRoot, RemovedMarker);
            Directory.Move(destination, archive);
            MaintenanceLog.Info("Removed managed plugin " + directoryName + " to " + archive + ".");
            return archive;
        }

        /// <summary>
        /// Requires PluginInstaller.GetBackupRoot to return a full path with no trailing separator,
        /// because the parent is compared with that raw value.
        /// </summary>
        private static string GetMarketplaceBackupRoot(string pluginsDirectory)
        {
            string root = Path.GetFullPath(Path.Combine(PluginInstaller.GetBackupRoot(pluginsDirectory), MarketplaceBackupDirectoryName));
            string parent = Directory.GetParent(root) == null ? null : Directory.GetParent(root).FullName;
            if (!string.Equals(parent, PluginInstaller.GetBackupRoot(pluginsDirectory), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The marketplace backup directory is invalid.");
            }
            return root;
        }

        /// <summary>
        /// For plugin "Foo" and RemovedMarker the path is backupRoot\Foo.removed- followed by 14
        /// UTC digits; if that name is taken by a file or folder, "-" and a 32-digit hex GUID are
        /// appended without checking again.
        /// </summary>
        private static string CreateArchivePath(string directoryName, string backupRoot, string marker)
        {
            string suffix = DateTime.UtcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture);
            string basePath = Path.Combine(backupRoot, directoryName + marker + suffix);
            if (!Directory.Exists(basePath) && !File.Exists(basePath))
            {
                return basePath;
            }
            return basePath + "-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The root's trailing separator is trimmed because DirectoryInfo.FullName of a parent has
        /// none: for root C:\Plugins\, candidate C:\Plugins\A\B has parent C:\Plugins\A and is
        /// rejected, while C:\Plugins\A passes.
        /// </summary>
        private static void EnsureDirectChild(string root, string candidate)
        {
            DirectoryInfo parent = Directory.GetParent(candidate);
            string parentPath = parent == null ? null : parent.FullName;
            if (!string.Equals(parentPath, Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new PackageValidationException("The plugin directory is outside Front.Net\\Plugins.");
            }
        }
    }

    /// <summary>
    /// BackupDirectory is null when the install replaced nothing; values are set only by the
    /// constructor.
    /// </summary>
    internal sealed class InstallationResult
    {
        public InstallationResult(
            string pluginDirectory,
            string backupDirectory,
            string version)
        {
            PluginDirectory = pluginDirectory;
            BackupDirectory = backupDirectory;
            Version = version;
        }

        public string PluginDirectory { get; private set; }
        public string BackupDirectory { get; private set; }
        public string Version { get; private set; }
    }

    [DataContract]
    internal sealed class MarketplaceCatalog
    {
        /// <summary>
        /// An empty plugin list is allowed; only a missing list or more than this many entries is
        /// rejected.
        /// </summary>
        private const int MaximumEntryCount = 128;

        [DataMember(Name = "publishedUtc", Order = 1, IsRequired = true)]
        public string PublishedUtc { get; set; }

        [DataMember(Name = "plugins", Order = 2, IsRequired = true)]
        public List<MarketplaceCatalogEntry> Plugins { get; set; }

        /// <summary>
        /// Every failure, including a null array, malformed JSON or a missing required member, is
        /// wrapped in UpdateSecurityException with the cause kept as the inner exception.
        /// </summary>
        public static MarketplaceCatalog Deserialize(byte[] bytes)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MarketplaceCatalog));
                    return (MarketplaceCatalog)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new UpdateSecurityException("The signed marketplace catalog is not valid JSON.", ex);
            }
        }

        /// <summary>
        /// A publication time without an offset is read as UTC; times more than ten minutes ahead
        /// are rejected, but no lower bound exists.
        /// </summary>
        public void Validate(bool allowHttp)
        {
            if (Plugins == null || Plugins.Count > MaximumEntryCount)
            {
                throw new UpdateSecurityException("The marketplace catalog contains an invalid number of plugins.");
            }

            DateTimeOffset published;
            if (!DateTimeOffset.TryParse(
                PublishedUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out published)
                || published > DateTimeOffset.UtcNow.AddMinutes(10))
            {
                throw new UpdateSecurityException("The marketplace catalog publication time is invalid.");
            }

            // Both sets ignore case, so "Foo" and "foo" clash; each entry is validated before it
            // is added, so null ids never reach them.
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MarketplaceCatalogEntry entry in Plugins)
            {
                if (entry == null)
                {
                    throw new UpdateSecurityException("The marketplace catalog contains an empty plugin entry.");
                }
                entry.Validate(allowHttp);
                if (!ids.Add(entry.Id) || !directories.Add(entry.DirectoryName))
                {
                    throw new UpdateSecurityException("The marketplace catalog contains duplicate plugin identifiers.");
                }
            }
        }
    }

    [DataContract]
    internal sealed class MarketplaceCatalogEntry
    {
        [DataMember(Name = "id", Order = 1, IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "displayName", Order = 2, IsRequired = true)]
        public string DisplayName { get; set; }

        [DataMember(Name = "directoryName", Order = 3, IsRequired = true)]
        public string DirectoryName { get; set; }

        [DataMember(Name = "fileName", Order = 4, IsRequired = true)]
        public string FileName { get; set; }

        [DataMember(Name = "apiVersion", Order = 5, IsRequired = true)]
        public string ApiVersion { get; set; }

        [DataMember(Name = "moduleId", Order = 6, IsRequired = true)]
        public int ModuleId { get; set; }

        [DataMember(Name = "version", Order = 7, IsRequired = true)]
        public string Version { get; set; }

        [DataMember(Name = "packageUrl", Order = 8, IsRequired = true)]
        public string PackageUrl { get; set; }

        [DataMember(Name = "sha256", Order = 9, IsRequired = true)]
        public string Sha256 { get; set; }

        /// <summary>
        /// Checks run in order and the first failure throws: id and display name (up to 160
        /// characters), directory name, assembly file, identity, then package URL and hash.
        /// </summary>
        public void Validate(bool allowHttp)
        {
            if (!IsSafeIdentifier(Id) || string.IsNullOrWhiteSpace(DisplayName) || DisplayName.Length > 160)
            {
                throw new UpdateSecurityException("The marketplace plugin identifier is invalid.");
            }
            if (!IsSimpleName(DirectoryName)
                || string.Equals(DirectoryName, "RenviNo.SyrvePOS.SyviVelScreenPlugin", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateSecurityException("The marketplace plugin directory name is invalid.");
            }
            if (!IsSimpleName(FileName) || !string.Equals(Path.GetExtension(FileName), ".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateSecurityException("The marketplace plugin assembly name is invalid.");
            }
            // The parsed value is not used; the parse only confirms the format, so "1.2" passes
            // while "1" fails because System.Version needs at least two parts.
            System.Version parsedVersion;
            if (!IsApiVersion(ApiVersion) || ModuleId <= 0 || !System.Version.TryParse(Version, out parsedVersion))
            {
                throw new UpdateSecurityException("The marketplace plugin identity is invalid.");
            }
            // URL scheme rules and the hash format are delegated, with allowHttp passed through
            // unchanged.
            UpdateUriPolicy.Require(PackageUrl, "marketplace package", allowHttp);
            SecureUpdateClient.ValidateSha256(Sha256);
        }

        /// <summary>
        /// Id, display name, URL and hash are not compared; Version is compared as text, so "1.0"
        /// and "1.0.0" do not match.
        /// </summary>
        public void EnsureMatches(MarketplacePluginDetails package)
        {
            if (package == null
                || !string.Equals(DirectoryName, package.DirectoryName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(FileName, package.FileName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(ApiVersion, package.ApiVersion, StringComparison.OrdinalIgnoreCase)
                || ModuleId != package.ModuleId
                || !string.Equals(Version, package.Version, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateSecurityException("The downloaded marketplace package does not match the signed catalog entry.");
            }
        }

        private static bool IsSafeIdentifier(string value)
        {
            // Allows up to 80 characters; char.IsLetterOrDigit also accepts non-ASCII letters and
            // digits.
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= 80
                && value.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_' || character == '.');
        }

        internal static bool IsSimpleName(string value)
        {
            // Comparing with Path.GetFileName rejects any separator ("a\\b" yields "b"), and the
            // leading-dot test rejects ".", ".." and names such as ".hidden".
            return !string.IsNullOrWhiteSpace(value)
                && string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal)
                && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && value.IndexOf('.') != 0;
        }

        internal static bool IsApiVersion(string value)
        {
            // Accepts an uppercase "V" followed by a positive integer: "V3" passes, while "V",
            // "V0" and "v3" fail.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 2 || value[0] != 'V')
            {
                return false;
            }
            int parsed;
            return int.TryParse(value.Substring(1), out parsed) && parsed > 0;
        }
    }
}
