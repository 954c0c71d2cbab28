/*
 * Keeps a process-wide, in-memory log of automation events that holds only the newest 1000
 * entries, and raises EntryWritten for each new entry. Every level helper goes through Write,
 * which appends under a lock. Readers get a copy from GetSnapshot, so they never enumerate the
 * live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalbeTra.LabelEngine.App.Automation;

public static class AutomationLogService
{
    private static readonly object LockObject = new();
    private static readonly List<AutomationLogEntry> Entries = new();
    private const int MaxEntries = 1000;

    public static event EventHandler<AutomationLogEntry>? EntryWritten;

    public static IReadOnlyList<AutomationLogEntry> GetSnapshot()
    {
        lock (LockObject)
        {
            // Returns a copy so callers can enumerate it while other threads keep writing.
            return Entries.ToList();
        }
    }

    public static void Debug(string message, string? jobName = null, string? filePath = null) =>
        Write(AutomationLogLevel.Debug, message, jobName, filePath);

    public static void Info(string message, string? jobName = null, string? filePath = null) =>
        Write(AutomationLogLevel.Info, message, jobName, filePath);

    public static void Warning(string message, string? jobName = null, string? filePath = null) =>
        Write(AutomationLogLevel.Warning, message, jobName, filePath);

    public static void Success(string message, string? jobName = null, string? filePath = null) =>
        Write(AutomationLogLevel.Success, message, jobName, filePath);

    public static void Error(string message, Exception? exception = null, string? jobName = null, string? filePath = null) =>
        Write(AutomationLogLevel.Error, message, jobName, filePath, exception);

    private static void Write(AutomationLogLevel level, string message, string? jobName = null, string? filePath = null, Exception? exception = null)
    {
        var entry = new AutomationLogEntry
        {
            Time = DateTime.Now,
            Level = level,
            Message = message,
            JobName = jobName,
            FilePath = filePath,
            Exception = exception
        };
        lock (LockObject)
        {
            Entries.Add(entry);
            // Trimming drops the oldest entries from the front; for example, at 1001 entries the
            // first one is removed.
            if (Entries.Count > MaxEntries)
            {
                Entries.RemoveRange(0, Entries.Count - MaxEntries);
            }
        }

        // Raised outside the lock with a null sender, so slow handlers do not hold up other
        // writers.
        EntryWritten?.Invoke(null, entry);
    }

    public static void Clear()
    {
        lock (LockObject)
        {
            Entries.Clear();
        }
        // The clear is logged as a new Info entry, so subscribers hear about it through
        // EntryWritten.
        Info("Automation log cleared.");
    }
}
