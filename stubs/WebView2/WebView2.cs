// Stand-in for Microsoft.Web.WebView2 (a browser engine that cannot run here): the members Lyra.Desktop's MainForm
// uses. Without WEBVIEW2_STANDIN_MESSAGES the environment reports the WebView2 runtime missing, so the program takes
// its local-view fallback. With it naming a file, the environment is created and no page is loaded or run: Navigate
// raises NavigationStarting and, unless cancelled, the address becomes the page shown; each line appended to the file
// while the program runs arrives on the UI thread as WebMessageReceived from that page ("<address> {json}" sends it
// from another address); PostWebMessageAsJson prints what the page would receive on standard output.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string messages) { Messages = messages; }

        /// <summary>The file the page's messages are read from.</summary>
        internal string Messages { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            var messages = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_MESSAGES");
            return string.IsNullOrEmpty(messages)
                ? Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException("The WebView2 runtime is not installed on this computer."))
                : Task.FromResult(new CoreWebView2Environment(messages));
        }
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
        private readonly string messages;
        private readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 200 };
        private long read;

        /// <summary>Made on the UI thread, whose timer then reads the lines appended to the messages file.</summary>
        internal CoreWebView2(string messages)
        {
            this.messages = messages;
            read = File.Exists(messages) ? new FileInfo(messages).Length : 0;
            poll.Tick += (_, _) => ReadMessages();
            poll.Start();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal event EventHandler Navigated;

        /// <summary>The address of the page shown, or null before the first navigation that was let through.</summary>
        internal string Page { get; private set; }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            Console.WriteLine("WebView2 stand-in: " + (e.Cancel ? "navigation cancelled: " : "showing ") + uri);
            if (e.Cancel) return;
            Page = uri;
            Navigated?.Invoke(this, EventArgs.Empty);
        }

        public void PostWebMessageAsJson(string json) => Console.WriteLine("WebView2 stand-in: to the page: " + json);

        private void ReadMessages()
        {
            if (!File.Exists(messages)) return;
            string text;
            using (var stream = new FileStream(messages, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < read) read = 0;
                var bytes = new byte[stream.Length - read];
                stream.Position = read;
                stream.Read(bytes, 0, bytes.Length);
                var end = Array.LastIndexOf(bytes, (byte)'\n');
                if (end < 0) return;
                read += end + 1;
                text = Encoding.UTF8.GetString(bytes, 0, end);
            }
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                var json = line.IndexOf('{');
                if (Page == null || json < 0) continue;
                var source = json > 0 ? line.Substring(0, json).Trim() : Page;
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line.Substring(json) });
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
        public System.Drawing.Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment = null)
        {
            if (environment == null)
                return Task.FromException(new Core.WebView2RuntimeNotFoundException("The WebView2 runtime is not installed on this computer."));
            CoreWebView2 = new Core.CoreWebView2(environment.Messages);
            CoreWebView2.Navigated += (_, _) => Invalidate();
            return Task.CompletedTask;
        }

        /// <summary>No page is drawn: only the address shown and where its messages come from.</summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2?.Page is string page)
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "WebView2 stand-in: " + page + "\nMessages from this page: lines appended to "
                    + Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_MESSAGES"), Font, new System.Drawing.Point(16, 16), System.Drawing.Color.Gray);
        }
    }
}
