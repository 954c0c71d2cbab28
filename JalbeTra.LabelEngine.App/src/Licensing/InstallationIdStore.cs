using System.IO;
using System.Text.Json;

namespace JalbeTra.LabelEngine.App.Licensing;

public static class InstallationIdStore
{
    private static string InstallationIdPath => Path.Combine(AppPaths.SettingsDirectory, "installation-id.json");

    /// <summary>
    /// Returns the persisted per-install id, creating and saving one if it is missing, unreadable
    /// or Guid.Empty.
    /// </summary>
    public static Guid GetOrCreate()
    {
        try
        {
            if (File.Exists(InstallationIdPath))
            {
                var existing = JsonSerializer.Deserialize<InstallationIdFile>(File.ReadAllText(InstallationIdPath), LicenseJson.Options);
                // A stored Guid.Empty is treated as absent and replaced.
                if (existing is not null && existing.InstallationId != Guid.Empty)
                    return existing.InstallationId;
            }
        }
        catch
        {
            // A corrupt installation-id file is regenerated below - the only downside
            // is that any existing signed license (bound to the old id) will fail
            // installation-mismatch validation and need reactivation. That's already
            // the behavior for a genuinely lost file; treating a corrupt-but-present one
            // the same way avoids one malformed write taking the whole app down at startup.
        }

        // Creating a new id here makes any license bound to the previous id fail
        // InstallationMismatch.
        var id = Guid.NewGuid();
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        // Written atomically so that a crash mid-write never leaves a half-written id file.
        AtomicFileWriter.WriteAllText(InstallationIdPath, JsonSerializer.Serialize(new InstallationIdFile { InstallationId = id }, LicenseJson.Options));
        return id;
    }

    private sealed class InstallationIdFile
    {
        public Guid InstallationId { get; set; }
    }
}
