using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using JalbeTra.LabelEngine.App.Rendering;

namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>
/// Offline signed-license activation and validation.
///
/// Private key custody is entirely on the Cloudflare licensing backend -- the
/// desktop app holds only the public key (see LicenseSignatureValidator) and never
/// participates in signing. That public key must remain paired with the backend key;
/// changing exactly one without the other will mark every legitimately issued license
/// as an invalid signature.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string ProductCode = "LabelEngine";

    // Backend endpoints, per LICENSE-SERVER-API.md.
    private const string ActivateUrl = "https://api.licensing.example/api/License/Activate";
    private const string RefreshUrl = "https://api.licensing.example/api/License/Refresh";

    /// <summary>
    /// A single shared client for the whole process, with a 30s timeout; a timeout surfaces as
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    private LicenseStatus _status = LicenseStatus.None;
    public LicenseStatus Status
    {
        get => _status;
        private set
        {
            // Setting Status always updates the global watermark, so every status change also
            // turns the TRIAL text on or off.
            _status = value;
            // A process-wide switch rather than something each of the app's several
            // print pipelines would have to remember to thread through separately.
            OutputWatermark.Text = value.IsTrial ? "TRIAL" : null;
        }
    }

    public Guid InstallationId { get; private set; }

    public void Initialize()
    {
        // The installation id must be loaded before Validate, since Validate compares the license
        // against it.
        InstallationId = InstallationIdStore.GetOrCreate();
        var envelope = LicenseStore.TryLoad();
        Status = Validate(envelope);
    }

    /// <summary>
    /// Activates a customer license against the production backend. The server makes all the
    /// entitlement decisions the app can't make itself offline and records the customer's
    /// license-agreement acceptance - so this client's only job is to send the key, give the
    /// answer a fresh local validation pass, and persist what it accepts.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, bool agreementAccepted, CancellationToken ct = default)
    {
        var request = new ActivateLicenseRequest
        {
            LicenseKey = licenseKey.Trim(),
            InstallationId = InstallationId,
            MachineName = Environment.MachineName,
            AppVersion = AppVersionInfo.DisplayVersion,
            AgreementAccepted = agreementAccepted,
        };

        HttpResponseMessage response;
        try
        {
            response = await HttpClient.PostAsJsonAsync(ActivateUrl, request, LicenseJson.Options, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.NetworkError,
                "Could not reach the licensing server. Check your internet connection and try again.");
        }

        // 401 covers several key problems at once, so the message lists them together.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.InvalidLicenseKey,
                "That license key is invalid, revoked, expired, or not valid for LabelEngine.");
        }

        // 428 means the agreement was not accepted; it is reported with the ServerError outcome
        // but an agreement-specific message.
        if (response.StatusCode == HttpStatusCode.PreconditionRequired)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ServerError,
                "Please accept the license agreement to activate.");
        }

        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            // The server couldn't get a durable record of acceptance - transient, not a
            // problem with the license key itself, so it's retryable right away.
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ServerError,
                "The licensing server couldn't record your acceptance of the license agreement right now. Please try again shortly.");
        }

        if (!response.IsSuccessStatusCode)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ServerError,
                $"The licensing server returned an unexpected error ({(int)response.StatusCode}).");
        }

        ActivateLicenseResponse? activationResponse;
        try
        {
            activationResponse = await response.Content.ReadFromJsonAsync<ActivateLicenseResponse>(LicenseJson.Options, ct);
        }
        catch (Exception)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ServerError,
                "The licensing server returned a response LabelEngine could not understand.");
        }

        if (activationResponse is null)
        {
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ServerError,
                "The licensing server returned an empty response.");
        }

        var envelope = new LicenseEnvelope
        {
            Payload = activationResponse.Payload,
            Signature = activationResponse.Signature
        };

        // Checked with the same rules as startup, so a response that would fail on next launch is
        // never saved.
        var validation = Validate(envelope);
        if (!validation.IsValid)
        {
            // Server returned something that doesn't validate locally (signature mismatch,
            // wrong installation ID, already expired, etc.) -- don't persist it.
            return LicenseActivationResult.Failed(
                LicenseActivationOutcome.ValidationFailed,
                $"The signed license received from the server did not pass local validation ({validation.Result}).");
        }

        // Saved before Status is set, so the in-memory state never claims a license that has no
        // file on disk.
        LicenseStore.Save(envelope);
        Status = validation;
        return LicenseActivationResult.Success;
    }

    public void Revalidate()
    {
        Status = Validate(LicenseStore.TryLoad());
    }

    /// <summary>
    /// Renews the held certificate in place with the server when it's due.
    ///
    /// Cadence: once a day normally, once an hour while the held license is expired, not
    /// entitled to this version, or in a grace/lapsed subscription phase, and not again for
    /// 15 minutes after a network failure. When the server rejects the held key (401) this
    /// just waits for the next due check, so recovery starts as soon as the server hands back
    /// a valid certificate, without any app restart.
    /// </summary>
    /// <param name="force">
    /// Skips the cadence gating entirely, including any pending offline backoff window,
    /// for an on-demand re-check.
    /// </param>
    public async Task<LicenseRefreshOutcome> RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        var envelope = LicenseStore.TryLoad();
        // A refresh needs the held envelope to be signature-valid for this product and install;
        // expiry and revocation don't block it, so an expired license can still renew.
        if (envelope is null
            || !LicenseSignatureValidator.TryVerifyAndParse(envelope, out var held, out _)
            || held is null
            || !string.Equals(held.ProductCode, ProductCode, StringComparison.OrdinalIgnoreCase)
            || held.InstallationId != InstallationId)
        {
            // Nothing locally validatable/matching to renew (missing/tampered/other install's
            // envelope) - nothing to do with the server here; Activate's own error path covers
            // getting a new one from the key directly.
            return LicenseRefreshOutcome.NotDue;
        }

        // The cadence check comes after the envelope check, so nothing to renew returns NotDue
        // even when force is set.
        if (!force && !IsRefreshDue())
            return LicenseRefreshOutcome.NotDue;

        var request = new RefreshLicenseRequest
        {
            Payload = envelope.Payload,
            Signature = envelope.Signature,
            MachineName = Environment.MachineName,
            AppVersion = AppVersionInfo.DisplayVersion,
        };

        HttpResponseMessage response;
        try
        {
            response = await HttpClient.PostAsJsonAsync(RefreshUrl, request, LicenseJson.Options, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The stamp is not written on network failure; only the 15-minute in-memory backoff
            // delays the next try.
            _offlineUntilUtc = DateTime.UtcNow + OfflineBackoff;
            return LicenseRefreshOutcome.NetworkError;
        }

        using (response)
        {
            // Any HTTP answer, including errors, counts as an attempt and restarts the interval.
            StampRefreshAttempt();

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // 403 = Revoked specifically - a terminal answer about THIS exact
                // envelope, unlike 401's broader meaning (expired, suspended, not yet
                // active...). It is marked locally right away, so a machine that later
                // goes offline keeps the last answer it actually heard.
                LicenseRevocationStore.Mark(held.LicenseId);

                // Recompute status now (rather than waiting for the next natural
                // recheck) so the app stops working in this same session.
                Status = Validate(envelope);
                return LicenseRefreshOutcome.Revoked;
            }

            // Rejected leaves Status and the stored envelope untouched.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return LicenseRefreshOutcome.Rejected;

            if (!response.IsSuccessStatusCode)
                return LicenseRefreshOutcome.ServerError;

            ActivateLicenseResponse? refreshResponse;
            try
            {
                refreshResponse = await response.Content.ReadFromJsonAsync<ActivateLicenseResponse>(LicenseJson.Options, ct);
            }
            catch (Exception)
            {
                return LicenseRefreshOutcome.ServerError;
            }

            if (refreshResponse is null)
                return LicenseRefreshOutcome.ServerError;

            var refreshedEnvelope = new LicenseEnvelope
            {
                Payload = refreshResponse.Payload,
                Signature = refreshResponse.Signature
            };

            // A successful answer about THIS exact license id supersedes the revocation
            // marker - clear it so an in-place uncancel/renewal actually reactivates this
            // same install rather than leaving it forever gated by a now-stale marker.
            LicenseRevocationStore.Clear(held.LicenseId);

            var validation = Validate(refreshedEnvelope);
            if (!validation.IsValid)
                return LicenseRefreshOutcome.ValidationFailed;

            // Payload changes outside these fields, such as IssuedAtUtc or LicenseId, count as
            // unchanged and are not saved.
            if (SameEntitlement(held, validation.Entitlement))
            {
                // Nothing actually changed - don't rewrite the file needlessly.
                Status = validation;
                return LicenseRefreshOutcome.Unchanged;
            }

            LicenseStore.Save(refreshedEnvelope);
            Status = validation;
            return LicenseRefreshOutcome.Refreshed;
        }
    }

    /// <summary>
    /// These are static fields placed next to the instance methods that use them.
    /// </summary>
    private static readonly TimeSpan NormalRefreshInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan UrgentRefreshInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan OfflineBackoff = TimeSpan.FromMinutes(15);

    private static string RefreshStampPath => Path.Combine(AppPaths.SettingsDirectory, "license-refresh.stamp");

    /// <summary>
    /// Static and in memory only, so a restart clears the offline backoff.
    /// </summary>
    private static DateTime _offlineUntilUtc = DateTime.MinValue;

    private bool IsRefreshDue()
    {
        if (DateTime.UtcNow < _offlineUntilUtc)
            return false;

        // The last attempt is read from the stamp file's timestamp, not its contents; with no
        // file, a refresh is due at once.
        var lastStamp = File.Exists(RefreshStampPath) ? File.GetLastWriteTimeUtc(RefreshStampPath) : DateTime.MinValue;
        // Depends on the current Status, so Initialize must run first for urgent cadence to apply.
        var urgent = Status.Result is LicenseValidationResult.Expired or LicenseValidationResult.VersionNotEntitled
            || Status.SubscriptionPhase is SubscriptionPhase.InGrace;
        var interval = urgent ? UrgentRefreshInterval : NormalRefreshInterval;
        return DateTime.UtcNow - lastStamp >= interval;
    }

    private static void StampRefreshAttempt()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            File.WriteAllText(RefreshStampPath, DateTime.UtcNow.ToString("O"));
        }
        catch (Exception)
        {
            // Best-effort, same as LicenseRevocationStore's own marker write.
        }
    }

    private static bool SameEntitlement(LicenseEntitlement a, LicenseEntitlement? b)
    {
        if (b is null) return false;

        // LicenseId and IssuedAtUtc are left out of the comparison on purpose.
        return a.LicenseType == b.LicenseType
            && a.LicensedTo == b.LicensedTo
            && a.LicensedSite == b.LicensedSite
            && a.ExpiresAtUtc == b.ExpiresAtUtc
            && a.SupportExpiresAtUtc == b.SupportExpiresAtUtc
            && a.MaxMajorVersion == b.MaxMajorVersion
            && a.Features.Select(f => f.ToLowerInvariant()).OrderBy(f => f)
                .SequenceEqual(b.Features.Select(f => f.ToLowerInvariant()).OrderBy(f => f));
    }

    public bool HasFeature(string featureCode) => Status.HasFeature(featureCode);

    /// <summary>
    /// Check order decides which failure is reported: signature, product, installation, revocation,
    /// expiry, then version.
    /// </summary>
    private LicenseStatus Validate(LicenseEnvelope? envelope)
    {
        if (envelope is null)
            return LicenseStatus.None;

        if (!LicenseSignatureValidator.TryVerifyAndParse(envelope, out var entitlement, out var parseFailure))
            return LicenseStatus.Failed(parseFailure);

        if (!string.Equals(entitlement.ProductCode, ProductCode, StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Failed(LicenseValidationResult.ProductMismatch);

        if (entitlement.InstallationId != InstallationId)
            return LicenseStatus.Failed(LicenseValidationResult.InstallationMismatch);

        if (LicenseRevocationStore.IsRevoked(entitlement.LicenseId))
            return LicenseStatus.Failed(LicenseValidationResult.Revoked);

        // Expiry is inclusive: a license expiring exactly now already counts as expired.
        if (entitlement.ExpiresAtUtc is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
            return LicenseStatus.Failed(LicenseValidationResult.Expired);

        // Per-version entitlement (LICENSE-SERVER-API.md's versioning model): a license
        // unlocks major versions up to its MaxMajorVersion. A null MaxMajorVersion
        // (pre-versioning license) fails open rather than locking existing customers
        // out simply because the field didn't exist yet.
        if (entitlement.MaxMajorVersion is { } maxMajor && AppVersionInfo.Major > maxMajor)
            return LicenseStatus.Failed(LicenseValidationResult.VersionNotEntitled);

        return LicenseStatus.Ok(entitlement);
    }
}
