/*
 * Chooses the program's mode from the first command-line argument and returns the process exit
 * code. background-agent runs the agent, --tray runs the tray icon, and --ui (also used when there
 * are no arguments) runs the dashboard or the plugin manager on its own. Any other first argument
 * is parsed as a console command. The check for an embedded package is made once and passed to the
 * agent, the dashboard and the console application. The tray's named mutex both limits the tray to
 * one per session and lets IsTrayRunning detect it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    internal static class Program
    {
        private const string TrayMutexName = "SyviVel.Maintenance.Tray";

        /// <summary>
        /// A console command runs and exits with its result's code; background-agent runs the
        /// agent, --tray the tray icon, and --ui or no argument the dashboard, with the remaining
        /// arguments as its startup command (--ui --marketplace opens the plugin manager alone).
        /// </summary>
        [STAThread]
        private static int Main(string[] arguments)
        {
            MaintenanceLog.Initialize();
            // True when the executable carries an embedded plugin package resource.
            bool hasEmbeddedPackage =
                Assembly.GetExecutingAssembly().GetManifestResourceInfo("SyviVel.Plugin.zip") != null;
            // No arguments behave as --ui, so the dashboard opens by default.
            string first = arguments.Length == 0 ? "--ui" : arguments[0];

            if (string.Equals(first, "background-agent", StringComparison.OrdinalIgnoreCase))
                return new MaintenanceAgent(hasEmbeddedPackage).Run();

            if (string.Equals(first, "--tray", StringComparison.OrdinalIgnoreCase))
            {
                // Only one tray icon a session: a second start leaves at once.
                using (var mutex = new Mutex(true, TrayMutexName, out bool createdNew))
                {
                    // createdNew is false when another process already holds the mutex, and that
                    // second start exits with Success, not an error. The using block keeps the
                    // mutex owned for the whole Application.Run.
                    if (!createdNew) return ExitCodes.Success;
                    Application.EnableVisualStyles();
                    Application.Run(new MaintenanceTrayApplicationContext());
                    return ExitCodes.Success;
                }
            }

            if (string.Equals(first, "--ui", StringComparison.OrdinalIgnoreCase))
            {
                // Everything after --ui is passed on. A --marketplace anywhere among those
                // arguments opens the plugin manager instead of the dashboard.
                string[] startupArguments = arguments.Skip(1).ToArray();
                Application.EnableVisualStyles();
                if (startupArguments.Any(argument => string.Equals(argument, "--marketplace", StringComparison.OrdinalIgnoreCase)))
                    return OpenPluginManager(hasEmbeddedPackage);

                using (var dashboard = new MaintenanceDashboard(hasEmbeddedPackage, startupArguments))
                {
                    Application.Run(dashboard);
                    return dashboard.ExitCode;
                }
            }

            // Any other first argument, including an unknown one, goes to CommandLine.Parse. Its
            // errors are written to stderr and return InvalidArguments.
            CommandLine commandLine;
            try
            {
                commandLine = CommandLine.Parse(arguments, hasEmbeddedPackage);
            }
            catch (CommandLineException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return ExitCodes.InvalidArguments;
            }

            MaintenanceResult result = new MaintenanceApplication(hasEmbeddedPackage).Run(commandLine);
            Console.WriteLine(result.Message);
            return result.ExitCode;
        }

        internal static bool IsTrayRunning()
        {
            // TryOpenExisting only opens the mutex, so this reports whether a tray process holds
            // it without taking ownership.
            return Mutex.TryOpenExisting(TrayMutexName, out Mutex mutex) && mutex != null;
        }

        private static int OpenPluginManager(bool hasEmbeddedPackage)
        {
            var application = new MaintenanceApplication(hasEmbeddedPackage);
            MaintenanceConfiguration configuration = MaintenanceConfiguration.Load();
            string pluginsDirectory = application.ResolvePluginsDirectory(configuration);
            // A blank plugins folder ends with InstallationNotFound before any window opens.
            if (string.IsNullOrWhiteSpace(pluginsDirectory))
            {
                Console.Error.WriteLine("The Front plugins folder could not be located.");
                return ExitCodes.InstallationNotFound;
            }

            // The configured ApiVersion is used first. When the configuration is null or has no
            // ApiVersion, DetectFrontApiVersion supplies the value. With cachedCatalogOnly false,
            // the catalog is downloaded when the dialog is shown.
            using (var dialog = new PluginManagerDialog(
                MaintenanceUiText.ForCurrentCulture(),
                pluginsDirectory,
                configuration?.ApiVersion ?? application.DetectFrontApiVersion(),
                configuration,
                cachedCatalogOnly: false))
            {
                Application.Run(dialog);
                // Only the update-settings button sets this flag; closing the dialog any other way
                // exits with Success.
                if (!dialog.OpenUpdateSettingsRequested)
                    return ExitCodes.Success;
            }

            // As from the dashboard's plugin manager, the update settings open over the dashboard.
            using (var dashboard = new MaintenanceDashboard(hasEmbeddedPackage))
            {
                // The settings open once the dashboard is on screen, and the exit code comes from
                // the dashboard.
                dashboard.Shown += async (sender, args) => await dashboard.ConfigureUpdatesAsync();
                Application.Run(dashboard);
                return dashboard.ExitCode;
            }
        }
    }
}
