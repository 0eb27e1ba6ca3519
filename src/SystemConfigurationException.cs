/*
 * A message-only exception type that can also wrap the exception that caused it.
 */
using System;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// With no access modifier, the class is internal to its assembly.
    /// </summary>
    class SystemConfigurationException : Exception
    {
        public SystemConfigurationException(String message) : base(message)
        {

        }

        public SystemConfigurationException(String message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
