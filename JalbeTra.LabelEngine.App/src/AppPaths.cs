using System.IO;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Every on-disk path the app uses, in one place.
///
/// Settings live in ProgramData, not AppData, so they are machine-wide and shared by every
/// process of the app.
/// </summary>
public static class AppPaths
{
    /// <summary>The Windows service's registered name.</summary>
    public const string ServiceName = "LabelEngineAutomation";

    /// <summary>Machine-wide folder for settings + diagnostic logs. Changing this value orphans everything previously saved under the old location.</summary>
    public static string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "JalbeTra",
        "LabelEngine");

    public static string ApiLogsDirectory => Path.Combine(SettingsDirectory, "ApiLogs");

    /// <summary>The running service's status file (see ServiceStatus).</summary>
    public static string ServiceStatusPath => Path.Combine(SettingsDirectory, "service-status.json");

    /// <summary>The stored license information.</summary>
    public static string LicensePath => Path.Combine(SettingsDirectory, "license.json");

    /// <summary>The service diagnostic log for the given day.</summary>
    public static string ServiceLogPath(DateTime date)
        => Path.Combine(SettingsDirectory, $"service-{date:yyyyMMdd}.log");

    /// <summary>Files of the Relay Agent: its credential, its outbound journal and its status mirror.</summary>
    public static string RelayAgentCredentialPath => Path.Combine(SettingsDirectory, "relay-agent.json");
    public static string RelayJournalPath => Path.Combine(SettingsDirectory, "relay-journal.json");
    public static string RelayStatusPath => Path.Combine(SettingsDirectory, "relay-status.json");

    /// <summary>Files once stored under %APPDATA%\JalbeTra\LabelEngine. Copied over on first
    /// run so an upgrading install keeps its data.</summary>
    private static readonly string[] MigratedFileNames =
        ["automation-settings.json", "connections.json", "printer-calibration.json", "settings.json", "installation-id.json", "license.json"];

    /// <summary>
    /// Per-process flag, so each process tries the migration at most once.
    /// </summary>
    private static bool _migrated;

    /// <summary>
    /// One-time, non-destructive copy of everything from the previous-version location
    /// (%APPDATA%\JalbeTra\LabelEngine) that the current SettingsDirectory doesn't yet have.
    /// </summary>
    public static void EnsureMigrated()
    {
        // The flag is set before the work is done, so a failed migration is not retried during the
        // same run.
        if (_migrated) return;
        _migrated = true;

        try
        {
            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalbeTra", "LabelEngine");
            if (!Directory.Exists(legacy)) return;

            Directory.CreateDirectory(SettingsDirectory);

            foreach (var name in MigratedFileNames)
            {
                var dest = Path.Combine(SettingsDirectory, name);
                // A file that already exists in the new location always wins. Legacy files never
                // overwrite current data.
                if (File.Exists(dest)) continue;
                var src = Path.Combine(legacy, name);
                if (File.Exists(src)) File.Copy(src, dest);
            }

            var legacyLogs = Path.Combine(legacy, "ApiLogs");
            // Logs are copied only while no ApiLogs folder exists yet. After this service has
            // created it, older logs are never brought across.
            if (Directory.Exists(legacyLogs) && !Directory.Exists(ApiLogsDirectory))
            {
                Directory.CreateDirectory(ApiLogsDirectory);
                foreach (var src in Directory.GetFiles(legacyLogs))
                    File.Copy(src, Path.Combine(ApiLogsDirectory, Path.GetFileName(src)));
            }
        }
        catch
        {
            // Migration is best-effort: a failed copy just means first-run defaults.
        }
    }
}
