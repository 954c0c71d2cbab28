/*
 * Defines the JSON shapes exchanged with the relay's agent endpoints: pairing, listing endpoints,
 * leasing messages and reporting a message's outcome. RelayApiClient serializes them with
 * JsonSerializerOptions.Web, so property names go on the wire in camelCase and are matched
 * case-insensitively when read back.
 */
using JalbeTra.LabelEngine.App.Automation;

namespace JalbeTra.LabelEngine.App.Relay;

public sealed class RelayPairRequest
{
    public required string PairingCode { get; init; }
    public required Guid InstallationId { get; init; }
    public string? MachineName { get; init; }
    public string? AppVersion { get; init; }
}

public sealed class RelayPairResponse
{
    /// <summary>
    /// Becomes the Bearer header on every later RelayApiClient call; the empty default stands only
    /// when the response omits it.
    /// </summary>
    public string AgentToken { get; init; } = "";
    public Guid AgentId { get; init; }
    public Guid ProductLicenseId { get; init; }
}

public sealed class RelayEndpointInfo
{
    public Guid EndpointId { get; init; }
    public string PublicId { get; init; } = "";
    public string Name { get; init; } = "";
    public int TtlMinutes { get; init; }
    public bool IsActive { get; init; }
}

public sealed class RelayLeaseRequest
{
    public List<Guid> EndpointIds { get; init; } = [];

    /// <summary>How many messages to lease in one call.</summary>
    public int MaxMessages { get; init; } = 10;
}

public sealed class RelayLeasedMessage
{
    public Guid MessageId { get; init; }
    public Guid EndpointId { get; init; }
    public DateTime ReceivedAtUtc { get; init; }

    /// <summary>End of the delivery TTL.</summary>
    public DateTime ExpiresAtUtc { get; init; }

    /// <summary>
    /// Once this passes, the relay may hand the message out again, and a late CompleteAsync gets
    /// HTTP 409, which AcknowledgeAsync treats as a lost lease.
    /// </summary>
    public DateTime LeaseUntilUtc { get; init; }
    public int Attempt { get; init; }

    /// <summary>Exactly one ApiPrintJobRequest, as posted - nothing else rides on the message.</summary>
    public ApiPrintJobRequest Payload { get; init; } = new();
}

public sealed class RelayCompleteRequest
{
    public bool Success { get; init; }
    public string? Result { get; init; }
}
