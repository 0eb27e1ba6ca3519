/*
 * Runs an endless polling loop that stops only when configuration is missing or configures neither
 * updates nor the marketplace. Each tick records a throttled heartbeat, refreshes the marketplace
 * catalog, and runs a scheduled update through MaintenanceApplication when updates are configured.
 * GetDelay then picks the sleep from the tick's exit code and freshly reloaded configuration. An
 * exception anywhere in a tick is logged, and the loop retries after five minutes.
 */
using System;
using System.IO;
using System.Threading;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Long-running local machine-wide worker that owns update polling and
    /// catalog refresh.
    /// </summary>
    internal sealed class MaintenanceAgent
    {
        private static readonly TimeSpan PendingPackagePollInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan OperationBusyRetryInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Heartbeats are saved at most once per interval, which limits status writes when the loop
        /// ticks every two seconds.
        /// </summary>
        private static readonly TimeSpan MinimumHeartbeatInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan UnexpectedFailureRetryInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Passed to both MaintenanceApplication and CommandLine.Parse on every scheduled update.
        /// </summary>
        private readonly bool hasEmbeddedPackage;

        /// <summary>Initializes a worker instance for this maintenance process.</summary>
        /// <param name="hasEmbeddedPackage">Whether this process owns an embedded maintenance package.</param>
        public MaintenanceAgent(bool hasEmbeddedPackage)
        {
            this.hasEmbeddedPackage = hasEmbeddedPackage;
        }

        /// <summary>Runs the agent until updates and catalog polling are disabled.</summary>
        /// <returns>Zero when the agent exits normally.</returns>
        public int Run()
        {
            MaintenanceLog.Info("SyviVel background update agent started.");

            while (true)
            {
                // This stays the delay if the tick throws before GetDelay assigns one.
                TimeSpan delay = UnexpectedFailureRetryInterval;

                try
                {
                    MaintenanceConfiguration configuration = MaintenanceConfiguration.Load();
                    // A null configuration is treated like a disabled one, and the loop exits with
                    // success.
                    if (configuration == null || !configuration.BackgroundAgentConfigured)
                    {
                        MaintenanceLog.Info(
                            "SyviVel background agent stopped because updates and Marketplace are disabled.");
                        return ExitCodes.Success;
                    }

                    RecordHeartbeat();
                    // Catalog failures are caught inside this call, so they never prevent the
                    // update step below.
                    RefreshMarketplaceCatalog(configuration);

                    MaintenanceResult result = configuration.UpdatesConfigured
                        ? new MaintenanceApplication(hasEmbeddedPackage)
                            .Run(CommandLine.Parse(new[] { "scheduled-update" }, hasEmbeddedPackage))
                        : new MaintenanceResult(ExitCodes.Success, "Marketplace catalog checked; SyviVel updates are disabled.", null);

                    // OperationInProgress is not warned about; GetDelay retries it after fifteen
                    // seconds instead.
                    if (result.ExitCode != ExitCodes.Success && result.ExitCode != ExitCodes.OperationInProgress)
                    {
                        MaintenanceLog.Warn("Background update agent: " + result.Message);
                    }

                    // Reloaded so the delay reflects any configuration written during this tick,
                    // such as a new pending package path.
                    configuration = MaintenanceConfiguration.Load();
                    delay = GetDelay(configuration, result.ExitCode);
                }
                catch (Exception exception)
                {
                    MaintenanceLog.Error("Background update agent tick failed unexpectedly.", exception);
                }

                Thread.Sleep(delay);
            }
        }

        /// <summary>
        /// Checks run in priority order. OperationInProgress gives 15 seconds even if a package is
        /// pending. Otherwise, an existing pending package file gives 2 seconds. Otherwise,
        /// EffectiveUpdateIntervalMinutes is used, for example 60 gives one hour. A null
        /// configuration gives DefaultUpdateIntervalMinutes.
        /// </summary>
        internal static TimeSpan GetDelay(MaintenanceConfiguration configuration, int exitCode)
        {
            if (exitCode == ExitCodes.OperationInProgress)
            {
                return OperationBusyRetryInterval;
            }

            if (!string.IsNullOrWhiteSpace(configuration?.PendingPackagePath)
                && File.Exists(configuration.PendingPackagePath))
            {
                return PendingPackagePollInterval;
            }

            return TimeSpan.FromMinutes(
                configuration?.EffectiveUpdateIntervalMinutes
                ?? MaintenanceConfiguration.DefaultUpdateIntervalMinutes);
        }

        private static void RecordHeartbeat()
        {
            MaintenanceRuntimeStatus status = MaintenanceRuntimeStatus.Load();
            DateTime now = DateTime.UtcNow;
            // Example: with the last heartbeat 40 seconds ago, nothing is saved; at 70 seconds the
            // timestamp is rewritten.
            if (status.LastAgentHeartbeatUtc.HasValue
                && now - status.LastAgentHeartbeatUtc.Value < MinimumHeartbeatInterval)
            {
                return;
            }

            status.LastAgentHeartbeatUtc = now;
            status.Save();
        }

        private static void RefreshMarketplaceCatalog(MaintenanceConfiguration configuration)
        {
            if (!configuration.MarketplaceConfigured)
            {
                return;
            }

            try
            {
                using (SecureUpdateClient client = new SecureUpdateClient())
                {
                    // Blocks this thread on the async download, with no cancellation or timeout
                    // supplied here.
                    MarketplaceCatalog catalog = client
                        .DownloadMarketplaceCatalogAsync(configuration, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                    MaintenanceLog.Info(
                        "Marketplace catalog was verified; entries="
                        + (catalog.Plugins == null ? 0 : catalog.Plugins.Count) + ".");
                }
            }
            catch (Exception exception)
            {
                // Only the message is logged, and the agent continues with the update step.
                MaintenanceLog.Warn("Marketplace catalog background refresh failed: " + exception.Message);
            }
        }
    }
}
