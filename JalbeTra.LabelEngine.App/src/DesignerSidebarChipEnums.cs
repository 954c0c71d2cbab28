namespace JalbeTra.LabelEngine.App;

/// <summary>What a sidebar chip represents.</summary>
public enum DesignerSidebarChipType
{
    /// <summary>A CSV column.</summary>
    CsvField,

    /// <summary>A system data field.</summary>
    DataField,

    /// <summary>A user-defined custom field.</summary>
    CustomField,

    /// <summary>A QR definition.</summary>
    QrElement
}

/// <summary>Where a chip came from.</summary>
public enum DesignerSidebarChipSource
{
    CsvHeader,
    UserDataField,
    /// <summary>
    /// Comes from automation CSV mappings rather than from a loaded CSV header.
    /// </summary>
    AutomationMappedField,
    CustomField,
    QrDefinition
}
