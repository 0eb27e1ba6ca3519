/*
 * Keeps two timestamps, the agent heartbeat and the last plugin-catalog check, in a runtime status
 * JSON file separate from the configuration. It uses the same temp-file swap and backup fallback,
 * but it never fails loudly. Load always returns an object: if neither the main file nor the
 * backup reads, it returns an empty status with both times null. Save logs a warning instead of
 * throwing, so a failed write leaves the previous file in place and loses only the newest
 * timestamps.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SyviVel.Maintenance
{
    [DataContract]
    internal sealed class MaintenanceRuntimeStatus
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public DateTime? LastAgentHeartbeatUtc { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public DateTime? LastPluginCatalogCheckUtc { get; set; }

        /// <summary>
        /// Both times are normalized on write and on read, so callers only ever see UTC or null.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            LastAgentHeartbeatUtc = NormalizeUtc(LastAgentHeartbeatUtc);
            LastPluginCatalogCheckUtc = NormalizeUtc(LastPluginCatalogCheckUtc);
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            LastAgentHeartbeatUtc = NormalizeUtc(LastAgentHeartbeatUtc);
            LastPluginCatalogCheckUtc = NormalizeUtc(LastPluginCatalogCheckUtc);
        }

        /// <summary>
        /// Applies the same rule as the configuration: values within a day of the DateTime limits
        /// become null, and other times are converted to UTC.
        /// </summary>
        private static DateTime? NormalizeUtc(DateTime? value)
        {
            if (!value.HasValue)
                return null;

            DateTime utc = value.Value;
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
        /// Unlike the configuration loader, this does not rewrite the main file after reading the
        /// backup.
        /// </summary>
        public static MaintenanceRuntimeStatus Load()
        {
            string backupPath = MaintenancePaths.RuntimeStatusFile + ".bak";
            MaintenanceRuntimeStatus status;
            if (TryLoad(MaintenancePaths.RuntimeStatusFile, out status))
                return status;
            if (TryLoad(backupPath, out status))
                return status;
            return new MaintenanceRuntimeStatus();
        }

        public void Save()
        {
            string temporaryPath = MaintenancePaths.RuntimeStatusFile + ".tmp";
            string backupPath = MaintenancePaths.RuntimeStatusFile + ".bak";
            try
            {
                Directory.CreateDirectory(MaintenancePaths.RootDirectory);
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    CreateSerializer().WriteObject(stream, this);
                    stream.Flush(true);
                }
                // On replace the previous status becomes ".bak"; a first save has nothing to
                // replace, so it moves the file instead.
                if (File.Exists(MaintenancePaths.RuntimeStatusFile))
                    File.Replace(temporaryPath, MaintenancePaths.RuntimeStatusFile, backupPath, true);
                else
                    File.Move(temporaryPath, MaintenancePaths.RuntimeStatusFile);
            }
            catch (Exception exception)
            {
                TryDelete(temporaryPath);
                MaintenanceLog.Warn("Cannot save the maintenance runtime status: " + exception.Message);
            }
        }

        private static DataContractJsonSerializer CreateSerializer()
        {
            return new DataContractJsonSerializer(typeof(MaintenanceRuntimeStatus));
        }

        private static bool TryLoad(string path, out MaintenanceRuntimeStatus status)
        {
            status = null;
            if (!File.Exists(path)) return false;

            try
            {
                using (FileStream stream = File.OpenRead(path))
                    status = (MaintenanceRuntimeStatus)CreateSerializer().ReadObject(stream);
                // A JSON null returns false without logging, and the loader then moves on to the
                // backup.
                return status != null;
            }
            catch (Exception exception)
            {
                MaintenanceLog.Warn(
                    "Cannot read maintenance runtime status from " + path + ": " + exception.Message);
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
