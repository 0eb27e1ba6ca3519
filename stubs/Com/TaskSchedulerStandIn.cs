// Stand-in for the Task Scheduler COM class Schedule.Service, which this machine lacks. It keeps
// each registered task as its Task Scheduler XML in a file. With no scheduler service here, Run
// starts nothing: the README starts background-agent by hand. Compiled into the program only when
// the build is not on Windows; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    [ProgId("Schedule.Service")]
    internal sealed class TaskServiceStandIn
    {
        /// <summary>
        /// Does nothing here, while the real Connect attaches to the Task Scheduler service.
        /// </summary>
        public void Connect() { }

        /// <summary>
        /// The path is ignored and every folder is the same flat store of task files. The real
        /// GetFolder returns the folder at that path and throws when it does not exist.
        /// </summary>
        public TaskFolderStandIn GetFolder(string path) => new TaskFolderStandIn();

        public TaskDefinitionStandIn NewTask(int flags) => new TaskDefinitionStandIn();
    }

    internal sealed class TaskFolderStandIn
    {
        public RegisteredTaskStandIn GetTask(string name)
        {
            string path = StandInStore.PathFor("tasks", name);
            if (!File.Exists(path))
                throw StandInStore.NotFound("Task " + name);
            return new RegisteredTaskStandIn(File.ReadAllText(path));
        }

        /// <summary>
        /// flags, userId, password, logonType and sddl are ignored, and an existing task file is
        /// always overwritten. The real method honours them, for example by refusing to replace an
        /// existing task unless the flags allow an update.
        /// </summary>
        public RegisteredTaskStandIn RegisterTaskDefinition(string name, TaskDefinitionStandIn definition, int flags,
            object userId, object password, int logonType, object sddl)
        {
            string xml = definition.ToXml().ToString();
            File.WriteAllText(StandInStore.PathFor("tasks", name), xml);
            return new RegisteredTaskStandIn(xml);
        }

        public void DeleteTask(string name, int flags)
        {
            string path = StandInStore.PathFor("tasks", name);
            if (!File.Exists(path))
                throw StandInStore.NotFound("Task " + name);
            File.Delete(path);
        }
    }

    internal sealed class RegisteredTaskStandIn
    {
        public RegisteredTaskStandIn(string xml)
        {
            Xml = xml;
        }

        public string Xml { get; }

        public bool Enabled => string.Equals(XDocument.Parse(Xml).Root?.Element(TaskDefinitionStandIn.Ns + "Settings")?.Element(TaskDefinitionStandIn.Ns + "Enabled")?.Value, "true", StringComparison.OrdinalIgnoreCase);

        public void Stop(int flags) { }

        public void Run(object parameters) { }
    }

    internal sealed class TaskDefinitionStandIn
    {
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        private static readonly Dictionary<int, string> TriggerTypes = new Dictionary<int, string> { [8] = "BootTrigger" };
        private static readonly Dictionary<int, string> LogonTypes = new Dictionary<int, string> { [3] = "InteractiveToken", [5] = "ServiceAccount" };
        private static readonly string[] RunLevels = { "LeastPrivilege", "HighestAvailable" };
        private static readonly string[] InstancePolicies = { "Parallel", "Queue", "IgnoreNew", "StopExisting" };

        public TaskRegistrationInfoStandIn RegistrationInfo { get; } = new TaskRegistrationInfoStandIn();
        public TaskSettingsStandIn Settings { get; } = new TaskSettingsStandIn();
        public TaskPrincipalStandIn Principal { get; } = new TaskPrincipalStandIn();
        public TaskCollectionStandIn<TaskTriggerStandIn> Triggers { get; } = new TaskCollectionStandIn<TaskTriggerStandIn>();
        public TaskCollectionStandIn<TaskActionStandIn> Actions { get; } = new TaskCollectionStandIn<TaskActionStandIn>();

        internal XElement ToXml()
        {
            var triggers = new XElement(Ns + "Triggers");
            foreach (TaskTriggerStandIn trigger in Triggers.Items)
                triggers.Add(new XElement(Ns + TriggerTypes[trigger.Type], Value("Enabled", trigger.Enabled), Value("Delay", trigger.Delay)));
            var actions = new XElement(Ns + "Actions");
            foreach (TaskActionStandIn action in Actions.Items)
            {
                if (action.Type != 0) throw new ArgumentException("Only Exec actions are supported.");
                actions.Add(new XElement(Ns + "Exec", Value("Command", action.Path), Value("Arguments", action.Arguments), Value("WorkingDirectory", action.WorkingDirectory)));
            }

            return new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", Value("Description", RegistrationInfo.Description)),
                triggers,
                new XElement(Ns + "Principals", new XElement(Ns + "Principal", new XAttribute("id", "Author"),
                    Value("UserId", Principal.UserId), Value("LogonType", LogonTypes[Principal.LogonType]), Value("RunLevel", RunLevels[Principal.RunLevel]))),
                new XElement(Ns + "Settings",
                    Value("MultipleInstancesPolicy", InstancePolicies[Settings.MultipleInstances]),
                    Value("DisallowStartIfOnBatteries", Settings.DisallowStartIfOnBatteries),
                    Value("StopIfGoingOnBatteries", Settings.StopIfGoingOnBatteries),
                    Value("StartWhenAvailable", Settings.StartWhenAvailable),
                    Value("Enabled", Settings.Enabled),
                    Value("ExecutionTimeLimit", Settings.ExecutionTimeLimit),
                    new XElement(Ns + "RestartOnFailure", Value("Interval", Settings.RestartInterval), Value("Count", Settings.RestartCount))),
                actions);
        }

        private static XElement Value(string name, object value)
        {
            return value == null ? null : new XElement(Ns + name, value is bool flag ? (flag ? "true" : "false") : value.ToString());
        }
    }

    internal sealed class TaskRegistrationInfoStandIn
    {
        public string Description { get; set; }
    }

    internal sealed class TaskSettingsStandIn
    {
        public bool Enabled { get; set; } = true;
        public bool StartWhenAvailable { get; set; }
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public string ExecutionTimeLimit { get; set; } = "PT72H";
        public int MultipleInstances { get; set; } = 2;
        public int RestartCount { get; set; }
        public string RestartInterval { get; set; }
    }

    internal sealed class TaskPrincipalStandIn
    {
        public string UserId { get; set; }
        public int LogonType { get; set; } = 3;
        public int RunLevel { get; set; }
    }

    internal sealed class TaskCollectionStandIn<T> where T : TaskItemStandIn, new()
    {
        internal List<T> Items { get; } = new List<T>();

        public T Create(int type)
        {
            var item = new T { Type = type };
            Items.Add(item);
            return item;
        }
    }

    internal abstract class TaskItemStandIn
    {
        internal int Type { get; set; }
    }

    internal sealed class TaskTriggerStandIn : TaskItemStandIn
    {
        public string Delay { get; set; }
        public bool Enabled { get; set; } = true;
    }

    internal sealed class TaskActionStandIn : TaskItemStandIn
    {
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
