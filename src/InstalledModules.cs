/*
 * Keeps a per-user copy of the installed module tree plus a pointer file, current.json, that names
 * the module directories and the release number the app runs. Initialize must run first: it seeds
 * the copy under a file lock and caches the pointer in loadedState and loadedRelease, which
 * DirectoryFor, Snapshot, Confirm and Rollback all read. DispatchUpdatedHost may relaunch the
 * shell from the directory the pointer selects, then wait for a signal file that the child's
 * Confirm writes. If the signal never arrives, Rollback restores previous.json and records the
 * failed release.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Meltario.Desktop;

internal static class InstalledModules
{
    /// <summary>
    /// LM_INSTALL_ROOT and LM_USER_DATA let a dispatched child use the same install and data
    /// folders as its parent, which sets both before starting it.
    /// </summary>
    public static string Root => Environment.GetEnvironmentVariable("LM_INSTALL_ROOT") ?? AppContext.BaseDirectory;
    /// <summary>
    /// The settings file is read on every access; only a profile value of exactly "trial" counts,
    /// and a missing file or property gives false.
    /// </summary>
    public static bool IsTrial => File.Exists(Path.Combine(Root, "desktop-settings.json")) && ReadState(Path.Combine(Root, "desktop-settings.json"))?["profile"]?.GetValue<string>() == "trial";
    /// <summary>
    /// Trial and full installs default to separate per-user folders, so their module copies and
    /// state stay apart unless LM_USER_DATA overrides the folder.
    /// </summary>
    public static string Data => Environment.GetEnvironmentVariable("LM_USER_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), IsTrial ? "MeltarioZhihuaTrial" : "MeltarioZhihua");
    public static string Home => Path.Combine(Data, "modules");
    static string Pointer => Path.Combine(Home, "current.json");
    static JsonNode? loadedState;
    /// <summary>
    /// Holds the release this process started with; Confirm and Rollback compare the file's current
    /// release against it, so a pointer that another process has since changed is left alone.
    /// </summary>
    static int loadedRelease;
    /// <summary>
    /// Throws if read before Initialize, because loadedState is still null.
    /// </summary>
    public static string Snapshot => loadedState!.ToJsonString();

    public static void Initialize()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Home);
        if (!File.Exists(Pointer))
        {
            FileStream? gate = null;
            // Tries for the lock up to 100 times at 50 ms intervals, about five seconds, before
            // failing with an IOException.
            for (var i = 0; i < 100 && gate is null; i++)
            {
                gate = Gate();
                if (gate is null) Thread.Sleep(50);
            }
            using (gate ?? throw new IOException("模块目录正在初始化，请稍后重试"))
            {
                // Checked again under the lock, because another process may have finished seeding
                // while this one waited.
                if (!File.Exists(Pointer))
                {
                    var source = Path.Combine(Root, "modules");
                    // Copies everything except the root pointer and the lock file, so the lock
                    // held here is not overwritten and current.json appears only at the end.
                    CopyTree(source, Home, root: true);
                    // The pointer is copied to a .seed file and then moved over, so no process
                    // reads a half-written current.json; its existence marks seeding as complete.
                    File.Copy(Path.Combine(source, "current.json"), Pointer + ".seed", true);
                    File.Move(Pointer + ".seed", Pointer, true);
                }
            }
        }
        loadedState = ReadState(Pointer);
        // A pointer without an integer release field throws here.
        loadedRelease = loadedState!["release"]!.GetValue<int>();
    }

    static JsonNode? ReadState(string path)
    {
        // Sharing read, write and delete lets this reader coexist with the rename-over writes that
        // Confirm and Rollback make.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonNode.Parse(stream);
    }

    static FileStream? Gate()
    {
        var locked = new FileStream(Path.Combine(Home, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Locks the first byte, writing one byte into an empty file. The returned stream keeps the
        // lock until disposed; null means another process holds it.
        try { locked.Lock(0, 1); if (locked.Length == 0) { locked.WriteByte(0); locked.Flush(); } return locked; }
        catch (IOException) { locked.Dispose(); return null; }
    }

    static void CopyTree(string source, string target, bool root = false)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            // Skipped only at the top level; nested files with these names are still copied.
            if (root && Path.GetFileName(file) is "current.json" or "update.lock") continue;
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        }
        foreach (var directory in Directory.GetDirectories(source)) CopyTree(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Resolves modules.&lt;name&gt;.path from the pointer relative to Home; with no entry it falls
    /// back to Root plus fallback, so DirectoryFor("engine", "engine") without an engine entry
    /// gives Root\engine.
    /// </summary>
    public static string DirectoryFor(string name, string fallback)
    {
        var child = loadedState?["modules"]?[name]?["path"]?.GetValue<string>();
        if (child is null) return Path.Combine(Root, fallback);
        var full = Path.GetFullPath(Path.Combine(Home, child));
        // The path must lie strictly inside Home; something like ..\x, or Home itself, fails the
        // prefix check and throws.
        if (!full.StartsWith(Path.GetFullPath(Home) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("更新模块路径无效");
        return full;
    }

    /// <summary>
    /// Clears needs_startup_check only if the lock is free and the pointer still names the loaded
    /// release. The boot signal is written either way, which is what lets a parent waiting in
    /// DispatchUpdatedHost return.
    /// </summary>
    public static void Confirm()
    {
        using var gate = Gate();
        if (gate is not null)
        {
            var state = ReadState(Pointer)!;
            if (state["release"]!.GetValue<int>() == loadedRelease)
            {
                state["needs_startup_check"] = false;
                var temporary = Pointer + ".confirmed";
                File.WriteAllText(temporary, state.ToJsonString());
                File.Move(temporary, Pointer, true);
            }
        }
        var signal = Environment.GetEnvironmentVariable("LM_BOOT_SIGNAL");
        if (signal is not null) File.WriteAllText(signal, "ok");
    }

    /// <summary>
    /// Restores previous.json only when the lock is free, previous.json exists, the pointer still
    /// names the loaded release, and that release still has needs_startup_check true. In every
    /// other case it returns false without writing anything.
    /// </summary>
    public static bool Rollback()
    {
        using var gate = Gate();
        if (gate is null) return false;
        var previous = Path.Combine(Home, "previous.json");
        if (!File.Exists(previous)) return false;
        var state = ReadState(Pointer)!;
        if (state["release"]!.GetValue<int>() != loadedRelease) return false;
        if (state["needs_startup_check"]?.GetValue<bool>() != true) return false;
        var failed = state["release"]!.GetValue<int>();
        var trustedPath = Path.Combine(Home, "trusted-release.json");
        var trusted = File.Exists(trustedPath)
            ? JsonNode.Parse(File.ReadAllText(trustedPath))!
            // Older installers had no marker. The release that is failing now is
            // the last value that can safely be treated as trusted.
            : new JsonObject { ["highest"] = failed, ["failed"] = new JsonArray() };
        // Updates trusted-release.json: highest becomes the larger of the stored and failed
        // values, and failed gains the number once. For example, highest 7 with failed release 8
        // gives highest 8 and failed [8].
        trusted["highest"] = Math.Max(trusted["highest"]!.GetValue<int>(), failed);
        var banned = trusted["failed"]!.AsArray();
        if (!banned.Any(x => x!.GetValue<int>() == failed)) banned.Add(failed);
        // Each file is written under a temporary name and moved over the original, so readers see
        // either the old or the new content.
        File.WriteAllText(trustedPath + ".tmp", trusted.ToJsonString());
        File.Move(trustedPath + ".tmp", trustedPath, true);

        var restored = JsonNode.Parse(File.ReadAllText(previous))!;
        // With the flag false, a second Rollback against the same state returns false instead of
        // rolling back again.
        restored["needs_startup_check"] = false;
        var temporary = Pointer + ".rollback";
        File.WriteAllText(temporary, restored.ToJsonString());
        File.Move(temporary, Pointer, true);
        loadedState = restored;
        loadedRelease = restored["release"]!.GetValue<int>();
        return true;
    }

    /// <summary>
    /// Starts the desktop shell selected by the validated module snapshot.
    /// </summary>
    public static bool DispatchUpdatedHost(string[] args)
    {
        // A dispatched child never dispatches again, so a relaunch goes at most one level deep.
        if (Environment.GetEnvironmentVariable("LM_HOST_DISPATCH") == "1") return false;
        var selected = Path.Combine(DirectoryFor("desktop", "."), "veldalor.exe");
        // When the selected shell is this executable, the current process simply continues as the
        // workbench.
        if (Path.GetFullPath(selected).Equals(Path.GetFullPath(Environment.ProcessPath!), StringComparison.OrdinalIgnoreCase)) return false;
        // A per-launch signal file that the child writes once the selected
        // shell has confirmed its modules.
        var signal = Path.Combine(Data, "boot-" + Guid.NewGuid().ToString("N") + ".ok");
        var start = new ProcessStartInfo(selected) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The child gets the same folders and the signal path; LM_HOST_DISPATCH makes its own
        // failure handling exit with a code instead of rolling back.
        start.Environment["LM_INSTALL_ROOT"] = Root;
        start.Environment["LM_USER_DATA"] = Data;
        start.Environment["LM_HOST_DISPATCH"] = "1";
        start.Environment["LM_BOOT_SIGNAL"] = signal;
        using var child = Process.Start(start) ?? throw new IOException("新版桌面壳启动失败");
        // Polls up to 120 times at 250 ms, about 30 seconds; true means the child took over and
        // this process should exit.
        for (var i = 0; i < 120; i++)
        {
            if (File.Exists(signal)) { File.Delete(signal); return true; }
            if (child.HasExited) break;
            Thread.Sleep(250);
        }
        // On timeout or early exit, the child and its process tree are killed and the pointer is
        // rolled back. Returning false then lets this process start its own workbench from the
        // restored modules.
        if (!child.HasExited) child.Kill(true);
        if (Rollback()) return false;
        // Reached when Rollback refuses, for example because previous.json is missing or the
        // release was already confirmed.
        throw new IOException("新版桌面壳启动失败，未找到可回滚版本");
    }
}
