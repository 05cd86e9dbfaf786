// Helper for the Windows runtime stand-ins: finds Debian programs on PATH, runs them as processes
// and keeps their temp files in one folder that is deleted when the process exits.
using System.Diagnostics;
using System.Text;

namespace WindowsRuntime;

internal static class Tool
{
    static readonly Lazy<string> folder = new(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), "WindowsRuntime-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(path, true); } catch (IOException) { } };
        return path;
    });

    /// <summary>A unique path in the temp folder, so parallel callers never share a file.</summary>
    internal static string TempFile(string extension) => Path.Combine(folder.Value, Guid.NewGuid().ToString("N") + extension);

    internal static string Find(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Where(dir => dir.Length > 0).Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

    internal static (int Code, string Output, string Error) Run(string name, params string[] args)
    {
        var info = new ProcessStartInfo(Find(name) ?? throw new FileNotFoundException($"{name} is not installed.", name),
                                        string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        using var process = Process.Start(info);
        // Both pipes are drained at once, so neither can fill up and stall the program.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
