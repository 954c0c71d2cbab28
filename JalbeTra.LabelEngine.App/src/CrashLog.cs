/*
 * Appends crash reports to a per-day, per-process file in the shared settings directory and
 * returns that file's path, or null when anything in the write fails.
 */
using JalbeTra.LabelEngine.App.Licensing;

namespace JalbeTra.LabelEngine.App;

public static class CrashLog
{
    private static readonly object Lock = new();

    // Per-process file name, so different executables never interleave their entries.
    private static readonly string ProcessTag = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "app";

    public static string PathFor(DateTime date) => Path.Combine(AppPaths.SettingsDirectory, $"crash-{date:yyyyMMdd}-{ProcessTag}.log");

    public static string? Write(string source, Exception? exception)
    {
        try
        {
            var path = PathFor(DateTime.Now);
            // Each entry is a header line with time, source, app version, process tag, OS and
            // runtime, then the exception text, then a blank line that separates entries.
            var text = $"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] LabelEngine {AppVersionInfo.DisplayVersion} ({ProcessTag}, {Environment.OSVersion}, .NET {Environment.Version}){Environment.NewLine}{exception?.ToString() ?? "(no exception object)"}{Environment.NewLine}{Environment.NewLine}";
            lock (Lock)
            {
                Directory.CreateDirectory(AppPaths.SettingsDirectory);
                File.AppendAllText(path, text);
            }
            return path;
        }
        catch { return null; }
    }
}
