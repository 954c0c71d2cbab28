namespace JalbeTra.LabelEngine.App;

/// <summary>Predefined sheet sizes.</summary>
public enum SheetSizePreset
{
    Letter,
    A4,
    /// <summary>
    /// Custom means the sheet size is entered directly rather than taken from a preset.
    /// </summary>
    Custom
}
