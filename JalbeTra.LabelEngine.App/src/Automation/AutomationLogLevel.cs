namespace JalbeTra.LabelEngine.App.Automation;

/// <summary>Severity of an automation log entry.</summary>
public enum AutomationLogLevel
{
    /// <summary>
    /// Success is a separate level from Info, used for finished steps and jobs.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error,
    Success
}
