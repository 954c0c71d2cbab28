/*
 * Handles the main window's reactions to license state, settings persistence, printing, image
 * export and assorted menu commands. When the license status is not valid, limited mode disables
 * editing surfaces and leaf menu items, records exactly which items it disabled, and on recovery
 * restores only those before re-running feature gating. A ten-second timer hands CSV watching and
 * the API listener back and forth between the app and a separately running automation service.
 * Print and export both start from BuildRowsForPrint, which reads the current CSV or falls back to
 * one preview row. Printing then expands each row into single-copy rows with their own timestamps
 * and groups them by resolved printer. Settings and connection data are JSON files under the
 * settings directory, and plaintext secrets are rewritten by a load-and-save round trip that
 * depends on shared static flags set during deserialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CsvHelper;
using CsvHelper.Configuration;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;

namespace LabelEngine;

public partial class MainWindow : Window
{
    private async void RefreshLicense_Click(object sender, RoutedEventArgs e)
    {
        // The wait cursor is cleared in the finally block, so it is restored even when the refresh
        // throws.
        Mouse.OverrideCursor = Cursors.Wait;
        LicenseRefreshOutcome outcome;
        try
        {
            outcome = await LicenseMaintenanceAsync(force: true);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Each known outcome maps to a fixed message, and any other value falls to the generic
        // unexpected-response text. NotDue is shown to the user as having no license to refresh.
        var message = outcome switch
        {
            LicenseRefreshOutcome.Refreshed => "Your license was updated with the latest details from JalbeTra.",
            LicenseRefreshOutcome.Unchanged => "Your license is up to date.",
            LicenseRefreshOutcome.NotDue => "There is no license on this computer to refresh. Use Manage License to activate one.",
            LicenseRefreshOutcome.Revoked => "This license has been revoked. Contact JalbeTra support if you think this is a mistake.",
            LicenseRefreshOutcome.Rejected => "The licensing server did not accept the refresh: the license may have ended or been revoked. Contact support if you think this is a mistake.",
            LicenseRefreshOutcome.NetworkError => "Could not reach the licensing server. Check your internet connection and try again.",
            _ => "The licensing server returned an unexpected response. Please try again later.",
        };
        MessageBox.Show(this, message, "Refresh License");
    }

    private void RenewLicense_Click(object sender, RoutedEventArgs e)
    {
        // Trial licenses open the purchase page and all others open the account page.
        var url = App.Licensing.Status.IsTrial ? TrialUpgradeUrl : RenewalUrl;
        try
        {
            // UseShellExecute lets the URL open in the default browser. A launch failure is
            // swallowed, so the click then does nothing visible.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private const string RenewalUrl = "https://jalbetra.example/Account";
    private const string TrialUpgradeUrl = "https://jalbetra.example/LabelEngine/Buy";

    private void ApplyLimitedMode()
    {
        var limited = !App.Licensing.Status.IsValid;
        // The method returns early only when both the old and new states are unlimited. A repeated
        // limited call runs the body again, which refreshes the banner text; menu items it already
        // disabled are skipped by the IsEnabled check below, so the list gets no duplicates.
        if (limited == _limitedMode && !limited) return;
        _limitedMode = limited;

        LimitedModeBanner.Visibility = limited ? Visibility.Visible : Visibility.Collapsed;
        LimitedModeText.Text = limited
            ? "Limited mode: " + DescribeLicenseProblem(App.Licensing.Status.Result)
                + ". You can open and view templates; activate a license to edit, print and automate."
            : "";

        // Preview and templates stay open, everything else is out of reach. Menu items are
        // disabled individually so they show why they can't be used.
        LabelPreview.IsHitTestVisible = !limited;
        RightSidebarBorder.IsEnabled = !limited;
        CanvasWidthTextBox.IsEnabled = !limited;
        CanvasHeightTextBox.IsEnabled = !limited;

        if (limited)
        {
            // Only leaf items are touched, so submenu headers stay enabled and the user can still
            // open menus to read the disabled items' tooltips.
            foreach (var item in LeafMenuItems(MainMenu))
            {
                // Items tagged "LimitedOk" stay usable in limited mode.
                if (item.Tag as string == "LimitedOk") continue;
                if (!item.IsEnabled) continue; // already disabled by feature gating; leave it alone
                item.IsEnabled = false;
                item.ToolTip = "Needs an active license (Settings > Manage License).";
                ToolTipService.SetShowOnDisabled(item, true);
                // Only items disabled here are recorded, so the restore branch never re-enables an
                // item that something else had disabled.
                _limitedModeDisabledItems.Add(item);
            }
        }
        else
        {
            // Restoring sets each tooltip to null, which also drops any tooltip the item had
            // before limited mode.
            foreach (var item in _limitedModeDisabledItems)
            {
                item.IsEnabled = true;
                item.ToolTip = null;
            }
            // The list is emptied so the next entry into limited mode records a fresh set.
            _limitedModeDisabledItems.Clear();

            // Undo/redo track their own enabled state, so it is re-evaluated now.
            RefreshUndoRedoMenuState();

            // Feature gating decides the final enabled state from the current license.
            ApplyLicenseGating();
        }
    }

    /// <summary>
    /// Guard for commands: it returns true when not limited, and otherwise explains and returns
    /// false. It reads _limitedMode, so it reflects the last ApplyLimitedMode call rather than a
    /// new license check.
    /// </summary>
    private bool EnsureNotLimited()
    {
        if (!_limitedMode) return true;
        MessageBox.Show(
            this,
            "LabelEngine is in limited mode. Activate a license under Settings > Manage License to use this.",
            "Limited Mode",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// The phrase is lowercase because ApplyLimitedMode places it after "Limited mode: " and ends
    /// the sentence itself. Any unlisted result gets the generic could-not-verify text.
    /// </summary>
    private static string DescribeLicenseProblem(LicenseValidationResult result) => result switch
    {
        LicenseValidationResult.NoLicense => "no license is activated on this computer",
        LicenseValidationResult.Expired => "your license has expired",
        LicenseValidationResult.Revoked => "your license has been revoked",
        LicenseValidationResult.InstallationMismatch => "the saved license belongs to a different computer",
        LicenseValidationResult.VersionNotEntitled => "your license doesn't cover this version of LabelEngine",
        LicenseValidationResult.ProductMismatch => "the saved license isn't for LabelEngine",
        _ => "the saved license couldn't be verified",
    };

    // Leaf menu items only (submenus are just containers).
    private static IEnumerable<MenuItem> LeafMenuItems(ItemsControl parent)
    {
        // An item counts as a container when it has at least one MenuItem child. Separators and
        // other non-MenuItem children are ignored both in that test and in the walk. For example,
        // File > Export > Image yields Image but not File or Export.
        foreach (var item in parent.Items.OfType<MenuItem>())
        {
            if (item.Items.OfType<MenuItem>().Any())
            {
                foreach (var nested in LeafMenuItems(item)) yield return nested;
            }
            else
            {
                yield return item;
            }
        }
    }

    // CSV imports are owned exclusively by the Automation Service while it runs:
    // disable the app's "Start Watching".
    private void ApplyServiceExclusivity()
    {
        // When the Automation feature isn't licensed, the Start Watching item's state is left
        // entirely to feature gating.
        if (!LicenseGate.Allows("Automation")) return;

        var serviceRunning = JalbeTra.LabelEngine.App.AutomationServiceState.IsRunning();
        StartWatchingMenuItem.IsEnabled = !serviceRunning;
        StartWatchingMenuItem.ToolTip = serviceRunning
            ? "The Automation Service is running and handles automation. Stop it first to watch from the app."
            : null;
        ToolTipService.SetShowOnDisabled(StartWatchingMenuItem, true);
    }

    private void StartServiceWatch()
    {
        _serviceWatchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _serviceWatchTimer.Tick += async (_, _) =>
        {
            // Both states are read once at the start of the tick, so every decision in this tick
            // uses the same snapshot.
            var csvRunning = JalbeTra.LabelEngine.App.AutomationServiceState.CsvIsRunning();
            var apiRunning = JalbeTra.LabelEngine.App.AutomationServiceState.ApiIsRunning();

            ApplyServiceExclusivity();

            // Service just picked up responsibility (either pipeline) -> stop app watchers.
            if (csvRunning && _automationService != null)
            {
                StopAutomation();
                JalbeTra.LabelEngine.App.Automation.AutomationLogService.Info("Automation Service detected (CSV watcher enabled); stopped in-app watcher to avoid duplicate handling.");
            }
            // A null listener compares as not running, so nothing is stopped if the app never
            // started one.
            if (apiRunning && _apiListener?.IsRunning == true)
            {
                await StopApiListenerAsync();
                JalbeTra.LabelEngine.App.Automation.AutomationLogService.Info("Automation Service detected (API listener enabled); stopped in-app listener to avoid duplicate handling.");
            }

            // Service dropped responsibility for an enabled pipeline -> take over again. Only with
            // an enabled job: without one StartAutomationIfEnabled would show its message box on
            // every tick.
            if (!csvRunning && _automationSettings?.Enabled == true && _automationService == null
                && _automationSettings.WatchJobs.Any(x => x.Enabled))
            {
                StartAutomationIfEnabled();
                JalbeTra.LabelEngine.App.Automation.AutomationLogService.Info("Automation Service not detected; resumed in-app CSV watcher.");
            }
            // _apiTakeoverFailed is set before the start attempt and cleared only after the await
            // returns. If StartApiListenerIfEnabledAsync throws, the flag stays true and later
            // ticks skip the retry until the service is seen running again, which clears the flag
            // here.
            if (apiRunning) _apiTakeoverFailed = false;
            if (!apiRunning && _automationSettings?.Enabled == true && _automationSettings.ApiListener?.Enabled == true && _apiListener?.IsRunning != true
                && !_apiTakeoverFailed)
            {
                _apiTakeoverFailed = true;
                await StartApiListenerIfEnabledAsync();
                _apiTakeoverFailed = false;
                JalbeTra.LabelEngine.App.Automation.AutomationLogService.Info("Automation Service not detected; resumed in-app API listener.");
            }
        };
        _serviceWatchTimer.Start();
    }

    private async void ApiEndpointSetup_Click(object sender, RoutedEventArgs e)
    {
        // A false result from loading the automation settings cancels the wizard before it opens.
        if (!LoadAutomationSettings()) return;
        // The wizard edits the current listener settings, and its WorkingCopy replaces them only
        // when the dialog returns true. Cancel leaves both memory and disk unchanged.
        var window = new JalbeTra.LabelEngine.App.ApiEndpointWizardWindow(_automationSettings.ApiListener)
        {
            Owner = this,
        };
        if (window.ShowDialog() != true) return;

        _automationSettings.ApiListener = window.WorkingCopy;
        SaveAutomationSettings();

        // Restart the listener so a changed port or key takes effect right away.
        await StopApiListenerAsync();
        // The listener is always stopped first and restarted only when both the global and the
        // listener enable flags are set, so clearing either flag in the wizard leaves it stopped.
        if (_automationSettings.Enabled && _automationSettings.ApiListener.Enabled)
        {
            await StartApiListenerIfEnabledAsync();
        }
    }

    private void SqlConnections_Click(object sender, RoutedEventArgs e)
    {
        // Settings are reloaded from disk before editing. The window's WorkingCopy replaces the
        // in-memory object and is saved only on OK.
        LoadConnectionSettings();
        var window = new JalbeTra.LabelEngine.App.SqlConnectionsWindow(_connectionSettings)
        {
            Owner = this,
        };
        if (window.ShowDialog() != true) return;

        _connectionSettings = window.WorkingCopy;
        SaveConnectionSettings();
    }

    private void EpicorConnections_Click(object sender, RoutedEventArgs e)
    {
        // This follows the same reload, edit and save-on-OK pattern, on the same
        // ConnectionSettings object the SQL connections window edits.
        LoadConnectionSettings();
        var window = new JalbeTra.LabelEngine.App.EpicorConnectionsWindow(_connectionSettings)
        {
            Owner = this,
        };
        if (window.ShowDialog() != true) return;

        _connectionSettings = window.WorkingCopy;
        SaveConnectionSettings();
    }

    // Re-saves the settings files that still hold plaintext secrets so they get encrypted.
    private void EncryptLegacyPlaintextSecrets()
    {
        // Each file is round-tripped on its own, and a failure in one is logged inside
        // ReEncryptFile without stopping the other.
        ReEncryptFile<ConnectionSettings>(ConnectionsPath);
        ReEncryptFile<AutomationSettings>(AutomationSettingsPath);

        // Anything that couldn't be decrypted was left blank. Tell the operator once.
        if (SecretValues.UndecryptableSecretsSeen)
        {
            // The flag is cleared before the warning is shown, so the message appears once per
            // detection rather than on every later call.
            SecretValues.UndecryptableSecretsSeen = false;
            MessageBox.Show(
                this,
                "Some saved passwords or keys couldn't be decrypted, usually because these settings were copied "
                + "from another computer. Those values were left blank. Re-enter them under Automation > SQL Connections / "
                + "Epicor Connections, the API endpoint key, and any HTTP step headers.",
                "Saved Credentials",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Plaintext values are noticed during deserialization. The method clears PlaintextSecretsSeen,
    /// deserializes, and rewrites the file only when the flag was set while reading, so files with
    /// nothing to convert are left untouched.
    /// </summary>
    private static void ReEncryptFile<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return;
            SecretValues.PlaintextSecretsSeen = false;
            var loaded = JsonSerializer.Deserialize<T>(
                File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (loaded != null && SecretValues.PlaintextSecretsSeen)
            {
                AtomicFileWriter.WriteAllText(path, JsonSerializer.Serialize(loaded,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch (Exception ex)
        {
            JalbeTra.LabelEngine.App.Automation.AutomationLogService.Error($"Couldn't encrypt saved credentials in {Path.GetFileName(path)}; they remain readable until the next save.", ex, null, null);
        }
        finally
        {
            // The shared static flag is cleared in every path, so a later unrelated load doesn't
            // start with a stale true.
            SecretValues.PlaintextSecretsSeen = false;
        }
    }

    private void SaveConnectionSettings()
    {
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(_connectionSettings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        AtomicFileWriter.WriteAllText(ConnectionsPath, json);
    }

    private static string SettingsPath =>
        Path.Combine(
            SettingsDirectory,
            "settings.json");

    /// <summary>
    /// A missing file, JSON that deserializes to null, and any read or parse exception all produce
    /// default settings, and none of these is reported.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                _settings = new LabelEngineSettings();
                return;
            }

            var json = File.ReadAllText(SettingsPath);
            // Default options are used here, so JSON property names must match case-sensitively.
            _settings = JsonSerializer.Deserialize<LabelEngineSettings>(json)
                        ?? new LabelEngineSettings();
        }
        catch
        {
            _settings = new LabelEngineSettings();
        }
    }

    private void SaveSettings()
    {
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(SettingsPath, json);
    }

    private void SelectPrinter_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true)
        {
            // The queue's FullName becomes the fallback printer that ResolveTargetPrinter uses for
            // rows without their own printer.
            _settings.PrinterName = dialog.PrintQueue.FullName;
            SaveSettings();

            MessageBox.Show(
                $"Printer set to:\n{_settings.PrinterName}");
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Printing is gated by the "Printing" feature check rather than by EnsureNotLimited.
        if (!LicenseGate.EnsureAllowed(this, "Printing")) return;

        try
        {
            if (_currentTemplate == null)
            {
                MessageBox.Show("No template loaded.");
                return;
            }

            // The null-forgiving operators on _qrRenderer and _gs1Builder below assume this call
            // has populated them.
            EnsurePreviewInfrastructure();

            var printer = new JalbeTra.LabelEngine.App.WpfLabelPrinter(
                new JalbeTra.LabelEngine.App.Rendering.LabelVisualRenderer(_qrRenderer!, _gs1Builder!, ResolveSidebarQrDefinition));

            // These rows are already expanded to one per copy, each with its own timestamp and
            // with custom fields applied.
            var rowsToPrint = BuildPhysicalPrintRows();
            if (rowsToPrint.Count == 0)
            {
                MessageBox.Show("No rows to print.");
                return;
            }

            // A batch can span printers (a per-row CSV printer column); each printer gets its own
            // spool job carrying only its own labels.
            foreach (var group in rowsToPrint.GroupBy(ResolveTargetPrinter))
            {
                // Rows with no resolved printer share a null key. GroupBy keeps first-appearance
                // order, so for rows A (printer P1), B (none) and C (P2), P1's job is spooled, the
                // message appears for B, and P2 is never printed.
                var target = group.Key;
                if (string.IsNullOrWhiteSpace(target))
                {
                    MessageBox.Show(
                        "No printer was specified for one or more rows.\n\nSet a default printer in Settings > Select Printer, or map a CSV printer column.");
                    return;
                }

                // When no calibration is found, both offsets are zero.
                var calibration = GetCalibration(target);
                printer.Print(
                    _currentTemplate,
                    group.ToList(),
                    target,
                    calibration?.OffsetXIn ?? 0.0,
                    calibration?.OffsetYIn ?? 0.0,
                    showDiagnostics: false,
                    _pageSetup);
            }
        }
        catch (Exception ex)
        {
            // Any exception from rendering or spooling ends the whole batch, including groups not
            // yet sent.
            MessageBox.Show($"Print failed: {ex.Message}");
        }
    }

    private void ExportImage_Click(object sender, RoutedEventArgs e)
    {
        // Export checks limited mode only and does not use a feature gate.
        if (!EnsureNotLimited()) return;
        try
        {
            if (_currentTemplate == null)
            {
                MessageBox.Show("No template loaded.");
                return;
            }

            // BuildRowsForPrint is used directly, so Copies is ignored and no print timestamp is
            // added. Each source row yields exactly one image.
            var rowsToExport = BuildRowsForPrint();
            // CSV rows are read as they stand; the custom fields are filled as Print fills them.
            ApplyCustomFieldsToRows(rowsToExport);
            if (rowsToExport.Count == 0)
            {
                MessageBox.Show("No rows to export.");
                return;
            }

            var options = new ImageExportOptionsWindow
            {
                Owner = this,
            };
            if (options.ShowDialog() != true) return;

            EnsurePreviewInfrastructure();
            var exporter = new JalbeTra.LabelEngine.App.ImageLabelExporter(
                new JalbeTra.LabelEngine.App.Rendering.LabelVisualRenderer(_qrRenderer!, _gs1Builder!, ResolveSidebarQrDefinition));

            // Any format other than Jpeg is written as PNG.
            var extension = options.Format == ImageExportFormat.Jpeg ? ".jpg" : ".png";
            var filter = options.Format == ImageExportFormat.Jpeg ? "JPEG Image (*.jpg)|*.jpg" : "PNG Image (*.png)|*.png";

            // With exactly one row, the image is written to the exact path chosen in the dialog.
            if (rowsToExport.Count == 1)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = filter,
                    FileName = _currentTemplate.Id + extension,
                };
                if (dialog.ShowDialog() != true) return;
                exporter.Export(_currentTemplate, rowsToExport[0], dialog.FileName, options.Format, options.Dpi, options.JpegQuality);
                MessageBox.Show($"Exported 1 image to:\n{dialog.FileName}");
                return;
            }

            var multiDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                FileName = _currentTemplate.Id + extension,
                Title = "Choose a base filename - each row is saved as name_1, name_2, etc.",
            };
            if (multiDialog.ShowDialog() != true) return;

            // The chosen path supplies only the folder and the base name; its extension is
            // replaced. For three rows, choosing out\tag.png writes tag_1.png, tag_2.png and
            // tag_3.png, and no file named tag.png is written.
            var directory = Path.GetDirectoryName(multiDialog.FileName)!;
            var baseName = Path.GetFileNameWithoutExtension(multiDialog.FileName);
            for (var i = 0; i < rowsToExport.Count; i++)
            {
                var outputPath = Path.Combine(directory, $"{baseName}_{i + 1}{extension}");
                exporter.Export(_currentTemplate, rowsToExport[i], outputPath, options.Format, options.Dpi, options.JpegQuality);
            }
            MessageBox.Show($"Exported {rowsToExport.Count} images to:\n{directory}");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Image export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A CSV wins whenever its path is set and the file exists; otherwise the result is one row,
    /// the preview row or a basic one. An existing but empty CSV gives zero rows, which callers
    /// report as nothing to print or export.
    /// </summary>
    private List<LabelRow> BuildRowsForPrint()
    {
        if (!string.IsNullOrWhiteSpace(_currentCsvPath) &&
            File.Exists(_currentCsvPath))
        {
            return ReadLabelRowsFromCsv(_currentCsvPath);
        }

        var row = _previewRow ?? BuildBasicPreviewRow();
        return [row];
    }

    /// <summary>
    /// The precedence is the row's own printer, then the saved default, then null, which
    /// Print_Click treats as an error.
    /// </summary>
    private string? ResolveTargetPrinter(LabelRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.PrinterName))
        {
            return row.PrinterName;
        }

        if (!string.IsNullOrWhiteSpace(_settings.PrinterName))
        {
            return _settings.PrinterName;
        }

        return null;
    }

    private List<LabelRow> ReadLabelRowsFromCsv(string path)
    {
        using var reader = new StreamReader(path);

        // Null BadDataFound and MissingFieldFound handlers keep malformed quoting and short rows
        // from throwing. Trim removes surrounding whitespace from each value.
        var config = new CsvConfiguration(
            System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            BadDataFound = null,
            MissingFieldFound = null,
            DetectColumnCountChanges = false,
            TrimOptions = TrimOptions.Trim
        };

        using var csv = new CsvReader(
            reader,
            config);

        var rows = new List<LabelRow>();

        // The first record is consumed as the header, so data rows start at the second line.
        csv.Read();
        csv.ReadHeader();

        // Blank header names are dropped, so unnamed columns never reach the fields dictionary.
        var headers = csv.HeaderRecord?
                          .Select(x => (x ?? "").Trim())
                          .Where(x => !string.IsNullOrWhiteSpace(x))
                          .ToArray()
                      ?? Array.Empty<string>();

        while (csv.Read())
        {
            // This dictionary uses the default case-sensitive comparer, so the mapped copies and
            // printer column names must match the header's casing exactly.
            var fields = new Dictionary<string, string>();

            foreach (var header in headers)
            {
                fields[header] =
                    csv.GetField(header);
            }

            var row = new LabelRow
            {
                Fields = fields,
                Copies = ResolveCopies(fields),
                PrinterName = ResolvePrinterName(fields)
            };

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Examples: "3" gives 3, "0" or "-2" gives 1, and "abc", an empty value or an unmapped or
    /// absent column all give 1.
    /// </summary>
    private int ResolveCopies(Dictionary<string, string> fields)
    {
        if (string.IsNullOrWhiteSpace(_csvMappings.CopiesColumn))
        {
            return 1;
        }

        if (!fields.TryGetValue(_csvMappings.CopiesColumn, out var copiesText))
        {
            return 1;
        }

        if (!int.TryParse(copiesText, out var copies))
        {
            return 1;
        }

        return Math.Max(1, copies);
    }

    /// <summary>
    /// The result is the trimmed printer name, or null when the column is unmapped, absent or
    /// blank.
    /// </summary>
    private string? ResolvePrinterName(Dictionary<string, string> fields)
    {
        if (string.IsNullOrWhiteSpace(_csvMappings.PrinterColumn))
        {
            return null;
        }

        if (!fields.TryGetValue(_csvMappings.PrinterColumn, out var printerName))
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(printerName)
            ? null
            : printerName.Trim();
    }

    /// <summary>
    /// Each copy becomes its own row with Copies 1 and a stamp one second after the previous label
    /// in the whole batch. For source rows A (Copies 2) and B (Copies 1) at base time T, the result
    /// is A at T, A at T+1s and B at T+2s.
    /// </summary>
    private List<LabelRow> BuildPhysicalPrintRows()
    {
        var source = BuildRowsForPrint();
        var rows = new List<LabelRow>();
        var printBaseTime = DateTime.Now;
        var payloadCounter = 0;

        foreach (var row in source)
        {
            // Copies below 1 are raised to 1, so every source row prints at least once.
            var copies = Math.Max(1, row.Copies);

            for (var i = 0; i < copies; i++)
            {
                var stampTime =
                    printBaseTime.AddSeconds(payloadCounter);

                // Each copy gets a fresh case-insensitive dictionary, so the stamp and custom
                // fields of one copy never leak into another.
                var dynamicFields =
                    new Dictionary<string, string>(
                        row.Fields,
                        StringComparer.OrdinalIgnoreCase);

                // The "O" round-trip format keeps the full date, time and offset information of
                // the stamp.
                dynamicFields["_LabelEngine.PrintDateTimeStamp"] =
                    stampTime.ToString("O");

                var printedRow = new LabelRow
                {
                    Fields = dynamicFields,
                    Copies = 1,
                    PrinterName = row.PrinterName
                };

                // Custom fields are applied after the stamp is set, once per copy.
                ApplyCustomFieldsToRow(printedRow);
                rows.Add(printedRow);
                payloadCounter++;
            }
        }

        return rows;
    }

    private void LiveAutomationLog_Click(object sender, RoutedEventArgs e)
    {
        ShowLiveAutomationLog();
    }

    /// <summary>
    /// Only one log window exists at a time: an open one is activated, and its Closed handler
    /// clears the field so the next call builds a new window.
    /// </summary>
    private void ShowLiveAutomationLog()
    {
        if (_liveAutomationLogWindow != null)
        {
            _liveAutomationLogWindow.Activate();
            return;
        }

        _liveAutomationLogWindow = new JalbeTra.LabelEngine.App.LiveAutomationLogWindow
        {
            Owner = this
        };

        _liveAutomationLogWindow.Closed += (_, _) =>
        {
            _liveAutomationLogWindow = null;
        };

        _liveAutomationLogWindow.Show();
    }

    /// <summary>
    /// This uses the same single-instance pattern as the live log window.
    /// </summary>
    private void AutomationService_Click(object sender, RoutedEventArgs e)
    {
        if (_automationServiceWindow != null)
        {
            _automationServiceWindow.Activate();
            return;
        }

        _automationServiceWindow = new JalbeTra.LabelEngine.App.AutomationServiceWindow
        {
            Owner = this,
        };

        _automationServiceWindow.Closed += (_, _) =>
        {
            _automationServiceWindow = null;
        };

        _automationServiceWindow.Show();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        // The directory is created first so Explorer opens an existing folder. The path is quoted
        // so spaces in it survive as one argument.
        Directory.CreateDirectory(JalbeTra.LabelEngine.App.AppPaths.SettingsDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{JalbeTra.LabelEngine.App.AppPaths.SettingsDirectory}\"",
            UseShellExecute = true
        });
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            $"LabelEngine v{AppVersionInfo.DisplayVersion}\nLogic Forge LLC\n\nLabelEngine includes open-source components; see Help > Third-Party Notices.",
            "About LabelEngine");
    }

    private void ThirdPartyNotices_Click(object sender, RoutedEventArgs e)
    {
        OpenInstalledTextFile("THIRD-PARTY-NOTICES.txt", "https://jalbetra.example/LabelEngine");
    }

    private void LicenseAgreement_Click(object sender, RoutedEventArgs e)
    {
        OpenInstalledTextFile("LicenseAgreement.txt", "https://jalbetra.example/Terms");
    }

    /// <summary>
    /// The file is looked for next to the running executable, with AppContext.BaseDirectory used
    /// when ProcessPath has no directory. If the file is absent the web page opens instead, and a
    /// launch failure shows both the file name and the fallback link.
    /// </summary>
    private void OpenInstalledTextFile(string fileName, string fallbackUrl)
    {
        var installedPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, fileName);
        var target = File.Exists(installedPath) ? installedPath : fallbackUrl;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(this, $"Couldn't open {fileName}. It's also available at {fallbackUrl}.", "LabelEngine");
        }
    }

    private void TakeTour_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureNotLimited()) return;
        // The current opt-out flags are passed so the overlay can show their state. This menu path
        // starts the tour even when those flags are set.
        TourOverlay.Start(BuildTourSteps(), _settings.MainTourDismissed, _settings.ToursDismissedGlobally);
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // These handlers are subscribed on the Loaded event and save settings immediately whenever
        // the user changes either opt-out.
        TourOverlay.OptOutChanged += optedOut =>
        {
            _settings.MainTourDismissed = optedOut;
            SaveSettings();
        };
        TourOverlay.GlobalOptOutChanged += optedOut =>
        {
            _settings.ToursDismissedGlobally = optedOut;
            SaveSettings();
        };

        // The tour starts automatically only outside limited mode and when neither opt-out is set.
        if (!_limitedMode && !_settings.ToursDismissedGlobally && !_settings.MainTourDismissed)
        {
            TourOverlay.Start(BuildTourSteps(), _settings.MainTourDismissed, _settings.ToursDismissedGlobally);
        }
    }
}
