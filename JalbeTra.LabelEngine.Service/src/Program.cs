/*
 * Entry point: it sends unhandled and unobserved task exceptions to both the crash log and the
 * automation log, then runs AutomationService under the service control loop.
 */
using System.ServiceProcess;
using JalbeTra.LabelEngine.App;

namespace JalbeTra.LabelEngine.Service;

public static class Program
{
    public static void Main()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception; in that case ex is null.
            var ex = args.ExceptionObject as Exception;
            CrashLog.Write(args.IsTerminating ? "Fatal" : "Background", ex);
            JalbeTra.LabelEngine.App.Automation.AutomationLogService.Error(
                "Unhandled exception in the Automation Service.", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashLog.Write("UnobservedTask", args.Exception);
            JalbeTra.LabelEngine.App.Automation.AutomationLogService.Error(
                "Unobserved task exception in the Automation Service.", args.Exception);
            args.SetObserved();
        };

        // Run blocks until the service stops.
        ServiceBase.Run(new AutomationService());
    }
}
