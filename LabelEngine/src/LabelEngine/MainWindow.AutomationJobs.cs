/*
 * Connects the main window to background label automation, its JSON settings files, per-printer
 * calibration offsets, template undo history and periodic license checks. Watch-folder files and
 * REST API jobs both take the shared _automationProcessLock before building a fresh
 * LabelAutomationProcessor, so the two kinds of job are serialized with each other. Each processor
 * is handed GetCalibration and RunOnPrintThread, so it reads offsets from _printerCalibrations and
 * returns to the UI dispatcher for printing. The in-app folder watcher and API listener stay
 * stopped when the license lacks a feature or AutomationServiceState reports the separate service
 * running. Template edits append JSON snapshots to a bounded list that Undo and Redo step an index
 * through, and a dispatcher timer refreshes the license and reapplies gating, limited mode and the
 * notice banner.
 */
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Import;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.App;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using Microsoft.Win32;
using Microsoft.Data.SqlClient;
using WpfApp = System.Windows.Application;
using System.Threading.Tasks;
using JalbeTra.LabelEngine.App.Automation;
using Automation = JalbeTra.LabelEngine.App.Automation;
using Licensing = JalbeTra.LabelEngine.App.Licensing;

namespace LabelEngine;

public partial class MainWindow : Window
{
    /// <summary>
    /// Creates the preview's QR builder and renderer only when missing, so repeated calls keep the
    /// existing instances; RefreshPreview does nothing until this has run.
    /// </summary>
    private void EnsurePreviewInfrastructure()
    {
        _gs1Builder ??= new QrPayloadBuilder(new SystemClock());
        _qrRenderer ??= new ZxingQrCodeRenderer();
    }

    private LabelRow BuildBasicPreviewRow()
    {
        // Field keys compare case-insensitively, so "partnumber" and "PartNumber" name the same
        // field; two fixed sample values seed the row.
        var row = new LabelRow
        {
            Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["PartNumber"] = "000-0203",
                ["Color"] = "RED"
            },
            Copies = 1
        };

        // The "O" format gives a round-trip ISO 8601 timestamp with fractional seconds and
        // time-zone offset.
        row.Fields["_LabelEngine.PrintDateTimeStamp"] =
            DateTime.Now.ToString("O");

        // TryAdd never overwrites, so a data field whose key matches an existing one (PartNumber,
        // a case variant, or an earlier duplicate) is dropped; fields with an empty key or empty
        // sample value are skipped.
        foreach (var field in _dataFields)
        {
            if (!string.IsNullOrEmpty(field.Key) && !string.IsNullOrEmpty(field.SampleValue))
            {
                row.Fields.TryAdd(
                    field.Key,
                    field.SampleValue);
            }
        }

        // Runs only after the fixed and sample values are in place.
        ApplyCustomFieldsToRow(row);
        return row;
    }

    /// <summary>
    /// Four checks in order: automation on, listener on, both licensed features present, and no
    /// Automation Service running; any failing check returns without starting anything.
    /// </summary>
    private async Task StartApiListenerIfEnabledAsync()
    {
        if (!_automationSettings.Enabled)
        {
            return; // nothing at all runs when automation is off
        }

        if (!_automationSettings.ApiListener.Enabled)
        {
            return;
        }

        // Both features are required; missing either one only logs a warning, with no message box.
        if (!LicenseGate.Allows("Automation") || !LicenseGate.Allows("RestApi"))
        {
            Automation.AutomationLogService.Warning(
                "API listener not started: the license doesn't include both Automation and REST API.");
            return;
        }

        if (AutomationServiceState.IsRunning())
        {
            Automation.AutomationLogService.Info(
                "App-side API listener not started: the Automation Service is running and handles API jobs.");
            return;
        }

        // The listener object is kept after StopAsync, so a later start reuses it; each incoming
        // request is handed to ProcessApiPrintJobAsync.
        _apiListener ??= new EmbeddedPrintApiService();

        await _apiListener.StartAsync(
            _automationSettings.ApiListener,
            ProcessApiPrintJobAsync);
    }

    private async Task StopApiListenerAsync()
    {
        // Nothing to stop when the listener was never created.
        if (_apiListener is null)
        {
            return;
        }

        await _apiListener.StopAsync();
    }

    /// <summary>
    /// Runs one API request as the named watch job; exceptions thrown here go back to the listener
    /// that called it.
    /// </summary>
    private async Task ProcessApiPrintJobAsync(
        string jobId,
        ApiPrintJobRequest request,
        CancellationToken ct)
    {
        // Serialize with the watch-folder jobs.
        await _automationProcessLock.WaitAsync(ct);

        // The finally releases the lock even when the job lookup or processing throws.
        try
        {
            // The jobId is matched against either Id or Name, case-insensitively, and the first
            // job in list order wins; for example "shipping" finds a job named "Shipping" unless
            // an earlier job has that Id or Name.
            var watchJob = _automationSettings.WatchJobs
                .FirstOrDefault(x =>
                    string.Equals(
                        x.Id,
                        jobId,
                        StringComparison.OrdinalIgnoreCase)
                    ||
                    string.Equals(
                        x.Name,
                        jobId,
                        StringComparison.OrdinalIgnoreCase));

            if (watchJob is null)
            {
                throw new InvalidOperationException(
                    $"Automation job '{jobId}' was not found.");
            }

            if (!watchJob.Enabled)
            {
                throw new InvalidOperationException(
                    $"Automation job '{jobId}' is disabled.");
            }

            // The connections file is reread for every job, so edits to it apply without a
            // restart; on failure the job continues with empty connection settings.
            LoadConnectionSettings();

            // Each request row is converted to a LabelRow; an empty Rows list produces an empty
            // list, which is still passed on.
            var rows = request.Rows
                .Select(x => x.ToLabelRow())
                .ToList();

            // A separate builder and renderer per job, not the preview's shared _gs1Builder and
            // _qrRenderer.
            var qrBuilder = new QrPayloadBuilder(new SystemClock());
            var qrRenderer = new ZxingQrCodeRenderer();

            var processor = new LabelAutomationProcessor(
                qrBuilder,
                qrRenderer,
                GetCalibration,
                _connectionSettings,
                runOnPrintThread: RunOnPrintThread);

            // The run label has one-second resolution, so two calls for the same job within a
            // second get identical labels.
            await processor.ProcessRowsAsync(
                watchJob,
                rows,
                $"API {jobId} {DateTime.Now:yyyyMMdd_HHmmss}",
                ct);
        }
        finally
        {
            _automationProcessLock.Release();
        }
    }

    private void StartAutomationIfEnabled()
    {
        // Any existing watcher is disposed first, so calling this again never leaves two watchers
        // on the same folders.
        _automationService?.Dispose();
        _automationService = null;

        if (!_automationSettings.Enabled)
        {
            return;
        }

        // Same gating as the API listener, except the REST API feature is not required.
        if (!LicenseGate.Allows("Automation"))
        {
            Automation.AutomationLogService.Warning("Automation not started: the license doesn't include Automation.");
            return; // trial expired / unlicensed: refuses to run
        }

        if (AutomationServiceState.IsRunning())
        {
            Automation.AutomationLogService.Info(
                "App-side automation not started: the Automation Service is running and handles automation.");
            return; // the service owns watch folders; never run both
        }

        // Only enabled jobs count; if every job is disabled the user gets a message box and no
        // watcher is created.
        var enabledJobs = _automationSettings.WatchJobs
            .Where(x => x.Enabled)
            .ToList();

        if (enabledJobs.Count == 0)
        {
            MessageBox.Show("Automation is enabled, but there are no enabled watch jobs.");
            return;
        }

        // The watcher calls ProcessAutomationFileAsync once for each file it picks up.
        _automationService = new FolderWatchAutomationService(ProcessAutomationFileAsync);
        _automationService.Start(_automationSettings);
    }

    private void StopAutomation()
    {
        _automationService?.Dispose();
        _automationService = null;
    }

    /// <summary>
    /// Returns true with default settings when the file is missing or holds JSON null; a read or
    /// parse error shows the path and message and returns false, leaving the previous
    /// _automationSettings unchanged because the assignment never runs.
    /// </summary>
    private bool LoadAutomationSettings()
    {
        try
        {
            if (!File.Exists(AutomationSettingsPath))
            {
                _automationSettings = new AutomationSettings();
                return true;
            }

            var json = File.ReadAllText(AutomationSettingsPath);

            _automationSettings =
                JsonSerializer.Deserialize<AutomationSettings>(json)
                ?? new AutomationSettings();

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to load automation settings.\n\n" +
                AutomationSettingsPath + "\n\n" +
                ex.Message);

            return false;
        }
    }

    private async void StartAutomation_Click(object sender, RoutedEventArgs e)
    {
        // The license check comes first, then the running-service check, so a running service
        // never gets the app-side watcher as well.
        if (!LicenseGate.EnsureAllowed(this, "Automation"))
        {
            return;
        }

        if (AutomationServiceState.IsRunning())
        {
            MessageBox.Show(this, ServiceRunningMessage, "Automation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An unreadable file is reported by the load and left as it is, not saved over with the
        // previous in-memory settings.
        if (!LoadAutomationSettings())
        {
            return;
        }

        // Enabled is set before the job count is checked; with zero jobs the method returns before
        // saving, so the file keeps its old Enabled value.
        _automationSettings.Enabled = true;

        if (_automationSettings.WatchJobs.Count == 0)
        {
            MessageBox.Show("Automation settings contain no watch jobs.\nAdd at least one WatchJob to automation-settings.json.");
            return;
        }

        // The file is saved before starting, so it records the enabled state;
        // StartAutomationIfEnabled then repeats the license and service checks.
        SaveAutomationSettings();
        StartAutomationIfEnabled();
        await StartApiListenerIfEnabledAsync();

        // Counts only enabled jobs, so this can report 0 after StartAutomationIfEnabled has
        // already shown its own message about none being enabled.
        MessageBox.Show(
            $"Automation Started. Watching {_automationSettings.WatchJobs.Count(x => x.Enabled)} job(s).");
    }

    private async void StopAutomation_Click(object sender, RoutedEventArgs e)
    {
        // An unreadable file is reported by the load and left as it is; automation still stops.
        if (LoadAutomationSettings())
        {
            // Only a file that was read successfully is written back with Enabled false.
            _automationSettings.Enabled = false;
            SaveAutomationSettings();
        }

        StopAutomation();
        await StopApiListenerAsync();

        MessageBox.Show("Automation Stopped.");
    }

    private void AutomationSettings_Click(object sender, RoutedEventArgs e)
    {
        // A settings file that fails to load stops the dialog from opening at all.
        if (!LoadAutomationSettings())
        {
            return;
        }

        LoadConnectionSettings();

        // SaveSettings is passed as a callback, so the dialog can persist the general settings
        // itself.
        var win = new AutomationSettingsWindow(
            _automationSettings,
            _connectionSettings,
            _settings,
            SaveSettings)
        {
            Owner = this
        };

        // Cancel leaves both the settings and the running watcher and listener untouched.
        if (win.ShowDialog() != true)
        {
            return;
        }

        // The dialog's WorkingCopy replaces the settings object only after OK, and is saved at
        // once.
        _automationSettings = win.WorkingCopy;
        SaveAutomationSettings();

        // This message is informational only; the restart below still runs, and both start methods
        // skip their own work while the service is running.
        if (AutomationServiceState.IsRunning())
        {
            MessageBox.Show(this,
                "Settings saved. The LabelEngine Automation Service is running and will apply these " +
                "changes within about 5 seconds; no restart needed.",
                "Automation Settings", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Always stopped and then restarted only if enabled, so changed folders or listener
        // settings take effect immediately.
        StopAutomation();
        _ = StopApiListenerAsync(); // fire-and-forget

        if (_automationSettings.Enabled)
        {
            StartAutomationIfEnabled(); // already license-gated internally
            _ = StartApiListenerIfEnabledAsync();
        }
    }

    private void SaveAutomationSettings()
    {
        // The directory is created first so the first save on a fresh machine succeeds; the writer
        // then writes the indented JSON to the path.
        Directory.CreateDirectory(SettingsDirectory);

        var json = JsonSerializer.Serialize(
            _automationSettings,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        AtomicFileWriter.WriteAllText(AutomationSettingsPath, json);
    }

    /// <summary>
    /// Takes the lock with no cancellation token, so a file waits as long as any job in progress
    /// takes.
    /// </summary>
    private async Task ProcessAutomationFileAsync(
        WatchFolderJob job,
        string csvPath)
    {
        // Serialize with the API jobs and any concurrent watch files.
        await _automationProcessLock.WaitAsync();

        try
        {
            // Any exception from processing or from the move to processed sends the file to the
            // error handling below.
            try
            {
                await ProcessAutomationFileCoreAsync(job, csvPath);
                Automation.AutomationLogService.Info("Picked up automation file.", job.Name, csvPath);

                // Move the file only once the whole job finished.
                Automation.WatchFolderFileMover.MoveToProcessed(job, csvPath);
                Automation.AutomationLogService.Success("Automation file processed successfully.", job.Name, csvPath);
            }
            catch (Exception ex)
            {
                // The exception is passed to the mover and the error log, then swallowed, so one
                // bad file does not stop the watcher.
                Automation.WatchFolderFileMover.MoveToError(job, csvPath, ex);
                Automation.AutomationLogService.Error("Automation file failed.", ex, job.Name, csvPath);
            }
        }
        finally
        {
            _automationProcessLock.Release();
        }
    }

    private async Task ProcessAutomationFileCoreAsync(
        WatchFolderJob job,
        string csvPath)
    {
        // Task.Run moves the processing off the caller's thread; printing comes back to the UI
        // dispatcher through RunOnPrintThread.
        await Task.Run(async () =>
        {
            LoadConnectionSettings();

            var qrBuilder = new QrPayloadBuilder(new SystemClock());
            var qrRenderer = new ZxingQrCodeRenderer();

            // Built exactly like the API path, so files and API requests print with the same
            // calibration lookup and dispatcher hop.
            var processor = new LabelAutomationProcessor(
                qrBuilder,
                qrRenderer,
                GetCalibration,
                _connectionSettings,
                runOnPrintThread: RunOnPrintThread);

            await processor.ProcessAsync(
                job,
                csvPath);
        });
    }

    private void LoadConnectionSettings()
    {
        try
        {
            // Creates the directory so the sample file can be written on first run.
            Directory.CreateDirectory(SettingsDirectory);

            if (!File.Exists(ConnectionsPath))
            {
                // On first run a placeholder file is written and then read back, so the result
                // holds one sample connection.
                var sampleJson = """
	{
	  "SqlConnections": [
	    {
	      "Name": "MyDatabase",
	      "ConnectionString": "Server=YOUR_SERVER_NAME;Database=YOUR_DATABASE_NAME;Trusted_Connection=True;TrustServerCertificate=True;"
	    }
	  ]
	}
""";

                AtomicFileWriter.WriteAllText(ConnectionsPath, sampleJson);
            }

            var jsonText = File.ReadAllText(ConnectionsPath);

            // Property names match regardless of case here, unlike the automation and calibration
            // loads, which use default options.
            _connectionSettings =
                JsonSerializer.Deserialize<ConnectionSettings>(
                        jsonText,
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            })
                    ?? new ConnectionSettings();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to load connections.json:\n\n" +
                ConnectionsPath + "\n\n" +
                ex.Message,
                "Connection Settings Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // Any failure replaces earlier connection settings with an empty set rather than
            // keeping the previous ones.
            _connectionSettings = new ConnectionSettings();
        }
    }

    private static string PrinterCalibrationPath =>
        Path.Combine(SettingsDirectory, "printer-calibration.json");

    /// <summary>
    /// An unreadable file leaves an empty store (prints use no offsets) and returns false.
    /// </summary>
    private bool LoadPrinterCalibration()
    {
        try
        {
            // A missing file is not an error: the store starts empty and true is returned.
            if (!File.Exists(PrinterCalibrationPath))
            {
                _printerCalibrations = new PrinterCalibrationStore();
                return true;
            }

            var json = File.ReadAllText(PrinterCalibrationPath);

            // A file holding JSON null also yields an empty store.
            _printerCalibrations =
                JsonSerializer.Deserialize<PrinterCalibrationStore>(json)
                ?? new PrinterCalibrationStore();
            return true;
        }
        catch
        {
            // Any read or parse failure also leaves an empty store, so prints use no offsets until
            // the file is fixed.
            _printerCalibrations = new PrinterCalibrationStore();
            return false;
        }
    }

    private void SavePrinterCalibrations()
    {
        // Creates the directory first, then writes the whole store, including every other
        // printer's entry, through the same atomic writer.
        Directory.CreateDirectory(SettingsDirectory);

        var json = JsonSerializer.Serialize(
            _printerCalibrations,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        AtomicFileWriter.WriteAllText(PrinterCalibrationPath, json);
    }

    /// <summary>
    /// Finds the printer's entry case-insensitively, or adds a zero-offset entry to the in-memory
    /// store; the new entry reaches disk only when SavePrinterCalibrations runs.
    /// </summary>
    private PrinterCalibration GetOrCreateCalibration(string printerName)
    {
        var existing = _printerCalibrations.Printers
            .FirstOrDefault(x => string.Equals(
                x.PrinterName,
                printerName,
                StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        var created = new PrinterCalibration
        {
            PrinterName = printerName,
            OffsetXIn = 0,
            OffsetYIn = 0
        };

        _printerCalibrations.Printers.Add(created);
        return created;
    }

    /// <summary>
    /// A read-only lookup: null for blank names or printers with no entry, and it never adds one;
    /// as a delegate, it reads whatever store is current at call time.
    /// </summary>
    private PrinterCalibration? GetCalibration(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        return _printerCalibrations.Printers.FirstOrDefault(x =>
            string.Equals(x.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the calling thread until the action has finished on the UI thread.
    /// </summary>
    private static void RunOnPrintThread(Action action)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(action);
    }

    private void PrinterCalibration_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.PrinterName))
        {
            MessageBox.Show("Select a printer first.");
            return;
        }

        // The file is read again, so an unreadable one is reported and left as it is rather than
        // saved over with the empty store, which would drop every other printer's offsets.
        if (!LoadPrinterCalibration())
        {
            MessageBox.Show("Failed to load printer calibration.\n\n" + PrinterCalibrationPath);
            return;
        }

        // live is the object held in the store, so copying the offsets into it changes the store
        // directly.
        var live = GetOrCreateCalibration(_settings.PrinterName);

        var win = new PrinterCalibrationWindow(live)
        {
            Owner = this
        };

        // Only the two offsets are copied back, and only on OK; Cancel leaves live unchanged,
        // though a newly created entry stays in memory.
        if (win.ShowDialog() == true)
        {
            live.OffsetXIn = win.WorkingCopy.OffsetXIn;
            live.OffsetYIn = win.WorkingCopy.OffsetYIn;
            SavePrinterCalibrations();
        }
    }

    private void PageSetup_Click(object sender, RoutedEventArgs e)
    {
        // The dialog works on the current page setup and template; its WorkingCopy replaces
        // _pageSetup only on OK, and the template is then marked changed.
        var win = new PageSetupWindow(_pageSetup, _currentTemplate) { Owner = this };
        if (win.ShowDialog() == true)
        {
            _pageSetup = win.WorkingCopy;
            MarkTemplateChanged();
        }
    }

    private void RefreshPreview()
    {
        // Does nothing until a template and preview row exist and EnsurePreviewInfrastructure has
        // run.
        if (_currentTemplate is null || _previewRow is null || _qrRenderer is null || _gs1Builder is null)
        {
            return;
        }

        // Every successful refresh also records an undo snapshot, so an edit that ends in a
        // refresh becomes an undo step.
        LabelPreview.SetData(_currentTemplate, _previewRow, _qrRenderer, _gs1Builder);
        PushUndoSnapshot();
    }

    private void PushUndoSnapshot()
    {
        // The flag is set only while a snapshot is being restored, so rendering the restored
        // template is never recorded as a new edit.
        if (_suppressUndoCapture || _currentTemplate is null)
        {
            return;
        }

        // The whole template is serialized, so each entry is a full copy rather than a diff.
        var snapshot = JsonSerializer.Serialize(_currentTemplate);

        // A refresh that changed nothing gives the same JSON as the current entry and adds
        // nothing.
        if (_undoIndex >= 0 && _undoHistory[_undoIndex] == snapshot)
        {
            return;
        }

        // A new edit after undoing discards the abandoned "redo" snapshots.
        if (_undoIndex < _undoHistory.Count - 1)
        {
            // For example, with 5 entries at index 2, this removes 5 - 2 - 1 = 2 entries, indices
            // 3 and 4, before the new snapshot goes in.
            _undoHistory.RemoveRange(_undoIndex + 1, _undoHistory.Count - _undoIndex - 1);
        }

        _undoHistory.Add(snapshot);
        _undoIndex = _undoHistory.Count - 1;

        // When the list grows to MaxUndoHistory + 1, the oldest entry goes and the index drops by
        // one, so it still points at the new snapshot.
        if (_undoHistory.Count > MaxUndoHistory)
        {
            _undoHistory.RemoveAt(0);
            _undoIndex--;
        }

        RefreshUndoRedoMenuState();
    }

    private void ResetUndoHistory()
    {
        // Restarts history from the current template as its only entry, at index 0, so Undo cannot
        // step past it; with no template the index stays -1 and both menu items are disabled.
        _undoHistory.Clear();
        _undoIndex = -1;

        if (_currentTemplate is not null)
        {
            _undoHistory.Add(JsonSerializer.Serialize(_currentTemplate));
            _undoIndex = 0;
        }

        RefreshUndoRedoMenuState();
    }

    private void RestoreUndoSnapshot(int index)
    {
        // Out-of-range indices, missing preview objects or a snapshot that deserializes to null
        // all return without moving _undoIndex.
        if (index < 0 || index >= _undoHistory.Count)
        {
            return;
        }

        if (_previewRow is null || _qrRenderer is null || _gs1Builder is null)
        {
            return;
        }

        var restored = JsonSerializer.Deserialize<Templates>(_undoHistory[index]);

        if (restored is null)
        {
            return;
        }

        // The index moves before rendering, so the menu state computed afterwards matches the
        // restored entry.
        _undoIndex = index;
        _currentTemplate = restored;

        // Suppression is cleared in finally, so a rendering exception does not leave undo capture
        // off for good.
        _suppressUndoCapture = true;

        try
        {
            LabelPreview.SetData(_currentTemplate, _previewRow, _qrRenderer, _gs1Builder);
            RefreshCanvasSize();
        }
        finally
        {
            _suppressUndoCapture = false;
        }

        RefreshUndoRedoMenuState();
    }

    private void Undo()
    {
        // Stops at index 0, the baseline snapshot; Redo stops at the last entry.
        if (_undoIndex > 0)
        {
            RestoreUndoSnapshot(_undoIndex - 1);
        }
    }

    private void Redo()
    {
        if (_undoIndex < _undoHistory.Count - 1)
        {
            RestoreUndoSnapshot(_undoIndex + 1);
        }
    }

    private void RefreshUndoRedoMenuState()
    {
        // Limited mode: Undo/Redo is disabled.
        UndoMenuItem.IsEnabled = !_limitedMode && _undoIndex > 0;
        // Undo needs an entry before the index and Redo one after it; in limited mode both are
        // disabled whatever the history holds.
        RedoMenuItem.IsEnabled = !_limitedMode && _undoIndex < _undoHistory.Count - 1;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        Redo();
    }

    private void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        LabelPreview.DeleteSelectedElement();
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+Z or Ctrl+Alt+Z is not handled here.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Let text boxes keep their own native Ctrl+Z behavior.
        if (Keyboard.FocusedElement is TextBox or PasswordBox)
        {
            return;
        }

        // The shortcuts follow the menu items, which are disabled in limited mode.
        if (_limitedMode)
        {
            return;
        }

        if (e.Key == Key.Z)
        {
            Undo();
            // Marking the key handled keeps Ctrl+Z and Ctrl+Y from reaching other handlers after
            // the undo or redo.
            e.Handled = true;
        }
        else if (e.Key == Key.Y)
        {
            Redo();
            e.Handled = true;
        }
    }

    private void ShowGrid_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's IsChecked is read after its toggle, applied to the preview and saved at
        // once, so the choice persists across restarts.
        _settings.ShowGrid = ShowGridMenuItem.IsChecked;
        LabelPreview.SetGridVisible(_settings.ShowGrid);
        SaveSettings();
    }

    private void SnapToGrid_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the grid toggle, applied to the preview's snapping.
        _settings.SnapToGrid = SnapToGridMenuItem.IsChecked;
        LabelPreview.SnapToGrid = _settings.SnapToGrid;
        SaveSettings();
    }

    private static string SettingsDirectory => AppPaths.SettingsDirectory;

    private void ManageLicense_Click(object sender, RoutedEventArgs e)
    {
        var before = App.Licensing.Status;

        // Valid license: show who it's licensed to and whether it expires,
        // then let the user paste a different/replacement key if they want.
        if (before.IsValid)
        {
            var got = before.Entitlement!;
            // A missing expiry shows "Never"; "d" is the short date pattern of the current
            // culture.
            var expires = got.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? "Never";
            // When a subscription period end exists, that line replaces the Expires line.
            var supportNote = before.PeriodEndsAtUtc is { } periodEnd
                ? $"Subscription paid through: {periodEnd.ToLocalTime():d}\n"
                : $"Expires: {expires}\n";
            var supportUntil = got.SupportExpiresAtUtc is { } support
                ? $"Updates and support until: {support.ToLocalTime():d}\n"
                : "";

            MessageBox.Show(
                $"Licensed to: {got.LicensedTo}\n" +
                $"Site: {got.LicensedSite ?? "(none)"}\n" +
                $"License type: {got.LicenseType}\n" +
                supportNote +
                supportUntil +
                $"Features: {string.Join(", ", got.Features)}\n\n" +
                "To activate a different license key, use the button below.",
                "License Status");
        }

        // Always offered, with or without a valid license.
        var window = new LicenseActivationWindow
        {
            Owner = this,
            ExitButtonText = "Close"
        };

        // Gating, limited mode and the banner are reapplied however the dialog was closed, since
        // the license may have changed inside it.
        window.ShowDialog();
        ApplyLicenseGating();
        ApplyLimitedMode();
        ApplyLicenseNotice();

        // A newly-entered key can exclude Automation or the REST API: stop them immediately.
        if (!LicenseGate.Allows("Automation"))
        {
            StopAutomation();
            _ = StopApiListenerAsync();
        }
        else if (!LicenseGate.Allows("RestApi"))
        {
            // Automation is still licensed here, so the folder watcher keeps running and only the
            // API listener stops.
            _ = StopApiListenerAsync();
        }
    }

    private void ApplyLicenseGating()
    {
        LicenseGate.Apply(PrintMenuItem, "Printing");
        // The Start Watching item is gated on the Automation feature, and Print on Printing.
        JalbeTra.LabelEngine.App.LicenseGate.Apply(StartWatchingMenuItem, "Automation");
        ApplyServiceExclusivity();
    }

    private void StartLicenseMaintenance()
    {
        // The first tick comes 5 seconds after Start so a check runs soon after launch.
        _licenseMaintenanceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        _licenseMaintenanceTimer.Tick += async (_, _) =>
        {
            // Changed inside the first tick, so every later check is 30 minutes apart; exceptions
            // are logged rather than escaping the async event handler.
            _licenseMaintenanceTimer.Interval = TimeSpan.FromMinutes(30);
            try
            {
                await LicenseMaintenanceAsync(force: false);
            }
            catch (Exception ex)
            {
                CrashLog.Write("LicenseMaintenance", ex);
            }
        };
        _licenseMaintenanceTimer.Start();
    }

    private async Task<Licensing.LicenseRefreshOutcome> LicenseMaintenanceAsync(bool force)
    {
        // The flag stops overlapping refreshes, because a tick or a manual refresh can arrive
        // while an earlier refresh is still awaiting the network. A call that arrives during a
        // refresh returns NotDue without changing the status.
        if (_licenseMaintenanceRunning)
        {
            return Licensing.LicenseRefreshOutcome.NotDue;
        }

        // The flag is cleared in finally, so a failed refresh does not block later ones.
        _licenseMaintenanceRunning = true;
        try
        {
            // The validity before the refresh is compared with the validity after it to detect a
            // change in either direction.
            var wasValid = App.Licensing.Status.IsValid;

            Licensing.LicenseRefreshOutcome outcome;
            try
            {
                // Any exception from the refresh is reported as NetworkError, and Revalidate still
                // runs, so the status is recomputed even when offline.
                outcome = await App.Licensing.RefreshAsync(force);
            }
            catch (Exception)
            {
                // Never let an error crash the app's periodic check.
                outcome = Licensing.LicenseRefreshOutcome.NetworkError;
            }

            App.Licensing.Revalidate();
            var isValidNow = App.Licensing.Status.IsValid;

            // Menu gating is reapplied on every run, whether or not validity changed.
            ApplyLicenseGating();

            if (!wasValid && isValidNow)
            {
                // Renewal applied without an app restart: leave the limited state.
                ApplyLimitedMode();
            }
            else if (wasValid && !isValidNow)
            {
                // License just ended while the app was already running: stop the jobs
                // gated on a valid license and tell the user once.
                StopAutomation();
                StopApiListenerAsync();

                // Revoked picks the title and the contact wording; every other result gets the
                // renewal wording.
                var revoked = App.Licensing.Status.Result == Licensing.LicenseValidationResult.Revoked;
                MessageBox.Show(this,
                    $"{Capitalize(DescribeLicenseProblem(App.Licensing.Status.Result))}, so printing and automation are now disabled.\n\n" +
                    "Your templates and unsaved work are not affected: save them as usual. " +
                    (revoked
                        ? "If you think this is a mistake, contact JalbeTra support."
                        : "Everything comes back as soon as the license is renewed: LabelEngine checks automatically, or use Settings > Refresh License."),
                    revoked ? "License Revoked" : "License Ended",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // The banner is updated last, after limited mode may have changed, because its text
            // depends on _limitedMode.
            ApplyLicenseNotice();

            return outcome;
        }
        finally
        {
            _licenseMaintenanceRunning = false;
        }
    }

    /// <summary>
    /// The banner above the canvas: the trial or subscription notice while the
    /// license is valid, or the license issue when it isn't and the app is not
    /// in limited mode.
    /// </summary>
    private void ApplyLicenseNotice()
    {
        var licenseStatus = App.Licensing.Status;
        string? notice = null;

        if (licenseStatus.IsValid)
        {
            // A trial notice takes priority over a subscription notice; when both are null, the
            // banner is hidden.
            notice = licenseStatus.TrialNotice ?? licenseStatus.SubscriptionNotice;
        }
        else if (!_limitedMode)
        {
            notice = licenseStatus.Result == Licensing.LicenseValidationResult.Revoked
                ? $"{Capitalize(DescribeLicenseProblem(licenseStatus.Result))}: printing and automation are disabled. Contact JalbeTra support if you think this is a mistake."
                : $"{Capitalize(DescribeLicenseProblem(licenseStatus.Result))}: printing and automation are disabled until the license is renewed. LabelEngine checks automatically, or use Settings > Refresh License.";
        }

        // The button text depends only on IsTrial and is set even when the banner is hidden.
        LicenseNoticeButton.Content = licenseStatus.IsTrial ? "Buy a License..." : "Renew...";
        LicenseNoticeBanner.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
        LicenseNoticeText.Text = notice ?? "";
    }

    /// <summary>
    /// Upper-cases only the first character with invariant rules and leaves the rest unchanged, so
    /// "abc def" becomes "Abc def"; an empty string is returned as it is.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
