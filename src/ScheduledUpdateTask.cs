/*
 * Registers, inspects and removes one Windows Task Scheduler task. The task starts the maintenance
 * executable as SYSTEM at boot with the background-agent argument. The code talks to the scheduler
 * through late-bound COM calls on the Schedule.Service object. Ensure writes the definition, and
 * Inspect reads the registered task's XML and passes it to InspectDefinitionXml, which checks the
 * values Ensure writes and reports Healthy, Missing, Drifted or Unavailable. Each public method
 * connects afresh and, in a finally block, releases the COM objects it keeps in local variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    internal sealed class ScheduledUpdateTask
    {
        /// <summary>
        /// Ensure, Inspect and Remove all look the task up in the root folder by this name.
        /// Renaming it would leave an existing task behind that Remove no longer finds.
        /// </summary>
        private const string TaskName = "SyviVel Secure Update";
        /// <summary>
        /// These numbers are handed to the COM API in place of its enumerations.
        /// InspectDefinitionXml checks the same choices by their XML spellings (BootTrigger, Exec,
        /// ServiceAccount, HighestAvailable, IgnoreNew), so changing one here needs the matching
        /// change there.
        /// </summary>
        private const int TriggerBoot = 8;
        private const int ActionExecute = 0;
        private const int CreateOrUpdate = 6;
        private const int LogonServiceAccount = 5;
        private const int RunLevelHighest = 1;
        private const int MultipleInstancesIgnoreNew = 2;

        /// <summary>
        /// The EnsureInstalled and InspectInstalled wrappers use this path. InspectDefinitionXml
        /// also compares the working directory against the same host directory.
        /// </summary>
        internal static string InstalledExecutablePath
        {
            get
            {
                return Path.Combine(MaintenancePaths.InstalledHostDirectory,
                    "SyviVel.Maintenance.exe");
            }
        }

        public void EnsureInstalled(int intervalMinutes)
        {
            Ensure(InstalledExecutablePath, intervalMinutes);
        }

        /// <summary>
        /// Stops a running instance of any existing task, then creates or overwrites the task. A
        /// missing task is treated as a first install. Any failure except the one around Run is
        /// wrapped in SystemConfigurationException.
        /// </summary>
        public void Ensure(string executablePath, int intervalMinutes)
        {
            ValidateDefinitionArguments(executablePath, intervalMinutes);

            dynamic service = null;
            dynamic rootFolder = null;
            dynamic existingTask = null;
            dynamic definition = null;
            dynamic trigger = null;
            dynamic action = null;
            dynamic registered = null;
            try
            {
                service = Activator.CreateInstance(ComActivation.GetTypeFromProgId("Schedule.Service"));
                service.Connect();
                rootFolder = service.GetFolder("\\");
                try
                {
                    // Only the not-found error is swallowed here. Any other failure while getting
                    // or stopping the task falls to the outer catch and aborts registration.
                    existingTask = rootFolder.GetTask(TaskName);
                    existingTask.Stop(0);
                }
                catch (Exception exception) when (IsTaskNotFound(exception))
                {
                    // First install has no task to stop.
                }

                // The definition is built in memory; nothing reaches the scheduler until
                // RegisterTaskDefinition below.
                definition = service.NewTask(0);
                definition.RegistrationInfo.Description =
                    "Runs the SyviVel signed update agent and applies a staged update only while Front is stopped.";

                definition.Settings.Enabled = true;
                definition.Settings.StartWhenAvailable = true;
                definition.Settings.DisallowStartIfOnBatteries = false;
                definition.Settings.StopIfGoingOnBatteries = false;
                // PT0S removes the execution time limit, so the scheduler does not stop a
                // long-running agent. The restart values ask for up to three restarts one minute
                // apart.
                definition.Settings.ExecutionTimeLimit = "PT0S";
                // IgnoreNew drops a start request while an instance is already running, rather
                // than launching a second agent.
                definition.Settings.MultipleInstances = MultipleInstancesIgnoreNew;
                definition.Settings.RestartCount = 3;
                definition.Settings.RestartInterval = "PT1M";

                // This principal, the logon type passed to RegisterTaskDefinition and the checks
                // in InspectDefinitionXml must agree on SYSTEM as a service account at the highest
                // run level. Otherwise Inspect reports Drifted.
                definition.Principal.UserId = "SYSTEM";
                definition.Principal.LogonType = LogonServiceAccount;
                definition.Principal.RunLevel = RunLevelHighest;

                // InspectDefinitionXml requires exactly one trigger. Adding a second trigger here
                // would make every inspection report Drifted.
                trigger = definition.Triggers.Create(TriggerBoot);
                trigger.Delay = "PT30S";
                trigger.Enabled = true;

                action = definition.Actions.Create(ActionExecute);
                action.Path = executablePath;
                // Inspection compares this text ordinally after trimming, so its case and spelling
                // must stay exactly as written.
                action.Arguments = "background-agent";
                action.WorkingDirectory = MaintenancePaths.InstalledHostDirectory;

                // CreateOrUpdate replaces a task of the same name, so repeated calls converge on
                // this definition. The null password goes with the service-account logon type.
                registered = rootFolder.RegisterTaskDefinition(
                    TaskName,
                    definition,
                    CreateOrUpdate,
                    "SYSTEM",
                    null,
                    LogonServiceAccount,
                    null);
                // Starting the agent immediately is best effort. Registration has already
                // succeeded, so a failure is only logged and the boot trigger remains.
                try { registered.Run(null); }
                catch (Exception exception)
                {
                    MaintenanceLog.Warn("Cannot start the SyviVel background update agent immediately: "
                        + exception.Message);
                }
                // Because the Run failure is caught just above, this line is reached whenever
                // registration returned an object.
                ReleaseComObject(registered);
            }
            catch (Exception exception)
            {
                throw new SystemConfigurationException(
                    "Cannot register the SyviVel secure update task: " + exception.Message,
                    exception);
            }
            finally
            {
                // ReleaseComObject ignores null, so objects never obtained because of an earlier
                // failure are skipped.
                ReleaseComObject(action);
                ReleaseComObject(trigger);
                ReleaseComObject(definition);
                ReleaseComObject(existingTask);
                ReleaseComObject(rootFolder);
                ReleaseComObject(service);
            }
        }

        public ScheduledUpdateTaskInspection InspectInstalled(int intervalMinutes)
        {
            return Inspect(InstalledExecutablePath, intervalMinutes);
        }

        /// <summary>
        /// Only the argument check before the try can throw. A missing task becomes Missing, and
        /// any other exception, including COM errors while reading the task, becomes Unavailable
        /// with the exception type and message.
        /// </summary>
        public ScheduledUpdateTaskInspection Inspect(string executablePath, int intervalMinutes)
        {
            ValidateDefinitionArguments(executablePath, intervalMinutes);
            dynamic service = null;
            dynamic rootFolder = null;
            dynamic task = null;
            try
            {
                service = Activator.CreateInstance(ComActivation.GetTypeFromProgId("Schedule.Service"));
                service.Connect();
                rootFolder = service.GetFolder("\\");
                try { task = rootFolder.GetTask(TaskName); }
                catch (Exception exception) when (IsTaskNotFound(exception))
                {
                    // Returning from inside the try still runs the finally, releasing the service
                    // and folder while task is still null.
                    return new ScheduledUpdateTaskInspection(
                        ScheduledUpdateTaskState.Missing,
                        "The scheduled update task does not exist.");
                }

                string definitionXml = (string)task.Xml;
                // The Enabled flag comes from the live task object and is passed separately; the
                // XML check rejects a disabled task first.
                return InspectDefinitionXml(definitionXml, executablePath, intervalMinutes, (bool)task.Enabled);
            }
            catch (Exception exception)
            {
                return new ScheduledUpdateTaskInspection(
                    ScheduledUpdateTaskState.Unavailable,
                    exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                ReleaseComObject(task);
                ReleaseComObject(rootFolder);
                ReleaseComObject(service);
            }
        }

        /// <summary>
        /// Does nothing when the task is missing. Unlike Ensure, other failures propagate
        /// unwrapped.
        /// </summary>
        public void Remove()
        {
            dynamic service = null;
            dynamic rootFolder = null;
            try
            {
                service = Activator.CreateInstance(ComActivation.GetTypeFromProgId("Schedule.Service"));
                service.Connect();
                rootFolder = service.GetFolder("\\");
                try
                {
                    // The reference is released even if Stop fails. A Stop failure other than
                    // not-found escapes Remove before DeleteTask, leaving the task registered.
                    dynamic task = rootFolder.GetTask(TaskName);
                    try
                    {
                        task.Stop(0);
                    }
                    finally
                    {
                        ReleaseComObject(task);
                    }
                    rootFolder.DeleteTask(TaskName, 0);
                }
                catch (Exception exception) when (IsTaskNotFound(exception))
                {
                    // Idempotent uninstall path.
                }
            }
            finally
            {
                ReleaseComObject(rootFolder);
                ReleaseComObject(service);
            }
        }

        /// <summary>
        /// Converts minutes to an xs:duration string with XmlConvert. For example, 90 minutes gives
        /// PT1H30M, provided the interval check accepts 90.
        /// </summary>
        internal static string FormatRepetitionInterval(int intervalMinutes)
        {
            if (!MaintenanceConfiguration.IsUpdateIntervalValid(intervalMinutes))
                throw new ArgumentOutOfRangeException("intervalMinutes");
            return XmlConvert.ToString(TimeSpan.FromMinutes(intervalMinutes));
        }

        /// <summary>
        /// Returns Drifted at the first mismatch and Healthy only when every check passes. Elements
        /// are looked up in the root's own namespace, so XML with or without a default namespace is
        /// read the same way. Values are trimmed and compared ignoring case, except the action
        /// arguments. Parse failures become Drifted, but the argument validation at the top can
        /// still throw.
        /// </summary>
        internal static ScheduledUpdateTaskInspection InspectDefinitionXml(
            string definitionXml,
            string executablePath,
            int intervalMinutes,
            bool registeredTaskEnabled)
        {
            ValidateDefinitionArguments(executablePath, intervalMinutes);
            if (!registeredTaskEnabled) return Drifted("The registered task is disabled.");
            if (string.IsNullOrWhiteSpace(definitionXml))
                return Drifted("The task definition is empty.");

            try
            {
                XElement task = XDocument.Parse(definitionXml, LoadOptions.None).Root;
                if (task == null || task.Name.LocalName != "Task")
                    return Drifted("The task definition root is invalid.");

                XNamespace ns = task.Name.Namespace;
                XElement settings = task.Element(ns + "Settings");
                // The XML element is MultipleInstancesPolicy, unlike the COM property name.
                // Restart count, restart interval and the trigger delay are not among the checked
                // values.
                if (settings == null || !HasValue(settings, ns, "Enabled", "true")
                    || !HasValue(settings, ns, "StartWhenAvailable", "true")
                    || !HasValue(settings, ns, "DisallowStartIfOnBatteries", "false")
                    || !HasValue(settings, ns, "StopIfGoingOnBatteries", "false")
                    || !HasValue(settings, ns, "ExecutionTimeLimit", "PT0S")
                    || !HasValue(settings, ns, "MultipleInstancesPolicy", "IgnoreNew"))
                {
                    return Drifted("The task settings differ from the SyviVel definition.");
                }

                // LogonType may be absent; when present, it must not drift from ServiceAccount.
                XElement principal = SingleChild(task.Element(ns + "Principals"), ns + "Principal");
                // SingleChild gives null both for no Principal and for two or more, so duplicates
                // count as drift. UserId may be the short name, the qualified name or the SID.
                if (principal == null || !IsSystemAccount(Value(principal, ns, "UserId"))
                    || !HasValue(principal, ns, "RunLevel", "HighestAvailable"))
                {
                    return Drifted("The task principal is not the elevated SYSTEM account.");
                }
                string logonType = Value(principal, ns, "LogonType");
                if (!string.IsNullOrWhiteSpace(logonType)
                    && !string.Equals(logonType, "ServiceAccount", StringComparison.OrdinalIgnoreCase))
                {
                    return Drifted("The task logon type is not ServiceAccount.");
                }

                // SingleOnlyChild ignores element names, so a second trigger of any kind makes
                // this Drifted. The name test then requires BootTrigger in the root namespace.
                XElement trigger = SingleOnlyChild(task.Element(ns + "Triggers"));
                if (trigger == null || trigger.Name != ns + "BootTrigger"
                    || !HasValue(trigger, ns, "Enabled", "true"))
                {
                    return Drifted("The task trigger differs from the SyviVel definition.");
                }

                XElement action = SingleOnlyChild(task.Element(ns + "Actions"));
                if (action == null || action.Name != ns + "Exec")
                    return Drifted("The task action differs from the SyviVel definition.");
                // Paths are normalized before comparison, so surrounding quotes, environment
                // variables, case and a trailing separator don't count as drift. For example,
                // C:\App\ matches C:\App.
                if (!PathsEqual(Value(action, ns, "Command"), executablePath)
                    || !string.Equals(Value(action, ns, "Arguments")?.Trim(),
                        "background-agent", StringComparison.Ordinal)
                    || !PathsEqual(Value(action, ns, "WorkingDirectory"),
                        MaintenancePaths.InstalledHostDirectory))
                {
                    return Drifted("The task executable, arguments, or working directory were changed.");
                }

                return new ScheduledUpdateTaskInspection(ScheduledUpdateTaskState.Healthy,
                    "The scheduled update task matches maintenance state.");
            }
            catch (Exception exception) when (exception is XmlException
                || exception is InvalidOperationException || exception is ArgumentException)
            {
                // Parse raises XmlException. The other listed types are also turned into Drifted
                // here instead of reaching Inspect's catch, which would report Unavailable.
                return Drifted("The task definition cannot be read: " + exception.Message);
            }
        }

        internal static bool IsTaskNotFound(Exception exception)
        {
            // HResult is a signed int, so it is reinterpreted as uint to compare with the
            // hexadecimal literal, whose type is uint. A null exception yields false.
            return exception != null && unchecked((uint)exception.HResult) == 0x80070002;
        }

        private static ScheduledUpdateTaskInspection Drifted(string details)
        {
            return new ScheduledUpdateTaskInspection(ScheduledUpdateTaskState.Drifted, details);
        }

        /// <summary>
        /// Ensure, Inspect and InspectDefinitionXml share this check, so all three reject the same
        /// inputs. A null, empty or whitespace path throws ArgumentNullException.
        /// </summary>
        private static void ValidateDefinitionArguments(string executablePath, int intervalMinutes)
        {
            if (string.IsNullOrWhiteSpace(executablePath)) throw new ArgumentNullException("executablePath");
            if (!MaintenanceConfiguration.IsUpdateIntervalValid(intervalMinutes))
                throw new ArgumentOutOfRangeException("intervalMinutes");
        }

        /// <summary>
        /// Take(2) is enough to tell exactly one match from several. The result is null for none,
        /// for duplicates or for a null parent.
        /// </summary>
        private static XElement SingleChild(XElement parent, XName childName)
        {
            if (parent == null) return null;
            var children = parent.Elements(childName).Take(2).ToList();
            return children.Count == 1 ? children[0] : null;
        }

        /// <summary>
        /// Applies the same exactly-one rule over all child elements, whatever their names.
        /// </summary>
        private static XElement SingleOnlyChild(XElement parent)
        {
            if (parent == null) return null;
            var children = parent.Elements().Take(2).ToList();
            return children.Count == 1 ? children[0] : null;
        }

        /// <summary>
        /// A missing child yields null, which never equals expected, so absence counts as a
        /// mismatch.
        /// </summary>
        private static bool HasValue(XElement parent, XNamespace ns, string childName, string expected)
        {
            return string.Equals(Value(parent, ns, childName)?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing parent or child gives null instead of throwing. XElement.Value joins the text
        /// of all descendants.
        /// </summary>
        private static string Value(XElement parent, XNamespace ns, string childName)
        {
            return parent?.Element(ns + childName)?.Value;
        }

        /// <summary>
        /// Accepts the account by short name, qualified name or well-known SID, ignoring case.
        /// </summary>
        private static bool IsSystemAccount(string value)
        {
            return string.Equals(value, "SYSTEM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, @"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "S-1-5-18", StringComparison.OrdinalIgnoreCase);
        }

        private static bool PathsEqual(string first, string second)
        {
            // Blank paths never match, not even two blanks. Normalization errors also yield false
            // instead of throwing.
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
            try
            {
                string normalizedFirst = NormalizePath(first);
                string normalizedSecond = NormalizePath(second);
                return string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (exception is ArgumentException
                || exception is NotSupportedException || exception is PathTooLongException)
            {
                return false;
            }
        }

        private static string NormalizePath(string value)
        {
            // Whitespace is trimmed before quotes, so a padded quoted path loses both. Variables
            // are expanded before GetFullPath so that %VAR% segments are not taken as relative
            // names. GetFullPath resolves relative paths against the current directory.
            string trimmed = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            string full = Path.GetFullPath(trimmed);
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static void ReleaseComObject(object value)
        {
            // Null and non-COM values are ignored. Failures are swallowed so cleanup in finally
            // blocks never replaces the exception already in flight.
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
}
