/*
 * Loads CSV headers into the label designer and builds the sidebar field chips, along with their
 * context menus. A CSV path arrives from a drag-and-drop or a file dialog and goes to
 * LoadCsvHeaders. That method reads the header row through ReadHeaders, stores the path and
 * headers, redraws the header chips and the drop zone, loads a preview row and rebuilds the
 * sidebar. Each sidebar chip gets its colours, icon, badge and tooltip from its source and type.
 * Its context menu sends edit and delete actions to handlers that change _dataFields,
 * _customFields or the current template, then rebuild the chips, refresh the preview and mark the
 * template changed.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using CsvHelper;
using CsvHelper.Configuration;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.Import;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using System.Printing;
using Image = System.Windows.Controls.Image;

namespace LabelEngine
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes the selected text element's own foreground colour by setting its hex to null,
        /// then passes the swatch a null hex with Black as the colour argument.
        /// </summary>
        private void ForegroundColorClear_Click(object sender, RoutedEventArgs e)
        {
            // The type pattern fails for a null selection and for any element that is not a
            // TextElement, so in those cases nothing changes.
            if (_selectedCanvasElement is not TextElement textElement)
                return;

            textElement.ForegroundColorHex = null;

            UpdateColorSwatch(
                PropForegroundColorButton,
                null,
                System.Windows.Media.Colors.Black);

            // Re-renders the preview so the canvas reflects the cleared colour straight away, not
            // only on the next refresh.
            RefreshPreview();
        }

        /// <summary>
        /// Works like the foreground clear, but for the background. The swatch receives Transparent
        /// instead of Black.
        /// </summary>
        private void BackgroundColorClear_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCanvasElement is not TextElement textElement)
                return;

            textElement.BackgroundColorHex = null;

            UpdateColorSwatch(
                PropBackgroundColorButton,
                null,
                System.Windows.Media.Colors.Transparent);

            RefreshPreview();
        }

        /// <summary>
        /// Works like the background clear, but clears the border colour hex. The swatch also
        /// receives Transparent.
        /// </summary>
        private void BorderColorClear_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCanvasElement is not TextElement textElement)
                return;

            textElement.BorderColorHex = null;

            UpdateColorSwatch(
                PropBorderColorButton,
                null,
                System.Windows.Media.Colors.Transparent);

            RefreshPreview();
        }

        /// <summary>
        /// Sets the drop zone's message and its look. isValid picks a LimeGreen outline over Gray,
        /// and isDragOver picks the lighter RGB 50 fill over RGB 31. For example, DragEnter passes
        /// (false, true), which gives a gray outline on the lighter fill. A successful load passes
        /// (true, false), which gives a green outline on the dark fill.
        /// </summary>
        private void SetDropZoneState(string message, bool isValid, bool isDragOver = false)
        {
            CsvDropText.Text = message;

            // Only the first Rectangle and the first Border among the zone's direct children are
            // styled. If either is missing, its step is skipped without error.
            var border = CsvDropZone.Children
                .OfType<System.Windows.Shapes.Rectangle>()
                .FirstOrDefault();

            var innerBorder = CsvDropZone.Children
                .OfType<Border>()
                .FirstOrDefault();

            if (border != null)
            {
                border.Stroke = isValid
                    ? System.Windows.Media.Brushes.LimeGreen
                    : System.Windows.Media.Brushes.Gray;
            }

            if (innerBorder != null)
            {
                // A new brush is made on every call; none is cached or shared.
                innerBorder.Background = isDragOver
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 50))
                    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 31, 31));
            }
        }

        /// <summary>
        /// Clearing first means a second CSV replaces the previous chips instead of adding to them.
        /// Duplicate header names each get their own chip.
        /// </summary>
        private void ShowHeaderChips(IEnumerable<string> headers)
        {
            CsvHeaderChipsPanel.Children.Clear();

            foreach (var header in headers)
            {
                CsvHeaderChipsPanel.Children.Add(CreateCsvHeaderChip(header));
            }
        }

        /// <summary>
        /// Reads only the header row. Fields are trimmed, malformed quoting and missing fields are
        /// ignored, and the invariant culture is used. Every failure throws, so LoadCsvHeaders can
        /// show one error path.
        /// </summary>
        private string[] ReadHeaders(string path)
        {
            using var reader = new StreamReader(path);

            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                BadDataFound = null,
                MissingFieldFound = null,
                DetectColumnCountChanges = false,
                TrimOptions = TrimOptions.Trim
            };

            using var csv = new CsvReader(reader, config);

            // CsvHelper needs Read to load the first record before ReadHeader can parse it. An
            // empty file fails here.
            if (!csv.Read())
                throw new InvalidOperationException("CSV does not contain a readable header row.");

            if (!csv.ReadHeader())
                throw new InvalidOperationException("CSV does not contain a readable header row.");

            // Blank header cells are dropped, so the count can be smaller than the column count.
            // For example, "Name, ,Qty" gives ["Name","Qty"], and the status text reports 2
            // headers.
            var headers = csv.HeaderRecord?
                .Select(x => (x ?? "").Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

            if (headers == null || headers.Length == 0)
                throw new InvalidOperationException("Header row was empty.");

            return headers;
        }

        /// <summary>
        /// Validates and loads a CSV, then reports either outcome in the drop zone and never lets
        /// the exception escape. The file must exist and end in ".csv" in any letter case. For
        /// example, "DATA.CSV" passes and "data.txt" is rejected with "Please select a .csv".
        /// </summary>
        private void LoadCsvHeaders(string path)
        {
            try
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("File not found.", path);

                if (!path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Please select a .csv");

                // The fields below are assigned only after ReadHeaders succeeds, so a bad file
                // never overwrites them with partial data.
                var headers = ReadHeaders(path);

                _currentCsvPath = path;
                _currentCsvHeaders = headers.ToList();
                ShowHeaderChips(headers);
                // The count shown is the length after blank headers are filtered. For example,
                // "Loaded: orders.csv (3 headers)".
                SetDropZoneState($"Loaded: {System.IO.Path.GetFileName(path)} ({headers.Length} headers)", true);

                // Runs after the path and headers are stored. Preview failures are swallowed
                // inside, so they cannot turn a valid header load into the error message below.
                UpdatePreviewRowFromCsv(path);
                RebuildSidebarChips();
            }
            catch (Exception ex)
            {
                // On failure the header chips and the stored path are cleared. The message shown
                // is the exception text after "Invalid CSV: ".
                CsvHeaderChipsPanel.Children.Clear();
                _currentCsvPath = null;
                SetDropZoneState("Invalid CSV: " + ex.Message, false);
            }
        }
        
        /// <summary>
        /// Loads the first CSV data row into the preview. It does nothing when no template is open.
        /// It creates the QR renderer and GS1 builder if either is null, because
        /// LabelPreview.SetData takes both.
        /// </summary>
        private void UpdatePreviewRowFromCsv(string path)
        {
            if (_currentTemplate == null)
                return;

            if (_qrRenderer == null || _gs1Builder == null)
                EnsurePreviewInfrastructure();

            try
            {
                var rows = ReadLabelRowsFromCsv(path);

                // If the CSV has only a header, the earlier _previewRow stays in place and the
                // preview is not reset.
                if (rows.Count == 0)
                    return;

                _previewRow = rows[0];

                // Stamps the row with the current local time in round-trip "O" format. This
                // happens before ApplyCustomFieldsToRow, so the row passed there already holds the
                // stamp.
                _previewRow.Fields["_LabelEngine.PrintDateTimeStamp"] = DateTime.Now.ToString("O");
                ApplyCustomFieldsToRow(_previewRow);

                LabelPreview.SetData(
                    _currentTemplate,
                    _previewRow,
                    _qrRenderer,
                    _gs1Builder);
            }
            catch
            {
                // Do not disrupt CSV validation if preview refresh fails
            }
        }
        
        /// <summary>
        /// Any file drop is accepted while hovering. The extension is checked only later, in
        /// LoadCsvHeaders. Marking the event handled stops it from going on to parent elements.
        /// </summary>
        private void CsvDropZone_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                SetDropZoneState("Release to load CSV", false, isDragOver: true);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Restores the idle prompt with a gray outline and the dark fill.
        /// </summary>
        private void CsvDropZone_DragLeave(object sender, DragEventArgs e)
        {
            SetDropZoneState("Drop CSV here or click to browse", false);
            e.Handled = true;
        }

        /// <summary>
        /// Only the first dropped file is used, and any others are ignored. LoadCsvHeaders always
        /// sets a new drop-zone state, which replaces the drag-over look.
        /// </summary>
        private void CsvDropZone_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            // The payload is cast to string[], and a null array or an empty first entry returns
            // without changing anything.
            var files = (string[])e.Data.GetData(DataFormats.FileDrop);
            var path = files?.FirstOrDefault();

            if (string.IsNullOrWhiteSpace(path))
                return;

            LoadCsvHeaders(path);
        }

        /// <summary>
        /// The "All files" filter lets a non-CSV be chosen. That file is then rejected by the
        /// extension check in LoadCsvHeaders.
        /// </summary>
        private void CsvDropZone_Click(object sender, MouseButtonEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadCsvHeaders(dialog.FileName);
            }
        }

        
        /// <summary>
        /// The new field is added to _customFields, and the sidebar is rebuilt, before its
        /// configuration opens.
        /// </summary>
        private void AddCustomTextChip()
        {
            var field = new CustomField();

            _customFields.Add(field);

            RebuildSidebarChips();
            MarkTemplateChanged();

            OpenCustomFieldConfig(field);
        }
        
        /// <summary>
        /// Builds one chip as a rounded Border that holds a three-column grid: an icon, a label,
        /// and an optional badge. Tag holds the chip for the mouse handlers. The label uses
        /// DisplayName, or Key when DisplayName is blank, and is cut with an ellipsis past 120
        /// pixels.
        /// </summary>
        private Border CreateSidebarChip(DesignerSidebarChip chip)
        {
            var displayText = string.IsNullOrWhiteSpace(chip.DisplayName)
                ? chip.Key
                : chip.DisplayName;

            var bubble = new Border
            {
                Background = GetChipBackground(chip),
                BorderBrush = GetChipBorder(chip),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = chip,
                ToolTip = BuildChipToolTip(chip)
            };

            var grid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new TextBlock
            {
                Text = GetChipIcon(chip),
                Foreground = System.Windows.Media.Brushes.White,
                Opacity = 0.8,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };

            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var label = new TextBlock
            {
                Text = displayText,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 120
            };

            Grid.SetColumn(label, 1);
            grid.Children.Add(label);

            // The badge column stays empty when there is no badge text, as with QR definitions and
            // unknown sources.
            var badgeText = GetChipBadge(chip);
            if (!string.IsNullOrWhiteSpace(badgeText))
            {
                var badge = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 62)),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = badgeText,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 210, 210)),
                        FontSize = 10
                    }
                };

                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }

            bubble.Child = grid;

            // The same three mouse handlers are attached to every chip. They identify the chip
            // through Tag.
            bubble.MouseLeftButtonDown += SidebarChip_MouseLeftButtonDown;
            bubble.MouseMove += SidebarChip_MouseMove;
            bubble.MouseLeftButtonUp += SidebarChip_MouseLeftButtonUp;

            // The menu is built once, when the chip is created, so it shows the chip's values as
            // they were at that point.
            bubble.ContextMenu = BuildChipContextMenu(chip);

            return bubble;
        }
        
        /// <summary>
        /// Background shade by source. Unknown sources share the CSV header colour.
        /// </summary>
        private static System.Windows.Media.Brush GetChipBackground(DesignerSidebarChip chip)
        {
            return chip.Source switch
            {
                DesignerSidebarChipSource.CsvHeader => new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48)),
                DesignerSidebarChipSource.UserDataField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 52, 64)),
                DesignerSidebarChipSource.AutomationMappedField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(54, 47, 62)),
                DesignerSidebarChipSource.CustomField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 48, 38)),
                DesignerSidebarChipSource.QrDefinition => new SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 45, 88)),
                _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(45, 45, 48))
            };
        }

        /// <summary>
        /// Border shade by source, with the same fallback as the background.
        /// </summary>
        private static System.Windows.Media.Brush GetChipBorder(DesignerSidebarChip chip)
        {
            return chip.Source switch
            {
                DesignerSidebarChipSource.CsvHeader => new SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 90, 95)),
                DesignerSidebarChipSource.UserDataField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 115, 145)),
                DesignerSidebarChipSource.AutomationMappedField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(115, 90, 140)),
                DesignerSidebarChipSource.CustomField => new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 110, 75)),
                DesignerSidebarChipSource.QrDefinition => new SolidColorBrush(System.Windows.Media.Color.FromRgb(130, 105, 180)),
                _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 90, 95))
            };
        }

        /// <summary>
        /// The icon depends on ChipType, not Source. DataField and any other type share the same
        /// arrow glyph.
        /// </summary>
        private static string GetChipIcon(DesignerSidebarChip chip)
        {
            return chip.ChipType switch
            {
                DesignerSidebarChipType.QrElement => "QR",
                DesignerSidebarChipType.CustomField => "ƒ",
                DesignerSidebarChipType.DataField => "↕",
                _ => "↕"
            };
        }

        /// <summary>
        /// Short badge text by source. QR definitions and unknown sources return null, so no badge
        /// is drawn.
        /// </summary>
        private static string? GetChipBadge(DesignerSidebarChip chip)
        {
            return chip.Source switch
            {
                DesignerSidebarChipSource.CsvHeader => "CSV",
                DesignerSidebarChipSource.UserDataField => "DATA",
                DesignerSidebarChipSource.AutomationMappedField => "AUTO",
                DesignerSidebarChipSource.CustomField => "GEN",
                DesignerSidebarChipSource.QrDefinition => null,
                _ => null
            };
        }

        /// <summary>
        /// Builds a four-line tooltip. When SourceDetail is empty, the last line is empty too. The
        /// automation label here reads "Automation-Mapped Field", while GetSourceDisplayName gives
        /// "Automation Map".
        /// </summary>
        private static string BuildChipToolTip(DesignerSidebarChip chip)
        {
            var sourceName = chip.Source switch
            {
                DesignerSidebarChipSource.CsvHeader => "CSV Header",
                DesignerSidebarChipSource.UserDataField => "User Data Field",
                DesignerSidebarChipSource.AutomationMappedField => "Automation-Mapped Field",
                DesignerSidebarChipSource.CustomField => "Custom / Generated Field",
                DesignerSidebarChipSource.QrDefinition => "QR Definition",
                _ => "Field"
            };

            return $"Name: {chip.DisplayName}\n" +
                   $"Key: {chip.Key}\n" +
                   $"Source: {sourceName}\n" +
                   $"{chip.SourceDetail}";
        }
        
        /// <summary>
        /// Builds the menu as disabled info rows, then a separator, then the actions for that
        /// source. A source with no case below gets only the info rows and the separator.
        /// </summary>
        private ContextMenu BuildChipContextMenu(DesignerSidebarChip chip)
        {
            var menu = new ContextMenu();

            // ---------------------------------------------------------
            // Shared info rows (shown for every chip type)
            // ---------------------------------------------------------
            menu.Items.Add(new MenuItem
            {
                Header = "Source: " + GetSourceDisplayName(chip.Source),
                IsEnabled = false
            });

            menu.Items.Add(new MenuItem
            {
                Header = $"Key: {chip.Key}",
                IsEnabled = false
            });

            // The detail row is added only when SourceDetail has visible text, unlike the tooltip,
            // which always includes it.
            if (!string.IsNullOrWhiteSpace(chip.SourceDetail))
            {
                menu.Items.Add(new MenuItem
                {
                    Header = chip.SourceDetail,
                    IsEnabled = false
                });
            }

            menu.Items.Add(new Separator());

            // ---------------------------------------------------------
            // Source-specific actions — One block per type
            // ---------------------------------------------------------
            switch (chip.Source)
            {
                // DataField — edit and delete
                case DesignerSidebarChipSource.UserDataField:
                    menu.Items.Add(BuildMenuItem("Edit Data Field",
                        () => EditDataFieldChip(chip)));

                    menu.Items.Add(BuildMenuItem("Delete Data Field",
                        () => DeleteDataFieldChip(chip)));
                    break;

                // CsvHeader — managed externally, show disabled notice
                case DesignerSidebarChipSource.CsvHeader:
                    menu.Items.Add(BuildDisabledMenuItem(
                        "CSV fields come from the loaded CSV."));
                    break;

                // AutomationMap — show notice + optional save-as-DataField only
                case DesignerSidebarChipSource.AutomationMappedField:
                    menu.Items.Add(BuildDisabledMenuItem(
                        "Automation fields come from SQL/API step maps."));

                    menu.Items.Add(BuildMenuItem("Add as Saved Data Field",
                        () => SaveAutomationFieldAsDataField(chip)));
                    break;

                // CustomField — edit and delete
                case DesignerSidebarChipSource.CustomField:
                    menu.Items.Add(BuildMenuItem("Edit Custom Field",
                        () => EditCustomFieldChip(chip)));

                    menu.Items.Add(BuildMenuItem("Delete Custom Field",
                        () => DeleteCustomFieldChip(chip)));
                    break;

                // QrDefinition — edit and delete
                case DesignerSidebarChipSource.QrDefinition:
                    menu.Items.Add(BuildMenuItem("Edit QR",
                        () => EditQrChip(chip)));

                    menu.Items.Add(BuildMenuItem("Delete QR",
                        () => DeleteQrChip(chip)));
                    break;
            }

            return menu;

        }
        
        private static string GetSourceDisplayName(DesignerSidebarChipSource source)
        {
            return source switch
            {
                DesignerSidebarChipSource.CsvHeader => "CSV Header",
                DesignerSidebarChipSource.UserDataField => "User Data Field",
                DesignerSidebarChipSource.AutomationMappedField => "Automation Map",
                DesignerSidebarChipSource.CustomField => "Custom / Generated Field",
                DesignerSidebarChipSource.QrDefinition => "QR Definition",
                _ => "Unknown"
            };
        }
        
        /// <summary>
        /// The lambda captures action, so each click runs the delegate it was built with, along
        /// with the chip that delegate closed over.
        /// </summary>
        private static MenuItem BuildMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }
        
        /// <summary>
        /// Informational entry: shown greyed out, and it does nothing when clicked.
        /// </summary>
        private static MenuItem BuildDisabledMenuItem(string header)
        {
            return new MenuItem { Header = header, IsEnabled = false };
        }

        /// <summary>
        /// Deletes a saved data field and every text element bound to it. Both matches ignore
        /// letter case. For example, deleting "SKU" while two text elements use "sku" shows a count
        /// of 2 and removes both. With no template open, the count is 0 and only the field is
        /// removed.
        /// </summary>
        private void DeleteDataFieldChip(DesignerSidebarChip chip)
        {
            var field = _dataFields.FirstOrDefault(x =>
                string.Equals(x.Key, chip.Key, StringComparison.OrdinalIgnoreCase));

            if (field == null)
                return;

            var usageCount = _currentTemplate?.Text.Count(x =>
                string.Equals(
                    x.FieldKey,
                    chip.Key,
                    StringComparison.OrdinalIgnoreCase)) ?? 0;

            var warning = usageCount > 0
                ? $"Delete data field '{chip.DisplayName}'?\n\n" +
                  $"This field is used by {usageCount} text element(s) on the canvas - they will be deleted too."
                : $"Delete data field '{chip.DisplayName}'?";

            var result = MessageBox.Show(
                warning,
                "Delete Data Field",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Anything other than Yes cancels the deletion, including closing the dialog.
            if (result != MessageBoxResult.Yes)
                return;

            _dataFields.Remove(field);

            _currentTemplate?.Text.RemoveAll(x =>
                string.Equals(
                    x.FieldKey,
                    chip.Key,
                    StringComparison.OrdinalIgnoreCase));

            RebuildSidebarChips();
            RefreshPreview();
            MarkTemplateChanged();
        }
        
        /// <summary>
        /// Copies an automation-mapped chip into _dataFields. A key that already exists in any
        /// letter case is refused. A missing sample becomes the key in brackets, so "Lot" gets
        /// "[Lot]". The preview is not refreshed here.
        /// </summary>
        private void SaveAutomationFieldAsDataField(DesignerSidebarChip chip)
        {
            if (_dataFields.Any(x => string.Equals(x.Key, chip.Key, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("'" + chip.Key + "' is already saved as a data field.");
                return;
            }

            _dataFields.Add(new DataFieldDefinition
            {
                Key = chip.Key,
                DisplayName = chip.DisplayName,
                SampleValue = chip.SampleValue ?? "[" + chip.Key + "]"
            });

            RebuildSidebarChips();
            MarkTemplateChanged();
        }

        /// <summary>
        /// Edits a data field through a dialog on a separate working copy. The original changes
        /// only after the dialog returns true and the new key clashes with no other field. On a
        /// clash nothing is applied.
        /// </summary>
        private void EditDataFieldChip(DesignerSidebarChip chip)
        {
            var field = _dataFields.FirstOrDefault(x =>
                string.Equals(x.Key, chip.Key, StringComparison.OrdinalIgnoreCase));

            if (field == null)
                return;

            var oldKey = field.Key;

            var window = new DataFieldEditorWindow(field)
            {
                Owner = Window.GetWindow(this)
            };

            if (window.ShowDialog() != true)
                return;

            var updated = window.WorkingCopy;

            // The field being edited is left out of the clash check, so keeping its own key is
            // allowed.
            var duplicate = _dataFields.Any(x =>
                x != field &&
                string.Equals(x.Key, updated.Key, StringComparison.OrdinalIgnoreCase));

            if (duplicate)
            {
                MessageBox.Show($"A data field named '{updated.Key}' already exists.");
                return;
            }

            field.Key = updated.Key;
            field.DisplayName = updated.DisplayName;
            field.SampleValue = updated.SampleValue;

            // The relink prompt appears only when the key changed beyond letter case. For example,
            // "sku" to "SKU" gives no prompt, and bound elements keep "sku".
            if (_currentTemplate != null &&
                !string.Equals(oldKey, field.Key, StringComparison.OrdinalIgnoreCase))
            {
                var result = MessageBox.Show(
                    $"Update existing canvas elements from '{oldKey}' to '{field.Key}'?",
                    "Update Canvas Elements",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    foreach (var text in _currentTemplate.Text.Where(x =>
                                 string.Equals(x.FieldKey, oldKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Relinked elements take both the new key and the new display name.
                        text.FieldKey = field.Key;
                        text.FieldName = field.DisplayName;
                    }
                }
            }

            RebuildSidebarChips();
            RefreshPreview();
            MarkTemplateChanged();
        }
        
        /// <summary>
        /// The chip wrappers below return without doing anything when the chip holds no matching
        /// object reference.
        /// </summary>
        private void EditCustomFieldChip(DesignerSidebarChip chip)
        {
            if (chip.CustomField == null)
                return;

            OpenCustomFieldConfig(chip.CustomField);
        }

        private void DeleteCustomFieldChip(DesignerSidebarChip chip)
        {
            if (chip.CustomField == null)
                return;

            DeleteCustomField(chip.CustomField);
        }

        private void EditQrChip(DesignerSidebarChip chip)
        {
            if (chip.QrDefinition == null)
                return;

            OpenQrFieldConfig(chip.QrDefinition);
        }

        private void DeleteQrChip(DesignerSidebarChip chip)
        {
            if (chip.QrDefinition == null)
                return;

            DeleteQrDefinition(chip.QrDefinition);
        }
    }

    
}
