using System;
using System.Collections.Generic;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// A command followed by options written as "--name value", or as a bare flag for the switches
    /// below. Names are matched without regard to case.
    /// </summary>
    internal sealed class CommandLine
    {
        private static readonly HashSet<string> Flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "replace-url-reservation", "allow-http-updates", "disable-updates", "disable-plugin-catalog"
        };

        private readonly Dictionary<string, string> options;

        private CommandLine(string command, Dictionary<string, string> options)
        {
            Command = command;
            this.options = options;
        }

        public string Command { get; }

        /// <summary>
        /// Without a command, a setup build with an embedded package installs it; any other build
        /// prints the help.
        /// </summary>
        public static CommandLine Parse(string[] arguments, bool hasEmbeddedPackage)
        {
            arguments = arguments ?? Array.Empty<string>();
            int index = 0;
            string command = hasEmbeddedPackage ? "install" : "help";
            if (arguments.Length > 0 && !arguments[0].StartsWith("--", StringComparison.Ordinal))
            {
                command = arguments[0].Trim().ToLowerInvariant();
                index = 1;
            }

            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (; index < arguments.Length; index++)
            {
                string argument = arguments[index];
                if (argument == null || !argument.StartsWith("--", StringComparison.Ordinal) || argument.Length == 2)
                    throw new CommandLineException("Unexpected argument: " + argument);

                string name = argument.Substring(2);
                string value = null;
                if (!Flags.Contains(name))
                {
                    if (index + 1 >= arguments.Length || arguments[index + 1].StartsWith("--", StringComparison.Ordinal))
                        throw new CommandLineException(argument + " requires a value.");
                    value = arguments[++index];
                }

                if (options.ContainsKey(name))
                    throw new CommandLineException(argument + " was given more than once.");
                options.Add(name, value);
            }

            return new CommandLine(command, options);
        }

        public bool Has(string name) => options.ContainsKey(name);

        public string Get(string name) => options.TryGetValue(name, out string value) ? value : null;

        public string Require(string name)
        {
            string value = Get(name);
            if (string.IsNullOrWhiteSpace(value))
                throw new CommandLineException("--" + name + " is required.");
            return value;
        }
    }
}
