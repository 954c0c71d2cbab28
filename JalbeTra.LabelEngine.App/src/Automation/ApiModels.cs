/*
 * Request shapes for printing through the automation API: a job carries a list of rows, and each
 * row turns itself into a core LabelRow with its copies and printer name normalised.
 */
using System;
using System.Collections.Generic;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Automation;

public sealed class ApiPrintJobRequest
{
    public List<ApiPrintRow> Rows { get; set; } = new();
}

public sealed class ApiPrintRow
{
    public Dictionary<string, string?> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int Copies { get; set; } = 1;
    public string? PrinterName { get; set; }

    /// <summary>
    /// Copies below 1 become 1 (0 or -3 gives 1). A blank or whitespace printer name becomes null,
    /// and any other name is trimmed. Fields are copied into a new case-insensitive dictionary.
    /// </summary>
    public LabelRow ToLabelRow() => new()
    {
        Fields = new Dictionary<string, string>(Fields, StringComparer.OrdinalIgnoreCase),
        Copies = Math.Max(1, Copies),
        PrinterName = string.IsNullOrWhiteSpace(PrinterName) ? null : PrinterName.Trim()
    };
}
