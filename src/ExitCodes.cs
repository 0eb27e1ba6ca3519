/*
 * Defines numeric result codes as integer constants, with zero for success and failures in steps
 * of ten.
 */
namespace SyviVel.Maintenance {
    internal static class ExitCodes {
        public const int Success=0; public const int InvalidArguments=10; public const int PackageValidationFailed=20;
        public const int FrontIsRunning=30; public const int InstallationNotFound=40; public const int SystemConfigurationFailed=50;
        /// <summary>
        /// UrlReservationConflict (55) sits between SystemConfigurationFailed (50) and UpdateFailed
        /// (60), and no code is assigned between 80 and 100.
        /// </summary>
        public const int UrlReservationConflict=55; public const int UpdateFailed=60; public const int OperationInProgress=70; public const int ElevationRequired=80; public const int UnhandledFailure=100;
    }
}
