// Stand-in for the local task engine (engine/meltario-agent.exe), which this repository does not
// hold: it serves /health, the workbench page and the modules of the snapshot that the shell hands
// it, on 127.0.0.1:LM_LOCAL_PORT, until the shell ends it.
using System.IO;
using System.Net;
using System.Text.Json;

var web = Environment.GetEnvironmentVariable("LM_WEB_DIR")!;
var modules = Environment.GetEnvironmentVariable("LM_MODULES_DIR")!;
using var snapshot = JsonDocument.Parse(Environment.GetEnvironmentVariable("LM_MODULE_SET")!);
var types = new Dictionary<string, string> { [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8", [".json"] = "application/json", [".css"] = "text/css" };
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{Environment.GetEnvironmentVariable("LM_LOCAL_PORT")}/");
listener.Start();
while (true)
{
    var context = listener.GetContext();
    var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
    if (path == "/health") { context.Response.Close(); continue; }
    string? file = null;
    if (path.StartsWith("/modules/"))
    {
        var parts = path.Split(new[] { '/' }, 4);
        if (parts.Length == 4 && snapshot.RootElement.TryGetProperty("modules", out var set) && set.TryGetProperty(parts[2], out var module))
            file = Path.Combine(modules, module.GetProperty("path").GetString()!, parts[3]);
    }
    else file = Path.Combine(web, path == "/" ? "index.html" : path.TrimStart('/'));
    if (file is not null && File.Exists(file))
    {
        context.Response.ContentType = types.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
        var bytes = File.ReadAllBytes(file);
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
    else context.Response.StatusCode = 404;
    context.Response.Close();
}
