/*
 * Serializable label template file: the template plus its custom fields, QR definitions, data
 * fields, CSV headers, path and column roles, and sheet page setup; SchemaVersion starts at 1.
 */
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public sealed class LabelTemplateDocument
{
    public int SchemaVersion { get; set; } = 1;
    public Templates? Template { get; set; }
    public List<CustomField> CustomFields { get; set; } = [];
    public List<QrDefinition> QrDefinitions { get; set; } = [];
    public List<DataFieldDefinition> DataFields { get; set; } = [];
    public List<string> CsvHeaders { get; set; } = [];
    public string? CsvPath { get; set; }
    public CsvRoleMappings CsvMappings { get; set; } = new();
    public PageSetup PageSetup { get; set; } = new();
}

/// <summary>
/// Sheet layout in inches; the defaults describe an 8.5 x 11 page with half-inch margins holding a
/// 2-column, 4-row grid with no gaps, which SheetLayoutMath turns into cell positions.
/// </summary>
public sealed class PageSetup
{
    public bool SheetPrint { get; set; }
    public SheetSizePreset SizePreset { get; set; }
    public double PageWidthIn { get; set; } = 8.5;
    public double PageHeightIn { get; set; } = 11;
    public int Columns { get; set; } = 2;
    public int Rows { get; set; } = 4;
    public double MarginTopIn { get; set; } = 0.5;
    public double MarginBottomIn { get; set; } = 0.5;
    public double MarginLeftIn { get; set; } = 0.5;
    public double MarginRightIn { get; set; } = 0.5;
    public double ColumnGapIn { get; set; }
    public double RowGapIn { get; set; }
}
