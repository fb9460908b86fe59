/*
 * Builds small fixed-size modal forms in one shared palette. Build creates a form with a wrapped
 * text label docked at the top and a right-to-left button strip docked at the bottom, and it sizes
 * the form's height from the measured text. Each public method then adds its buttons through
 * AddButton, shows the form modally and maps the DialogResult to its return value. Because the
 * strip flows right to left, the first button added sits rightmost.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelneZo
{
    /// <summary>统一风格的模态对话框：提示（Info）、确认（Confirm）、单选（Choose）。</summary>
    internal static class StyledDialog
    {
        private static readonly Color Paper = ColorTranslator.FromHtml("#F2EFE3");
        private static readonly Color Brand = ColorTranslator.FromHtml("#17794A");
        private static readonly Color Danger = ColorTranslator.FromHtml("#C0392B");

        public static void Info(IWin32Window owner, string title, string text)
        {
            // The using disposes the form after ShowDialog returns, since a form shown modally is
            // not disposed when it closes.
            using (var f = Build(title, text, out FlowLayoutPanel buttons))
            {
                var ok = AddButton(buttons, "知道了", DialogResult.OK, Brand);
                // Enter and Esc both close the dialog with OK.
                f.AcceptButton = ok;
                f.CancelButton = ok;
                f.ShowDialog(owner);
            }
        }

        /// <summary>确认框：点确认按钮返回 true，取消或关闭返回 false。danger 时确认按钮为红色。</summary>
        public static bool Confirm(IWin32Window owner, string title, string text, string okText, bool danger = false)
        {
            using (var f = Build(title, text, out FlowLayoutPanel buttons))
            {
                // Cancel is added first, so it sits at the far right and OK sits to its left.
                var cancel = AddButton(buttons, "取消", DialogResult.Cancel, Color.Gray);
                var ok = AddButton(buttons, string.IsNullOrEmpty(okText) ? "确定" : okText, DialogResult.OK, danger ? Danger : Brand);
                f.CancelButton = cancel;
                // 危险操作的回车落在取消上，不会误确认。
                f.AcceptButton = danger ? cancel : ok;
                // Closing with the title-bar X yields Cancel, so the result is false.
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>从若干选项中选一个；返回选中的选项文本，取消或没有选项时返回 null。</summary>
        public static string Choose(IWin32Window owner, string title, string prompt, string[] options)
        {
            if (options == null || options.Length == 0) return null;
            using (var f = Build(title, prompt, out FlowLayoutPanel buttons))
            {
                // The list is 22 px per row plus 8, capped at 240. Three options give 74 px. Ten
                // options give 228 px. Eleven or more would need 250 px or more, so the list is
                // capped and scrolls. IntegralHeight is off, so the exact height is kept.
                var list = new ListBox { Dock = DockStyle.Top, Height = Math.Min(240, 22 * options.Length + 8), IntegralHeight = false };
                list.Items.AddRange(options);
                // The first option is preselected, so pressing Enter confirms it without any
                // click.
                list.SelectedIndex = 0;
                f.Controls.Add(list);
                // Moving the list to the front of the z-order makes it dock after the label, so it
                // appears below the prompt instead of above it.
                list.BringToFront();
                // The form grows by the list's height so the label and buttons keep their space.
                f.Height += list.Height;
                var cancel = AddButton(buttons, "取消", DialogResult.Cancel, Color.Gray);
                var ok = AddButton(buttons, "确定", DialogResult.OK, Brand);
                // Setting DialogResult on a modal form closes it, so a double-click acts like
                // pressing OK.
                list.DoubleClick += (s, e) => { if (list.SelectedIndex >= 0) { f.DialogResult = DialogResult.OK; } };
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // The selection is checked again, and the option text is returned from the
                // caller's own array.
                return f.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 ? options[list.SelectedIndex] : null;
            }
        }

        private static Form Build(string title, string text, out FlowLayoutPanel buttons)
        {
            var f = new Form
            {
                Text = title ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Paper,
                Font = SystemFonts.MessageBoxFont,
                Width = 420,
                Padding = new Padding(16),
            };
            // The label has a fixed width of 370 px. Its height is set on the next line from the
            // text wrapped to that width.
            var label = new Label { Text = text ?? "", Dock = DockStyle.Top, AutoSize = false, MaximumSize = new Size(370, 0) };
            label.Size = new Size(370, TextRenderer.MeasureText(label.Text, f.Font, new Size(370, 0), TextFormatFlags.WordBreak).Height + 12);
            buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(0, 8, 0, 0) };
            f.Controls.Add(label);
            f.Controls.Add(buttons);
            // Beyond the label and the buttons, 90 px are added for the form's padding and its
            // title bar and borders.
            f.Height = label.Height + buttons.Height + 90;
            return f;
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, DialogResult result, Color back)
        {
            // Every button uses white text on the given color. AutoSize lets long text grow a
            // button past the 88×30 minimum.
            var b = new Button { Text = text, DialogResult = result, AutoSize = true, MinimumSize = new Size(88, 30), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White };
            b.FlatAppearance.BorderSize = 0;
            panel.Controls.Add(b);
            return b;
        }
    }
}
