namespace SyviVel.Maintenance
{
    /// <summary>
    /// Outcome of one maintenance command: the process exit code, the text shown to the user and,
    /// for exit code 55 only, the reservation conflict that the dashboard offers to replace.
    /// </summary>
    internal sealed class MaintenanceResult
    {
        public MaintenanceResult(int exitCode, string message, UrlReservationConflictException urlReservationConflict = null)
        {
            ExitCode = exitCode;
            Message = message;
            UrlReservationConflict = urlReservationConflict;
        }

        public int ExitCode { get; }
        public string Message { get; }
        public UrlReservationConflictException UrlReservationConflict { get; }
    }
}
