namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Status of the Windows service as stored in the shared settings directory
/// (see AppPaths.ServiceStatusPath).
/// </summary>
public sealed class ServiceStatus
{
    public bool Running { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// The time is kept in UTC so readers in other processes compare it without time-zone shifts.
    /// </summary>
    public DateTime UpdatedAtUtc { get; init; }
    // Runtime facts of the service process:
    public int ProcessId { get; init; }
    public string? Version { get; init; }
}
