/*
 * Turns a reviewed BtwImportPlan into a new Templates instance, along with the custom fields, code
 * definitions and data fields that the template points to. Included plan fields with non-blank
 * keys become data fields first. Each object decision is then set aside as skipped, set aside as
 * not imported when it still has a MissingRequirement, or turned into a text element or a code
 * element. Static text and date objects each get their own CustomField, and that field's Id
 * becomes the text element's field key. Their names are made unique across the whole conversion,
 * ignoring case.
 */
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Import.BarTender;

public enum BtwImportAction
{
    DataField,
    StaticText,
    DateTime,
    QrCode,
    Code128,
    Skip
}

/// <summary>
/// Imported counts the decisions that produced an element, while Skipped and NotImported hold the
/// decisions that did not.
/// </summary>
public sealed class BtwConversionResult
{
    public required Templates Template { get; init; }
    public List<CustomField> CustomFields { get; } = new();
    public List<QrDefinition> QrDefinitions { get; } = new();
    public List<DataFieldDefinition> DataFields { get; } = new();
    public List<BtwObjectDecision> Skipped { get; } = new();
    public List<BtwObjectDecision> NotImported { get; } = new();
    public int Imported { get; set; }
}

public static class BtwTemplateConverter
{
    public static BtwConversionResult Convert(BtwImportPlan plan)
    {
        var result = new BtwConversionResult
        {
            Template = new Templates
            {
                Id = Guid.NewGuid().ToString("N"),
                WidthIn = plan.WidthIn,
                HeightIn = plan.HeightIn,
                Text = new List<TextElement>(),
                QrCodes = new List<QrElement>()
            }
        };

        foreach (var field in plan.Fields.Where(f => f.Include && !string.IsNullOrWhiteSpace(f.Key)))
            result.DataFields.Add(new DataFieldDefinition
            {
                Key = field.Key.Trim(),
                DisplayName = field.Key.Trim(),
                SampleValue = field.SampleValue
            });

        // Static text fields and date fields share this set, so a name taken by one kind cannot be
        // reused by the other.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var decision in plan.Objects)
        {
            // Skip is checked before MissingRequirement, so a skipped decision goes only into
            // Skipped, even when it also lacks something.
            if (decision.Action == BtwImportAction.Skip) { result.Skipped.Add(decision); continue; }
            if (decision.MissingRequirement != null) { result.NotImported.Add(decision); continue; }

            switch (decision.Action)
            {
                case BtwImportAction.DataField:
                    // The text binds straight to the trimmed plan key. The null-forgiving access
                    // expects each DataField decision that reaches this point to carry a Field.
                    result.Template.Text.Add(BuildText(decision, decision.Field!.Key.Trim()));
                    break;
                case BtwImportAction.StaticText:
                {
                    var field = new CustomField
                    {
                        Name = UniqueName(decision.DisplayName, usedNames),
                        FieldType = CustomFieldType.StaticText,
                        DefaultValue = decision.StaticText
                    };
                    result.CustomFields.Add(field);
                    result.Template.Text.Add(BuildText(decision, field.Id));
                    break;
                }
                case BtwImportAction.DateTime:
                {
                    // A format with unquoted y, M or d maps to PrintDateTime. A time-only format
                    // such as "HH:mm" maps to CurrentDateTime.
                    bool dynamic = HasDateTokens(decision.DateTimeFormat);
                    var field = new CustomField
                    {
                        Name = UniqueName(decision.DisplayName, usedNames),
                        FieldType = dynamic ? CustomFieldType.PrintDateTime : CustomFieldType.CurrentDateTime,
                        DateTimeFormat = decision.DateTimeFormat
                    };
                    result.CustomFields.Add(field);
                    result.Template.Text.Add(BuildText(decision, field.Id));
                    break;
                }
                case BtwImportAction.QrCode:
                case BtwImportAction.Code128:
                {
                    var definition = BuildCodeDefinition(decision);
                    result.QrDefinitions.Add(definition);
                    result.Template.QrCodes.Add(new QrElement
                    {
                        XIn = decision.XIn,
                        YIn = decision.YIn,
                        SizeIn = decision.Action == BtwImportAction.QrCode ? Math.Min(decision.WidthIn, decision.HeightIn) : decision.WidthIn,
                        HeightIn = decision.HeightIn,
                        PayloadMode = definition.PayloadMode,
                        DefinitionId = definition.Id
                    });
                    break;
                }
            }
            result.Imported++;
        }

        return result;
    }

    /// <summary>
    /// With GrowToFillFrame, a 0.5 in frame allows up to floor(0.5 × 72) = 36 pt, and never less
    /// than FontSizePt. The minimum is 60% of the size, held between 4 and 6 pt, so 10 pt gives 6,
    /// 8 pt gives 4.8 and 5 pt gives 4.
    /// </summary>
    private static TextElement BuildText(BtwObjectDecision decision, string fieldKey) => new()
    {
        FieldKey = fieldKey,
        FieldName = decision.DisplayName,
        XIn = decision.XIn,
        YIn = decision.YIn,
        WidthIn = decision.WidthIn,
        HeightIn = decision.HeightIn,
        TargetFontSizePt = decision.FontSizePt,
        MaxFontSizePt = decision.GrowToFillFrame ? Math.Max(decision.FontSizePt, Math.Floor(decision.HeightIn * 72.0)) : decision.FontSizePt,
        MinFontSizePt = Math.Max(4.0, Math.Min(6.0, decision.FontSizePt * 0.6)),
        Bold = decision.Bold,
        WordWrap = decision.WordWrap,
        HAlignment = decision.HAlignment,
        VAlignment = decision.VAlignment,
        FontFamilyName = decision.FontFamilyName,
        RotationDegrees = decision.RotationDegrees
    };

    private static QrDefinition BuildCodeDefinition(BtwObjectDecision decision)
    {
        var definition = new QrDefinition
        {
            DisplayName = decision.DisplayName,
            Symbology = decision.Action == BtwImportAction.Code128 ? BarcodeSymbology.Code128 : BarcodeSymbology.Qr
        };
        // Only QR decisions with parts use a GS1 element string. Code128 and QR decisions without
        // parts fall through to plain text.
        if (decision.Action == BtwImportAction.QrCode && decision.QrParts.Count > 0)
        {
            definition.PayloadMode = QrPayloadMode.Gs1ElementString;
            for (int i = 0; i < decision.QrParts.Count; i++)
            {
                var part = decision.QrParts[i];
                // A part's source is chosen in this order: field, then date format, then constant.
                // Every part except the last gets a group separator, so three parts have
                // separators after the first two.
                definition.PayloadParts.Add(new QrPayloadPart
                {
                    Prefix = part.ApplicationIdentifier,
                    SourceType = part.Field != null ? QrValueSourceType.CsvField
                        : part.DateTimeFormat != null ? QrValueSourceType.DateTimeStamp
                        : QrValueSourceType.Constant,
                    SourceFieldKey = part.Field?.Key.Trim() ?? "",
                    DateTimeFormat = part.DateTimeFormat ?? "yyyyMMddHHmmss",
                    ConstantValue = part.ConstantValue ?? "",
                    AppendGroupSeparator = i < decision.QrParts.Count - 1
                });
            }
            return definition;
        }
        definition.PayloadMode = QrPayloadMode.PlainText;
        // A bound field becomes a "{key}" placeholder. Otherwise the static text is used as it is.
        definition.PlainTextTemplate = decision.Field != null ? "{" + decision.Field.Key.Trim() + "}" : decision.StaticText;
        return definition;
    }

    /// <summary>
    /// Single quotes toggle literal mode. In "'day' HH" the quoted d is ignored and the result is
    /// false, while "dd.MM" returns true at its first character.
    /// </summary>
    private static bool HasDateTokens(string format)
    {
        bool literal = false;
        foreach (char c in format)
        {
            if (c == '\'') { literal = !literal; continue; }
            if (!literal && (c is 'y' or 'M' or 'd')) return true;
        }
        return false;
    }

    /// <summary>
    /// The first free candidate is added to used. If "Date" is taken, the result is "Date (2)",
    /// then "Date (3)", always built from the original name.
    /// </summary>
    private static string UniqueName(string name, ISet<string> used)
    {
        string candidate = name;
        int n = 2;
        while (!used.Add(candidate)) { candidate = $"{name} ({n})"; n++; }
        return candidate;
    }
}
