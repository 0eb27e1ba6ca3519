/*
 * Signals that a URL reservation already exists with permissions other than those requested,
 * keeping the prefix and both SDDL strings.
 */
namespace SyviVel.Maintenance {
    /// <summary>
    /// Because it derives from SystemConfigurationException, handlers for that base type also catch
    /// this conflict.
    /// </summary>
    internal sealed class UrlReservationConflictException : SystemConfigurationException {
        public UrlReservationConflictException(string prefix, string existingSddl, string requestedSddl)
            : base("URL reservation " + prefix + " already exists with different permissions. Replace it only after confirming that it belongs to SyviVel.") {
            Prefix = prefix;
            ExistingSddl = existingSddl;
            RequestedSddl = requestedSddl;
        }
        public string Prefix { get; }
        public string ExistingSddl { get; }
        public string RequestedSddl { get; }
    }
}
