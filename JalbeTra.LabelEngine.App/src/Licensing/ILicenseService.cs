namespace JalbeTra.LabelEngine.App.Licensing;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Façade the rest of the app talks to for everything licensing.
/// </summary>
public interface ILicenseService
{
    /// <summary>Current snapshot.</summary>
    LicenseStatus Status { get; }

    /// <summary>The installation ID.</summary>
    Guid InstallationId { get; }

    /// <summary>Reload + revalidate the stored license.</summary>
    void Initialize();

    /// <summary>Re-run validation of the current state.</summary>
    void Revalidate();

    /// <summary>Activate with a license key; agreement must be accepted.</summary>
    Task<LicenseActivationResult> ActivateAsync(
        string licenseKey,
        bool agreementAccepted,
        CancellationToken ct = default);

    /// <summary>Refresh the subscription; <paramref name="force"/> refreshes even when not due.</summary>
    Task<LicenseRefreshOutcome> RefreshAsync(
        bool force = false,
        CancellationToken ct = default);

    /// <summary>
    /// True iff the current license covers <paramref name="featureCode"/>.
    /// </summary>
    bool HasFeature(string featureCode);
}

/// <summary>
/// Canonical feature codes.
/// </summary>
public static class LicenseFeature
{
    /// <summary>
    /// These strings are the feature codes given to HasFeature; renaming one changes which licenses
    /// match it.
    /// </summary>
    public const string Designer = "Designer";
    public const string Printing = "Printing";
    public const string Automation = "Automation";
    public const string RestApi = "RestApi";
}

/// <summary>Outcome of <see cref="ILicenseService.ActivateAsync"/>.</summary>
public enum LicenseActivationOutcome
{
    /// <summary>Key accepted.</summary>
    Success,

    /// <summary>The license key was rejected.</summary>
    InvalidLicenseKey,

    /// <summary>Couldn't reach the licensing service.</summary>
    NetworkError,

    /// <summary>Service failure.</summary>
    ServerError,

    /// <summary>The returned grant failed local validation.</summary>
    ValidationFailed
}

/// <summary>Outcome of <see cref="ILicenseService.RefreshAsync"/>.</summary>
public enum LicenseRefreshOutcome
{
    /// <summary>
    /// NotDue means no refresh was attempted because it was not yet needed; Unchanged means a
    /// refresh ran and the license stayed the same.
    /// </summary>
    Refreshed,
    Unchanged,
    NotDue,
    /// <summary>
    /// Rejected and Revoked are decisions from the licensing service, while NetworkError and
    /// ServerError mean no decision was reached.
    /// </summary>
    Rejected,
    Revoked,
    NetworkError,
    ServerError,
    /// <summary>
    /// ValidationFailed means the service replied but the returned license failed local checks.
    /// </summary>
    ValidationFailed
}
