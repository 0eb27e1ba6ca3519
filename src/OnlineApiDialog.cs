using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Asks which Front API an online installation is for, starting at the detected or configured
    /// one.
    /// </summary>
    internal sealed class OnlineApiDialog : MaintenanceDialog
    {
        private readonly ComboBox apiSelector = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public OnlineApiDialog(MaintenanceUiText text, IReadOnlyList<string> apiVersions, string currentApiVersion)
            : base(text, UiString.SelectApiTitle, 460)
        {
            AddText(text.Format(UiString.SelectApiDescription, currentApiVersion ?? text[UiString.Unknown]), TextSecondary);
            AddField(text[UiString.ApiVersion], apiSelector);
            apiSelector.Items.AddRange(apiVersions.Cast<object>().ToArray());
            apiSelector.SelectedItem = apiVersions.FirstOrDefault(version =>
                string.Equals(version, currentApiVersion, StringComparison.OrdinalIgnoreCase)) ?? apiVersions.FirstOrDefault();

            AcceptButton = AddButton(text[UiString.Install], true, (sender, args) =>
            {
                if (apiSelector.SelectedItem == null) return;
                SelectedApiVersion = (string)apiSelector.SelectedItem;
                Finish(DialogResult.OK);
            });
            CancelButton = AddButton(text[UiString.Cancel], false, (sender, args) => Finish(DialogResult.Cancel));
        }

        public string SelectedApiVersion { get; private set; }
    }
}
