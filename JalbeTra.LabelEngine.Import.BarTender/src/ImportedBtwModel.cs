/*
 * Defines plain data types for an imported template. They cover document metadata, preview PNG
 * bytes, objects with their geometry, fonts, data sources and confidence ratings, named data
 * sources and warnings. Apart from initializing their lists, the types carry values only.
 */
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Import.BarTender;

public enum BtwImportedObjectType
{
    Unknown,
    Text,
    QrCode,
    Code128,
    Barcode,
    Image,
    Shape
}

public enum ImportConfidence
{
    Unknown,
    Inferred,
    Exact
}

/// <summary>
/// Members are in row-major order: (int)anchor % 3 is the column (0 left, 1 centre, 2 right) and
/// (int)anchor / 3 is the row. BtwPreviewMeasurer depends on this, so reordering the members would
/// move its search windows and pinned edges.
/// </summary>
public enum BtwAnchorPoint
{
    TopLeft, TopCenter, TopRight,
    MiddleLeft, MiddleCenter, MiddleRight,
    BottomLeft, BottomCenter, BottomRight
}

public enum BtwDataSourceKind
{
    Unknown,
    Embedded,
    NamedDataSource,
    Date,
    Time,
    ObjectValue,
    Database,
    Composite
}

public enum BtwClassTagKind
{
    NewClass,
    ClassReference,
    ObjectReference
}

public sealed class ImportedBtwTemplate
{
    public required BtwDocumentMetadata Metadata { get; init; }
    public required byte[] PreviewPng { get; init; }
    public List<ImportedBtwObject> Objects { get; } = new();
    public List<BtwNamedDataSource> NamedDataSources { get; } = new();
    public List<string> Warnings { get; } = new();
}

public sealed class BtwNamedDataSource
{
    public required string Name { get; init; }
    public string? SampleValue { get; init; }
}

/// <summary>
/// The anchor position and XIn/YIn are separate values. WidthIn, HeightIn, RotationDegrees and
/// FontSizePt are nullable. Type, geometry, size and field each carry their own ImportConfidence.
/// </summary>
public sealed class ImportedBtwObject
{
    public int SourceIndex { get; init; }
    public string? OriginalName { get; init; }
    public string? ClassName { get; init; }
    public BtwImportedObjectType Type { get; init; }
    public ImportConfidence TypeConfidence { get; init; }
    public BtwAnchorPoint Anchor { get; init; }
    public double AnchorXIn { get; init; }
    public double AnchorYIn { get; init; }
    public double XIn { get; init; }
    public double YIn { get; init; }
    public double? WidthIn { get; init; }
    public double? HeightIn { get; init; }
    public ImportConfidence GeometryConfidence { get; init; }
    public ImportConfidence SizeConfidence { get; init; }
    public int? RotationDegrees { get; init; }
    public string? FontName { get; init; }
    public double? FontSizePt { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string? PrintCondition { get; init; }
    public BtwDataSourceKind DataSourceKind { get; init; }
    public string? StaticText { get; init; }
    public string? SourceFieldName { get; init; }
    public string? DateTimeFormat { get; init; }
    public string? SampleValue { get; init; }
    public ImportConfidence FieldConfidence { get; init; }
    /// <summary>
    /// Segments, PayloadHints and Notes are get-only lists that start empty, so they are filled in
    /// place instead of assigned.
    /// </summary>
    public List<BtwTextSegment> Segments { get; } = new();
    public List<BtwPayloadHint> PayloadHints { get; } = new();
    public List<string> Notes { get; } = new();
}

public sealed class BtwTextSegment
{
    public BtwDataSourceKind Kind { get; init; }
    public string? Text { get; init; }
    public string? SourceFieldName { get; init; }
    public string? DateTimeFormat { get; init; }
    public string? SampleValue { get; init; }
}

public sealed class BtwPayloadHint
{
    public string? ApplicationIdentifier { get; init; }
    public string? SourceObjectName { get; init; }
    public string? SourceFieldName { get; init; }
    public string? DateTimeFormat { get; init; }
    public string? ConstantValue { get; init; }
}
