// Stand-in for Microsoft.Web.WebView2.Core: a browser core that records the page address and the scripts the host pushes, and lets the page side post messages.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly List<string> _pushed = new List<string>();
        internal event Action<string> Changed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        internal string Source { get; private set; } = "about:blank";
        /// <summary>Scripts the host has pushed to the page, oldest first.</summary>
        public IReadOnlyList<string> PushedScripts { get { lock (_pushed) return _pushed.ToArray(); } }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>No page here opens a new window, so this is never raised.</summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }

        public void Navigate(string uri)
        {
            if (string.IsNullOrEmpty(uri)) throw new ArgumentException("uri");
            Source = uri;
            Changed?.Invoke("navigate " + uri);
        }

        public void Reload() => Changed?.Invoke("reload " + Source);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_pushed) _pushed.Add(javaScript);
            Changed?.Invoke("host> " + javaScript);
            return Task.FromResult("null");
        }

        /// <summary>Posts a message as the page's window.chrome.webview.postMessage would (JSON text).</summary>
        public void PostMessageFromPage(string webMessageAsJson)
        {
            Changed?.Invoke("page> " + webMessageAsJson);
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));
        }
    }
}
