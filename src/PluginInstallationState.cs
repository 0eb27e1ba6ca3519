/*
 * Four plugin states; NotConfigured is first, so it is the default value.
 */
namespace SyviVel.Maintenance {
    internal enum PluginInstallationState { NotConfigured, Missing, Invalid, Installed }
}
