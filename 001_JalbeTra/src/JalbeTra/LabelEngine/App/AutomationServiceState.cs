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
    }
}
