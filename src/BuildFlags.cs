/*
 * Holds one compile-time flag; as a const, it is inlined into callers.
 */
namespace SyviVel.Maintenance {
    internal static class BuildFlags {
        public const bool DiagnosticsOnlyHost = true;
    }
}
