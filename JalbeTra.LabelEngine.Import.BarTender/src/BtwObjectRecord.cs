namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>
/// One printable object located in the layout stream, before decoding into domain objects.
/// </summary>
internal sealed class BtwObjectRecord
{
    public required int Offset { get; init; }

    /// <summary>
    /// Settable after construction, unlike Offset.
    /// </summary>
    public int End { get; set; }

    public required BtwClassTag Tag { get; init; }

    public string? ClassName { get; set; }

    public ImportConfidence ClassConfidence { get; set; }

    /// <summary>
    /// Position values are carried as the raw integers read from the layout, with no unit
    /// conversion here.
    /// </summary>
    public int X { get; set; }

    public int Y { get; set; }

    public string? PrintCondition { get; set; }

    /// <summary>
    /// Byte offset, within the layout stream, of the object's name-prefix byte: the byte
    /// immediately before the UTF-16 object name.
    /// </summary>
    public int AnchorByte { get; set; }

    public string? Name { get; set; }

    /// <summary>Byte offset, within the layout stream, where the class body begins.</summary>
    public int BodyStart { get; set; }
}
