using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeTra.LabelEngine.App.Relay;

/// <summary>
/// Local runtime state of the Cloud Relay agent, polled by the UI through a status file.
/// </summary>
public sealed class RelayAgentStatus
{
    /// <summary>
    /// State is stored by name, so the file stays readable to the UI if enum values are reordered.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RelayAgentState State { get; init; }
    public string? Message { get; init; }
    public int MappedEndpointCount { get; init; }
    public DateTime? LastContactUtc { get; init; }
    public DateTime? LastMessageUtc { get; init; }
    public int MessagesSucceeded { get; init; }
    public int MessagesFailed { get; init; }

    /// <summary>True while the doorbell connection is up; false while delivery relies on polling alone.</summary>
    public bool InstantDelivery { get; init; }
    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>Null when the file is missing or unreadable.</summary>
    public static RelayAgentStatus? TryRead()
    {
        try
        {
            return File.Exists(AppPaths.RelayStatusPath)
                ? JsonSerializer.Deserialize<RelayAgentStatus>(File.ReadAllText(AppPaths.RelayStatusPath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void Write()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            // Written atomically so the UI polling the file never reads a half-written file.
            AtomicFileWriter.WriteAllText(AppPaths.RelayStatusPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Best-effort UI telemetry; never fail delivery because of it.
        }
    }
}
