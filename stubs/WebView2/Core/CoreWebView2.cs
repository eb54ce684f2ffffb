/*
 * Stand-in for the WebView2 browser engine (Microsoft.Web.WebView2.Core), which exists only on
 * Windows. It runs no script and renders no page: Navigate fetches the address with HttpClient,
 * follows redirects itself and raises the navigation events with the real outcome, so the viewer's
 * navigation rules and status messages work as they do with the engine.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// This stub's runtime check has other limits than the engine's. With
    /// WEBVIEW2_BROWSER_EXECUTABLE_FOLDER unset, GetAvailableBrowserVersionString never throws,
    /// even on a machine with no runtime. The version it returns is this assembly's, not an
    /// installed browser's.
    /// </summary>
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// A WEBVIEW2_BROWSER_EXECUTABLE_FOLDER that names a missing folder means no runtime, as
        /// it does for the engine.
        /// </summary>
        public static string GetAvailableBrowserVersionString() {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!String.IsNullOrEmpty(folder) && !Directory.Exists(folder)) { throw new WebView2RuntimeNotFoundException("WebView2 runtime not found in " + folder); }
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// The browserExecutableFolder argument is ignored here. Only the environment variable
        /// decides whether the runtime counts as missing, whereas the engine looks in the folder it
        /// is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            GetAvailableBrowserVersionString();
            if (userDataFolder != null) { Directory.CreateDirectory(userDataFolder); }
            return Task.FromResult(new CoreWebView2Environment());
        }

        internal CoreWebView2 CreateCoreWebView2() { return new CoreWebView2(); }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool success, CoreWebView2WebErrorStatus status) { NavigationId = id; IsSuccess = success; WebErrorStatus = status; }
        public ulong NavigationId { get; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string value) { message = value; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private ulong navigation;
        private bool loaded;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The address of the newest navigation and how it went, for the control to paint.</summary>
        internal string Source { get; private set; } = "about:blank";
        internal string State { get; private set; } = "";
        internal event EventHandler StateChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // raised only by a page's script, which the stand-in does not run
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067
        /// <summary>
        /// This is always false here, because no page runs. The engine reports whether the page
        /// currently shows a full-screen element.
        /// </summary>
        public bool ContainsFullScreenElement { get { return false; } }

        /// <summary>
        /// The script is ignored and never runs, unlike in the engine, which runs it on every new
        /// document. The id returned is only a fresh GUID.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }

        /// <summary>Runs no script: answers JSON true only while a page has loaded successfully.</summary>
        internal Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult(loaded ? "true" : "null"); }

        public void Navigate(string uri) { var ignored = Load(uri, ++navigation); }

        private async Task Load(string uri, ulong id) {
            loaded = false;
            Show(uri, "…");
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            if (uri == "about:blank") { Complete(id, true, CoreWebView2WebErrorStatus.Unknown); return; }
            try {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) }) {
                    var address = new Uri(uri);
                    for (int redirects = 0; ; redirects++) {
                        using (var response = await client.GetAsync(address)) {
                            int code = (int)response.StatusCode;
                            if (code < 300 || code >= 400 || response.Headers.Location == null) { Complete(id, response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown); return; }
                            if (redirects == 20) { Complete(id, false, CoreWebView2WebErrorStatus.RedirectFailed); return; }
                            address = new Uri(address, response.Headers.Location);
                        }
                        var redirect = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri, id);
                        Show(redirect.Uri, "…");
                        NavigationStarting?.Invoke(this, redirect);
                        if (redirect.Cancel) { Complete(id, false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                    }
                }
            } catch (Exception error) { Complete(id, false, StatusOf(error)); }
        }

        private static CoreWebView2WebErrorStatus StatusOf(Exception error) {
            if (error is TaskCanceledException) { return CoreWebView2WebErrorStatus.Timeout; }
            for (Exception inner = error; inner != null; inner = inner.InnerException) {
                if (inner is System.Security.Authentication.AuthenticationException) { return CoreWebView2WebErrorStatus.CertificateIsInvalid; }
                if (inner is System.Net.Sockets.SocketException socket) {
                    switch (socket.SocketErrorCode) {
                        case System.Net.Sockets.SocketError.HostNotFound:
                        case System.Net.Sockets.SocketError.NoData: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case System.Net.Sockets.SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                        case System.Net.Sockets.SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionAborted;
                        default: return CoreWebView2WebErrorStatus.CannotConnect;
                    }
                }
                if (inner is WebException web) {
                    switch (web.Status) {
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure: return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.ConnectionClosed: return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>A navigation overtaken by a newer one ends as cancelled, as with the engine.</summary>
        private void Complete(ulong id, bool success, CoreWebView2WebErrorStatus status) {
            if (id != navigation) { success = false; status = CoreWebView2WebErrorStatus.OperationCanceled; }
            else { loaded = success && Source != "about:blank"; Show(Source, success ? "OK" : status.ToString()); }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, success, status));
        }

        private void Show(string source, string state) { Source = source; State = state; StateChanged?.Invoke(this, EventArgs.Empty); }
    }
}
