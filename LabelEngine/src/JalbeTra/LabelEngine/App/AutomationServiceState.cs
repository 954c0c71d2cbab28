using System;
using System.ServiceProcess;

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
        /// The running service starts its API listener from the same automation settings that the
        /// caller has already checked, so a running service is taken to handle the API.
        /// </summary>
        public static bool ApiIsRunning() => IsRunning();
    }
}
