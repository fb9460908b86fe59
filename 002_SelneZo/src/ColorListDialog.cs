/*
 * Builds a modal color picker in which each non-blank entry of the given list becomes a flat
 * button painted in that color. Clicking a button stores its original text in SelectedColor and
 * closes the dialog with OK. Cancel or Escape closes it with Cancel and leaves SelectedColor null,
 * so callers should read it only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelneZo
{
    internal sealed class ColorListDialog : Form
    {
        public string SelectedColor { get; private set; }

        public ColorListDialog(string title, string[] colors)
        {
            Text = string.IsNullOrEmpty(title) ? "选择颜色" : title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            // Color buttons panel
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MaximumSize = new Size(520, 0),
                Margin = new Padding(0, 0, 0, 8)
            };

            // A null list yields a dialog with only the cancel button.
            foreach (string col in colors ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(col)) continue;
                Color c;
                try
                {
                    c = ColorTranslator.FromHtml(col);
                }
                catch
                {
                    // Text that FromHtml cannot parse still gets a button, shown in the default
                    // control color, and still returns its original text.
                    c = SystemColors.Control;
                }

                // Perceived brightness picks a readable text color: pure red gives 76.2, under
                // 140, so white text; yellow gives 225.9, so black.
                double luma = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                Button btn = new Button
                {
                    Text = col,
                    Width = 110,
                    Height = 36,
                    Margin = new Padding(4),
                    BackColor = c,
                    ForeColor = luma < 140 ? Color.White : Color.Black,
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.OK,
                    Tag = col
                };
                // The click handler runs before the button's DialogResult closes the form, so
                // SelectedColor is set by the time ShowDialog returns OK.
                btn.Click += (s, e) =>
                {
                    SelectedColor = (string)((Button)s).Tag;
                };
                panel.Controls.Add(btn);
            }

            // Cancel button
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom, Height = 32, Margin = new Padding(0) };

            Controls.Add(panel);
            Controls.Add(cancel);

            AcceptButton = null; // no default accept; user clicks a color
            // Pressing Escape triggers this button.
            CancelButton = cancel;
        }
    }
}
