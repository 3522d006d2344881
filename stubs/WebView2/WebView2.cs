// Stand-in for Microsoft.Web.WebView2 (a browser engine that cannot run here): the members Lyra.Desktop's MainForm
// uses. The environment always reports the WebView2 runtime missing, so the program takes its local-view fallback.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
            Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException("The WebView2 runtime is not installed on this computer."));
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessageAsJson { get; set; }
    }

    public sealed class CoreWebView2
    {
        private CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public void Navigate(string uri) => throw new NotSupportedException();
        public void PostWebMessageAsJson(string json) => throw new NotSupportedException();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public System.Drawing.Color DefaultBackgroundColor { get; set; }
        public Core.CoreWebView2 CoreWebView2 => null;
        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment = null) =>
            Task.FromException(new Core.WebView2RuntimeNotFoundException("The WebView2 runtime is not installed on this computer."));
    }
}
