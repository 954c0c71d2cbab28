using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>
/// The decisions behind a BarTender import: which data fields survive and what name they join
/// as, what each layout object becomes, and the label size. Every figure is in inches.
/// </summary>
public sealed class BtwImportPlan
{
    public required ImportedBtwTemplate Source { get; init; }

    /// <summary>
    /// Settable, so the label size can be changed during review.
    /// </summary>
    public double WidthIn { get; set; }
    public double HeightIn { get; set; }

    /// <summary>True when the label size came from object chrome rather than the file's own metadata.</summary>
    public bool SizeRecovered { get; init; }

    public List<BtwFieldDecision> Fields { get; } = [];
    public List<BtwObjectDecision> Objects { get; } = [];
}

/// <summary>
/// One BarTender data field and its JalbeTra identity. The mapping is independent of any
/// placed object, so a field used by several objects is decided once.
/// </summary>
public sealed class BtwFieldDecision
{
    /// <summary>BarTender's field name, always the join key.</summary>
    public required string BarTenderName { get; init; }

    /// <summary>Display/editable JalbeTra key. Seeded from the BarTender name.</summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// Excluded fields count as unresolved wherever an object or QR part depends on them.
    /// </summary>
    public bool Include { get; set; } = true;

    public string? SampleValue { get; set; }

    /// <summary>How many decoded objects reference this field  –  informational only.</summary>
    public int UsageCount { get; set; }

    public override string ToString() => Key;
}

/// <summary>What a decoded object becomes in the JalbeTra template.</summary>
public sealed class BtwObjectDecision
{
    public required ImportedBtwObject Source { get; init; }

    /// <summary>
    /// Falls back to a 1-based position label when the source object has no usable name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Source.OriginalName)
        ? $"Object {Source.SourceIndex + 1}"
        : Source.OriginalName!.Trim();

    public BtwImportAction Action { get; set; }

    /// <summary>Selected field for <see cref="BtwImportAction.DataField"/> and single-field 2D objects (may be null → unresolved).</summary>
    public BtwFieldDecision? Field { get; set; }

    /// <summary>Ordered GS1 source parts for a combining QR/GS1 object.</summary>
    public List<BtwQrPartDecision> QrParts { get; } = [];

    /// <summary>Literal text for <see cref="BtwImportAction.StaticText"/> or one QR part.</summary>
    public string? StaticText { get; set; }

    /// <summary>Editable date/time layout for <see cref="BtwImportAction.DateTime"/>.</summary>
    public string? DateTimeFormat { get; set; }

    // All four in inches.
    public double XIn { get; set; }
    public double YIn { get; set; }
    public double WidthIn { get; set; }
    public double HeightIn { get; set; }

    // Text attributes, seeded from the BarTender font and alignment objects.
    public double FontSizePt { get; set; } = 10;
    public bool Bold { get; set; }
    public string? FontFamilyName { get; set; }
    public int RotationDegrees { get; set; }
    public TextHorizontalAlignment HAlignment { get; set; }
    public TextVerticalAlignment VAlignment { get; set; }
    public bool WordWrap { get; set; }

    /// <summary>True when the field object paired with this text was width/height auto.</summary>
    public bool GrowToFillFrame { get; set; }

    public List<string> Issues { get; } = [];

    /// <summary>What is still needed to build the object, or null when nothing is missing.</summary>
    public string? MissingRequirement
    {
        get
        {
            // A missing size takes priority over any action-specific requirement.
            if (WidthIn <= 0 || HeightIn <= 0) return "Set a width and height.";
            switch (Action)
            {
                case BtwImportAction.DataField:
                    // A field that is chosen but excluded counts the same as no field.
                    return Field is { Include: true } ? null : "Choose the data field this text prints.";
                case BtwImportAction.StaticText:
                    return string.IsNullOrEmpty(StaticText) ? "Enter the text to print." : null;
                case BtwImportAction.DateTime:
                    return string.IsNullOrWhiteSpace(DateTimeFormat) ? "Enter a date/time format." : null;
                case BtwImportAction.QrCode:
                    // A QR code needs at least one source: QR parts, an included field or literal
                    // text.
                    if (QrParts.Count == 0
                        && (Field is not { Include: true })
                        && string.IsNullOrEmpty(StaticText))
                    {
                        return "Choose what the QR code encodes.";
                    }
                    // When there are QR parts, each one needs its own source; the first part
                    // without one is reported.
                    var missingQr = QrParts.Find(p => !p.HasSource);
                    return missingQr is null ? null : $"Choose a value for GS1 AI ({missingQr.ApplicationIdentifier}).";
                case BtwImportAction.Code128:
                    return Field is { Include: true } || !string.IsNullOrEmpty(StaticText)
                        ? null
                        : "Choose what the barcode encodes.";
                // Skip and any other action have no requirements.
                default:
                    return null;
            }
        }
    }

    /// <summary>Automatically complete, need quick review, incomplete or intentionally skipped.</summary>
    public BtwReviewStatus Status => Action == BtwImportAction.Skip
        ? BtwReviewStatus.Skipped
        : MissingRequirement != null
            ? BtwReviewStatus.Unresolved
            : Issues.Count > 0
                ? BtwReviewStatus.Review
                : BtwReviewStatus.Automatic;
}

/// <summary>A GS1 expression component. It references a field or is a deliberate literal/date constant.</summary>
public sealed class BtwQrPartDecision
{
    public string ApplicationIdentifier { get; set; } = "";
    public BtwFieldDecision? Field { get; set; }
    public string? DateTimeFormat { get; set; }
    public string? ConstantValue { get; set; }

    /// <summary>
    /// An empty string counts as a source for DateTimeFormat and ConstantValue; only null means
    /// unset.
    /// </summary>
    public bool HasSource => Field is { Include: true } || DateTimeFormat != null || ConstantValue != null;

    public string Describe()
    {
        // An excluded field is still described by its key, even though HasSource is false for it.
        if (Field != null) return $"({ApplicationIdentifier}) {{{Field.Key}}}";
        if (DateTimeFormat != null) return $"({ApplicationIdentifier}) print date {DateTimeFormat}";
        return ConstantValue == null ? $"({ApplicationIdentifier}) ?" : $"({ApplicationIdentifier}) \"{ConstantValue}\"";
    }
}
