/*
 * Validates a zipped plugin package and extracts it into a staging folder. Inspect opens the
 * archive, applies ValidateEntries' path, count and size limits, and reads Manifest.xml to get API
 * version V7 or V8 and its module id. It then requires the plugin assembly and its config plus the
 * maintenance executable and its config, rejects any bundled Front API assembly, and reads the
 * HTTP_PORT setting and the plugin assembly's version and references. ExtractToStaging passes the
 * summed declared sizes to the disk-space preflight, then copies each entry that is not skipped
 * into a new folder under the plugins directory, deleting that folder if any step throws. Assembly
 * metadata is cached for the whole process, keyed by the SHA-256 of the assembly bytes and guarded
 * by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    internal sealed class PluginPackage
    {
        private const int MaximumFileCount = 500;
        /// <summary>
        /// 256 MiB, that is 268,435,456 bytes per entry, measured by the length each entry's header
        /// declares.
        /// </summary>
        private const long MaximumEntrySize = 256L * 1024 * 1024;
        /// <summary>
        /// 1 GiB in total across all entries, again summed from declared lengths.
        /// </summary>
        private const long MaximumExpandedSize = 1024L * 1024 * 1024;
        private const string PluginAssemblyName = "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll";

        private static readonly object AssemblyMetadataSync = new object();
        /// <summary>
        /// Keys are Base64 SHA-256 hashes of assembly bytes. Nothing in this class removes entries,
        /// so the cache gains one entry for each distinct assembly content it reads.
        /// </summary>
        private static readonly Dictionary<string, PluginAssemblyMetadata> AssemblyMetadataCache =
            new Dictionary<string, PluginAssemblyMetadata>(StringComparer.Ordinal);

        internal sealed class PluginAssemblyMetadata
        {
            public PluginAssemblyMetadata(Version version, IReadOnlyList<string> references)
            {
                Version = version;
                References = references;
            }

            public Version Version { get; }

            public IReadOnlyList<string> References { get; }
        }

        private PluginPackage(string packagePath, string apiVersion, int moduleId, int httpPort, Version version)
        {
            PackagePath = packagePath;
            ApiVersion = apiVersion;
            ModuleId = moduleId;
            HttpPort = httpPort;
            Version = version;
        }

        public string PackagePath { get; }

        public string ApiVersion { get; }

        public int ModuleId { get; }

        public int HttpPort { get; }

        public Version Version { get; }

        public static PluginPackage Inspect(string packagePath)
        {
            if (string.IsNullOrWhiteSpace(packagePath))
                throw new PackageValidationException("A plugin package path was not provided.");

            // Resolving the full path first makes the existence check, the error message and the
            // stored PackagePath all use the same absolute path.
            var fullPath = Path.GetFullPath(packagePath);
            if (!File.Exists(fullPath))
                throw new PackageValidationException("Plugin package does not exist: " + fullPath);

            using (var archive = ZipFile.OpenRead(fullPath))
            {
                // Entry checks run before anything is read, so a package with an unsafe path, a
                // duplicate name or an oversized entry fails before its manifest is parsed.
                ValidateEntries(archive);

                // Only a root-level name matches, so "sub/Manifest.xml" is ignored.
                // SingleOrDefault cannot find two matches here because ValidateEntries has already
                // rejected case-insensitive duplicates.
                var manifestEntry = archive.Entries.SingleOrDefault(entry =>
                    string.Equals(entry.FullName, "Manifest.xml", StringComparison.OrdinalIgnoreCase));
                if (manifestEntry == null)
                    throw new PackageValidationException("The plugin package does not contain Manifest.xml at its root.");

                XDocument manifest;
                using (var manifestStream = manifestEntry.Open())
                    manifest = XDocument.Load(manifestStream, LoadOptions.None);

                var root = manifest.Root;
                // Trimming and upper-casing accept " v7 " as "V7". A missing root or element
                // yields null, and the check below then rejects it.
                var apiVersion = root?.Element("ApiVersion")?.Value?.Trim().ToUpperInvariant();
                var moduleIdText = root?.Element("LicenseModuleId")?.Value?.Trim();

                if (apiVersion != "V7" && apiVersion != "V8")
                    throw new PackageValidationException("Manifest.xml contains an unsupported ApiVersion.");

                // TryParse returns false for null, so a missing LicenseModuleId is reported here.
                if (!int.TryParse(moduleIdText, out var moduleId))
                    throw new PackageValidationException("Manifest.xml contains an invalid LicenseModuleId.");

                // Each supported API version accepts exactly one fixed module id.
                var expectedModuleId = apiVersion == "V7" ? 19011701 : 21016318;
                if (moduleId != expectedModuleId)
                {
                    throw new PackageValidationException(
                        $"Module id mismatch for {apiVersion}: expected {expectedModuleId}, actual {moduleId}.");
                }

                var pluginEntry = RequireEntry(archive, PluginAssemblyName);
                var configEntry = RequireEntry(archive, "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll.config");
                RequireEntry(archive, "SyviVel.Maintenance.exe");
                RequireEntry(archive, "SyviVel.Maintenance.exe.config");

                // The match uses the file name at any depth, so a copy nested in a subfolder is
                // rejected too.
                var sdkAssembly = archive.Entries.Any(IsFrontApiAssembly);
                if (sdkAssembly)
                    throw new PackageValidationException("The package must not contain a Front API SDK assembly.");

                var httpPort = ReadHttpPort(configEntry);
                var assembly = ReadAssemblyMetadata(pluginEntry);
                ValidateApiReference(assembly, apiVersion);

                return new PluginPackage(fullPath, apiVersion, moduleId, httpPort, assembly.Version);
            }
        }

        /// <summary>
        /// For example "lib/Resto.Front.Api.V8.dll" matches, while "Resto.Front.Api.V8.xml" does
        /// not because its extension is not .dll.
        /// </summary>
        internal static bool IsFrontApiAssembly(ZipArchiveEntry entry)
        {
            return Path.GetFileName(entry.FullName).StartsWith("Resto.Front.Api.V", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Path.GetExtension(entry.FullName), ".dll", StringComparison.OrdinalIgnoreCase);
        }

        public string ExtractToStaging(string pluginsDirectory)
        {
            // The predicate skips nothing, so every entry is extracted.
            return ExtractToStaging(PackagePath, pluginsDirectory, entry => false);
        }

        /// <summary>
        /// Extracts the package into a new staging folder under the given directory, leaving out
        /// the entries that skip selects.
        /// </summary>
        internal static string ExtractToStaging(string packagePath, string pluginsDirectory, Func<ZipArchiveEntry, bool> skip)
        {
            // This overload does not call ValidateEntries. Path containment and size bounds during
            // extraction come from EnsureChildPath and CopyDeclaredLength.
            var targetDirectory = Path.GetFullPath(pluginsDirectory);
            Directory.CreateDirectory(targetDirectory);

            // The archive is opened twice: first to sum the declared lengths for the space check,
            // then again to copy the entries.
            using (var preflight = ZipFile.OpenRead(packagePath))
            {
                DiskSpacePreflight.EnsureAvailable(targetDirectory, preflight.Entries.Sum(entry => entry.Length));
            }

            // The "N" format gives 32 hex digits with no dashes, so each call creates its own
            // folder beside the installed plugins.
            var stagingDirectory = Path.Combine(targetDirectory, ".syvivel-stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            try
            {
                using (var archive = ZipFile.OpenRead(packagePath))
                {
                    foreach (var entry in archive.Entries.Where(candidate => !skip(candidate)))
                    {
                        var relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        var destinationPath = Path.GetFullPath(Path.Combine(stagingDirectory, relativePath));
                        // Containment is checked before any directory or file is created for the
                        // entry.
                        EnsureChildPath(stagingDirectory, destinationPath);

                        // Directory entries have an empty Name because their full name ends in a
                        // slash, so they only create a folder.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        var directory = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(directory))
                            Directory.CreateDirectory(directory);

                        // CreateNew throws if the file already exists. A second entry that
                        // resolves to the same path therefore fails the extraction instead of
                        // overwriting the first.
                        using (var source = entry.Open())
                        using (var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            CopyDeclaredLength(entry, source, destination);
                        }
                    }
                }

                // Validation runs on the extracted tree before the caller receives the path.
                InspectExtracted(stagingDirectory);
                return stagingDirectory;
            }
            catch
            {
                // Removes the partial staging folder. TryDeleteDirectory logs its own failures, so
                // the original exception is the one rethrown.
                TryDeleteDirectory(stagingDirectory);
                throw;
            }
        }

        internal static void ValidateEntries(ZipArchive archive)
        {
            // The number of entries must be between 1 and 500 inclusive.
            if (archive.Entries.Count == 0 || archive.Entries.Count > MaximumFileCount)
                throw new PackageValidationException("The plugin package contains an invalid number of entries.");

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expandedSize = 0;

            foreach (var entry in archive.Entries)
            {
                // The colon check rejects drive-qualified names such as "C:x", which are not
                // rooted and so would pass IsPathRooted.
                if (string.IsNullOrWhiteSpace(entry.FullName) ||
                    entry.FullName.IndexOf('\0') >= 0 ||
                    Path.IsPathRooted(entry.FullName) ||
                    entry.FullName.Contains(":"))
                {
                    throw new PackageValidationException("The package contains an unsafe path: " + entry.FullName);
                }

                // "a\\b/" and "a/b" both become "a/b", so the duplicate check also catches names
                // that differ only by separator style, trailing slash or letter case.
                var normalized = entry.FullName.Replace('\\', '/').TrimEnd('/');
                var parts = normalized.Split('/');
                // Only whole ".." segments are rejected. A name like "a..b" is allowed.
                if (parts.Any(part => part == ".."))
                    throw new PackageValidationException("The package contains a parent path: " + entry.FullName);

                if (!seen.Add(normalized))
                    throw new PackageValidationException("The package contains a duplicate path: " + entry.FullName);

                if (entry.Length > MaximumEntrySize)
                    throw new PackageValidationException("The package entry is too large: " + entry.FullName);

                // The checked addition throws OverflowException instead of wrapping around. With
                // five 250 MiB entries the running total reaches 1000 MiB after four entries and
                // is rejected at 1250 MiB on the fifth.
                expandedSize = checked(expandedSize + entry.Length);
                if (expandedSize > MaximumExpandedSize)
                    throw new PackageValidationException("The expanded plugin package is too large.");
            }
        }

        /// <summary>
        /// Copies an entry's data up to the uncompressed length its header declares, which the size
        /// checks counted. Data that expands beyond that length is rejected.
        /// </summary>
        private static void CopyDeclaredLength(ZipArchiveEntry entry, Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            var remaining = entry.Length;
            int read;
            // Each read asks for at most remaining + 1 bytes, so a single extra byte reveals
            // overflow. With a declared length of 10, the first read asks for 11; getting 11
            // throws. Once remaining is 0, any byte returned throws. A stream shorter than its
            // declared length ends the copy without an error.
            while ((read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining + 1))) > 0)
            {
                if (read > remaining)
                    throw new PackageValidationException("The package entry expands beyond its declared size: " + entry.FullName);
                destination.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// The comparison uses the exact full name, ignoring case, so only root-level entries
        /// satisfy the requirement.
        /// </summary>
        internal static ZipArchiveEntry RequireEntry(ZipArchive archive, string name)
        {
            var entry = archive.Entries.FirstOrDefault(candidate =>
                string.Equals(candidate.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new PackageValidationException("The plugin package is missing " + name + ".");
            return entry;
        }

        private static int ReadHttpPort(ZipArchiveEntry configEntry)
        {
            XDocument document;
            using (var stream = configEntry.Open())
                document = XDocument.Load(stream, LoadOptions.None);

            // Matches "setting" elements without a namespace anywhere in the config. The attribute
            // name must equal "HTTP_PORT" exactly, and the first match wins.
            var settings = document.Descendants("setting");
            var portSetting = settings.FirstOrDefault(element =>
                string.Equals((string)element.Attribute("name"), "HTTP_PORT", StringComparison.Ordinal));
            var portText = portSetting?.Element("value")?.Value;
            // A missing setting or value gives null, which fails the parse. Accepted ports are 1
            // through 65535.
            if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
                throw new PackageValidationException("The plugin package contains an invalid HTTP_PORT setting.");

            return port;
        }

        internal static PluginAssemblyMetadata ReadAssemblyMetadata(ZipArchiveEntry pluginEntry)
        {
            try
            {
                using (var stream = pluginEntry.Open())
                using (var buffer = new MemoryStream())
                {
                    // The whole assembly is held in memory, bounded by its declared length through
                    // CopyDeclaredLength.
                    CopyDeclaredLength(pluginEntry, stream, buffer);
                    var assemblyBytes = buffer.ToArray();
                    var hash = ComputeSha256(assemblyBytes);

                    // The lock is released while the assembly loads. Two threads reading the same
                    // bytes may therefore both load it, and the later write replaces the earlier
                    // one.
                    lock (AssemblyMetadataSync)
                    {
                        if (AssemblyMetadataCache.TryGetValue(hash, out var cached))
                            return cached;
                    }

                    // The reflection-only context lets the version and reference names be read
                    // without running the assembly's code.
                    var pluginAssembly = Assembly.ReflectionOnlyLoad(assemblyBytes);
                    var metadata = new PluginAssemblyMetadata(
                        pluginAssembly.GetName().Version,
                        pluginAssembly.GetReferencedAssemblies()
                            .Select(reference => reference.Name)
                            .ToList());

                    lock (AssemblyMetadataSync)
                        AssemblyMetadataCache[hash] = metadata;

                    return metadata;
                }
            }
            catch (BadImageFormatException exception)
            {
                // Only these two load failures are wrapped as validation errors. Any other
                // exception propagates unchanged.
                throw new PackageValidationException("The plugin assembly is not a valid .NET assembly.", exception);
            }
            catch (FileLoadException exception)
            {
                throw new PackageValidationException("The plugin assembly metadata could not be loaded.", exception);
            }
        }

        private static string ComputeSha256(byte[] bytes)
        {
            using (var sha256 = SHA256.Create())
            {
                // Base64 of the 32-byte digest gives a 44-character cache key.
                return Convert.ToBase64String(sha256.ComputeHash(bytes));
            }
        }

        internal static void ValidateApiReference(PluginAssemblyMetadata assembly, string apiVersion)
        {
            if (assembly.Version == null)
                throw new PackageValidationException("The plugin assembly version is missing.");

            // For "V8" this is "Resto.Front.Api.V8". Exactly one reference may start with the API
            // prefix, so a plugin that references both V7 and V8 is rejected.
            var expectedApiAssemblyName = "Resto.Front.Api." + apiVersion;
            var apiReferenceNames = assembly.References
                .Where(name => name.StartsWith("Resto.Front.Api.V", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (apiReferenceNames.Count != 1 ||
                !string.Equals(apiReferenceNames[0], expectedApiAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                throw new PackageValidationException(
                    "The plugin assembly does not reference the expected API assembly " + expectedApiAssemblyName + ".");
            }
        }

        private static void InspectExtracted(string staging)
        {
            // If the skip predicate dropped Manifest.xml, extraction fails here.
            if (!File.Exists(Path.Combine(staging, "Manifest.xml")))
                throw new PackageValidationException("The extracted plugin manifest is missing.");

            // Every extracted file is checked again after the copy has finished.
            foreach (var path in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
                EnsureChildPath(staging, Path.GetFullPath(path));
        }

        private static void EnsureChildPath(string root, string candidate)
        {
            // The trailing separator stops a sibling folder that shares the prefix from passing.
            // For example, "...stage-ab\" does not prefix "...stage-abc\x".
            var rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                throw new PackageValidationException("The package attempted to write outside the staging directory.");
        }

        /// <summary>
        /// Failures are logged and swallowed, so callers can use this during cleanup without
        /// masking an earlier exception.
        /// </summary>
        internal static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch (Exception exception)
            {
                MaintenanceLog.Error("Cannot remove directory " + path + ".", exception);
            }
        }
    }
}
