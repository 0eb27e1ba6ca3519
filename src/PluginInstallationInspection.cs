namespace SyviVel.Maintenance
{
    /// <summary>
    /// What PluginInstallationInspector found; Version is set only for an Installed plugin.
    /// </summary>
    internal sealed class PluginInstallationInspection
    {
        public PluginInstallationInspection(
            PluginInstallationState state,
            string details,
            string directory,
            string version,
            bool versionMatchesConfiguration)
        {
            State = state;
            Details = details;
            Directory = directory;
            Version = version;
            VersionMatchesConfiguration = versionMatchesConfiguration;
        }

        public PluginInstallationState State { get; }
        public string Details { get; }
        public string Directory { get; }
        public string Version { get; }
        public bool VersionMatchesConfiguration { get; }
        public bool IsUsable => State == PluginInstallationState.Installed;
    }
}
