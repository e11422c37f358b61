/*
 * Starts the desktop app: it prepares the module copy, then runs either a headless smoke test or,
 * unless a relaunched shell takes over, a WinForms window hosting WebView2. Both paths start the
 * local engine on a free loopback port, pass it the module snapshot and a random handoff token
 * through environment variables, and poll its /health endpoint. The window loads the engine's page
 * and waits for a boot-ready web message to confirm the modules. On failure it rolls back to the
 * previous module set where that is allowed.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Meltario.Desktop;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        InstalledModules.Initialize();
        // The smoke test runs before dispatch, so it checks this process's own modules; its result
        // becomes the exit code.
        if (args.Contains("--smoke-test")) { Environment.ExitCode = Smoke().GetAwaiter().GetResult(); return; }
        if (InstalledModules.DispatchUpdatedHost(args)) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new Workbench());
    }
    /// <summary>
    /// On failure it writes smoke-error.txt and, after a successful rollback, retries once;
    /// canRollback false on the retry prevents a second rollback.
    /// </summary>
    static async Task<int> Smoke(bool canRollback = true)
    {
        try
        {
            using var process = Engine.Start(out var url, out _, out _);
            try
            {
                await Engine.Wait(process, url);
                using var http = new HttpClient();
                // Any non-success status makes EnsureSuccessStatusCode throw into the catch below.
                foreach (var path in new[] { "/", "/modules/comic/index.js", "/modules/crop/index.js" })
                    (await http.GetAsync(url + path)).EnsureSuccessStatusCode();
                var health = Path.Combine(InstalledModules.Data, "smoke.json");
                // Writing to a name suffixed with the process id and then moving it keeps
                // smoke.json whole for readers.
                var temporary = health + "." + Environment.ProcessId;
                File.WriteAllText(temporary, "{\"status\":\"ok\",\"engine\":true,\"workbench\":true,\"modules\":true}");
                File.Move(temporary, health, true);
                return 0;
            }
            finally { if (!process.HasExited) process.Kill(true); }
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(InstalledModules.Data, "smoke-error.txt"), error.ToString());
            if (canRollback && InstalledModules.Rollback()) return await Smoke(false);
            return 1;
        }
    }
}

internal static class Engine
{
    /// <summary>
    /// Returns the engine process and reports its base URL, a fresh handoff token and the data
    /// folder through out parameters.
    /// </summary>
    public static Process Start(out string url, out string handoff, out string data)
    {
        var root = InstalledModules.Root;
        var agent = Path.Combine(InstalledModules.DirectoryFor("engine", "engine"), "meltario-agent.exe");
        var settings = Path.Combine(root, "desktop-settings.json");
        var cloud = "http://127.0.0.1:18761";
        if (File.Exists(settings) && JsonDocument.Parse(File.ReadAllText(settings)).RootElement.TryGetProperty("cloud_url", out var configured)) cloud = configured.GetString()!;
        // Port 0 lets the OS pick a free loopback port; the listener is stopped so the engine can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        url = $"http://127.0.0.1:{port}";
        // 32 random bytes become a 64-character hex token, given to the engine by environment
        // variable and to the page in the URL fragment.
        handoff = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        data = InstalledModules.Data;
        var start = new ProcessStartInfo(agent) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
        start.Environment["LM_HANDOFF"] = handoff;
        start.Environment["LM_LOCAL_PORT"] = port.ToString();
        start.Environment["LM_USER_DATA"] = data;
        start.Environment["LM_CLOUD_URL"] = cloud;
        start.Environment["LM_UPDATE_URL"] = cloud.TrimEnd('/') + "/releases/";
        start.Environment["LM_WEB_DIR"] = InstalledModules.DirectoryFor("workbench", "workbench");
        start.Environment["LM_MODULES_DIR"] = InstalledModules.Home;
        start.Environment["LM_MODULE_SET"] = InstalledModules.Snapshot;
        start.Environment["LM_UPDATE_KEY"] = Path.Combine(root, "public", "update-public.pem");
        if (InstalledModules.IsTrial)
        {
            start.Environment["LM_LOCAL_TRIAL"] = "1";
            start.Environment["LM_STYLE_LIBRARY"] = Path.Combine(root, "styles", "styles.json");
        }
        // A missing agent throws here, after the start info is built but before any process
        // starts.
        if (!File.Exists(agent)) throw new IOException("未找到本地任务引擎，请使用完整客户端包。");
        return Process.Start(start) ?? throw new IOException("本地任务引擎未启动");
    }
    /// <summary>
    /// Polls /health every 250 ms with a one-second request timeout, up to 60 times. Request errors
    /// are ignored; an engine that exits, or never answers, throws.
    /// </summary>
    public static async Task Wait(Process process, string url)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
        for (var i = 0; i < 60; i++)
        {
            if (process.HasExited) throw new IOException("本地任务引擎未启动。");
            try { if ((await client.GetAsync(url + "/health")).IsSuccessStatusCode) return; } catch { }
            await Task.Delay(250);
        }
        throw new IOException("本地任务引擎启动超时。");
    }
}

internal sealed class Workbench : Form
{
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    string baseUrl = "";
    /// <summary>
    /// Replaced by the data folder that Engine.Start reports; the catch block uses it to place
    /// desktop-error.txt.
    /// </summary>
    string data = InstalledModules.Data;
    Process? agent;
    /// <summary>
    /// Set by the boot-ready message; Start checks it only after its 20-second wait.
    /// </summary>
    bool bootReady;
    public Workbench()
    {
        Text = "veldalor"; Width = 1320; Height = 920; MinimumSize = new(960, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        // In headless tests the form stays invisible, and the boot-ready handler writes
        // native-health.json and closes it.
        if (Environment.GetEnvironmentVariable("LM_HEADLESS_TEST") == "1") { Opacity = 0; ShowInTaskbar = false; }
        Shown += async (_, _) => await Start();
        // Closing the form kills a still-running engine together with its child processes.
        FormClosed += (_, _) => { if (agent is { HasExited: false }) agent.Kill(true); };
    }
    async Task Start()
    {
        try
        {
            agent = Engine.Start(out baseUrl, out var handoff, out data);
            await Engine.Wait(agent, baseUrl);
            // The WebView2 profile lives under the data folder, so trial and full installs keep
            // separate browser state.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "webview"));
            await web.EnsureCoreWebView2Async(environment);
            // The desktop client must remain focused on one workbench and one
            // bootstrap flow. A working DevTools window could overlay the app and
            // lets users replace the state the boot supervisor is validating.
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(baseUrl + "/", StringComparison.Ordinal)) e.Cancel = true; };
            // Marking the request handled without supplying a window makes pop-ups do nothing.
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                using var message = JsonDocument.Parse(e.WebMessageAsJson);
                // Only a boot-ready type counts; Confirm here also writes the signal file that a
                // waiting parent looks for.
                if (message.RootElement.TryGetProperty("type", out var type) && type.GetString() == "boot-ready")
                {
                    bootReady = true;
                    InstalledModules.Confirm();
                    if (Environment.GetEnvironmentVariable("LM_HEADLESS_TEST") == "1")
                    {
                        File.WriteAllText(Path.Combine(data, "native-health.json"), "{\"status\":\"ok\",\"webview\":true,\"modules\":true}");
                        Environment.ExitCode = 0; Close();
                    }
                }
            };
            web.CoreWebView2.DownloadStarting += (_, e) =>
            {
                // Every download asks for a save location; closing the dialog without OK cancels
                // the download.
                using var dialog = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), OverwritePrompt = true };
                if (dialog.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = dialog.FileName; e.Handled = true; }
                else e.Cancel = true;
            };
            web.Source = new Uri(baseUrl + "/#session=" + handoff);
            // The page has 20 seconds to send boot-ready; an early message confirms at once but
            // does not shorten this wait.
            await Task.Delay(20000);
            if (!bootReady) throw new IOException("工作台模块启动检查失败");
        }
        catch (Exception error)
        {
            if (agent is { HasExited: false }) agent.Kill(true);
            File.WriteAllText(Path.Combine(data, "desktop-error.txt"), error.ToString());
            if (Environment.GetEnvironmentVariable("LM_HEADLESS_TEST") == "1") { Environment.ExitCode = 1; Close(); return; }
            // A dispatched child skips rollback and exits with code 10, leaving rollback to its
            // parent, which sees no signal file.
            if (Environment.GetEnvironmentVariable("LM_HOST_DISPATCH") != "1" && InstalledModules.Rollback())
            {
                MessageBox.Show(this, "新版启动失败，已恢复上一组模块。请重新打开软件。", "灵猫智画更新");
                Close();
                return;
            }
            if (Environment.GetEnvironmentVariable("LM_HOST_DISPATCH") == "1") { Environment.ExitCode = 10; Close(); return; }
            // Without a rollback, the window stays open and shows the error.
            MessageBox.Show(this, error.Message + "\n请确认已安装 Microsoft Edge WebView2 Evergreen Runtime。", "灵猫智画启动", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
