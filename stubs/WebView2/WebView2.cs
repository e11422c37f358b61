// Stand-in for Microsoft.Web.WebView2 off Windows, where the Edge WebView2 runtime cannot run: only
// the members that the shell uses. It draws nothing itself; the page runs in Debian's headless
// Chromium, driven over the DevTools protocol, and its events reach the window's thread.
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        internal string Browser = "chromium";
        internal string UserDataFolder = "";
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            // With no folder given, this stub uses a webview folder under the working directory,
            // unlike WebView2, whose default user data folder sits beside the app's executable.
            var environment = new CoreWebView2Environment { UserDataFolder = Path.GetFullPath(userDataFolder ?? "webview") };
            if (browserExecutableFolder is not null) environment.Browser = Path.Combine(browserExecutableFolder, "chromium");
            return Task.FromResult(environment);
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These values are stored and never read in this stub, unlike WebView2, where they turn
        /// the dev tools and the status bar on or off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        /// <summary>
        /// Handled is never read in this stub, and the new target is closed whatever a handler
        /// sets, unlike WebView2, which opens a popup window of its own when Handled stays false.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2DownloadStartingEventArgs(string path) : EventArgs
    {
        public string ResultFilePath { get; set; } = path;
        public bool Cancel { get; set; }
        /// <summary>
        /// Handled is never read in this stub, which shows no download dialog, unlike WebView2,
        /// where setting it hides the default download dialog.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        const string Binding = "chromeWebviewPostMessage";
        readonly Control owner;
        readonly ClientWebSocket socket = new();
        readonly SemaphoreSlim sending = new(1, 1);
        readonly Dictionary<int, TaskCompletionSource<JsonNode?>> replies = new();
        readonly Dictionary<string, TaskCompletionSource<string?>> downloads = new();
        string downloadFolder = "", target = "", session = "";
        int next;
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        internal Process? Browser;

        internal CoreWebView2(Control owner) => this.owner = owner;

        internal async Task Start(CoreWebView2Environment environment)
        {
            downloadFolder = Path.Combine(environment.UserDataFolder, "downloads");
            var start = new ProcessStartInfo(environment.Browser, "--headless --no-sandbox --disable-gpu --remote-debugging-port=0 --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                + $" \"--user-data-dir={environment.UserDataFolder}\" about:blank") { UseShellExecute = false, RedirectStandardError = true };
            var listening = new TaskCompletionSource<string>();
            Browser = Process.Start(start)!;
            Browser.ErrorDataReceived += (_, e) => { if (e.Data?.StartsWith("DevTools listening on ") == true) listening.TrySetResult(e.Data.Substring(22)); };
            Browser.Exited += (_, _) => listening.TrySetException(new IOException("Chromium exited"));
            Browser.EnableRaisingEvents = true;
            Browser.BeginErrorReadLine();
            await socket.ConnectAsync(new Uri(await listening.Task), CancellationToken.None);
            _ = Task.Run(Receive);
            var targets = await Send("Target.getTargets");
            target = targets!["targetInfos"]!.AsArray().First(t => t!["type"]!.GetValue<string>() == "page")!["targetId"]!.GetValue<string>();
            session = (await Send("Target.attachToTarget", new JsonObject { ["targetId"] = target, ["flatten"] = true }))!["sessionId"]!.GetValue<string>();
            await Send("Target.setDiscoverTargets", new JsonObject { ["discover"] = true });
            await Send("Browser.setDownloadBehavior", new JsonObject { ["behavior"] = "allowAndName", ["downloadPath"] = downloadFolder, ["eventsEnabled"] = true });
            await Send("Page.enable", null, session);
            await Send("Runtime.addBinding", new JsonObject { ["name"] = Binding }, session);
            await Send("Page.addScriptToEvaluateOnNewDocument", new JsonObject { ["source"] = $"window.chrome = window.chrome || {{}}; window.chrome.webview = {{ postMessage: message => {Binding}(JSON.stringify(message)) }};" }, session);
            await Send("Fetch.enable", new JsonObject { ["patterns"] = new JsonArray(new JsonObject { ["resourceType"] = "Document" }) }, session);
            await Send("Runtime.enable", null, session);
        }

        // Chromium is asked to close, so it ends its own helper processes, and is killed only if it
        // does not.
        internal void End()
        {
            if (Browser is not { HasExited: false }) return;
            if (socket.State == WebSocketState.Open) _ = Send("Browser.close");
            if (!Browser.WaitForExit(5000)) Browser.Kill();
        }

        internal Task Navigate(Uri uri) => Send("Page.navigate", new JsonObject { ["url"] = uri.AbsoluteUri }, session);

        async Task<JsonNode?> Send(string method, JsonObject? parameters = null, string? toSession = null)
        {
            var reply = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
            await sending.WaitAsync();
            try
            {
                var message = new JsonObject { ["id"] = ++next, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
                if (toSession is not null) message["sessionId"] = toSession;
                lock (replies) replies[next] = reply;
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToJsonString())), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally { sending.Release(); }
            return await reply.Task;
        }

        async Task Receive()
        {
            var buffer = new byte[65536];
            var text = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var message = JsonNode.Parse(text.ToArray())!;
                    text.SetLength(0);
                    if (message["id"] is { } id)
                    {
                        TaskCompletionSource<JsonNode?> reply;
                        lock (replies) { reply = replies[id.GetValue<int>()]; replies.Remove(id.GetValue<int>()); }
                        if (message["error"] is { } error) reply.SetException(new IOException(error.ToJsonString()));
                        else reply.SetResult(message["result"]);
                    }
                    else Handle(message["method"]!.GetValue<string>(), message["params"]!);
                }
            }
            catch (Exception) when (Browser?.HasExited != false || socket.State != WebSocketState.Open) { }
        }

        void Handle(string method, JsonNode parameters)
        {
            string Text(string name) => parameters[name]!.GetValue<string>();
            switch (method)
            {
                case "Runtime.bindingCalled" when Text("name") == Binding:
                    OnWindow(() => WebMessageReceived?.Invoke(this, new(Text("payload"))));
                    break;
                case "Fetch.requestPaused":
                    var request = parameters["request"]!;
                    var uri = request["url"]!.GetValue<string>() + (request["urlFragment"]?.GetValue<string>() ?? "");
                    var paused = new JsonObject { ["requestId"] = Text("requestId") };
                    // Only the page's own navigations are offered to NavigationStarting, as WebView2
                    // does; a frame's document goes on.
                    if (Text("frameId") != target) { _ = Send("Fetch.continueRequest", paused, session); break; }
                    OnWindow(() =>
                    {
                        var e = new CoreWebView2NavigationStartingEventArgs(uri);
                        NavigationStarting?.Invoke(this, e);
                        if (e.Cancel) paused["errorReason"] = "Aborted";
                        _ = Send(e.Cancel ? "Fetch.failRequest" : "Fetch.continueRequest", paused, session);
                    });
                    break;
                case "Target.targetCreated" when parameters["targetInfo"]!["openerId"]?.GetValue<string>() == target:
                    // No second window is ever shown: the page that asked for one is closed.
                    var opened = parameters["targetInfo"]!;
                    OnWindow(() => NewWindowRequested?.Invoke(this, new(opened["url"]!.GetValue<string>())));
                    _ = Send("Target.closeTarget", new JsonObject { ["targetId"] = opened["targetId"]!.GetValue<string>() });
                    break;
                case "Browser.downloadWillBegin":
                    var guid = Text("guid");
                    var chosen = Download(guid);
                    var suggested = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Text("suggestedFilename"));
                    OnWindow(() =>
                    {
                        var e = new CoreWebView2DownloadStartingEventArgs(suggested);
                        DownloadStarting?.Invoke(this, e);
                        if (e.Cancel) _ = Send("Browser.cancelDownload", new JsonObject { ["guid"] = guid });
                        chosen.SetResult(e.Cancel ? null : e.ResultFilePath);
                    });
                    break;
                case "Browser.downloadProgress" when Text("state") == "completed":
                    // Chromium saves the file under its guid; it is moved once the path is chosen.
                    var saved = Path.Combine(downloadFolder, Text("guid"));
                    Download(Text("guid")).Task.ContinueWith(path =>
                    {
                        if (path.Result is not null) File.Copy(saved, path.Result, true);
                        File.Delete(saved);
                    });
                    break;
            }
        }

        TaskCompletionSource<string?> Download(string guid)
        {
            lock (downloads) return downloads.TryGetValue(guid, out var known) ? known : downloads[guid] = new();
        }

        void OnWindow(Action action)
        {
            if (!owner.IsDisposed) owner.BeginInvoke(action);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri? Source
        {
            get => source;
            // Before EnsureCoreWebView2Async completes, this stub only stores the value and never
            // loads it later, unlike WebView2, where setting Source starts initialization and
            // navigates once it is done; the getter also returns the last value set rather than
            // the page's current address.
            set { source = value; if (value is not null) _ = CoreWebView2?.Navigate(value); }
        }
        Uri? source;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is not null) return;
            var core = new CoreWebView2(this);
            try { await core.Start(environment ?? await CoreWebView2Environment.CreateAsync()); }
            catch { core.End(); throw; }
            CoreWebView2 = core;
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.End();
            base.Dispose(disposing);
        }
    }
}
