namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>
/// What the server's Activate/Refresh endpoints expect - key, installation identity, and
/// context. Everything else (features, expiry dates, customer name) is decided server-side.
/// </summary>
public sealed class ActivateLicenseRequest
{
    /// <summary>
    /// Trimmed by the caller before sending.
    /// </summary>
    public required string LicenseKey { get; init; }
    public required Guid InstallationId { get; init; }
    public string? MachineName { get; init; }
    public required string AppVersion { get; init; }

    /// <summary>
    /// The customer's affirmative acceptance of the license agreement - the Activate
    /// flow is that affirmative step, so activation is what records it.
    /// </summary>
    public bool AgreementAccepted { get; init; }
}

/// <summary>
/// Payload and Signature are Base64 and are checked locally before anything is saved.
/// </summary>
public sealed class ActivateLicenseResponse
{
    public required string Payload { get; init; }
    public required string Signature { get; init; }
}

/// <summary>
/// Sent to /api/License/Refresh: the certificate being held, unchanged - the server renews
/// it in place and answers with that same ActivateLicenseResponse shape.
/// </summary>
public sealed class RefreshLicenseRequest
{
    /// <summary>
    /// Sent back exactly as stored, because the server verifies this same signed pair.
    /// </summary>
    public required string Payload { get; init; }
    public required string Signature { get; init; }
    public string? MachineName { get; init; }
    public required string AppVersion { get; init; }
}
