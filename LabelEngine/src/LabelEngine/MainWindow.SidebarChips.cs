/*
 * Keeps the designer sidebar's field and QR chips in step with the template. Deleting or editing a
 * custom field or QR definition updates the backing list, the matching chips, the canvas elements
 * bound by id, and the preview. It then redraws the chip panel. Chips are drawn as captioned
 * groups of WrapPanel borders, and the one matching the selected canvas element is highlighted.
 * `_highlightedChipBorder`, `_chipMouseDownPosition` and `_chipDragStarted` carry state between
 * the highlight and mouse handlers, so a press either starts a drag or, on release, selects placed
 * elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using JalbeTra.LabelEngine.Core;
using JalbeTra.LabelEngine.App;

namespace LabelEngine
{
    public partial class MainWindow : Window
    {
        // -----------------------------------------
        // Custom-field designer chip helpers
        // -----------------------------------------

        private void DeleteCustomField(CustomField field)
        {
            // The count only shapes the warning text; with no template loaded it is 0 and the
            // shorter prompt is shown.
            var usedCount = _currentTemplate?.Text.Count(x => x.FieldKey == field.Id) ?? 0;
            var message = usedCount > 0
                ? $"Delete custom field '{field.Name}'?\n\nThis field is used by {usedCount} text element(s) on the canvas - they will be deleted too."
                : $"Delete custom field '{field.Name}'?";

            var result = MessageBox.Show(
                message,
                "Delete Custom Field",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // No, or closing the box, returns before anything is changed.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The field is removed in three places, all matched by Id: the field list, its chips
            // and every text element bound to it. A field used by 3 text elements loses all 3.
            _customFields.Remove(field);
            _sidebarChips.RemoveAll(x => x.CustomField?.Id == field.Id);
            _currentTemplate?.Text.RemoveAll(x => x.FieldKey == field.Id);

            // Drops the preview row's value under this field's id so the refreshed preview no
            // longer carries it.
            if (_previewRow != null)
            {
                _previewRow.Fields.Remove(field.Id);
            }

            RebuildSidebarChips();
            RefreshPreview();
            MarkTemplateChanged();
        }

        private void OpenQrFieldConfig(QrDefinition qr)
        {
            // Chips are rebuilt before collecting the fields offered to the dialog, and again
            // after it closes with OK.
            RebuildSidebarChips();

            var available = GetAvailableFieldsForQr();

            var dialog = new QrFieldEditorWindow(qr, available)
            {
                Owner = this
            };

            // ShowDialog returns a nullable bool, so both false and null count as cancel and leave
            // the definition untouched.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The existing definition object is updated in place from the dialog's working copy,
            // so anything holding this instance sees the new values.
            qr.DisplayName      = dialog.WorkingCopy.DisplayName;
            qr.Symbology        = dialog.WorkingCopy.Symbology;
            qr.PayloadMode      = dialog.WorkingCopy.PayloadMode;
            qr.PayloadParts     = dialog.WorkingCopy.PayloadParts;
            qr.PlainTextTemplate = dialog.WorkingCopy.PlainTextTemplate;

            RebuildSidebarChips();
            RefreshPreview();
            MarkTemplateChanged();
        }

        private void DeleteQrDefinition(QrDefinition qr)
        {
            // Same pattern as custom-field deletion, but canvas QR elements are matched by
            // DefinitionId.
            var usedCount = _currentTemplate?.QrCodes.Count(x => x.DefinitionId == qr.Id) ?? 0;
            var message = usedCount > 0
                ? $"Delete QR definition '{qr.DisplayName}'?\n\nThis QR is used by {usedCount} QR element(s) on the canvas - they will be deleted too."
                : $"Delete QR definition '{qr.DisplayName}'?";

            var result = MessageBox.Show(
                message,
                "Delete QR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Removal hits the sidebar definitions, the chips and every placed QR element with
            // this id before the rebuild.
            _sidebarQrDefinitions.Remove(qr);
            _sidebarChips.RemoveAll(x => x.QrDefinition?.Id == qr.Id);
            _currentTemplate?.QrCodes.RemoveAll(x => x.DefinitionId == qr.Id);

            RebuildSidebarChips();
            RefreshPreview();
            MarkTemplateChanged();
        }

        private void OpenCustomFieldConfig(CustomField field)
        {
            var dialog = new CustomFieldEditorWindow(field)
            {
                Owner = this
            };

            // Edits are applied only on OK; the refresh steps after this block run either way.
            if (dialog.ShowDialog() == true)
            {
                // Apply changes
                field.Name = dialog.WorkingCopy.Name;
                field.FieldType = dialog.WorkingCopy.FieldType;
                field.DefaultValue = dialog.WorkingCopy.DefaultValue;
                field.DateTimeFormat = dialog.WorkingCopy.DateTimeFormat;

                // Update sidebar chip display names
                foreach (var chip in _sidebarChips.Where(x => x.CustomField?.Id == field.Id))
                {
                    chip.DisplayName = field.Name;
                    // A field without a default value shows its own name as the chip's sample.
                    chip.SampleValue = field.DefaultValue ?? field.Name;
                    chip.CustomField = field; // refresh link
                }

                // Update existing canvas text elements with new name
                if (_currentTemplate != null)
                {
                    // Text elements stay bound through FieldKey, which is the unchanged Id, so
                    // only their displayed FieldName needs updating after a rename.
                    foreach (var element in _currentTemplate.Text.Where(x => x.FieldKey == field.Id))
                    {
                        element.FieldName = field.Name;
                    }
                }
            }

            // Always refresh custom field defaults (even if cancel) so preview uses latest values
            if (_previewRow != null)
            {
                ApplyCustomFieldsToRow(_previewRow);
            }
            // This redraws from the existing chip list rather than rebuilding it, so the chip
            // names set above are what appear.
            RefreshSidebarChips();
            RefreshPreview();
        }

        private void AddAutomationMappedFieldSidebarChips()
        {
            // Without a saved template path no watch job can match this template, so no automation
            // chips are added.
            if (string.IsNullOrWhiteSpace(_currentTemplateDocumentPath)) return;

            // Keys are merged case-insensitively, so "Lot" and "lot" from different steps become
            // one chip.
            var keysFound = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Both paths are made absolute and compared ignoring case, so a relative job path can
            // still match this template.
            var templPath = Path.GetFullPath(_currentTemplateDocumentPath);

            foreach (var job in _automationSettings.WatchJobs)
            {
                if (string.IsNullOrWhiteSpace(job.TemplatePath) ||
                    !string.Equals(Path.GetFullPath(job.TemplatePath), templPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var step in job.PrePrintSteps.Concat(job.PostPrintSteps))
                {
                    foreach (var mapKey in step.Map.Keys)
                    {
                        if (!string.IsNullOrWhiteSpace(mapKey))
                        {
                            // Keys are trimmed before use. A later step mapping the same key
                            // overwrites the earlier source detail, so the chip names the last
                            // job/step seen.
                            keysFound[mapKey.Trim()] = $"Automation map: {job.Name} / {step.Name ?? step.Type}";
                        }
                    }
                }
            }

            foreach (var pair in keysFound)
            {
                // Each key becomes a data-field chip whose sample is the key in brackets, e.g.
                // "Lot" shows "[Lot]".
                AddSidebarChipIfMissing(new DesignerSidebarChip
                {
                    ChipType      = DesignerSidebarChipType.DataField,
                    Source        = DesignerSidebarChipSource.AutomationMappedField,
                    DisplayName   = pair.Key,
                    Key           = pair.Key,
                    SampleValue   = $"[{pair.Key}]",
                    SourceDetail  = pair.Value
                });
            }
        }

        private void RefreshSidebarChips()
        {
            // Clearing the panel discards the highlighted border too, so its reference is dropped
            // before the redraw.
            CustomFieldChipsPanel.Children.Clear();
            _highlightedChipBorder = null;

            // Groups are drawn in a fixed order: CSV, Data Fields, Custom Fields, then QR. The CSV
            // and QR groups get no caption.
            AddChipGroup(null, DesignerSidebarChipType.CsvField);
            AddChipGroup("Data Fields", DesignerSidebarChipType.DataField);
            AddChipGroup("Custom Fields", DesignerSidebarChipType.CustomField);
            AddChipGroup(null, DesignerSidebarChipType.QrElement);

            // The highlight is reapplied because the selected element's chip now has a new border.
            UpdateSelectedChipHighlight();
        }

        private void AddChipGroup(string? caption, DesignerSidebarChipType chipType)
        {
            var groupChips = _sidebarChips.Where(c => c.ChipType == chipType).ToList();
            // An empty group adds nothing, not even its caption.
            if (groupChips.Count == 0)
            {
                return;
            }

            if (caption != null)
            {
                CustomFieldChipsPanel.Children.Add(new TextBlock
                {
                    Text       = caption,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 140, 140)),
                    FontSize   = 10,
                    Margin     = new Thickness(0, 4, 0, 2)
                });
            }

            // Each group's chips sit in one WrapPanel; border lookup depends on this layout.
            var wrap = new WrapPanel();
            foreach (var chip in groupChips)
            {
                wrap.Children.Add(CreateSidebarChip(chip));
            }

            CustomFieldChipsPanel.Children.Add(wrap);
        }

        private void UpdateSelectedChipHighlight()
        {
            ClearChipHighlight();

            var chipBorder = FindChipBorderForSelection(_selectedCanvasElement);
            if (chipBorder != null)
            {
                HighlightChip(chipBorder);
            }
        }

        private IEnumerable<Border> EnumerateChipBorders()
        {
            // Only borders directly inside the WrapPanels are returned, so caption TextBlocks are
            // skipped.
            return CustomFieldChipsPanel.Children
                .OfType<WrapPanel>()
                .SelectMany(w => w.Children.OfType<Border>());
        }

        private Border? FindChipBorderForSelection(object? selected)
        {
            // Text elements match chips by FieldKey and QR elements by DefinitionId. Any other
            // selection, or null, yields no key and no highlight.
            var key = selected switch
            {
                TextElement t      => t.FieldKey,
                QrElement  q       => q.DefinitionId,
                _                  => null
            };

            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // The first chip whose Key equals the selection key, ignoring case, is returned.
            foreach (var b in EnumerateChipBorders())
            {
                if (b.Tag is DesignerSidebarChip chip &&
                    string.Equals(chip.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return b;
                }
            }

            return null;
        }

        private void HighlightChip(Border border)
        {
            // Stored so ClearChipHighlight can undo exactly this border later.
            _highlightedChipBorder = border;

            var glowColor = System.Windows.Media.Color.FromRgb(0xFF, 0xCD, 0x3C);

            var shadow = new DropShadowEffect
            {
                Color = glowColor,
                BlurRadius = 14,
                ShadowDepth = 0,
                Opacity = 0.95
            };
            border.Effect = shadow;
            border.BorderThickness = new Thickness(2);

            var borderBrush = new SolidColorBrush(glowColor);
            border.BorderBrush = borderBrush;

            border.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            var scaleTransform = new ScaleTransform(1, 1);
            border.RenderTransform = scaleTransform;

            // A one-off pop: the scale grows to 1.14 over 110 ms and reverses, about 220 ms in
            // all, centred by the origin set above.
            var scaleAnim = new DoubleAnimation(1.0, 1.14, TimeSpan.FromMilliseconds(110))
            {
                AutoReverse = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

            // The glow blur pulses between 10 and 26 and back every 1.3 s until the effect is
            // removed.
            var blurAnim = new DoubleAnimation(10, 26, TimeSpan.FromMilliseconds(650))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blurAnim);

            // The border colour pulses toward a paler yellow on the same 650 ms rhythm as the
            // blur.
            var brushAnim = new ColorAnimation(
                glowColor,
                System.Windows.Media.Color.FromRgb(0xFF, 0xF0, 0xAF),
                TimeSpan.FromMilliseconds(650))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            borderBrush.BeginAnimation(SolidColorBrush.ColorProperty, brushAnim);

            // Scrolls the sidebar so the highlighted chip is visible.
            border.BringIntoView();
        }

        private void ClearChipHighlight()
        {
            if (_highlightedChipBorder == null)
            {
                return;
            }

            // The field is cleared first, so a second call returns early.
            var border = _highlightedChipBorder;
            _highlightedChipBorder = null;

            // Removing the effect and transform drops the shadow and scale animations with them.
            border.Effect         = null;
            border.RenderTransform = null;

            if (border.Tag is DesignerSidebarChip chip)
            {
                // A new border brush from GetChipBorder replaces the animated brush; thickness
                // returns from 2 to 1.
                border.BorderBrush     = GetChipBorder(chip);
                border.BorderThickness = new Thickness(1);
            }
        }

        private void SidebarChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A new press resets the drag flag so this gesture can start its own drag.
            _chipMouseDownPosition = e.GetPosition(null);
            _chipDragStarted       = false;
        }

        private void SidebarChip_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A drag starts at most once per press.
            if (e.LeftButton != MouseButtonState.Pressed || _chipDragStarted)
            {
                return;
            }

            if (sender is not FrameworkElement fe || fe.Tag is not DesignerSidebarChip chip)
            {
                return;
            }

            var currentPosition = e.GetPosition(null);
            var deltaX = Math.Abs(currentPosition.X - _chipMouseDownPosition.X);
            var deltaY = Math.Abs(currentPosition.Y - _chipMouseDownPosition.Y);

            // A drag begins only once movement reaches the system drag threshold on at least one
            // axis. Smaller jitter keeps it a click.
            if (deltaX < SystemParameters.MinimumHorizontalDragDistance &&
                deltaY < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _chipDragStarted = true;
            // The chip itself is the drag payload, keyed by its type, and only a copy effect is
            // offered.
            DragDrop.DoDragDrop(fe, new DataObject(typeof(DesignerSidebarChip), chip), DragDropEffects.Copy);
        }

        private void SidebarChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // If a drag occurred after mouse down/up, don't emit a selection event.
            if (_chipDragStarted)
            {
                // A release that ends a drag clears the flag and does not count as a click.
                _chipDragStarted = false;
                return;
            }

            if (sender is not FrameworkElement fe || fe.Tag is not DesignerSidebarChip chip)
            {
                return;
            }

            // Chips without a key have nothing to select on the canvas.
            if (string.IsNullOrWhiteSpace(chip.Key))
            {
                return;
            }

            // Clicking a data/custom chip selects the placed element
            // matching this chip's key.
            LabelPreview.SelectByFieldKey(chip.Key);
        }

        private Border CreateCsvHeaderChip(string header)
        {
            // A CSV column becomes a chip whose key and name are the header and whose sample is
            // bracketed, e.g. "Sku" shows "[Sku]".
            var chip = new DesignerSidebarChip
            {
                ChipType      = DesignerSidebarChipType.CsvField,
                Source        = DesignerSidebarChipSource.CsvHeader,
                Key           = header,
                DisplayName   = header,
                SampleValue   = $"[{header}]",
                SourceDetail  = "CSV header"
            };

            return CreateSidebarChip(chip);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Background work is stopped and the tray icon disposed before the base close handling
            // runs.
            _licenseMaintenanceTimer?.Stop();
            StopAutomation();
            _trayIcon?.Dispose();
            base.OnClosed(e);
        }

    }
}
