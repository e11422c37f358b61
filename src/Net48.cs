using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Meltario.Desktop;

/// <summary>
/// The members that the shell calls from newer .NET and that net48 lacks, so the shell's own lines
/// build unchanged for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48
{
    extension(File)
    {
        // An existing target is replaced in one step, as the overwriting move does on newer .NET.
        public static void Move(string source, string target, bool overwrite)
        {
            if (overwrite && File.Exists(target)) File.Replace(source, target, null);
            else File.Move(source, target);
        }
    }

    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;
        // Under Mono the process is mono itself, so the running shell is the entry assembly.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using var random = RandomNumberGenerator.Create();
            random.GetBytes(bytes);
            return bytes;
        }
    }

    extension(Process process)
    {
        // The children are found in /proc where it exists; elsewhere only the process itself ends.
        public void Kill(bool entireProcessTree)
        {
            if (entireProcessTree && Directory.Exists($"/proc/{process.Id}/task"))
                foreach (var task in Directory.GetDirectories($"/proc/{process.Id}/task"))
                    foreach (var child in File.ReadAllText(Path.Combine(task, "children")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        try { using var running = Process.GetProcessById(int.Parse(child)); running.Kill(true); } catch (ArgumentException) { }
            try { process.Kill(); } catch (InvalidOperationException) { }
        }
    }

    extension(ProcessStartInfo start)
    {
        public ArgumentList ArgumentList => new(start);
    }
}

internal sealed class ArgumentList(ProcessStartInfo start)
{
    // An argument with a space or a quote is quoted, its quotes escaped.
    public void Add(string argument)
    {
        if (argument.Length == 0 || argument.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0) argument = "\"" + argument.Replace("\"", "\\\"") + "\"";
        start.Arguments = start.Arguments.Length == 0 ? argument : start.Arguments + " " + argument;
    }
}
