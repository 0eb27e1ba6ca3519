using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// The Windows account that runs Front: given as a name or a SID, or, when blank, the user
    /// signed in at the active console session.
    /// </summary>
    internal static class ActiveConsoleUser
    {
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static SecurityIdentifier ResolveSid(string account)
        {
            if (string.IsNullOrWhiteSpace(account))
                account = GetSuggestedAccount();

            try
            {
                account = account.Trim();
                return account.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                    ? new SecurityIdentifier(account)
                    : (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception exception)
            {
                throw new SystemConfigurationException("Windows could not resolve the POS account " + account + ": " + exception.Message, exception);
            }
        }

        /// <summary>The account name for a SID, or the SID itself when Windows cannot name it.</summary>
        public static string GetAccountName(string sid)
        {
            try
            {
                return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch (Exception exception)
            {
                MaintenanceLog.Warn("Cannot translate the POS account SID " + sid + ": " + exception.Message);
                return sid;
            }
        }

        /// <summary>DOMAIN\user of the active console session.</summary>
        public static string GetSuggestedAccount()
        {
            try
            {
                uint session = WTSGetActiveConsoleSessionId();
                string user = QuerySession(session, WtsUserName);
                if (string.IsNullOrWhiteSpace(user))
                    throw new InvalidOperationException("No user is signed in at the console.");
                string domain = QuerySession(session, WtsDomainName);
                return string.IsNullOrWhiteSpace(domain) ? user : domain + "\\" + user;
            }
            catch (Exception exception)
            {
                throw new SystemConfigurationException("The active console user could not be determined: " + exception.Message, exception);
            }
        }

        private static string QuerySession(uint session, int infoClass)
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out IntPtr buffer, out _))
                throw new System.ComponentModel.Win32Exception();
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
