/*
 * Lists the five maintenance operations, from Install through UpdateSettings.
 */
namespace SyviVel.Maintenance {
    internal enum MaintenanceOperation { Install, Repair, Update, Rollback, UpdateSettings }
}
