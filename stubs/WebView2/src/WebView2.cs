// Stand-in for the WebView2 browser control, whose Edge runtime cannot run under Mono: shows no page, runs no script.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>A plain control where the page would be. It keeps the scripts it is given, so a caller can read what was pushed.</summary>
    public class WebView2 : Control
    {
        private readonly List<string> _scripts = new();

        /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> has run.</summary>
        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>The page asked for; nothing is loaded.</summary>
        public Uri? Source { get; set; }

        /// <summary>The scripts given to <see cref="ExecuteScriptAsync"/>, oldest first.</summary>
        public IReadOnlyList<string> Scripts { get { lock (_scripts) return _scripts.ToArray(); } }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        /// <summary>Keeps the script and answers "null", as a script with no value would.</summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            lock (_scripts) _scripts.Add(script);
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }

    public class CoreWebView2
    {
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>No page is loaded, so there is nothing to serve from the folder.</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        /// <summary>Hands a message to the program as if the page had posted it (JSON text).</summary>
        public void PostFromPage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

        public string WebMessageAsJson { get; }
    }
}
