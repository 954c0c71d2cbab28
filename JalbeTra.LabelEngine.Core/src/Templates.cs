namespace JalbeTra.LabelEngine.Core;

public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
/// <summary>
/// Numeric values are saved in templates, so existing members must not be renumbered.
/// </summary>
public enum TextVerticalAlignment { Top = 0, Center = 1, Bottom = 2 }

/// <summary>
/// Positions and sizes are in inches from the label's top-left corner; font sizes are in points.
/// </summary>
public sealed class TextElement
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string FieldKey { get; set; }
    public double XIn { get; set; } = 0;
    public double YIn { get; set; } = 0;
    public double WidthIn { get; set; } = 1.0;
    public double HeightIn { get; set; } = 0.35;

    /// <summary>
    /// The size is meant to fit between MinFontSizePt and MaxFontSizePt; keep Min at or below Max.
    /// </summary>
    public double TargetFontSizePt { get; set; } = 16;
    public double MaxFontSizePt { get; set; } = 16;
    public double MinFontSizePt { get; set; } = 6;

    public string FieldName { get; set; } = "";
    public bool Bold { get; set; } = false;
    public bool WordWrap { get; set; } = false;

    // Area-relative alignment for label text. Left/Top preserves existing templates.
    public TextHorizontalAlignment HAlignment { get; set; } = TextHorizontalAlignment.Left;
    public TextVerticalAlignment VAlignment { get; set; } = TextVerticalAlignment.Top;

    // Optional per-element color overrides. Null preserves the printer's black-only default.
    // Color is used only when explicitly set; it does not change printer selection.
    public string? ForegroundColorHex { get; set; }
    public string? BackgroundColorHex { get; set; }
    public string? BorderColorHex { get; set; }
    public double BorderThicknessPt { get; set; } = 0;

    // Optional per-element text font. Null uses LabelEngine's standard Zebra-safe font stack
    // (Arial, Segoe UI, then Verdana) and adapts to a platform fallback font when needed.
    public string? FontFamilyName { get; set; }

    // Text rotation in degrees. Supported values match the designer dropdown: 0, 90, 180, 270.
    public int RotationDegrees { get; set; } = 0;
}

public sealed class QrElement
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public double XIn { get; set; } = 0.0;
    public double YIn { get; set; } = 0;

    /// <summary>
    /// SizeIn is the square symbol's side in inches.
    /// </summary>
    public double SizeIn { get; set; } = 0.8;
    public double HeightIn { get; set; } = 0.3;
    public QrPayloadMode PayloadMode { get; set; } = QrPayloadMode.Gs1ElementString;

    public List<QrPayloadPart> PayloadParts { get; set; } = new();

    /// <summary>If set, this element uses the shared QrDefinition; payload parts above are ignored.</summary>
    public string DefinitionId { get; set; } = "";
}

/// <summary>
/// One label layout; WidthIn and HeightIn set the label size in inches that element positions refer
/// to.
/// </summary>
public sealed class Templates
{
    public required string Id { get; init; }
    public required double WidthIn { get; set; }
    public required double HeightIn { get; set; }

    // Optional area-wide preview background. Null keeps the classic white preview.
    public string? BackgroundColorHex { get; set; }

    public required List<TextElement> Text { get; set; } = new();
    public required List<QrElement> QrCodes { get; set; }
}
