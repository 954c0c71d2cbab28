/*
 * Runs the label designer's main window. The constructor loads the stored settings and applies
 * license gating and limited mode, then starts automation, wires the preview canvas, builds the
 * tray icon and opens a blank template. Templates enter through NewTemplate_Click,
 * LoadTemplateDocumentFromFile or the BarTender import; the last two both go through
 * ApplyTemplateDocument. That method replaces the shared field, data-field, QR-definition and CSV
 * state, then hands the template to LabelPreview. SaveTemplateToFile packs that same state back
 * into a LabelTemplateDocument. RebuildSidebarChips builds the designer's chip list from these
 * lists after each new template, load and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.ServiceProcess;
using System.Threading;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace LabelEngine
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sample row for the preview canvas. It is rebuilt by BuildBasicPreviewRow on every new
        /// template or load and passed to LabelPreview.SetData.
        /// </summary>
        private LabelRow _previewRow;
        /// <summary>
        /// Template handed to the preview on new or load. Saving reads LabelPreview.CurrentTemplate
        /// instead of this field.
        /// </summary>
        private Templates _currentTemplate;

        /// <summary>
        /// Passed to LabelPreview.SetData with the template. Both the new and load paths call
        /// EnsurePreviewInfrastructure before that call.
        /// </summary>
        private QrPayloadBuilder _gs1Builder;
        private ZxingQrCodeRenderer _qrRenderer;

        private object _selectedCanvasElement;

        private Border _highlightedChipBorder;
        private Point _chipMouseDownPosition;
        private bool _chipDragStarted;

        private bool _isPopulatingProperties;

        /// <summary>
        /// Null means the document has no file yet, so Save prompts for one. It is set only after a
        /// successful write or a file load, and a BarTender import sets it to null.
        /// </summary>
        private string _currentTemplateDocumentPath;
        /// <summary>
        /// Saved as the document's CsvPath. On load, whether this file exists decides how the CSV
        /// drop zone is shown.
        /// </summary>
        private string _currentCsvPath;

        private FolderWatchAutomationService _automationService;
        private LiveAutomationLogWindow _liveAutomationLogWindow;
        private AutomationServiceWindow _automationServiceWindow;
        private EmbeddedPrintApiService _apiListener;
        // Set while an in-app listener takeover has failed, so the service-watch tick reports the
        // failure once; cleared when the service runs the API again.
        private bool _apiTakeoverFailed;

        /// <summary>
        /// MaxUndoHistory and the list below hold the Ctrl+Z history, and ResetUndoHistory runs
        /// after every new template or load.
        /// </summary>
        private bool _suppressUndoCapture;
        private const int MaxUndoHistory = 100;

        private WinForms.NotifyIcon _trayIcon;
        private DispatcherTimer _licenseMaintenanceTimer;
        private bool _licenseMaintenanceRunning;

        /// <summary>
        /// Text shown when the background service already owns automation, so the app does not
        /// process the same files twice.
        /// </summary>
        private const string ServiceRunningMessage =
            "The LabelEngine Automation Service is running on this PC and is already handling automation.\n\n" +
            "LabelEngine won't also watch folders or listen for API jobs here, because both would process the same files and print duplicate labels.\n\n" +
            "To run automation from the app instead, stop the service under Automation > Automation Service...";
        /// <summary>
        /// Started by StartServiceWatch at the end of construction.
        /// </summary>
        private DispatcherTimer _serviceWatchTimer;

        /// <summary>
        /// These lists are readonly, so new and load clear and refill them in place instead of
        /// replacing them.
        /// </summary>
        private readonly List<CustomField> _customFields = new List<CustomField>();
        private readonly List<DesignerSidebarChip> _sidebarChips = new List<DesignerSidebarChip>();

        private readonly List<QrElement> _sidebarQrElements = new List<QrElement>();
        private readonly List<QrDefinition> _sidebarQrDefinitions = new List<QrDefinition>();
        /// <summary>
        /// Start with default instances so the fields are not null before the Load* calls in the
        /// constructor.
        /// </summary>
        private LabelEngineSettings _settings = new LabelEngineSettings();
        private CsvRoleMappings _csvMappings = new CsvRoleMappings();
        private PageSetup _pageSetup = new PageSetup();
        private List<string> _currentCsvHeaders = new List<string>();
        private PrinterCalibrationStore _printerCalibrations = new PrinterCalibrationStore();

        private AutomationSettings _automationSettings = new AutomationSettings();
        private ConnectionSettings _connectionSettings = new ConnectionSettings();
        /// <summary>
        /// Initial and maximum count of 1, so at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _automationProcessLock = new SemaphoreSlim(1, 1);
        private readonly List<DataFieldDefinition> _dataFields = new List<DataFieldDefinition>();
        private readonly List<string> _undoHistory = new List<string>();
        /// <summary>
        /// -1 is the position before any history entry.
        /// </summary>
        private int _undoIndex = -1;
        /// <summary>
        /// Recomputed from SettingsDirectory on each access.
        /// </summary>
        private static string AutomationSettingsPath =>
           System.IO.Path.Combine(SettingsDirectory, "automation-settings.json");

        private static string ConnectionsPath =>
           System.IO.Path.Combine(SettingsDirectory, "connections.json");

        private bool _limitedMode;

        private readonly List<MenuItem> _limitedModeDisabledItems = new List<MenuItem>();

        /// <summary>
        /// Settings are loaded before license gating and before automation starts, and _settings
        /// feeds the grid menu items below. NewTemplate_Click runs last so the canvas always starts
        /// with a template.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Title = "LabelEngine v" + AppVersionInfo.DisplayVersion;

            LoadSettings();
            LoadPrinterCalibration();
            LoadAutomationSettings();
            LoadConnectionSettings();
            // Runs after the automation and connection settings are loaded, since those loads come
            // first in this sequence.
            EncryptLegacyPlaintextSecrets();
            ApplyLicenseGating();
            ApplyLimitedMode();
            ApplyLicenseNotice();
            StartLicenseMaintenance();
            StartAutomationIfEnabled();

            // The preview asks this window for QR definitions by id when it draws placed QR
            // elements.
            LabelPreview.SelectedElementChanged += LabelPreview_SelectedElementChanged;
            LabelPreview.ResolveQrDefinition = ResolveSidebarQrDefinition;

            // Fires on real user edits (drag/resize/etc.) but not on programmatic element setup (list insert,
            // recalculate), so each step in the Ctrl+Z history is a genuine change rather than load-time noise.
            LabelPreview.TemplateChanged += () => PushUndoSnapshot();

            PropHAlignComboBox.ItemsSource = Enum.GetValues<TextHorizontalAlignment>();
            PropVAlignComboBox.ItemsSource = Enum.GetValues<TextVerticalAlignment>();

            // Lists each family name once, sorted case-insensitively so "arial" and "Arial Black"
            // sit together regardless of case.
            PropFontFamilyComboBox.ItemsSource =
                Fonts.SystemFontFamilies
                    .Select(f => f.Source)
                    .Distinct()
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // Rotation is limited to quarter turns.
            PropRotationComboBox.ItemsSource = new[] { 0, 90, 180, 270 };

            // Brings the menu check marks and the canvas in line with the loaded grid settings.
            ShowGridMenuItem.IsChecked = _settings.ShowGrid;
            SnapToGridMenuItem.IsChecked = _settings.SnapToGrid;
            LabelPreview.SnapToGrid = _settings.SnapToGrid;
            LabelPreview.GridSpacingIn = _settings.GridSpacingIn;
            LabelPreview.SetGridVisible(_settings.ShowGrid);

            BuildTrayIcon();
            StartServiceWatch();

            // Called with a new RoutedEventArgs because no real click is involved.
            NewTemplate_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Uses the executable's associated icon. It falls back to the generic application icon
        /// when the process path is empty or no icon is extracted.
        /// </summary>
        private void BuildTrayIcon()
        {
            var processPath = Environment.ProcessPath;
            var appIcon = !string.IsNullOrEmpty(processPath)
                ? System.Drawing.Icon.ExtractAssociatedIcon(processPath)
                : null;

            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = appIcon ?? System.Drawing.SystemIcons.Application,
                Text = "LabelEngine",
                Visible = true
            };
            // Only the left button opens the log; a right click shows the context menu attached
            // below.
            _trayIcon.MouseClick += (_, args) =>
            {
                if (args.Button == WinForms.MouseButtons.Left)
                    ShowLiveAutomationLog();
            };

            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Live Automation Log", null, (_, _) => ShowLiveAutomationLog());
            menu.Items.Add("Show LabelEngine", null, (_, _) =>
            {
                // Restores a minimized window first, since Activate alone leaves it minimized.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
            });
            _trayIcon.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Only refreshes the preview; undo capture comes from LabelPreview.TemplateChanged, not
        /// from here.
        /// </summary>
        private void MarkTemplateChanged()
        {
            RefreshPreview();
        }

        private void AddDataField_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the editor for a new field; its WorkingCopy is used only when the
            // dialog returns true.
            var dialog = new DataFieldEditorWindow(null) { Owner = this };

            if (dialog.ShowDialog() != true)
                return;

            var field = dialog.WorkingCopy;

            // Keys are compared without case, so adding "LOT" when "Lot" exists is rejected and
            // the list is unchanged.
            if (_dataFields.Any(x =>
                string.Equals(x.Key, field.Key, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("A data field named '" + field.Key + "' already exists.");
                return;
            }

            _dataFields.Add(field);
            RebuildSidebarChips();
        }

        /// <summary>
        /// Rebuilds the chip list from nothing in a fixed source order. Because
        /// AddSidebarChipIfMissing keeps the first chip for each type and key, earlier sources and
        /// earlier entries win.
        /// </summary>
        private void RebuildSidebarChips()
        {
            _sidebarChips.Clear();

            AddCsvFieldSidebarChips();
            AddDataFieldSidebarChips();
            AddAutomationMappedFieldSidebarChips();
            AddCustomFieldSidebarChips();
            AddQrSidebarChips();

            RefreshSidebarChips();
        }

        /// <summary>
        /// Blank headers are skipped. A header "Lot" gives a chip with key "Lot" and sample
        /// "[Lot]".
        /// </summary>
        private void AddCsvFieldSidebarChips()
        {
            foreach (var header in _currentCsvHeaders)
            {
                if (string.IsNullOrWhiteSpace(header))
                    continue;

                AddSidebarChipIfMissing(new DesignerSidebarChip
                {
                    ChipType = DesignerSidebarChipType.CsvField,
                    Source = DesignerSidebarChipSource.CsvHeader,
                    DisplayName = header,
                    Key = header,
                    SampleValue = "[" + header + "]",
                    SourceDetail = "CSV Header"
                });
            }
        }

        /// <summary>
        /// Falls back to the key when the display name is blank. The bracketed sample is used only
        /// when SampleValue is null, so an empty sample stays empty.
        /// </summary>
        private void AddDataFieldSidebarChips()
        {
            foreach (var field in _dataFields)
            {
                if (string.IsNullOrWhiteSpace(field.Key))
                    continue;

                AddSidebarChipIfMissing(new DesignerSidebarChip
                {
                    ChipType = DesignerSidebarChipType.DataField,
                    Source = DesignerSidebarChipSource.UserDataField,
                    DisplayName = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Key : field.DisplayName,
                    Key = field.Key,
                    SampleValue = field.SampleValue ?? "[" + field.Key + "]",
                    SourceDetail = "User data field"
                });
            }
        }

        /// <summary>
        /// Custom fields are keyed by Id rather than name, so two fields with the same name both
        /// appear.
        /// </summary>
        private void AddCustomFieldSidebarChips()
        {
            foreach (var field in _customFields)
            {
                AddSidebarChipIfMissing(new DesignerSidebarChip
                {
                    ChipType = DesignerSidebarChipType.CustomField,
                    Source = DesignerSidebarChipSource.CustomField,
                    DisplayName = field.Name,
                    Key = field.Id,
                    CustomField = field,
                    SampleValue = field.Name,
                    SourceDetail = field.FieldType.ToString()
                });
            }
        }

        /// <summary>
        /// QR chips carry the definition itself and no sample value.
        /// </summary>
        private void AddQrSidebarChips()
        {
            foreach (var definition in _sidebarQrDefinitions)
            {
                AddSidebarChipIfMissing(new DesignerSidebarChip
                {
                    ChipType = DesignerSidebarChipType.QrElement,
                    Source = DesignerSidebarChipSource.QrDefinition,
                    DisplayName = definition.DisplayName,
                    Key = definition.Id,
                    QrDefinition = definition,
                    SourceDetail = "QR definition"
                });
            }
        }

        /// <summary>
        /// Duplicates are matched only within the same chip type, with keys compared without case.
        /// A CSV header "part" after "Part" is dropped, but a data field "Part" is still added.
        /// </summary>
        private void AddSidebarChipIfMissing(DesignerSidebarChip chip)
        {
            if (!_sidebarChips.Any(x =>
                x.ChipType == chip.ChipType &&
                string.Equals(x.Key, chip.Key, StringComparison.OrdinalIgnoreCase)))
            {
                _sidebarChips.Add(chip);
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive id match, unlike chip dedupe. It returns null when no
        /// definition matches.
        /// </summary>
        private QrDefinition ResolveSidebarQrDefinition(string id)
        {
            return _sidebarQrDefinitions.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Starts a 3 x 2 inch template with a fresh 32-character hex id. It also clears all CSV,
        /// field and QR-definition state, so nothing from the previous document reaches the chips
        /// or a later save.
        /// </summary>
        private void NewTemplate_Click(object sender, RoutedEventArgs e)
        {
            _currentTemplate = new Templates
            {
                Id = Guid.NewGuid().ToString("N"),
                WidthIn = 3.00,
                HeightIn = 2.00,
                Text = new List<TextElement>(),
                QrCodes = new List<QrElement>()
            };

            _currentTemplateDocumentPath = null;
            _currentCsvPath = null;
            _currentCsvHeaders = new List<string>();
            _csvMappings = new CsvRoleMappings();
            _pageSetup = new PageSetup();

            _customFields.Clear();
            _dataFields.Clear();
            _sidebarQrDefinitions.Clear();

            CsvHeaderChipsPanel.Children.Clear();
            SetDropZoneState("Drop CSV here or click to browse", false, false);

            EnsurePreviewInfrastructure();

            _previewRow = BuildBasicPreviewRow();

            RebuildSidebarChips();
            LabelPreview.SetData(_currentTemplate, _previewRow, _qrRenderer, _gs1Builder);
            RefreshCanvasSize();
            ResetUndoHistory();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveTemplateToFile(false);
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveTemplateToFile(true);
        }

        /// <summary>
        /// Save reuses the current path unless forcePrompt is set or no path exists. Save As always
        /// prompts, suggesting the current file name or "&lt;template id&gt;.json".
        /// </summary>
        private void SaveTemplateToFile(bool forcePrompt)
        {
            var template = LabelPreview.CurrentTemplate;

            if (template == null)
            {
                MessageBox.Show("No template loaded.");
                return;
            }

            var path = _currentTemplateDocumentPath;

            if (forcePrompt || string.IsNullOrWhiteSpace(path))
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Template JSON (*.json)|*.json",
                    FileName = string.IsNullOrWhiteSpace(_currentTemplateDocumentPath)
                        ? template.Id + ".json"
                        : Path.GetFileName(_currentTemplateDocumentPath)
                };

                if (dialog.ShowDialog() != true)
                    return;

                path = dialog.FileName;
            }

            // Lists are copied with ToList, so the document holds its own lists of the current
            // entries. CsvMappings and PageSetup are stored as the same instances.
            var doc = new LabelTemplateDocument
            {
                SchemaVersion = 1,
                Template = template,
                CustomFields = _customFields.ToList(),
                QrDefinitions = _sidebarQrDefinitions.ToList(),
                DataFields = _dataFields.ToList(),
                CsvPath = _currentCsvPath,
                CsvHeaders = _currentCsvHeaders.ToList(),
                CsvMappings = _csvMappings,
                PageSetup = _pageSetup
            };

            // Null values such as a missing CsvPath are left out of the JSON. On load, the missing
            // property simply stays null.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

            var json = JsonSerializer.Serialize(doc, options);
            File.WriteAllText(path, json);

            // The path is recorded only after the write returns, so a cancelled dialog leaves the
            // previous path in place.
            _currentTemplateDocumentPath = path;
            // Rebuilds the chips so they match the state that was just saved.
            RebuildSidebarChips();
        }

        private void LoadTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "LabelEngine Template (*.json)|*.json|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
                return;

            LoadTemplateDocumentFromFile(dialog.FileName);
        }

        /// <summary>
        /// Property names are matched without case. Any read or parse exception is shown as a
        /// message, and the current template is left as it was.
        /// </summary>
        private void LoadTemplateDocumentFromFile(string path)
        {
            try
            {
                var json = File.ReadAllText(path);

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var doc = JsonSerializer.Deserialize<LabelTemplateDocument>(json, options);

                // Covers both a JSON literal null, where the document itself is null, and a
                // document without a template.
                if (doc?.Template == null)
                {
                    MessageBox.Show("Template file did not contain a valid template.");
                    return;
                }

                ApplyTemplateDocument(doc, path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load template: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared by file load and BarTender import. Every optional part of the document falls back
        /// to an empty default, so later code never sees null lists, mappings or page setup.
        /// </summary>
        private void ApplyTemplateDocument(LabelTemplateDocument doc, string path)
        {
            _currentTemplate = doc.Template;
            _currentTemplateDocumentPath = path;
            _currentCsvPath = doc.CsvPath;
            _csvMappings = doc.CsvMappings ?? new CsvRoleMappings();
            _pageSetup = doc.PageSetup ?? new PageSetup();
            _currentCsvHeaders = doc.CsvHeaders ?? new List<string>();

            _customFields.Clear();
            _customFields.AddRange(doc.CustomFields ?? new List<CustomField>());

            _dataFields.Clear();
            _dataFields.AddRange(doc.DataFields ?? new List<DataFieldDefinition>());

            _sidebarQrDefinitions.Clear();
            _sidebarQrDefinitions.AddRange(doc.QrDefinitions ?? new List<QrDefinition>());

            // Runs before SetData so every placed QR element points at a definition the preview
            // can resolve.
            RepairMissingQrDefinitions(_currentTemplate);

            EnsurePreviewInfrastructure();

            _previewRow = BuildBasicPreviewRow();

            // Four cases: the saved CSV exists and is re-read; the path is saved but the file is
            // missing, which shows a warning; no path but saved headers, which shows those
            // headers; or nothing, which shows the empty drop zone.
            if (!string.IsNullOrWhiteSpace(_currentCsvPath) && File.Exists(_currentCsvPath))
            {
                LoadCsvHeaders(_currentCsvPath);
            }
            else if (!string.IsNullOrWhiteSpace(_currentCsvPath))
            {
                CsvHeaderChipsPanel.Children.Clear();
                SetDropZoneState(
                    "Saved CSV not found: " + Path.GetFileName(_currentCsvPath),
                    isValid: false);
            }
            else if (_currentCsvHeaders.Count > 0)
            {
                ShowHeaderChips(_currentCsvHeaders);
                SetDropZoneState(
                    "Using saved CSV headers. Original CSV file not loaded.",
                    isValid: true);
            }
            else
            {
                CsvHeaderChipsPanel.Children.Clear();
                SetDropZoneState("Drop CSV here or click to browse", false, false);
            }

            RebuildSidebarChips();
            LabelPreview.SetData(_currentTemplate, _previewRow, _qrRenderer, _gs1Builder);
            RefreshCanvasSize();
            ResetUndoHistory();
        }

        /// <summary>
        /// Blocked in limited mode. Importer exceptions are shown as a warning and leave the
        /// current template unchanged.
        /// </summary>
        private void ImportBarTender_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureNotLimited()) return;

            var dialog = new OpenFileDialog
            {
                Title = "Import BarTender Template",
                Filter = "BarTender Document (*.btw)|*.btw|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() != true)
                return;

            JalbeTra.LabelEngine.Import.BarTender.ImportedBtwTemplate imported;

            try
            {
                imported = JalbeTra.LabelEngine.Import.BarTender.BtwImporter.Import(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "This file couldn't be read as a BarTender template.\n\n" + ex.Message,
                    "Import BarTender Template",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var window = new BarTenderImportWindow(imported, Path.GetFileName(dialog.FileName)) { Owner = this };

            if (window.ShowDialog() != true || window.Result == null)
                return;

            // Hand off to the same path Load Template already uses - the builder produces a complete
            // LabelTemplateDocument, so nothing about the converted result needs to be special-cased downstream.
            ApplyTemplateDocument(window.Result, null);
        }

        /// <summary>
        /// Gives each placed QR element a definition in the sidebar list. An element whose
        /// DefinitionId is blank or unknown gets a "Recovered QR" definition. It keeps the existing
        /// id when there is one and otherwise gets a new GUID.
        /// </summary>
        private void RepairMissingQrDefinitions(Templates template)
        {
            if (template.QrCodes == null)
                return;

            foreach (var placedQr in template.QrCodes)
            {
                var exists = !string.IsNullOrWhiteSpace(placedQr.DefinitionId) &&
                    _sidebarQrDefinitions.Any(x => x.Id == placedQr.DefinitionId);

                if (exists)
                    continue;

                var recovered = new QrDefinition
                {
                    Id = !string.IsNullOrWhiteSpace(placedQr.DefinitionId)
                        ? placedQr.DefinitionId
                        : Guid.NewGuid().ToString("N"),

                    DisplayName = "Recovered QR",
                    PayloadMode = QrPayloadMode.Gs1ElementString,

                    PayloadParts = new List<QrPayloadPart>
                    {
                        new QrPayloadPart
                        {
                            // Fixed default payload: two CSV fields followed by a timestamp, with
                            // a group separator after the first two parts only.
                            Prefix = "240",
                            SourceType = QrValueSourceType.CsvField,
                            SourceFieldKey = "PartNumber",
                            AppendGroupSeparator = true
                        },
                        new QrPayloadPart
                        {
                            Prefix = "90",
                            SourceType = QrValueSourceType.CsvField,
                            SourceFieldKey = "Color",
                            AppendGroupSeparator = true
                        },
                        new QrPayloadPart
                        {
                            Prefix = "250",
                            SourceType = QrValueSourceType.DateTimeStamp,
                            DateTimeFormat = "yyyyMMddHHmmss",
                            AppendGroupSeparator = false
                        }
                    }
                };

                // The new definition is added to the list at once. If a second placed QR shares
                // the same missing id "abc", it finds the definition created for the first and
                // reuses it instead of adding a duplicate.
                placedQr.DefinitionId = recovered.Id;
                _sidebarQrDefinitions.Add(recovered);
            }
        }
    }
}
