using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// A plugin package from the marketplace: Manifest.xml at its root names the plugin assembly
    /// (FileName), its ApiVersion and LicenseModuleId. Entries, paths, sizes and the assembly's
    /// single Front API reference are checked as for the SyviVel package; a bundled Front API SDK
    /// assembly is reported and never extracted.
    /// </summary>
    internal sealed class MarketplacePluginPackage
    {
        private MarketplacePluginPackage(string packagePath, MarketplacePluginDetails details)
        {
            PackagePath = packagePath;
            Details = details;
        }

        public string PackagePath { get; }

        public MarketplacePluginDetails Details { get; }

        public static MarketplacePluginPackage Open(string packagePath)
        {
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
                throw new PackageValidationException("Plugin package does not exist: " + packagePath);
            string fullPath = Path.GetFullPath(packagePath);

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(fullPath))
                {
                    PluginPackage.ValidateEntries(archive);
                    XElement manifest;
                    using (Stream stream = PluginPackage.RequireEntry(archive, "Manifest.xml").Open())
                        manifest = XDocument.Load(stream, LoadOptions.None).Root;

                    string fileName = manifest?.Element("FileName")?.Value?.Trim();
                    string apiVersion = manifest?.Element("ApiVersion")?.Value?.Trim().ToUpperInvariant();
                    if (!MarketplaceCatalogEntry.IsSimpleName(fileName) || !fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        throw new PackageValidationException("Manifest.xml names an invalid plugin assembly.");
                    if (!MarketplaceCatalogEntry.IsApiVersion(apiVersion))
                        throw new PackageValidationException("Manifest.xml contains an unsupported ApiVersion.");
                    if (!int.TryParse(manifest.Element("LicenseModuleId")?.Value?.Trim(), out int moduleId) || moduleId <= 0)
                        throw new PackageValidationException("Manifest.xml contains an invalid LicenseModuleId.");

                    PluginPackage.PluginAssemblyMetadata assembly = PluginPackage.ReadAssemblyMetadata(PluginPackage.RequireEntry(archive, fileName));
                    PluginPackage.ValidateApiReference(assembly, apiVersion);

                    return new MarketplacePluginPackage(fullPath, new MarketplacePluginDetails(
                        fileName.Substring(0, fileName.Length - 4),
                        fileName,
                        apiVersion,
                        moduleId,
                        assembly.Version.ToString(),
                        archive.Entries.Any(PluginPackage.IsFrontApiAssembly)));
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is System.Xml.XmlException)
            {
                throw new PackageValidationException("The plugin package cannot be read: " + exception.Message, exception);
            }
        }

        /// <summary>Extracts the plugin under root, without a bundled Front API SDK assembly.</summary>
        public string ExtractToStaging(string root)
        {
            return PluginPackage.ExtractToStaging(PackagePath, root, PluginPackage.IsFrontApiAssembly);
        }
    }

    internal sealed class MarketplacePluginDetails
    {
        public MarketplacePluginDetails(string directoryName, string fileName, string apiVersion, int moduleId, string version, bool bundlesFrontApi)
        {
            DirectoryName = directoryName;
            FileName = fileName;
            ApiVersion = apiVersion;
            ModuleId = moduleId;
            Version = version;
            BundlesFrontApi = bundlesFrontApi;
        }

        public string DirectoryName { get; }
        public string FileName { get; }
        public string ApiVersion { get; }
        public int ModuleId { get; }
        public string Version { get; }
        public bool BundlesFrontApi { get; }
    }
}
