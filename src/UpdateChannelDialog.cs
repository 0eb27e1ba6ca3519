/*
 * A modal form that collects the update channel settings and hands them back through its
 * properties once it closes. Callers read Action first: only Enable fills the other properties,
 * Disable sets just the action, and Cancel leaves None. The constructor trims and keeps the
 * incoming manifest and catalog URLs so that Enable can tell whether the manifest changed, which
 * makes a certificate mandatory, and whether the catalog changed. A failed check keeps the form
 * open and shows the reason in MessageLabel.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Edits the signed update channel: manifest and catalog URLs, signed HTTP, the pinned
    /// certificate and the check interval. It answers Enable with the new values, Disable after a
    /// confirmation, or None.
    /// </summary>
    internal sealed class UpdateChannelDialog : MaintenanceDialog
    {
        private readonly MaintenanceUiText text;
        private readonly string originalManifestUrl;
        private readonly string originalCatalogUrl;
        /// <summary>
        /// Decides three things: the certificate label (optional or not), whether the Disable
        /// button exists, and whether an unchanged manifest can be saved without a certificate.
        /// </summary>
        private readonly bool updatesConfigured;
        private readonly TextBox manifestBox = new TextBox();
        private readonly TextBox catalogBox = new TextBox();
        private readonly CheckBox allowHttpBox = new CheckBox { AutoSize = true };
        private readonly TextBox certificateBox = new TextBox();
        private readonly NumericUpDown intervalBox = new NumericUpDown
        {
            Minimum = MaintenanceConfiguration.MinimumUpdateIntervalMinutes,
            Maximum = MaintenanceConfiguration.MaximumUpdateIntervalMinutes
        };

        public UpdateChannelDialog(
            MaintenanceUiText text,
            string manifestUrl,
            string pluginCatalogUrl,
            bool allowHttp,
            bool updatesConfigured,
            int intervalMinutes)
            : base(text, UiString.UpdateDialogTitle, 640)
        {
            this.text = text;
            this.updatesConfigured = updatesConfigured;
            originalManifestUrl = (manifestUrl ?? string.Empty).Trim();
            originalCatalogUrl = (pluginCatalogUrl ?? string.Empty).Trim();

            AddField(text[UiString.ManifestUrl], manifestBox).Text = originalManifestUrl;
            AddField(text[UiString.MarketplaceCatalogUrl], catalogBox).Text = originalCatalogUrl;
            allowHttpBox.Text = text[UiString.AllowSignedHttp];
            allowHttpBox.Checked = allowHttp;
            AddField(string.Empty, allowHttpBox);
            var browseButton = new Button { Text = text[UiString.Browse], AutoSize = true };
            browseButton.Click += (sender, args) => BrowseCertificate();
            AddField(text[updatesConfigured ? UiString.CertificateOptional : UiString.Certificate], certificateBox, browseButton);
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // a stored interval is normalized before it is assigned.
            AddField(text[UiString.UpdateIntervalMinutes], intervalBox).Value =
                MaintenanceConfiguration.NormalizeUpdateIntervalMinutes(intervalMinutes);

            // As AcceptButton, Enter runs Enable; as CancelButton, Esc closes with Cancel and
            // Action stays None.
            AcceptButton = AddButton(text[UiString.EnableUpdates], true, (sender, args) => Enable());
            CancelButton = AddButton(text[UiString.Cancel], false, (sender, args) => Finish(DialogResult.Cancel));
            // Disable is offered only when there is a configured channel to turn off.
            if (updatesConfigured)
                AddButton(text[UiString.DisableUpdates], false, (sender, args) => Disable());
        }

        public UpdateChannelAction Action { get; private set; } = UpdateChannelAction.None;
        public string ManifestUrl { get; private set; }
        public bool AllowHttpUpdates { get; private set; }
        public string CertificatePath { get; private set; }
        public int UpdateIntervalMinutes { get; private set; }
        public string PluginCatalogUrl { get; private set; }
        public bool PluginCatalogChanged { get; private set; }

        /// <summary>
        /// URLs must pass UpdateUriPolicy with the HTTP choice. A certificate file is needed when
        /// updates are not configured yet or the manifest changes, and must exist when given.
        /// </summary>
        private void Enable()
        {
            string manifest = manifestBox.Text.Trim();
            string catalog = catalogBox.Text.Trim();
            string certificate = certificateBox.Text.Trim();
            bool allowHttp = allowHttpBox.Checked;

            // An empty catalog means no catalog and is allowed, but the manifest must always pass.
            // Both URLs use the same HTTP choice, and either failure, including an empty manifest,
            // shows the one HTTPS message.
            if (!UpdateUriPolicy.TryCreate(manifest, allowHttp, out _)
                || (catalog.Length > 0 && !UpdateUriPolicy.TryCreate(catalog, allowHttp, out _)))
            {
                MessageLabel.Text = text[UiString.HttpsRequired];
                return;
            }

            // Example: updates are configured, the manifest is unchanged and the certificate box
            // is empty, so no certificate is needed and CertificatePath ends up null. If the
            // manifest is edited instead, File.Exists("") is false and the form refuses.
            bool certificateNeeded = !updatesConfigured || !string.Equals(manifest, originalManifestUrl, StringComparison.Ordinal);
            // A certificate that is typed in must exist even when none is needed.
            if ((certificateNeeded || certificate.Length > 0) && !File.Exists(certificate))
            {
                MessageLabel.Text = text[UiString.CertificateRequired];
                return;
            }

            Action = UpdateChannelAction.Enable;
            ManifestUrl = manifest;
            AllowHttpUpdates = allowHttp;
            // Resolved against the current directory now, so a later change of directory cannot
            // change which file is meant.
            CertificatePath = certificate.Length == 0 ? null : Path.GetFullPath(certificate);
            UpdateIntervalMinutes = (int)intervalBox.Value;
            PluginCatalogUrl = catalog;
            // Clearing the catalog box also counts as a change, and it is reported with an empty
            // URL.
            PluginCatalogChanged = !string.Equals(catalog, originalCatalogUrl, StringComparison.Ordinal);
            Finish(DialogResult.OK);
        }

        private void Disable()
        {
            // Any answer but Yes leaves the dialog open and Action unchanged.
            if (MessageBox.Show(this, text[UiString.ConfirmDisable], text[UiString.ConfirmDisableTitle],
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            Action = UpdateChannelAction.Disable;
            Finish(DialogResult.OK);
        }

        private void BrowseCertificate()
        {
            // CheckFileExists only covers files picked here; a typed path is checked again in
            // Enable.
            using (var dialog = new OpenFileDialog { Filter = "*.cer|*.cer|*.*|*.*", CheckFileExists = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    certificateBox.Text = dialog.FileName;
            }
        }
    }
}
