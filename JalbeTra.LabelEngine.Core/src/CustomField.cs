namespace JalbeTra.LabelEngine.Core;

public enum CustomFieldType
{
    /// <summary>
    /// Values are persisted as numbers, so existing members must keep their numeric values.
    /// </summary>
    StaticText = 0,        // outputs DefaultValue as-is
    PrintDateTime = 1,     // Ship/print timestamp (auto-generated _LabelEngine.PrintDateTimeStamp)
    CurrentDateTime = 2,   // Current time at render
    PrintDate = 3,         // Ship/print timestamp date only
    CurrentDate = 4        // Current date at render
}

/// <summary>
/// A template field whose value comes from DefaultValue or from a print or current timestamp rather
/// than from row data.
/// </summary>
public sealed class CustomField
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Custom Field";
    public CustomFieldType FieldType { get; set; } = CustomFieldType.StaticText;

    // Used for static text custom fields.
    public string? DefaultValue { get; set; }

    // Optional format for date/time custom fields.
    // Examples: MM/dd/yy, MM/dd/yy HH:mm:ss
    public string? DateTimeFormat { get; set; }
}
