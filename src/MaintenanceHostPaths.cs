/*
 * Fixes where the host keeps its data and where its installed executable sits, and provides a
 * cross-process exclusive lock built on a file opened with FileShare.None. TryAcquire polls every
 * 100 ms until it can open the lock file or the timeout passes, then writes the owner's process id
 * and the time into it. The lock lasts only as long as the returned object's stream stays open, so
 * callers release it by disposing that object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace SyviVel.Maintenance
{
    internal static class MaintenancePaths
    {
        /// <summary>
        /// Data lives under the machine-wide application data folder, which is shared by all users,
        /// and every other data path below is built from this root.
        /// </summary>
        public static readonly string RootDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SyviVel", "Maintenance");

        public static readonly string StateFile = Path.Combine(RootDirectory, "state.json");
        public static readonly string RuntimeStatusFile = Path.Combine(RootDirectory, "runtime-status.json");
        public static readonly string OperationLockFile = Path.Combine(RootDirectory, "operation.lock");
        public static readonly string PackagesDirectory = Path.Combine(RootDirectory, "packages");
        /// <summary>
        /// The installed copy lives under Program Files and is kept separate from the data root.
        /// </summary>
        public static readonly string InstalledHostDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "SyviVel", "Maintenance");
        public static readonly string InstalledHostExecutablePath = Path.Combine(
            InstalledHostDirectory, "SyviVel.Maintenance.exe");
    }

    internal sealed class MaintenanceOperationLock : IDisposable
    {
        private readonly FileStream stream;

        private MaintenanceOperationLock(FileStream stream)
        {
            this.stream = stream;
        }

        public static MaintenanceOperationLock TryAcquire(TimeSpan timeout)
        {
            return TryAcquire(MaintenancePaths.OperationLockFile, timeout);
        }

        /// <summary>
        /// Returns null when the timeout passes, and rethrows any error that is not an IOException
        /// at once.
        /// </summary>
        internal static MaintenanceOperationLock TryAcquire(string lockFile, TimeSpan timeout)
        {
            if (string.IsNullOrWhiteSpace(lockFile)) throw new ArgumentNullException("lockFile");

            string fullPath = Path.GetFullPath(lockFile);
            string directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("The operation lock path has no parent directory.", "lockFile");
            Directory.CreateDirectory(directory);

            Stopwatch elapsed = Stopwatch.StartNew();
            while (true)
            {
                FileStream stream = null;
                try
                {
                    // FileShare.None makes this open fail with an IOException while any other
                    // handle holds the file, whether in this process or another, and that failure
                    // is the signal that the lock is busy.
                    stream = new FileStream(
                        fullPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                    // The file is reused rather than deleted, so the previous owner's text is
                    // cleared before the new one is written.
                    stream.SetLength(0);
                    // leaveOpen is true so that disposing the writer does not close the stream
                    // that holds the lock.
                    using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8, 1024, true))
                    {
                        writer.Write("pid=" + Process.GetCurrentProcess().Id + "; utc=" +
                                     DateTime.UtcNow.ToString("O"));
                        writer.Flush();
                    }
                    stream.Flush(true);
                    return new MaintenanceOperationLock(stream);
                }
                catch (IOException)
                {
                    if (stream != null) stream.Dispose();
                    // The timeout is checked only after a failed attempt, so even a zero timeout
                    // tries once; a one-second timeout allows about ten attempts.
                    if (elapsed.Elapsed >= timeout) return null;
                    System.Threading.Thread.Sleep(100);
                }
                catch
                {
                    // Other errors, such as a denied access, are not retried.
                    if (stream != null) stream.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Closing the stream releases the lock, while the file and its owner text stay on disk.
        /// </summary>
        public void Dispose()
        {
            stream.Dispose();
        }
    }

    internal sealed class MaintenanceOperationBusyException : Exception
    {
        public MaintenanceOperationBusyException(string message)
            : base(message)
        {
        }
    }
}
