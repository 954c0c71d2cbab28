using System;
using System.Linq;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>Outcome of licence validation as the app sees it.</summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// Shared instance; init-only properties keep it from being altered by callers.
    /// </summary>
    public static LicenseStatus None { get; } = new() { Result = LicenseValidationResult.NoLicense };

    public required LicenseValidationResult Result { get; init; }
    /// <summary>Verified entitlement behind the status, if any.</summary>
    public LicenseEntitlement? Entitlement { get; init; }

    public bool IsValid => Result == LicenseValidationResult.Valid;

    /// <summary>Valid licence whose support entitlement is still current (or has no support end date).</summary>
    public bool IsSupportActive =>
        IsValid && (Entitlement!.SupportExpiresAtUtc is null || Entitlement.SupportExpiresAtUtc > DateTimeOffset.UtcNow);

    // ---- Licence type + trial -------------------------------------------------

    public bool IsSubscription => Entitlement?.LicenseType == LicenseType.Subscription;
    public bool IsTrial => Entitlement?.LicenseType == LicenseType.Trial;

    /// <summary>Friendly line for a valid trial licence. Null when the licence isn't a trial.</summary>
    public string? TrialNotice => IsValid && IsTrial
        ? $"You're using the LabelEngine free trial." +
          (Entitlement!.ExpiresAtUtc is { } t ? $" It ends on {t.ToLocalTime():d} ({DaysLeft(t)})." : "") +
          " Printed and exported labels carry a TRIAL watermark. Buy a license to remove it; your templates and settings carry over."
        : null;

    private static string DaysLeft(DateTimeOffset expires)
    {
        // Ceiling rounds a partial day up, so 1.2 days remaining shows as 2 days; anything of one
        // day or less falls to the "less than a day" text.
        int days = (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays);
        return days > 1 ? $"{days} days left" : "less than a day left";
    }

    // ---- Subscription re-validation logic ------------------------------------

    /// <summary>Moment the current paid period ends (token expiry minus the 7-day grace, UTC). Null for non-subscription licences.</summary>
    public DateTimeOffset? PeriodEndsAtUtc =>
        IsSubscription && Entitlement!.ExpiresAtUtc is { } expires ? expires.AddDays(-7) : null;

    /// <summary>Where we are in the period/grace window right now. Derived from the clock at call
    /// time, so a status cached between server checks is never stale about the phase.</summary>
    public SubscriptionPhase SubscriptionPhase
    {
        get
        {
            // Only a valid subscription has a phase; trials, perpetual licences and failed checks
            // all report None.
            if (!IsValid || PeriodEndsAtUtc is not { } periodEnds) return SubscriptionPhase.None;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // With a token expiring on day 100, the period ends on day 93, EndingSoon starts on
            // day 63 and grace runs from day 93 to day 100.
            if (now >= periodEnds) return SubscriptionPhase.InGrace;
            if (now >= periodEnds.AddDays(-30)) return SubscriptionPhase.EndingSoon;
            return SubscriptionPhase.Active;
        }
    }

    /// <summary>Friendly line to show in the app during the last-30-days / grace window. Null when
    /// not applicable.</summary>
    public string? SubscriptionNotice
    {
        get
        {
            if (PeriodEndsAtUtc is not { } periodEnds) return null;
            // Safe to dereference because PeriodEndsAtUtc is only non-null when ExpiresAtUtc has a
            // value.
            DateTimeOffset graceEnds = Entitlement!.ExpiresAtUtc!.Value;
            return SubscriptionPhase switch
            {
                SubscriptionPhase.EndingSoon => $"Your LabelEngine subscription ends on {periodEnds.ToLocalTime():d}. Renew to keep printing without interruption.",
                SubscriptionPhase.InGrace => $"Your LabelEngine subscription ended on {periodEnds.ToLocalTime():d}. Printing stops on {graceEnds.ToLocalTime():d} unless it is renewed.",
                _ => null,
            };
        }
    }

    /// <summary>
    /// Feature codes match case-insensitively, and an invalid licence has no features even if it
    /// carries an entitlement.
    /// </summary>
    public bool HasFeature(string featureCode) =>
        IsValid && Entitlement is not null && Entitlement.Features.Any(f => string.Equals(f, featureCode, StringComparison.OrdinalIgnoreCase));

    public static LicenseStatus Failed(LicenseValidationResult reason) => new() { Result = reason };
    public static LicenseStatus Ok(LicenseEntitlement entitlement) => new() { Result = LicenseValidationResult.Valid, Entitlement = entitlement };
}
