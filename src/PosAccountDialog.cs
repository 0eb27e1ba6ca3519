/*
 * Lets the user type a Windows account, shows its resolved SID, and accepts the dialog only when
 * that account resolves. Resolve runs when focus leaves the name box, on Save, and once at start
 * when a current account is given. Each run first clears the SID box and the message line, then
 * refills one of them, so both follow the latest text.
 */
using System;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Chooses the Windows account that runs Front, by name or SID; the account must resolve to a
    /// SID before it is saved.
    /// </summary>
    internal sealed class PosAccountDialog : MaintenanceDialog
    {
        private readonly MaintenanceUiText text;
        private readonly TextBox accountBox = new TextBox();
        private readonly TextBox sidBox = new TextBox { ReadOnly = true };

        public PosAccountDialog(MaintenanceUiText text, string currentAccount)
            : base(text, UiString.PosAccountDialogTitle, 520)
        {
            this.text = text;
            AddText(text[UiString.PosAccountDescription], TextSecondary);
            AddField(text[UiString.AccountName], accountBox).Text = currentAccount ?? string.Empty;
            AddField(text[UiString.AccountSid], sidBox);
            // Resolving when focus leaves the box gives feedback before Save. Save resolves again,
            // so a name that was edited without leaving the box is still checked.
            accountBox.Leave += (sender, args) => Resolve();

            AcceptButton = AddButton(text[UiString.Save], true, (sender, args) =>
            {
                if (Resolve())
                {
                    // The trimmed account name is what gets saved, not the SID shown in the box.
                    SelectedAccount = accountBox.Text.Trim();
                    Finish(DialogResult.OK);
                }
            });
            CancelButton = AddButton(text[UiString.Cancel], false, (sender, args) => Finish(DialogResult.Cancel));
            if (!string.IsNullOrWhiteSpace(currentAccount)) Resolve();
        }

        public string SelectedAccount { get; private set; }

        /// <summary>Shows the SID of the typed account, or InvalidAccount when it does not resolve.</summary>
        private bool Resolve()
        {
            sidBox.Text = string.Empty;
            MessageLabel.Text = string.Empty;
            if (!string.IsNullOrWhiteSpace(accountBox.Text))
            {
                try
                {
                    // Only SystemConfigurationException is caught. A blank name and a failed
                    // resolution both end at the InvalidAccount message below.
                    sidBox.Text = ActiveConsoleUser.ResolveSid(accountBox.Text).Value;
                    return true;
                }
                catch (SystemConfigurationException exception)
                {
                    MaintenanceLog.Warn(exception.Message);
                }
            }
            MessageLabel.Text = text[UiString.InvalidAccount];
            return false;
        }
    }
}
