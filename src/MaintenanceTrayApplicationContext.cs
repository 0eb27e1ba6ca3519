/*
 * Shows a tray icon that re-reads the maintenance state every 30 seconds and displays a single
 * status. It checks, in this order, for not installed, plugin missing, plugin invalid, pending
 * update, unconfirmed background agent, update available and ready, and the first match wins. Each
 * status carries a key, and a balloon appears only when a notifying status has a key different
 * from the last one recorded. The menu item or a double-click starts the installed host with
 * "--ui", and Close ends the tray loop and removes the icon.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace SyviVel.Maintenance
{
    internal sealed class MaintenanceTrayApplicationContext : ApplicationContext
    {
        private const int RefreshIntervalMilliseconds = 30000;

        private readonly MaintenanceUiText text = MaintenanceUiText.ForCurrentCulture();
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        /// <summary>
        /// This Windows Forms timer ticks on the UI thread, so each refresh, with its file reads
        /// and plugin inspection, runs there.
        /// </summary>
        private readonly Timer refreshTimer = new Timer();
        private readonly ToolStripMenuItem statusItem = new ToolStripMenuItem();
        /// <summary>
        /// Holds the key of the last status shown or recorded, and is used to suppress a balloon
        /// for the same status.
        /// </summary>
        private string notificationKey;

        public MaintenanceTrayApplicationContext()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem(text[UiString.WindowTitle]);
            openItem.Click += delegate { OpenMaintenance(); };

            statusItem.Enabled = false;

            ToolStripMenuItem exitItem = new ToolStripMenuItem(text[UiString.Close]);
            exitItem.Click += delegate { ExitThread(); };

            menu.Items.Add(openItem);
            menu.Items.Add(statusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = "SyviVel";
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += delegate { OpenMaintenance(); };

            refreshTimer.Interval = RefreshIntervalMilliseconds;
            refreshTimer.Tick += delegate { RefreshStatus(); };
            refreshTimer.Start();
            // Refreshes once right away so the icon reflects the state without waiting for the
            // first tick.
            RefreshStatus();
        }

        protected override void ExitThreadCore()
        {
            // The timer is stopped first so no tick can touch the icon after it is disposed.
            refreshTimer.Stop();
            refreshTimer.Dispose();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            base.ExitThreadCore();
        }

        private void RefreshStatus()
        {
            // Load may rewrite the state file from its backup, so this refresh can write to disk
            // as well as read it.
            MaintenanceConfiguration configuration = MaintenanceConfiguration.Load();
            if (configuration == null)
            {
                ApplyStatus(
                    "not-configured",
                    text[UiString.NotInstalled],
                    text[UiString.NotInstalled],
                    ToolTipIcon.Info,
                    SystemIcons.Application,
                    false);
                return;
            }

            PluginInstallationInspection inspection = new PluginInstallationInspector().Inspect(configuration);
            if (inspection.State == PluginInstallationState.Missing)
            {
                ApplyStatus(
                    "plugin-missing",
                    text[UiString.PluginMissing],
                    text[UiString.PluginMissing],
                    ToolTipIcon.Warning,
                    SystemIcons.Warning,
                    true);
                return;
            }

            if (inspection.State != PluginInstallationState.Installed)
            {
                ApplyStatus(
                    "plugin-invalid",
                    text[UiString.PluginInvalid],
                    text[UiString.PluginInvalid],
                    ToolTipIcon.Warning,
                    SystemIcons.Warning,
                    true);
                return;
            }

            // A pending package counts only while its file still exists. The key includes the
            // path, so a different package triggers a new balloon.
            if (!string.IsNullOrWhiteSpace(configuration.PendingPackagePath) &&
                File.Exists(configuration.PendingPackagePath))
            {
                ApplyStatus(
                    "pending-" + configuration.PendingPackagePath,
                    text[UiString.PendingUpdate],
                    text[UiString.PendingUpdate],
                    ToolTipIcon.Info,
                    SystemIcons.Information,
                    true);
                return;
            }

            // The heartbeat is checked only when updates or the marketplace are configured,
            // because otherwise no agent is expected to run.
            if (configuration.BackgroundAgentConfigured && !IsAgentHeartbeatFresh(configuration))
            {
                ApplyStatus(
                    "agent-not-confirmed",
                    text[UiString.UpdateAgentNotConfirmed],
                    text[UiString.UpdateAgentNotConfirmed],
                    ToolTipIcon.Warning,
                    SystemIcons.Warning,
                    true);
                return;
            }

            string availableVersion;
            // Uses the version last recorded in the state file and does not query the server.
            if (configuration.UpdatesConfigured &&
                TryGetNewerVersion(configuration, inspection.Version, out availableVersion))
            {
                string statusText = "SyviVel " + availableVersion;
                ApplyStatus(
                    "update-available-" + availableVersion,
                    statusText,
                    statusText,
                    ToolTipIcon.Info,
                    SystemIcons.Information,
                    true);
                return;
            }

            // The ready text falls back to plain "SyviVel" when the inspection reports no version.
            string readyText = string.IsNullOrWhiteSpace(inspection.Version)
                ? "SyviVel"
                : "SyviVel " + inspection.Version;
            ApplyStatus(
                "ready-" + readyText,
                readyText,
                readyText,
                ToolTipIcon.Info,
                SystemIcons.Application,
                false);
        }

        private void ApplyStatus(
            string key,
            string status,
            string balloonText,
            ToolTipIcon balloonIcon,
            Icon icon,
            bool notify)
        {
            statusItem.Text = status;
            notifyIcon.Icon = icon;
            // Tooltip text is cut to 63 characters so a long status cannot exceed the length this
            // code allows for NotifyIcon.Text.
            notifyIcon.Text = Truncate("SyviVel: " + status, 63);

            // A notifying status shows a balloon only when its key changes, and a quiet status
            // records its key without a balloon. For example, plugin-missing, then plugin-missing,
            // then ready, then plugin-missing shows two balloons.
            if (notify && !string.Equals(notificationKey, key, StringComparison.Ordinal))
            {
                notificationKey = key;
                notifyIcon.ShowBalloonTip(5000, "SyviVel", balloonText, balloonIcon);
            }
            else if (!notify)
            {
                notificationKey = key;
            }
        }

        private static bool IsAgentHeartbeatFresh(MaintenanceConfiguration configuration)
        {
            MaintenanceRuntimeStatus status = MaintenanceRuntimeStatus.Load();
            if (!status.LastAgentHeartbeatUtc.HasValue)
                return false;

            // The tolerance is twice the effective interval but at least 10 minutes: a 30-minute
            // interval allows 60 minutes, and a 5-minute interval allows 10.
            TimeSpan tolerance = TimeSpan.FromMinutes(
                Math.Max(10, configuration.EffectiveUpdateIntervalMinutes * 2));
            return DateTime.UtcNow - status.LastAgentHeartbeatUtc.Value <= tolerance;
        }

        /// <summary>
        /// Returns false if either version fails to parse. Version treats missing parts as lower,
        /// so "1.2.0" is newer than "1.2". For example, installed "1.2.3" with available "1.3"
        /// returns true and yields "1.3".
        /// </summary>
        private static bool TryGetNewerVersion(
            MaintenanceConfiguration configuration,
            string installedVersion,
            out string availableVersion)
        {
            availableVersion = null;
            Version installed;
            Version available;
            if (!Version.TryParse(installedVersion, out installed) ||
                !Version.TryParse(configuration.LastKnownAvailableVersion, out available) ||
                available <= installed)
            {
                return false;
            }

            availableVersion = available.ToString();
            return true;
        }

        private static string Truncate(string value, int length)
        {
            // Null and short strings pass through unchanged.
            return !string.IsNullOrEmpty(value) && value.Length > length
                ? value.Substring(0, length)
                : value;
        }

        /// <summary>
        /// Does nothing when the installed executable is absent, and a failure to start it is
        /// logged rather than shown to the user.
        /// </summary>
        private void OpenMaintenance()
        {
            string executable = MaintenancePaths.InstalledHostExecutablePath;
            if (!File.Exists(executable)) return;

            try
            {
                // With UseShellExecute, Process.Start may return null, so the handle is disposed
                // only when one is returned.
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "--ui",
                    UseShellExecute = true
                })?.Dispose();
            }
            catch (Exception exception)
            {
                MaintenanceLog.Warn(
                    "Cannot open the SyviVel maintenance window from the tray: " +
                    exception.Message);
            }
        }
    }
}
