/*
 * Carries out the plugin's maintenance commands: install from a package, online install, repair,
 * signed update, rollback, status and package verification. Each command returns an exit code and
 * a message. Run holds a cross-process operation lock while RunExclusive dispatches the command
 * and turns each known exception type into its own exit code. Install and Repair set the HTTP URL
 * reservation for the POS user's SID and a firewall rule for the package's port, deploy the
 * maintenance host, merge update and marketplace channel settings, save the configuration, and
 * then reconcile the scheduled task and tray auto-start. Updates are staged first and applied only
 * when no Front process is running. The saved configuration (plugin directory, version, backup,
 * pending package) is the state that every command shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;

namespace SyviVel.Maintenance
{
    internal sealed class MaintenanceApplication
    {
        /// <summary>
        /// Manifest resource name looked up in the executing assembly by ExtractEmbeddedPackage; a
        /// missing resource is reported as a package validation failure.
        /// </summary>
        private const string EmbeddedPackageResource = "SyviVel.Plugin.zip";
        /// <summary>
        /// Install and Repair pass this same name, so both commands ensure one shared rule rather
        /// than creating a second one.
        /// </summary>
        private const string FirewallRuleName = "SyviVel Local API";
        /// <summary>
        /// Supplied by the caller; when false, InspectEmbeddedPackage returns null and Install
        /// requires an explicit --package.
        /// </summary>
        private readonly bool hasEmbeddedPackage;
        /// <summary>
        /// May be null: every use goes through null-conditional access or is guarded by
        /// OnlineInstallationAvailable first.
        /// </summary>
        private readonly OnlineChannelCatalog onlineChannels;

        private readonly FrontInstallationLocator installationLocator = new FrontInstallationLocator();
        private readonly PluginInstaller installer = new PluginInstaller();
        private readonly PluginInstallationInspector installationInspector =
            new PluginInstallationInspector();

        public MaintenanceApplication(bool hasEmbeddedPackage)
        {
            this.hasEmbeddedPackage = hasEmbeddedPackage;
            // Loaded once per instance, so every online command on this instance sees the same
            // channel catalog.
            onlineChannels = OnlineChannelCatalog.LoadOptional();
        }

        internal bool OnlineInstallationAvailable =>
            onlineChannels?.Channels?.Count > 0;

        internal IReadOnlyList<string> OnlineApiVersions =>
            onlineChannels?.SupportedApiVersions ?? Array.Empty<string>();

        internal string DetectFrontApiVersion()
        {
            // Only a failed installation lookup is downgraded to a null result with a warning; any
            // other exception from detection reaches the caller.
            try
            {
                return FrontApiDetector.Detect(
                    installationLocator.ResolvePluginsDirectory(null));
            }
            catch (InstallationNotFoundException ex)
            {
                MaintenanceLog.Warn(
                    "Front API auto-detection was not conclusive: " + ex.Message);
                return null;
            }
        }

        internal string ResolvePluginsDirectory(
            MaintenanceConfiguration configuration = null)
        {
            // The saved PluginDirectory is the plugin's own folder, so its parent is the plugins
            // directory, e.g. a saved path ending in Plugins\MyPlugin yields the folder that ends
            // in Plugins.
            string configured = configuration?.PluginDirectory;

            if (!string.IsNullOrWhiteSpace(configured))
            {
                try
                {
                    string pluginsDirectory = Directory
                        .GetParent(configured)
                        ?.FullName;

                    // A parent that no longer exists is ignored, and the lookup falls back to
                    // locating the Front installation.
                    if (!string.IsNullOrWhiteSpace(pluginsDirectory)
                        && Directory.Exists(pluginsDirectory))
                    {
                        return pluginsDirectory;
                    }
                }
                catch (ArgumentException)
                {
                    // Fall through to the Front installation lookup below.
                }
            }

            try
            {
                // Null is returned when neither source gives a directory, so callers must handle a
                // missing result rather than an exception.
                return installationLocator.ResolvePluginsDirectory(null);
            }
            catch (InstallationNotFoundException)
            {
                return null;
            }
        }

        internal PluginPackage InspectEmbeddedPackage()
        {
            if (!hasEmbeddedPackage)
            {
                return null;
            }

            // The temporary copy is removed in the finally block even when Inspect throws, so
            // inspection leaves no zip behind in the temp folder.
            string packagePath = ExtractEmbeddedPackage();

            try
            {
                return PluginPackage.Inspect(packagePath);
            }
            finally
            {
                TryDeleteFile(packagePath);
            }
        }

        internal PluginInstallationInspection InspectInstallation(
            MaintenanceConfiguration configuration = null)
        {
            // When no configuration is passed, the saved one is loaded, so callers can inspect the
            // current installation without loading it themselves.
            return installationInspector.Inspect(
                configuration ?? MaintenanceConfiguration.Load());
        }

        public MaintenanceResult Run(CommandLine commandLine)
        {
            using MaintenanceOperationLock operationLock =
                MaintenanceOperationLock.TryAcquire(TimeSpan.FromSeconds(3));

            if (operationLock == null)
            {
                return new MaintenanceResult(
                    ExitCodes.OperationInProgress,
                    "Another SyviVel maintenance operation is already running.");
            }

            // Every command, including read-only ones such as status and help, runs while the lock
            // is held.
            return RunExclusive(commandLine);
        }

        private MaintenanceResult RunExclusive(CommandLine commandLine)
        {
            try
            {
                switch (commandLine.Command)
                {
                    case "install":
                        return Install(commandLine);
                    case "install-online":
                        return Install(commandLine, downloadOnline: true);
                    case "repair":
                        return Repair(commandLine);
                    case "update":
                    case "scheduled-update":
                        // Both names share one path; the flag only changes the exit code returned
                        // when updates are not configured.
                        return Update(commandLine.Command == "scheduled-update");
                    case "background-agent":
                        // This command is refused here because the background agent is started by
                        // the executable host.
                        return new MaintenanceResult(
                            ExitCodes.InvalidArguments,
                            "The background update agent must be started by the executable host.");
                    case "status":
                        return Status();
                    case "rollback":
                        return Rollback();
                    case "verify-package":
                        return VerifyPackage(commandLine);
                    case "help":
                        return Help();
                    default:
                        throw new CommandLineException($"Unknown command: {commandLine.Command}");
                }
            }
            catch (PackageValidationException ex)
            {
                MaintenanceLog.Error("Plugin package validation failed.", ex);
                return new MaintenanceResult(ExitCodes.PackageValidationFailed, ex.Message);
            }
            catch (InstallationNotFoundException ex)
            {
                MaintenanceLog.Error("Front installation was not found.", ex);
                return new MaintenanceResult(ExitCodes.InstallationNotFound, ex.Message);
            }
            catch (FrontRunningException ex)
            {
                MaintenanceLog.Warn(ex.Message);
                return new MaintenanceResult(ExitCodes.FrontIsRunning, ex.Message);
            }
            catch (UrlReservationConflictException ex)
            {
                MaintenanceLog.Warn(
                    $"{ex.Message} Existing SDDL: {ex.ExistingSddl}; requested SDDL: {ex.RequestedSddl}.");
                // Unlike the other handlers, this result also carries the exception, so the caller
                // can reach the existing and requested SDDL strings.
                return new MaintenanceResult(ExitCodes.UrlReservationConflict, ex.Message, ex);
            }
            catch (SystemConfigurationException ex)
            {
                MaintenanceLog.Error("Windows configuration failed.", ex);
                return new MaintenanceResult(ExitCodes.SystemConfigurationFailed, ex.Message);
            }
            catch (UpdateSecurityException ex)
            {
                MaintenanceLog.Error("Secure update validation failed.", ex);
                return new MaintenanceResult(ExitCodes.UpdateFailed, ex.Message);
            }
            catch (Exception ex)
            {
                MaintenanceLog.Error("An unexpected maintenance failure occurred.", ex);
                return new MaintenanceResult(ExitCodes.UnhandledFailure, ex.Message);
            }
        }

        private MaintenanceResult Install(
            CommandLine commandLine,
            bool downloadOnline = false)
        {
            // Only a zip extracted from the embedded resource is tracked here, because that is the
            // only file the finally block deletes.
            string extractedPackage = null;
            MaintenanceConfiguration onlineChannel = null;

            try
            {
                string packagePath = commandLine.Get("package");

                if (downloadOnline)
                {
                    if (!OnlineInstallationAvailable)
                    {
                        throw new UpdateSecurityException(
                            "Online installation is not configured in this setup.");
                    }

                    // Front must already be stopped before anything is downloaded. It is checked
                    // again before files are written, because it may have started during the
                    // download.
                    EnsureFrontStopped();
                    // For online installs --api is mandatory and selects the channel; the result
                    // is also passed on as the online defaults for
                    // ApplyInstallationChannelConfiguration.
                    onlineChannel = onlineChannels.CreateConfiguration(
                        commandLine.Require("api"));

                    using SecureUpdateClient client = new SecureUpdateClient();
                    // Blocks on the asynchronous download. GetAwaiter().GetResult() rethrows the
                    // original exception rather than an AggregateException, so RunExclusive's
                    // typed catch blocks still match.
                    SecureUpdateResult downloaded = client
                        .DownloadLatestPackageAsync(
                            onlineChannel,
                            CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();

                    packagePath = downloaded.PackagePath;
                }
                else if (string.IsNullOrWhiteSpace(packagePath))
                {
                    if (!hasEmbeddedPackage)
                    {
                        throw new CommandLineException(
                            "install requires --package when no package is embedded.");
                    }

                    extractedPackage = ExtractEmbeddedPackage();
                    packagePath = extractedPackage;
                }

                PluginPackage package = PluginPackage.Inspect(packagePath);

                string requestedApiVersion = commandLine.Get("api");

                // The comparison ignores case, so --api v8 accepts a V8 package. With --api v7 and
                // a V8 package, the message reads "Expected V7, but the package is V8."
                if (!string.IsNullOrWhiteSpace(requestedApiVersion)
                    && !string.Equals(
                        requestedApiVersion,
                        package.ApiVersion,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new PackageValidationException(
                        $"Expected {requestedApiVersion.ToUpperInvariant()}, " +
                        $"but the package is {package.ApiVersion}.");
                }

                EnsureFrontStopped();

                string pluginsDirectory = installationLocator.ResolvePluginsDirectory(
                    commandLine.Get("plugins-directory"));

                // A corrupt saved configuration is treated as absent, so reinstalling can recover
                // from it; it is still passed on for its backup and channel settings.
                MaintenanceConfiguration previousConfiguration =
                    TryLoadConfiguration();

                // Also writes the known backup into previousConfiguration in memory; that object
                // is never saved, and the new configuration records the installer's backup
                // directory instead.
                string knownBackup =
                    MigrateLegacyPluginCopies(pluginsDirectory, previousConfiguration);

                // An explicit --pos-user is resolved to a SID, otherwise the resolver is called
                // with null; the SID is granted the URL reservation below.
                SecurityIdentifier posUser = ActiveConsoleUser.ResolveSid(
                    commandLine.Get("pos-user"));

                string urlReservation = BuildPrefix(package.HttpPort);
                string urlReservationSddl = BuildSddl(posUser.Value);

                // The reservation and firewall rule are put in place before any plugin files are
                // written. --replace-url-reservation is passed through so that a conflicting
                // existing reservation can be replaced.
                new WindowsHttpReservation().Ensure(
                    urlReservation,
                    urlReservationSddl,
                    commandLine.Has("replace-url-reservation"));
                new WindowsFirewall().EnsureLocalSubnetRule(
                    FirewallRuleName,
                    package.HttpPort);

                InstallationResult installation = installer.Install(
                    package,
                    pluginsDirectory);

                // The maintenance host is deployed into the newly installed plugin folder, which
                // may differ from the previous one.
                installer.DeployMaintenanceHost(installation.PluginDirectory);

                MaintenanceConfiguration configuration = new MaintenanceConfiguration
                {
                    ApiVersion = package.ApiVersion,
                    ModuleId = package.ModuleId,
                    PluginDirectory = installation.PluginDirectory,
                    InstalledVersion = installation.Version,
                    HttpPort = package.HttpPort,
                    UrlReservation = urlReservation,
                    UrlReservationSddl = urlReservationSddl,
                    PosUserSid = posUser.Value,
                    LastBackupDirectory = installation.BackupDirectory
                };
                // Inherited and online channel settings are applied first, so
                // ConfigureUpdateChannel can then override them with explicit command-line
                // options.
                ApplyInstallationChannelConfiguration(
                    configuration,
                    previousConfiguration,
                    onlineChannel);

                ConfigureUpdateChannel(commandLine, configuration);
                // Saved before the scheduled task and tray are configured, and before the stale
                // backup is deleted, so the new backup directory is on disk first.
                configuration.Save();
                ConfigureScheduledUpdates(configuration);
                ConfigureTrayApplication();
                // knownBackup, from the legacy migration, is passed along with the new backup so
                // the installer can tell which backups it must keep.
                installer.DeleteStaleBackup(
                    installation.PluginDirectory,
                    installation.BackupDirectory,
                    knownBackup);

                return new MaintenanceResult(
                    ExitCodes.Success,
                    $"SyviVel {package.ApiVersion} {installation.Version} installed successfully. Start Syrve/iiko Front when ready.");
            }
            finally
            {
                // Runs on success and on failure; TryDeleteFile ignores a null path, which covers
                // the online and explicit-package cases.
                TryDeleteFile(extractedPackage);
            }
        }

        /// <summary>
        /// Fills the update, marketplace and interval settings of a new configuration. Precedence
        /// is an explicit disable, then previously configured values, then the online channel
        /// defaults. For a fresh install with no online channel, both URLs and the certificate end
        /// up null and HTTP updates are off.
        /// </summary>
        internal static void ApplyInstallationChannelConfiguration(
            MaintenanceConfiguration target,
            MaintenanceConfiguration previous,
            MaintenanceConfiguration online)
        {
            // previous and online may both be null; only target is required.
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            target.UpdatesExplicitlyDisabled =
                previous?.UpdatesExplicitlyDisabled == true;
            target.MarketplaceExplicitlyDisabled =
                previous?.MarketplaceExplicitlyDisabled == true;

            if (target.UpdatesExplicitlyDisabled)
            {
                // The explicit disable flag protects against a later refresh;
                // the initial installation itself must not enable updates.
                target.UpdateManifestUrl = null;
                target.UpdateCertificateBase64 = null;
                target.AllowHttpUpdates = false;
            }
            else if (previous?.UpdatesConfigured == true)
            {
                // An existing update channel is kept as it is, including its pinned certificate
                // and HTTP permission, rather than being replaced by the online defaults.
                target.UpdateManifestUrl = previous.UpdateManifestUrl;
                target.UpdateCertificateBase64 = previous.UpdateCertificateBase64;
                target.AllowHttpUpdates = previous.AllowHttpUpdates;
            }
            else
            {
                target.UpdateManifestUrl = online?.UpdateManifestUrl;
                target.UpdateCertificateBase64 = online?.UpdateCertificateBase64;
                // With no online channel, AllowHttpUpdates becomes false instead of null.
                target.AllowHttpUpdates = online?.AllowHttpUpdates == true;
            }

            if (target.MarketplaceExplicitlyDisabled)
            {
                target.PluginCatalogUrl = null;
            }
            else if (previous?.MarketplaceConfigured == true
                     && string.Equals(
                         previous.UpdateCertificateBase64,
                         target.UpdateCertificateBase64,
                         StringComparison.Ordinal))
            {
                target.PluginCatalogUrl = previous.PluginCatalogUrl;
            }
            else
            {
                target.PluginCatalogUrl = null;
                AdoptEmbeddedMarketplaceCatalogIfSafe(target, online);
            }

            // The previous effective interval is kept; the default applies only when there is no
            // previous configuration.
            target.UpdateIntervalMinutes =
                previous?.EffectiveUpdateIntervalMinutes
                ?? MaintenanceConfiguration.DefaultUpdateIntervalMinutes;
        }

        // The catalog of the embedded online channel is adopted only as a
        // first choice: it never overrides a configured or explicitly disabled
        // catalog, and a different pinned signing certificate is refused.
        private static void AdoptEmbeddedMarketplaceCatalogIfSafe(
            MaintenanceConfiguration configuration,
            MaintenanceConfiguration embeddedChannel)
        {
            // Any catalog that is already set or explicitly disabled is left untouched.
            if (configuration.MarketplaceConfigured
                || configuration.MarketplaceExplicitlyDisabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(embeddedChannel?.PluginCatalogUrl))
            {
                return;
            }

            // An ordinal string comparison; string.Equals treats two null certificates as equal.
            if (!string.Equals(
                    configuration.UpdateCertificateBase64,
                    embeddedChannel.UpdateCertificateBase64,
                    StringComparison.Ordinal))
            {
                return;
            }

            configuration.PluginCatalogUrl = embeddedChannel.PluginCatalogUrl;
        }

        private MaintenanceResult Repair(CommandLine commandLine)
        {
            MaintenanceConfiguration configuration =
                RequireConfiguration();

            // SID precedence: --pos-user when given, then the saved SID, then the resolver called
            // with null when the saved SID is blank.
            string posUser = string.IsNullOrWhiteSpace(commandLine.Get("pos-user"))
                ? configuration.PosUserSid
                : ActiveConsoleUser.ResolveSid(commandLine.Get("pos-user")).Value;

            if (string.IsNullOrWhiteSpace(posUser))
            {
                posUser = ActiveConsoleUser.ResolveSid(null).Value;
            }

            // The prefix is rebuilt from the saved port, so Repair never changes the port.
            string urlReservation = BuildPrefix(configuration.HttpPort);
            string sddl = BuildSddl(posUser);

            new WindowsHttpReservation().Ensure(
                urlReservation,
                sddl,
                commandLine.Has("replace-url-reservation"));
            new WindowsFirewall().EnsureLocalSubnetRule(
                FirewallRuleName,
                configuration.HttpPort);

            // Checked only after the reservation and firewall rule are applied. Repair loads the
            // configuration without inspecting the plugin, so this is its only installation check.
            if (!Directory.Exists(configuration.PluginDirectory))
            {
                throw new InstallationNotFoundException(
                    "The configured SyviVel plugin directory does not exist.");
            }

            installer.DeployMaintenanceHost(configuration.PluginDirectory);

            // Repair refreshes the reservation, SDDL, SID and channel settings in memory, and they
            // are persisted only by the Save below. An exception before Save leaves the saved file
            // unchanged.
            configuration.UrlReservation = urlReservation;
            configuration.UrlReservationSddl = sddl;
            configuration.PosUserSid = posUser;
            ConfigureUpdateChannel(commandLine, configuration);
            configuration.Save();
            ConfigureScheduledUpdates(configuration);
            ConfigureTrayApplication();

            return new MaintenanceResult(
                ExitCodes.Success,
                "SyviVel URL reservation, firewall rule, maintenance host, and update task were repaired successfully.");
        }

        private MaintenanceResult Update(bool scheduled)
        {
            // Also reconciles a saved version that differs from the installed assembly, and fails
            // if the plugin is missing or invalid.
            MaintenanceConfiguration configuration =
                RequireInstalledConfiguration();

            if (!configuration.UpdatesConfigured)
            {
                string message = "Signed updates are disabled because no update manifest and pinned certificate are configured.";

                // A scheduled run treats disabled updates as success, so the scheduled task does
                // not report failures; a manual update reports them as an update failure.
                return new MaintenanceResult(
                    scheduled ? ExitCodes.Success : ExitCodes.UpdateFailed,
                    message);
            }

            // An already staged package is applied instead of checking again; a recorded path
            // whose file no longer exists is ignored, and the check runs as usual.
            if (!string.IsNullOrWhiteSpace(configuration.PendingPackagePath)
                && File.Exists(configuration.PendingPackagePath))
            {
                MaintenanceResult completed = TryApplyPendingPackage(
                    configuration);

                // A null result means Front is still running, so the package stays staged.
                if (completed != null)
                {
                    return completed;
                }

                return new MaintenanceResult(
                    ExitCodes.Success,
                    "A verified SyviVel update is staged and will be installed after Front is stopped.");
            }

            UpdateCheckResult result;

            using (SecureUpdateClient client = new SecureUpdateClient())
            {
                // Blocks until the check and staging finish; the client is disposed before the
                // staged package is applied.
                result = client
                    .CheckAndStageAsync(
                        configuration,
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }

            if (!result.UpdateAvailable)
            {
                return new MaintenanceResult(
                    ExitCodes.Success,
                    $"SyviVel is up to date ({configuration.InstalledVersion}).");
            }

            // TryApplyPendingPackage reads configuration.PendingPackagePath, so this relies on the
            // staging call having recorded the staged file there.
            return TryApplyPendingPackage(configuration)
                   ?? new MaintenanceResult(
                       ExitCodes.Success,
                       $"SyviVel {result.Version} was downloaded and will be installed after Front is stopped.");
        }

        /// <summary>
        /// Returns null when Front is running and leaves the package staged; otherwise it installs
        /// the staged package and returns a success result. Mismatches and installation errors are
        /// thrown.
        /// </summary>
        private MaintenanceResult TryApplyPendingPackage(
            MaintenanceConfiguration configuration)
        {
            IReadOnlyList<string> running =
                FrontProcessGuard.GetRunningProcesses();

            if (running.Count > 0)
            {
                MaintenanceLog.Info(
                    "Update remains staged because Front is running: " +
                    string.Join(", ", running));

                return null;
            }

            PluginPackage package = PluginPackage.Inspect(
                configuration.PendingPackagePath);

            // The staged package must keep the installed API version (case-insensitive), module ID
            // and HTTP port. A different port would no longer match the URL reservation and
            // firewall rule set up at install.
            if (!string.Equals(
                    package.ApiVersion,
                    configuration.ApiVersion,
                    StringComparison.OrdinalIgnoreCase)
                || package.ModuleId != configuration.ModuleId
                || package.HttpPort != configuration.HttpPort)
            {
                throw new UpdateSecurityException(
                    "The staged package does not match the installed plugin configuration.");
            }

            // The plugins directory is the parent of the saved plugin folder; GetParent returns
            // null for a root path, which is rejected below.
            string pluginsDirectory = Directory
                .GetParent(configuration.PluginDirectory)
                ?.FullName;

            if (string.IsNullOrWhiteSpace(pluginsDirectory))
            {
                throw new InstallationNotFoundException(
                    "The configured plugins directory is invalid.");
            }

            string knownBackup = MigrateLegacyPluginCopies(pluginsDirectory, configuration);

            InstallationResult installation = installer.Install(
                package,
                pluginsDirectory);

            installer.DeployMaintenanceHost(installation.PluginDirectory);

            configuration.PluginDirectory = installation.PluginDirectory;
            configuration.InstalledVersion = installation.Version;
            configuration.LastBackupDirectory = installation.BackupDirectory;
            // The pending path is cleared and saved only after a successful install; if the
            // install throws, the staged path remains for the next run.
            configuration.PendingPackagePath = null;
            configuration.Save();
            installer.DeleteStaleBackup(
                installation.PluginDirectory,
                installation.BackupDirectory,
                knownBackup);

            return new MaintenanceResult(
                ExitCodes.Success,
                $"SyviVel {configuration.ApiVersion} {installation.Version} update installed successfully.");
        }

        /// <summary>
        /// Builds a one-line summary instead of throwing: a missing configuration gives
        /// InstallationNotFound, and the exit code otherwise depends only on whether the
        /// installation is usable.
        /// </summary>
        private MaintenanceResult Status()
        {
            MaintenanceConfiguration configuration =
                MaintenanceConfiguration.Load();

            if (configuration == null)
            {
                return new MaintenanceResult(
                    ExitCodes.InstallationNotFound,
                    "SyviVel maintenance state was not found.");
            }

            PluginInstallationInspection installation =
                installationInspector.Inspect(configuration);
            IReadOnlyList<string> running =
                FrontProcessGuard.GetRunningProcesses();
            ScheduledUpdateTaskInspection scheduledTask =
                new ScheduledUpdateTask().InspectInstalled(
                    configuration.EffectiveUpdateIntervalMinutes);
            // When updates are disabled the task should be missing: Missing prints "absent" and
            // any other state prints "unexpected", except Unavailable, which is reported as it is
            // below.
            string expectedTaskState = scheduledTask.State ==
                                       ScheduledUpdateTaskState.Missing
                ? "absent"
                : "unexpected";
            string updates = $"disabled (task={expectedTaskState})";

            if (configuration.UpdatesConfigured)
            {
                // Example: with updates on, a 30-minute interval and a healthy task, this reads
                // "enabled (30 minutes, task=healthy)".
                updates =
                    $"enabled ({configuration.EffectiveUpdateIntervalMinutes} minutes, " +
                    $"task={scheduledTask.State.ToString().ToLowerInvariant()})";
            }
            else if (scheduledTask.State ==
                     ScheduledUpdateTaskState.Unavailable)
            {
                updates = "disabled (task=unavailable)";
            }

            // Only a deviation from the expected task state is logged; it does not change the exit
            // code.
            ScheduledUpdateTaskState expectedTask = configuration.UpdatesConfigured
                ? ScheduledUpdateTaskState.Healthy
                : ScheduledUpdateTaskState.Missing;

            if (scheduledTask.State != expectedTask)
            {
                MaintenanceLog.Warn(
                    $"Scheduled update task is {scheduledTask.State}: {scheduledTask.Details}");
            }

            string pending = string.IsNullOrWhiteSpace(
                configuration.PendingPackagePath)
                ? "none"
                : configuration.PendingPackagePath;

            // An explicit disable is shown separately from a catalog that was never configured.
            string marketplace = configuration.MarketplaceConfigured
                ? "enabled"
                : configuration.MarketplaceExplicitlyDisabled
                    ? "disabled (explicit)"
                    : "not configured";

            return new MaintenanceResult(
                installation.IsUsable ? ExitCodes.Success : ExitCodes.InstallationNotFound,
                $"API={configuration.ApiVersion}; version={installation.Version ?? configuration.InstalledVersion}; " +
                $"installation={installation.State.ToString().ToLowerInvariant()}; " +
                $"port={configuration.HttpPort}; updates={updates}; marketplace={marketplace}; pending={pending}; " +
                $"Front processes={(running.Count == 0 ? "stopped" : string.Join(",", running))}.");
        }

        private MaintenanceResult Rollback()
        {
            MaintenanceConfiguration configuration =
                RequireInstalledConfiguration();

            // Front is checked before the backup is looked up, so a running Front is reported even
            // when no backup exists.
            EnsureFrontStopped();

            // The saved value is checked before the legacy migration below can change it.
            if (string.IsNullOrWhiteSpace(
                    configuration.LastBackupDirectory))
            {
                throw new InstallationNotFoundException(
                    "No SyviVel rollback directory is recorded.");
            }

            string pluginsDirectory = Directory
                .GetParent(configuration.PluginDirectory)
                ?.FullName;

            if (string.IsNullOrWhiteSpace(pluginsDirectory))
            {
                throw new InstallationNotFoundException(
                    "The configured plugins directory is invalid.");
            }

            string knownBackup =
                MigrateLegacyPluginCopies(pluginsDirectory, configuration);

            // The backup location comes from the legacy migration rather than straight from the
            // saved field.
            InstallationResult rollback = installer.Rollback(
                configuration.PluginDirectory,
                knownBackup);

            installer.DeployMaintenanceHost(rollback.PluginDirectory);

            configuration.PluginDirectory = rollback.PluginDirectory;
            configuration.InstalledVersion = rollback.Version;
            // Clearing the backup means a second rollback right after this one fails with "No ...
            // rollback directory is recorded"; a staged update is discarded as well.
            configuration.LastBackupDirectory = null;
            configuration.PendingPackagePath = null;
            configuration.Save();

            return new MaintenanceResult(
                ExitCodes.Success,
                $"SyviVel was rolled back successfully to version {rollback.Version}.");
        }

        /// <summary>
        /// Only inspects the package given by --package and writes nothing. Inspection errors go
        /// through RunExclusive's exception mapping.
        /// </summary>
        private static MaintenanceResult VerifyPackage(CommandLine commandLine)
        {
            PluginPackage package = PluginPackage.Inspect(
                commandLine.Require("package"));

            return new MaintenanceResult(
                ExitCodes.Success,
                $"Valid SyviVel package: API={package.ApiVersion}; " +
                $"module={package.ModuleId}; version={package.Version}; port={package.HttpPort}.");
        }

        /// <summary>
        /// The usage text also lists background-agent, which this class refuses, and the --ui
        /// option, which RunExclusive does not dispatch.
        /// </summary>
        private static MaintenanceResult Help()
        {
            return new MaintenanceResult(
                ExitCodes.Success,
                "Commands:\n" +
                "  install --package <zip> [--plugins-directory <path>] [--pos-user <account>]\n" +
                "  install-online --api <V7|V8> [--plugins-directory <path>] [--pos-user <account>]\n" +
                "  repair [--pos-user <account>] [--replace-url-reservation]\n" +
                "  update\n" +
                "  background-agent\n" +
                "  rollback\n" +
                "  status\n" +
                "  verify-package --package <zip>\n" +
                "  --ui --marketplace: open the plugin catalog directly, independent of any single plugin\n" +
                "Secure OTA options for install/repair:\n" +
                "  --update-manifest <https-url> --update-certificate <public.cer>\n" +
                "  --plugin-catalog <https-url> [--disable-plugin-catalog]\n" +
                "  --allow-http-updates (requires signed manifests and packages)\n" +
                "  --update-interval-minutes <5-1440> (default: 30)\n" +
                "  --disable-updates");
        }

        /// <summary>
        /// Applies update and marketplace options in this order: interval, full disable,
        /// catalog-only changes or adopting the online channel, and finally an explicit manifest
        /// and certificate. Validation failures throw CommandLineException, which callers raise
        /// before their Save, so nothing is persisted.
        /// </summary>
        private void ConfigureUpdateChannel(
            CommandLine commandLine,
            MaintenanceConfiguration configuration)
        {
            // Runs first, so the interval is stored even when updates are being disabled.
            ConfigureUpdateInterval(commandLine, configuration);

            if (commandLine.Has("disable-updates"))
            {
                configuration.UpdateManifestUrl = null;
                configuration.UpdateCertificateBase64 = null;
                configuration.PluginCatalogUrl = null;
                configuration.AllowHttpUpdates = false;
                configuration.UpdatesExplicitlyDisabled = true;
                configuration.MarketplaceExplicitlyDisabled = true;
                configuration.PendingPackagePath = null;
                MaintenanceLog.Info(
                    "--disable-updates also disabled the marketplace catalog (they share the same pinned certificate). Re-enable it explicitly with --plugin-catalog when signed updates are restored.");
                return;
            }

            string manifest = commandLine.Get("update-manifest");
            string certificatePath = commandLine.Get("update-certificate");
            bool hasCatalog = commandLine.Has("plugin-catalog");
            bool disableCatalog = commandLine.Has("disable-plugin-catalog");

            if (hasCatalog && disableCatalog)
            {
                throw new CommandLineException(
                    "--plugin-catalog and --disable-plugin-catalog cannot be used together.");
            }

            // With neither manifest nor certificate given, the existing update channel is kept and
            // only the catalog, or online adoption, can change.
            if (string.IsNullOrWhiteSpace(manifest)
                && string.IsNullOrWhiteSpace(certificatePath))
            {
                if (hasCatalog || disableCatalog)
                {
                    // A catalog change, even a disable, needs an update channel that is already
                    // configured.
                    if (!configuration.UpdatesConfigured)
                    {
                        throw new CommandLineException(
                            "Configure --update-manifest and --update-certificate before enabling the marketplace catalog.");
                    }

                    if (disableCatalog)
                    {
                        configuration.PluginCatalogUrl = null;
                        configuration.MarketplaceExplicitlyDisabled = true;
                        return;
                    }

                    // The catalog URL must pass the same transport policy as the saved update
                    // channel, using its AllowHttpUpdates value.
                    if (!UpdateUriPolicy.TryCreate(
                            commandLine.Require("plugin-catalog"),
                            configuration.AllowHttpUpdates,
                            out Uri catalogUri))
                    {
                        throw new CommandLineException(
                            "--plugin-catalog must use HTTPS, or HTTP together with --allow-http-updates.");
                    }

                    configuration.PluginCatalogUrl = catalogUri.AbsoluteUri;
                    configuration.MarketplaceExplicitlyDisabled = false;
                    return;
                }

                // The online channel is adopted only when it exists and updates were not
                // explicitly disabled, and only if updates are unconfigured or the marketplace is
                // neither set nor disabled. An existing update channel is never replaced here.
                if (OnlineInstallationAvailable
                    && !configuration.UpdatesExplicitlyDisabled
                    && (!configuration.UpdatesConfigured
                        || (!configuration.MarketplaceConfigured
                            && !configuration.MarketplaceExplicitlyDisabled)))
                {
                    MaintenanceConfiguration online =
                        onlineChannels.CreateConfiguration(
                            configuration.ApiVersion);

                    if (!configuration.UpdatesConfigured)
                    {
                        configuration.UpdateManifestUrl = online.UpdateManifestUrl;
                        configuration.UpdateCertificateBase64 =
                            online.UpdateCertificateBase64;
                        configuration.AllowHttpUpdates = online.AllowHttpUpdates;
                        configuration.UpdatesExplicitlyDisabled = false;
                    }

                    AdoptEmbeddedMarketplaceCatalogIfSafe(configuration, online);
                }

                return;
            }

            // Giving only one of the two options is an error rather than a partial update.
            if (string.IsNullOrWhiteSpace(manifest)
                || string.IsNullOrWhiteSpace(certificatePath))
            {
                throw new CommandLineException(
                    "--update-manifest and --update-certificate must be specified together.");
            }

            // --allow-http-updates only widens what the manifest URL may use; the stored flag is
            // derived from the URL's scheme below.
            bool allowHttp = commandLine.Has("allow-http-updates");

            if (!UpdateUriPolicy.TryCreate(
                    manifest,
                    allowHttp,
                    out Uri manifestUri))
            {
                throw new CommandLineException(
                    "--update-manifest must use HTTPS, or HTTP together with --allow-http-updates.");
            }

            // The file is read once and the bytes are reused for both the key check and the
            // export.
            byte[] certificateBytes = File.ReadAllBytes(
                Path.GetFullPath(certificatePath));

            using (X509Certificate2 certificate = new X509Certificate2(
                       certificateBytes))
            using (RSA key = certificate.GetRSAPublicKey())
            {
                // A certificate without an RSA public key is refused before any configuration
                // field changes.
                if (key == null)
                {
                    throw new CommandLineException(
                        "The update certificate must contain an RSA public key.");
                }
            }

            configuration.UpdateManifestUrl = manifestUri.AbsoluteUri;
            configuration.UpdatesExplicitlyDisabled = false;
            // Derived from the manifest's actual scheme: an HTTPS manifest given with
            // --allow-http-updates still stores false, so later catalog URLs must then use HTTPS.
            configuration.AllowHttpUpdates = string.Equals(
                manifestUri.Scheme,
                Uri.UriSchemeHttp,
                StringComparison.OrdinalIgnoreCase);

            using (X509Certificate2 certificate = new X509Certificate2(
                       certificateBytes))
            {
                // X509ContentType.Cert exports only the certificate's DER encoding, which is
                // stored as base64 and later compared as a string for catalog and channel
                // matching.
                configuration.UpdateCertificateBase64 = Convert.ToBase64String(
                    certificate.Export(X509ContentType.Cert));
            }

            if (disableCatalog)
            {
                configuration.PluginCatalogUrl = null;
                configuration.MarketplaceExplicitlyDisabled = true;
                return;
            }

            if (hasCatalog)
            {
                if (!UpdateUriPolicy.TryCreate(
                        commandLine.Require("plugin-catalog"),
                        configuration.AllowHttpUpdates,
                        out Uri catalogUri))
                {
                    throw new CommandLineException(
                        "--plugin-catalog must use HTTPS, or HTTP together with --allow-http-updates.");
                }

                configuration.PluginCatalogUrl = catalogUri.AbsoluteUri;
                configuration.MarketplaceExplicitlyDisabled = false;
            }
            else if (!string.IsNullOrWhiteSpace(
                         configuration.PluginCatalogUrl)
                     && !UpdateUriPolicy.TryCreate(
                         configuration.PluginCatalogUrl,
                         configuration.AllowHttpUpdates,
                         out _))
            {
                throw new CommandLineException(
                    "The existing marketplace catalog URL is incompatible with the selected update transport.");
            }
        }

        private static void ConfigureUpdateInterval(
            CommandLine commandLine,
            MaintenanceConfiguration configuration)
        {
            string value = commandLine.Get("update-interval-minutes");

            // With no option given, the effective interval is written explicitly, which normalizes
            // a missing saved value.
            if (string.IsNullOrWhiteSpace(value))
            {
                configuration.UpdateIntervalMinutes =
                    configuration.EffectiveUpdateIntervalMinutes;
                return;
            }

            // NumberStyles.None accepts digits only, so "+30", " 30" and "1,000" are all rejected;
            // the range check is left to IsUpdateIntervalValid.
            if (!int.TryParse(
                    value,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int interval)
                || !MaintenanceConfiguration.IsUpdateIntervalValid(interval))
            {
                throw new CommandLineException(
                    "--update-interval-minutes must be an integer from 5 to 1440.");
            }

            configuration.UpdateIntervalMinutes = interval;
        }

        private static void ConfigureScheduledUpdates(
            MaintenanceConfiguration configuration)
        {
            ScheduledUpdateTask task = new ScheduledUpdateTask();

            // The task is installed or removed from the in-memory configuration, so callers call
            // this after the channel settings are final.
            if (configuration.BackgroundAgentConfigured)
            {
                task.EnsureInstalled(
                    configuration.EffectiveUpdateIntervalMinutes);
            }
            else
            {
                task.Remove();
            }
        }

        private static void ConfigureTrayApplication()
        {
            try
            {
                new TrayAutoStart().EnsureStarted();
            }
            catch (Exception ex)
            {
                // A tray registration fault must not make installation appear
                // failed.
                MaintenanceLog.Warn(
                    "Cannot configure the SyviVel tray application: " +
                    ex.Message);
            }
        }

        /// <summary>
        /// Used by Install and Rollback; the resulting exception becomes the FrontIsRunning exit
        /// code in RunExclusive, and the message names the running processes.
        /// </summary>
        private static void EnsureFrontStopped()
        {
            IReadOnlyList<string> running =
                FrontProcessGuard.GetRunningProcesses();

            if (running.Count > 0)
            {
                throw new FrontRunningException(
                    $"Close Syrve/iiko Front before installing SyviVel. " +
                    $"Running: {string.Join(", ", running)}");
            }
        }

        private static MaintenanceConfiguration RequireConfiguration()
        {
            // Load returning null means no saved state, which is reported as installation not
            // found.
            return MaintenanceConfiguration.Load()
                   ?? throw new InstallationNotFoundException(
                       "SyviVel maintenance state was not found. Run the full setup first.");
        }

        /// <summary>
        /// Maps each inspection state to an exception, and any other state passes. If the recorded
        /// version differs from the installed assembly, the saved version is overwritten and saved
        /// at once, before the caller's own work.
        /// </summary>
        private MaintenanceConfiguration RequireInstalledConfiguration()
        {
            MaintenanceConfiguration configuration = RequireConfiguration();
            PluginInstallationInspection inspection =
                installationInspector.Inspect(configuration);

            switch (inspection.State)
            {
                case PluginInstallationState.Missing:
                    throw new InstallationNotFoundException(
                        "The configured SyviVel plugin is missing. Reinstall it before this operation.");
                case PluginInstallationState.Invalid:
                    throw new PackageValidationException(
                        "The configured SyviVel plugin is invalid: " +
                        inspection.Details);
                case PluginInstallationState.NotConfigured:
                    throw new InstallationNotFoundException(
                        "SyviVel maintenance state was not found. Run the full setup first.");
                default:
                    if (!inspection.VersionMatchesConfiguration)
                    {
                        MaintenanceLog.Warn(
                            $"Saved SyviVel version {configuration.InstalledVersion} " +
                            $"was reconciled with the installed assembly version {inspection.Version}.");
                        configuration.InstalledVersion = inspection.Version;
                        configuration.Save();
                    }

                    return configuration;
            }
        }

        private static MaintenanceConfiguration TryLoadConfiguration()
        {
            try
            {
                // Only InvalidDataException is swallowed; any other load error still reaches
                // RunExclusive.
                return MaintenanceConfiguration.Load();
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the backup directory the installer reports after migration and copies it into
        /// configuration in memory; it is persisted only if the caller saves that object.
        /// </summary>
        private string MigrateLegacyPluginCopies(
            string pluginsDirectory,
            MaintenanceConfiguration configuration)
        {
            string configuredBackup = configuration?.LastBackupDirectory;

            string knownBackup = installer.MigrateLegacyPluginCopies(
                pluginsDirectory,
                configuredBackup);

            if (configuration != null)
            {
                configuration.LastBackupDirectory = knownBackup;
            }

            return knownBackup;
        }

        private static string BuildPrefix(int port)
        {
            if (port is < 1 or > 65535)
            {
                throw new SystemConfigurationException(
                    $"Invalid SyviVel HTTP port: {port}");
            }

            return $"http://*:{port}/api/";
        }

        /// <summary>
        /// Builds an SDDL DACL with one allow entry granting generic execute to the SID; for
        /// example S-1-5-18 gives D:(A;;GX;;;S-1-5-18).
        /// </summary>
        private static string BuildSddl(string sid)
        {
            if (string.IsNullOrWhiteSpace(sid))
            {
                throw new SystemConfigurationException(
                    "The POS Windows account SID is missing.");
            }

            return $"D:(A;;GX;;;{sid})";
        }

        /// <summary>
        /// Copies the embedded zip to a uniquely named temp file and returns its path; the caller
        /// owns the file and must delete it.
        /// </summary>
        private static string ExtractEmbeddedPackage()
        {
            using Stream resource = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(EmbeddedPackageResource);

            if (resource == null)
            {
                throw new PackageValidationException(
                    "The setup executable does not contain a plugin package.");
            }

            // The "N" format gives 32 hex digits without hyphens, and FileMode.CreateNew fails
            // instead of overwriting if the name already exists.
            string path = Path.Combine(
                Path.GetTempPath(),
                "SyviVel-" + Guid.NewGuid().ToString("N") + ".zip");

            using FileStream output = new FileStream(
                path,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);

            resource.CopyTo(output);
            return path;
        }

        /// <summary>
        /// Called from finally blocks, so a failed delete is only logged and never replaces the
        /// exception that is already propagating.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                MaintenanceLog.Error(
                    $"Cannot remove temporary package {path}.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Thrown by EnsureFrontStopped and mapped by RunExclusive to the FrontIsRunning exit code,
    /// with the message passed through unchanged.
    /// </summary>
    internal sealed class FrontRunningException : Exception
    {
        public FrontRunningException(string message)
            : base(message)
        {
        }
    }
}
