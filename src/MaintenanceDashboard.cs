/*
 * Builds and runs a Windows Forms dashboard that shows package, installation, latest-version,
 * front-process and auto-update status, and launches maintenance operations. The constructor lays
 * out a header, a five-cell status strip, a three-by-two grid of action buttons, an activity area
 * and a footer, then wires the events. Each operation goes through RunCommandAsync. It guards on
 * the busy flag, appends the POS account through PrepareArguments, runs MaintenanceApplication on
 * a worker thread, and ends with RefreshState. RefreshState reloads configuration and inspections,
 * then redraws labels and button enablement. RefreshState is also triggered by a 15-second timer
 * and by a debounced file-system watcher on the plugins parent directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Most label and button state comes from snapshot fields that RefreshState replaces. A few
    /// checks still read the disk when the form redraws: the pending package file, the backup
    /// directory, the plugins directory and the agent heartbeat.
    /// </summary>
    internal sealed class MaintenanceDashboard : Form
    {
        /// <summary>
        /// These colours are internal, so other types in the assembly can use them. SetButtonGlyph
        /// compares a button's BackColor with Accent to decide whether it is the primary button, so
        /// both depend on this value.
        /// </summary>
        internal static readonly Color Accent = Color.FromArgb(0, 113, 117);
        private static readonly Color AccentDark = Color.FromArgb(0, 91, 95);
        internal static readonly Color TextPrimary = Color.FromArgb(35, 45, 55);
        internal static readonly Color TextSecondary = Color.FromArgb(91, 103, 113);
        internal static readonly Color Success = Color.FromArgb(25, 121, 83);
        internal static readonly Color Danger = Color.FromArgb(184, 49, 47);

        /// <summary>
        /// Fixed at construction. It decides whether the package source is the embedded package
        /// (which must load) or online installation. It is also passed to every CommandLine.Parse
        /// call.
        /// </summary>
        private readonly bool hasEmbeddedPackage;
        /// <summary>
        /// Copy of the startup arguments, or null. The first element selects the command in
        /// RunStartupCommandAsync, and the whole array is passed on unchanged.
        /// </summary>
        private readonly string[] startupArguments;
        private readonly MaintenanceApplication application;
        private readonly Button installButton;
        private readonly Button repairButton;
        private readonly Button updateButton;
        private readonly Button rollbackButton;
        private readonly Button updateSettingsButton;
        private readonly Button posAccountButton;
        private readonly Button pluginsButton;
        private readonly Button refreshButton;
        private readonly Button openLogsButton;
        private readonly Button exportLogsButton;
        private readonly Button closeButton;
        private readonly Label subtitleLabel = new Label();
        private readonly Label languageLabel = new Label();
        private readonly ComboBox languageSelector = new ComboBox();
        private readonly Label systemStatusLabel = new Label();
        private readonly Label packageCaptionLabel = new Label();
        private readonly Label packageValueLabel = new Label();
        private readonly Label installedCaptionLabel = new Label();
        private readonly Label installedValueLabel = new Label();
        private readonly Label latestCaptionLabel = new Label();
        private readonly Label latestValueLabel = new Label();
        private readonly Label frontCaptionLabel = new Label();
        private readonly Label frontValueLabel = new Label();
        private readonly Label updatesCaptionLabel = new Label();
        private readonly Label updatesValueLabel = new Label();
        /// <summary>
        /// Pulse shown in the auto-updates cell. It is active only when the task is Healthy and the
        /// agent heartbeat is fresh.
        /// </summary>
        private readonly PulseStatusIndicator updateAgentPulse = new PulseStatusIndicator();
        private readonly Label actionsLabel = new Label();
        private readonly Label activityLabel = new Label();
        private readonly Label resultTitleLabel = new Label();
        private readonly Label resultBodyLabel = new Label();
        private readonly Label logPathLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        /// <summary>
        /// Debounce timer used as a one-shot. QueueStateRefresh restarts it on every watcher event
        /// and its tick stops it, so a burst of file events yields one RefreshState.
        /// </summary>
        private readonly Timer stateRefreshTimer = new Timer();
        /// <summary>
        /// Repeating refresh started in DashboardShown. Ticks that arrive while busy are skipped.
        /// </summary>
        private readonly Timer periodicStateRefreshTimer = new Timer();

        /// <summary>
        /// Current localized strings. When this is replaced, ApplyText must run to relabel the
        /// controls.
        /// </summary>
        private MaintenanceUiText text;
        /// <summary>
        /// Reloaded on every RefreshState and null when loading throws or yields null. Many button
        /// and label rules treat null as having no installation settings.
        /// </summary>
        private MaintenanceConfiguration configuration;
        /// <summary>
        /// Set only by a successful embedded package inspection. It stays null on failure, which
        /// keeps install disabled and suppresses startup commands.
        /// </summary>
        private PluginPackage embeddedPackage;
        private ScheduledUpdateTaskInspection updateTaskInspection;
        private PluginInstallationInspection installationInspection;
        /// <summary>
        /// Names of running front processes. An empty list counts as stopped, which install and
        /// rollback require.
        /// </summary>
        private IReadOnlyList<string> runningFrontProcesses = Array.Empty<string>();
        private FileSystemWatcher pluginDirectoryWatcher;
        /// <summary>
        /// Path currently watched, compared ignoring case with the newly resolved path so the
        /// watcher is rebuilt only when the path changes.
        /// </summary>
        private string watchedPluginsDirectory;
        /// <summary>
        /// Set once the embedded inspection finishes, whether it succeeded or failed, so the
        /// package cell stops showing the loading text.
        /// </summary>
        private bool packageLoadComplete;
        /// <summary>
        /// Account appended as --pos-user to install, repair and update-settings commands. It is
        /// seeded once by InitializePosAccount and replaced through the POS account dialog.
        /// </summary>
        private string selectedPosAccount;
        /// <summary>
        /// Fingerprint of the last logged scheduled-task mismatch, built from state, details and
        /// whether updates are configured. A repeated identical mismatch is logged only once.
        /// </summary>
        private string lastTaskWarningKey;
        /// <summary>
        /// Ensures the POS account lookup runs on the first refresh only, even when that lookup
        /// fails.
        /// </summary>
        private bool posAccountInitialized;
        /// <summary>
        /// True while an operation, the embedded inspection or a log export runs. It disables all
        /// controls, blocks closing and makes timer and watcher refreshes skip.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Field initializers have already created the labels, so BuildHeader can configure them.
        /// The action and footer buttons are created between the two builds because BuildBody
        /// places them in its grids.
        /// </summary>
        public MaintenanceDashboard(bool hasEmbeddedPackage, string[] startupArguments = null)
        {
            this.hasEmbeddedPackage = hasEmbeddedPackage;
            // Array Clone gives the form its own shallow copy, so later changes to the caller's
            // array do not alter the startup command.
            this.startupArguments = startupArguments == null ? null : (string[])startupArguments.Clone();
            application = new MaintenanceApplication(hasEmbeddedPackage);
            // Starts with the language of the current culture. PopulateLanguages then selects the
            // matching option in the selector.
            text = MaintenanceUiText.ForCurrentCulture();
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(246, 248, 250);
            ClientSize = new Size(1040, 620);
            MinimumSize = new Size(920, 590);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;

            var header = BuildHeader();
            installButton = CreateActionButton(primary: true);
            repairButton = CreateActionButton();
            updateButton = CreateActionButton();
            rollbackButton = CreateActionButton(danger: true);
            updateSettingsButton = CreateActionButton();
            posAccountButton = CreateActionButton();
            pluginsButton = CreateFooterButton();
            refreshButton = CreateFooterButton();
            openLogsButton = CreateFooterButton();
            exportLogsButton = CreateFooterButton();
            closeButton = CreateFooterButton();
            // Glyphs must be drawn after the Create* calls set the colours. SetButtonGlyph paints
            // with the button's ForeColor and picks hover colours from its BackColor.
            SetButtonGlyph(installButton, "\uE73E");
            SetButtonGlyph(repairButton, "\uE90F");
            SetButtonGlyph(updateButton, "\uE72C");
            SetButtonGlyph(rollbackButton, "\uE7A7");
            SetButtonGlyph(updateSettingsButton, "\uE713");
            SetButtonGlyph(posAccountButton, "\uE77B");
            SetButtonGlyph(pluginsButton, "\uE8B7");
            SetButtonGlyph(refreshButton, "\uE72C");
            SetButtonGlyph(openLogsButton, "\uE8A5");
            SetButtonGlyph(exportLogsButton, "\uE898");
            var body = BuildBody();

            // The Fill body is added before the Top header. WinForms docks later-added controls
            // first, so the header takes the top strip and the body fills only the space below it.
            Controls.Add(body);
            Controls.Add(header);

            // Async lambdas await operations whose exceptions RunCommandAsync catches itself. Its
            // busy guard drops clicks that arrive while another operation is running.
            installButton.Click += async (sender, args) => await InstallAsync();
            repairButton.Click += async (sender, args) =>
                await RunCommandAsync(MaintenanceOperation.Repair, new[] { "repair" });
            updateButton.Click += async (sender, args) =>
                await RunCommandAsync(MaintenanceOperation.Update, new[] { "update" });
            rollbackButton.Click += async (sender, args) => await RollbackAsync();
            updateSettingsButton.Click += async (sender, args) => await ConfigureUpdatesAsync();
            posAccountButton.Click += (sender, args) => ConfigurePosAccount();
            pluginsButton.Click += async (sender, args) => await OpenPluginManagerAsync();
            refreshButton.Click += (sender, args) => RefreshState();
            openLogsButton.Click += OpenLogsButtonClick;
            exportLogsButton.Click += async (sender, args) => await ExportLogsButtonClickAsync();
            closeButton.Click += (sender, args) => Close();
            // Subscribed before PopulateLanguages sets SelectedItem, so that first selection
            // raises LanguageSelectorChanged, reloads text for the chosen code and calls ApplyText
            // once already.
            languageSelector.SelectedIndexChanged += LanguageSelectorChanged;
            FormClosing += DashboardFormClosing;
            Shown += DashboardShown;
            // A 450 ms delay after the last plugin-directory event. For example, events at 0 and
            // 300 ms give one refresh at about 750 ms.
            stateRefreshTimer.Interval = 450;
            stateRefreshTimer.Tick += StateRefreshTimerTick;
            // A 15000 ms (15 second) background refresh interval, independent of file events.
            periodicStateRefreshTimer.Interval = 15000;
            periodicStateRefreshTimer.Tick += PeriodicStateRefreshTimerTick;

            // ApplyText runs before the first RefreshState, so labels first render with
            // configuration still null. RefreshState then loads real state and redraws labels and
            // buttons.
            PopulateLanguages();
            ApplyText();
            RefreshState();
        }

        /// <summary>
        /// Exit code of the most recent embedded package check, startup command or dashboard
        /// operation. Opening or exporting logs does not change it.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Absolute positions for the language controls assume the initial 1040-pixel client width.
        /// Right anchors keep them against the right edge when the form is resized.
        /// </summary>
        private Panel BuildHeader()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Width = ClientSize.Width,
                Height = 104,
                BackColor = Accent,
                Padding = new Padding(26, 17, 26, 14)
            };

            var title = new Label
            {
                AutoSize = true,
                Text = "SyviVel",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 21F, FontStyle.Bold, GraphicsUnit.Point),
                Location = new Point(24, 15)
            };

            subtitleLabel.AutoSize = true;
            subtitleLabel.ForeColor = Color.FromArgb(224, 244, 244);
            subtitleLabel.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            subtitleLabel.Location = new Point(27, 61);

            languageLabel.AutoSize = true;
            languageLabel.ForeColor = Color.White;
            languageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            languageLabel.Location = new Point(682, 20);

            languageSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            languageSelector.FlatStyle = FlatStyle.Flat;
            languageSelector.Width = 150;
            languageSelector.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            languageSelector.Location = new Point(716, 49);

            header.Controls.Add(title);
            header.Controls.Add(subtitleLabel);
            header.Controls.Add(languageLabel);
            header.Controls.Add(languageSelector);
            return header;
        }

        private Control BuildBody()
        {
            // Seven rows: section label, status strip, label, action grid, label, activity area
            // and footer. Only the activity row is a percentage (100), so it takes all height the
            // fixed-pixel rows leave.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 20, 24, 18),
                ColumnCount = 1,
                RowCount = 7,
                BackColor = BackColor,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 28),
                    new RowStyle(SizeType.Absolute, 105),
                    new RowStyle(SizeType.Absolute, 35),
                    new RowStyle(SizeType.Absolute, 100),
                    new RowStyle(SizeType.Absolute, 35),
                    new RowStyle(SizeType.Percent, 100),
                    new RowStyle(SizeType.Absolute, 48)
                }
            };

            ConfigureSectionLabel(systemStatusLabel);
            panel.Controls.Add(systemStatusLabel, 0, 0);
            panel.Controls.Add(BuildStatusPanel(), 0, 1);
            ConfigureSectionLabel(actionsLabel);
            // This margin must be set after ConfigureSectionLabel, which resets the margin to
            // zero. The 12-pixel top gap separates the section from the block above.
            actionsLabel.Margin = new Padding(0, 12, 0, 0);
            panel.Controls.Add(actionsLabel, 0, 2);
            panel.Controls.Add(BuildActionsPanel(), 0, 3);
            ConfigureSectionLabel(activityLabel);
            activityLabel.Margin = new Padding(0, 12, 0, 0);
            panel.Controls.Add(activityLabel, 0, 4);
            panel.Controls.Add(BuildActivityPanel(), 0, 5);
            panel.Controls.Add(BuildFooter(), 0, 6);
            return panel;
        }

        private Control BuildStatusPanel()
        {
            // Single cell borders draw the divider lines between the five status cells.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.Single,
                ColumnCount = 5,
                RowCount = 1,
                Margin = new Padding(0)
            };
            // Five equal 20% columns, one per status cell. Only the auto-updates cell receives the
            // pulse indicator.
            for (var column = 0; column < 5; column++)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            }

            panel.Controls.Add(CreateStatusCell(packageCaptionLabel, packageValueLabel), 0, 0);
            panel.Controls.Add(CreateStatusCell(installedCaptionLabel, installedValueLabel), 1, 0);
            panel.Controls.Add(CreateStatusCell(latestCaptionLabel, latestValueLabel), 2, 0);
            panel.Controls.Add(CreateStatusCell(frontCaptionLabel, frontValueLabel), 3, 0);
            panel.Controls.Add(CreateStatusCell(updatesCaptionLabel, updatesValueLabel, updateAgentPulse), 4, 0);
            return panel;
        }

        /// <summary>
        /// Captions auto-size, while values use a fixed 175x43 box with ellipsis. The left and
        /// right anchors let the value box widen with its cell, and the height leaves room for the
        /// two-line values built with "\n".
        /// </summary>
        private static Control CreateStatusCell(Label caption, Label value, Control indicator = null)
        {
            var cell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(15, 15, 12, 10),
                Margin = new Padding(0)
            };

            caption.AutoSize = true;
            caption.ForeColor = TextSecondary;
            caption.Location = new Point(14, 14);

            value.AutoEllipsis = true;
            value.ForeColor = TextPrimary;
            value.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point);
            value.Location = new Point(14, 46);
            value.Size = new Size(175, 43);
            value.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            cell.Controls.Add(caption);
            cell.Controls.Add(value);
            if (indicator != null)
            {
                // The top-right anchor keeps the pulse beside the caption at the cell's right edge
                // as the column widens.
                indicator.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                indicator.Location = new Point(165, 14);
                cell.Controls.Add(indicator);
            }
            return cell;
        }

        private Control BuildActionsPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = BackColor,
                Margin = new Padding(0)
            };
            // Three near-thirds that sum to exactly 100 percent, so rounding leaves no gap at the
            // right.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

            var buttons = new[]
            {
                installButton,
                repairButton,
                updateButton,
                rollbackButton,
                updateSettingsButton,
                posAccountButton
            };
            // Dock Fill overrides the 158x42 size from CreateActionButton, so each button
            // stretches to its grid cell.
            foreach (var button in buttons)
            {
                button.Dock = DockStyle.Fill;
            }
            // Row-major placement fills columns 0 to 2 of row 0, then row 1. For example,
            // rollbackButton at index 3 gives 3 % 3 = 0 and 3 / 3 = 1, so it lands at column 0,
            // row 1.
            for (var index = 0; index < buttons.Length; index++)
            {
                panel.Controls.Add(buttons[index], index % 3, index / 3);
            }
            return panel;
        }

        private Control BuildActivityPanel()
        {
            var outer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0)
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(18, 12, 18, 8),
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0)
            };
            // Rows are the result title (31 px), the body (all remaining height), the log path
            // line (27 px) and a 5-pixel strip for the progress bar.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 5));

            resultTitleLabel.AutoEllipsis = true;
            resultTitleLabel.Dock = DockStyle.Fill;
            resultTitleLabel.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point);
            resultTitleLabel.ForeColor = TextPrimary;
            resultTitleLabel.Margin = new Padding(0);

            resultBodyLabel.AutoEllipsis = true;
            resultBodyLabel.Dock = DockStyle.Fill;
            resultBodyLabel.ForeColor = TextSecondary;
            resultBodyLabel.Margin = new Padding(0, 2, 0, 2);

            logPathLabel.AutoEllipsis = true;
            logPathLabel.Dock = DockStyle.Fill;
            logPathLabel.ForeColor = TextSecondary;
            logPathLabel.Font = new Font("Consolas", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
            logPathLabel.Margin = new Padding(0, 4, 0, 0);

            progressBar.Dock = DockStyle.Fill;
            // Marquee style, because operations report no progress. SetBusy only toggles the bar's
            // visibility.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 25;
            progressBar.Visible = false;
            progressBar.Margin = new Padding(0);

            panel.Controls.Add(resultTitleLabel, 0, 0);
            panel.Controls.Add(resultBodyLabel, 0, 1);
            panel.Controls.Add(logPathLabel, 0, 2);
            panel.Controls.Add(progressBar, 0, 3);
            outer.Controls.Add(panel);
            return outer;
        }

        private Control BuildFooter()
        {
            // The first column takes the remaining width for the four flow buttons. The auto-sized
            // second column keeps the close button at the right edge.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = new Padding(0, 10, 0, 0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100F),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };

            // With WrapContents false the footer buttons stay on one line, even when the form is
            // narrow.
            var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            left.Controls.Add(pluginsButton);
            left.Controls.Add(refreshButton);
            left.Controls.Add(openLogsButton);
            left.Controls.Add(exportLogsButton);
            closeButton.MinimumSize = new Size(100, 34);
            closeButton.Margin = new Padding(8, 0, 0, 0);
            panel.Controls.Add(left, 0, 0);
            panel.Controls.Add(closeButton, 1, 0);
            return panel;
        }

        private static void ConfigureSectionLabel(Label label)
        {
            label.AutoSize = true;
            label.Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold, GraphicsUnit.Point);
            label.ForeColor = TextPrimary;
            label.Margin = new Padding(0);
        }

        /// <summary>
        /// Primary takes precedence over danger for colours, and danger only changes the text
        /// colour. The fixed size matters only until the button is docked into the action grid.
        /// </summary>
        private static Button CreateActionButton(bool primary = false, bool danger = false)
        {
            return new Button
            {
                Size = new Size(158, 42),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : (danger ? Danger : TextPrimary),
                UseVisualStyleBackColor = false,
                AutoEllipsis = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 10, 8),
                FlatAppearance =
                {
                    BorderColor = primary ? AccentDark : Color.FromArgb(188, 198, 205),
                    BorderSize = 1
                }
            };
        }

        /// <summary>
        /// Auto-sized, with a minimum of 100x34, so longer translated captions widen the button
        /// instead of being cut.
        /// </summary>
        private static Button CreateFooterButton()
        {
            return new Button
            {
                AutoSize = true,
                MinimumSize = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = TextPrimary,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0, 0, 8, 0),
                FlatAppearance = { BorderColor = Color.FromArgb(188, 198, 205) }
            };
        }

        /// <summary>
        /// Renders one icon-font character into an 18x18 bitmap in the button's current text
        /// colour, so ForeColor must be final before the call. The bitmap becomes the button's
        /// Image and is kept for the button's lifetime.
        /// </summary>
        private static void SetButtonGlyph(Button button, string glyph)
        {
            var icon = new Bitmap(18, 18);
            using (var graphics = Graphics.FromImage(icon))
            using (var brush = new SolidBrush(button.ForeColor))
            using (var font = new Font("Segoe MDL2 Assets", 12F, FontStyle.Regular, GraphicsUnit.Point))
            {
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The -1 horizontal offset places the character slightly left inside the small
                // bitmap.
                graphics.DrawString(glyph, font, brush, new PointF(-1F, 0F));
            }

            button.Image = icon;
            button.ImageAlign = ContentAlignment.MiddleLeft;
            button.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The primary button is detected by comparing BackColor with Accent. Only
            // installButton is created with that colour, so only it gets the darker hover and
            // pressed shades.
            button.FlatAppearance.MouseOverBackColor = button.BackColor == Accent
                ? AccentDark
                : Color.FromArgb(237, 245, 245);
            button.FlatAppearance.MouseDownBackColor = button.BackColor == Accent
                ? Color.FromArgb(0, 76, 80)
                : Color.FromArgb(221, 237, 237);
        }

        private void PopulateLanguages()
        {
            // Options are matched by Code against text.LanguageCode. Display names are the
            // languages' own names, so they stay the same whatever language is active.
            var languages = new[]
            {
                new LanguageOption("en", "English"),
                new LanguageOption("ru", "Русский"),
                new LanguageOption("uk", "Українська"),
                new LanguageOption("lv", "Latviešu")
            };
            // Items are LanguageOption objects, and the combo box shows each one's ToString, its
            // display name.
            languageSelector.Items.AddRange(languages.Cast<object>().ToArray());
            // Falls back to the first option when the culture's language code is not one of the
            // four listed.
            languageSelector.SelectedItem = languages.FirstOrDefault(
                language => language.Code == text.LanguageCode) ?? languages[0];
        }

        /// <summary>
        /// Runs once the window is visible, so the loading state can be painted while the embedded
        /// package is inspected on a worker thread. It is async void because it handles an event.
        /// </summary>
        private async void DashboardShown(object sender, EventArgs e)
        {
            // Started here rather than in the constructor, so background refreshes begin only once
            // the form is on screen.
            periodicStateRefreshTimer.Start();
            if (hasEmbeddedPackage)
            {
                // Busy during inspection keeps every button disabled and blocks closing until the
                // package check ends.
                SetBusy(true);
                resultTitleLabel.Text = text[UiString.PackageLoading];
                try
                {
                    // Task.Run keeps the UI responsive. The await resumes on the UI thread, where
                    // the label updates that follow can touch controls.
                    embeddedPackage = await Task.Run(() => application.InspectEmbeddedPackage());
                    packageLoadComplete = true;
                    ExitCode = ExitCodes.Success;
                    ShowReady();
                }
                catch (Exception exception)
                {
                    // Marked complete on failure too, so the package cell stops showing the
                    // loading text. embeddedPackage stays null, which keeps install disabled.
                    packageLoadComplete = true;
                    ExitCode = ExitCodes.PackageValidationFailed;
                    MaintenanceLog.Error("Embedded setup package validation failed.", exception);
                    ShowFailure(ExitCodes.PackageValidationFailed);
                }
                finally
                {
                    // Busy is cleared before the refresh, so UpdateButtonState computes enablement
                    // with busy false.
                    SetBusy(false);
                    RefreshState();
                }
            }

            // A startup command runs only when arguments were given and, in embedded mode, the
            // package loaded. After a failed load, the failure message and exit code stay in
            // place.
            if (startupArguments == null
                || startupArguments.Length == 0
                || (hasEmbeddedPackage && embeddedPackage == null))
            {
                return;
            }

            await RunStartupCommandAsync();
        }

        /// <summary>
        /// Matches the first argument after trimming and lowercasing, so " Update " selects update.
        /// The full array, verb included, is passed on for CommandLine.Parse. Unknown verbs set
        /// InvalidArguments without running anything.
        /// </summary>
        private async Task RunStartupCommandAsync()
        {
            switch (startupArguments[0].Trim().ToLowerInvariant())
            {
                case "install":
                    await RunCommandAsync(MaintenanceOperation.Install, startupArguments);
                    break;
                // The online verb maps to the same Install operation. The verb itself stays in the
                // arguments for CommandLine.Parse.
                case "install-online":
                    await RunCommandAsync(MaintenanceOperation.Install, startupArguments);
                    break;
                case "repair":
                    await RunCommandAsync(MaintenanceOperation.Repair, startupArguments);
                    break;
                case "update":
                    await RunCommandAsync(MaintenanceOperation.Update, startupArguments);
                    break;
                case "rollback":
                    await RunCommandAsync(MaintenanceOperation.Rollback, startupArguments);
                    break;
                default:
                    ExitCode = ExitCodes.InvalidArguments;
                    ShowFailure(ExitCodes.InvalidArguments);
                    break;
            }
        }

        /// <summary>
        /// In online mode, asks for an API version and then installs. When the install reports
        /// InstallationNotFound, the user may pick a plugins folder, and the same arguments are
        /// rerun with --plugins-directory added.
        /// </summary>
        private async Task InstallAsync()
        {
            string[] installArguments;
            if (!hasEmbeddedPackage && application.OnlineInstallationAvailable)
            {
                // Preselects the configured API version, or a detected one when there is no
                // configuration.
                var currentApiVersion = configuration?.ApiVersion ?? application.DetectFrontApiVersion();
                using (var dialog = new OnlineApiDialog(
                    text,
                    application.OnlineApiVersions,
                    currentApiVersion))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // Builds an online install command, for example install-online --api followed
                    // by the version picked in the dialog.
                    installArguments = new[] { "install-online", "--api", dialog.SelectedApiVersion };
                }
            }
            else
            {
                installArguments = new[] { "install" };
            }

            var installResult = await RunCommandAsync(MaintenanceOperation.Install, installArguments);
            // A null result means the busy guard rejected the call. Any exit code other than
            // InstallationNotFound ends the flow here, including success.
            if (installResult == null || installResult.ExitCode != ExitCodes.InstallationNotFound)
            {
                return;
            }
            if (MessageBox.Show(
                    this,
                    text[UiString.SelectPluginsQuestion],
                    text[UiString.SelectPluginsTitle],
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            using (var dialog = new FolderBrowserDialog
            {
                Description = text[UiString.SelectPluginsPrompt],
                ShowNewFolderButton = false
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The rerun reuses installArguments, for example install followed by
                    // --plugins-directory and the chosen path. PrepareArguments adds --pos-user
                    // again because the earlier prepared copy was not kept.
                    await RunCommandAsync(
                        MaintenanceOperation.Install,
                        installArguments.Concat(new[] { "--plugins-directory", dialog.SelectedPath }).ToArray());
                }
            }
        }

        private async Task RollbackAsync()
        {
            // Rollback runs only after an explicit Yes in a warning box. Any other answer returns
            // without touching state.
            if (MessageBox.Show(
                    this,
                    text[UiString.ConfirmRollback],
                    text[UiString.ConfirmRollbackTitle],
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                await RunCommandAsync(MaintenanceOperation.Rollback, new[] { "rollback" });
            }
        }

        /// <summary>
        /// Returns when there is no configuration; the settings button is disabled then as well.
        /// Both the disable and enable paths run a repair command tagged UpdateSettings, so success
        /// shows the channel-saved title and the POS account is appended.
        /// </summary>
        internal async Task ConfigureUpdatesAsync()
        {
            if (configuration == null)
            {
                return;
            }
            using (var dialog = new UpdateChannelDialog(
                text,
                configuration.UpdateManifestUrl,
                configuration.PluginCatalogUrl,
                configuration.AllowHttpUpdates,
                configuration.UpdatesConfigured,
                configuration.EffectiveUpdateIntervalMinutes))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                if (dialog.Action == UpdateChannelAction.Disable)
                {
                    // Disabling updates is a repair command with one flag. No interval or manifest
                    // values are sent.
                    await RunCommandAsync(
                        MaintenanceOperation.UpdateSettings,
                        new[] { "repair", "--disable-updates" });
                    return;
                }

                // After OK, any action other than Disable or Enable runs nothing.
                if (dialog.Action == UpdateChannelAction.Enable)
                {
                    // The interval uses invariant culture, so 60 is passed as "60" whatever the
                    // current locale's formatting.
                    var arguments = new List<string>
                    {
                        "repair",
                        "--update-interval-minutes",
                        dialog.UpdateIntervalMinutes.ToString(CultureInfo.InvariantCulture)
                    };
                    // Manifest URL, certificate and the HTTP flag are sent only together, when a
                    // certificate path is given. Without one, only the interval and any catalog
                    // change are applied.
                    if (!string.IsNullOrWhiteSpace(dialog.CertificatePath))
                    {
                        arguments.Add("--update-manifest");
                        arguments.Add(dialog.ManifestUrl);
                        arguments.Add("--update-certificate");
                        arguments.Add(dialog.CertificatePath);
                        if (dialog.AllowHttpUpdates)
                        {
                            arguments.Add("--allow-http-updates");
                        }
                    }

                    // Catalog flags are added only when the dialog reports a change. A blank URL
                    // disables the catalog, and any other value replaces it.
                    if (dialog.PluginCatalogChanged)
                    {
                        if (string.IsNullOrWhiteSpace(dialog.PluginCatalogUrl))
                        {
                            arguments.Add("--disable-plugin-catalog");
                        }
                        else
                        {
                            arguments.Add("--plugin-catalog");
                            arguments.Add(dialog.PluginCatalogUrl);
                        }
                    }

                    await RunCommandAsync(MaintenanceOperation.UpdateSettings, arguments.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns null when another operation is running, otherwise the final result. When
        /// anything throws, it returns a synthetic UnhandledFailure result. For every run that
        /// starts, ExitCode and the activity area are set from the outcome.
        /// </summary>
        private async Task<MaintenanceResult> RunCommandAsync(
            MaintenanceOperation operation,
            string[] arguments)
        {
            if (busy)
            {
                return null;
            }

            SetBusy(true);
            ShowWorking();
            try
            {
                // Adds --pos-user where the operation needs it before parsing, so both the first
                // run and any retry carry the account.
                var preparedArguments = PrepareArguments(operation, arguments);
                var commandLine = CommandLine.Parse(preparedArguments, hasEmbeddedPackage);
                // The operation runs on a worker thread and the await returns to the UI thread.
                // Exceptions from parsing or running land in the catch below.
                var result = await Task.Run(() => application.Run(commandLine));
                // A URL reservation conflict is retried at most once. The retry needs conflict
                // details on the result and no replace flag already present, so a second run
                // cannot prompt again.
                if (result.ExitCode == ExitCodes.UrlReservationConflict
                    && result.UrlReservationConflict != null
                    && !HasArgument(preparedArguments, "replace-url-reservation"))
                {
                    var conflict = result.UrlReservationConflict;
                    // The account appears in the confirmation text only. The Unknown string stands
                    // in when no account is selected.
                    var account = string.IsNullOrWhiteSpace(selectedPosAccount)
                        ? text[UiString.Unknown]
                        : selectedPosAccount;
                    var message = text.Format(
                        UiString.ConfirmUrlReservation,
                        conflict.Prefix,
                        conflict.ExistingSddl,
                        account,
                        conflict.RequestedSddl);
                    if (MessageBox.Show(
                            this,
                            message,
                            text[UiString.ConfirmUrlReservationTitle],
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        // The retry appends --replace-url-reservation to the already prepared
                        // arguments, keeping --pos-user, then reparses. Its result replaces the
                        // first one.
                        preparedArguments = preparedArguments
                            .Concat(new[] { "--replace-url-reservation" })
                            .ToArray();
                        commandLine = CommandLine.Parse(preparedArguments, hasEmbeddedPackage);
                        result = await Task.Run(() => application.Run(commandLine));
                    }
                }
                // If the user declined the replacement, the original conflict result is reported
                // here.
                ExitCode = result.ExitCode;
                if (result.ExitCode == ExitCodes.Success)
                {
                    ShowSuccess(operation);
                }
                else
                {
                    ShowFailure(result.ExitCode);
                }
                return result;
            }
            catch (Exception exception)
            {
                // The failure is logged, and a result carrying the exception message is returned
                // so callers such as InstallAsync can still read an exit code.
                ExitCode = ExitCodes.UnhandledFailure;
                MaintenanceLog.Error("Unhandled dashboard operation failure.", exception);
                ShowFailure(ExitCodes.UnhandledFailure);
                return new MaintenanceResult(ExitCodes.UnhandledFailure, exception.Message, null);
            }
            finally
            {
                // The finally block clears busy and refreshes whatever the outcome, so the status
                // shows whatever the operation changed.
                SetBusy(false);
                RefreshState();
            }
        }

        /// <summary>
        /// Each step in the try uses the snapshots loaded before it. Any exception resets all four
        /// snapshots to null or empty, and the UI steps after the try run in both cases.
        /// </summary>
        private void RefreshState()
        {
            try
            {
                configuration = MaintenanceConfiguration.Load();
                // Receives the freshly loaded configuration, which may be null.
                installationInspection = application.InspectInstallation(configuration);
                runningFrontProcesses = FrontProcessGuard.GetRunningProcesses();
                // The scheduled task inspection needs the configured interval, so it is skipped
                // when there is no configuration.
                updateTaskInspection = configuration == null
                    ? null
                    : new ScheduledUpdateTask().InspectInstalled(
                        configuration.EffectiveUpdateIntervalMinutes);
                if (updateTaskInspection != null)
                {
                    // The expected state is Healthy when updates are configured and Missing when
                    // they are not. A Healthy task found while updates are unconfigured therefore
                    // counts as a mismatch and is logged.
                    var expectedState = configuration.UpdatesConfigured
                        ? ScheduledUpdateTaskState.Healthy
                        : ScheduledUpdateTaskState.Missing;
                    if (updateTaskInspection.State != expectedState)
                    {
                        var warningKey = updateTaskInspection.State
                                         + "|"
                                         + updateTaskInspection.Details
                                         + "|"
                                         + configuration.UpdatesConfigured;
                        // Ordinal comparison. A null previous key never equals a built key, so the
                        // first mismatch after a match or a reset is always logged.
                        if (!string.Equals(
                                lastTaskWarningKey,
                                warningKey,
                                StringComparison.Ordinal))
                        {
                            MaintenanceLog.Warn(
                                "Scheduled update task is "
                                + updateTaskInspection.State
                                + ": "
                                + updateTaskInspection.Details);
                            lastTaskWarningKey = warningKey;
                        }
                    }
                    else
                    {
                        // Clearing the key on a match means the same mismatch is logged again if
                        // it comes back later.
                        lastTaskWarningKey = null;
                    }
                }
                else
                {
                    lastTaskWarningKey = null;
                }
            }
            catch (Exception exception)
            {
                configuration = null;
                installationInspection = null;
                runningFrontProcesses = Array.Empty<string>();
                updateTaskInspection = null;
                MaintenanceLog.Error("Cannot refresh maintenance dashboard state.", exception);
            }

            // These run after a failed load too, working from the reset snapshots.
            InitializePosAccount();
            ConfigurePluginDirectoryWatcher();
            UpdateStatusLabels();
            UpdateButtonState();
        }

        /// <summary>
        /// Runs on the first refresh only, because the flag is set in finally. A failed lookup is
        /// not retried, and the account stays null until chosen in the dialog. A saved SID is
        /// turned into an account name; otherwise the suggested console account is used.
        /// </summary>
        private void InitializePosAccount()
        {
            if (posAccountInitialized)
            {
                return;
            }

            try
            {
                selectedPosAccount = !string.IsNullOrWhiteSpace(configuration?.PosUserSid)
                    ? ActiveConsoleUser.GetAccountName(configuration.PosUserSid)
                    : ActiveConsoleUser.GetSuggestedAccount();
            }
            catch (Exception exception)
            {
                MaintenanceLog.Warn("Cannot suggest the POS Windows account: " + exception.Message);
            }
            finally
            {
                posAccountInitialized = true;
            }
        }

        /// <summary>
        /// Only stores the account and relabels the button. The new value reaches the system with
        /// the next install, repair or settings command through PrepareArguments.
        /// </summary>
        private void ConfigurePosAccount()
        {
            using (var dialog = new PosAccountDialog(text, selectedPosAccount))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                selectedPosAccount = dialog.SelectedAccount;
                UpdatePosAccountButtonText();
            }
        }

        /// <summary>
        /// Copies the arguments, or starts empty for null. For Install, Repair and UpdateSettings
        /// it appends --pos-user and the selected account, unless the caller passed one. Repair
        /// with ["repair"] and account A becomes ["repair", "--pos-user", "A"]; Update and Rollback
        /// never receive it.
        /// </summary>
        private string[] PrepareArguments(MaintenanceOperation operation, string[] arguments)
        {
            var prepared = arguments == null
                ? new List<string>()
                : arguments.ToList();
            var requiresAccount = operation == MaintenanceOperation.Install
                                  || operation == MaintenanceOperation.Repair
                                  || operation == MaintenanceOperation.UpdateSettings;
            if (requiresAccount
                && !string.IsNullOrWhiteSpace(selectedPosAccount)
                && !HasArgument(prepared, "pos-user"))
            {
                prepared.Add("--pos-user");
                prepared.Add(selectedPosAccount);
            }
            return prepared.ToArray();
        }

        /// <summary>
        /// Matches a whole token equal to "--" plus the name, ignoring case. For example, pos-user
        /// matches "--POS-USER".
        /// </summary>
        private static bool HasArgument(IEnumerable<string> arguments, string name)
        {
            var expected = "--" + name;
            return arguments.Any(argument =>
                string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The package cell prefers a loaded embedded package, then the loading text while the
        /// embedded check runs, then online availability or "-". After a failed embedded load, it
        /// falls through to the last branch.
        /// </summary>
        private void UpdateStatusLabels()
        {
            if (embeddedPackage != null)
            {
                // Two lines: API version and package version, then "TCP" and the HTTP port.
                packageValueLabel.Text = string.Format(
                    "{0} {1}\nTCP {2}",
                    embeddedPackage.ApiVersion,
                    embeddedPackage.Version,
                    embeddedPackage.HttpPort);
            }
            else if (hasEmbeddedPackage && !packageLoadComplete)
            {
                packageValueLabel.Text = text[UiString.PackageLoading];
            }
            else
            {
                packageValueLabel.Text = application.OnlineInstallationAvailable
                    ? text[UiString.OnlinePackage]
                    : "-";
            }

            UpdateInstalledStatus();
            UpdateLatestVersionStatus();

            // An empty process list reads as stopped in green. Otherwise the running names are
            // joined with commas and shown in red.
            if (runningFrontProcesses.Count == 0)
            {
                frontValueLabel.Text = text[UiString.FrontStopped];
                frontValueLabel.ForeColor = Success;
            }
            else
            {
                frontValueLabel.Text = text.Format(
                    UiString.FrontRunning,
                    string.Join(", ", runningFrontProcesses));
                frontValueLabel.ForeColor = Danger;
            }

            // Full task states are shown only when the background agent is configured. The Healthy
            // case also checks the agent heartbeat.
            if (configuration != null && configuration.BackgroundAgentConfigured)
            {
                // A missing inspection is treated as Unavailable.
                var taskState = updateTaskInspection?.State
                                ?? ScheduledUpdateTaskState.Unavailable;
                switch (taskState)
                {
                    case ScheduledUpdateTaskState.Healthy:
                        updatesValueLabel.Text = text.Format(
                            UiString.EnabledEveryMinutes,
                            configuration.EffectiveUpdateIntervalMinutes);
                        // Loads the runtime status from disk on every redraw, so a stale heartbeat
                        // changes the text on the next refresh.
                        var heartbeatFresh = IsAgentHeartbeatFresh(configuration);
                        updatesValueLabel.Text += "\n" + text[heartbeatFresh
                            ? UiString.UpdateAgentActive
                            : UiString.UpdateAgentNotConfirmed];
                        // A task that is healthy but has no fresh heartbeat keeps the interval
                        // text, adds a not-confirmed line and uses the darker accent.
                        updatesValueLabel.ForeColor = heartbeatFresh ? Success : AccentDark;
                        updateAgentPulse.Active = heartbeatFresh;
                        break;
                    case ScheduledUpdateTaskState.Missing:
                        updatesValueLabel.Text = text[UiString.UpdateTaskMissing];
                        updatesValueLabel.ForeColor = Danger;
                        updateAgentPulse.Active = false;
                        break;
                    case ScheduledUpdateTaskState.Drifted:
                        updatesValueLabel.Text = text[UiString.UpdateTaskDrifted];
                        updatesValueLabel.ForeColor = Danger;
                        updateAgentPulse.Active = false;
                        break;
                    default:
                        updatesValueLabel.Text = text[UiString.UpdateTaskUnavailable];
                        updatesValueLabel.ForeColor = TextSecondary;
                        updateAgentPulse.Active = false;
                        break;
                }

                // A pending-update line is appended only while the recorded package file still
                // exists.
                if (!string.IsNullOrWhiteSpace(configuration.PendingPackagePath)
                    && File.Exists(configuration.PendingPackagePath))
                {
                    updatesValueLabel.Text += "\n" + text[UiString.PendingUpdate];
                }
            }
            else
            {
                // Without an agent, an Unavailable inspection shows unavailable. Any present task
                // other than Missing shows as drifted, such as a Healthy task left while the agent
                // is off. Everything else shows Disabled.
                updateAgentPulse.Active = false;
                if (configuration != null
                    && updateTaskInspection?.State == ScheduledUpdateTaskState.Unavailable)
                {
                    updatesValueLabel.Text = text[UiString.UpdateTaskUnavailable];
                    updatesValueLabel.ForeColor = TextSecondary;
                }
                else if (configuration != null
                         && updateTaskInspection != null
                         && updateTaskInspection.State != ScheduledUpdateTaskState.Missing)
                {
                    updatesValueLabel.Text = text[UiString.UpdateTaskDrifted];
                    updatesValueLabel.ForeColor = Danger;
                }
                else
                {
                    updatesValueLabel.Text = text[UiString.Disabled];
                    updatesValueLabel.ForeColor = TextPrimary;
                }
            }

            // The install button reads Reinstall once the installation inspects as usable.
            var installedUsable = installationInspection != null && installationInspection.IsUsable;
            installButton.Text = installedUsable ? text[UiString.Reinstall] : text[UiString.Install];
            UpdatePosAccountButtonText();
        }

        private void UpdatePosAccountButtonText()
        {
            posAccountButton.Text = string.IsNullOrWhiteSpace(selectedPosAccount)
                ? text[UiString.PosAccount]
                : text[UiString.PosAccount] + ": " + selectedPosAccount;
        }

        /// <summary>
        /// Recomputes every control's Enabled flag from busy and the snapshots. Install needs a
        /// package source and a stopped front. Update needs configured updates. Rollback also needs
        /// a stopped front and an existing last backup directory.
        /// </summary>
        private void UpdateButtonState()
        {
            var frontStopped = runningFrontProcesses.Count == 0;
            var installedUsable = installationInspection != null && installationInspection.IsUsable;
            // In embedded mode only a loaded package counts as a source, whatever online
            // availability says.
            var hasPackageSource = hasEmbeddedPackage
                ? embeddedPackage != null
                : application.OnlineInstallationAvailable;
            installButton.Enabled = !busy && hasPackageSource && frontStopped;
            repairButton.Enabled = !busy && installedUsable;
            updateButton.Enabled = !busy && installedUsable
                                   && configuration != null
                                   && configuration.UpdatesConfigured;
            rollbackButton.Enabled = !busy && frontStopped && installedUsable
                && configuration != null
                && !string.IsNullOrWhiteSpace(configuration.LastBackupDirectory)
                && Directory.Exists(configuration.LastBackupDirectory);
            updateSettingsButton.Enabled = !busy && configuration != null;
            posAccountButton.Enabled = !busy;
            // Resolves the plugins directory on each call, so the button follows the latest
            // configuration. It may also be enabled when configuration is null, if the application
            // resolves a directory.
            pluginsButton.Enabled = !busy && !string.IsNullOrWhiteSpace(
                application.ResolvePluginsDirectory(configuration));
            refreshButton.Enabled = !busy;
            openLogsButton.Enabled = !busy;
            exportLogsButton.Enabled = !busy;
            closeButton.Enabled = !busy;
            languageSelector.Enabled = !busy;
        }

        /// <summary>
        /// Updating the buttons here makes every busy change disable or re-enable the controls at
        /// once.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            progressBar.Visible = value;
            UpdateButtonState();
        }

        /// <summary>
        /// Resets the activity area. The body warns that the front must be stopped whenever front
        /// processes were found.
        /// </summary>
        private void ShowReady()
        {
            resultTitleLabel.ForeColor = TextPrimary;
            resultTitleLabel.Text = text[UiString.Ready];
            resultBodyLabel.Text = runningFrontProcesses.Count == 0
                ? string.Empty : text[UiString.FrontMustBeStopped];
            logPathLabel.Text = text.Format(UiString.LogHint, MaintenanceLog.LogPath);
        }

        private void ShowWorking()
        {
            resultTitleLabel.ForeColor = Accent;
            resultTitleLabel.Text = text[UiString.Working];
            resultBodyLabel.Text = string.Empty;
            logPathLabel.Text = text.Format(UiString.LogHint, MaintenanceLog.LogPath);
        }

        /// <summary>
        /// Green title chosen by operation. Body text is cleared and the log hint stays on its own
        /// line.
        /// </summary>
        private void ShowSuccess(MaintenanceOperation operation)
        {
            resultTitleLabel.ForeColor = Success;
            switch (operation)
            {
                case MaintenanceOperation.Install:
                    resultTitleLabel.Text = text[UiString.InstallSucceeded];
                    break;
                case MaintenanceOperation.Repair:
                    resultTitleLabel.Text = text[UiString.RepairSucceeded];
                    break;
                case MaintenanceOperation.Update:
                    resultTitleLabel.Text = text[UiString.UpdateSucceeded];
                    break;
                case MaintenanceOperation.Rollback:
                    resultTitleLabel.Text = text[UiString.RollbackSucceeded];
                    break;
                case MaintenanceOperation.UpdateSettings:
                    resultTitleLabel.Text = text[UiString.UpdateChannelSaved];
                    break;
            }
            resultBodyLabel.Text = string.Empty;
            logPathLabel.Text = text.Format(UiString.LogHint, MaintenanceLog.LogPath);
        }

        /// <summary>
        /// Red title chosen by exit code. Codes not matched by a case show the generic
        /// unexpected-failure title.
        /// </summary>
        private void ShowFailure(int exitCode)
        {
            resultTitleLabel.ForeColor = Danger;
            switch (exitCode)
            {
                case ExitCodes.PackageValidationFailed:
                    resultTitleLabel.Text = text[UiString.PackageInvalid];
                    break;
                case ExitCodes.FrontIsRunning:
                    resultTitleLabel.Text = text[UiString.FrontMustBeStopped];
                    break;
                case ExitCodes.InstallationNotFound:
                    resultTitleLabel.Text = text[UiString.InstallationMissing];
                    break;
                case ExitCodes.SystemConfigurationFailed:
                    resultTitleLabel.Text = text[UiString.SystemConfigurationFailed];
                    break;
                case ExitCodes.UrlReservationConflict:
                    resultTitleLabel.Text = text[UiString.UrlReservationConflict];
                    break;
                case ExitCodes.UpdateFailed:
                    resultTitleLabel.Text = text[UiString.UpdateFailed];
                    break;
                case ExitCodes.OperationInProgress:
                    resultTitleLabel.Text = text[UiString.OperationInProgress];
                    break;
                default:
                    resultTitleLabel.Text = text[UiString.UnexpectedFailure];
                    break;
            }
            // On failure the log hint moves into the body with the path filled in, and the
            // separate path line is cleared, so the path appears once.
            resultBodyLabel.Text = text[UiString.LogHint].Replace("{0}", MaintenanceLog.LogPath);
            logPathLabel.Text = string.Empty;
        }

        /// <summary>
        /// Relabels every control for the current language and reruns UpdateStatusLabels and
        /// ShowReady. ShowReady overwrites the activity area, so a language change clears any
        /// success or failure message shown.
        /// </summary>
        private void ApplyText()
        {
            Text = text[UiString.WindowTitle];
            // The setup subtitle is used when there is a package source, embedded or online, and
            // the maintenance subtitle otherwise.
            subtitleLabel.Text = text[
                hasEmbeddedPackage || application.OnlineInstallationAvailable
                    ? UiString.SetupSubtitle
                    : UiString.MaintenanceSubtitle];
            languageLabel.Text = text[UiString.Language];
            systemStatusLabel.Text = text[UiString.SystemStatus];
            packageCaptionLabel.Text = text[UiString.Package];
            installedCaptionLabel.Text = text[UiString.Installed];
            latestCaptionLabel.Text = text[UiString.LatestVersion];
            frontCaptionLabel.Text = text[UiString.Front];
            updatesCaptionLabel.Text = text[UiString.AutoUpdates];
            actionsLabel.Text = text[UiString.Actions];
            activityLabel.Text = text[UiString.Activity];
            repairButton.Text = text[UiString.Repair];
            updateButton.Text = text[UiString.CheckUpdates];
            rollbackButton.Text = text[UiString.Rollback];
            updateSettingsButton.Text = text[UiString.UpdateSettings];
            UpdatePosAccountButtonText();
            pluginsButton.Text = text[UiString.ManagePlugins];
            refreshButton.Text = text[UiString.Refresh];
            openLogsButton.Text = text[UiString.OpenLogs];
            exportLogsButton.Text = text[UiString.ExportLogs];
            closeButton.Text = text[UiString.Close];
            UpdateStatusLabels();
            ShowReady();
        }

        /// <summary>
        /// The selector is disabled while busy, so the language cannot change mid-operation. A
        /// non-LanguageOption selection is ignored.
        /// </summary>
        private void LanguageSelectorChanged(object sender, EventArgs e)
        {
            if (!(languageSelector.SelectedItem is LanguageOption option))
            {
                return;
            }

            text = MaintenanceUiText.ForLanguage(option.Code);
            ApplyText();
        }

        /// <summary>
        /// Creates the log directory if it is absent, then opens it through the shell. An empty
        /// directory name goes through the same catch as other failures and shows the open-failed
        /// title.
        /// </summary>
        private void OpenLogsButtonClick(object sender, EventArgs e)
        {
            try
            {
                var directory = Path.GetDirectoryName(MaintenanceLog.LogPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    throw new DirectoryNotFoundException();
                }

                Directory.CreateDirectory(directory);
                Process.Start(new ProcessStartInfo
                {
                    FileName = directory,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                MaintenanceLog.Error("Cannot open the maintenance log directory.", exception);
                resultTitleLabel.ForeColor = Danger;
                resultTitleLabel.Text = text[UiString.OpenLogFailed];
            }
        }

        /// <summary>
        /// Has its own busy guard because it does not go through RunCommandAsync. The folder dialog
        /// appears before busy is set. Export changes neither ExitCode nor the status snapshots,
        /// because no RefreshState follows.
        /// </summary>
        private async Task ExportLogsButtonClickAsync()
        {
            if (busy)
            {
                return;
            }

            using (var dialog = new FolderBrowserDialog
            {
                Description = text[UiString.ExportLogs],
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                ShowNewFolderButton = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                SetBusy(true);
                resultTitleLabel.ForeColor = Accent;
                resultTitleLabel.Text = text[UiString.Working];
                resultBodyLabel.Text = string.Empty;
                try
                {
                    // The bundle is written on a worker thread into the chosen folder, and its
                    // returned path is used for the message and for opening the folder.
                    var exportedPath = await Task.Run(
                        () => DiagnosticsBundle.Export(dialog.SelectedPath));
                    resultTitleLabel.ForeColor = Success;
                    resultTitleLabel.Text = text.Format(
                        UiString.ExportLogsSucceeded,
                        exportedPath);
                    // Opening the containing folder sits inside the try. If the shell launch
                    // throws, the success title is replaced by the export-failed title.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.GetDirectoryName(exportedPath),
                        UseShellExecute = true
                    });
                }
                catch (Exception exception)
                {
                    MaintenanceLog.Error("Cannot export SyviVel diagnostics.", exception);
                    resultTitleLabel.ForeColor = Danger;
                    resultTitleLabel.Text = text[UiString.ExportLogsFailed];
                }
                finally
                {
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Has no busy check of its own; the plugins button is disabled while busy. After the modal
        /// dialog closes, state is refreshed before the update settings dialog may open, so that
        /// dialog sees current configuration.
        /// </summary>
        private async Task OpenPluginManagerAsync()
        {
            // With no resolvable plugins directory, the installation-missing title is shown and no
            // dialog opens.
            var pluginsDirectory = application.ResolvePluginsDirectory(configuration);
            if (string.IsNullOrWhiteSpace(pluginsDirectory))
            {
                resultTitleLabel.ForeColor = Danger;
                resultTitleLabel.Text = text[UiString.InstallationMissing];
                return;
            }
            var openUpdateSettings = false;
            using (var dialog = new PluginManagerDialog(
                text,
                pluginsDirectory,
                configuration?.ApiVersion ?? application.DetectFrontApiVersion(),
                configuration,
                cachedCatalogOnly: false))
            {
                dialog.ShowDialog(this);
                openUpdateSettings = dialog.OpenUpdateSettingsRequested;
            }
            // Refreshes after the dialog, since plugin changes made there may affect installation
            // state.
            RefreshState();
            if (openUpdateSettings)
            {
                await ConfigureUpdatesAsync();
            }
        }

        /// <summary>
        /// Closing is refused while busy, with a beep and a wait message. Otherwise the timers and
        /// the watcher are disposed, so no late tick or file event refreshes a closing form.
        /// </summary>
        private void DashboardFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!busy)
            {
                stateRefreshTimer.Stop();
                stateRefreshTimer.Dispose();
                periodicStateRefreshTimer.Stop();
                periodicStateRefreshTimer.Dispose();
                DisposePluginDirectoryWatcher();
                return;
            }
            e.Cancel = true;
            SystemSounds.Beep.Play();
            resultBodyLabel.Text = text[UiString.WaitForOperation];
        }

        private void UpdateInstalledStatus()
        {
            // A missing inspection and a NotConfigured state both show as not installed in neutral
            // colour, not as an error.
            if (installationInspection == null
                || installationInspection.State == PluginInstallationState.NotConfigured)
            {
                installedValueLabel.Text = text[UiString.NotInstalled];
                installedValueLabel.ForeColor = TextPrimary;
                return;
            }

            // Missing and Invalid show in the danger colour. Any other state shows API version,
            // installed version and port, in the darker accent when the installed version differs
            // from the configured one.
            switch (installationInspection.State)
            {
                case PluginInstallationState.Missing:
                    installedValueLabel.Text = text[UiString.PluginMissing];
                    installedValueLabel.ForeColor = Danger;
                    break;
                case PluginInstallationState.Invalid:
                    installedValueLabel.Text = text[UiString.PluginInvalid];
                    installedValueLabel.ForeColor = Danger;
                    break;
                default:
                    installedValueLabel.Text = string.Format(
                        "{0} {1}\nTCP {2}",
                        configuration.ApiVersion,
                        installationInspection.Version,
                        configuration.HttpPort);
                    installedValueLabel.ForeColor = installationInspection.VersionMatchesConfiguration
                        ? TextPrimary
                        : AccentDark;
                    break;
            }
        }

        /// <summary>
        /// Shows not-checked unless updates are configured, the installation is usable and both
        /// versions parse as System.Version. Comparison is by numeric component, so installed 1.2.0
        /// and latest 1.10.0 show 1.10.0 as available. A value such as "1.2.0-beta" does not parse
        /// and shows not-checked.
        /// </summary>
        private void UpdateLatestVersionStatus()
        {
            if (configuration == null
                || !configuration.UpdatesConfigured
                || installationInspection == null
                || !installationInspection.IsUsable
                || string.IsNullOrWhiteSpace(configuration.LastKnownAvailableVersion)
                || !Version.TryParse(installationInspection.Version, out var installedVersion)
                || !Version.TryParse(
                       configuration.LastKnownAvailableVersion,
                       out var latestVersion))
            {
                latestValueLabel.Text = text[UiString.LatestNotChecked];
                latestValueLabel.ForeColor = TextSecondary;
                return;
            }

            // An equal or older last-known version shows as current, in green.
            if (latestVersion > installedVersion)
            {
                latestValueLabel.Text = text.Format(UiString.LatestAvailable, latestVersion);
                latestValueLabel.ForeColor = AccentDark;
            }
            else
            {
                latestValueLabel.Text = text.Format(UiString.LatestCurrent, latestVersion);
                latestValueLabel.ForeColor = Success;
            }
        }

        /// <summary>
        /// The heartbeat is fresh within twice the update interval, with a floor of 10 minutes. An
        /// interval of 3 gives 10 minutes and an interval of 60 gives 120. A missing heartbeat is
        /// never fresh.
        /// </summary>
        private static bool IsAgentHeartbeatFresh(MaintenanceConfiguration configuration)
        {
            var heartbeat = MaintenanceRuntimeStatus.Load().LastAgentHeartbeatUtc;
            if (!heartbeat.HasValue)
            {
                return false;
            }

            var maximumAge = TimeSpan.FromMinutes(Math.Max(10, configuration.EffectiveUpdateIntervalMinutes * 2));
            return DateTime.UtcNow - heartbeat.Value <= maximumAge;
        }

        /// <summary>
        /// Watches the parent of the configured plugin directory, subdirectories included, so
        /// changes in sibling folders also trigger refreshes. The watcher is left alone when the
        /// resolved path matches the watched one, and two nulls count as equal. For example, a
        /// plugin directory a\b gives a watched path of a.
        /// </summary>
        private void ConfigurePluginDirectoryWatcher()
        {
            var pluginsDirectory = configuration == null
                                   || string.IsNullOrWhiteSpace(configuration.PluginDirectory)
                ? null
                : Directory.GetParent(configuration.PluginDirectory)?.FullName;
            if (string.Equals(
                    watchedPluginsDirectory,
                    pluginsDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DisposePluginDirectoryWatcher();
            // The old watcher is already gone and the watched path cleared, so if the folder is
            // absent now, a later refresh can start watching once it exists.
            if (string.IsNullOrWhiteSpace(pluginsDirectory)
                || !Directory.Exists(pluginsDirectory))
            {
                return;
            }

            pluginDirectoryWatcher = new FileSystemWatcher(pluginsDirectory)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                               | NotifyFilters.LastWrite
            };
            // Watcher events arrive on thread-pool threads, which is why every handler goes
            // through QueueStateRefresh instead of touching controls.
            pluginDirectoryWatcher.Changed += PluginDirectoryChanged;
            pluginDirectoryWatcher.Created += PluginDirectoryChanged;
            pluginDirectoryWatcher.Deleted += PluginDirectoryChanged;
            pluginDirectoryWatcher.Renamed += PluginDirectoryRenamed;
            pluginDirectoryWatcher.EnableRaisingEvents = true;
            watchedPluginsDirectory = pluginsDirectory;
        }

        /// <summary>
        /// Stops events before disposing and clears the watched path, so the next configure call
        /// always builds a new watcher.
        /// </summary>
        private void DisposePluginDirectoryWatcher()
        {
            if (pluginDirectoryWatcher != null)
            {
                pluginDirectoryWatcher.EnableRaisingEvents = false;
                pluginDirectoryWatcher.Dispose();
                pluginDirectoryWatcher = null;
            }
            watchedPluginsDirectory = null;
        }

        private void PluginDirectoryChanged(object sender, FileSystemEventArgs e)
        {
            QueueStateRefresh();
        }

        private void PluginDirectoryRenamed(object sender, RenamedEventArgs e)
        {
            QueueStateRefresh();
        }

        /// <summary>
        /// Marshals the request to the UI thread with BeginInvoke and restarts the debounce timer
        /// there. The busy check skips the restart during operations, since each operation ends
        /// with its own RefreshState.
        /// </summary>
        private void QueueStateRefresh()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (busy)
                    {
                        return;
                    }
                    // Stopping before starting resets the countdown. Every new event therefore
                    // pushes the single refresh another 450 ms later.
                    stateRefreshTimer.Stop();
                    stateRefreshTimer.Start();
                }));
            }
            catch (InvalidOperationException)
            {
                // The form may close between the event and invocation.
            }
        }

        /// <summary>
        /// Stops the timer first, so it fires once per burst. It skips the refresh when an
        /// operation started during the delay.
        /// </summary>
        private void StateRefreshTimerTick(object sender, EventArgs e)
        {
            stateRefreshTimer.Stop();
            if (!busy)
            {
                RefreshState();
            }
        }

        /// <summary>
        /// Skipped while busy, because the running operation refreshes when it finishes.
        /// </summary>
        private void PeriodicStateRefreshTimerTick(object sender, EventArgs e)
        {
            if (!busy)
            {
                RefreshState();
            }
        }

        /// <summary>
        /// Combo box item. ToString supplies the displayed name, and Code is passed to
        /// MaintenanceUiText.ForLanguage when the item is selected.
        /// </summary>
        private sealed class LanguageOption
        {
            public LanguageOption(string code, string displayName)
            {
                Code = code;
                DisplayName = displayName;
            }

            public string Code { get; }
            private string DisplayName { get; }

            public override string ToString()
            {
                return DisplayName;
            }
        }
    }
}
