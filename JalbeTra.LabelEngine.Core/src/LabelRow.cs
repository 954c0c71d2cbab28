namespace JalbeTra.LabelEngine.Core;

/// <summary>
/// One data row to print; Fields maps column keys to raw string values.
/// </summary>
public sealed class LabelRow
{
    /// <summary>
    /// Comparer is chosen by whoever builds the dictionary, so key case sensitivity depends on the
    /// caller.
    /// </summary>
    public required Dictionary<string, string> Fields { get; init; }

    /// <summary>
    /// Optional per-row printer override (from CSV "Printer" column or elsewhere).
    /// If set, we honor it. Otherwise LabelEngine decides.
    /// </summary>
    public string? PrinterName { get; set; }

    /// <summary>
    /// How many times to print this label.
    /// Coming from a CSV column like: Copies = 4
    /// </summary>
    public int Copies { get; set; } = 1;

    /// <summary>
    /// Returns null, not "", for a missing key, so callers can tell "absent" from "empty".
    /// </summary>
    public string? Get(string key) => Fields.TryGetValue(key, out var v) ? v : null;
}
