/*
 * Enumerates keys for user-interface text, one member per string, covering headings, status
 * values, actions, plugin management, confirmation dialogs, update settings, account entry and log
 * handling.
 */
namespace SyviVel.Maintenance {
    internal enum UiString {
        WindowTitle, SetupSubtitle, MaintenanceSubtitle, SystemStatus, Package, Installed, LatestVersion, Front, AutoUpdates,
        /// <summary>
        /// Keys for the status values shown for the package, latest version, update agent and
        /// front.
        /// </summary>
        NotInstalled, PluginMissing, PluginInvalid, LatestNotChecked, LatestCurrent, LatestAvailable, UpdateAgentActive, UpdateAgentNotConfirmed, FrontStopped, FrontRunning,
        EnabledEveryMinutes, UpdateTaskMissing, UpdateTaskDrifted, UpdateTaskUnavailable, Disabled, PendingUpdate, Actions, Install, Reinstall, Repair, CheckUpdates,
        /// <summary>
        /// Keys for the plugin manager, including its column headers, package selection and removal
        /// confirmation.
        /// </summary>
        Rollback, UpdateSettings, PosAccount, ManagePlugins, PluginManagerTitle, AddPluginPackage, RemovePlugin, PluginName, PluginVersion, PluginApi, PluginState,
        PluginValid, PluginInvalidEntry, NoPlugins, SelectPluginPackage, PluginIncompatible, PluginBundledApiWarning, ConfirmPluginRemovalTitle, ConfirmPluginRemoval,
        /// <summary>
        /// Result messages; several members, such as UpdateFailed and OperationInProgress, share
        /// names with ExitCodes constants.
        /// </summary>
        Activity, Ready, Working, InstallSucceeded, RepairSucceeded, UpdateSucceeded, RollbackSucceeded, FrontMustBeStopped,
        PackageInvalid, InstallationMissing, SystemConfigurationFailed, UrlReservationConflict, UpdateFailed, OperationInProgress, UnexpectedFailure, LogHint, Refresh, OpenLogs, Close,
        Language, ConfirmRollbackTitle, ConfirmRollback, WaitForOperation, SelectPluginsTitle, SelectPluginsPrompt, SelectPluginsQuestion, OnlinePackage,
        SelectApiTitle, SelectApiDescription, ApiVersion, UpdateDialogTitle,
        /// <summary>
        /// Update settings dialog keys, followed by validation messages for HTTPS and certificate
        /// input.
        /// </summary>
        ManifestUrl, MarketplaceCatalogUrl, AllowSignedHttp, Certificate, CertificateOptional, UpdateIntervalMinutes, Browse, EnableUpdates, DisableUpdates, Cancel,
        HttpsRequired, CertificateRequired, ConfirmDisableTitle, ConfirmDisable, PosAccountDialogTitle, PosAccountDescription, AccountName, AccountSid, Save,
        InvalidAccount, ConfirmUrlReservationTitle, ConfirmUrlReservation, UpdateChannelSaved,
        /// <summary>
        /// Members are numbered in declaration order, so inserting one shifts every later numeric
        /// value.
        /// </summary>
        OpenLogFailed, ExportLogs, ExportLogsSucceeded, ExportLogsFailed, PackageLoading, Unknown
    }
}
