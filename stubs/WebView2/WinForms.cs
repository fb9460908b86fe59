// Stand-in for the WinForms WebView2 control: shows the page address and what the host pushes, and lets a message be typed and posted as the page would.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Unlike the real control, which renders pages in an embedded browser and builds its core from
    /// the given environment, this one shows text boxes, ignores the environment and returns an
    /// already finished task.
    /// </summary>
    public class WebView2 : UserControl
    {
        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly TextBox _log = new TextBox { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Fill };
        private readonly Button _send = new Button { Dock = DockStyle.Right, Text = "postMessage", Width = 100 };

        public WebView2()
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            bottom.Controls.Add(_input);
            bottom.Controls.Add(_send);
            Controls.Add(_log);
            Controls.Add(_address);
            Controls.Add(bottom);
            _send.Click += (s, e) => { if (CoreWebView2 != null && _input.Text.Length > 0) { CoreWebView2.PostMessageFromPage(_input.Text); _input.Clear(); } };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => _log.BackColor; set => _log.BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Changed += Show;
            }
            return Task.FromResult(0);
        }

        private void Show(string line)
        {
            Action a = () =>
            {
                if (line.StartsWith("navigate ", StringComparison.Ordinal)) _address.Text = CoreWebView2.Source;
                _log.AppendText(line + Environment.NewLine);
            };
            if (InvokeRequired && IsHandleCreated) BeginInvoke(a);
            else if (!InvokeRequired) a();
        }
    }
}
