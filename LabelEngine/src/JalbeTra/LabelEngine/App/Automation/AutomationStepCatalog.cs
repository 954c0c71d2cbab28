/*
 * Supplies the step types an automation editor can offer, split by phase. TypesFor picks between
 * two fixed arrays, and HttpPost and EpicorRequest appear in both, so a type string alone does not
 * tell which phase a step belongs to.
 */
namespace JalbeTra.LabelEngine.App.Automation;

/// <summary>An add-step menu entry; <see cref="Type"/> is the stored dispatch key.</summary>
public sealed class AutomationStepTypeOption
{
    public string Type { get; init; } = "";
    public string Label { get; init; } = "";
}

public static class AutomationStepCatalog
{
    /// <summary>
    /// Any phase other than Pre, including a value outside the enum, gets the post-step list.
    /// </summary>
    public static AutomationStepTypeOption[] TypesFor(AutomationStepPhase phase) =>
        phase == AutomationStepPhase.Pre ? PreStepTypes : PostStepTypes;

    /// <summary>
    /// readonly fixes only the field; the array itself is shared, so a caller that replaces an
    /// entry changes the menu for every later caller.
    /// </summary>
    public static readonly AutomationStepTypeOption[] PreStepTypes =
    [
        new() { Type = "UppercaseField", Label = "Uppercase Field" },
        new() { Type = "SetField", Label = "Set Field" },
        new() { Type = "SetFieldIfEmpty", Label = "Set Field If Empty" },
        new() { Type = "RegexMatch", Label = "Regex Match (Set Field)" },
        new() { Type = "ChoosePrinter", Label = "Choose Printer (Rules)" },
        new() { Type = "SqlLookup", Label = "SQL Lookup" },
        new() { Type = "HttpGet", Label = "HTTP GET" },
        new() { Type = "HttpPost", Label = "HTTP POST" },
        new() { Type = "EpicorRequest", Label = "Epicor Request (GET/POST)" },
    ];

    public static readonly AutomationStepTypeOption[] PostStepTypes =
    [
        new() { Type = "LogRows", Label = "Log Rows To File" },
        new() { Type = "HttpPost", Label = "HTTP POST" },
        new() { Type = "EpicorRequest", Label = "Epicor Request (GET/POST)" },
    ];
}
