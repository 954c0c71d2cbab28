/*
 * Runs as a Windows service that ties label automation to the license. OnStart sets up the log
 * file and a dedicated STA print thread. ApplyLicense then either idles, or loads the three JSON
 * settings files and starts the folder-watch, REST API and relay engines. A timer calls
 * CheckForSettingsChange every five seconds; it refreshes and re-examines the license, and
 * restarts the engines (or only the relay client) when file write times move. Folder-watch and API
 * jobs share _processLock, so one job runs at a time, and each job's processor is given
 * RunOnPrintThread to marshal actions onto the print thread.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Threading;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.App.Relay;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Service;

[SupportedOSPlatform("windows")]
public sealed class AutomationService : ServiceBase
{
    /// <summary>
    /// Used both as the timer's first delay and as its period, so each tick runs
    /// CheckForSettingsChange about every five seconds.
    /// </summary>
    private static readonly TimeSpan ReloadInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound between license re-examinations while the license file's write time stays the
    /// same; with five-second ticks, ApplyLicense then runs roughly once per 120 ticks.
    /// </summary>
    private static readonly TimeSpan LicenseRecheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked in CheckForSettingsChange, so an overlapping
    /// timer tick returns at once instead of reloading concurrently.
    /// </summary>
    private int _reloadInProgress;
    /// <summary>
    /// CheckForSettingsChange reads this before and after ApplyLicense to tell a fresh start from
    /// engines that were already running.
    /// </summary>
    private bool _enginesRunning;
    /// <summary>
    /// Stops the idle warning from repeating on every recheck: it is logged once on reaching idle,
    /// or again when running engines are stopped, and it is cleared when the license becomes
    /// usable.
    /// </summary>
    private bool _idleLogged;
    private Thread? _printThread;
    private Dispatcher? _printDispatcher;
    private FolderWatchAutomationService? _watchService;
    private EmbeddedPrintApiService? _apiService;
    private RelayAgentService? _relayService;
    private ILicenseService? _licenseService;
    private System.Threading.Timer? _reloadTimer;
    /// <summary>
    /// MinValue also stands for a missing license file, so a file that stays absent never counts as
    /// a change.
    /// </summary>
    private DateTime _lastLicenseWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Starting at MinValue makes the first elapsed-time test true; setting it back to MinValue
    /// forces the next recheck.
    /// </summary>
    private DateTime _lastLicenseCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Set by the print thread once its dispatcher is captured; StartPrintThread blocks on it, so
    /// _printDispatcher is non-null before any engine can run a job.
    /// </summary>
    private readonly ManualResetEventSlim _printDispatcherReady = new(false);
    private ConnectionSettings _connectionSettings = new();
    private PrinterCalibrationStore _printerCalibrations = new();
    private JalbeTra.LabelEngine.Core.AutomationSettings _automationSettings = new();
    /// <summary>
    /// Updated only after a successful read. A failed parse leaves the old time, so the next tick
    /// sees the file as newer and reloads again.
    /// </summary>
    private DateTime _lastAutomationSettingsWriteUtc = DateTime.MinValue;
    private DateTime _lastRelayCredentialWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Single-slot lock that serializes jobs from the folder watcher, the API listener and the
    /// relay.
    /// </summary>
    private readonly SemaphoreSlim _processLock = new(1, 1);

    public AutomationService()
    {
        ServiceName = "LabelEngineAutomation";
    }

    protected override void OnStart(string[] args)
    {
        // Order matters here: paths and secret handling come first, then the log sink so later
        // steps are logged, then the print thread, which must exist before ApplyLicense can start
        // engines that print.
        AppPaths.EnsureMigrated();
        SecretProtection.Register();
        StartServiceLogFile();
        StartPrintThread();
        _licenseService = new LicenseService();
        ApplyLicense();

        // The timer is created last, so its first tick cannot run before the initial ApplyLicense
        // has finished.
        _reloadTimer = new System.Threading.Timer(_ => CheckForSettingsChange(), null, ReloadInterval, ReloadInterval);
    }

    /// <summary>
    /// (Re)read the license and start/stop the automation engines to match whether the current
    /// license allows background automation. When it doesn't, the service idles.
    /// </summary>
    private void ApplyLicense()
    {
        _licenseService!.Initialize();
        // Both times are recorded before the decision, so CheckForSettingsChange measures file
        // changes and elapsed time from this call.
        _lastLicenseWriteUtc = LicenseWriteTimeUtc();
        _lastLicenseCheckUtc = DateTime.UtcNow;

        var status = _licenseService.Status;
        string? idleReason = null;
        if (!status.IsValid)
        {
            idleReason = $"license is not valid (reason: {status.Result})";
        }
        else if (!_licenseService.HasFeature("Automation"))
        {
            var features = string.Join(", ", status.Entitlement?.Features ?? Array.Empty<string>());
            idleReason = "license is valid but does not include the Automation feature (licensed features: " + features + ")";
        }

        if (idleReason is not null)
        {
            // Logs and writes the status only on the transition from running to idle, or the first
            // time idle is reached, not on every recheck.
            if (_enginesRunning || !_idleLogged)
            {
                var message = "Service idle: " + idleReason + ".";
                AutomationLogService.Warning(message);
                WriteStatus(false, message);
                _idleLogged = true;
            }
            // The null-conditional calls in StopEngines make this a no-op when nothing is running.
            StopEngines();
            _enginesRunning = false;
            return;
        }

        _idleLogged = false;
        // Engines that are already running are left as they are; a license-file change restarts
        // them from CheckForSettingsChange instead.
        if (!_enginesRunning)
        {
            ReloadConfigAndStartEngines();
            _enginesRunning = true;
            WriteStatus(true, null);
        }
    }

    /// <summary>
    /// Asks the licensing server whether a newer copy of this license is available and logs the
    /// outcome. Called on the reload timer.
    /// </summary>
    private void RefreshLicenseIfDue()
    {
        try
        {
            // Blocks the timer thread on the async refresh; the reload flag keeps another tick
            // from starting a second refresh meanwhile.
            var outcome = _licenseService!.RefreshAsync(false, CancellationToken.None).GetAwaiter().GetResult();
            switch (outcome)
            {
                case LicenseRefreshOutcome.Refreshed:
                    AutomationLogService.Info("License refreshed from the licensing server (renewal or entitlement change).");
                    break;
                case LicenseRefreshOutcome.Revoked:
                    AutomationLogService.Warning("The licensing server reports this license as revoked; stopping automation.");
                    // Forces the license to be re-applied on this tick.
                    _lastLicenseCheckUtc = DateTime.MinValue;
                    break;
                case LicenseRefreshOutcome.Rejected:
                    AutomationLogService.Warning("The licensing server did not accept a license refresh: the license may have ended or been revoked.");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Refresh errors are only logged, so the local license check in CheckForSettingsChange
            // still runs on this tick.
            AutomationLogService.Warning("License refresh failed: " + ex.Message);
        }
    }

    private static DateTime LicenseWriteTimeUtc()
    {
        // Mapping a missing file to MinValue makes a deleted license file read as a change against
        // a previously recorded write time.
        if (!File.Exists(AppPaths.LicensePath))
        {
            return DateTime.MinValue;
        }

        return File.GetLastWriteTimeUtc(AppPaths.LicensePath);
    }

    protected override void OnStop()
    {
        // The timer is disposed first so no further tick can restart engines while they are being
        // stopped.
        _reloadTimer?.Dispose();
        _reloadTimer = null;
        StopEngines();
        // The print thread is stopped after the engines, because their jobs marshal work onto it.
        StopPrintThread();

        WriteStatus(false, "Stopped.");
    }

    private void ReloadConfigAndStartEngines()
    {
        LoadConnectionSettings();
        LoadPrinterCalibration();
        LoadAutomationSettings();

        // Running engines are torn down before new ones are built, so a reload does not leave two
        // watchers or two listeners in place.
        StopEngines();

        _watchService = new FolderWatchAutomationService(ProcessAutomationFileAsync);
        // The watcher receives the whole settings object; only the API listener's enabled flags
        // are checked here.
        _watchService.Start(_automationSettings);

        _apiService = new EmbeddedPrintApiService();
        // The API listener needs the global switch, its own switch and the RestApi license
        // feature.
        if (_automationSettings.Enabled && _automationSettings.ApiListener.Enabled)
        {
            if (_licenseService!.HasFeature("RestApi"))
            {
                _apiService.StartAsync(_automationSettings.ApiListener, ProcessApiPrintJobAsync, CancellationToken.None);
            }
            else
            {
                AutomationLogService.Warning("API listener not started: the license doesn't include REST API.");
            }
        }

        _relayService = new RelayAgentService(ProcessApiPrintJobAsync);
        StartRelay();

        // For example, three watch jobs with two enabled logs "2 job(s) enabled".
        AutomationLogService.Info($"Automation engine (re)started. {_automationSettings.WatchJobs.Count(j => j.Enabled)} job(s) enabled.");
    }

    private void StopEngines()
    {
        _watchService?.Dispose();
        _watchService = null;
        _apiService?.StopAsync().GetAwaiter().GetResult();
        _apiService = null;
        _relayService?.Dispose();
        _relayService = null;
    }

    private void StartRelay()
    {
        // A failed credential load is caught rather than thrown, and the exception is passed to
        // Start together with a null credential.
        RelayAgentCredential? credential = null;
        Exception? credentialError = null;
        try
        {
            credential = RelayCredentialStore.Load();
        }
        catch (Exception ex)
        {
            credentialError = ex;
        }

        // Recorded even when loading failed, so the same broken file is not reloaded on every tick
        // until it is written again.
        _lastRelayCredentialWriteUtc = RelayCredentialWriteTimeUtc();
        _relayService!.Start(_automationSettings, credential, credentialError);
    }

    private static DateTime RelayCredentialWriteTimeUtc()
        => File.Exists(AppPaths.RelayAgentCredentialPath)
            ? File.GetLastWriteTimeUtc(AppPaths.RelayAgentCredentialPath)
            : DateTime.MinValue;

    private void CheckForSettingsChange()
    {
        // Exchange returns the previous value: 1 means another tick is still inside this method,
        // so this one leaves without touching the flag.
        if (Interlocked.Exchange(ref _reloadInProgress, 1) == 1)
        {
            return;
        }

        try
        {
            // Ask the licensing server for a newer copy of the license;
            // any update lands in the license file and is handled just below.
            RefreshLicenseIfDue();

            // Re-examine the license whenever the license file changes, or at least every
            // LicenseRecheckInterval (harmless when nothing changed).
            var licenseChanged = LicenseWriteTimeUtc() != _lastLicenseWriteUtc;
            if (licenseChanged || DateTime.UtcNow - _lastLicenseCheckUtc > LicenseRecheckInterval)
            {
                var wasRunning = _enginesRunning;
                ApplyLicense();
                // Returns when the engines were just started (with freshly loaded config) or are
                // now stopped; only engines that stayed running fall through.
                if (!wasRunning || !_enginesRunning)
                {
                    return; // a newly valid license starts the engines (already reloaded config)
                }
                // A timed recheck with an unchanged file does not restart anything; a changed file
                // restarts the engines so new feature entitlements such as RestApi take effect.
                if (licenseChanged)
                {
                    AutomationLogService.Info("Detected license change - restarting the automation engine.");
                    ReloadConfigAndStartEngines();
                    return;
                }
            }

            if (!_enginesRunning)
            {
                return; // idle, nothing else to do
            }

            // A new pairing credential restarts only the relay client, and the watcher and API
            // listener keep running.
            if (_relayService is not null && RelayCredentialWriteTimeUtc() != _lastRelayCredentialWriteUtc)
            {
                AutomationLogService.Info("Detected Cloud Relay pairing change - restarting the relay client.");
                StartRelay();
            }

            var settingsPath = AutomationSettingsPath;
            if (!File.Exists(settingsPath))
            {
                return;
            }

            var lastWriteUtc = File.GetLastWriteTimeUtc(settingsPath);
            // Only a newer write time triggers a reload; a file restored with an older timestamp
            // is ignored.
            if (lastWriteUtc <= _lastAutomationSettingsWriteUtc)
            {
                return;
            }

            AutomationLogService.Info("Detected automation-settings.json change - reloading and restarting the automation engine.");
            ReloadConfigAndStartEngines();
        }
        catch (Exception ex)
        {
            // The error is logged and the finally block clears the flag, so the next tick tries
            // again.
            AutomationLogService.Error("Failed to reload automation settings.", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _reloadInProgress, 0);
        }
    }

    private async Task ProcessAutomationFileAsync(WatchFolderJob job, string csvPath)
    {
        // Waits for the shared lock so this file cannot print alongside an API or relay job.
        await _processLock.WaitAsync();
        try
        {
            // A new processor is built for each file, so it uses the connection settings and
            // calibrations from the latest reload.
            var processor = new LabelAutomationProcessor(
                new QrPayloadBuilder(new SystemClock()),
                new ZxingQrCodeRenderer(),
                GetCalibration,
                _connectionSettings,
                null,
                RunOnPrintThread);

            await processor.ProcessAsync(job, csvPath);

            AutomationLogService.Info("Picked up automation file.", job.Name, csvPath);
            // The file is moved to processed only after ProcessAsync completes; any exception
            // instead moves it to the error location together with that exception.
            WatchFolderFileMover.MoveToProcessed(job, csvPath);
            AutomationLogService.Success("Automation file processed successfully.", job.Name, csvPath);
        }
        catch (Exception ex)
        {
            WatchFolderFileMover.MoveToError(job, csvPath, ex);
            AutomationLogService.Error("Automation file failed.", ex, job.Name, csvPath);
        }
        finally
        {
            _processLock.Release();
        }
    }

    private async Task ProcessApiPrintJobAsync(string jobId, ApiPrintJobRequest request, CancellationToken ct)
    {
        // If cancellation fires during the wait, the exception is thrown before the try block, so
        // Release is never called for a lock that was not taken.
        await _processLock.WaitAsync(ct);
        try
        {
            // jobId matches a job's Id or its Name, ignoring case; the first match in list order
            // wins.
            var job = _automationSettings.WatchJobs.FirstOrDefault(x =>
                string.Equals(x.Id, jobId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Name, jobId, StringComparison.OrdinalIgnoreCase));

            if (job is null)
            {
                // Failures are not caught here and propagate to the calling engine.
                throw new InvalidOperationException($"Automation job '{jobId}' was not found.");
            }

            if (!job.Enabled)
            {
                throw new InvalidOperationException($"Automation job '{jobId}' is disabled.");
            }

            var rows = request.Rows.Select(x => x.ToLabelRow()).ToList();

            var processor = new LabelAutomationProcessor(
                new QrPayloadBuilder(new SystemClock()),
                new ZxingQrCodeRenderer(),
                GetCalibration,
                _connectionSettings,
                null,
                RunOnPrintThread);

            // The batch label is "API ", then the jobId, then the local time as yyyyMMdd_HHmmss.
            await processor.ProcessRowsAsync(job, rows, $"API {jobId} {DateTime.Now:yyyyMMdd_HHmmss}", ct);
        }
        finally
        {
            _processLock.Release();
        }
    }

    private PrinterCalibration? GetCalibration(string printerName)
    {
        // Returns null for a blank name, and also when no stored calibration matches the name
        // (ignoring case).
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        return _printerCalibrations.Printers.FirstOrDefault(x => string.Equals(x.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
    }

    private void StartPrintThread()
    {
        _printThread = new Thread(() =>
        {
            // CurrentDispatcher creates a dispatcher bound to this new thread; Run then pumps it
            // until InvokeShutdown is called.
            _printDispatcher = Dispatcher.CurrentDispatcher;
            _printDispatcherReady.Set();
            Dispatcher.Run();
        })
        {
            // A background thread lets the process exit even while the dispatcher loop is still
            // running.
            IsBackground = true,
            Name = "LabelEngineService.PrintThread"
        };

        // The apartment state must be set before Start; anything dispatched here runs in this
        // single-threaded apartment.
        _printThread.SetApartmentState(ApartmentState.STA);
        _printThread.Start();
        _printDispatcherReady.Wait();
    }

    private void StopPrintThread()
    {
        // InvokeShutdown ends Dispatcher.Run and lets the thread finish; the thread is not joined.
        _printDispatcher?.InvokeShutdown();
        _printThread = null;
        _printDispatcher = null;
    }

    private void RunOnPrintThread(Action action)
    {
        // Dispatcher.Invoke is synchronous: the job waits until the action has run on the print
        // thread, and an exception thrown by the action is rethrown to the caller.
        _printDispatcher!.Invoke(action);
    }

    private static string AutomationSettingsPath => Path.Combine(AppPaths.SettingsDirectory, "automation-settings.json");

    private static string ConnectionsPath => Path.Combine(AppPaths.SettingsDirectory, "connections.json");

    private static string PrinterCalibrationPath => Path.Combine(AppPaths.SettingsDirectory, "printer-calibration.json");

    private void LoadAutomationSettings()
    {
        try
        {
            // A missing file gives default settings and leaves the recorded write time unchanged.
            if (!File.Exists(AutomationSettingsPath))
            {
                _automationSettings = new JalbeTra.LabelEngine.Core.AutomationSettings();
                return;
            }

            var json = File.ReadAllText(AutomationSettingsPath);
            // Property names match regardless of case, and a JSON literal null also falls back to
            // defaults.
            _automationSettings = JsonSerializer.Deserialize<JalbeTra.LabelEngine.Core.AutomationSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new JalbeTra.LabelEngine.Core.AutomationSettings();

            _lastAutomationSettingsWriteUtc = File.GetLastWriteTimeUtc(AutomationSettingsPath);
        }
        catch (Exception ex)
        {
            AutomationLogService.Error("Failed to load automation-settings.json.", ex);
            // Read or parse failures fall back to default settings, so the engines still start.
            _automationSettings = new JalbeTra.LabelEngine.Core.AutomationSettings();
        }
    }

    private void LoadConnectionSettings()
    {
        try
        {
            if (!File.Exists(ConnectionsPath))
            {
                _connectionSettings = new ConnectionSettings();
                return;
            }

            var json = File.ReadAllText(ConnectionsPath);
            _connectionSettings = JsonSerializer.Deserialize<ConnectionSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new ConnectionSettings();
        }
        catch (Exception ex)
        {
            AutomationLogService.Error("Failed to load connections.json.", ex);
            _connectionSettings = new ConnectionSettings();
        }
    }

    private void LoadPrinterCalibration()
    {
        try
        {
            if (!File.Exists(PrinterCalibrationPath))
            {
                _printerCalibrations = new PrinterCalibrationStore();
                return;
            }

            var json = File.ReadAllText(PrinterCalibrationPath);
            // Unlike the other two files, this one uses default property matching, which is
            // case-sensitive.
            _printerCalibrations = JsonSerializer.Deserialize<PrinterCalibrationStore>(json) ?? new PrinterCalibrationStore();
        }
        catch (Exception ex)
        {
            AutomationLogService.Error("Failed to load printer-calibration.json.", ex);
            _printerCalibrations = new PrinterCalibrationStore();
        }
    }

    private void WriteStatus(bool running, string? message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.SettingsDirectory);

            var status = new ServiceStatus
            {
                Running = running,
                Message = message,
                UpdatedAtUtc = DateTime.UtcNow,
                ProcessId = Environment.ProcessId,
                Version = AppVersionInfo.DisplayVersion
            };

            // Written through AtomicFileWriter; the empty catch means a failed status write cannot
            // throw out of start, stop or reload.
            AtomicFileWriter.WriteAllText(AppPaths.ServiceStatusPath, JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sinks the shared <see cref="AutomationLogService"/> to the service's dated log file.
    /// </summary>
    private static void StartServiceLogFile()
    {
        Directory.CreateDirectory(AppPaths.SettingsDirectory);
        // The path is chosen once from the start-up time, so a long-running service keeps
        // appending to that one file.
        var logPath = AppPaths.ServiceLogPath(DateTime.Now);
        // Serializes appends in case log entries are raised from several threads at once.
        var lockObj = new object();
        AutomationLogService.EntryWritten += (_, entry) =>
        {
            try
            {
                // Produces "[yyyy-MM-dd HH:mm:ss.fff] [Level] Message (job: name) (file: path)",
                // followed by the exception text on the following lines when there is one.
                var line = $"[{entry.Time:yyyy-MM-dd HH:mm:ss.fff}] [{entry.Level}] {entry.Message}"
                    + (entry.JobName is null ? "" : $" (job: {entry.JobName})")
                    + (entry.FilePath is null ? "" : $" (file: {entry.FilePath})")
                    + (entry.Exception is null ? "" : $"{Environment.NewLine}{entry.Exception}")
                    + Environment.NewLine;
                lock (lockObj)
                {
                    File.AppendAllText(logPath, line);
                }
            }
            catch
            {
            }
        };
        // Logged after the handler is attached, so this first entry reaches the file.
        AutomationLogService.Info("Service starting.");
    }
}
