/*
 * Turns an imported BarTender template into an import plan: one decision per data field, one per
 * object, and a label size. Plan gathers the fields first, then gives each a unique key and a
 * usage count. It then sizes the label and builds an object decision for each object. QR parts
 * come last, because they can point at other objects' decisions. The field dictionary holds class
 * instances, so the same BtwFieldDecision ends up on objects, QR parts and the plan's field list.
 * Each object decision collects readable issues describing what the import changes or loses.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.RegularExpressions;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Import.BarTender;

public static class BtwImportPlanner
{
    /// <summary>
    /// Used only when the file has no size of its own and no object has a known width and height.
    /// </summary>
    private const double DefaultTemplateWidthIn = 3.0;
    private const double DefaultTemplateHeightIn = 2.0;

    /// <summary>
    /// Plans the import of <paramref name="source"/>: one decision per data field and per object,
    /// and the label size. Without <paramref name="isFontInstalled"/> every font counts as
    /// installed.
    /// </summary>
    public static BtwImportPlan Plan(ImportedBtwTemplate source, Func<string, bool>? isFontInstalled = null)
    {
        // Keys are handed out in the order fields are enumerated, so the first field takes the
        // bare key and later collisions get a numeric suffix.
        var fields = BuildFields(source);
        // Keys must differ by more than case, because print rows look fields up case-insensitively.
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields.Values)
        {
            field.Key = SuggestKey(field.BarTenderName, usedKeys);
            // An object that names the field both directly and in a payload hint still counts
            // once, because the two tests are joined in one predicate.
            field.UsageCount = source.Objects.Count(o => o.SourceFieldName == field.BarTenderName
                || o.PayloadHints.Any(h => h.SourceFieldName == field.BarTenderName));
        }

        // The file's own size wins; without it the label reaches the far edges of the objects
        // whose size is known; without those it gets the default size.
        var sized = source.Objects.Where(o => o.WidthIn > 0 && o.HeightIn > 0).ToList();
        // Only a missing width switches on recovery. If the width is known but the height is
        // missing, the height falls back to the default rather than to the objects' extent.
        bool recovered = source.Metadata.TemplateWidthIn is null && sized.Count > 0;
        var plan = new BtwImportPlan
        {
            Source = source,
            WidthIn = Round(source.Metadata.TemplateWidthIn ?? (recovered ? sized.Max(o => o.XIn + o.WidthIn!.Value) : DefaultTemplateWidthIn)),
            HeightIn = Round(source.Metadata.TemplateHeightIn ?? (recovered ? sized.Max(o => o.YIn + o.HeightIn!.Value) : DefaultTemplateHeightIn)),
            SizeRecovered = recovered
        };
        // Built in source order, so each entry lines up with the object at the same position in
        // source.Objects.
        plan.Objects.AddRange(source.Objects.Select(o => BuildObject(o, fields, isFontInstalled)));
        // QR parts can name other objects, so they are built once every object has its decision.
        foreach (var qr in plan.Objects.Where(o => o.Action == BtwImportAction.QrCode))
        {
            // BuildQrParts searches plan.Objects by original name, so every object must already
            // have its decision here.
            BuildQrParts(qr, plan, fields);
        }
        plan.Fields.AddRange(fields.Values);
        return plan;
    }

    static Dictionary<string, BtwFieldDecision> BuildFields(ImportedBtwTemplate source)
    {
        // Lookup is ordinal, so names that differ only by case stay separate fields; SuggestKey
        // then gives them distinct keys.
        var byName = new Dictionary<string, BtwFieldDecision>(StringComparer.Ordinal);

        // Named sources are authoritative for the sample value; objects can contribute names and sample fallbacks.
        foreach (var dataSource in source.NamedDataSources)
        {
            // An empty sample is stored as null so that a later object's sample can still fill it
            // through the ??= in AddField.
            AddField(dataSource.Name, string.IsNullOrEmpty(dataSource.SampleValue) ? null : dataSource.SampleValue);
        }

        foreach (var item in source.Objects)
        {
            // Objects whose kind is embedded, date, time or anything else add no field, even if
            // they carry a field name.
            if (item.SourceFieldName is not null && item.DataSourceKind is BtwDataSourceKind.Unknown or BtwDataSourceKind.NamedDataSource)
            {
                AddField(item.SourceFieldName, item.SampleValue);
            }
            foreach (var hint in item.PayloadHints.Where(h => h.SourceFieldName is not null))
            {
                // Payload hints contribute only a name; their field gets a sample only from a
                // named source or from an object.
                AddField(hint.SourceFieldName!, null);
            }
        }

        return byName;

        void AddField(string name, string? sample)
        {
            if (byName.TryGetValue(name, out var existing))
            {
                // The first non-null sample wins. Named data sources are added first, so their
                // samples take precedence over object samples.
                existing.SampleValue ??= sample;
            }
            else
            {
                byName[name] = new BtwFieldDecision { BarTenderName = name, SampleValue = sample };
            }
        }
    }

    /// <summary>A LabelEngine data key for a BarTender field name, unique against <paramref name="usedKeys"/>.</summary>
    internal static string SuggestKey(string barTenderName, ISet<string> usedKeys)
    {
        // Strips a trailing data-source suffix in any case, so "LotDataSource" becomes "Lot".
        var key = Regex.Replace(barTenderName.Trim(), @"(DataSource|DatSource|Datasource|DataSrc)$", "", RegexOptions.IgnoreCase);
        // Each run of other characters becomes one underscore, and edge underscores are removed: "
        // Best Before (date)" becomes "Best_Before_date".
        key = Regex.Replace(key, @"[^A-Za-z0-9_.]+", "_").Trim('_');
        if (key.Length == 0) key = "Field";
        // "2D code" becomes "2D_code" and then "F2D_code", so a key never starts with a digit.
        if (char.IsDigit(key[0])) key = "F" + key;

        var candidate = key;
        var suffix = 2;
        // Add both tests and reserves the candidate, so "Lot", "Lot" and "LOT" become "Lot",
        // "Lot2" and "Lot3" under Plan's case-insensitive set.
        while (!usedKeys.Add(candidate))
        {
            candidate = $"{key}{suffix}";
            suffix++;
        }
        return candidate;
    }

    static BtwObjectDecision BuildObject(ImportedBtwObject obj, Dictionary<string, BtwFieldDecision> fields, Func<string, bool>? isFontInstalled)
    {
        var decision = new BtwObjectDecision
        {
            Source = obj,
            XIn = Round(obj.XIn),
            YIn = Round(obj.YIn),
            WidthIn = Round(obj.WidthIn ?? 0),
            HeightIn = Round(obj.HeightIn ?? 0),
            FontSizePt = Math.Round((obj.FontSizePt ?? 10) * 2, MidpointRounding.AwayFromZero) / 2,
            Bold = obj.Bold,
            HAlignment = ((int)obj.Anchor % 3) switch { 0 => TextHorizontalAlignment.Left, 1 => TextHorizontalAlignment.Center, _ => TextHorizontalAlignment.Right },
            VAlignment = ((int)obj.Anchor / 3) switch { 0 => TextVerticalAlignment.Top, 1 => TextVerticalAlignment.Center, _ => TextVerticalAlignment.Bottom }
        };
        var issues = decision.Issues;

        // Returns null both for a null name and for a name that isn't in the dictionary.
        BtwFieldDecision? DecisionFor(string? name) => name is not null && fields.TryGetValue(name, out var field) ? field : null;

        switch (obj.Type)
        {
            case BtwImportedObjectType.Text:
                ApplyTextContent(decision, obj, DecisionFor(obj.SourceFieldName));
                ApplyTextStyle(decision, obj, isFontInstalled);
                break;
            case BtwImportedObjectType.QrCode:
                decision.Action = BtwImportAction.QrCode;
                // A QR with payload hints leaves Field and StaticText empty; its contents come
                // from the parts that BuildQrParts adds later.
                decision.Field = obj.PayloadHints.Count == 0 ? DecisionFor(obj.SourceFieldName) : null;
                decision.StaticText = obj.PayloadHints.Count == 0 ? obj.StaticText : null;
                break;
            case BtwImportedObjectType.Code128 or BtwImportedObjectType.Barcode:
                decision.Action = BtwImportAction.Code128;
                decision.Field = DecisionFor(obj.SourceFieldName);
                decision.StaticText = decision.Field is null ? obj.StaticText : null;
                if (obj.Type == BtwImportedObjectType.Barcode)
                {
                    issues.Add($"BarTender barcode type {obj.ClassName} isn't supported; it will be imported as Code 128.");
                }
                break;
            case BtwImportedObjectType.Image:
                decision.Action = BtwImportAction.Skip;
                issues.Add("Pictures aren't imported: LabelEngine templates have no image element.");
                break;
            default:
                decision.Action = BtwImportAction.Skip;
                issues.Add("The object type couldn't be determined. Choose how to import it, or leave it skipped.");
                break;
        }

        // Inferred sizes are flagged even on skipped objects, while unknown sizes are flagged only
        // on objects that will be imported.
        if (obj.SizeConfidence == ImportConfidence.Inferred)
        {
            issues.Add("Size was measured from the BarTender preview image. Check it against the preview.");
        }
        else if (obj.SizeConfidence == ImportConfidence.Unknown && decision.Action != BtwImportAction.Skip)
        {
            issues.Add("Size couldn't be recovered.");
        }

        // A named field that isn't in the style's own <DataSources> is a database or
        // other connection the style points at. There is nothing to import the query
        // against here, so the column name becomes an ordinary data field.
        if (obj.DataSourceKind == BtwDataSourceKind.Unknown && obj.SourceFieldName is not null)
        {
            issues.Add($"Prints \"{obj.SourceFieldName}\" from a BarTender data source this importer can't read (e.g. a database); it becomes a data field of that name.");
        }

        // BarTender drops an element at print time when its condition fails. There is no
        // equivalent here, so importing it silently would print things that never printed.
        if (obj.PrintCondition is not null)
        {
            issues.Add($"BarTender only printed this when {obj.PrintCondition}. LabelEngine always prints it.");
        }

        // Two encodings of the same GS1 data.
        foreach (var note in obj.Notes.Where(n => n.Contains("Digital Link", StringComparison.Ordinal)))
        {
            issues.Add("BarTender encoded this as a GS1 Digital Link URL; LabelEngine encodes the same GS1 data as an element string.");
        }

        return decision;
    }

    static void ApplyTextContent(BtwObjectDecision decision, ImportedBtwObject obj, BtwFieldDecision? field)
    {
        switch (obj.DataSourceKind)
        {
            case BtwDataSourceKind.NamedDataSource:
            // An unknown source that still resolves to a field is imported like a named one;
            // without a field it drops to the default case.
            case BtwDataSourceKind.Unknown when field is not null:
                decision.Action = BtwImportAction.DataField;
                decision.Field = field;
                if (obj.Segments.Count > 1)
                {
                    // Only the embedded segments are quoted, so text from any other segment kind
                    // doesn't appear in the message.
                    var extra = string.Concat(obj.Segments.Where(s => s.Kind == BtwDataSourceKind.Embedded).Select(s => s.Text));
                    decision.Issues.Add($"BarTender printed \"{extra}\" together with the field. A LabelEngine element prints one field, so that text is dropped; add it as its own text element if you need it.");
                }
                break;
            case BtwDataSourceKind.Embedded:
                decision.Action = BtwImportAction.StaticText;
                decision.StaticText = obj.StaticText;
                break;
            case BtwDataSourceKind.Date or BtwDataSourceKind.Time:
                decision.Action = BtwImportAction.DateTime;
                decision.DateTimeFormat = obj.DateTimeFormat;
                break;
            default:
                // The action is a data field but Field stays null, so a field has to be chosen
                // before it can print anything.
                decision.Action = BtwImportAction.DataField;
                decision.Issues.Add("What this text prints couldn't be determined.");
                break;
        }
    }

    static void ApplyTextStyle(BtwObjectDecision decision, ImportedBtwObject obj, Func<string, bool>? isFontInstalled)
    {
        if (obj.FontName is { } fontName)
        {
            // A missing callback accepts every font. A rejected font leaves FontFamilyName unset,
            // and the message names Arial as the fallback.
            if (isFontInstalled is null || isFontInstalled(fontName))
            {
                decision.FontFamilyName = fontName;
            }
            else
            {
                decision.Issues.Add($"Font \"{fontName}\" isn't installed on this PC (often a printer-resident font); Arial will be used.");
            }
        }

        if (obj.RotationDegrees is { } rotation && rotation != 0)
        {
            if (rotation is 90 or 270 or 180)
            {
                decision.RotationDegrees = rotation;
                decision.Issues.Add($"Rotated {rotation}°. Rotation import hasn't been verified against a rotated BarTender sample yet; check it.");
            }
            else
            {
                decision.Issues.Add($"Rotated {rotation}°; LabelEngine only supports 0/90/180/270, so it's imported unrotated.");
            }
        }

        // The line height is the size in inches times 1.2. At 10 pt that is 0.1667 in, so wrapping
        // needs a frame at least 0.283 in tall.
        var lineHeightIn = decision.FontSizePt / 72 * 1.2;
        decision.WordWrap = obj.SizeConfidence == ImportConfidence.Exact && decision.HeightIn >= lineHeightIn * 1.7;

        // Frames measured from a preview or left unknown are not trusted for fitting, so only
        // exact sizes grow the text.
        decision.GrowToFillFrame = obj.SizeConfidence == ImportConfidence.Exact;
    }

    static void BuildQrParts(BtwObjectDecision qr, BtwImportPlan plan, Dictionary<string, BtwFieldDecision> fields)
    {
        foreach (var hint in qr.Source.PayloadHints)
        {
            // A hint without an application identifier gets an empty string rather than null.
            var part = new BtwQrPartDecision { ApplicationIdentifier = hint.ApplicationIdentifier ?? "" };
            // Sources are tried in order: field, date format, referenced object, constant. Hint
            // field names were all registered in BuildFields, so a non-null name always resolves
            // here.
            if (hint.SourceFieldName is not null && fields.TryGetValue(hint.SourceFieldName, out var field))
            {
                part.Field = field;
            }
            else if (hint.DateTimeFormat is not null)
            {
                part.DateTimeFormat = hint.DateTimeFormat;
            }
            else if (hint.SourceObjectName is not null && plan.Objects.FirstOrDefault(o => o.Source.OriginalName == hint.SourceObjectName) is { } source)
            {
                switch (source.Action)
                {
                    case BtwImportAction.DataField: part.Field = source.Field; break;
                    case BtwImportAction.StaticText: part.ConstantValue = source.StaticText; break;
                    case BtwImportAction.DateTime: part.DateTimeFormat = source.DateTimeFormat; break;
                }
            }
            else if (hint.ConstantValue is not null)
            {
                part.ConstantValue = hint.ConstantValue;
            }
            // Each part is added even when nothing resolved, so there is one part per hint in hint
            // order.
            qr.QrParts.Add(part);
        }

        if (qr.QrParts.Count > 0)
        {
            qr.Issues.Add("The GS1 contents were reconstructed from BarTender's data sources. Check each part.");
        }
    }

    /// <summary>
    /// Rounds to thousandths of an inch using Math.Round's default midpoint-to-even mode.
    /// </summary>
    static double Round(double inches) => Math.Round(inches, 3);
}
