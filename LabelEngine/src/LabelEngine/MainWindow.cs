/*
 * Drives part of the label designer window: a guided tour, the update check, the CSV mapping and
 * QR chip dialogs, canvas sizing and zoom, and the properties panel for the selected canvas
 * element. Most methods share window state: _currentTemplate, the selected element, the sidebar
 * chip list and the _isPopulatingProperties guard. Edits follow one path: a text box, check box or
 * combo change calls ApplyElementPropertyChanges, which parses and clamps the values, writes them
 * onto the element and calls RefreshPreview. Filling the panel sets the guard first, so the change
 * handlers fired while it is filled write nothing back.
 */
using CsvHelper;
using CsvHelper.Configuration;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.App.Licensing;
using JalbeTra.LabelEngine.App.Updates;
using JalbeTra.LabelEngine.Barcodes;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.Import;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using DataObject = System.Windows.DataObject;
using DataTable = System.Data.DataTable;
using DataView = System.Data.DataView;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.IO.Path;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Windows.Point;
using TextElement = JalbeTra.LabelEngine.Core.TextElement;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace LabelEngine
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Steps are listed in the order they run, and later steps depend on earlier ones: the CSV
        /// step loads the columns that the next step points at, and "Placing a Field" places one of
        /// those columns. GetTarget is a delegate, so the control is looked up each time it is
        /// called rather than when this list is built. Steps without GetTarget have no control to
        /// point at.
        /// </summary>
        private List<TourStep> BuildTourSteps()
        {
            return
            [
                new TourStep
                {
                    // The first step resets the designer by calling the New Template handler
                    // directly with a fresh RoutedEventArgs. It is the only step that offers the
                    // opt-out checkbox.
                    Title = "Welcome to LabelEngine",
                    Body = "Let's walk through building a simple label. This starts a new, blank template so we have a clean slate to work with.",
                    OnEnter = () => NewTemplate_Click(this, new RoutedEventArgs()),
                    ShowOptOutCheckbox = true
                },
                new TourStep
                {
                    Title = "The Canvas",
                    Body = "This is your label - a true-to-size preview of exactly what will print.",
                    GetTarget = () => CanvasHostBorder
                },
                new TourStep
                {
                    Title = "Data Fields",
                    Body = "Data fields are values that come from somewhere else - a CSV file, an API, a database, or an automation step - filled in per label at print time. Click \"+ Data\" to define one by hand.",
                    GetTarget = () => AddDataFieldButton
                },
                new TourStep
                {
                    Title = "Dropping in a CSV",
                    Body = "You can also just drop a CSV file here to instantly pull in its columns as fields. Let's simulate that now.",
                    GetTarget = () => CsvDropZone,
                    OnEnter = LoadSampleCsvForTour
                },
                new TourStep
                {
                    Title = "CSV Columns",
                    Body = "These are the columns from that CSV, ready to drag onto the canvas.",
                    GetTarget = () => CsvHeaderChipsPanel
                },
                new TourStep
                {
                    Title = "Placing a Field",
                    Body = "Here's a field placed on the canvas and selected. Its position, size, font, alignment, and styling all live in this panel.",
                    GetTarget = () => ElementPropertiesPanel,
                    OnEnter = PlaceFirstCsvFieldForTour
                },
                new TourStep
                {
                    Title = "Saving and Printing",
                    Body = "When you're happy with a template, save it under File > Save, and print it under File > Print.",
                    GetTarget = () => FileMenuItem
                },
                new TourStep
                {
                    Title = "That's the Basics",
                    Body = "Templates, data fields, and canvas editing. Automation, QR codes, and print setup are worth exploring next - you can restart this tour anytime from Help > Take a Tour."
                }
            ];
        }

        /// <summary>
        /// Writes a fixed sample file to the user's temp folder, overwriting any earlier copy with
        /// the same name, then passes its path to LoadCsvHeaders. The tour therefore works without
        /// the user supplying a CSV.
        /// </summary>
        private void LoadSampleCsvForTour()
        {
            var path = Path.Combine(Path.GetTempPath(), "LabelEngineTourSample.csv");
            // A header row with three columns and one data row, with CRLF line endings.
            File.WriteAllText(path, "PartNumber,Description,Qty\r\nWIDGET-100,Blue Widget,25\r\n");
            LoadCsvHeaders(path);
        }

        /// <summary>
        /// Uses the first sidebar chip of type CsvField, which after the previous step should come
        /// from the sample CSV. If no such chip exists, it returns quietly and places nothing.
        /// </summary>
        private void PlaceFirstCsvFieldForTour()
        {
            var firstCsvField = _sidebarChips.FirstOrDefault(c => c.ChipType == DesignerSidebarChipType.CsvField);
            if (firstCsvField == null)
            {
                return;
            }

            // The field is placed first and then selected by its key, so the selection finds the
            // newly placed element.
            LabelPreview.PlaceFieldOnCanvas(firstCsvField, 0.3, 0.3);
            LabelPreview.SelectByFieldKey(firstCsvField.Key);
        }

        /// <summary>
        /// An async void click handler. Any exception from the check is stored rather than
        /// rethrown, so it never escapes into the dispatcher. The outcome is reported only after
        /// the wait cursor has been cleared.
        /// </summary>
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            UpdateCheckResult? result = null;
            Exception? error = null;
            try
            {
                result = await UpdateCheckService.CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                // Runs on both success and failure, so the wait cursor never stays on behind a
                // message box.
                Mouse.OverrideCursor = null;
            }

            if (error != null)
            {
                MessageBox.Show("Could not check for updates: " + error.Message, "Check for Updates");
                return;
            }

            // A null result with no error means no newer version was found.
            if (result == null)
            {
                MessageBox.Show("You're running the latest version (" + AppVersionInfo.DisplayVersion + ").", "Check for Updates");
                return;
            }

            var window = new UpdateAvailableWindow(result)
            {
                Owner = this
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Mappings are edited against the headers of the loaded CSV, so the dialog is refused
        /// while none are loaded. The dialog works on its own copy. _csvMappings is replaced only
        /// when the dialog returns true, so Cancel leaves the current mappings untouched.
        /// </summary>
        private void CsvMappings_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCsvHeaders.Count == 0)
            {
                MessageBox.Show("Load a CSV first so mappings can use its headers.");
                return;
            }
            var dlg = new CsvMappingsWindow(_csvMappings, _currentCsvHeaders) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _csvMappings = dlg.WorkingCopy;
            }
        }

        /// <summary>
        /// Every chip except QR elements, so the QR editor is never offered another QR as a payload
        /// source.
        /// </summary>
        private List<DesignerSidebarChip> GetAvailableFieldsForQr()
        {
            return _sidebarChips
                .Where(c => c.ChipType != DesignerSidebarChipType.QrElement)
                .ToList();
        }

        /// <summary>
        /// Builds the menu fresh on each click and anchors it to the clicked button. A sender that
        /// is not a Button is ignored.
        /// </summary>
        private void AddSidebarChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            var menu = new ContextMenu();

            var textItem = new MenuItem { Header = "Text Field" };
            textItem.Click += (_, _) => AddCustomTextChip();
            menu.Items.Add(textItem);

            var qrItem = new MenuItem { Header = "QR Element" };
            qrItem.Click += (_, _) => AddQrChip();
            menu.Items.Add(qrItem);

            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Creates a resolver with the system clock and writes each custom field's value into
        /// row.Fields under the field's Id, replacing any existing entry with that key. Because the
        /// row is updated as the loop runs, later fields are resolved against a row that already
        /// holds the values of earlier ones.
        /// </summary>
        private void ApplyCustomFieldsToRow(LabelRow row)
        {
            var resolver = new CustomFieldValueResolver(new SystemClock());
            foreach (var field in _customFields)
            {
                row.Fields[field.Id] = resolver.Resolve(field, row);
            }
        }

        /// <summary>
        /// Each row goes through ApplyCustomFieldsToRow, which builds a new resolver on every call.
        /// </summary>
        private void ApplyCustomFieldsToRows(IEnumerable<LabelRow> rows)
        {
            foreach (var row in rows)
            {
                ApplyCustomFieldsToRow(row);
            }
        }

        /// <summary>
        /// The Id uses the "N" format: 32 hex digits with no hyphens. It is set here and never
        /// taken from the dialog, so it stays fixed through editing.
        /// </summary>
        private void AddQrChip()
        {
            var definition = new QrDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                DisplayName = "QR",
                PayloadMode = QrPayloadMode.Gs1ElementString,
                PayloadParts = []
            };

            // Rebuilding first means the list of available fields reflects the current CSV and
            // custom fields before the editor opens.
            RebuildSidebarChips();
            var availableFields = GetAvailableFieldsForQr();

            var dlg = new QrFieldEditorWindow(definition, availableFields) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // Only these five properties are copied back from the dialog's working copy. If
                // the dialog is cancelled, the definition is discarded and nothing is added.
                definition.DisplayName = dlg.WorkingCopy.DisplayName;
                definition.Symbology = dlg.WorkingCopy.Symbology;
                definition.PayloadMode = dlg.WorkingCopy.PayloadMode;
                definition.PayloadParts = dlg.WorkingCopy.PayloadParts;
                definition.PlainTextTemplate = dlg.WorkingCopy.PlainTextTemplate;

                // The definition is added before the rebuild, so the new chip appears in the
                // sidebar. The template is then marked as changed.
                _sidebarQrDefinitions.Add(definition);
                RebuildSidebarChips();
                MarkTemplateChanged();
            }
        }

        /// <summary>
        /// Editing a sidebar QR goes through OpenQrFieldConfig using only the definition.
        /// </summary>
        private void OpenSidebarQrEditor(QrDefinition qr, Border chip)
        {
            OpenQrFieldConfig(qr);
        }

        /// <summary>
        /// Starts a drag only while the left button is held. The payload is the chip's
        /// DesignerSidebarChip, offered as a copy. DragDrop.DoDragDrop does not return until the
        /// drop finishes or is cancelled.
        /// </summary>
        private void StartSidebarChipDrag(Border chip, DesignerSidebarChip data, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            DragDrop.DoDragDrop(chip, data, DragDropEffects.Copy);
        }

        /// <summary>
        /// Leaving a size box commits both dimensions together.
        /// </summary>
        private void CanvasSize_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyCanvasSizeChanges();
        }

        /// <summary>
        /// Enter commits as well. The handler then clears keyboard focus and marks the key as
        /// handled, so the key is not processed further.
        /// </summary>
        private void CanvasSize_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyCanvasSizeChanges();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// "0.##" drops trailing zeros: 4.0 shows as "4" and 2.5 as "2.5".
        /// </summary>
        private void RefreshCanvasSize()
        {
            if (_currentTemplate == null)
            {
                return;
            }
            CanvasWidthTextBox.Text = _currentTemplate.WidthIn.ToString("0.##");
            CanvasHeightTextBox.Text = _currentTemplate.HeightIn.ToString("0.##");
        }

        /// <summary>
        /// Any missing designer state, or text that does not parse in the current culture, abandons
        /// the whole change and leaves the template as it was. Each dimension has a floor of 0.5:
        /// an entry of 0.2 becomes 0.5. Elements are then pulled back inside the new bounds before
        /// the preview is redrawn.
        /// </summary>
        private void ApplyCanvasSizeChanges()
        {
            if (_currentTemplate == null || _previewRow == null|| _qrRenderer == null || _gs1Builder == null)
            {
                return;
            }
            if (!double.TryParse(CanvasWidthTextBox.Text, out var width))
            {
                return;
            }
            if (!double.TryParse(CanvasHeightTextBox.Text, out var height))
            {
                return;
            }
            width = Math.Max(0.5, width);
            height = Math.Max(0.5, height);
            _currentTemplate.WidthIn = width;
            _currentTemplate.HeightIn = height;
            ClampElementsToCanvas(_currentTemplate);
            RefreshPreview();
        }

        /// <summary>
        /// Only positions move; sizes are never changed. Each coordinate is limited to the canvas
        /// size minus the element size, then floored at 0. Example: on a 4 in wide canvas, a 1.5 in
        /// wide text at x 3 becomes min(3, 2.5) = 2.5. An element wider than the canvas gets a
        /// negative limit, so it ends at 0.
        /// </summary>
        private void ClampElementsToCanvas(Templates template)
        {
            foreach (var text in template.Text)
            {
                text.XIn = Math.Max(0, Math.Min(text.XIn, template.WidthIn - text.WidthIn));
                text.YIn = Math.Max(0, Math.Min(text.YIn, template.HeightIn - text.HeightIn));
            }
            if (template.QrCodes != null)
            {
                foreach (var qr in template.QrCodes)
                {
                    // A Code 128 is HeightIn tall, as drawn; other symbols are SizeIn square.
                    var heightIn = ResolveSidebarQrDefinition(qr.DefinitionId) is { Symbology: BarcodeSymbology.Code128 }
                        ? qr.HeightIn
                        : qr.SizeIn;
                    // Width always uses SizeIn. Only the height depends on the symbology resolved
                    // above.
                    qr.XIn = Math.Max(0, Math.Min(qr.XIn, template.WidthIn - qr.SizeIn));
                    qr.YIn = Math.Max(0, Math.Min(qr.YIn, template.HeightIn - heightIn));
                }
            }
        }

        /// <summary>
        /// The zoom buttons and Ctrl+wheel only set the slider's value. The transform itself is
        /// updated here, through ApplyZoom, when the slider reports the change.
        /// </summary>
        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ApplyZoom(e.NewValue);
        }

        /// <summary>
        /// The null check covers calls made before these named elements exist. "0%" multiplies by
        /// 100, so a scale of 1.25 shows as "125%".
        /// </summary>
        private void ApplyZoom(double scale)
        {
            if (CanvasZoomTransform == null || ZoomPercentText == null)
            {
                return;
            }
            CanvasZoomTransform.ScaleX = scale;
            CanvasZoomTransform.ScaleY = scale;
            ZoomPercentText.Text = scale.ToString("0%");
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each click adds 0.1, capped at the slider's Maximum.
            ZoomSlider.Value = Math.Min(ZoomSlider.Maximum, ZoomSlider.Value + 0.1);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Each click subtracts 0.1, floored at the slider's Minimum.
            ZoomSlider.Value = Math.Max(ZoomSlider.Minimum, ZoomSlider.Value - 0.1);
        }

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            ZoomSlider.Value = 1.0;
        }

        // Ctrl+scroll-wheel zooms.
        private void CanvasHostBorder_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+wheel is ignored and the event
            // scrolls normally.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }
            // Only the direction of Delta is used. A wheel event changes the zoom by 0.1 however
            // far the wheel turned.
            var delta = e.Delta > 0 ? 0.1 : -0.1;
            ZoomSlider.Value = Math.Clamp(ZoomSlider.Value + delta, ZoomSlider.Minimum, ZoomSlider.Maximum);
            // Handling the preview event stops the normal wheel scroll, so the canvas does not
            // also scroll.
            e.Handled = true;
        }

        private void LabelPreview_SelectedElementChanged(object? obj)
        {
            // Switching selection should flush any in-flight edits to the previously
            // selected element (e.g. typing in the X field, then clicking another element)
            // without requiring a click away from the property panel first.
            if (_selectedCanvasElement != obj)
            {
                // This runs while _selectedCanvasElement still refers to the old element, so the
                // panel's values are written to it before the field is reassigned and the panel is
                // refilled. Reversing these steps would write the old values onto the new element.
                ApplyElementPropertyChanges();
            }

            _selectedCanvasElement = obj;
            PopulateElementProperties(obj);
            UpdateSelectedChipHighlight();
        }

        private void PopulateElementProperties(object? obj)
        {
            // The guard is cleared in the finally block, so an exception while filling the panel
            // cannot leave edits blocked.
            _isPopulatingProperties = true;
            try
            {
                SetPropertyPanelVisibility(obj);

                // With nothing selected, every box and combo is blanked, and each swatch shows its
                // default colour.
                if (obj == null)
                {
                    SelectedElementTypeText.Text = "No element selected";
                    PropXTextBox.Text = "";
                    PropYTextBox.Text = "";
                    PropWidthTextBox.Text = "";
                    PropHeightTextBox.Text = "";
                    PropBoldCheckBox.IsChecked = false;
                    PropWrapCheckBox.IsChecked = false;
                    PropMinFontTextBox.Text = "";
                    PropMaxFontTextBox.Text = "";
                    PropHAlignComboBox.SelectedItem = null;
                    PropVAlignComboBox.SelectedItem = null;
                    PropFontFamilyComboBox.SelectedItem = null;
                    PropRotationComboBox.SelectedItem = null;
                    PropBorderThicknessTextBox.Text = "";
                    UpdateColorSwatch(PropForegroundColorButton, null, Colors.Black);
                    UpdateColorSwatch(PropBackgroundColorButton, null, Colors.Transparent);
                    UpdateColorSwatch(PropBorderColorButton, null, Colors.Transparent);
                    return;
                }

                if (obj is TextElement text)
                {
                    // Shows FieldName, or FieldKey when no name is set.
                    SelectedElementTypeText.Text = $"Text: {text.FieldName ?? text.FieldKey}";
                    // Positions and sizes show up to three decimals; font sizes and border
                    // thickness show up to two.
                    PropXTextBox.Text = text.XIn.ToString("0.###");
                    PropYTextBox.Text = text.YIn.ToString("0.###");
                    PropWidthTextBox.Text = text.WidthIn.ToString("0.###");
                    PropHeightTextBox.Text = text.HeightIn.ToString("0.###");
                    PropBoldCheckBox.IsChecked = text.Bold;
                    PropWrapCheckBox.IsChecked = text.WordWrap;
                    PropMinFontTextBox.Text = text.MinFontSizePt.ToString("0.##");
                    PropMaxFontTextBox.Text = text.MaxFontSizePt.ToString("0.##");
                    PropHAlignComboBox.SelectedItem = text.HAlignment;
                    PropVAlignComboBox.SelectedItem = text.VAlignment;
                    // A text with no font family shows "Arial" in the combo.
                    PropFontFamilyComboBox.SelectedItem = text.FontFamilyName ?? "Arial";
                    PropRotationComboBox.SelectedItem = text.RotationDegrees;
                    PropBorderThicknessTextBox.Text = text.BorderThicknessPt.ToString("0.##");
                    UpdateColorSwatch(PropForegroundColorButton, text.ForegroundColorHex, Colors.Black);
                    UpdateColorSwatch(PropBackgroundColorButton, text.BackgroundColorHex, Colors.Transparent);
                    UpdateColorSwatch(PropBorderColorButton, text.BorderColorHex, Colors.Transparent);
                }
                else if (obj is QrElement qr)
                {
                    // A definition with Code128 symbology is shown as a barcode with its own
                    // height. Any other symbology, or a definition that cannot be resolved, is
                    // treated as a square QR whose height equals SizeIn.
                    var isBarcode = ResolveSidebarQrDefinition(qr.DefinitionId) is { Symbology: BarcodeSymbology.Code128 };
                    SelectedElementTypeText.Text = isBarcode ? "Barcode" : "QR";
                    PropXTextBox.Text = qr.XIn.ToString("0.###");
                    PropYTextBox.Text = qr.YIn.ToString("0.###");
                    PropWidthTextBox.Text = qr.SizeIn.ToString("0.###");
                    PropHeightTextBox.Text = (isBarcode ? qr.HeightIn : qr.SizeIn).ToString("0.###");
                    // The text-only controls are reset for a QR or barcode, even though
                    // SetPropertyPanelVisibility has already hidden them.
                    PropBoldCheckBox.IsChecked = false;
                    PropWrapCheckBox.IsChecked = false;
                    PropMinFontTextBox.Text = "";
                    PropMaxFontTextBox.Text = "";
                    PropHAlignComboBox.SelectedItem = null;
                    PropVAlignComboBox.SelectedItem = null;
                    PropFontFamilyComboBox.SelectedItem = null;
                    PropRotationComboBox.SelectedItem = null;
                    PropBorderThicknessTextBox.Text = "";
                    UpdateColorSwatch(PropForegroundColorButton, null, Colors.Black);
                    UpdateColorSwatch(PropBackgroundColorButton, null, Colors.Transparent);
                    UpdateColorSwatch(PropBorderColorButton, null, Colors.Transparent);
                }
            }
            finally
            {
                _isPopulatingProperties = false;
            }
        }

        /// <summary>
        /// Returns without writing while the panel is being filled, while nothing is selected, or
        /// while designer state is missing. TryParse leaves 0 when it fails, and the floors below
        /// turn that 0 into a default: a blank X becomes 0, a blank width 0.1, and a blank minimum
        /// font 1.
        /// </summary>
        private void ApplyElementPropertyChanges()
        {
            if (_isPopulatingProperties)
            {
                return;
            }
            if (_selectedCanvasElement == null)
            {
                return;
            }
            if (_currentTemplate == null || _previewRow == null || _qrRenderer == null || _gs1Builder == null)
            {
                return;
            }

            double.TryParse(PropXTextBox.Text, out var x);
            double.TryParse(PropYTextBox.Text, out var y);
            double.TryParse(PropWidthTextBox.Text, out var width);
            double.TryParse(PropHeightTextBox.Text, out var height);
            double.TryParse(PropMinFontTextBox.Text, out var minFont);
            double.TryParse(PropMaxFontTextBox.Text, out var maxFont);
            double.TryParse(PropBorderThicknessTextBox.Text, out var borderThickness);

            switch (_selectedCanvasElement)
            {
                case TextElement text:
                    // Positions are only floored at zero here. They are not limited by the canvas
                    // size, as they are in ClampElementsToCanvas.
                    text.XIn = Math.Max(0, x);
                    text.YIn = Math.Max(0, y);
                    text.WidthIn = Math.Max(0.1, width);
                    text.HeightIn = Math.Max(0.1, height);
                    text.Bold = PropBoldCheckBox.IsChecked == true;
                    text.WordWrap = PropWrapCheckBox.IsChecked == true;
                    text.MinFontSizePt = Math.Max(1, minFont);
                    // The maximum font is raised to the minimum when it is lower. With a minimum
                    // of 8 and a maximum of 6, both end up at 8.
                    text.MaxFontSizePt = Math.Max(text.MinFontSizePt, maxFont);
                    text.BorderThicknessPt = Math.Max(0, borderThickness);
                    // Each combo is applied only when its selection has the expected type. A null
                    // selection keeps the element's current value. Colours are not set here; they
                    // are set through PickColor.
                    if (PropHAlignComboBox.SelectedItem is TextHorizontalAlignment hAlign)
                    {
                        text.HAlignment = hAlign;
                    }
                    if (PropVAlignComboBox.SelectedItem is TextVerticalAlignment vAlign)
                    {
                        text.VAlignment = vAlign;
                    }
                    if (PropFontFamilyComboBox.SelectedItem is string fontFamily)
                    {
                        text.FontFamilyName = fontFamily;
                    }
                    if (PropRotationComboBox.SelectedItem is int rotation)
                    {
                        text.RotationDegrees = rotation;
                    }
                    break;
                case QrElement qr:
                    qr.XIn = Math.Max(0, x);
                    qr.YIn = Math.Max(0, y);
                    // The width box maps to SizeIn. For a Code 128 the height box sets HeightIn,
                    // with a floor of 0.05. For any other symbol the height box is ignored,
                    // because the symbol stays square.
                    qr.SizeIn = Math.Max(0.1, width);
                    if (ResolveSidebarQrDefinition(qr.DefinitionId) is { Symbology: BarcodeSymbology.Code128 })
                    {
                        qr.HeightIn = Math.Max(0.05, height);
                    }
                    break;
            }

            RefreshPreview();
        }

        /// <summary>
        /// All four handlers below send every kind of control change to
        /// ApplyElementPropertyChanges. Its guard flag ignores the changes made while the panel is
        /// being filled.
        /// </summary>
        private void ElementProp_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyElementPropertyChanges();
        }

        private void ElementProp_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the edit, clears keyboard focus, and marks the key as handled.
            if (e.Key == Key.Enter)
            {
                ApplyElementPropertyChanges();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void ElementProp_CheckChanged(object sender, RoutedEventArgs e)
        {
            ApplyElementPropertyChanges();
        }

        private void ElementProp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyElementPropertyChanges();
        }

        /// <summary>
        /// Position and size rows show for any selected element. Font, alignment, bold, wrap and
        /// the style section show only for text elements.
        /// </summary>
        private void SetPropertyPanelVisibility(object? obj)
        {
            bool editable = obj != null;
            bool isText = obj is TextElement;
            PropXGrid.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            PropYGrid.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            PropWidthGrid.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            PropHeightGrid.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
            PropMinFontGrid.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            PropMaxFontGrid.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            PropHAlignGrid.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            PropVAlignGrid.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            PropBoldCheckBox.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            PropWrapCheckBox.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
            StyleSectionPanel.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A null hex uses the fallback directly. Otherwise the hex is parsed, and the fallback is
        /// used if parsing fails.
        /// </summary>
        private static void UpdateColorSwatch(Button button, string? hex, Color fallback)
        {
            var color = hex != null ? ParseHexColorOrDefault(hex, fallback) : fallback;
            button.Background = new SolidColorBrush(color);
        }

        /// <summary>
        /// ColorConverter accepts colour names as well as #RGB, #ARGB, #RRGGBB and #AARRGGBB
        /// strings. The three caught exception types fall through to the fallback; any other
        /// exception still propagates.
        /// </summary>
        private static Color ParseHexColorOrDefault(string hex, Color fallback)
        {
            try
            {
                if (ColorConverter.ConvertFromString(hex) is Color parsed)
                {
                    return parsed;
                }
            }
            catch (FormatException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            return fallback;
        }

        /// <summary>
        /// Writes two uppercase hex digits per channel and drops alpha: R 255, G 128, B 0 gives
        /// "#FF8000".
        /// </summary>
        private static string ToHex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Needs a text selection and the same designer state as the other edits. The WinForms
        /// dialog starts from the current colour or the fallback, with alpha dropped. Cancel
        /// changes nothing. On OK, the callback writes the hex onto the element, and the swatch and
        /// preview are updated. The using declaration disposes the dialog when the method exits.
        /// </summary>
        private void PickColor(Button swatchButton, string? currentHex, Color fallbackIfUnset, Action<string> onPicked)
        {
            if (_selectedCanvasElement == null || _currentTemplate == null || _previewRow == null|| _qrRenderer == null || _gs1Builder == null)
            {
                return;
            }

            // An unset colour is passed as an empty string rather than null, so the parse helper
            // always receives a string.
            var initial = ParseHexColorOrDefault(currentHex ?? string.Empty, fallbackIfUnset);
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(initial.R, initial.G, initial.B),
                FullOpen = true
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var hex = ToHex(dlg.Color);
            onPicked(hex);
            UpdateColorSwatch(swatchButton, hex, fallbackIfUnset);
            RefreshPreview();
        }

        /// <summary>
        /// Only text elements carry colours, so a QR selection ignores the click. The callback
        /// closes over this particular element, so the picked colour is written to it alone.
        /// </summary>
        private void ForegroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCanvasElement is not TextElement text)
            {
                return;
            }
            PickColor(PropForegroundColorButton, text.ForegroundColorHex, Colors.Black, hex => text.ForegroundColorHex = hex);
        }

        private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCanvasElement is not TextElement text)
            {
                return;
            }
            // An unset background opens the dialog at white, although PopulateElementProperties
            // shows an unset background as transparent.
            PickColor(PropBackgroundColorButton, text.BackgroundColorHex, Colors.White, hex => text.BackgroundColorHex = hex);
        }

        private void BorderColorButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCanvasElement is not TextElement text)
            {
                return;
            }
            // An unset border opens the dialog at black, although its swatch shows transparent
            // while unset.
            PickColor(PropBorderColorButton, text.BorderColorHex, Colors.Black, hex => text.BorderColorHex = hex);
        }
    }
}
