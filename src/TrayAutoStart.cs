/*
 * Registers the installed host to start with --tray at every sign-in through the machine-wide Run
 * key, then starts the tray at once unless Program.IsTrayRunning reports one. The executable must
 * exist first, or a FileNotFoundException is thrown before the registry is touched. The Run value
 * is written on every call, so repeated calls just overwrite it with the current path.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Starts the installed host's tray icon at every sign-in, and now when none is running.
    /// </summary>
    internal sealed class TrayAutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "SyviVel Maintenance Tray";

        public void EnsureStarted()
        {
            string executable = Path.GetFullPath(MaintenancePaths.InstalledHostExecutablePath);
            if (!File.Exists(executable))
                throw new FileNotFoundException("The installed maintenance host was not found.", executable);

            // The path is quoted so that spaces in it do not split the command at sign-in.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
                key.SetValue(ValueName, "\"" + executable + "\" --tray");

            if (Program.IsTrayRunning())
                return;
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "--tray",
                UseShellExecute = false
            })?.Dispose();
        }
    }
}
