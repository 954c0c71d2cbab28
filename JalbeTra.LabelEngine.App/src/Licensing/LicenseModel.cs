namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>Kind of license held.</summary>
public enum LicenseType
{
    Pilot,
    Evaluation,
    Perpetual,
    Subscription,
    Trial
}

/// <summary>Result of validating the stored license.</summary>
public enum LicenseValidationResult
{
    Valid,
    NoLicense,
    Corrupt,
    InvalidSignature,
    ProductMismatch,
    InstallationMismatch,
    Expired,
    VersionNotEntitled,
    /// <summary>
    /// Every value except Valid describes a license that is not usable.
    /// </summary>
    Revoked
}

/// <summary>Where a subscription stands in its lifetime.</summary>
public enum SubscriptionPhase
{
    None,
    Active,
    EndingSoon,
    InGrace
}

/// <summary>Subscription timing thresholds, in days.</summary>
public static class SubscriptionPolicy
{
    /// <summary>
    /// Warning counts days before the end of the subscription; grace counts days after it.
    /// </summary>
    public const int WarningDays = 30;
    public const int GraceDays = 7;
}
