/*
 * Stores the maintenance host's settings as JSON in the state file and reads them back, falling
 * back to a ".bak" copy when the main file cannot be read, and also provides a small append-only
 * file logger. Load tries the state file first and then the backup, and it rewrites the main file
 * whenever it recovers from the backup. Save writes a ".tmp" file and swaps it in with
 * File.Replace, which keeps the previous state as the new backup. Serialization callbacks clamp
 * the update interval and normalize the last-check time on both write and read. MaintenanceLog
 * needs Initialize to set its path, because until then every write fails and the failure is
 * swallowed.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SyviVel.Maintenance
{
    [DataContract]
    internal sealed class MaintenanceConfiguration
    {
        /// <summary>
        /// The accepted interval is 5 to 1440 minutes inclusive, and any value outside that range
        /// is replaced by the 30-minute default.
        /// </summary>
        public const int DefaultUpdateIntervalMinutes = 30;
        public const int MinimumUpdateIntervalMinutes = 5;
        public const int MaximumUpdateIntervalMinutes = 1440;

        [DataMember(Order = 1)]
        public string ApiVersion { get; set; }

        [DataMember(Order = 2)]
        public int ModuleId { get; set; }

        [DataMember(Order = 3)]
        public string PluginDirectory { get; set; }

        [DataMember(Order = 4)]
        public string InstalledVersion { get; set; }

        [DataMember(Order = 5)]
        public int HttpPort { get; set; }

        [DataMember(Order = 6)]
        public string UrlReservation { get; set; }

        [DataMember(Order = 7)]
        public string UrlReservationSddl { get; set; }

        [DataMember(Order = 8)]
        public string PosUserSid { get; set; }

        [DataMember(Order = 9)]
        public string UpdateManifestUrl { get; set; }

        [DataMember(Order = 10)]
        public string UpdateCertificateBase64 { get; set; }

        [DataMember(Order = 11)]
        public string PendingPackagePath { get; set; }

        [DataMember(Order = 12)]
        public string LastBackupDirectory { get; set; }

        /// <summary>
        /// With EmitDefaultValue false a null time is left out of the JSON, and a missing member
        /// reads back as null.
        /// </summary>
        [DataMember(Order = 13, EmitDefaultValue = false)]
        public DateTime? LastUpdateCheckUtc { get; set; }

        [DataMember(Order = 14)]
        public bool AllowHttpUpdates { get; set; }

        [DataMember(Order = 15)]
        public bool UpdatesExplicitlyDisabled { get; set; }

        /// <summary>
        /// DataContractJsonSerializer does not run initializers when it deserializes, so a file
        /// without this member yields 0, which OnDeserialized then turns into 30.
        /// </summary>
        [DataMember(Order = 16)]
        public int UpdateIntervalMinutes { get; set; } = DefaultUpdateIntervalMinutes;

        [DataMember(Order = 17, EmitDefaultValue = false)]
        public string LastKnownAvailableVersion { get; set; }

        [DataMember(Order = 19, EmitDefaultValue = false)]
        public string PluginCatalogUrl { get; set; }

        /// <summary>
        /// A false value is omitted from the JSON, and an absent member reads back as false.
        /// </summary>
        [DataMember(Order = 21, EmitDefaultValue = false)]
        public bool MarketplaceExplicitlyDisabled { get; set; }

        /// <summary>
        /// True only when the manifest URL passes UpdateUriPolicy under the current HTTP allowance
        /// and some certificate text is present; the certificate is not decoded or validated here.
        /// </summary>
        public bool UpdatesConfigured
        {
            get
            {
                return UpdateUriPolicy.TryCreate(UpdateManifestUrl, AllowHttpUpdates, out _) &&
                       !string.IsNullOrWhiteSpace(UpdateCertificateBase64);
            }
        }

        /// <summary>
        /// Shares the update certificate and the AllowHttpUpdates flag with the update channel, so
        /// changing either one affects both channels.
        /// </summary>
        public bool MarketplaceConfigured
        {
            get
            {
                return UpdateUriPolicy.TryCreate(PluginCatalogUrl, AllowHttpUpdates, out _) &&
                       !string.IsNullOrWhiteSpace(UpdateCertificateBase64);
            }
        }

        public bool BackgroundAgentConfigured
        {
            get { return UpdatesConfigured || MarketplaceConfigured; }
        }

        /// <summary>
        /// For example, a stored 2 or 5000 gives 30, while a stored 60 stays 60.
        /// </summary>
        public int EffectiveUpdateIntervalMinutes
        {
            get { return NormalizeUpdateIntervalMinutes(UpdateIntervalMinutes); }
        }

        internal static bool IsUpdateIntervalValid(int value)
        {
            return value >= MinimumUpdateIntervalMinutes && value <= MaximumUpdateIntervalMinutes;
        }

        internal static int NormalizeUpdateIntervalMinutes(int value)
        {
            return IsUpdateIntervalValid(value) ? value : DefaultUpdateIntervalMinutes;
        }

        /// <summary>
        /// Assigns the normalized values back to the instance, so a save also corrects the object
        /// held in memory.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            UpdateIntervalMinutes = EffectiveUpdateIntervalMinutes;
            LastUpdateCheckUtc = NormalizeUtc(LastUpdateCheckUtc);
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            UpdateIntervalMinutes = EffectiveUpdateIntervalMinutes;
            LastUpdateCheckUtc = NormalizeUtc(LastUpdateCheckUtc);
        }

        /// <summary>
        /// Converts a Local or Unspecified time to UTC, since ToUniversalTime treats Unspecified as
        /// local, and returns null for values it cannot represent.
        /// </summary>
        private static DateTime? NormalizeUtc(DateTime? value)
        {
            if (!value.HasValue)
                return null;

            DateTime utc = value.Value;
            // Values within one day of either end of the DateTime range are dropped, because
            // shifting them by a time-zone offset could fall outside that range.
            if (utc <= DateTime.MinValue.AddDays(1) || utc >= DateTime.MaxValue.AddDays(-1))
                return null;

            try
            {
                return utc.Kind == DateTimeKind.Utc ? utc : utc.ToUniversalTime();
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when neither file can be read, and callers must handle that. An exception
        /// from the re-save after a backup recovery propagates out of this method.
        /// </summary>
        public static MaintenanceConfiguration Load()
        {
            string backupPath = MaintenancePaths.StateFile + ".bak";

            if (TryLoad(MaintenancePaths.StateFile, out MaintenanceConfiguration configuration))
                return configuration;

            if (TryLoad(backupPath, out configuration))
            {
                MaintenanceLog.Warn("Maintenance state was recovered from the backup file.");
                // Rewrites the main file from the recovered copy so the next load does not need
                // the backup.
                configuration.Save();
                return configuration;
            }

            return null;
        }

        /// <summary>
        /// Throws SystemConfigurationException on any failure, and in that case the existing state
        /// file is left as it was.
        /// </summary>
        public void Save()
        {
            string temporaryPath = MaintenancePaths.StateFile + ".tmp";
            string backupPath = MaintenancePaths.StateFile + ".bak";
            try
            {
                Directory.CreateDirectory(MaintenancePaths.RootDirectory);
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    WriteJson(stream);
                    // Flushes to disk before the swap so the replaced file never points to data
                    // that is still buffered.
                    stream.Flush(true);
                }

                // File.Replace moves the temp file over the state file and renames the old state
                // file to ".bak". A first save has nothing to replace, so it moves the temp file
                // instead.
                if (File.Exists(MaintenancePaths.StateFile))
                    File.Replace(temporaryPath, MaintenancePaths.StateFile, backupPath, true);
                else
                    File.Move(temporaryPath, MaintenancePaths.StateFile);
            }
            catch (Exception exception)
            {
                TryDelete(temporaryPath);
                throw new SystemConfigurationException("Cannot save the SyviVel maintenance state.", exception);
            }
        }

        internal void WriteJson(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            CreateSerializer().WriteObject(stream, this);
        }

        internal static MaintenanceConfiguration ReadJson(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            return (MaintenanceConfiguration)CreateSerializer().ReadObject(stream);
        }

        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(MaintenanceConfiguration));
        }

        /// <summary>
        /// Logs and returns false on any failure, including unreadable JSON, so Load can move on to
        /// the next candidate file.
        /// </summary>
        private static bool TryLoad(string path, out MaintenanceConfiguration configuration)
        {
            configuration = null;
            if (!File.Exists(path)) return false;

            try
            {
                using (FileStream stream = File.OpenRead(path))
                    configuration = ReadJson(stream);
                // A JSON literal null deserializes to null without an error, so it is turned into
                // an exception to share the same logging path.
                if (configuration == null)
                    throw new SerializationException("Maintenance state contains a null JSON value.");
                return true;
            }
            catch (Exception exception)
            {
                MaintenanceLog.Error("Cannot read maintenance state from " + path + ".", exception);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }

    internal static class MaintenanceLog
    {
        private static readonly object Sync = new object();
        private static string logPath;

        public static string LogPath
        {
            get { return logPath; }
        }

        public static void Initialize()
        {
            string rootDirectory = MaintenancePaths.RootDirectory;
            try
            {
                string logDirectory = Path.Combine(rootDirectory, "logs");
                Directory.CreateDirectory(logDirectory);
                // The daily file name is fixed when Initialize runs, so a long-running process
                // keeps writing to the file named for the day it started.
                logPath = Path.Combine(logDirectory, "maintenance-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
            }
            catch
            {
                // If the data directory cannot be created, logging falls back to a dated file in
                // the user's temp folder.
                logPath = Path.Combine(Path.GetTempPath(), "SyviVel-maintenance-" + DateTime.UtcNow.ToString("yyyyMMdd") + ".log");
            }

            Info("Maintenance host started; version=" + typeof(MaintenanceLog).Assembly.GetName().Version);
        }

        public static void Info(string message) { Write("INFO", message, null); }
        public static void Warn(string message) { Write("WARN", message, null); }
        public static void Error(string message, Exception exception) { Write("ERROR", message, exception); }

        /// <summary>
        /// Each entry is an ISO 8601 round-trip UTC time, the level and the message, followed by
        /// the exception text if there is one. The lock serializes appends from threads in this
        /// process, and every failure is swallowed so logging never throws.
        /// </summary>
        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                StringBuilder text = new StringBuilder()
                    .Append(DateTime.UtcNow.ToString("O")).Append(' ')
                    .Append(level).Append(' ')
                    .AppendLine(message ?? string.Empty);
                if (exception != null) text.AppendLine(exception.ToString());

                lock (Sync)
                    File.AppendAllText(logPath, text.ToString(), new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
