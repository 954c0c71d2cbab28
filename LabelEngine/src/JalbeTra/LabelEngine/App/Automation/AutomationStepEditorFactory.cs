/*
 * Builds the WPF editing panel for one automation step. Build stacks a type label, a usage
 * callout, a name box and a section chosen by the step's Type string, all inside a scroll viewer.
 * Each input writes straight into the step it was given: Settings through GetSetting/SetSetting,
 * the Parameters, Map, Headers and Body dictionaries through BuildKeyValueEditor, and Rules
 * through BuildRulesEditor. The caller therefore sees edits without any save step. Values written
 * through SetSetting are removed when blank, and flags are stored as "true" or left absent. The
 * dictionary and rule editors redraw their rows from the underlying collection after every add,
 * remove or reorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalbeTra.LabelEngine.App;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.App.Automation;

/// <summary>
/// Builds the per-type editor UI (section titles, per-type usage callout, inputs bound
/// directly to the step's own dictionaries and rule list by reference) for one automation step.
/// The step is modified in place as the user edits; the change callback fires when the
/// step name is edited.
/// </summary>
public static class AutomationStepEditorFactory
{
    /// <summary>
    /// The result is a ScrollViewer around one vertical stack. Only the HttpPost editor uses phase,
    /// and only the SqlLookup and EpicorRequest editors use connectionSettings. availableFields
    /// feeds every field picker. onChanged is passed only to the name box, so the other inputs
    /// change the step silently.
    /// </summary>
    public static FrameworkElement Build(AutomationStepDefinition step, AutomationStepPhase phase, ConnectionSettings connectionSettings,
        IReadOnlyList<DesignerSidebarChip> availableFields, Action onChanged)
    {
        var root = new StackPanel { Margin = new Thickness(4) };

        root.Children.Add(BuildHeader(step));
        root.Children.Add(BuildUsageCallout(step.Type));

        // The name box writes on every keystroke. Whitespace-only text becomes null and anything
        // else is trimmed, so "  Lookup " is stored as "Lookup" while the box still shows the
        // spaces.
        root.Children.Add(BuildLabeledTextBox("Step Name (optional)", step.Name ?? "",
            v => { step.Name = string.IsNullOrWhiteSpace(v) ? null : v.Trim(); onChanged(); }));

        // The match is an exact, case-sensitive comparison against the Type string. SetField and
        // SetFieldIfEmpty share one editor and differ only in the hint line. HttpGet and HttpPost
        // also share one, and includeBody decides whether the Body editor appears. Any other
        // string, including a different casing, falls to the generic editor.
        UIElement typeEditor = step.Type switch
        {
            "UppercaseField" => BuildUppercaseField(step, availableFields),
            "SetField" => BuildSetField(step, "Overwrites the field's current value on every row.", availableFields),
            "SetFieldIfEmpty" => BuildSetField(step, "Only sets the field when it is currently blank.", availableFields),
            "RegexMatch" => BuildRegexMatch(step, availableFields),
            "ChoosePrinter" => BuildChoosePrinter(step, availableFields),
            "SqlLookup" => BuildSqlLookup(step, connectionSettings, availableFields),
            "HttpGet" => BuildHttpRequest(step, phase, includeBody: false, availableFields),
            "HttpPost" => BuildHttpRequest(step, phase, includeBody: true, availableFields),
            "EpicorRequest" => BuildEpicorRequest(step, connectionSettings, availableFields),
            "LogRows" => BuildLogRows(step),
            _ => BuildGenericFallback(step, availableFields)
        };
        root.Children.Add(typeEditor);

        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root
        };
    }

    private static UIElement BuildHeader(AutomationStepDefinition step)
    {
        // Pre-step types are searched before post-step types, and the first entry whose Type
        // matches supplies the display label. A type in neither catalog list shows its raw Type
        // string instead.
        string label = AutomationStepCatalog.PreStepTypes.Concat(AutomationStepCatalog.PostStepTypes)
            .FirstOrDefault(x => x.Type == step.Type)?.Label ?? step.Type;
        return new TextBlock { Text = "Step Type: " + label, Foreground = SectionBrush, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10) };
    }

    private static UIElement BuildUsageCallout(string stepType)
    {
        // The callout text is picked by the same Type strings as Build's switch. The default text
        // goes with the generic editor that Build uses for unknown types.
        string text = stepType switch
        {
            "UppercaseField" => "Uppercases the value of a single field on every row. Use it to normalize inconsistent casing in source data - e.g. a part number that sometimes comes in lowercase - before it's printed or used by a later step.",
            "SetField" => "Writes a literal value or a {FieldName}-token template into a field, overwriting whatever was already there on every row. Use it to compose a new field from others, or hardcode a constant value across a whole job.",
            "SetFieldIfEmpty" => "Same as Set Field, but only writes when the field is currently blank - existing values are left alone. Use it to fill in a default without clobbering a value another step (or the source data) already supplied.",
            "RegexMatch" => "Tests a field against a regular expression and writes one of two values into a target field depending on whether it matched - a structured stand-in for a scripted if/then check, no scripting engine required. Chain a Choose Printer step afterward to route based on the result.",
            "ChoosePrinter" => "Picks a printer for the row by testing field values against an ordered list of rules - the first rule that matches wins. If nothing matches, the job's own Default Printer is used instead.",
            "SqlLookup" => "Runs a query against one of your saved SQL Server connections (Automation > SQL Connections) and maps columns from the first returned row into fields. Use {FieldName} tokens in the query to filter by the current row - e.g. a WHERE clause keyed on the row's part number.",
            "HttpGet" => "Calls an external HTTP endpoint with no request body and maps values out of the JSON response into fields using a JSON path (e.g. data.customerName). The URL and headers can use {FieldName} tokens. Mark it Required to fail the row if the call doesn't succeed.",
            "HttpPost" => "Same as HTTP GET, but sends a JSON body you compose (also token-able) with the request - use it when the external system needs data sent to it, not just looked up.",
            "EpicorRequest" => "Calls a saved Epicor environment's own REST API directly (Automation > Epicor Connections) - not LabelEngine's API, the customer's. The bearer-token exchange is handled automatically behind the scenes; you just supply a resource path and a response mapping, same as HTTP GET/POST.",
            "LogRows" => "Writes the current row values to LabelEngine's log without printing anything - a way to inspect exactly what a job's earlier steps produced before trusting it to run unattended.",
            _ => "This step type doesn't have a built-in editor - the raw Settings/Parameters/Map below cover every field it uses, so nothing is hidden even for a hand-edited or unrecognized step."
        };

        // The colours are fixed and new brushes are created on each call. The callout does not
        // depend on the step's data beyond its type.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(27, 42, 56)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(46, 91, 122)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(184, 212, 232)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            }
        };
    }

    private static UIElement BuildUppercaseField(AutomationStepDefinition step, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();
        // This is the non-editable field picker, so only a listed field can be chosen, or the
        // value already stored. A new field cannot be typed here, unlike the SetField target.
        stack.Children.Add(BuildFieldReferenceCombo("Field", availableFields, GetSetting(step, "Field"),
            v => SetSetting(step, "Field", v), "The field to uppercase on every source row."));
        return stack;
    }

    private static UIElement BuildSetField(AutomationStepDefinition step, string hint, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = hint, Foreground = new SolidColorBrush(Color.FromRgb(144, 144, 144)), FontSize = 11,
            Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap
        });
        // The editable picker lets a field name that doesn't exist yet be typed, so this step can
        // create a field as well as overwrite one.
        stack.Children.Add(BuildEditableFieldCombo("Field", availableFields, GetSetting(step, "Field"),
            v => SetSetting(step, "Field", v), "Pick an existing field to overwrite, or type a new field name to create one."));
        // Value is multi-line and saved per keystroke through SetSetting. A value cleared to
        // whitespace removes the "Value" key entirely.
        stack.Children.Add(BuildLabeledTextBox("Value", GetSetting(step, "Value"), v => SetSetting(step, "Value", v),
            multiline: true, tooltip: "Literal text plus {FieldName} tokens, e.g. \"{PartNumber}-{Color}\"."));
        return stack;
    }

    private static UIElement BuildRegexMatch(AutomationStepDefinition step, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "Tests a field against a regular expression and writes one of two values depending on whether it matched.",
            Foreground = new SolidColorBrush(Color.FromRgb(144, 144, 144)), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // The tested field and the TargetField below are separate settings, so the result can go
        // to the same field or a different one.
        stack.Children.Add(BuildFieldReferenceCombo("Field To Test", availableFields, GetSetting(step, "Field"),
            v => SetSetting(step, "Field", v), "The field whose value is tested against the pattern below."));
        stack.Children.Add(BuildLabeledTextBox("Pattern (.NET regular expression)", GetSetting(step, "Pattern"),
            v => SetSetting(step, "Pattern", v), multiline: true, minHeight: 50,
            tooltip: "e.g. ^22-(?:I[1-9]|H1[0-9])[A-Za-z]$"));
        // Case-insensitivity is kept as the "CaseInsensitive" setting: the string "true" when
        // ticked, or no key at all when cleared.
        stack.Children.Add(BuildLabeledCheckBox("Case Insensitive", IsCaseInsensitive(step),
            v => SetCaseInsensitive(step, v)));
        stack.Children.Add(BuildEditableFieldCombo("Target Field", availableFields, GetSetting(step, "TargetField"),
            v => SetSetting(step, "TargetField", v), "Pick an existing field to overwrite, or type a new field name to create one."));
        stack.Children.Add(BuildLabeledTextBox("Value If Matched", GetSetting(step, "MatchValue"),
            v => SetSetting(step, "MatchValue", v), tooltip: "Literal text plus {FieldName} tokens."));
        stack.Children.Add(BuildLabeledTextBox("Value If Not Matched", GetSetting(step, "NoMatchValue"),
            v => SetSetting(step, "NoMatchValue", v), tooltip: "Literal text plus {FieldName} tokens."));
        return stack;
    }

    private static UIElement BuildChoosePrinter(AutomationStepDefinition step, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();
        // The default printer is plain text. The picker button only fills the text box, which then
        // saves through the box's own change handler.
        stack.Children.Add(BuildLabeledTextBoxWithPrinterPicker("Default Printer (optional)",
            GetSetting(step, "DefaultPrinter"), v => SetSetting(step, "DefaultPrinter", v)));
        stack.Children.Add(new TextBlock
        {
            Text = "Rules are evaluated top to bottom; the first matching rule sets the printer for that row.",
            Foreground = new SolidColorBrush(Color.FromRgb(144, 144, 144)), FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 4)
        });
        // The rules editor receives step.Rules itself, so adding, removing or reordering rows
        // changes the step's list directly.
        stack.Children.Add(BuildRulesEditor(step.Rules, availableFields));
        return stack;
    }

    private static UIElement BuildSqlLookup(AutomationStepDefinition step, ConnectionSettings connectionSettings, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();

        // Connection names come from the saved SQL connections, with blank names dropped. Because
        // the combo is editable, a name not in this list can still be typed and stored under
        // "ConnectionStringName".
        var connectionOptions = connectionSettings.SqlConnections.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        stack.Children.Add(BuildLabeledEditableCombo("Connection (from Sql Connections)", connectionOptions,
            GetSetting(step, "ConnectionStringName"), v => SetSetting(step, "ConnectionStringName", v)));

        stack.Children.Add(BuildLabeledTextBox("Query", GetSetting(step, "Query"), v => SetSetting(step, "Query", v),
            multiline: true, minHeight: 70, tooltip: "SQL text. Use @ParamName placeholders matching the Parameters below."));

        // Three columns, star / 12 px / star, put the timeout box and the Required checkbox side
        // by side with a fixed gap.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The timeout is stored as the raw text typed, with no numeric check here. Clearing it
        // removes "CommandTimeoutSeconds" through SetSetting.
        var timeoutBox = BuildLabeledTextBox("Command Timeout (seconds)", GetSetting(step, "CommandTimeoutSeconds"),
            v => SetSetting(step, "CommandTimeoutSeconds", v), tooltip: "Blank defaults to 30 seconds.");
        Grid.SetColumn(timeoutBox, 0);
        var requiredCheck = BuildLabeledCheckBox("Required (fail job if no row is found)", IsRequired(step),
            v => SetRequired(step, v));
        Grid.SetColumn(requiredCheck, 2);
        row.Children.Add(timeoutBox);
        row.Children.Add(requiredCheck);
        stack.Children.Add(row);

        // Parameter values get field suggestions shown as tokens: a field key PartNumber is
        // offered as "{PartNumber}". Typing free text is still allowed.
        stack.Children.Add(BuildKeyValueEditor("Parameters  (@name  →  value template)", step.Parameters, "parameter",
            hint: "{FieldName} tokens are resolved per-row before the query runs.", keyPlaceholder: "ParamName", valuePlaceholder: "{FieldName}",
            valueFieldOptions: availableFields));
        // The mapping's key is the target field, so suggestions are offered on the key column here
        // rather than on the value.
        stack.Children.Add(BuildKeyValueEditor("Result Mapping  (target field  →  SQL column)", step.Map, "mapping",
            hint: "Copies each named SQL column from the matched row into the label's field data.",
            keyPlaceholder: "TargetField", valuePlaceholder: "SqlColumnName",
            keyFieldOptions: availableFields));

        return stack;
    }

    private static UIElement BuildHttpRequest(AutomationStepDefinition step, AutomationStepPhase phase, bool includeBody, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();

        stack.Children.Add(BuildLabeledTextBox("Url", GetSetting(step, "Url"), v => SetSetting(step, "Url", v),
            tooltip: "May include {FieldName} tokens, e.g. https://api.example.com/lookup/{PartNumber}"));

        // The row mode picker appears only for a request with a body in the Post phase. With no
        // stored "Mode" it shows PerSourceRow, but that default is not written to Settings until
        // the user picks an item, because the handler is attached after the initial selection.
        if (includeBody && phase == AutomationStepPhase.Post)
        {
            stack.Children.Add(BuildLabeledCombo("Rows To Send", new[] { "PerSourceRow", "PerPhysicalRow" },
                GetSetting(step, "Mode") is { Length: > 0 } m ? m : "PerSourceRow",
                v => SetSetting(step, "Mode", v)));
        }

        stack.Children.Add(BuildLabeledCheckBox("Required (fail job on non-success response)", IsRequired(step),
            v => SetRequired(step, v)));

        // Headers get no field suggestions on either column; tokens must be typed by hand.
        stack.Children.Add(BuildKeyValueEditor("Headers  (name  →  value template)", step.Headers, "header",
            hint: "{FieldName} tokens are resolved per-row.", keyPlaceholder: "X-Header-Name", valuePlaceholder: "{FieldName}"));

        // Only HttpPost reaches this branch, so HttpGet never shows a Body editor. Body entries
        // already stored on a GET step are left untouched.
        if (includeBody)
        {
            stack.Children.Add(BuildKeyValueEditor("Body Fields  (key  →  value template)", step.Body, "body field",
                hint: "Sent as a JSON object.", keyPlaceholder: "fieldName", valuePlaceholder: "{FieldName}"));
        }

        // This editor is bound to the same step.Map used by every mapping editor, so the
        // target-field-to-path pairs live beside any other Map content.
        stack.Children.Add(BuildKeyValueEditor("Response Mapping  (target field  →  JSON path)", step.Map, "mapping",
            hint: "JSON path into the response body, e.g. data.customerName.", keyPlaceholder: "TargetField", valuePlaceholder: "data.value",
            keyFieldOptions: availableFields));

        return stack;
    }

    private static UIElement BuildEpicorRequest(AutomationStepDefinition step, ConnectionSettings connectionSettings, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();

        // This mirrors the SQL connection list but reads connectionSettings.EpicorConnections. The
        // chosen name is stored under "Connection".
        var epicorOptions = connectionSettings.EpicorConnections.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        stack.Children.Add(BuildLabeledEditableCombo("Epicor Connection (from Epicor Connections)", epicorOptions,
            GetSetting(step, "Connection"), v => SetSetting(step, "Connection", v)));

        // As with Rows To Send, a missing "Method" displays GET without writing it. Only an actual
        // selection change stores the value.
        stack.Children.Add(BuildLabeledCombo("Method", new[] { "GET", "POST" },
            GetSetting(step, "Method") is { Length: > 0 } m ? m : "GET", v => SetSetting(step, "Method", v)));

        stack.Children.Add(BuildLabeledTextBox("Resource Path", GetSetting(step, "Resource"), v => SetSetting(step, "Resource", v),
            tooltip: "Appended to the connection's OData base URL, e.g. Erp.BO.PartSvc/Parts or Erp.BO.PartSvc/Parts(\"{PartNumber}\"). May include {FieldName} tokens."));

        stack.Children.Add(BuildLabeledCheckBox("Required (fail job on non-success response)", IsRequired(step),
            v => SetRequired(step, v)));

        stack.Children.Add(BuildKeyValueEditor("Extra Headers  (name  →  value template)", step.Headers, "header",
            hint: "The Bearer token and X-API-Key are added automatically from the selected connection - only add headers Epicor needs beyond those.",
            keyPlaceholder: "Header-Name", valuePlaceholder: "{FieldName}"));

        // The Body editor is shown whichever method is selected; nothing here hides or clears it
        // when GET is picked.
        stack.Children.Add(BuildKeyValueEditor("Body Fields  (key  →  value template)", step.Body, "body field",
            hint: "Sent as a JSON object. Ignored for GET requests.", keyPlaceholder: "fieldName", valuePlaceholder: "{FieldName}"));

        stack.Children.Add(BuildKeyValueEditor("Response Mapping  (target field  →  JSON path)", step.Map, "mapping",
            hint: "JSON path into the response body, e.g. value[0].PartNum.", keyPlaceholder: "TargetField", valuePlaceholder: "data.value",
            keyFieldOptions: availableFields));

        return stack;
    }

    private static UIElement BuildLogRows(AutomationStepDefinition step)
    {
        var stack = new StackPanel();
        // The folder is free text. Clearing it removes "Folder" through SetSetting.
        stack.Children.Add(BuildLabeledTextBox("Folder (optional)", GetSetting(step, "Folder"), v => SetSetting(step, "Folder", v),
            tooltip: "Blank uses a default AutomationLogs folder next to the application."));
        return stack;
    }

    /// <summary>
    /// All six collections of the step are exposed raw, so a step of an unknown type can still be
    /// viewed and edited without any of its data being hidden.
    /// </summary>
    private static UIElement BuildGenericFallback(AutomationStepDefinition step, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"Unrecognized step type \"{step.Type}\" - showing all raw fields so nothing is lost.",
            Foreground = new SolidColorBrush(Color.FromRgb(230, 120, 120)), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        stack.Children.Add(BuildKeyValueEditor("Settings", step.Settings, "setting"));
        stack.Children.Add(BuildKeyValueEditor("Parameters", step.Parameters, "parameter"));
        stack.Children.Add(BuildKeyValueEditor("Map", step.Map, "mapping", keyFieldOptions: availableFields));
        stack.Children.Add(BuildKeyValueEditor("Headers", step.Headers, "header"));
        stack.Children.Add(BuildKeyValueEditor("Body", step.Body, "body field"));
        stack.Children.Add(BuildRulesEditor(step.Rules, availableFields));
        return stack;
    }

    // ------------------------------------------------------------------
    // Shared editor building blocks
    // ------------------------------------------------------------------

    private static readonly Brush LabelBrush = new SolidColorBrush(Color.FromRgb(208, 208, 208));
    /// <summary>
    /// These brushes are shared by every editor built here. Labels, hints and section titles each
    /// get one fixed colour.
    /// </summary>
    private static readonly Brush HintBrush = new SolidColorBrush(Color.FromRgb(144, 144, 144));
    private static readonly Brush SectionBrush = Brushes.White;

    /// <summary>
    /// A missing key and a key holding null both read as "", so callers never get null. Whether the
    /// lookup ignores case depends on the Settings dictionary's own comparer.
    /// </summary>
    private static string GetSetting(AutomationStepDefinition step, string key)
        => step.Settings.TryGetValue(key, out string? v) ? v ?? "" : "";

    /// <summary>
    /// Whitespace-only input deletes the key instead of storing it, and other text is stored
    /// untrimmed. So "  " removes the entry, while " x " is saved as " x ".
    /// </summary>
    private static void SetSetting(AutomationStepDefinition step, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) step.Settings.Remove(key);
        else step.Settings[key] = value;
    }

    /// <summary>
    /// Any casing of "true" counts as set, and every other value, including a missing key, reads as
    /// false.
    /// </summary>
    private static bool IsRequired(AutomationStepDefinition step)
        => string.Equals(GetSetting(step, "Required"), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Setting stores the exact text "true" and clearing removes the key, so a false flag never
    /// appears in Settings.
    /// </summary>
    private static void SetRequired(AutomationStepDefinition step, bool value)
    {
        if (value) step.Settings["Required"] = "true";
        else step.Settings.Remove("Required");
    }

    /// <summary>
    /// This reads the flag the same way as IsRequired, but under the "CaseInsensitive" key.
    /// </summary>
    private static bool IsCaseInsensitive(AutomationStepDefinition step)
        => string.Equals(GetSetting(step, "CaseInsensitive"), "true", StringComparison.OrdinalIgnoreCase);

    private static void SetCaseInsensitive(AutomationStepDefinition step, bool value)
    {
        if (value) step.Settings["CaseInsensitive"] = "true";
        else step.Settings.Remove("CaseInsensitive");
    }

    /// <summary>
    /// The text box reports every keystroke through TextChanged. The handler is attached after Text
    /// is set, so the initial value never triggers onChange. Minimum height: an explicit minHeight
    /// wins (70 gives 70), otherwise multi-line boxes get 50 and single-line boxes 0.
    /// </summary>
    private static FrameworkElement BuildLabeledTextBox(string label, string initial, Action<string> onChange,
        bool multiline = false, double minHeight = 0, string? tooltip = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });
        var box = new TextBox
        {
            Text = initial,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = minHeight > 0 ? minHeight : (multiline ? 50 : 0),
            FontFamily = new FontFamily("Consolas"),
            ToolTip = tooltip
        };
        box.TextChanged += (_, _) => onChange(box.Text);
        stack.Children.Add(box);
        return stack;
    }

    /// <summary>
    /// Checked and Unchecked are wired after IsChecked is set, so building the box does not report
    /// its initial state. Each later toggle reports true or false.
    /// </summary>
    private static FrameworkElement BuildLabeledCheckBox(string label, bool initial, Action<bool> onChange)
    {
        var cb = new CheckBox { Content = label, Foreground = LabelBrush, IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 8) };
        cb.Checked += (_, _) => onChange(true);
        cb.Unchecked += (_, _) => onChange(false);
        return cb;
    }

    /// <summary>
    /// Selection is matched against the options by equality. An initial value that is not in the
    /// list (including "") falls back to showing the first option. Because SelectionChanged is
    /// attached afterwards, that fallback is not reported and the stored value stays as it was.
    /// </summary>
    private static FrameworkElement BuildLabeledCombo(string label, IReadOnlyList<string> options, string initial, Action<string> onChange)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });
        var combo = new ComboBox { ItemsSource = options, SelectedItem = initial };
        if (combo.SelectedItem == null && options.Count > 0) combo.SelectedIndex = 0;
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is string s) onChange(s); };
        stack.Children.Add(combo);
        return stack;
    }

    /// <summary>
    /// Typed text is committed when focus leaves, and a picked item is committed on
    /// SelectionChanged. Neither path trims, and blank text ends up removing the setting through
    /// SetSetting.
    /// </summary>
    private static FrameworkElement BuildLabeledEditableCombo(string label, IReadOnlyList<string> options, string initial, Action<string> onChange)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });
        var combo = new ComboBox { ItemsSource = options, IsEditable = true, Text = initial };
        combo.LostFocus += (_, _) => onChange(combo.Text);
        // Text still holds the old value while SelectionChanged runs, so a picked item is read
        // from SelectedItem.
        combo.SelectionChanged += (_, _) => onChange(combo.SelectedItem as string ?? combo.Text);
        stack.Children.Add(combo);
        return stack;
    }

    /// <summary>
    /// Label-wrapped version of <see cref="BuildFieldReferenceComboControl"/>.
    /// </summary>
    private static FrameworkElement BuildFieldReferenceCombo(string label, IReadOnlyList<DesignerSidebarChip> availableFields,
        string initialKey, Action<string> onChange, string? tooltip = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });
        stack.Children.Add(BuildFieldReferenceComboControl(availableFields, initialKey, onChange, tooltip));
        return stack;
    }

    /// <summary>
    /// The field list is copied first, so inserting an extra entry never alters the caller's list.
    /// Matching on Key ignores case, and the callback receives chip.Key, not the display name.
    /// Changes are reported only on a selection change made after construction.
    /// </summary>
    private static ComboBox BuildFieldReferenceComboControl(IReadOnlyList<DesignerSidebarChip> availableFields,
        string initialKey, Action<string> onChange, string? tooltip = null)
    {
        var options = availableFields.ToList();
        DesignerSidebarChip? selected = options.FirstOrDefault(f => string.Equals(f.Key, initialKey, StringComparison.OrdinalIgnoreCase));
        // A stored key missing from the field list is kept visible by adding a synthetic entry at
        // the top. For example, initialKey "PartNo" with fields [PartNumber, Color] gives [PartNo
        // (not in current field list), PartNumber, Color] with the first one selected. A blank key
        // adds nothing and leaves the combo unselected.
        if (selected == null && !string.IsNullOrWhiteSpace(initialKey))
        {
            selected = new DesignerSidebarChip { DisplayName = initialKey + "  (not in current field list)", Key = initialKey };
            options.Insert(0, selected);
        }
        var combo = new ComboBox
        {
            ItemsSource = options,
            DisplayMemberPath = "DisplayName",
            SelectedItem = selected,
            ToolTip = tooltip
        };
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is DesignerSidebarChip chip) onChange(chip.Key);
        };
        return combo;
    }

    /// <summary>
    /// Editable combo populated from the same sidebar field list, still allows typing a brand-new
    /// field name not already present (e.g. a TargetField the user wants to create).
    /// </summary>
    private static FrameworkElement BuildEditableFieldCombo(string label, IReadOnlyList<DesignerSidebarChip> availableFields,
        string initialKey, Action<string> onChange, string? tooltip = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });
        // Suggestions are the non-blank field keys with case-insensitive duplicates removed, so
        // PartNumber and partnumber appear once. The committed text is trimmed before it is handed
        // on.
        var options = availableFields.Select(f => f.Key).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var combo = new ComboBox { ItemsSource = options, IsEditable = true, Text = initialKey, ToolTip = tooltip };
        combo.LostFocus += (_, _) => onChange(combo.Text.Trim());
        combo.SelectionChanged += (_, _) => onChange(combo.Text.Trim());
        stack.Children.Add(combo);
        return stack;
    }

    /// <summary>
    /// A text box with a standard Windows print-queue picker next to it.
    /// </summary>
    private static FrameworkElement BuildLabeledTextBoxWithPrinterPicker(string label, string initial, Action<string> onChange)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        stack.Children.Add(new TextBlock { Text = label, Foreground = LabelBrush, Margin = new Thickness(0, 0, 0, 2) });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var box = new TextBox { Text = initial };
        box.TextChanged += (_, _) => onChange(box.Text);
        Grid.SetColumn(box, 0);

        var pick = new Button { Content = "Select...", Padding = new Thickness(8, 2, 8, 2) };
        pick.Click += (_, _) =>
        {
            var dialog = new PrintDialog();
            bool ok = dialog.ShowDialog() == true;
            // Only a confirmed dialog changes the box. Setting Text fires TextChanged, which is
            // what stores the chosen queue name. Cancelling leaves both the box and the setting as
            // they were.
            if (ok) box.Text = dialog.PrintQueue.FullName;
        };
        Grid.SetColumn(pick, 2);

        grid.Children.Add(box);
        grid.Children.Add(pick);
        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Renders a string-to-string dictionary as an editable name/value row list with add/remove,
    /// bound directly to the dictionary by reference; the whole list is rebuilt on any
    /// structural change.
    ///
    /// keyFieldOptions / valueFieldOptions, when supplied, upgrade that column's plain TextBox
    /// to an editable field picker; value options are offered as {FieldName} tokens.
    /// </summary>
    private static FrameworkElement BuildKeyValueEditor(string title, Dictionary<string, string> dict, string noun,
        string? hint = null, string keyPlaceholder = "Key", string valuePlaceholder = "Value",
        IReadOnlyList<DesignerSidebarChip>? keyFieldOptions = null,
        IReadOnlyList<DesignerSidebarChip>? valueFieldOptions = null)
    {
        // Each editor is laid out as a title, an optional hint, a row list and an add button, in
        // that order. Only the row list is cleared and rebuilt.
        var outer = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
        outer.Children.Add(new TextBlock { Text = title, Foreground = SectionBrush, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        if (!string.IsNullOrWhiteSpace(hint))
            outer.Children.Add(new TextBlock { Text = hint, Foreground = HintBrush, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });

        var listStack = new StackPanel();
        outer.Children.Add(listStack);

        // One row is drawn per key, iterating a copy of the keys. Each row's key control carries
        // in its Tag the key the row is currently bound to. All value and remove handlers look up
        // the dictionary through that Tag, so they keep working after a rename.
        void Rebuild()
        {
            listStack.Children.Clear();
            foreach (string key in dict.Keys.ToList())
            {
                string originalKey = key;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                // The columns are key (1*), gap, value (1.6*), gap and the remove button, so
                // values get more width than keys.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Control keyBox;
                if (keyFieldOptions != null)
                {
                    // Key suggestions are distinct non-blank field keys. The row's own key is put
                    // in Text, so it shows even when it is not one of the suggestions.
                    string[] keyOptions = keyFieldOptions.Select(f => f.Key).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    keyBox = new ComboBox { ItemsSource = keyOptions, IsEditable = true, Text = originalKey, Tag = originalKey, ToolTip = keyPlaceholder };
                }
                else
                {
                    keyBox = new TextBox { Text = originalKey, Tag = originalKey, ToolTip = keyPlaceholder };
                }
                Grid.SetColumn(keyBox, 0);

                Control valueBox;
                if (valueFieldOptions != null)
                {
                    // Field keys are wrapped as tokens for the value column: "Color" becomes
                    // "{Color}".
                    string[] valueOptions = valueFieldOptions.Select(f => f.Key).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).Select(k => "{" + k + "}").ToArray();
                    var valueCombo = new ComboBox { ItemsSource = valueOptions, IsEditable = true, Text = dict[originalKey] ?? "", ToolTip = valuePlaceholder, FontFamily = new FontFamily("Consolas") };
                    // A typed value is saved when the combo loses focus. If the row's key has been
                    // blanked or no longer exists in the dictionary, the edit is dropped, so a
                    // value can never create an entry by itself.
                    valueCombo.LostFocus += (_, _) =>
                    {
                        string currentKey = (string)keyBox.Tag;
                        if (!string.IsNullOrWhiteSpace(currentKey) && dict.ContainsKey(currentKey))
                            dict[currentKey] = valueCombo.Text;
                    };
                    // A picked suggestion is read from SelectedItem, falling back to Text when
                    // nothing is selected.
                    valueCombo.SelectionChanged += (_, _) =>
                    {
                        string currentKey = (string)keyBox.Tag;
                        if (!string.IsNullOrWhiteSpace(currentKey) && dict.ContainsKey(currentKey))
                            dict[currentKey] = valueCombo.SelectedItem as string ?? valueCombo.Text;
                    };
                    valueBox = valueCombo;
                }
                else
                {
                    var valueTextBox = new TextBox { Text = dict[originalKey] ?? "", ToolTip = valuePlaceholder, FontFamily = new FontFamily("Consolas") };
                    // Plain value boxes save on every keystroke, under the same rule that the
                    // row's current key must be non-blank and present.
                    valueTextBox.TextChanged += (_, _) =>
                    {
                        string currentKey = (string)keyBox.Tag;
                        if (!string.IsNullOrWhiteSpace(currentKey) && dict.ContainsKey(currentKey))
                            dict[currentKey] = valueTextBox.Text;
                    };
                    valueBox = valueTextBox;
                }
                Grid.SetColumn(valueBox, 2);

                Control keyControl = keyBox;
                Control valueControl = valueBox;

                // Both key control types are read through one helper, so the rename logic works
                // whichever control the row uses.
                string ReadKey() => keyControl is ComboBox cb ? cb.Text : ((TextBox)keyControl).Text;

                // Renames the entry when the key box loses focus, moving its value to the new key;
                // a blank key drops the entry.
                void CommitKeyRename()
                {
                    string current = (string)keyControl.Tag;
                    string newKey = ReadKey().Trim();
                    // An identical key ends here with no change. A case-only change such as
                    // "partno" to "PartNo" is compared as different and continues. The duplicate
                    // check below lets it through when the dictionary's comparer treats both as
                    // equal, so the entry is re-added under the new casing.
                    if (newKey == current) return;

                    // A key another row already uses is refused and the old key shown again, so
                    // neither entry is overwritten.
                    if (dict.ContainsKey(newKey) && !dict.Comparer.Equals(newKey, current))
                    {
                        // Only the control's text is reset. Tag keeps the old key, so the row
                        // stays bound to its original entry.
                        if (keyControl is ComboBox kc) kc.Text = current; else ((TextBox)keyControl).Text = current;
                        return;
                    }

                    // The value comes from the dictionary when the old key is still there.
                    // Otherwise the row's visible value text is used. For example, a row whose key
                    // was blanked earlier (Tag "") and is then given "Lot" gets back the value it
                    // still displays.
                    string oldValue = valueControl is ComboBox vc ? vc.Text : ((TextBox)valueControl).Text;
                    if (!dict.TryGetValue(current, out string? existing)) existing = oldValue;
                    dict.Remove(current);

                    // A blank key leaves the entry removed but keeps the row on screen. Setting
                    // Tag to "" makes later value edits on this row do nothing until a key is
                    // typed again.
                    if (string.IsNullOrWhiteSpace(newKey))
                    {
                        keyControl.Tag = "";
                        return;
                    }

                    // The value moves to the new key, and Tag is updated so the value and remove
                    // handlers follow it. No rebuild happens, so the row keeps its place on
                    // screen.
                    dict[newKey] = existing;
                    keyControl.Tag = newKey;
                }

                // A rename is committed only when focus leaves the key control, not per keystroke.
                // Half-typed keys therefore never become dictionary entries.
                if (keyControl is TextBox keyTextBox)
                    keyTextBox.LostFocus += (_, _) => CommitKeyRename();
                else if (keyControl is ComboBox keyCombo)
                    keyCombo.LostFocus += (_, _) => CommitKeyRename();

                var removeButton = new Button { Content = "✕", Width = 26, Margin = new Thickness(0) };
                Grid.SetColumn(removeButton, 4);
                // The entry is removed by its Tag key before redrawing. A row already unbound (Tag
                // "") just disappears on the rebuild, because its key is no longer in the
                // dictionary.
                removeButton.Click += (_, _) =>
                {
                    string currentKey = (string)keyControl.Tag;
                    if (!string.IsNullOrWhiteSpace(currentKey)) dict.Remove(currentKey);
                    Rebuild();
                };

                row.Children.Add(keyBox);
                row.Children.Add(valueBox);
                row.Children.Add(removeButton);
                listStack.Children.Add(row);
            }
        }

        // A new entry uses the placeholder text as its key with an empty value. For example, with
        // keyPlaceholder "ParamName" and that key already present, the new key is "ParamName2".
        void AddNew()
        {
            string baseName = keyPlaceholder;
            string unique = MakeUniqueKey(dict, baseName);
            dict[unique] = "";
            Rebuild();
        }

        Rebuild();

        var addButton = new Button { Content = $"+ Add {noun}", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 2, 0, 0) };
        addButton.Click += (_, _) => AddNew();
        outer.Children.Add(addButton);

        return outer;
    }

    /// <summary>
    /// The dictionary's own comparer decides what counts as taken. Numbering starts at 2, so for
    /// base "Key" with Key and Key2 present, the loop tries Key2, then returns Key3.
    /// </summary>
    private static string MakeUniqueKey(Dictionary<string, string> dict, string baseName)
    {
        if (!dict.ContainsKey(baseName)) return baseName;
        int n = 2;
        while (dict.ContainsKey(baseName + n)) n++;
        return baseName + n;
    }

    /// <summary>
    /// These operators are the fixed list offered for each rule. The first one, Equals, is what a
    /// rule with an unlisted or missing operator displays.
    /// </summary>
    private static readonly string[] RuleOperators = new[] { "Equals", "NotEquals", "StartsWith", "Contains", "EndsWith", "IsEmpty", "IsNotEmpty" };

    /// <summary>
    /// ChoosePrinter's ordered rule list: Field is a dropdown backed by the sidebar field list,
    /// Operator a dropdown of the fixed engine set. Rows can be moved up/down or removed,
    /// and are bound directly to the step's own List&lt;AutomationRuleDefinition&gt; by reference.
    /// </summary>
    private static UIElement BuildRulesEditor(List<AutomationRuleDefinition> rules, IReadOnlyList<DesignerSidebarChip> availableFields)
    {
        var outer = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        outer.Children.Add(new TextBlock { Text = "Rules", Foreground = SectionBrush, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });

        // Column header strip so each control's purpose is readable in context.
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        // The header column proportions (1.4, 1.1, 1.4, 1.4) repeat those of each rule row, so the
        // captions line up over Field, Operator, Value and Set Printer To.
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        string[] headers = { "Field", "Operator", "Value", "Set Printer To" };
        for (int i = 0; i < headers.Length; i++)
        {
            var h = new TextBlock { Text = headers[i], Foreground = HintBrush, FontSize = 11 };
            Grid.SetColumn(h, i);
            headerGrid.Children.Add(h);
        }
        outer.Children.Add(headerGrid);

        var listStack = new StackPanel();
        outer.Children.Add(listStack);

        void Rebuild()
        {
            listStack.Children.Clear();
            // Rows are drawn from a copy of the rule list. Each row's handlers hold the rule
            // object itself and write into it directly.
            foreach (var rule in rules.ToList())
            {
                var rowGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                // After the four input columns come a 4 px spacer and three auto-sized columns for
                // the up, down and remove buttons.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // The field picker writes the chosen chip's key straight into rule.Field. A stored
                // field missing from the list still shows through the synthetic entry.
                var fieldCombo = BuildFieldReferenceComboControl(availableFields, rule.Field, v => rule.Field = v);
                fieldCombo.Margin = new Thickness(0, 0, 2, 0);
                Grid.SetColumn(fieldCombo, 0);

                // An operator outside RuleOperators, including null on a new rule, displays as
                // Equals without being written back. rule.Operator changes only when the user
                // picks an item.
                var opCombo = new ComboBox { ItemsSource = RuleOperators, SelectedItem = rule.Operator, Margin = new Thickness(0, 0, 2, 0) };
                if (opCombo.SelectedItem == null) opCombo.SelectedIndex = 0;
                opCombo.SelectionChanged += (_, _) => { if (opCombo.SelectedItem is string s) rule.Operator = s; };
                Grid.SetColumn(opCombo, 1);

                var valueBox = new TextBox { Text = rule.Value, Margin = new Thickness(0, 0, 2, 0) };
                valueBox.TextChanged += (_, _) => rule.Value = valueBox.Text;
                Grid.SetColumn(valueBox, 2);

                var setValueBox = new TextBox { Text = rule.SetValue };
                setValueBox.TextChanged += (_, _) => rule.SetValue = setValueBox.Text;
                Grid.SetColumn(setValueBox, 3);

                var upButton = new Button { Content = "▲", Width = 22, Margin = new Thickness(4, 0, 0, 0) };
                // The position read at build time only enables the arrows: up is disabled on the
                // first row and down on the last. The click handlers look the index up again at
                // click time.
                int idx = rules.IndexOf(rule);
                upButton.IsEnabled = idx > 0;
                upButton.Click += (_, _) =>
                {
                    int i = rules.IndexOf(rule);
                    // The tuple assignment swaps neighbours in place. For example, with [A, B, C],
                    // pressing up on C finds index 2 and gives [A, C, B], then every row is
                    // redrawn.
                    if (i > 0) (rules[i - 1], rules[i]) = (rules[i], rules[i - 1]);
                    Rebuild();
                };
                Grid.SetColumn(upButton, 5);

                var downButton = new Button { Content = "▼", Width = 22, Margin = new Thickness(2, 0, 0, 0) };
                downButton.IsEnabled = idx < rules.Count - 1;
                downButton.Click += (_, _) =>
                {
                    int i = rules.IndexOf(rule);
                    // The bounds check ensures the last rule, or a rule no longer found (index
                    // -1), is never swapped.
                    if (i >= 0 && i < rules.Count - 1) (rules[i + 1], rules[i]) = (rules[i], rules[i + 1]);
                    Rebuild();
                };
                Grid.SetColumn(downButton, 6);

                var removeButton = new Button { Content = "✕", Width = 22, Margin = new Thickness(2, 0, 0, 0) };
                // The rule is removed from the step's list itself, and the rows are redrawn from
                // what remains.
                removeButton.Click += (_, _) => { rules.Remove(rule); Rebuild(); };
                Grid.SetColumn(removeButton, 7);

                rowGrid.Children.Add(fieldCombo);
                rowGrid.Children.Add(opCombo);
                rowGrid.Children.Add(valueBox);
                rowGrid.Children.Add(setValueBox);
                rowGrid.Children.Add(upButton);
                rowGrid.Children.Add(downButton);
                rowGrid.Children.Add(removeButton);
                listStack.Children.Add(rowGrid);
            }
        }

        Rebuild();

        var addButton = new Button { Content = "+ Add Rule", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 4, 0, 0) };
        // A new rule with default values is appended at the bottom, and the rows are then redrawn.
        addButton.Click += (_, _) => { rules.Add(new AutomationRuleDefinition()); Rebuild(); };
        outer.Children.Add(addButton);

        return outer;
    }
}
