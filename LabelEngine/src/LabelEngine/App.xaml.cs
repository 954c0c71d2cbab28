using System;
using System.Windows;
using System.Windows.Threading;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.App.Updates;

namespace LabelEngine;

public partial class App : System.Windows.Application
{
    /// <summary>App-wide license service. Initialized at startup.</summary>
    public static ILicenseService Licensing { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked first so failures in migration, protection or licensing are logged too.
        HookCrashLogging();

        // Migrate the legacy app-dir config before anything else runs.
        AppPaths.EnsureMigrated();

        // Protectors must be registered before anything reads config.
        SecretProtection.Register();

        // Must initialize before any window that gates premium features.
        Licensing = new LicenseService();
        Licensing.Initialize();

        // If no valid license, offer activation; continuing keeps the app usable
        // in limited mode.
        if (!Licensing.Status.IsValid)
        {
            // No window yet — keep the app alive when the license dialog closes
            // so it can go on to the main window.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Closing this dialog by any means continues into limited mode; the outcome is read
            // from Licensing, not the dialog.
            var activation = new LicenseActivationWindow
            {
                ExitButtonText = "Continue in Limited Mode"
            };
            activation.ShowDialog();
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // Switch back only once MainWindow is shown; setting OnLastWindowClose earlier would let
        // closing the activation dialog end the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        // Discarded on purpose; the method catches everything itself, so no fault reaches the
        // unobserved-task handler.
        _ = CheckForUpdatesSilentlyAsync(window);
    }

    // Last-resort net for XAML bindings and event handlers: log + report
    // instead of letting the app die mid-design with the user's work unsaved.
    private void HookCrashLogging()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            var path = CrashLog.Write("UI", args.Exception);
            // Marking the exception handled keeps the dispatcher running, so the user can go on
            // working after the message box.
            args.Handled = true;
            System.Windows.MessageBox.Show(
                "LabelEngine ran into an unexpected error.\n\n" + args.Exception.Message +
                "\n\nYou can keep working, but consider saving your template now.\n\n" +
                (path != null ? $"Details were saved for support:\n{path}" : "The details couldn't be saved."),
                "Unexpected Error", MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        };
        // This handler can only log; the process may still terminate, and ExceptionObject may not
        // be an Exception, giving null.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            CrashLog.Write(args.IsTerminating ? "Fatal" : "Background", args.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            // SetObserved stops the unobserved task exception from being escalated; it is only
            // logged.
            CrashLog.Write("UnobservedTask", args.Exception);
            args.SetObserved();
        };
    }

    /// <summary>
    /// Silent launch-time update check: a skippable modal that only appears
    /// when a newer version is available and the license entitles it. Every
    /// failure stays silent so an offline/locked-down machine never sees
    /// startup errors.
    /// </summary>
    private static async System.Threading.Tasks.Task CheckForUpdatesSilentlyAsync(System.Windows.Window owner)
    {
        try
        {
            // Let the main window settle before a modal pops over it.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(3));
            var result = await UpdateCheckService.CheckForUpdateAsync(default);
            if (result is null)
            {
                return; // no newer version, or check skipped/failed
            }
            if (result.NotEntitledReason != null)
            {
                return; // license doesn't cover this update
            }
            // Runs on the UI thread because the awaits resume on the dispatcher context captured
            // in OnStartup.
            new UpdateAvailableWindow(result) { Owner = owner }.ShowDialog();
        }
        catch (Exception)
        {
            // Fail silent: optional feature must never disrupt startup.
        }
    }
}
