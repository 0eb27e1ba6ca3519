/*
 * Fetches update and plugin downloads over one HttpClient per instance and verifies them before
 * use. Signed documents come through DownloadSignedAsync, which reads the document and its .sig;
 * VerifySignature then checks the pair against the configuration's certificate before the JSON is
 * parsed. Packages go through GetBytesAsync and SaveVerified, which compares the SHA-256 and only
 * then writes a uniquely named zip in the packages folder. The catalog path also writes the
 * verified bytes to a cache that LoadCachedMarketplaceCatalog verifies again when it reads it.
 * CheckAndStageAsync is the only method that changes and saves the configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Downloads the signed update manifest, the signed marketplace catalog and the packages they
    /// name. A document's signature is the Base64 RSA PKCS#1 v1.5 SHA-256 signature at its URL
    /// plus ".sig", checked with the pinned certificate; a package must match its SHA-256. Every
    /// failure is an UpdateSecurityException.
    /// </summary>
    internal sealed class SecureUpdateClient : IDisposable
    {
        /// <summary>
        /// Kept next to its signature file, the same path plus ".sig"; both files must exist for
        /// the cached view.
        /// </summary>
        private static readonly string CatalogCacheFile = Path.Combine(MaintenancePaths.RootDirectory, "plugin-catalog.json");

        /// <summary>
        /// One client per instance, with a 5-minute timeout per request. Exceeding it surfaces as
        /// TaskCanceledException, which GetBytesAsync wraps.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>
        /// Reads the manifest and records the check; a newer version is downloaded, verified and
        /// saved as the pending package of this configuration.
        /// </summary>
        public async Task<UpdateCheckResult> CheckAndStageAsync(MaintenanceConfiguration configuration, CancellationToken token)
        {
            UpdateManifest manifest = await ReadManifestAsync(configuration, token).ConfigureAwait(false);
            Version available = manifest.ParsedVersion;
            // The check time and available version are recorded even when nothing is newer, but
            // they reach disk only through Save below. A download failure throws before Save, so
            // they are not saved.
            configuration.LastUpdateCheckUtc = DateTime.UtcNow;
            configuration.LastKnownAvailableVersion = available.ToString();

            // A missing or unparsable installed version counts as older, so any available version
            // is staged. For example, installed "2.1" and available 2.1.0 compare as 2.1 < 2.1.0
            // because Version ranks a missing build part lowest, so 2.1.0 is staged.
            bool newer = !Version.TryParse(configuration.InstalledVersion, out Version installed) || available > installed;
            if (newer)
                configuration.PendingPackagePath = await DownloadPackageAsync(configuration, manifest, token).ConfigureAwait(false);
            configuration.Save();
            return new UpdateCheckResult(newer, available.ToString());
        }

        /// <summary>
        /// Downloads the manifest's package whatever the installed version is, and does not touch
        /// the configuration.
        /// </summary>
        public async Task<SecureUpdateResult> DownloadLatestPackageAsync(MaintenanceConfiguration configuration, CancellationToken token)
        {
            UpdateManifest manifest = await ReadManifestAsync(configuration, token).ConfigureAwait(false);
            return new SecureUpdateResult(await DownloadPackageAsync(configuration, manifest, token).ConfigureAwait(false));
        }

        /// <summary>
        /// Downloads and validates the signed catalog and keeps it, with its signature, for the
        /// plugin manager's cached view.
        /// </summary>
        public async Task<MarketplaceCatalog> DownloadMarketplaceCatalogAsync(MaintenanceConfiguration configuration, CancellationToken token)
        {
            if (!configuration.MarketplaceConfigured)
                throw new UpdateSecurityException("The marketplace catalog is not configured.");
            (byte[] document, byte[] signature) = await DownloadSignedAsync(configuration.PluginCatalogUrl, "marketplace catalog", configuration, token).ConfigureAwait(false);
            // ReadCatalog verifies and validates the catalog before the bytes are written below,
            // so only a catalog that passed both is cached.
            MarketplaceCatalog catalog = ReadCatalog(configuration, document, signature);

            Directory.CreateDirectory(MaintenancePaths.RootDirectory);
            File.WriteAllBytes(CatalogCacheFile, document);
            File.WriteAllBytes(CatalogCacheFile + ".sig", signature);
            // The check time goes to the runtime status file, not to the configuration.
            MaintenanceRuntimeStatus status = MaintenanceRuntimeStatus.Load();
            status.LastPluginCatalogCheckUtc = DateTime.UtcNow;
            status.Save();
            return catalog;
        }

        /// <summary>The catalog last kept by DownloadMarketplaceCatalogAsync, verified again; null when none is kept.</summary>
        public static MarketplaceCatalog LoadCachedMarketplaceCatalog(MaintenanceConfiguration configuration)
        {
            // Returns null instead of throwing when nothing is cached. A cached pair that fails
            // inside ReadCatalog throws.
            if (configuration == null || !configuration.MarketplaceConfigured || !File.Exists(CatalogCacheFile) || !File.Exists(CatalogCacheFile + ".sig"))
                return null;
            return ReadCatalog(configuration, File.ReadAllBytes(CatalogCacheFile), File.ReadAllBytes(CatalogCacheFile + ".sig"));
        }

        /// <summary>Downloads a catalog entry's package and checks it against the entry's SHA-256.</summary>
        public async Task<string> DownloadMarketplacePackageAsync(MaintenanceConfiguration configuration, MarketplaceCatalogEntry entry, CancellationToken token)
        {
            Uri uri = UpdateUriPolicy.Require(entry.PackageUrl, "marketplace package", configuration.AllowHttpUpdates);
            // The saved file is named from the entry's folder name and version, followed by a
            // GUID.
            return SaveVerified(await GetBytesAsync(uri, token).ConfigureAwait(false), entry.Sha256, entry.DirectoryName + "-" + entry.Version);
        }

        public static void ValidateSha256(string value)
        {
            // Accepts exactly 64 hex digits of either case. Null, 63 or 65 characters, or a
            // non-hex letter such as "g" all throw.
            if (value == null || value.Length != 64 || !value.All(Uri.IsHexDigit))
                throw new UpdateSecurityException("The SHA-256 value must be 64 hexadecimal digits.");
        }

        public void Dispose()
        {
            http.Dispose();
        }

        private async Task<UpdateManifest> ReadManifestAsync(MaintenanceConfiguration configuration, CancellationToken token)
        {
            if (!configuration.UpdatesConfigured)
                throw new UpdateSecurityException("Signed updates are not configured.");
            (byte[] document, byte[] signature) = await DownloadSignedAsync(configuration.UpdateManifestUrl, "update manifest", configuration, token).ConfigureAwait(false);
            // The signature is checked against the raw bytes before they are parsed, so the
            // deserializer only ever sees bytes that passed the check.
            VerifySignature(configuration.UpdateCertificateBase64, document, signature);

            UpdateManifest manifest = Deserialize<UpdateManifest>(document, "update manifest");
            // A null result and an unparsable version both throw.
            if (manifest == null || !Version.TryParse(manifest.Version, out Version version))
                throw new UpdateSecurityException("The signed update manifest has no valid version.");
            manifest.ParsedVersion = version;
            // The package URL is checked here as well, so a manifest with a refused URL fails
            // before any package download.
            UpdateUriPolicy.Require(manifest.PackageUrl, "update package", configuration.AllowHttpUpdates);
            ValidateSha256(manifest.Sha256);
            return manifest;
        }

        /// <summary>
        /// The package must match the manifest's hash and pass PluginPackage.Inspect; a package
        /// that fails is not kept.
        /// </summary>
        private async Task<string> DownloadPackageAsync(MaintenanceConfiguration configuration, UpdateManifest manifest, CancellationToken token)
        {
            Uri uri = UpdateUriPolicy.Require(manifest.PackageUrl, "update package", configuration.AllowHttpUpdates);
            string path = SaveVerified(await GetBytesAsync(uri, token).ConfigureAwait(false), manifest.Sha256, "SyviVel-" + manifest.ParsedVersion);
            try
            {
                PluginPackage.Inspect(path);
                return path;
            }
            catch
            {
                File.Delete(path);
                throw;
            }
        }

        private static string SaveVerified(byte[] bytes, string sha256, string name)
        {
            // The expected hash is validated first, so a malformed value fails before any hashing.
            ValidateSha256(sha256);
            string actual;
            using (SHA256 hash = SHA256.Create())
                actual = string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateSecurityException("The downloaded package does not match its signed SHA-256.");

            Directory.CreateDirectory(MaintenancePaths.PackagesDirectory);
            // A new GUID makes each saved file unique, so repeated downloads of one version never
            // overwrite each other.
            string path = Path.Combine(MaintenancePaths.PackagesDirectory, name + "-" + Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static MarketplaceCatalog ReadCatalog(MaintenanceConfiguration configuration, byte[] document, byte[] signature)
        {
            // The catalog is checked with the same certificate as the update manifest.
            VerifySignature(configuration.UpdateCertificateBase64, document, signature);
            MarketplaceCatalog catalog = MarketplaceCatalog.Deserialize(document);
            if (catalog == null)
                throw new UpdateSecurityException("The signed marketplace catalog is empty.");
            catalog.Validate(configuration.AllowHttpUpdates);
            return catalog;
        }

        internal static void VerifySignature(string certificateBase64, byte[] document, byte[] signature)
        {
            try
            {
                // The .sig file holds Base64 text; surrounding whitespace such as a trailing
                // newline is trimmed before decoding.
                byte[] signatureBytes = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim());
                using (var certificate = new X509Certificate2(Convert.FromBase64String(certificateBase64)))
                using (RSA key = certificate.GetRSAPublicKey())
                {
                    // A certificate without an RSA key gives null and falls through to the
                    // mismatch exception below, as does a well-formed but wrong signature.
                    if (key != null && key.VerifyData(document, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is CryptographicException || exception is ArgumentException)
            {
                throw new UpdateSecurityException("The signature cannot be verified: " + exception.Message, exception);
            }
            throw new UpdateSecurityException("The signature does not match the pinned update certificate.");
        }

        /// <summary>A signed document and its signature, read from its URL and the URL plus ".sig".</summary>
        private async Task<(byte[] Document, byte[] Signature)> DownloadSignedAsync(string url, string description, MaintenanceConfiguration configuration, CancellationToken token)
        {
            Uri uri = UpdateUriPolicy.Require(url, description, configuration.AllowHttpUpdates);
            byte[] document = await GetBytesAsync(uri, token).ConfigureAwait(false);
            // The signature URL appends ".sig" to the whole absolute URI, so the suffix comes
            // after any query string as well.
            return (document, await GetBytesAsync(new Uri(uri.AbsoluteUri + ".sig"), token).ConfigureAwait(false));
        }

        private async Task<byte[]> GetBytesAsync(Uri uri, CancellationToken token)
        {
            try
            {
                using (HttpResponseMessage response = await http.GetAsync(uri, token).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException, which is wrapped below in
                    // the same way as network failures.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException || exception is IOException)
            {
                throw new UpdateSecurityException("Cannot download " + uri + ": " + exception.Message, exception);
            }
        }

        private static T Deserialize<T>(byte[] document, string description) where T : class
        {
            try
            {
                using (var stream = new MemoryStream(document, false))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
            catch (SerializationException exception)
            {
                throw new UpdateSecurityException("The signed " + description + " is not valid JSON.", exception);
            }
        }

        [DataContract]
        private sealed class UpdateManifest
        {
            [DataMember(Name = "version", IsRequired = true)]
            public string Version { get; set; }

            [DataMember(Name = "packageUrl", IsRequired = true)]
            public string PackageUrl { get; set; }

            [DataMember(Name = "sha256", IsRequired = true)]
            public string Sha256 { get; set; }

            /// <summary>
            /// Not a DataMember: ReadManifestAsync fills it after parsing, and it is used for the
            /// staged file's name and the reported version.
            /// </summary>
            public Version ParsedVersion { get; set; }
        }
    }

    /// <summary>
    /// Result of CheckAndStageAsync; Version is the available version whether or not it is newer.
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        public UpdateCheckResult(bool updateAvailable, string version)
        {
            UpdateAvailable = updateAvailable;
            Version = version;
        }

        public bool UpdateAvailable { get; }
        public string Version { get; }
    }

    /// <summary>
    /// The path of a verified package that DownloadLatestPackageAsync saved in the packages folder.
    /// </summary>
    internal sealed class SecureUpdateResult
    {
        public SecureUpdateResult(string packagePath)
        {
            PackagePath = packagePath;
        }

        public string PackagePath { get; }
    }
}
