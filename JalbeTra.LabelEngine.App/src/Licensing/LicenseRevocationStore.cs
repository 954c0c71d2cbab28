namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>
/// Records that this install's customer license has been revoked.
///
/// Keyed to the specific <c>LicenseId</c>, not just to the app itself: a revocation
/// marker written for one license must not affect a different, legitimately issued one
/// later activated on the same machine (e.g. an annual renewal replacing an old key).
/// </summary>
public static class LicenseRevocationStore
{
    private static string MarkerPath => Path.Combine(AppPaths.SettingsDirectory, "license-revoked.txt");

    /// <summary>
    /// An unreadable or unparsable marker counts as not revoked.
    /// </summary>
    public static bool IsRevoked(Guid licenseId)
    {
        try
        {
            return File.Exists(MarkerPath)
                && Guid.TryParse(File.ReadAllText(MarkerPath).Trim(), out var revokedId)
                && revokedId == licenseId;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only one license id is held at a time, so a new mark overwrites any earlier one.
    /// </summary>
    public static void Mark(Guid licenseId)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);
            File.WriteAllText(MarkerPath, licenseId.ToString());
        }
        catch (Exception)
        {
            // Best-effort: a failure to persist the marker must not crash the caller.
        }
    }

    /// <summary>
    /// Clears the revocation marker if it was written for this exact license id - used
    /// once the server answers successfully for that same license again (e.g. an in-place
    /// reinstatement), so a stale marker doesn't keep blocking it. A marker written for any
    /// other license id is left untouched.
    /// </summary>
    public static void Clear(Guid licenseId)
    {
        try
        {
            // Deletes only when the marker names this id, so a marker for another license
            // survives.
            if (IsRevoked(licenseId))
                File.Delete(MarkerPath);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }
}
