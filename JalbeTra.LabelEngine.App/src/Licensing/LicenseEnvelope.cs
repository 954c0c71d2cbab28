namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>
/// The signed license as held on disk: the Base64 payload and its Base64 signature.
/// </summary>
public sealed class LicenseEnvelope
{
    /// <summary>
    /// Both values stay Base64 text, and the signature covers the decoded payload bytes.
    /// </summary>
    public required string Payload { get; init; }
    public required string Signature { get; init; }
    /// <summary>
    /// Set at construction time, so envelopes created on refresh get the current time.
    /// </summary>
    public DateTimeOffset ActivatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
