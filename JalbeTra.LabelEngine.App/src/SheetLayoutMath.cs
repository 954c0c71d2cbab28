namespace JalbeTra.LabelEngine.App;

/// <summary>
/// Where every label cell lands on a sheet. Pure functions over plain values (no WPF, no
/// template types, no i/o), so there is exactly one definition of
/// "cell (c,r) sits at (originX, originY)".
/// </summary>
public static class SheetLayoutMath
{
    /// <summary>Tolerance for the grid-vs-usable-area fit check, so a grid that exactly fills the
    /// usable area doesn't fail to floating-point noise.</summary>
    private const double Epsilon = 0.001;

    /// <summary>The geometry of a whole sheet grid: how much room the usable area has, how big the
    /// column/row grid is, where it's centered, and whether it all fits at all.</summary>
    public readonly record struct Layout(
        double UsableWidthIn,
        double UsableHeightIn,
        double GridWidthIn,
        double GridHeightIn,
        double CenterOffsetXIn,
        double CenterOffsetYIn,
        bool Fits);

    /// <summary>
    /// Computes <see cref="Layout"/> from a page setup and one label's inner dimensions.
    /// Columns and rows are at least 1; usable area and centering offsets are clamped non-negative.
    /// </summary>
    public static Layout Compute(PageSetup pageSetup, double labelWidthIn, double labelHeightIn)
    {
        // Zero or negative counts are treated as a single column or row.
        var columns = Math.Max(1, pageSetup.Columns);
        var rows = Math.Max(1, pageSetup.Rows);

        var usableWidthIn = Math.Max(0, pageSetup.PageWidthIn - pageSetup.MarginLeftIn - pageSetup.MarginRightIn);
        var usableHeightIn = Math.Max(0, pageSetup.PageHeightIn - pageSetup.MarginTopIn - pageSetup.MarginBottomIn);

        // Gaps fall only between cells, so n cells have n-1 gaps. For example, 2 columns of 3.5 in
        // with a 0.25 in gap give 7.25 in. In a 7.5 in usable width that leaves a centering offset
        // of 0.125 in.
        var gridWidthIn = columns * labelWidthIn + (columns - 1) * pageSetup.ColumnGapIn;
        var gridHeightIn = rows * labelHeightIn + (rows - 1) * pageSetup.RowGapIn;

        // When Fits is false a layout is still returned. The offsets clamp to 0, so an oversized
        // grid starts at the margin and runs past the right or bottom edge.
        var fits = gridWidthIn <= usableWidthIn + Epsilon && gridHeightIn <= usableHeightIn + Epsilon;

        var centerOffsetXIn = Math.Max(0, (usableWidthIn - gridWidthIn) / 2);
        var centerOffsetYIn = Math.Max(0, (usableHeightIn - gridHeightIn) / 2);

        return new Layout(usableWidthIn, usableHeightIn, gridWidthIn, gridHeightIn, centerOffsetXIn, centerOffsetYIn, fits);
    }

    /// <summary>
    /// The page x/y origin (top-left corner, inches, page-relative) for cell <paramref name="column"/>,
    /// <paramref name="row"/>.
    /// </summary>
    public static (double originX, double originY) CellOrigin(PageSetup pageSetup, Layout layout, int column, int row, double labelWidthIn, double labelHeightIn)
    {
        // Column and row are zero-based and are not checked against the grid size.
        var originX = pageSetup.MarginLeftIn + layout.CenterOffsetXIn + column * (labelWidthIn + pageSetup.ColumnGapIn);
        var originY = pageSetup.MarginTopIn + layout.CenterOffsetYIn + row * (labelHeightIn + pageSetup.RowGapIn);
        return (originX, originY);
    }
}
