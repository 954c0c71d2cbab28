/*
 * Reads and writes the cached signed licence envelope as JSON at AppPaths.LicensePath, using the
 * shared LicenseJson options.
 */
using System.IO;
using System.Text.Json;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Licensing;

/// <summary>On-disk cache of the last signed license.</summary>
public static class LicenseStore
{
    private static string LicensePath => AppPaths.LicensePath;

    public static LicenseEnvelope? TryLoad()
    {
        try
        {
            if (!File.Exists(LicensePath)) return null;
            // Any read or parse error yields null, so a corrupt cache looks the same as no
            // licence.
            return JsonSerializer.Deserialize<LicenseEnvelope>(File.ReadAllText(LicensePath), LicenseJson.Options);
        }
        catch { return null; }
    }

    public static void Save(LicenseEnvelope envelope)
    {
        // Creates the settings directory first. Errors from writing are not caught and reach the
        // caller.
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        AtomicFileWriter.WriteAllText(LicensePath, JsonSerializer.Serialize(envelope, LicenseJson.Options));
    }
}
