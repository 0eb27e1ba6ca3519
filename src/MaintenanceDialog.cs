using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyviVel.Maintenance
{
    /// <summary>
    /// Shared look of the dashboard's dialogs: a description, captioned fields in rows, a red
    /// message line and the buttons at the bottom right, in the dashboard's colours and fonts.
    /// </summary>
    internal abstract class MaintenanceDialog : Form
    {
        protected static readonly Color Accent = MaintenanceDashboard.Accent;
        protected static readonly Color TextPrimary = MaintenanceDashboard.TextPrimary;
        protected static readonly Color TextSecondary = MaintenanceDashboard.TextSecondary;
        protected static readonly Color Danger = MaintenanceDashboard.Danger;

        private readonly TableLayoutPanel fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            Padding = new Padding(18, 14, 18, 6)
        };
        private readonly FlowLayoutPanel buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 52,
            Padding = new Padding(12, 8, 12, 8)
        };

        protected MaintenanceDialog(MaintenanceUiText text, UiString title, int width)
        {
            Text = text[title];
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            ForeColor = TextPrimary;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(width, 120);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowOnly;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(fields);
            Controls.Add(buttons);
            MessageLabel = AddText(string.Empty, Danger);
        }

        /// <summary>The red line where a rule that failed is named.</summary>
        protected Label MessageLabel { get; }

        protected Label AddText(string value, Color color)
        {
            return AddRow(new Label { Text = value, ForeColor = color, AutoSize = true, MaximumSize = new Size(ClientSize.Width - 40, 0), Margin = new Padding(0, 4, 0, 8) });
        }

        /// <summary>Adds a control across both columns.</summary>
        protected T AddRow<T>(T control) where T : Control
        {
            fields.Controls.Add(control);
            fields.SetColumnSpan(control, 2);
            return control;
        }

        /// <summary>Adds a captioned row; extra, such as a Browse button, follows the control.</summary>
        protected T AddField<T>(string caption, T control, Control extra = null) where T : Control
        {
            fields.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 12, 6) });
            control.Dock = DockStyle.Fill;
            if (extra == null)
            {
                fields.Controls.Add(control);
                return control;
            }

            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = new Padding(0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.Controls.Add(control, 0, 0);
            row.Controls.Add(extra, 1, 0);
            fields.Controls.Add(row);
            return control;
        }

        /// <summary>Buttons are placed from the right, in the order they are added.</summary>
        protected Button AddButton(string caption, bool primary, EventHandler click)
        {
            var button = new Button
            {
                Text = caption,
                AutoSize = true,
                MinimumSize = new Size(100, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Color.White,
                ForeColor = primary ? Color.White : TextPrimary,
                UseVisualStyleBackColor = false,
                Margin = new Padding(8, 0, 0, 0)
            };
            button.FlatAppearance.BorderColor = primary ? Accent : Color.FromArgb(188, 198, 205);
            button.Click += click;
            buttons.Controls.Add(button);
            return button;
        }

        /// <summary>Closes the dialog with result; OK answers the choice, Cancel answers none.</summary>
        protected void Finish(DialogResult result)
        {
            DialogResult = result;
            Close();
        }
    }
}
