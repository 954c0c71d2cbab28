namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>
/// The decoded signed license payload. Mirrors the server's contract
/// (see LICENSE-SERVER-API.md) - field names are the JSON property names
/// used inside the signed payload, exactly as the server produced them.
/// </summary>
public sealed class LicenseEntitlement
{
    /// <summary>
    /// Defaults to 1 when the payload omits the field.
    /// </summary>
    public int LicenseVersion { get; init; } = 1;

    public required Guid LicenseId { get; init; }
    public required string ProductCode { get; init; }
    /// <summary>
    /// Deserialized from an enum name string through LicenseJson's JsonStringEnumConverter.
    /// </summary>
    public required LicenseType LicenseType { get; init; }
    public required string LicensedTo { get; init; }
    public string? LicensedSite { get; init; }
    /// <summary>
    /// Must equal this install's id, otherwise LicenseService validation fails with
    /// InstallationMismatch.
    /// </summary>
    public required Guid InstallationId { get; init; }

    public required DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary>Null for a perpetual license.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>Null for a perpetual license.</summary>
    public DateTimeOffset? SupportExpiresAtUtc { get; init; }

    /// <summary>
    /// The highest major version number this license permits running - any version
    /// at or below this is covered. Null only for older licenses issued before the
    /// rule existed; treat that as unbounded rather than suddenly cutting off
    /// pre-existing customers. See LICENSE-SERVER-API.md's Versioning section.
    /// </summary>
    public int? MaxMajorVersion { get; init; }

    /// <summary>
    /// Compared case-insensitively and order-independently when checking whether a refresh changed
    /// anything.
    /// </summary>
    public IReadOnlyList<string> Features { get; init; } = [];
}
