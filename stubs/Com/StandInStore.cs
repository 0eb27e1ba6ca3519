// Stand-in for Windows system stores that this machine lacks (COM's Windows Firewall and Task
// Scheduler). Compiled into the program only when the build is not on Windows; see README.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// The folder where the stand-ins keep firewall rules, scheduled tasks and (libhttpapi.so)
    /// URL reservations, so that every process sees the same system state.
    /// </summary>
    internal static class StandInStore
    {
        public static readonly string RootDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyviVelStandIns");

        public static string PathFor(string kind, string name)
        {
            string directory = Path.Combine(RootDirectory, kind);
            Directory.CreateDirectory(directory);
            foreach (char invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');
            return Path.Combine(directory, name + ".xml");
        }

        /// <summary>What Windows raises for an unknown rule or task: HRESULT 0x80070002.</summary>
        public static Exception NotFound(string what)
        {
            return new COMException(what + " was not found.", unchecked((int)0x80070002));
        }
    }
}
