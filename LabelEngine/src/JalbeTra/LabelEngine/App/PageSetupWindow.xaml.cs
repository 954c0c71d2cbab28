/*
 * Edits a copy of a sheet page setup in a modal dialog and previews it live. The constructor
 * copies the source into WorkingCopy and fills the controls from it. Each control change then
 * re-reads the text boxes, substituting defaults for blank or bad text, and asks SheetLayoutMath
 * for a layout against the current label size. It then redraws the canvas and the fit message.
 * Preview parsing never writes to WorkingCopy; Ok_Click validates page size and grid counts
 * strictly and only then stores the fields, while Cancel leaves the copy as constructed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Modal dialog for editing <see cref="PageSetup"/>: whether to print multiple
/// labels per sheet and the sheet grid geometry. All values are in inches.
/// A live preview draws the sheet, its usable area, the label grid, and whether
/// the grid fits the current physical label size.
/// </summary>
public partial class PageSetupWindow : Window
{
    /// <summary>
    /// Physical label size used for every grid cell and for the fit check; it stays fixed for the
    /// dialog's lifetime.
    /// </summary>
    private readonly double _labelWidthIn;
    private readonly double _labelHeightIn;

    /// <summary>A working copy of the edited setup; the caller applies it only when <see cref="Window.DialogResult"/> is true.</summary>
    public PageSetup WorkingCopy { get; }

    public PageSetupWindow(PageSetup source, Templates? currentTemplate)
    {
        InitializeComponent();
        // With no current template the preview assumes a 2 x 1 inch label.
        _labelWidthIn = currentTemplate?.WidthIn ?? 2;
        _labelHeightIn = currentTemplate?.HeightIn ?? 1;

        // Field-by-field copy, so nothing the dialog does changes the source object.
        WorkingCopy = new PageSetup
        {
            SheetPrint = source.SheetPrint,
            SizePreset = source.SizePreset,
            PageWidthIn = source.PageWidthIn,
            PageHeightIn = source.PageHeightIn,
            Columns = source.Columns,
            Rows = source.Rows,
            MarginTopIn = source.MarginTopIn,
            MarginBottomIn = source.MarginBottomIn,
            MarginLeftIn = source.MarginLeftIn,
            MarginRightIn = source.MarginRightIn,
            ColumnGapIn = source.ColumnGapIn,
            RowGapIn = source.RowGapIn,
        };

        // The combo lists every SheetSizePreset value, and the selection below matches one of them
        // by boxed enum value.
        PresetComboBox.ItemsSource = Enum.GetValues(typeof(SheetSizePreset));
        SheetPrintCheckBox.IsChecked = WorkingCopy.SheetPrint;
        PresetComboBox.SelectedItem = WorkingCopy.SizePreset;
        PageWidthTextBox.Text = FormatIn(WorkingCopy.PageWidthIn);
        PageHeightTextBox.Text = FormatIn(WorkingCopy.PageHeightIn);
        ColumnsTextBox.Text = WorkingCopy.Columns.ToString(CultureInfo.InvariantCulture);
        RowsTextBox.Text = WorkingCopy.Rows.ToString(CultureInfo.InvariantCulture);
        MarginTopTextBox.Text = FormatIn(WorkingCopy.MarginTopIn);
        MarginBottomTextBox.Text = FormatIn(WorkingCopy.MarginBottomIn);
        MarginLeftTextBox.Text = FormatIn(WorkingCopy.MarginLeftIn);
        MarginRightTextBox.Text = FormatIn(WorkingCopy.MarginRightIn);
        ColumnGapTextBox.Text = FormatIn(WorkingCopy.ColumnGapIn);
        RowGapTextBox.Text = FormatIn(WorkingCopy.RowGapIn);

        // Canvas size is zero until layout and RedrawPreview returns early then, so the first real
        // drawing waits for Loaded or SizeChanged.
        UpdateEnabledState();
        PreviewCanvas.SizeChanged += (_, __) => RedrawPreview();
        Loaded += (_, __) => RedrawPreview();
    }

    /// <summary>
    /// Up to three decimals in invariant culture: 1.23456 becomes "1.235" and 11 becomes "11".
    /// </summary>
    private static string FormatIn(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private void SheetPrintCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        UpdateEnabledState();
        RedrawPreview();
    }

    /// <summary>
    /// Grid fields follow the checkbox, and width and height are typable only under Custom, so
    /// Letter and A4 keep their filled-in sizes.
    /// </summary>
    private void UpdateEnabledState()
    {
        bool sheetPrint = SheetPrintCheckBox.IsChecked == true;
        SheetSettingsPanel.IsEnabled = sheetPrint;

        // A null selection does not count as Custom, so the size boxes stay disabled.
        bool customSize = PresetComboBox.SelectedItem is SheetSizePreset preset &&
                          preset == SheetSizePreset.Custom;
        PageWidthTextBox.IsEnabled = sheetPrint && customSize;
        PageHeightTextBox.IsEnabled = sheetPrint && customSize;
    }

    private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a standard preset fills in the well-known paper size (the user can still
        // switch to Custom and type an arbitrary size afterward).
        if (PresetComboBox.SelectedItem is SheetSizePreset preset)
        {
            // Presets other than Letter and A4, Custom among them, leave the current width and
            // height text as it is.
            switch (preset)
            {
                case SheetSizePreset.Letter:
                    PageWidthTextBox.Text = FormatIn(8.5);
                    PageHeightTextBox.Text = FormatIn(11);
                    break;
                case SheetSizePreset.A4:
                    PageWidthTextBox.Text = FormatIn(8.27);
                    PageHeightTextBox.Text = FormatIn(11.69);
                    break;
            }
        }

        UpdateEnabledState();
        RedrawPreview();
    }

    private void Field_Changed(object sender, TextChangedEventArgs e) => RedrawPreview();

    /// <summary>
    /// Unparsable or negative text gives the fallback, but zero passes: "-0.5" yields the fallback
    /// while "0" yields 0.
    /// </summary>
    private static double ParseIn(TextBox box, double fallback) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
        value >= 0
            ? value
            : fallback;

    /// <summary>
    /// Counts below one fall back, so "0" or blank text yields the fallback.
    /// </summary>
    private static int ParseCount(TextBox box, int fallback) =>
        int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
        value >= 1
            ? value
            : fallback;

    private void RedrawPreview()
    {
        // Cleared first so every redraw starts from an empty canvas, including the early returns
        // below.
        PreviewCanvas.Children.Clear();
        double canvasWidth = PreviewCanvas.ActualWidth;
        double canvasHeight = PreviewCanvas.ActualHeight;
        if (canvasWidth <= 0 || canvasHeight <= 0) return;

        if (SheetPrintCheckBox.IsChecked != true)
        {
            // Nothing to lay out — show a placeholder message instead of a sheet.
            PreviewCanvas.Children.Add(new TextBlock
            {
                Text = "Single label per physical page\n(current behavior)",
                Foreground = Brushes.LightGray,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Width = canvasWidth - 20,
            });
            // The TextBlock just added is the only child, so ^1 addresses it; it sits 16 px above
            // the vertical middle to look roughly centered.
            Canvas.SetLeft(PreviewCanvas.Children[^1], 10);
            Canvas.SetTop(PreviewCanvas.Children[^1], canvasHeight / 2 - 16);
            FitStatusTextBlock.Text = "";
            return;
        }

        // Throwaway setup built from the current text: blanks become a Letter-sized page, a 1 x 1
        // grid and zero margins and gaps, so half-typed input still previews.
        var setup = new PageSetup
        {
            PageWidthIn = ParseIn(PageWidthTextBox, 8.5),
            PageHeightIn = ParseIn(PageHeightTextBox, 11),
            Columns = ParseCount(ColumnsTextBox, 1),
            Rows = ParseCount(RowsTextBox, 1),
            MarginTopIn = ParseIn(MarginTopTextBox, 0),
            MarginBottomIn = ParseIn(MarginBottomTextBox, 0),
            MarginLeftIn = ParseIn(MarginLeftTextBox, 0),
            MarginRightIn = ParseIn(MarginRightTextBox, 0),
            ColumnGapIn = ParseIn(ColumnGapTextBox, 0),
            RowGapIn = ParseIn(RowGapTextBox, 0),
        };
        // A zero width or height leaves the canvas empty.
        if (setup.PageWidthIn <= 0 || setup.PageHeightIn <= 0) return;

        var layout = SheetLayoutMath.Compute(setup, _labelWidthIn, _labelHeightIn);
        UpdateFitStatus(layout);

        // Scale the page so the whole sheet fits the preview canvas, centered.
        double scale = Math.Min((canvasWidth - 20) / setup.PageWidthIn, (canvasHeight - 20) / setup.PageHeightIn);
        // Example: a 300 x 400 canvas and an 8.5 x 11 page give min(280/8.5, 380/11) ≈ 32.94 px
        // per inch, so the page is drawn 280 x 362 at about (10, 19). A canvas narrower than the
        // 20 px padding gives a non-positive scale and draws nothing.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) return;
        double pageOriginX = (canvasWidth - setup.PageWidthIn * scale) / 2;
        double pageOriginY = (canvasHeight - setup.PageHeightIn * scale) / 2;

        // Physical page.
        var page = new System.Windows.Shapes.Rectangle
        {
            Width = setup.PageWidthIn * scale,
            Height = setup.PageHeightIn * scale,
            Fill = Brushes.White,
            Stroke = Brushes.Gray,
            StrokeThickness = 1,
        };
        Canvas.SetLeft(page, pageOriginX);
        Canvas.SetTop(page, pageOriginY);
        PreviewCanvas.Children.Add(page);

        // Usable area (margin box).
        var usable = new System.Windows.Shapes.Rectangle
        {
            Width = layout.UsableWidthIn * scale,
            Height = layout.UsableHeightIn * scale,
            Stroke = Brushes.LightBlue,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 2 },
        };
        // The margin box is placed at the left and top margins, but its size comes from the
        // computed layout rather than from the page size minus margins.
        Canvas.SetLeft(usable, pageOriginX + setup.MarginLeftIn * scale);
        Canvas.SetTop(usable, pageOriginY + setup.MarginTopIn * scale);
        PreviewCanvas.Children.Add(usable);

        // Label grid — cells are tinted red when the grid doesn't fit.
        int columns = Math.Max(1, setup.Columns);
        int rows = Math.Max(1, setup.Rows);
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                // CellOrigin returns inch offsets from the page's top-left corner, converted to
                // canvas pixels with the same scale and origin as the page.
                var (cellLeft, cellTop) = SheetLayoutMath.CellOrigin(setup, layout, c, r, _labelWidthIn, _labelHeightIn);
                // Every cell is drawn at the physical label size; only its position comes from the
                // grid math.
                var cell = new System.Windows.Shapes.Rectangle
                {
                    Width = _labelWidthIn * scale,
                    Height = _labelHeightIn * scale,
                    Fill = layout.Fits ? Brushes.SteelBlue : new SolidColorBrush(Color.FromArgb(180, 200, 80, 80)),
                    Stroke = Brushes.White,
                    StrokeThickness = 0.5,
                };
                Canvas.SetLeft(cell, pageOriginX + cellLeft * scale);
                Canvas.SetTop(cell, pageOriginY + cellTop * scale);
                PreviewCanvas.Children.Add(cell);
            }
        }
    }

    /// <summary>
    /// Shows green or red text with two-decimal sizes, for example "Grid fits: 6 x 10 in within 8 x
    /// 10.5 in usable area."
    /// </summary>
    private void UpdateFitStatus(SheetLayoutMath.Layout layout)
    {
        if (layout.Fits)
        {
            FitStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(140, 200, 140));
            FitStatusTextBlock.Text =
                $"Grid fits: {layout.GridWidthIn:0.##} x {layout.GridHeightIn:0.##} in " +
                $"within {layout.UsableWidthIn:0.##} x {layout.UsableHeightIn:0.##} in usable area.";
        }
        else
        {
            FitStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(230, 120, 120));
            FitStatusTextBlock.Text =
                $"Doesn't fit: grid needs {layout.GridWidthIn:0.##} x {layout.GridHeightIn:0.##} in, " +
                $"but only {layout.UsableWidthIn:0.##} x {layout.UsableHeightIn:0.##} in is available. " +
                $"Reduce columns/rows/gaps or margins.";
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Validate the grid fields up front when print-multiple is on — OK should
        // refuse bad input rather than silently substitute defaults the way the
        // live preview does (which allows transient blank/invalid mid-typing).
        if (SheetPrintCheckBox.IsChecked == true)
        {
            // A fallback of -1 turns blank or bad text into a rejection: "abc" becomes -1 and "0"
            // stays 0, and both fail the positive check.
            var pageW = ParseIn(PageWidthTextBox, -1);
            var pageH = ParseIn(PageHeightTextBox, -1);
            if (pageW <= 0 || pageH <= 0)
            {
                MessageBox.Show("Sheet width and height must be positive numbers.");
                return;
            }
            // Parsed here instead of through ParseCount so that invalid text is refused rather
            // than becoming 1.
            if (!int.TryParse(ColumnsTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns) || columns < 1)
            {
                MessageBox.Show("Columns must be a whole number of 1 or more.");
                return;
            }
            if (!int.TryParse(RowsTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows) || rows < 1)
            {
                MessageBox.Show("Rows must be a whole number of 1 or more.");
                return;
            }
            // Commit only now that every grid field has been verified.
            WorkingCopy.PageWidthIn = pageW;
            WorkingCopy.PageHeightIn = pageH;
            WorkingCopy.Columns = columns;
            WorkingCopy.Rows = rows;
            // Margins and gaps are not checked; blank, unparsable or negative text is stored as 0.
            WorkingCopy.MarginTopIn = ParseIn(MarginTopTextBox, 0);
            WorkingCopy.MarginBottomIn = ParseIn(MarginBottomTextBox, 0);
            WorkingCopy.MarginLeftIn = ParseIn(MarginLeftTextBox, 0);
            WorkingCopy.MarginRightIn = ParseIn(MarginRightTextBox, 0);
            WorkingCopy.ColumnGapIn = ParseIn(ColumnGapTextBox, 0);
            WorkingCopy.RowGapIn = ParseIn(RowGapTextBox, 0);
        }

        // These two are written even with sheet printing off, and in that case the grid fields
        // keep the values copied from the source.
        WorkingCopy.SheetPrint = SheetPrintCheckBox.IsChecked == true;
        // A null selection falls back to Letter.
        WorkingCopy.SizePreset = PresetComboBox.SelectedItem is SheetSizePreset preset ? preset : SheetSizePreset.Letter;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // WorkingCopy still holds exactly the source's values at this point.
        DialogResult = false;
        Close();
    }
}
