using System;

namespace SyviVel.Maintenance
{
    /// <summary>Invalid command-line arguments (exit code 10).</summary>
    internal sealed class CommandLineException : Exception
    {
        public CommandLineException(string message) : base(message) { }
    }

    /// <summary>A plugin package that fails security or compatibility checks (exit code 20).</summary>
    internal sealed class PackageValidationException : Exception
    {
        public PackageValidationException(string message) : base(message) { }
        public PackageValidationException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Front, its plugins folder or the SyviVel installation was not found (exit code 40).</summary>
    internal sealed class InstallationNotFoundException : Exception
    {
        public InstallationNotFoundException(string message) : base(message) { }
    }

    /// <summary>A signed document, signature, hash or transport that fails verification (exit code 60).</summary>
    internal sealed class UpdateSecurityException : Exception
    {
        public UpdateSecurityException(string message) : base(message) { }
        public UpdateSecurityException(string message, Exception innerException) : base(message, innerException) { }
    }
}
