/*
 * Describes one entry in the designer sidebar: its kind, origin, display name and key, optionally
 * the custom field or QR definition behind it, plus sample text.
 */
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App;

public sealed class DesignerSidebarChip
{
    /// <summary>
    /// Each new chip gets a fresh 32-hex-digit GUID without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DesignerSidebarChipType ChipType { get; set; }
    public DesignerSidebarChipSource Source { get; set; }
    public string DisplayName { get; set; } = "";
    public string Key { get; set; } = "";
    public CustomField? CustomField { get; set; }
    public QrDefinition? QrDefinition { get; set; }
    public string? SampleValue { get; set; }
    public string? SourceDetail { get; set; }
}
