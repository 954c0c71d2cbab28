/*
 * Edits automation settings in a modal WPF window against WorkingCopy, a JSON-cloned copy, so the
 * source object passed in is never changed by the window. The left list selects a watch-folder
 * job. LoadSelectedJobToUi copies that job's values into the form, and only
 * TrySaveSelectedJobFromUi writes them back. That save runs before switching, adding or
 * duplicating a job, before opening the Cloud Relay window and on OK, and it blocks the action
 * when validation fails. Pre- and post-print step lists bind directly to the selected job's lists,
 * each step edited by a factory-built editor fed with the fields of the template path currently
 * typed. Cloud Relay endpoints load asynchronously once the window loads and fill a per-job
 * dropdown, and a first-run tour may start at the same time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalbeTra.LabelEngine.App.Automation;
using JalbeTra.LabelEngine.Core;
using Microsoft.Win32;

namespace JalbeTra.LabelEngine.App
{
    public partial class AutomationSettingsWindow : Window
    {
        /// <summary>
        /// Passed through unchanged to every step editor that AutomationStepEditorFactory builds.
        /// </summary>
        private readonly ConnectionSettings _connectionSettings;
        /// <summary>
        /// Holds the tour opt-out flags; _saveAppSettings is invoked to persist them each time the
        /// tour reports an opt-out change.
        /// </summary>
        private readonly LabelEngineSettings _appSettings;
        private readonly Action _saveAppSettings;
        /// <summary>
        /// The job whose values the form currently shows; edits in the form reach this object only
        /// through TrySaveSelectedJobFromUi.
        /// </summary>
        private WatchFolderJob? _selectedJob;
        private AutomationStepDefinition? _selectedPreStep;
        private AutomationStepDefinition? _selectedPostStep;
        /// <summary>
        /// Fields of the current template, rebuilt by RefreshAvailableFieldsForSelectedJob and
        /// handed to each step editor and to the image file-name field picker.
        /// </summary>
        private List<DesignerSidebarChip> _currentJobFields = new();
        /// <summary>
        /// Null means no endpoint list is loaded, either because loading is still running or
        /// because there is no usable credential; PopulateRelayEndpointCombo uses that to word the
        /// label of an endpoint it can't find.
        /// </summary>
        private List<Relay.RelayEndpointInfo>? _relayEndpoints;
        /// <summary>
        /// Text shown under the endpoint dropdown whenever the automation-off warning does not
        /// apply.
        /// </summary>
        private string _relayEndpointsStatus = "Checking Cloud Relay...";

        /// <summary>
        /// Set once in the constructor; Ok_Click sets DialogResult true so the caller can take the
        /// edited values from here, while Cancel leaves the source as it was.
        /// </summary>
        public AutomationSettings WorkingCopy { get; }

        /// <summary>
        /// Used only by Clone; as a field initializer it is assigned before the constructor body
        /// runs, so the constructor's Clone call can already use it.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        public AutomationSettingsWindow(
            AutomationSettings source,
            ConnectionSettings connectionSettings,
            LabelEngineSettings appSettings,
            Action saveAppSettings)
        {
            InitializeComponent();

            // The JSON round trip produces new job, step and image-output objects, so every edit
            // below lands on the copy and not on the caller's settings.
            WorkingCopy = Clone(source);
            _connectionSettings = connectionSettings;
            _appSettings = appSettings;
            _saveAppSettings = saveAppSettings;

            AutomationEnabledCheckBox.IsChecked = WorkingCopy.Enabled;
            if (!WorkingCopy.Enabled)
            {
                // LicenseGate.Apply is called only when the loaded settings have automation turned
                // off; an already-enabled setting skips it.
                LicenseGate.Apply(AutomationEnabledCheckBox, "Automation");
            }
            // Index 0 preselects the first catalog type so Add works without the user choosing a
            // type first.
            AddPreStepTypeCombo.ItemsSource = AutomationStepCatalog.PreStepTypes;
            AddPreStepTypeCombo.SelectedIndex = 0;
            AddPostStepTypeCombo.ItemsSource = AutomationStepCatalog.PostStepTypes;
            AddPostStepTypeCombo.SelectedIndex = 0;

            RefreshApiStatus();
            RefreshJobsList();

            // Selecting the first job raises JobsListBox_SelectionChanged, which loads it into the
            // form; _selectedJob is still null here, so no save is attempted first.
            if (WorkingCopy.WatchJobs.Count > 0)
            {
                JobsListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The selection is captured before the rebind because clearing ItemsSource drops it;
        /// rebinding makes the list re-read items such as a job whose Name was just saved.
        /// </summary>
        private void RefreshJobsList()
        {
            var selected = JobsListBox.SelectedItem;
            JobsListBox.ItemsSource = null;
            JobsListBox.ItemsSource = WorkingCopy.WatchJobs;
            JobsListBox.SelectedItem = selected;
        }

        private void JobsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Save the form's current values into the previously-selected job before
            // switching, so in-progress edits aren't silently discarded (or skipped)
            // just because the user clicked a different job in the list.
            if (_selectedJob != null && !TrySaveSelectedJobFromUi())
            {
                // The handler is detached while the old job is reselected so the revert does not
                // re-enter this method and validate again; the form keeps the rejected input for
                // the user to correct.
                JobsListBox.SelectionChanged -= JobsListBox_SelectionChanged;
                JobsListBox.SelectedItem = _selectedJob;
                JobsListBox.SelectionChanged += JobsListBox_SelectionChanged;
                return;
            }

            _selectedJob = JobsListBox.SelectedItem as WatchFolderJob;
            LoadSelectedJobToUi();
        }

        /// <summary>
        /// Enables every job editor only when a job is selected, then either resets the form to
        /// defaults or copies the job's values in, and finally rebinds the field list and both step
        /// lists for that job.
        /// </summary>
        private void LoadSelectedJobToUi()
        {
            var job = _selectedJob;
            var hasJob = job != null;

            JobEnabledCheckBox.IsEnabled = hasJob;
            DryRunCheckBox.IsEnabled = hasJob;
            JobIdTextBox.IsEnabled = hasJob;
            JobNameTextBox.IsEnabled = hasJob;
            WatchFolderTextBox.IsEnabled = hasJob;
            FilePatternTextBox.IsEnabled = hasJob;
            DefaultPrinterTextBox.IsEnabled = hasJob;
            SelectDefaultPrinterButton.IsEnabled = hasJob;
            TemplatePathTextBox.IsEnabled = hasJob;
            BrowseTemplateButton.IsEnabled = hasJob;
            ProcessedFolderTextBox.IsEnabled = hasJob;
            ErrorFolderTextBox.IsEnabled = hasJob;
            DeleteAfterPrintCheckBox.IsEnabled = hasJob;
            PrinterOutputRadio.IsEnabled = hasJob;
            ImageOutputRadio.IsEnabled = hasJob;
            RelayEndpointCombo.IsEnabled = hasJob;
            // Rebuilt with the job's stored endpoint; with no job the null id selects "(None)".
            PopulateRelayEndpointCombo(job?.RelayEndpointId);

            // With no job the step lists are unbound, and the defaults (printer output, PNG, 300
            // DPI, quality 90) match the fallbacks TrySaveSelectedJobFromUi uses.
            if (job == null)
            {
                JobEnabledCheckBox.IsChecked = false;
                DryRunCheckBox.IsChecked = false;
                JobIdTextBox.Text = "";
                JobNameTextBox.Text = "";
                WatchFolderTextBox.Text = "";
                FilePatternTextBox.Text = "";
                DefaultPrinterTextBox.Text = "";
                TemplatePathTextBox.Text = "";
                ProcessedFolderTextBox.Text = "";
                ErrorFolderTextBox.Text = "";
                DeleteAfterPrintCheckBox.IsChecked = false;
                PrinterOutputRadio.IsChecked = true;
                ImageOutputFolderTextBox.Text = "";
                ImagePngRadio.IsChecked = true;
                ImageDpiTextBox.Text = "300";
                ImageJpegQualityTextBox.Text = "90";
                ImageFileNameTemplateTextBox.Text = "";
                UpdateOutputModeUiState();
                RefreshAvailableFieldsForSelectedJob();
                RefreshPreStepsList();
                RefreshPostStepsList();
                return;
            }

            JobEnabledCheckBox.IsChecked = job.Enabled;
            DryRunCheckBox.IsChecked = job.DryRun;
            JobIdTextBox.Text = job.Id;
            JobNameTextBox.Text = job.Name;
            WatchFolderTextBox.Text = job.WatchFolder;
            FilePatternTextBox.Text = job.FilePattern;
            DefaultPrinterTextBox.Text = job.DefaultPrinterName ?? "";
            TemplatePathTextBox.Text = job.TemplatePath;
            ProcessedFolderTextBox.Text = job.ProcessedFolder;
            ErrorFolderTextBox.Text = job.ErrorFolder;
            DeleteAfterPrintCheckBox.IsChecked = job.DeleteAfterPrint;

            if (job.OutputMode == WatchJobOutputMode.Image)
            {
                ImageOutputRadio.IsChecked = true;
            }
            else
            {
                PrinterOutputRadio.IsChecked = true;
            }

            ImageOutputFolderTextBox.Text = job.ImageOutput.OutputFolder;
            ImageJpegRadio.IsChecked = job.ImageOutput.Format == ImageExportFormat.Jpeg;
            // Both radios are set explicitly, so any format other than Jpeg shows as PNG.
            ImagePngRadio.IsChecked = job.ImageOutput.Format != ImageExportFormat.Jpeg;
            // Invariant culture matches the DPI parse in TrySaveSelectedJobFromUi, so 150.5
            // round-trips as "150.5" whatever the user's decimal separator.
            ImageDpiTextBox.Text = job.ImageOutput.Dpi.ToString(CultureInfo.InvariantCulture);
            ImageJpegQualityTextBox.Text = job.ImageOutput.JpegQuality.ToString(CultureInfo.InvariantCulture);
            ImageFileNameTemplateTextBox.Text = job.ImageOutput.FileNameTemplate;

            // These run after the values are loaded because they narrow the blanket enabling
            // above: the processed folder is disabled when delete-after-print is on, and the
            // printer controls are disabled in image mode.
            UpdateAfterPrintUiState();
            UpdateOutputModeUiState();
            RefreshAvailableFieldsForSelectedJob();
            // Step selections are cleared so no editor for the previous job's step stays open; the
            // placeholders then replace the editor hosts' content.
            _selectedPreStep = null;
            _selectedPostStep = null;
            RefreshPreStepsList();
            RefreshPostStepsList();
            ShowPreStepPlaceholder();
            ShowPostStepPlaceholder();
        }

        private void RefreshAvailableFieldsForSelectedJob()
        {
            // Reads the *live* template path from the Template textbox (not job.TemplatePath,
            // which is only persisted to the job object when the user clicks OK), so editing
            // the path and immediately adding a step still picks up the right fields.
            var templatePath = _selectedJob == null ? null : TemplatePathTextBox.Text;
            _currentJobFields = TemplateFieldLookup.LoadFieldsForJob(templatePath, WorkingCopy);
            // Cleared before reassigning so the combo re-reads the new field list even if the
            // reference were the same.
            ImageFileNameFieldCombo.ItemsSource = null;
            ImageFileNameFieldCombo.ItemsSource = _currentJobFields;

            // Rebuild the currently-open step editor (if any) so it picks up these new
            // fields too, not just steps added later. (No-op if no step is selected yet.)
            if (_selectedPreStep != null)
            {
                PreStepEditorHost.Content = AutomationStepEditorFactory.Build(_selectedPreStep, AutomationStepPhase.Pre, _connectionSettings, _currentJobFields, RefreshPreStepsList);
            }
            if (_selectedPostStep != null)
            {
                PostStepEditorHost.Content = AutomationStepEditorFactory.Build(_selectedPostStep, AutomationStepPhase.Post, _connectionSettings, _currentJobFields, RefreshPostStepsList);
            }
        }

        /// <summary>
        /// Returns true with nothing to do when no job is selected. Otherwise all checks (Id, Name,
        /// relay endpoint uniqueness) run before any assignment, so a rejected save returns false
        /// and leaves the job exactly as it was; on success every form value is copied into the
        /// job.
        /// </summary>
        private bool TrySaveSelectedJobFromUi()
        {
            if (_selectedJob == null)
            {
                return true;
            }

            var id = JobIdTextBox.Text.Trim();
            var name = JobNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(id))
            {
                MessageBox.Show("Job Id is required.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Job Name is required.");
                return false;
            }

            // The "(None)" option carries a null EndpointId, which skips the uniqueness check and
            // clears the job's binding.
            var selectedRelayEndpointId = (RelayEndpointCombo.SelectedItem as RelayEndpointOption)?.EndpointId;
            if (selectedRelayEndpointId != null)
            {
                // Other jobs are excluded by reference rather than by Id, so the job being saved
                // never conflicts with itself even if two jobs share an Id.
                var alreadyAssigned = WorkingCopy.WatchJobs
                    .FirstOrDefault(x => !ReferenceEquals(x, _selectedJob) && x.RelayEndpointId == selectedRelayEndpointId);
                if (alreadyAssigned != null)
                {
                    MessageBox.Show("That Cloud Relay endpoint already feeds job '" + alreadyAssigned.Name + "'. Each endpoint can feed only one job.");
                    return false;
                }
            }

            _selectedJob.RelayEndpointId = selectedRelayEndpointId;
            _selectedJob.Enabled = JobEnabledCheckBox.IsChecked == true;
            _selectedJob.DryRun = DryRunCheckBox.IsChecked == true;
            _selectedJob.Id = id;
            _selectedJob.Name = name;
            _selectedJob.WatchFolder = WatchFolderTextBox.Text.Trim();
            // A blank pattern falls back to "*.csv", the same pattern AddJob_Click gives new jobs.
            _selectedJob.FilePattern = string.IsNullOrWhiteSpace(FilePatternTextBox.Text) ? "*.csv" : FilePatternTextBox.Text.Trim();
            // Normalize stores a blank printer name as null rather than an empty string.
            _selectedJob.DefaultPrinterName = Normalize(DefaultPrinterTextBox.Text);
            _selectedJob.TemplatePath = TemplatePathTextBox.Text.Trim();
            _selectedJob.ProcessedFolder = ProcessedFolderTextBox.Text.Trim();
            _selectedJob.ErrorFolder = ErrorFolderTextBox.Text.Trim();
            _selectedJob.DeleteAfterPrint = DeleteAfterPrintCheckBox.IsChecked == true;
            _selectedJob.OutputMode = ImageOutputRadio.IsChecked == true ? WatchJobOutputMode.Image : WatchJobOutputMode.Printer;

            _selectedJob.ImageOutput.OutputFolder = ImageOutputFolderTextBox.Text.Trim();
            _selectedJob.ImageOutput.Format = ImageJpegRadio.IsChecked == true ? ImageExportFormat.Jpeg : ImageExportFormat.Png;
            // Non-numeric or non-positive input falls back to 300: "abc" and "0" both give 300,
            // while "150.5" gives 150.5.
            _selectedJob.ImageOutput.Dpi = double.TryParse(ImageDpiTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var dpi) && dpi > 0
                ? dpi
                : 300;
            // Non-numeric input or values outside 1 to 100 fall back to 90: "101" gives 90, "75"
            // gives 75.
            _selectedJob.ImageOutput.JpegQuality = int.TryParse(ImageJpegQualityTextBox.Text, out var quality) && quality is >= 1 and <= 100
                ? quality
                : 90;
            _selectedJob.ImageOutput.FileNameTemplate = ImageFileNameTemplateTextBox.Text.Trim();

            // Rebinds the list so a changed Name shows at once.
            RefreshJobsList();
            return true;
        }

        /// <summary>
        /// Saves the current job first so its edits aren't lost; if validation fails, no job is
        /// added.
        /// </summary>
        private void AddJob_Click(object sender, RoutedEventArgs e)
        {
            if (!TrySaveSelectedJobFromUi())
            {
                return;
            }

            // The Id is a new GUID in "N" format, 32 hex digits with no hyphens; both step lists
            // start empty so the step Add buttons have a list to add to.
            var job = new WatchFolderJob
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "New Automation Job",
                Enabled = true,
                FilePattern = "*.csv",
                PrePrintSteps = new List<AutomationStepDefinition>(),
                PostPrintSteps = new List<AutomationStepDefinition>()
            };

            WorkingCopy.WatchJobs.Add(job);
            RefreshJobsList();
            // Setting the selection raises SelectionChanged, which loads the new job into the
            // form.
            JobsListBox.SelectedItem = job;
        }

        private void DuplicateJob_Click(object sender, RoutedEventArgs e)
        {
            if (!TrySaveSelectedJobFromUi())
            {
                return;
            }

            if (_selectedJob == null)
            {
                return;
            }

            // Clone copies through JSON, so the copy's step lists and image settings are separate
            // objects and editing one job's steps leaves the other's alone.
            var copy = Clone(_selectedJob);
            copy.Id = Guid.NewGuid().ToString("N");
            // For example "Orders" becomes "Orders copy".
            copy.Name = copy.Name + " copy";
            // A Cloud Relay endpoint maps to one job at a time; the copy needs its own,
            // so it doesn't steal the original job's endpoint binding.
            copy.RelayEndpointId = null;
            WorkingCopy.WatchJobs.Add(copy);
            RefreshJobsList();
            JobsListBox.SelectedItem = copy;
        }

        /// <summary>
        /// Unlike add and duplicate, removal doesn't save the form first, since that job's edits
        /// are being discarded.
        /// </summary>
        private void RemoveJob_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null)
            {
                return;
            }

            if (MessageBox.Show(
                    "Remove automation job '" + _selectedJob.Name + "'?",
                    "Remove Job",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            WorkingCopy.WatchJobs.Remove(_selectedJob);
            // Cleared before rebinding so a SelectionChanged raised by the rebind does not try to
            // save the form into the removed job.
            _selectedJob = null;
            RefreshJobsList();

            // With jobs left, selecting index 0 loads the first through SelectionChanged; with
            // none, no selection change fires, so the form is reset directly.
            if (WorkingCopy.WatchJobs.Count > 0)
            {
                JobsListBox.SelectedIndex = 0;
            }
            else
            {
                LoadSelectedJobToUi();
            }
        }

        /// <summary>
        /// The processed folder applies only when the source file is kept, so it is disabled once
        /// delete-after-print is ticked.
        /// </summary>
        private void UpdateAfterPrintUiState()
        {
            var deleteAfterPrint = DeleteAfterPrintCheckBox.IsChecked == true;
            ProcessedFolderTextBox.IsEnabled = _selectedJob != null && !deleteAfterPrint;
        }

        private void DeleteAfterPrintCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateAfterPrintUiState();
        }

        private void UpdateOutputModeUiState()
        {
            // Guard for Checked handlers that fire while InitializeComponent is still building the
            // window, before this element's field is assigned.
            if (ImageOutputPanel == null)
            {
                return;
            }

            var imageMode = ImageOutputRadio.IsChecked == true;
            ImageOutputPanel.IsEnabled = _selectedJob != null && imageMode;
            DefaultPrinterTextBox.IsEnabled = _selectedJob != null && !imageMode;
            SelectDefaultPrinterButton.IsEnabled = _selectedJob != null && !imageMode;
        }

        private void OutputMode_Changed(object sender, RoutedEventArgs e)
        {
            UpdateOutputModeUiState();
        }

        private void ImageFormat_Changed(object sender, RoutedEventArgs e)
        {
            // Same guard as in UpdateOutputModeUiState; the quality box is enabled only for JPEG.
            if (ImageJpegQualityTextBox == null)
            {
                return;
            }

            ImageJpegQualityTextBox.IsEnabled = ImageJpegRadio.IsChecked == true;
        }

        /// <summary>
        /// Inserts "{Key}" at the caret without replacing any selected text. For key "Sku" with the
        /// caret at 4 in "lbl_", the text becomes "lbl_{Sku}" and the caret moves to 9, just after
        /// the token.
        /// </summary>
        private void InsertImageFileNameField_Click(object sender, RoutedEventArgs e)
        {
            if (ImageFileNameFieldCombo.SelectedItem is not DesignerSidebarChip chip || string.IsNullOrWhiteSpace(chip.Key))
            {
                return;
            }

            var token = "{" + chip.Key + "}";
            var box = ImageFileNameTemplateTextBox;
            var caret = box.SelectionStart;
            box.Text = box.Text.Insert(caret, token);
            box.SelectionStart = caret + token.Length;
            box.Focus();
        }

        private void SelectDefaultPrinter_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();
            // Only a confirmed dialog replaces the name; cancelling keeps whatever is typed.
            if (dialog.ShowDialog() == true)
            {
                DefaultPrinterTextBox.Text = dialog.PrintQueue.FullName;
            }
        }

        private void BrowseTemplate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Label Template (*.json)|*.json|All files (*.*)|*.*",
                Title = "Select Label Template"
            };

            // Opens in the current template's folder when that file exists; otherwise the dialog's
            // own default folder is used.
            if (!string.IsNullOrWhiteSpace(TemplatePathTextBox.Text) && System.IO.File.Exists(TemplatePathTextBox.Text))
            {
                dialog.InitialDirectory = System.IO.Path.GetDirectoryName(TemplatePathTextBox.Text);
            }

            if (dialog.ShowDialog() == true)
            {
                TemplatePathTextBox.Text = dialog.FileName;
                // Refreshed here because setting Text in code does not move focus, so
                // TemplatePathTextBox_LostFocus would not run.
                RefreshAvailableFieldsForSelectedJob();
            }
        }

        private void TemplatePathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Picking a new template changes which fields are available to steps (the
            // FieldPickers, and the editors' key list/lookup dropdowns), so refresh
            // immediately rather than waiting for the next job selection change.
            RefreshAvailableFieldsForSelectedJob();
        }

        /// <summary>
        /// Green text when the listener is enabled, grey when it is disabled.
        /// </summary>
        private void RefreshApiStatus()
        {
            var listener = WorkingCopy.ApiListener;
            ApiStatusTextBlock.Text = listener.Enabled
                ? $"API Listener: Enabled ({listener.BindMode}) — {listener.Url}"
                : "API Listener: Disabled";
            ApiStatusTextBlock.Foreground = listener.Enabled
                ? new SolidColorBrush(Color.FromRgb(140, 200, 140))
                : new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }

        private void ConfigureApi_Click(object sender, RoutedEventArgs e)
        {
            // The wizard starts from the current listener settings; only an OK result replaces
            // them with its WorkingCopy, so Cancel keeps the existing listener.
            var wizard = new ApiEndpointWizardWindow(WorkingCopy.ApiListener)
            {
                Owner = this
            };

            if (wizard.ShowDialog() != true)
            {
                return;
            }

            WorkingCopy.ApiListener = wizard.WorkingCopy;
            RefreshApiStatus();
        }

        /// <summary>
        /// async void because it is an event handler. The endpoint reload at the end runs whether
        /// the wizard was accepted or cancelled.
        /// </summary>
        private async void CloudRelay_Click(object sender, RoutedEventArgs e)
        {
            // Preserve typing in the right-hand panel before switching to another window.
            if (!TrySaveSelectedJobFromUi())
            {
                return;
            }

            // The wizard gets the job list and the current, not yet saved, state of the Automation
            // Enabled checkbox.
            var wizard = new CloudRelayWindow(
                WorkingCopy.Relay,
                WorkingCopy.WatchJobs,
                AutomationEnabledCheckBox.IsChecked == true)
            {
                Owner = this
            };

            if (wizard.ShowDialog() == true)
            {
                WorkingCopy.Relay = wizard.WorkingCopy;
            }

            // Pairing (if it changed) may have added a brand-new endpoint - refresh the dropdown.
            await LoadRelayEndpointsAsync();
        }

        /// <summary>
        /// Populates the dropdown twice: first with no endpoints and a checking status, then with
        /// the loaded result. The current selection is carried through both via
        /// CurrentRelayEndpointSelection. Status precedence is a credential error, then no
        /// credential (not paired), then the fetch result.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRelayEndpointsAsync()
        {
            _relayEndpoints = null;
            _relayEndpointsStatus = "Checking Cloud Relay...";
            PopulateRelayEndpointCombo(CurrentRelayEndpointSelection());

            var (credential, tokenError) = CloudRelayWindow.TryLoadCredential();
            if (tokenError != null)
            {
                _relayEndpointsStatus = tokenError;
            }
            else if (credential == null)
            {
                _relayEndpointsStatus = "This installation isn't paired with the Cloud Relay. Use Cloud Relay... above to connect it.";
            }
            else
            {
                var (endpoints, error) = await CloudRelayWindow.FetchEndpointsAsync();
                // Endpoints are stored as returned even when an error is reported; the error only
                // changes the status text.
                _relayEndpoints = endpoints;
                _relayEndpointsStatus = error != null
                    ? "Couldn't load endpoints from the Cloud Relay: " + error
                    : "Print jobs sent to this endpoint are processed by this job. They're delivered by the Automation Service, which must be running.";
            }

            PopulateRelayEndpointCombo(CurrentRelayEndpointSelection());
        }

        /// <summary>
        /// Prefers the dropdown's current pick, which may be unsaved, over the job's stored
        /// endpoint, so a choice not yet saved survives repopulation.
        /// </summary>
        private Guid? CurrentRelayEndpointSelection()
        {
            var option = RelayEndpointCombo.SelectedItem as RelayEndpointOption;
            return option != null ? option.EndpointId : _selectedJob?.RelayEndpointId;
        }

        /// <summary>
        /// Rebuilds the options each time: "(None)" first, then one entry per loaded endpoint
        /// showing its name, formatted TTL and " - disabled" when inactive.
        /// </summary>
        private void PopulateRelayEndpointCombo(Guid? selectedId)
        {
            var options = new List<RelayEndpointOption>
            {
                new RelayEndpointOption(null, "(None)")
            };

            foreach (var endpoint in _relayEndpoints ?? new List<Relay.RelayEndpointInfo>())
            {
                var disabledNote = endpoint.IsActive ? "" : " - disabled";
                options.Add(new RelayEndpointOption(endpoint.EndpointId, $"{endpoint.Name}  (expires after {CloudRelayWindow.FormatTtl(endpoint.TtlMinutes)}{disabledNote})"));
            }

            // Keep a previously-selected endpoint visible even if it's no longer in the loaded
            // list (e.g. the cloud is temporarily unreachable, or its details couldn't be fetched).
            if (selectedId != null && options.All(x => x.EndpointId != selectedId))
            {
                // The label tells apart an endpoint list that never loaded (_relayEndpoints null)
                // from a loaded list that lacks this id.
                var label = _relayEndpoints == null ? $"Endpoint {selectedId} (details unavailable)" : $"Endpoint {selectedId} (not found on your relay account)";
                options.Add(new RelayEndpointOption(selectedId, label));
            }

            RelayEndpointCombo.ItemsSource = options;
            // First cannot throw: a null id matches "(None)", and any other id is either in the
            // loaded list or was added just above. The match must be an instance from this list,
            // since the combo compares items by reference.
            RelayEndpointCombo.SelectedItem = options.First(x => x.EndpointId == selectedId);
            UpdateRelayEndpointHint();
        }

        private void UpdateRelayEndpointHint()
        {
            // Guard for selection and checkbox events that fire during InitializeComponent before
            // these fields are assigned.
            if (RelayEndpointHintTextBlock == null || RelayEndpointCombo == null || AutomationEnabledCheckBox == null)
            {
                return;
            }

            // A real endpoint picked while Automation Enabled is unchecked shows an orange
            // warning; "(None)" or a checked box shows the load status in grey.
            if (RelayEndpointCombo.SelectedItem is RelayEndpointOption option && option.EndpointId != null && AutomationEnabledCheckBox.IsChecked != true)
            {
                RelayEndpointHintTextBlock.Text = "⚠ \"Automation Enabled\" (top of this window) is off, so print jobs sent to this endpoint won't be picked up; they'll expire at the relay. Turn it on to deliver them.";
                RelayEndpointHintTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(230, 150, 90));
            }
            else
            {
                RelayEndpointHintTextBlock.Text = _relayEndpointsStatus;
                RelayEndpointHintTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            }
        }

        private void RelayEndpointCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRelayEndpointHint();
        }

        private void AutomationEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateRelayEndpointHint();
        }

        /// <summary>
        /// When this job's list is already the ItemsSource, Items.Refresh re-reads item text in
        /// place, for example after an editor calls this method back. Otherwise the list is rebound
        /// to the newly selected job's steps.
        /// </summary>
        private void RefreshPreStepsList()
        {
            if (_selectedJob == null)
            {
                PreStepsListBox.ItemsSource = null;
                return;
            }

            if (ReferenceEquals(PreStepsListBox.ItemsSource, _selectedJob.PrePrintSteps))
            {
                PreStepsListBox.Items.Refresh();
            }
            else
            {
                PreStepsListBox.ItemsSource = _selectedJob.PrePrintSteps;
            }
        }

        private void ShowPreStepPlaceholder()
        {
            PreStepEditorHost.Content = new TextBlock
            {
                Text = "Select a step on the left, or click Add to create one.",
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private void PreStepsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each new selection builds a fresh editor with the current template fields and a
            // callback that refreshes this list.
            _selectedPreStep = PreStepsListBox.SelectedItem as AutomationStepDefinition;
            if (_selectedPreStep == null)
            {
                ShowPreStepPlaceholder();
                return;
            }

            PreStepEditorHost.Content = AutomationStepEditorFactory.Build(_selectedPreStep, AutomationStepPhase.Pre, _connectionSettings, _currentJobFields, RefreshPreStepsList);
        }

        /// <summary>
        /// A new step gets only the Type of the chosen catalog option. Selecting it afterwards
        /// opens its editor through PreStepsListBox_SelectionChanged.
        /// </summary>
        private void AddPreStep_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null)
            {
                return;
            }

            if (AddPreStepTypeCombo.SelectedItem is not AutomationStepTypeOption option)
            {
                return;
            }

            var step = new AutomationStepDefinition { Type = option.Type };
            _selectedJob.PrePrintSteps.Add(step);
            RefreshPreStepsList();
            PreStepsListBox.SelectedItem = step;
        }

        private void RemovePreStep_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPreStep == null)
            {
                return;
            }

            // Removed straight from the job's list without confirmation; the editor host falls
            // back to the placeholder.
            _selectedJob.PrePrintSteps.Remove(_selectedPreStep);
            _selectedPreStep = null;
            RefreshPreStepsList();
            ShowPreStepPlaceholder();
        }

        private void MovePreStepUp_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPreStep == null)
            {
                return;
            }

            // A delta of -1 swaps the step with the one above it; at the top of the list nothing
            // changes.
            MoveInList(_selectedJob.PrePrintSteps, _selectedPreStep, -1);
            RefreshPreStepsList();
        }

        private void MovePreStepDown_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPreStep == null)
            {
                return;
            }

            // A delta of +1 swaps the step with the one below it; at the bottom of the list
            // nothing changes.
            MoveInList(_selectedJob.PrePrintSteps, _selectedPreStep, 1);
            RefreshPreStepsList();
        }

        /// <summary>
        /// Mirrors RefreshPreStepsList for the job's PostPrintSteps.
        /// </summary>
        private void RefreshPostStepsList()
        {
            if (_selectedJob == null)
            {
                PostStepsListBox.ItemsSource = null;
                return;
            }

            if (ReferenceEquals(PostStepsListBox.ItemsSource, _selectedJob.PostPrintSteps))
            {
                PostStepsListBox.Items.Refresh();
            }
            else
            {
                PostStepsListBox.ItemsSource = _selectedJob.PostPrintSteps;
            }
        }

        private void ShowPostStepPlaceholder()
        {
            PostStepEditorHost.Content = new TextBlock
            {
                Text = "Select a step on the left, or click Add to create one.",
                Foreground = new SolidColorBrush(Color.FromRgb(128, 128, 128)),
                TextWrapping = TextWrapping.Wrap
            };
        }

        private void PostStepsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedPostStep = PostStepsListBox.SelectedItem as AutomationStepDefinition;
            if (_selectedPostStep == null)
            {
                ShowPostStepPlaceholder();
                return;
            }

            // Same as the pre-step editor, but built for the Post phase and refreshing the
            // post-step list.
            PostStepEditorHost.Content = AutomationStepEditorFactory.Build(_selectedPostStep, AutomationStepPhase.Post, _connectionSettings, _currentJobFields, RefreshPostStepsList);
        }

        private void AddPostStep_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null)
            {
                return;
            }

            if (AddPostStepTypeCombo.SelectedItem is not AutomationStepTypeOption option)
            {
                return;
            }

            // A new post step gets only its Type; selecting it opens its editor through
            // PostStepsListBox_SelectionChanged.
            var step = new AutomationStepDefinition { Type = option.Type };
            _selectedJob.PostPrintSteps.Add(step);
            RefreshPostStepsList();
            PostStepsListBox.SelectedItem = step;
        }

        private void RemovePostStep_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPostStep == null)
            {
                return;
            }

            _selectedJob.PostPrintSteps.Remove(_selectedPostStep);
            _selectedPostStep = null;
            RefreshPostStepsList();
            ShowPostStepPlaceholder();
        }

        private void MovePostStepUp_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPostStep == null)
            {
                return;
            }

            MoveInList(_selectedJob.PostPrintSteps, _selectedPostStep, -1);
            RefreshPostStepsList();
        }

        private void MovePostStepDown_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedJob == null || _selectedPostStep == null)
            {
                return;
            }

            MoveInList(_selectedJob.PostPrintSteps, _selectedPostStep, 1);
            RefreshPostStepsList();
        }

        /// <summary>
        /// Swaps the item with the one delta places away; an item not in the list or a move past
        /// either end is ignored. Example: with [A, B, C], moving B by -1 gives [B, A, C]; moving C
        /// by +1 targets index 3, which equals Count, so nothing changes.
        /// </summary>
        private static void MoveInList<T>(List<T> list, T item, int delta)
        {
            var index = list.IndexOf(item);
            var target = index + delta;
            if (index < 0 || target < 0 || target >= list.Count)
            {
                return;
            }

            (list[index], list[target]) = (list[target], list[index]);
        }

        /// <summary>
        /// The job form is saved first, and the window stays open if validation fails; the global
        /// Enabled flag is copied from its checkbox only here.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!TrySaveSelectedJobFromUi())
            {
                return;
            }

            WorkingCopy.Enabled = AutomationEnabledCheckBox.IsChecked == true;
            DialogResult = true;
            Close();
        }

        // --- First-run tour ---

        private void TakeTour_Click(object sender, RoutedEventArgs e)
        {
            // Starts the tour on request even if it was dismissed before; the dismissal flags are
            // passed through to TourOverlay.
            TourOverlay.Start(BuildTourSteps(), _appSettings.AutomationSettingsTourDismissed, _appSettings.ToursDismissedGlobally);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs concurrently with the tour below.
            _ = LoadRelayEndpointsAsync();

            // Opt-out changes are written to the app settings and saved at once, independent of
            // whether this window ends with OK or Cancel.
            TourOverlay.OptOutChanged += optedOut =>
            {
                _appSettings.AutomationSettingsTourDismissed = optedOut;
                _saveAppSettings();
            };
            TourOverlay.GlobalOptOutChanged += optedOut =>
            {
                _appSettings.ToursDismissedGlobally = optedOut;
                _saveAppSettings();
            };

            // Auto-starts only when neither the global flag nor this window's own tour flag has
            // been set.
            if (!_appSettings.ToursDismissedGlobally && !_appSettings.AutomationSettingsTourDismissed)
            {
                TourOverlay.Start(BuildTourSteps(), _appSettings.AutomationSettingsTourDismissed, _appSettings.ToursDismissedGlobally);
            }
        }

        /// <summary>
        /// Each step's OnEnter sets up the window so its target exists and is visible: it ensures a
        /// job, switches tabs and opens a demo step. Jobs and steps added this way are real entries
        /// in WorkingCopy and are kept if the user presses OK.
        /// </summary>
        private List<TourStep> BuildTourSteps()
        {
            return new List<TourStep>
            {
                new TourStep
                {
                    // Entering this first step ensures a job is selected, so later steps that
                    // highlight the job panels have content to show.
                    Title = "Automation Settings",
                    Body = "This window configures unattended automation: watch folders, what happens to each row before and after printing, and the REST API listener. Let's walk through the basics.",
                    OnEnter = EnsureDemoJobForTour,
                    ShowOptOutCheckbox = true
                },
                new TourStep
                {
                    Title = "Automation Jobs",
                    Body = "Each job here watches its own folder, uses its own template, and can have completely different steps. You can have as many as you need.",
                    GetTarget = () => JobsListPanel
                },
                new TourStep
                {
                    Title = "General Settings",
                    Body = "Watch folder, file pattern, template, default printer, and what happens to the source file after it prints all live on this tab.",
                    GetTarget = () => GeneralTabContent,
                    OnEnter = () => SettingsTabControl.SelectedIndex = 0
                },
                new TourStep
                {
                    Title = "Pre-Print Steps",
                    Body = "Steps here run before printing, in order - things like looking up data from SQL or an API, transforming fields, or picking a printer based on the row's data.",
                    GetTarget = () => PreStepsPanel,
                    OnEnter = () => SettingsTabControl.SelectedIndex = 1
                },
                new TourStep
                {
                    Title = "The Step Editor",
                    Body = "Selecting a step shows a structured editor for it here, instead of raw JSON. Notice the highlighted box at the top of each step's editor - it explains exactly what that step type does and when to use it.",
                    GetTarget = () => PreStepEditorHost,
                    OnEnter = AddDemoStepForTour
                },
                new TourStep
                {
                    Title = "Post-Print Steps",
                    Body = "Steps here run after a successful print - logging what happened, or notifying another system, for example.",
                    GetTarget = () => PostStepsPanel,
                    OnEnter = () => SettingsTabControl.SelectedIndex = 2
                },
                new TourStep
                {
                    Title = "The API Endpoint",
                    Body = "LabelEngine can also receive print jobs directly over HTTP instead of watching a folder - this button configures that listener.",
                    GetTarget = () => ConfigureApiButton
                },
                new TourStep
                {
                    Title = "That's the Basics",
                    Body = "Jobs, general settings, and pre/post-print steps. You can restart this tour anytime with the \"Take a Tour\" button up top."
                }
            };
        }

        /// <summary>
        /// With no jobs, reuses AddJob_Click to create and select one; with jobs but no selection,
        /// it selects the first.
        /// </summary>
        private void EnsureDemoJobForTour()
        {
            if (WorkingCopy.WatchJobs.Count == 0)
            {
                AddJob_Click(this, new RoutedEventArgs());
            }
            else if (_selectedJob == null)
            {
                JobsListBox.SelectedIndex = 0;
            }
        }

        private void AddDemoStepForTour()
        {
            if (_selectedJob == null)
            {
                return;
            }

            // Only add a step if this job doesn't already have one - don't keep piling up new
            // demo steps every time the user revisits this tour.
            if (_selectedJob.PrePrintSteps.Count > 0)
            {
                PreStepsListBox.SelectedItem = _selectedJob.PrePrintSteps[0];
                return;
            }

            // The demo step is added to the job's pre-print list and selected, so its editor
            // appears under the tour's highlight.
            var step = new AutomationStepDefinition { Type = "HttpGet", Name = "Example Lookup" };
            _selectedJob.PrePrintSteps.Add(step);
            RefreshPreStepsList();
            PreStepsListBox.SelectedItem = step;
        }

        /// <summary>
        /// Blank or whitespace input gives null, and anything else is trimmed: "  " gives null, "
        /// Printer1 " gives "Printer1".
        /// </summary>
        private static string? Normalize(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Deep copy by serializing and deserializing with _jsonOptions, so any state the
        /// serializer doesn't write is missing from the copy. A null source serializes to "null",
        /// deserializes to null and throws here.
        /// </summary>
        private T Clone<T>(T source)
        {
            var json = JsonSerializer.Serialize(source, _jsonOptions);
            var clone = JsonSerializer.Deserialize<T>(json, _jsonOptions);
            if (clone == null)
            {
                throw new InvalidOperationException("Clone failed.");
            }
            return clone;
        }

        // Used to populate the relay endpoint dropdown (Automation Settings window) and to bind
        // a job straight to one of those endpoints.
        private sealed class RelayEndpointOption
        {
            /// <summary>
            /// The "(None)" option is built with a null EndpointId, which TrySaveSelectedJobFromUi
            /// stores as the job having no endpoint.
            /// </summary>
            public RelayEndpointOption(Guid? endpointId, string display)
            {
                EndpointId = endpointId;
                Display = display;
            }

            public Guid? EndpointId { get; }
            public string Display { get; }
        }
    }
}
