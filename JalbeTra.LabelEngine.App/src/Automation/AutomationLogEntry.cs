/*
 * One automation log record; Time defaults to local time at creation and Level defaults to Info.
 */
using System;

namespace JalbeTra.LabelEngine.App.Automation;

public sealed class AutomationLogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public AutomationLogLevel Level { get; init; } = AutomationLogLevel.Info;
    public string Message { get; init; } = "";
    public string? JobName { get; init; }
    public string? FilePath { get; init; }
    public Exception? Exception { get; init; }
}
