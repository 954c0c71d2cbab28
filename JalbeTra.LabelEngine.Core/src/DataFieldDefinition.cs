/*
 * Describes one data field by its key, display name and an optional sample value.
 */
namespace JalbeTra.LabelEngine.Core;

public sealed class DataFieldDefinition
{
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? SampleValue { get; set; }
}
