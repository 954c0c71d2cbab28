using System;
using System.IO;
using System.ServiceProcess;
using System.Text.Json;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App
{
    /// <summary>
    /// Reports whether the LabelEngineAutomation Windows service runs.
    /// </summary>
    public static class AutomationServiceState
    {
        public static bool IsRunning()
        {
            try
            {
                using var sc = new ServiceController("LabelEngineAutomation");
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The running service always starts its folder watcher; it decides per job which folders
        /// to watch.
        /// </summary>
        public static bool CsvIsRunning() => IsRunning();

        /// <summary>
        /// The running service starts its API listener only when the shared automation settings
        /// enable both automation and the listener; a missing or unreadable file gives it defaults,
        /// which enable neither.
        /// </summary>
        public static bool ApiIsRunning()
        {
            if (!IsRunning())
                return false;

            try
            {
                var path = Path.Combine(AppPaths.SettingsDirectory, "automation-settings.json");
                if (!File.Exists(path))
                    return false;

                var settings = JsonSerializer.Deserialize<AutomationSettings>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return settings is { Enabled: true, ApiListener.Enabled: true };
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
