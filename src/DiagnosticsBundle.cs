using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// One zip for support: the maintenance logs, state.json and runtime-status.json.
    /// </summary>
    internal static class DiagnosticsBundle
    {
        public static string Export(string folder)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(Path.GetFullPath(folder), "SyviVel-diagnostics-"
                + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");
            if (File.Exists(path))
                path = Path.ChangeExtension(path, null) + "-" + Guid.NewGuid().ToString("N") + ".zip";

            string logDirectory = Path.GetDirectoryName(MaintenanceLog.LogPath ?? string.Empty);
            // The maintenance logs' own pattern: the log's name with any day in place of its date
            // (yyyyMMdd.log), so other logs in a shared folder such as temp stay out.
            string logName = Path.GetFileName(MaintenanceLog.LogPath ?? string.Empty);
            string logPattern = logName.Substring(0, Math.Max(0, logName.Length - "yyyyMMdd.log".Length)) + "*.log";
            var files = (Directory.Exists(logDirectory) ? Directory.GetFiles(logDirectory, logPattern) : new string[0])
                .Concat(new[] { MaintenancePaths.StateFile, MaintenancePaths.RuntimeStatusFile })
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    // Shared read lets a log that this or another process is appending to be copied.
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (Stream target = archive.CreateEntry(Path.GetFileName(file)).Open())
                        source.CopyTo(target);
                }
            }
            return path;
        }
    }
}
