/*
 * Runs the built veldalor.exe under mono as an end-to-end check, giving each run a fresh temporary
 * data folder through LM_USER_DATA and then checking its exit code and the files it writes there.
 * Lay writes modules/current.json, an optional previous.json and module folders, and Release
 * composes the snapshot text for them. CopyBuild copies the build to serve as an install root or
 * as an updated desktop module. XDoTool answers the shell's dialogs. Running finds processes whose
 * environment holds the data folder path, and Dispose kills them before it deletes the folder.
 */
using System.Diagnostics;
using System.IO;

namespace Meltario.Desktop.Tests;

/// <summary>
/// Runs the built shell as a user does, under mono and the display that xvfb-run gives, each test
/// with a data folder of its own.
/// </summary>
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// Resolved from the test's output folder, this assumes the test assembly lies four folders
    /// below the folder that holds src.
    /// </summary>
    static readonly string Build = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48"));
    /// <summary>
    /// xUnit creates one instance per test, so every test gets its own GUID folder, and Dispose
    /// removes only that one.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "veldalor-test-" + Guid.NewGuid().ToString("N"));
    string Modules => Path.Combine(data, "modules");

    /// <summary>
    /// A null Value removes the variable instead of setting it, as the trial test does for
    /// LM_USER_DATA; entries are applied after LM_USER_DATA is set, so they can override it.
    /// </summary>
    Process Start(string arguments, params (string Name, string? Value)[] environment)
    {
        var start = new ProcessStartInfo("mono", $"\"{Build}/veldalor.exe\" {arguments}") { UseShellExecute = false, RedirectStandardError = true };
        start.Environment["LM_USER_DATA"] = data;
        foreach (var (name, value) in environment)
            if (value is null) start.Environment.Remove(name); else start.Environment[name] = value;
        return Process.Start(start)!;
    }

    static int Exit(Process shell)
    {
        // Waits two minutes at most, so a shell that never ends fails the test instead of hanging
        // it.
        Assert.True(shell.WaitForExit(120000), "the shell did not end");
        return shell.ExitCode;
    }

    /// <summary>
    /// The exit code of xdotool is not checked; a search that finds nothing shows up only later, as
    /// a wrong exit code or a missing file.
    /// </summary>
    static void XDoTool(string arguments) => Process.Start("xdotool", arguments)!.WaitForExit(60000);

    /// <summary>Lays out Data/modules as an update leaves it: module folders, the pointer and, given, previous.json.</summary>
    void Lay(string[] folders, string current, string? previous = null)
    {
        // Each folder gets an empty index.js, the file that SmokeTestSeedsTheModulesAndPasses
        // looks for in seeded modules; a module named in current.json but not listed here is
        // absent.
        foreach (var folder in folders)
        {
            Directory.CreateDirectory(Path.Combine(Modules, folder));
            File.WriteAllText(Path.Combine(Modules, folder, "index.js"), "");
        }
        File.WriteAllText(Path.Combine(Modules, "current.json"), current);
        if (previous is not null) File.WriteAllText(Path.Combine(Modules, "previous.json"), previous);
    }

    /// <summary>
    /// Release(2, true, "comic-2", "crop-2") gives {"release": 2, "needs_startup_check": true,
    /// "modules": {"comic": {"path": "comic-2"}, "crop": {"path": "crop-2"}}}; desktop is raw text
    /// placed after crop and must start with a comma, as Desktop does.
    /// </summary>
    static string Release(int release, bool check, string comic, string crop, string desktop = "") =>
        $"{{\"release\": {release}, \"needs_startup_check\": {(check ? "true" : "false")}, \"modules\": {{\"comic\": {{\"path\": \"{comic}\"}}, \"crop\": {{\"path\": \"{crop}\"}}{desktop}}}}}";

    const string Desktop = ", \"desktop\": {\"path\": \"desktop-2\"}";
    static readonly string ReleaseOne = Release(1, false, "comic", "crop");
    static readonly string FailingReleaseTwo = Release(2, true, "comic-2", "crop-2");

    string Text(string path) => File.ReadAllText(Path.Combine(data, path));

    /// <summary>A copy of the build output: an install root of the test's own, or an updated shell.</summary>
    string CopyBuild(string target)
    {
        Directory.CreateDirectory(data);
        // cp -r into a target that does not yet exist makes the target a copy of the build folder
        // itself; the data folder is created first so that its parent exists.
        Process.Start("cp", $"-r \"{Build}\" \"{target}\"")!.WaitForExit();
        return target;
    }

    [Fact]
    public void SmokeTestWithoutTheEngineFails()
    {
        var root = Path.Combine(data, "root");
        Directory.CreateDirectory(Path.Combine(root, "modules"));
        // Only the modules pointer is copied, so this install root holds nothing else from the
        // build.
        File.Copy(Path.Combine(Build, "modules", "current.json"), Path.Combine(root, "modules", "current.json"));
        Assert.Equal(1, Exit(Start("--smoke-test", ("LM_INSTALL_ROOT", root))));
        Assert.Contains("未找到本地任务引擎", Text("smoke-error.txt"));
    }

    [Fact]
    public void SmokeTestSeedsTheModulesAndPasses()
    {
        // No modules are laid, so current.json and both module folders must be written by the
        // shell itself.
        Assert.Equal(0, Exit(Start("--smoke-test")));
        Assert.Contains("\"status\":\"ok\"", Text("smoke.json"));
        Assert.Contains("\"release\": 1", Text("modules/current.json"));
        Assert.True(File.Exists(Path.Combine(Modules, "comic", "index.js")) && File.Exists(Path.Combine(Modules, "crop", "index.js")));
    }

    [Fact]
    public void HeadlessStartupConfirmsTheReleaseFromItsSnapshotFoldersAndLeavesNothingRunning()
    {
        Lay(["comic-2", "crop-2"], Release(2, true, "comic-2", "crop-2"));
        Assert.Equal(0, Exit(Start("", ("LM_HEADLESS_TEST", "1"))));
        Assert.Contains("\"status\":\"ok\"", Text("native-health.json"));
        Assert.Contains("\"needs_startup_check\":false", Text("modules/current.json"));
        // The pause gives the shell's children time to end before Running looks for any that still
        // carry the data folder path.
        Thread.Sleep(2000);
        Assert.Empty(Running());
    }

    [Fact]
    public void HeadlessStartupFailsWhenAModuleIsMissing()
    {
        // current.json names comic and crop, but only comic is laid.
        Lay(["comic"], ReleaseOne);
        Assert.Equal(1, Exit(Start("", ("LM_HEADLESS_TEST", "1"))));
        Assert.Contains("工作台模块启动检查失败", Text("desktop-error.txt"));
    }

    [Fact]
    public void WorkbenchStaysOnItsPageAndSavesADownloadWhereTheUserChooses()
    {
        var root = CopyBuild(Path.Combine(data, "root"));
        // The page first tries to leave for another address, then after half a second downloads a
        // blob named report.txt, and posts boot-ready six seconds after that; the test checks only
        // the exit code and the saved file.
        File.WriteAllText(Path.Combine(root, "workbench", "index.html"), """
            <!doctype html><body><script>
            location.href = "http://localhost:9/elsewhere";
            setTimeout(() => {
              const link = document.createElement("a");
              link.href = URL.createObjectURL(new Blob(["saved by the page"])); link.download = "report.txt";
              document.body.append(link); link.click();
              setTimeout(() => chrome.webview.postMessage({ type: "boot-ready" }), 6000);
            }, 500);
            </script>
            """);
        var chosen = Path.Combine(data, "chosen.txt");
        var shell = Start("", ("LM_HEADLESS_TEST", "1"), ("LM_INSTALL_ROOT", root));
        // Waits for a window titled exactly Save As, selects its file name text and types the
        // chosen path over it.
        XDoTool($"search --sync --name \"^Save As$\" sleep 1 windowfocus --sync key ctrl+a type \"{chosen}\"");
        XDoTool("key Return");
        Assert.Equal(0, Exit(shell));
        Assert.Equal("saved by the page", File.ReadAllText(chosen));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SmokeTestRollsBackOnlyAReleaseAwaitingItsCheck(bool awaiting)
    {
        // Release 2 names crop-2, which is not laid, so its check fails; previous.json holds
        // release 1, whose folders exist.
        Lay(["comic", "crop", "comic-2"], Release(2, awaiting, "comic-2", "crop-2"), ReleaseOne);
        File.WriteAllText(Path.Combine(Modules, "trusted-release.json"), "{\"highest\":3,\"failed\":[2]}");
        // Exit code 0 is expected when the release awaits its check, 1 when it does not, and
        // smoke-error.txt must exist in both cases.
        Assert.Equal(awaiting ? 0 : 1, Exit(Start("--smoke-test")));
        Assert.True(File.Exists(Path.Combine(data, "smoke-error.txt")));
        // Text the shell rewrote has no space after the colon, so {"release":1 shows a rollback;
        // Release writes a space, so {"release": 2 shows the file left untouched.
        Assert.StartsWith(awaiting ? "{\"release\":1,\"needs_startup_check\":false" : "{\"release\": 2", Text("modules/current.json"));
        Assert.Equal("{\"highest\":3,\"failed\":[2]}", Text("modules/trusted-release.json"));
    }

    [Fact]
    public void WindowRollsBackAFailedReleaseAndSaysSo()
    {
        // No trusted-release.json exists beforehand, so the run itself must write it.
        Lay(["comic", "crop", "comic-2"], FailingReleaseTwo, ReleaseOne);
        var shell = Start("");
        // The message box is found by its OK button: xdotool does not match its Chinese title.
        XDoTool("search --sync --name ^OK$ sleep 1 windowfocus --sync key Return");
        Assert.Equal(0, Exit(shell));
        Assert.Equal("{\"highest\":2,\"failed\":[2]}", Text("modules/trusted-release.json"));
        Assert.StartsWith("{\"release\":1,\"needs_startup_check\":false", Text("modules/current.json"));
    }

    [Fact]
    public void UpdatedShellTakesOverOnceItConfirms()
    {
        Lay(["comic-2", "crop-2"], Release(2, true, "comic-2", "crop-2", Desktop));
        // A copy of the whole build fills desktop-2, so the snapshot's desktop module can be
        // started as an updated shell.
        CopyBuild(Path.Combine(Modules, "desktop-2"));
        Assert.Equal(0, Exit(Start("", ("LM_HEADLESS_TEST", "1"))));
        Assert.True(File.Exists(Path.Combine(data, "native-health.json")));
        Assert.Empty(Directory.GetFiles(data, "boot-*.ok"));
        Assert.Contains("\"needs_startup_check\":false", Text("modules/current.json"));
    }

    [Fact]
    public void ModulePathOutsideTheModulesIsRefused()
    {
        Lay(["comic", "crop"], Release(1, false, "comic", "crop", ", \"desktop\": {\"path\": \"../x\"}"));
        var shell = Start("", ("LM_HEADLESS_TEST", "1"));
        // ReadToEnd returns only once standard error closes, so this waits for the shell before
        // Exit does.
        Assert.Contains("更新模块路径无效", shell.StandardError.ReadToEnd());
        Assert.NotEqual(0, Exit(shell));
    }

    [Fact]
    public void DispatchedShellThatFailsLeavesTheRollbackToItsParent()
    {
        // crop-2 is not laid, so the release fails its check once the desktop-2 shell takes it up.
        Lay(["comic", "crop", "comic-2"], Release(2, true, "comic-2", "crop-2", Desktop), ReleaseOne);
        CopyBuild(Path.Combine(Modules, "desktop-2"));
        var parent = Start("");
        // Polls for the trusted-release file up to 240 times at 250 ms, about a minute; the parent
        // must then still be running five seconds later.
        for (var i = 0; i < 240 && !File.Exists(Path.Combine(Modules, "trusted-release.json")); i++) Thread.Sleep(250);
        Thread.Sleep(5000);
        Assert.False(parent.HasExited, "the parent did not go on with the restored modules");
        Assert.Equal("{\"highest\":2,\"failed\":[2]}", Text("modules/trusted-release.json"));
        Assert.StartsWith("{\"release\":1,\"needs_startup_check\":false", Text("modules/current.json"));
    }

    [Fact]
    public void TrialProfileKeepsItsOwnDataFolderWithoutACloudUrl()
    {
        var root = CopyBuild(Path.Combine(data, "root"));
        File.WriteAllText(Path.Combine(root, "desktop-settings.json"), "{\"profile\": \"trial\"}");
        var home = Path.Combine(data, "home");
        // LM_USER_DATA is removed and HOME points inside the data folder, so smoke.json is
        // expected under HOME's .local/share folder for the trial profile.
        Assert.Equal(0, Exit(Start("--smoke-test", ("LM_INSTALL_ROOT", root), ("HOME", home), ("LM_USER_DATA", null))));
        Assert.True(File.Exists(Path.Combine(home, ".local", "share", "MeltarioZhihuaTrial", "smoke.json")));
    }

    /// <summary>The processes that this test started, found by its data folder in their environment.</summary>
    List<int> Running()
    {
        var found = new List<int>();
        // Each numeric folder in /proc is a process, and its environ file holds its variables, so
        // Contains matches any variable that includes the path; processes that end mid-read or
        // cannot be read are skipped.
        foreach (var folder in Directory.GetDirectories("/proc"))
            try { if (int.TryParse(Path.GetFileName(folder), out var id) && File.ReadAllText(Path.Combine(folder, "environ")).Contains(data)) found.Add(id); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        return found;
    }

    public void Dispose()
    {
        // Leftover processes are killed and given half a second before the folder is deleted; an
        // IOException leaves the folder behind.
        foreach (var id in Running()) try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
        Thread.Sleep(500);
        try { Directory.Delete(data, true); } catch (IOException) { }
    }
}
