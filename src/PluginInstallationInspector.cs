/*
 * Checks a configured plugin folder against saved maintenance state and reports a state, a
 * message, the resolved directory, the assembly version and whether that version is current.
 * Inspect runs its checks in a fixed order and returns at the first failure. ReadManifest turns
 * Manifest.xml into a small PluginManifest record. It throws XmlException when a field is absent,
 * so the caller's filtered catch reports that as Invalid, just as it does I/O and image-format
 * errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace SyviVel.Maintenance {
    /// <summary>
    /// Parses the installed manifest and assembly without loading the plugin assembly
    /// into the running execution process.
    /// </summary>
    internal sealed class PluginInstallationInspector {
        /// <summary>
        /// Expected failures come back as an inspection rather than an exception. Only the
        /// Installed result carries a version string; every other result has a null version and a
        /// false current flag.
        /// </summary>
        public PluginInstallationInspection Inspect(
            MaintenanceConfiguration configuration) {
            if (configuration == null) {
                return new PluginInstallationInspection(
                    PluginInstallationState.NotConfigured,
                    "SyviVel maintenance state was not found.",
                    null,
                    null,
                    false);
            }

            if (string.IsNullOrWhiteSpace(configuration.PluginDirectory)) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Invalid,
                    "The configured SyviVel plugin directory is empty.",
                    null,
                    null,
                    false);
            }

            string directory;
            try {
                // GetFullPath resolves a relative setting against the process's current directory.
                // The same saved value can therefore point to different folders depending on where
                // the process starts.
                directory = Path.GetFullPath(configuration.PluginDirectory);
            }
            catch (Exception error) when (
                error is ArgumentException || error is NotSupportedException ||
                error is PathTooLongException) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Invalid,
                    "The configured SyviVel plugin directory is invalid: " +
                        error.Message,
                    null,
                    null,
                    false);
            }

            string expectedDirectoryName =
                "RenviNo.SyrvePOS.SyviVelScreenPlugin";
            // The trailing separator is trimmed first because GetFileName returns an empty string
            // for a path that ends in one. For example, a path ending in SyviVelScreenPlugin\
            // would otherwise yield "" and fail the name check.
            string actualDirectoryName = Path.GetFileName(directory.TrimEnd(
                Path.DirectorySeparatorChar));
            if (!string.Equals(
                    actualDirectoryName,
                    expectedDirectoryName,
                    StringComparison.OrdinalIgnoreCase)) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Invalid,
                    "The configured SyviVel plugin directory has an unexpected name.",
                    directory,
                    null,
                    false);
            }

            if (!Directory.Exists(directory)) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Missing,
                    "The SyviVel plugin directory does not exist.",
                    directory,
                    null,
                    false);
            }

            string manifest = Path.Combine(directory, "Manifest.xml");
            string assembly = Path.Combine(
                directory,
                "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll");
            if (!File.Exists(manifest) || !File.Exists(assembly)) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Invalid,
                    "The SyviVel plugin directory is missing Manifest.xml or the main assembly.",
                    directory,
                    null,
                    false);
            }

            try {
                PluginManifest parsed = ReadManifest(manifest);
                // The manifest must name the expected main assembly, its API version must match
                // the saved one ignoring case, and its module id must equal the configured id
                // exactly. Any single mismatch makes the install Invalid.
                if (!string.Equals(
                        parsed.FileName,
                        "RenviNo.SyrvePOS.SyviVelScreenPlugin.dll",
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        parsed.ApiVersion,
                        configuration.ApiVersion,
                        StringComparison.OrdinalIgnoreCase) ||
                    parsed.ModuleId != configuration.ModuleId) {
                    return new PluginInstallationInspection(
                        PluginInstallationState.Invalid,
                        "The installed SyviVel manifest does not match maintenance state.",
                        directory,
                        null,
                        false);
                }

                // GetAssemblyName reads identity from the file's metadata. A non-.NET or corrupt
                // file raises BadImageFormatException, which the catch below maps to Invalid.
                AssemblyName assemblyName = AssemblyName.GetAssemblyName(assembly);
                Version version = assemblyName.Version;
                if (version == null) {
                    return new PluginInstallationInspection(
                        PluginInstallationState.Invalid,
                        "The installed SyviVel assembly version is missing.",
                        directory,
                        null,
                        false);
                }

                string installed = version.ToString();
                bool current = string.Equals(
                    installed,
                    configuration.InstalledVersion,
                    StringComparison.OrdinalIgnoreCase);
                return new PluginInstallationInspection(
                    PluginInstallationState.Installed,
                    current
                        ? "The installed SyviVel plugin matches maintenance state."
                        : "The installed SyviVel version differs from saved maintenance state.",
                    directory,
                    installed,
                    current);
            }
            catch (Exception error) when (
                error is IOException || error is UnauthorizedAccessException ||
                error is BadImageFormatException || error is FileLoadException ||
                error is XmlException) {
                return new PluginInstallationInspection(
                    PluginInstallationState.Invalid,
                    "The installed SyviVel plugin cannot be inspected: " +
                        error.Message,
                    directory,
                    null,
                    false);
            }
        }

        private static PluginManifest ReadManifest(string path) {
            XmlReaderSettings settings = new XmlReaderSettings();
            // Prohibiting DTDs and clearing the resolver stops the manifest from defining or
            // fetching entities. A manifest containing a DOCTYPE makes the load throw
            // XmlException.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (FileStream stream = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(stream, settings)) {
                XDocument document = XDocument.Load(reader, LoadOptions.None);
                XElement root = document.Root;
                // Each field comes from a direct child of the root, is trimmed, and is null when
                // absent. The API version is also upper-cased with the invariant culture.
                string apiVersion = root?.Element("ApiVersion")?.Value?.Trim()
                    .ToUpperInvariant();
                string moduleText = root?.Element("LicenseModuleId")?.Value?.Trim();
                string fileName = root?.Element("FileName")?.Value?.Trim();
                int moduleId;
                // A blank API version or file name, or a module id that is missing or not an int
                // (such as "12a" or a value beyond Int32 range), is raised as XmlException so
                // Inspect treats it like malformed XML.
                if (string.IsNullOrWhiteSpace(apiVersion) ||
                    string.IsNullOrWhiteSpace(fileName) ||
                    !int.TryParse(moduleText, out moduleId)) {
                    throw new XmlException(
                        "Manifest.xml is missing a required SyviVel identity field.");
                }

                return new PluginManifest(fileName, apiVersion, moduleId);
            }
        }

        /// <summary>
        /// Immutable holder for the three manifest fields that Inspect compares against maintenance
        /// state.
        /// </summary>
        private sealed class PluginManifest {
            public PluginManifest(string fileName, string apiVersion, int moduleId) {
                FileName = fileName;
                ApiVersion = apiVersion;
                ModuleId = moduleId;
            }

            public string FileName { get; }
            public string ApiVersion { get; }
            public int ModuleId { get; }
        }
    }
}
