/*
 * Sets up two pieces of Windows configuration so that devices on the local network can reach a
 * local HTTP listener. WindowsFirewall uses late-bound COM objects to find or create a named
 * inbound TCP rule and then rewrites every setting on it. WindowsHttpReservation manages an
 * HTTP.sys URL ACL reservation through httpapi.dll; each call to Ensure must be bracketed by
 * HttpInitialize and HttpTerminate with the same flag. Within that bracket, Ensure queries the
 * current security descriptor, then keeps it, refuses to change it, or replaces it, and puts the
 * old one back if the replacement fails. ReservationResult reports to the caller what Ensure did.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Each call rewrites every property of the rule, so repeated calls with the same arguments
    /// leave one identical rule rather than adding duplicates.
    /// </summary>
    internal sealed class WindowsFirewall
    {
        /// <summary>
        /// The exception's HResult is compared with this value to tell that the lookup failed only
        /// because no rule has the given name.
        /// </summary>
        private const int FileNotFoundHResult = unchecked((int)0x80070002);
        private const int DomainProfile = 0x0001;
        private const int PrivateProfile = 0x0002;
        private const int TcpProtocol = 6;
        private const int InboundDirection = 1;
        private const int AllowAction = 1;

        /// <summary>
        /// An empty or whitespace name and ports outside 1..65535 are rejected before any COM
        /// object is created.
        /// </summary>
        public void EnsureLocalSubnetRule(string ruleName, int port)
        {
            if (string.IsNullOrWhiteSpace(ruleName)) throw new ArgumentNullException("ruleName");
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");

            object policy = null;
            object rules = null;
            object candidate = null;
            bool created = false;
            // This is updated before each step, so the wrapped exception names the step that
            // failed.
            string action = "initialize the Windows Firewall API";
            try
            {
                Type policyType = ComActivation.GetTypeFromProgId("HNetCfg.FwPolicy2");
                Type ruleType = ComActivation.GetTypeFromProgId("HNetCfg.FWRule");
                policy = Activator.CreateInstance(policyType);
                dynamic dynamicPolicy = policy;
                rules = dynamicPolicy.Rules;
                dynamic dynamicRules = rules;

                action = "find the existing firewall rule";
                // Only a not-found failure leads to creating a rule. Any other error from Item
                // goes to the outer catch, with action still set to the lookup step.
                try
                {
                    candidate = dynamicRules.Item(ruleName);
                }
                catch (Exception exception) when (IsRuleNotFound(exception))
                {
                    action = "create a firewall rule";
                    candidate = Activator.CreateInstance(ruleType);
                    created = true;
                }

                action = "configure the firewall rule";
                // These settings apply to a found rule as well as a new one. For example, an
                // existing rule with this name on port 8080, called with 9090, ends up with
                // LocalPorts set to "9090".
                dynamic rule = candidate;
                rule.Name = ruleName;
                rule.Description = "Allows SyviVel tablets on the local network to reach the POS plugin.";
                rule.Grouping = "SyviVel";
                rule.Protocol = TcpProtocol;
                rule.LocalPorts = port.ToString();
                rule.RemoteAddresses = "LocalSubnet";
                rule.Direction = InboundDirection;
                rule.Profiles = DomainProfile | PrivateProfile;
                rule.EdgeTraversal = false;
                rule.Action = AllowAction;
                rule.Enabled = true;

                // A found rule came from the collection, so only a newly created rule object is
                // passed to Add.
                if (created)
                {
                    action = "add the firewall rule";
                    dynamicRules.Add(rule);
                }
            }
            catch (Exception exception)
            {
                // For example, a failure at Add on port 8080 produces "Cannot configure the
                // Windows Firewall rule for port 8080 while trying to add the firewall rule: ..."
                // followed by the HRESULT as eight hex digits.
                throw new SystemConfigurationException(
                    string.Format("Cannot configure the Windows Firewall rule for port {0} while trying to ", port) +
                    string.Format("{0}: {1} (HRESULT 0x{2:X8}).", action, exception.Message, exception.HResult),
                    exception);
            }
            finally
            {
                // Objects are released in the reverse order they were obtained. Any that were
                // never assigned are still null and are skipped.
                ReleaseComObject(candidate);
                ReleaseComObject(rules);
                ReleaseComObject(policy);
            }
        }

        /// <summary>
        /// Returns false for null, so the catch filter never throws.
        /// </summary>
        internal static bool IsRuleNotFound(Exception exception)
        {
            return exception != null && exception.HResult == FileNotFoundHResult;
        }

        /// <summary>
        /// Releases the COM object fully instead of waiting for garbage collection. Errors are
        /// swallowed so this cleanup in a finally block cannot replace the exception being thrown.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                try
                {
                    Marshal.FinalReleaseComObject(value);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Ensure is the only public entry point. The private helpers assume the HTTP configuration API
    /// has already been initialized.
    /// </summary>
    internal sealed class WindowsHttpReservation
    {
        /// <summary>
        /// This same flag is passed to both HttpInitialize and HttpTerminate, so the two calls pair
        /// up.
        /// </summary>
        private const uint HttpInitializeConfig = 0x00000002;
        private const uint ErrorSuccess = 0;
        private const uint ErrorFileNotFound = 2;
        private const uint ErrorAlreadyExists = 183;
        private const uint ErrorInsufficientBuffer = 122;

        /// <summary>
        /// Passed by value to HttpInitialize to request version 2.0 of the API.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct HttpApiVersion
        {
            public ushort MajorVersion;
            public ushort MinorVersion;
        }

        private enum HttpServiceConfigId
        {
            IpListenList = 0,
            SslCertInfo = 1,
            UrlAclInfo = 2
        }

        private enum HttpServiceConfigQueryType
        {
            Exact = 0,
            Next = 1,
            Max = 2
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclKey
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string UrlPrefix;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclParam
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string SecurityDescriptor;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclQuery
        {
            /// <summary>
            /// Query sets Exact, so Token stays 0 and the key alone selects the reservation.
            /// </summary>
            public HttpServiceConfigQueryType QueryDesc;
            public HttpServiceConfigUrlAclKey KeyDesc;
            public uint Token;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HttpServiceConfigUrlAclSet
        {
            public HttpServiceConfigUrlAclKey Key;
            public HttpServiceConfigUrlAclParam Param;
        }

        [DllImport("httpapi.dll", SetLastError=true)]
        private static extern uint HttpInitialize(HttpApiVersion version, uint flags, IntPtr reserved);

        [DllImport("httpapi.dll", SetLastError=true)]
        private static extern uint HttpTerminate(uint flags, IntPtr reserved);

        [DllImport("httpapi.dll", SetLastError=true)]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, ref HttpServiceConfigUrlAclSet configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll", SetLastError=true)]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, ref HttpServiceConfigUrlAclSet configInformation, int configInformationLength, IntPtr overlapped);

        [DllImport("httpapi.dll", SetLastError=true)]
        private static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, HttpServiceConfigId configId, ref HttpServiceConfigUrlAclQuery inputConfigInfo, int inputConfigInfoLength, IntPtr outputConfigInfo, uint outputConfigInfoLength, out uint returnLength, IntPtr overlapped);

        /// <summary>
        /// The three outcomes: a descriptor equal to sddl ignoring case returns Changed=false; a
        /// different one with replaceExisting false throws a conflict; otherwise the new sddl is
        /// written and Changed=true is returned.
        /// </summary>
        public ReservationResult Ensure(string prefix, string sddl, bool replaceExisting)
        {
            ValidatePrefix(prefix);
            if (string.IsNullOrWhiteSpace(sddl)) throw new ArgumentNullException("sddl");

            // Initialize is called before the try, so a failed initialization does not reach
            // HttpTerminate.
            Initialize();
            try
            {
                string current = Query(prefix);
                if (current != null && string.Equals(current, sddl, StringComparison.OrdinalIgnoreCase))
                {
                    return new ReservationResult(false, current);
                }
                if (current != null && !replaceExisting)
                {
                    throw new UrlReservationConflictException(prefix, current, sddl);
                }

                // The old reservation is deleted first because Add reports an error for a prefix
                // that already exists.
                if (current != null) Delete(prefix, current);
                try
                {
                    Add(prefix, sddl);
                    return new ReservationResult(true, current);
                }
                catch
                {
                    // If adding the new descriptor fails after the old one was deleted, this
                    // re-adds the old one. A failed restore is only logged, and the original
                    // exception is rethrown.
                    if (current != null)
                    {
                        try { Add(prefix, current); }
                        catch (Exception restoreException) { MaintenanceLog.Error("Cannot restore the previous URL reservation.", restoreException); }
                    }
                    throw;
                }
            }
            finally
            {
                HttpTerminate(HttpInitializeConfig, IntPtr.Zero);
            }
        }

        /// <summary>
        /// An existing reservation gets its own message naming the prefix instead of the generic
        /// Win32 text.
        /// </summary>
        private static void Add(string prefix, string sddl)
        {
            var config = CreateConfiguration(prefix, sddl);
            uint error = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.UrlAclInfo, ref config, Marshal.SizeOf(typeof(HttpServiceConfigUrlAclSet)), IntPtr.Zero);
            if (error == ErrorAlreadyExists)
            {
                throw new SystemConfigurationException("URL reservation " + prefix + " already exists.");
            }
            ThrowOnError(error, "create URL reservation");
        }

        private static void Delete(string prefix, string sddl)
        {
            var config = CreateConfiguration(prefix, sddl);
            uint error = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.UrlAclInfo, ref config, Marshal.SizeOf(typeof(HttpServiceConfigUrlAclSet)), IntPtr.Zero);
            // A reservation that is already gone counts as deleted, for example if it disappeared
            // between Query and Delete.
            if (error != ErrorFileNotFound) ThrowOnError(error, "delete URL reservation");
        }

        /// <summary>
        /// Uses two calls: the first passes no buffer to learn the size needed, and the second
        /// reads the data. Returns null when the prefix has no reservation.
        /// </summary>
        private static string Query(string prefix)
        {
            var query = new HttpServiceConfigUrlAclQuery
            {
                QueryDesc = HttpServiceConfigQueryType.Exact,
                KeyDesc = new HttpServiceConfigUrlAclKey { UrlPrefix = prefix },
                Token = 0
            };
            uint returnLength;
            uint error = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.UrlAclInfo, ref query, Marshal.SizeOf(typeof(HttpServiceConfigUrlAclQuery)), IntPtr.Zero, 0, out returnLength, IntPtr.Zero);
            if (error == ErrorFileNotFound) return null;
            if (error != ErrorInsufficientBuffer)
            {
                ThrowOnError(error, "query URL reservation size");
                return null;
            }

            // The output holds the key and parameter structs followed by the strings they point
            // to. PtrToStructure copies those strings into managed strings before the buffer is
            // freed.
            IntPtr buffer = Marshal.AllocHGlobal((int)returnLength);
            try
            {
                error = HttpQueryServiceConfiguration(IntPtr.Zero, HttpServiceConfigId.UrlAclInfo, ref query, Marshal.SizeOf(typeof(HttpServiceConfigUrlAclQuery)), buffer, returnLength, out returnLength, IntPtr.Zero);
                ThrowOnError(error, "query URL reservation");
                var result = (HttpServiceConfigUrlAclSet)Marshal.PtrToStructure(buffer, typeof(HttpServiceConfigUrlAclSet));
                return result.Param.SecurityDescriptor;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Add and Delete both send the prefix together with its security descriptor.
        /// </summary>
        private static HttpServiceConfigUrlAclSet CreateConfiguration(string prefix, string sddl)
        {
            return new HttpServiceConfigUrlAclSet
            {
                Key = new HttpServiceConfigUrlAclKey { UrlPrefix = prefix },
                Param = new HttpServiceConfigUrlAclParam { SecurityDescriptor = sddl }
            };
        }

        private static void Initialize()
        {
            ThrowOnError(HttpInitialize(new HttpApiVersion { MajorVersion = 2, MinorVersion = 0 }, HttpInitializeConfig, IntPtr.Zero), "initialize the Windows HTTP configuration API");
        }

        private static void ValidatePrefix(string prefix)
        {
            Uri parsed;
            if (!Uri.TryCreate(prefix.Replace("*", "localhost"), UriKind.Absolute, out parsed) ||
                !string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                !prefix.EndsWith("/", StringComparison.Ordinal))
            {
                throw new SystemConfigurationException("Invalid HTTP URL reservation prefix: " + prefix);
            }
        }

        /// <summary>
        /// Turns a nonzero Win32 code into an exception with the system's message text, for example
        /// "Windows could not create URL reservation: ... (code 5).".
        /// </summary>
        private static void ThrowOnError(uint errorCode, string operation)
        {
            if (errorCode == ErrorSuccess) return;
            throw new SystemConfigurationException(
                "Windows could not " + operation + ": " + new Win32Exception(unchecked((int)errorCode)).Message + " " +
                string.Format("(code {0}).", errorCode));
        }
    }

    /// <summary>
    /// Changed is true only when a new descriptor was written. PreviousSddl is null when no
    /// reservation existed beforehand.
    /// </summary>
    internal sealed class ReservationResult
    {
        public ReservationResult(bool changed, string previousSddl)
        {
            Changed = changed;
            PreviousSddl = previousSddl;
        }

        public bool Changed { get; private set; }
        public string PreviousSddl { get; private set; }
    }
}
