/*
 * Three update channel actions, with None as the default value.
 */
namespace SyviVel.Maintenance {
    internal enum UpdateChannelAction { None, Enable, Disable }
}
