/*
 * Holds the state of one watch-folder run: the job, the CSV path, the loaded template document,
 * the source and physical row lists, and a case-insensitive variable bag.
 */
using System.Collections.Generic;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Automation;

public sealed class AutomationContext
{
    public WatchFolderJob Job { get; init; } = null!;
    public string CsvPath { get; init; } = "";
    public LabelTemplateDocument TemplateDocument { get; set; } = null!;

    /// <summary>
    /// Throws InvalidOperationException when the document has no template, so TemplateDocument must
    /// be set before this is read.
    /// </summary>
    public Templates Template =>
        TemplateDocument.Template ?? throw new System.InvalidOperationException("Template document does not contain a template.");

    public List<LabelRow> SourceRows { get; set; } = new();
    public List<LabelRow> PhysicalRows { get; set; } = new();
    public Dictionary<string, object?> Variables { get; } = new(System.StringComparer.OrdinalIgnoreCase);
}
