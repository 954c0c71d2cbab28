/*
 * Edits a copy of a QR or barcode definition in a modal dialog, so the source's own values and
 * parts are not changed by any edit. The constructor deep-copies the source into WorkingCopy,
 * loads the copied parts into _parts and fills the controls. Once the window has loaded, it builds
 * one row per part, shows or hides the mode sections and draws the preview. Every control change
 * writes straight into the matching part or box and then calls RefreshQrPreview, which rebuilds
 * the readout from _parts or from the plain-text template. Ok_Click writes the control values and
 * a fresh copy of _parts back into WorkingCopy, then closes with a true result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App
{
    public partial class QrFieldEditorWindow : Window
    {
        private readonly QrDefinition _sourceQr;
        /// <summary>
        /// Holds the parts taken from WorkingCopy.PayloadParts, in the same order as the rows in
        /// AIDataPanel; rows add, edit and remove entries here by reference.
        /// </summary>
        private readonly List<QrPayloadPart> _parts = [];
        /// <summary>
        /// Snapshot of the fields passed in; it backs the insert-field combo, every field-source
        /// combo and the key-to-name lookup used by the preview.
        /// </summary>
        private readonly List<DesignerSidebarChip> _availableFields = [];

        /// <summary>
        /// Its top-level values are refreshed from the controls only in Ok_Click, so it reflects
        /// the dialog's edits only after a true DialogResult.
        /// </summary>
        public QrDefinition WorkingCopy { get; private set; }

        // Constructor requires the list of fields to populate the dropdown
        public QrFieldEditorWindow(QrDefinition sourceQr, IEnumerable<DesignerSidebarChip> availableFields)
        {
            InitializeComponent();
            _sourceQr = sourceQr;
            _availableFields = [.. availableFields];

            // Initialize working copy identical to original
            WorkingCopy = new QrDefinition
            {
                Id = sourceQr.Id,
                DisplayName = sourceQr.DisplayName,
                Symbology = sourceQr.Symbology,
                PayloadMode = sourceQr.PayloadMode,
                PlainTextTemplate = sourceQr.PlainTextTemplate,
                PayloadParts = [.. sourceQr.PayloadParts.Select(x => new QrPayloadPart
                {
                    Id = x.Id,
                    Prefix = x.Prefix,
                    SourceType = x.SourceType,
                    SourceFieldKey = x.SourceFieldKey,
                    ConstantValue = x.ConstantValue,
                    DateTimeFormat = x.DateTimeFormat,
                    AppendGroupSeparator = x.AppendGroupSeparator
                })]
            };

            // Loads the copied parts rather than the source's, so row edits never reach sourceQr's
            // parts.
            _parts.Clear();
            _parts.AddRange(WorkingCopy.PayloadParts);

            DisplayNameTextBox.Text = WorkingCopy.DisplayName;
            PlainTextTemplateBox.Text = WorkingCopy.PlainTextTemplate ?? "";
            
            InsertFieldComboBox.ItemsSource = _availableFields;
            InsertFieldComboBox.DisplayMemberPath = "DisplayName";
            
            // Enum.GetValues yields boxed enum values, so SelectedItem can be set to the enum
            // value directly and cast back to it later in Ok_Click.
            SymbologyComboBox.ItemsSource = System.Enum.GetValues(typeof(BarcodeSymbology));
            SymbologyComboBox.SelectedItem = WorkingCopy.Symbology;

            QrTypeComboBox.ItemsSource = System.Enum.GetValues(typeof(QrPayloadMode));
            QrTypeComboBox.SelectedItem = WorkingCopy.PayloadMode;

            // Rows, section visibility and the preview are built on Loaded, after the selections
            // above have been set.
            Loaded += (_, _) =>
            {
                RebuildAiRows();
                UpdateModeVisibility();
                RefreshQrPreview();
            };
        }
        
        /// <summary>
        /// Shared by every row's type combo; SelectedValuePath "Value" lets each combo read and
        /// report the enum value while showing Label.
        /// </summary>
        private static readonly SourceTypeOption[] SourceTypeOptions =
        [
            new SourceTypeOption { Value = QrValueSourceType.CsvField, Label = "Field" },
            new SourceTypeOption { Value = QrValueSourceType.Constant, Label = "Constant" },
            new SourceTypeOption { Value = QrValueSourceType.DateTimeStamp, Label = "Date/Time" }
        ];

        private sealed class SourceTypeOption
        {
            public required QrValueSourceType Value { get; init; }
            public required string Label { get; init; }
        }

        /// <summary>
        /// If nothing is selected, the nullable cast gives null and the mode falls back to
        /// Gs1ElementString, the same fallback Ok_Click uses.
        /// </summary>
        private QrPayloadMode CurrentMode => (QrPayloadMode?)QrTypeComboBox.SelectedItem ?? QrPayloadMode.Gs1ElementString;

        private void UpdateModeVisibility()
        {
            // Only Gs1ElementString shows the rows section; any other mode shows the plain-text
            // section instead.
            bool isGs1 = CurrentMode == QrPayloadMode.Gs1ElementString;
            Gs1RowsSection.Visibility = isGs1 ? Visibility.Visible : Visibility.Collapsed;
            PlainTextSection.Visibility = isGs1 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void QrTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateModeVisibility();
            RefreshQrPreview();
        }

        private void PlainTextTemplateBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshQrPreview();
        }

        private void InsertField_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing if no field is chosen or its key is blank, so an empty {} token is
            // never inserted.
            if (InsertFieldComboBox.SelectedItem is not DesignerSidebarChip selected || string.IsNullOrWhiteSpace(selected.Key))
            {
                return;
            }

            // Example: text "LOT-X" with the caret at 4 and key "Batch" becomes "LOT-{Batch}X",
            // and the caret moves to 4 + 7 = 11, just after the token, so repeated inserts follow
            // one another.
            string token = "{" + selected.Key + "}";
            int insertAt = PlainTextTemplateBox.CaretIndex;
            PlainTextTemplateBox.Text = PlainTextTemplateBox.Text.Insert(insertAt, token);
            PlainTextTemplateBox.CaretIndex = insertAt + token.Length;
            PlainTextTemplateBox.Focus();
        }

        private void RebuildAiRows()
        {
            // Clearing first keeps exactly one row per part, in _parts order.
            AIDataPanel.Children.Clear();
            foreach (QrPayloadPart part in _parts)
            {
                AIDataPanel.Children.Add(CreateAiRow(part));
            }
        }

        private void AddAIDataRow_Click(object sender, RoutedEventArgs e)
        {
            // New parts start as an empty constant with the group separator on; the part and its
            // row are both appended at the end, so the orders of _parts and the panel stay
            // matched.
            QrPayloadPart part = new()
            {
                Prefix = "",
                SourceType = QrValueSourceType.Constant,
                ConstantValue = "",
                AppendGroupSeparator = true
            };
            _parts.Add(part);

            Border row = CreateAiRow(part);
            AIDataPanel.Children.Add(row);
            RefreshQrPreview();
        }

        private void RefreshQrPreview()
        {
            // Plain-text mode shows the template as typed, with its {key} tokens left unresolved.
            if (CurrentMode == QrPayloadMode.PlainText)
            {
                QrReadoutTextBlock.Text = PlainTextTemplateBox.Text ?? "";
                return;
            }

            // Example: parts ("01", constant "123", separator on) and ("17", Date/Time, off) give
            // "01123<GS> 17[DateTime]". Field parts show the field's display name in brackets, and
            // segments are joined by spaces.
            var segments = new List<string>();
            foreach (QrPayloadPart part in _parts)
            {
                string valueToken = part.SourceType switch
                {
                    QrValueSourceType.Constant => part.ConstantValue ?? "",
                    QrValueSourceType.DateTimeStamp => "[DateTime]",
                    QrValueSourceType.CsvField => $"[{ResolveFieldDisplayName(part.SourceFieldKey)}]",
                    _ => ""
                };

                string segment = part.Prefix + valueToken;
                if (part.AppendGroupSeparator)
                {
                    segment += "<GS>";
                }

                segments.Add(segment);
            }

            QrReadoutTextBlock.Text = string.Join(" ", segments);
        }

        private string ResolveFieldDisplayName(string key)
        {
            // Keys are matched ignoring case; when no field matches, the raw key is shown instead.
            return _availableFields.FirstOrDefault(f => string.Equals(f.Key, key, System.StringComparison.OrdinalIgnoreCase))?.DisplayName ?? key;
        }

        private Border CreateAiRow(QrPayloadPart part)
        {
            // Tag and the closures below tie this row to its part, so each control writes straight
            // to that part object.
            Border rowBorder = new()
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(8),
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(63, 63, 70)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Tag = part
            };

            // Five columns: AI code, source type, source editor, separator checkbox and delete
            // button.
            Grid grid = new();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            TextBox aiTextBox = new()
            {
                Text = part.Prefix,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "AI Code"
            };
            // Prefix is stored trimmed, while the box keeps exactly what was typed.
            aiTextBox.TextChanged += (_, _) =>
            {
                part.Prefix = aiTextBox.Text?.Trim() ?? "";
                RefreshQrPreview();
            };
            Grid.SetColumn(aiTextBox, 0);
            grid.Children.Add(aiTextBox);

            // SelectedValue is set in the initializer before the handler is attached, so building
            // the row does not trigger a type change.
            ComboBox typeCombo = new()
            {
                ItemsSource = SourceTypeOptions,
                DisplayMemberPath = "Label",
                SelectedValuePath = "Value",
                SelectedValue = part.SourceType,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(typeCombo, 1);
            grid.Children.Add(typeCombo);

            ContentControl sourceEditorHost = new()
            {
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(sourceEditorHost, 2);
            grid.Children.Add(sourceEditorHost);

            void RebindSourceEditor()
            {
                sourceEditorHost.Content = CreateSourceEditor(part);
            }

            // Switching type replaces the editor but keeps the part's other values, so a constant
            // or field key reappears if the user switches back.
            typeCombo.SelectionChanged += (_, _) =>
            {
                if (typeCombo.SelectedValue is QrValueSourceType type)
                {
                    part.SourceType = type;
                    RebindSourceEditor();
                    RefreshQrPreview();
                }
            };

            // Creates the initial editor for the part's current type.
            RebindSourceEditor();

            // IsChecked is set before Checked and Unchecked are attached, so building the row does
            // not write to the part.
            CheckBox separatorCheck = new()
            {
                IsChecked = part.AppendGroupSeparator,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = "Append GS seperator"
            };
            separatorCheck.Checked += (_, _) =>
            {
                part.AppendGroupSeparator = true;
                RefreshQrPreview();
            };
            separatorCheck.Unchecked += (_, _) =>
            {
                part.AppendGroupSeparator = false;
                RefreshQrPreview();
            };
            Grid.SetColumn(separatorCheck, 3);
            grid.Children.Add(separatorCheck);

            Button deleteBtn = new()
            {
                Content = "X",
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Removal is by reference and takes the part from _parts and this row from the panel
            // together, keeping both in step.
            deleteBtn.Click += (_, _) =>
            {
                _parts.Remove(part);
                AIDataPanel.Children.Remove(rowBorder);
                RefreshQrPreview();
            };
            Grid.SetColumn(deleteBtn, 4);
            grid.Children.Add(deleteBtn);

            rowBorder.Child = grid;
            return rowBorder;
        }

        private FrameworkElement CreateSourceEditor(QrPayloadPart part)
        {
            switch (part.SourceType)
            {
                case QrValueSourceType.CsvField:
                    // If no field matches SourceFieldKey (ignoring case), the combo starts empty
                    // but the part keeps its key until the user picks a field; clearing the
                    // selection stores "".
                    ComboBox fieldCombo = new()
                    {
                        ItemsSource = _availableFields,
                        DisplayMemberPath = "DisplayName",
                        SelectedItem = _availableFields.FirstOrDefault(f => string.Equals(f.Key, part.SourceFieldKey, System.StringComparison.OrdinalIgnoreCase))
                    };
                    fieldCombo.SelectionChanged += (_, _) =>
                    {
                        part.SourceFieldKey = (fieldCombo.SelectedItem as DesignerSidebarChip)?.Key ?? "";
                        RefreshQrPreview();
                    };
                    return fieldCombo;
                case QrValueSourceType.Constant:
                    TextBox constantBox = new()
                    {
                        Text = part.ConstantValue ?? ""
                    };
                    constantBox.TextChanged += (_, _) =>
                    {
                        part.ConstantValue = constantBox.Text ?? "";
                        RefreshQrPreview();
                    };
                    return constantBox;
                case QrValueSourceType.DateTimeStamp:
                    TextBox dateFormatBox = new()
                    {
                        Text = string.IsNullOrWhiteSpace(part.DateTimeFormat) ? "yyyyMMddHHmmss" : part.DateTimeFormat
                    };
                    dateFormatBox.TextChanged += (_, _) =>
                    {
                        part.DateTimeFormat = dateFormatBox.Text ?? "yyyyMMddHHmmss";
                        RefreshQrPreview();
                    };
                    return dateFormatBox;
                default:
                    // Fallback for enum values other than the three handled above.
                    return new TextBlock
                    {
                        Text = "Unsupported source type",
                        Foreground = Brushes.White
                    };
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A blank display name keeps the previous name; otherwise the text is stored trimmed.
            WorkingCopy.DisplayName = string.IsNullOrWhiteSpace(DisplayNameTextBox.Text) ? WorkingCopy.DisplayName : DisplayNameTextBox.Text.Trim();
            // With no selection, the symbology falls back to the enum's default value.
            WorkingCopy.Symbology = (BarcodeSymbology?)SymbologyComboBox.SelectedItem ?? default;
            WorkingCopy.PlainTextTemplate = PlainTextTemplateBox.Text ?? "";
            WorkingCopy.PayloadMode = (QrPayloadMode?)QrTypeComboBox.SelectedItem ?? QrPayloadMode.Gs1ElementString;
            // Stores fresh copies of the parts in their current row order, so WorkingCopy shares
            // no part objects with _parts.
            WorkingCopy.PayloadParts = [.. _parts.Select(p => new QrPayloadPart
            {
                Id = p.Id,
                Prefix = p.Prefix,
                SourceType = p.SourceType,
                SourceFieldKey = p.SourceFieldKey,
                ConstantValue = p.ConstantValue,
                DateTimeFormat = p.DateTimeFormat,
                AppendGroupSeparator = p.AppendGroupSeparator
            })];
            
            // In WPF, setting DialogResult ends a ShowDialog call, which then returns this value
            // to the caller.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The result is false, and WorkingCopy's name, symbology, template and mode stay as
            // they were copied in the constructor.
            DialogResult = false;
            Close();
        }
    }
}
