using System.IO;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Diagnostic log of API requests. One file per day and per process under the ApiLogs folder
/// of the shared settings directory. Best-effort: a failed write never disrupts a request.
/// </summary>
public static class ApiRequestLogService
{
    private static readonly object LockObj = new();

    // Per-process file tag, so runs of different executables are distinguishable.
    private static readonly string ProcessTag = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "app";

    private static string LogDirectory => AppPaths.ApiLogsDirectory;
    /// <summary>
    /// LogPath is rebuilt on every write, so a process that runs past local midnight moves on to
    /// the next day's file.
    /// </summary>
    private static string LogPath => Path.Combine(LogDirectory, $"api-{DateTime.Now:yyyyMMdd}-{ProcessTag}.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null)
    {
        // The exception's full text goes on the lines after the message, inside the same entry.
        Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");
    }

    private static void Write(string level, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
            // This lock only orders writers inside one process. The process tag in the file name
            // keeps other executables out of this file.
            lock (LockObj)
            {
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // A diagnostic log must never break a request: swallow write failures.
        }
    }
}
