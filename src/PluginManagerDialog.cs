/*
 * Shows installed plugin folders and catalog entries in one grouped list, and turns the Add and
 * Remove buttons into install or removal operations. Every operation goes through RunAsync.
 * RunAsync holds the busy flag so that only one operation runs at a time, turns an exception into
 * the message line, and then rebuilds the list with ShowPlugins so the rows match the folder and
 * the catalog after any change. LoadCatalogAsync fills the catalog field once the dialog is shown;
 * until then ShowPlugins lists only installed folders. A row's Tag tells its kind: a string is an
 * installed folder name, and a MarketplaceCatalogEntry is a catalog row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Lists the plugins in Front.Net\Plugins and the signed catalog's entries, installs a catalog
    /// entry or a package file, and removes a plugin to the external backup folder.
    /// </summary>
    internal sealed class PluginManagerDialog : MaintenanceDialog
    {
        private readonly MaintenanceUiText text;
        private readonly string pluginsDirectory;
        private readonly string apiVersion;
        private readonly MaintenanceConfiguration configuration;
        private readonly bool cachedCatalogOnly;
        private readonly MarketplacePluginInstaller installer = new MarketplacePluginInstaller();
        private readonly ListViewGroup installedGroup;
        private readonly ListViewGroup catalogGroup;
        private readonly ListView list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(680, 280)
        };
        private readonly Label statusLabel;
        private readonly Button addButton;
        private readonly Button removeButton;
        /// <summary>
        /// Null until LoadCatalogAsync sets it. It stays null when the marketplace is not
        /// configured or no cached catalog exists, and ShowPlugins treats null as no entries.
        /// </summary>
        private MarketplaceCatalog catalog;
        /// <summary>
        /// Set only by RunAsync for the length of one operation. While it is true, further RunAsync
        /// calls return at once and UpdateButtons disables both buttons.
        /// </summary>
        private bool busy;

        public PluginManagerDialog(
            MaintenanceUiText text,
            string pluginsDirectory,
            string apiVersion,
            MaintenanceConfiguration configuration,
            bool cachedCatalogOnly)
            : base(text, UiString.PluginManagerTitle, 720)
        {
            this.text = text;
            this.pluginsDirectory = pluginsDirectory;
            this.apiVersion = apiVersion;
            this.configuration = configuration;
            this.cachedCatalogOnly = cachedCatalogOnly;

            list.Columns.Add(text[UiString.PluginName], 300);
            list.Columns.Add(text[UiString.PluginVersion], 110);
            list.Columns.Add(text[UiString.PluginApi], 90);
            list.Columns.Add(text[UiString.PluginState], 150);
            installedGroup = new ListViewGroup(text[UiString.Installed]);
            catalogGroup = new ListViewGroup(text[UiString.MarketplaceCatalogUrl]);
            list.Groups.Add(installedGroup);
            list.Groups.Add(catalogGroup);
            AddRow(list);
            statusLabel = AddText(string.Empty, TextSecondary);
            // Removal is allowed only for an installed row, so the buttons are checked again on
            // every selection change.
            list.SelectedIndexChanged += (sender, args) => UpdateButtons();

            CancelButton = AddButton(text[UiString.Close], false, (sender, args) => Finish(DialogResult.Cancel));
            removeButton = AddButton(text[UiString.RemovePlugin], false, async (sender, args) => await RemoveSelectedAsync());
            // Add installs the selected catalog entry; with no catalog row selected it opens a
            // file picker instead (see AddSelectedAsync). Errors inside the operations are caught
            // by RunAsync.
            addButton = AddButton(text[UiString.AddPluginPackage], true, async (sender, args) => await AddSelectedAsync());
            // Without a configured marketplace, an extra button offers to leave for the update
            // settings. It is disabled when configuration is null.
            if (configuration?.MarketplaceConfigured != true)
            {
                AddButton(text[UiString.UpdateSettings], false, (sender, args) =>
                {
                    OpenUpdateSettingsRequested = true;
                    Finish(DialogResult.OK);
                }).Enabled = configuration != null;
            }

            // The catalog loads after the window appears, so the installed rows from the
            // ShowPlugins call below are visible while the download runs.
            Shown += async (sender, args) => await LoadCatalogAsync();
            ShowPlugins();
        }

        /// <summary>Set when the user asked for the update settings, where the catalog is configured.</summary>
        public bool OpenUpdateSettingsRequested { get; private set; }

        /// <summary>
        /// Downloads the signed catalog, or with cachedCatalogOnly shows the one last kept, without
        /// downloading.
        /// </summary>
        internal async Task LoadCatalogAsync()
        {
            // An unconfigured marketplace returns before RunAsync, so catalog stays null, no
            // catalog rows appear and the list is not rebuilt.
            if (configuration?.MarketplaceConfigured != true)
                return;
            await RunAsync(async () =>
            {
                if (cachedCatalogOnly)
                {
                    // LoadCachedMarketplaceCatalog returns null when nothing is cached, which
                    // ShowPlugins shows as no catalog rows. A cached catalog that throws while
                    // being read is reported by RunAsync.
                    catalog = SecureUpdateClient.LoadCachedMarketplaceCatalog(configuration);
                    return;
                }
                // The client is disposed right after the download. CancellationToken.None means
                // only the client's own timeout can end the request early.
                using (var client = new SecureUpdateClient())
                    catalog = await client.DownloadMarketplaceCatalogAsync(configuration, CancellationToken.None);
            });
        }

        /// <summary>
        /// Downloads the entry's package, checks its SHA-256 and that it is what the signed entry
        /// says, then installs it.
        /// </summary>
        internal Task InstallCatalogEntryAsync(MarketplaceCatalogEntry entry)
        {
            return RunAsync(async () =>
            {
                // The API check runs before any download, so an incompatible entry causes no
                // network traffic; IsCompatible has already told the user why.
                if (!IsCompatible(entry.ApiVersion))
                    return;
                string path;
                using (var client = new SecureUpdateClient())
                    path = await client.DownloadMarketplacePackageAsync(configuration, entry, CancellationToken.None);
                // The downloaded file is deleted whether the package opens, matches and installs
                // or any step throws. Deletion happens only after InstallAsync has completed.
                try
                {
                    MarketplacePluginPackage package = MarketplacePluginPackage.Open(path);
                    // The package's own details are compared with the signed entry before
                    // installing. If EnsureMatches throws, InstallAsync is skipped and RunAsync
                    // reports the failure.
                    entry.EnsureMatches(package.Details);
                    await InstallAsync(package);
                }
                finally
                {
                    File.Delete(path);
                }
            });
        }

        /// <summary>
        /// Installs a package file chosen by the user. Unlike the catalog path, there is no hash or
        /// entry to compare it with, only the API check, and the file is left where it is.
        /// </summary>
        internal Task InstallPackageFileAsync(string path)
        {
            return RunAsync(async () =>
            {
                MarketplacePluginPackage package = MarketplacePluginPackage.Open(path);
                if (IsCompatible(package.Details.ApiVersion))
                    await InstallAsync(package);
            });
        }

        /// <summary>Moves the plugin folder to the backup root after a confirmation.</summary>
        internal async Task RemovePluginAsync(string directoryName)
        {
            // The confirmation runs outside RunAsync. If another operation is still busy, the
            // prompt still appears, but RunAsync then returns without removing anything.
            if (MessageBox.Show(this, text[UiString.ConfirmPluginRemoval], text[UiString.ConfirmPluginRemovalTitle],
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Removal runs on a worker thread so the dialog stays responsive; RunAsync then
                // rebuilds the list on the UI thread.
                await RunAsync(() => Task.Run(() => installer.Remove(pluginsDirectory, directoryName)));
            }
        }

        private async Task InstallAsync(MarketplacePluginPackage package)
        {
            // A package that bundles the Front API is installed only after the user presses OK.
            // Cancel returns without installing and without an error message.
            if (package.Details.BundlesFrontApi
                && MessageBox.Show(this, text[UiString.PluginBundledApiWarning], text[UiString.PluginManagerTitle],
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            // The installer runs on a worker thread, and its exceptions come back through the
            // awaited task into RunAsync.
            await Task.Run(() => installer.Install(package, pluginsDirectory));
        }

        /// <summary>A package for another API than this Front's is refused with PluginIncompatible.</summary>
        private bool IsCompatible(string packageApiVersion)
        {
            // A blank API version for this Front accepts every package. Otherwise the comparison
            // ignores case, so for example "v2" and "V2" match.
            if (string.IsNullOrWhiteSpace(apiVersion) || string.Equals(packageApiVersion, apiVersion, StringComparison.OrdinalIgnoreCase))
                return true;
            MessageBox.Show(this, text.Format(UiString.PluginIncompatible, packageApiVersion, apiVersion),
                text[UiString.PluginManagerTitle], MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private async Task AddSelectedAsync()
        {
            // A selected catalog row installs that entry. Any other selection, including an
            // installed row or no row at all, falls through to the file picker.
            if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is MarketplaceCatalogEntry entry)
            {
                await InstallCatalogEntryAsync(entry);
                return;
            }

            using (var dialog = new OpenFileDialog { Title = text[UiString.SelectPluginPackage], Filter = "*.zip|*.zip", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    await InstallPackageFileAsync(dialog.FileName);
            }
        }

        private async Task RemoveSelectedAsync()
        {
            // Only installed rows carry a string Tag, so a selected catalog row does nothing here.
            if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is string directoryName)
                await RemovePluginAsync(directoryName);
        }

        /// <summary>
        /// Runs one operation at a time; a failure is logged and named in the message line, and
        /// the list is read again afterwards.
        /// </summary>
        private async Task RunAsync(Func<Task> operation)
        {
            // A second operation started while one is running is dropped silently, not queued.
            if (busy)
                return;
            busy = true;
            UpdateButtons();
            // The previous message is cleared so that an old failure does not stay on screen
            // during a new attempt.
            MessageLabel.Text = string.Empty;
            try
            {
                await operation();
            }
            catch (Exception exception)
            {
                MaintenanceLog.Error("Plugin manager operation failed.", exception);
                // The message starts with a category text chosen by exception type, with
                // UnexpectedFailure as the fallback, followed by the exception's own message.
                MessageLabel.Text = text[exception is PackageValidationException ? UiString.PackageInvalid
                    : exception is UpdateSecurityException ? UiString.UpdateFailed
                    : exception is InstallationNotFoundException ? UiString.InstallationMissing
                    : UiString.UnexpectedFailure] + " " + exception.Message;
            }
            finally
            {
                // busy is cleared before ShowPlugins, so the UpdateButtons call inside it enables
                // the buttons again. The list is rebuilt even after a failure.
                busy = false;
                ShowPlugins();
            }
        }

        private void ShowPlugins()
        {
            list.BeginUpdate();
            list.Items.Clear();
            if (Directory.Exists(pluginsDirectory))
            {
                // Folders are listed in case-insensitive path order, and folder names starting
                // with a dot are skipped.
                foreach (string directory in Directory.GetDirectories(pluginsDirectory).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(directory);
                    if (!name.StartsWith(".", StringComparison.Ordinal))
                        list.Items.Add(InspectPlugin(directory, name));
                }
            }
            // A null catalog gives no rows. Catalog rows have an empty state column and carry the
            // entry itself as their Tag.
            foreach (MarketplaceCatalogEntry entry in catalog?.Plugins ?? new List<MarketplaceCatalogEntry>())
            {
                list.Items.Add(new ListViewItem(new[] { entry.DisplayName, entry.Version, entry.ApiVersion, string.Empty }, catalogGroup) { Tag = entry });
            }
            list.EndUpdate();
            // NoPlugins appears only when both groups are empty.
            statusLabel.Text = list.Items.Count == 0 ? text[UiString.NoPlugins] : string.Empty;
            UpdateButtons();
        }

        /// <summary>
        /// A plugin is valid when its Manifest.xml names an assembly in the folder whose version
        /// can be read.
        /// </summary>
        private ListViewItem InspectPlugin(string directory, string name)
        {
            string version = string.Empty;
            string api = string.Empty;
            // The state starts as invalid and becomes valid only after the assembly version has
            // been read, so any early exit or caught exception leaves the row marked invalid.
            UiString state = UiString.PluginInvalidEntry;
            try
            {
                XElement manifest = XDocument.Load(Path.Combine(directory, "Manifest.xml")).Root;
                // The API text is trimmed and upper-cased for display; a missing element or
                // missing root gives an empty string.
                api = manifest?.Element("ApiVersion")?.Value?.Trim().ToUpperInvariant() ?? string.Empty;
                string fileName = manifest?.Element("FileName")?.Value?.Trim();
                // FileName must be a bare file name. For "lib\A.dll", Path.GetFileName gives
                // "A.dll", which differs from the value, so such a manifest leaves the row
                // invalid.
                if (!string.IsNullOrWhiteSpace(fileName) && string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
                {
                    // A missing file raises FileNotFoundException, which is an IOException, and a
                    // file that is not an assembly raises BadImageFormatException; both are caught
                    // below.
                    version = AssemblyName.GetAssemblyName(Path.Combine(directory, fileName)).Version.ToString();
                    state = UiString.PluginValid;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException
                || exception is System.Xml.XmlException || exception is BadImageFormatException)
            {
                // Only these exception types are swallowed and logged; any other exception
                // propagates out of ShowPlugins.
                MaintenanceLog.Warn("Cannot inspect plugin " + directory + ": " + exception.Message);
            }
            return new ListViewItem(new[] { name, version, api, text[state] }, installedGroup)
            {
                // The folder name is what RemoveSelectedAsync passes to the installer, and what
                // UpdateButtons checks for before allowing removal.
                Tag = name,
                ForeColor = state == UiString.PluginValid ? TextPrimary : Danger
            };
        }

        private void UpdateButtons()
        {
            addButton.Enabled = !busy;
            removeButton.Enabled = !busy && list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is string;
        }
    }
}
