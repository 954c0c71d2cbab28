/*
 * Turns the decompressed payload of a BarTender document into an imported template of positioned
 * objects, each with its content binding. Parse gets class declarations from the archive reader
 * and hands them to FindRecords, which scans for object header records, bounds each record's body
 * and resolves class references through ResolveClasses. Named data sources are then read from the
 * bytes before the first record. Each record goes through BuildObject, which picks a type, derives
 * geometry from the anchor, the text-box size record, the font record or the preview image, and
 * passes the body's strings to AnalyzeContent. The data-source dictionary and object-name set are
 * built once in Parse and shared by every object's analysis.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>
/// Reads objects and their content from a decompressed BarTender document payload.
/// </summary>
public static class BtwObjectParser
{
    /// <summary>
    /// Reads object headers and their data sources from the payload of <paramref name="file"/>.
    /// </summary>
    /// <param name="file">The read BarTender file with its decompressed document payload.</param>
    /// <returns>The document or object model with its metadata.</returns>
    public static ImportedBtwTemplate Parse(BtwFile file)
    {
        // The file's own warnings are copied first, so any warning added during this parse follows
        // them.
        var result = new ImportedBtwTemplate
        {
            Metadata = file.Metadata,
            PreviewPng = file.PreviewPng,
        };
        result.Warnings.AddRange(file.Warnings);

        byte[] payload = file.Payload;
        // The declarations let FindRecords recognise new-class tags by offset and read their class
        // names.
        List<BtwClassDeclaration> declarations = BtwArchiveReader.FindClassDeclarations(payload);
        List<BtwObjectRecord> records = FindRecords(payload, declarations);

        // The named-data-source section is the stretch before the first object record. With no
        // records, the whole payload is scanned.
        int firstObjectOffset = records.Count > 0 ? records[0].Offset : payload.Length;
        result.NamedDataSources.AddRange(ReadNamedDataSources(payload, firstObjectOffset));

        // Lookups are ordinal, so names that differ only in case stay distinct.
        var namedSources = result.NamedDataSources.ToDictionary(d => d.Name, StringComparer.Ordinal);
        // This set lets content analysis drop strings that merely name another object, and lets QR
        // payload hints point at other objects.
        HashSet<string> objectNames = records
            .Where(r => r.Name is not null)
            .Select(r => r.Name!)
            .ToHashSet(StringComparer.Ordinal);

        // A measurer exists only when both template dimensions are known. Without one, objects
        // lacking a text-box size keep an unknown size and are placed from their anchor alone.
        BtwPreviewMeasurer? measurer = file.Metadata.TemplateWidthIn is { } w && file.Metadata.TemplateHeightIn is { } h
            ? BtwPreviewMeasurer.TryCreate(file.PreviewPng, w, h)
            : null;

        // The loop index becomes SourceIndex, which is the record's position in payload order.
        for (int i = 0; i < records.Count; i++)
        {
            result.Objects.Add(BuildObject(i, records[i], payload, namedSources, objectNames, measurer));
        }

        // Checks the records' own class confidence, which is Unknown for a class reference that
        // ResolveClasses left without a single consistent answer.
        if (records.Any(r => r.ClassConfidence == ImportConfidence.Unknown))
        {
            result.Warnings.Add("Some objects' types could not be determined; they need to be identified in review.");
        }

        return result;
    }

    private static ImportedBtwObject BuildObject(
        int index,
        BtwObjectRecord record,
        byte[] payload,
        IReadOnlyDictionary<string, BtwNamedDataSource> namedSources,
        IReadOnlySet<string> objectNames,
        BtwPreviewMeasurer? measurer)
    {
        // A listed class maps through ObjectClasses. An unlisted class whose name begins with "Bc"
        // is taken as Code128. Anything else, including a null class name, falls back to Text.
        BtwImportedObjectType type = record.ClassName is not null && ObjectClasses.TryGetValue(
                record.ClassName,
                out BtwImportedObjectType known)
            ? known
            : record.ClassName?.StartsWith("Bc", StringComparison.Ordinal) == true
                ? BtwImportedObjectType.Code128
                : BtwImportedObjectType.Text;
        // A Text type reached only by fallback is marked Unknown, because the class is not really
        // TextData. A null name is looked up as an empty key, so it never matches a listed class.
        ImportConfidence classConfidence = type == BtwImportedObjectType.Text && !ObjectClasses.ContainsKey(record.ClassName ?? "")
            ? ImportConfidence.Unknown
            : record.ClassConfidence;

        // Values 0–8 are the nine anchor points, laid out in rows of three (value % 3 is the
        // column, value / 3 is the row). A larger byte is treated as top-left, and its geometry
        // confidence later becomes Unknown.
        bool anchored = record.AnchorByte <= 8;
        BtwAnchorPoint anchor = anchored ? (BtwAnchorPoint)record.AnchorByte : BtwAnchorPoint.TopLeft;
        // Header coordinates are in thousandths of an inch, so 1500 becomes 1.5 inches.
        double ax = record.X / 1000.0;
        double ay = record.Y / 1000.0;

        // The offset of the "Box Options" string, or -1 when the body has none. TryReadTextBoxSize
        // reads the box size relative to it.
        int boxOffset = FindCString(payload, record.BodyStart, record.End, "Box Options");
        BtwLogFont? font = BtwLogFont.Find(payload, record.BodyStart, record.End);
        // Content strings stop at the font record if there is one. Otherwise, for Text objects
        // only, they stop at the box-options marker, so font and box settings are not read as
        // content. QR codes always read the whole body.
        int contentEnd = type switch
        {
            BtwImportedObjectType.QrCode => record.End,
            _ => font?.Offset ?? (boxOffset >= 0 && type == BtwImportedObjectType.Text ? boxOffset : record.End),
        };

        List<CStringAt> strings = ReadCStrings(payload, record.BodyStart, contentEnd);

        double? width = null, height = null;
        ImportConfidence sizeConfidence = ImportConfidence.Unknown;
        var geometryNotes = new List<string>();
        // Only a Text object's box record gives an Exact size; every other size is measured or
        // stays unknown.
        if (type == BtwImportedObjectType.Text && boxOffset >= 0 &&
            TryReadTextBoxSize(payload, boxOffset, out double boxWidth, out double boxHeight))
        {
            width = boxWidth;
            height = boxHeight;
            sizeConfidence = ImportConfidence.Exact;
        }

        (double X, double Y, double Width, double Height)? measured = null;
        // The preview is consulted only when no exact size was found. Image and other types get
        // null from the switch and stay unsized.
        if (width is null && measurer is not null)
        {
            measured = type switch
            {
                BtwImportedObjectType.Code128 or BtwImportedObjectType.Barcode => measurer.MeasureBarcode(ax, ay, anchor),
                BtwImportedObjectType.QrCode => measurer.MeasureSquare(ax, ay, anchor),
                BtwImportedObjectType.Text => measurer.MeasureText(ax, ay, anchor, font?.SizePt),
                _ => null,
            };

            if (measured is not null)
            {
                width = measured.Value.Width;
                height = measured.Value.Height;
                sizeConfidence = ImportConfidence.Inferred;
                geometryNotes.Add("Size measured from the BarTender preview image.");
            }
        }

        double left, top;
        // For text, the measured rectangle bounds the glyphs' ink, not the box, so the box is
        // rebuilt around the ink. A 10 pt font is assumed when there is no font record.
        if (measured is not null && type == BtwImportedObjectType.Text)
        {
            (left, top, double textWidth, double textHeight) = TextBoxAroundInk(
                anchor, ax, ay, measured.Value, font?.SizePt ?? 10);
            width = textWidth;
            height = textHeight;
        }
        else if (measured is not null)
        {
            // Barcode and QR measurements are used directly as the top-left position.
            left = measured.Value.X;
            top = measured.Value.Y;
        }
        else
        {
            (left, top) = ResolveTopLeft(anchor, ax, ay, width ?? 0, height ?? 0);
            if (width is null && anchor != BtwAnchorPoint.TopLeft)
            {
                geometryNotes.Add("Size unknown, so the position of this non-top-left-anchored object is approximate.");
            }
        }

        // A top-left anchor needs no size to place the object, and an exact box size makes the
        // anchor offset exact too. Any other anchored case depends on a measured size, so it is
        // Inferred. An out-of-range anchor byte gives Unknown.
        ImportConfidence geometryConfidence = anchored
            ? anchor == BtwAnchorPoint.TopLeft || sizeConfidence == ImportConfidence.Exact
                ? ImportConfidence.Exact
                : ImportConfidence.Inferred
            : ImportConfidence.Unknown;

        if (type == BtwImportedObjectType.Image)
        {
            geometryNotes.Add("Pictures are not imported; LabelEngine templates have no image element.");
        }

        if (record.PrintCondition is not null)
        {
            geometryNotes.Add(
                $"BarTender only prints this object when: {record.PrintCondition}. LabelEngine prints it always.");
        }

        // The object's own name is passed so it can be excluded from its content and from its QR
        // payload hints.
        ContentAnalysis content = AnalyzeContent(strings, type, namedSources, objectNames, record.Name);

        var result = new ImportedBtwObject
        {
            SourceIndex = index,
            OriginalName = record.Name,
            ClassName = record.ClassName,
            Type = type,
            TypeConfidence = classConfidence,
            Anchor = anchor,
            AnchorXIn = ax,
            AnchorYIn = ay,
            XIn = left,
            YIn = top,
            WidthIn = width,
            HeightIn = height,
            GeometryConfidence = geometryConfidence,
            SizeConfidence = sizeConfidence,
            RotationDegrees = font?.RotationDegrees,
            FontName = font?.FaceName,
            FontSizePt = font?.SizePt,
            Bold = font?.Bold ?? false,
            Italic = font?.Italic ?? false,
            PrintCondition = record.PrintCondition,
            DataSourceKind = content.Kind,
            StaticText = content.StaticText,
            SourceFieldName = content.SourceFieldName,
            DateTimeFormat = content.DateTimeFormat,
            SampleValue = content.SampleValue,
            FieldConfidence = content.Confidence,
        };
        result.Segments.AddRange(content.Segments);
        result.PayloadHints.AddRange(content.PayloadHints);
        // Geometry notes come before content notes in the object's note list.
        result.Notes.AddRange(geometryNotes);
        result.Notes.AddRange(content.Notes);

        return result;
    }

    /// <summary>
    /// Converts a BarTender anchor point into a top-left position from a size measured (or
    /// assumed) from the preview image. The anchor's horizontal and vertical thirds give the
    /// fraction of the extent that lies on each side of it.
    /// </summary>
    internal static (double X, double Y) ResolveTopLeft(BtwAnchorPoint anchor, double ax, double ay, double w, double h)
    {
        // The column and row each count half the extent per step. For example, anchor value 4
        // (column 1, row 1) at (3, 3) with w = 2 and h = 1 gives (2, 2.5), the centre. Value 8
        // gives (ax − w, ay − h).
        int column = (int)anchor % 3, row = (int)anchor / 3;
        return (ax - (w * column) / 2.0, ay - (h * row) / 2.0);
    }

    /// <summary>
    /// Derives a text box from the glyphs' ink extent measured in the preview image: the box
    /// reaches from the anchor past the ink on the side(s) the anchor leaves free, plus a margin,
    /// and is at least one 1.2em line tall and as wide as the ink.
    /// </summary>
    internal static (double X, double Y, double Width, double Height) TextBoxAroundInk(
        BtwAnchorPoint anchor,
        double ax,
        double ay,
        (double X, double Y, double Width, double Height) ink,
        double fontSizePt)
    {
        // The vertical inset is 10% of the font size, applied on each free side of the box.
        const double TopInsetOfFontSize = 0.1;
        // Inner margin on each side: half the font size, but never less than 0.04".
        const double MinSideMargin = 0.04, SideMarginOfFontSize = 0.5;
        // 72 points make an inch, so 10 pt is about 0.139 inches.
        double fontInches = fontSizePt / 72.0;
        double topInset = fontInches * TopInsetOfFontSize;
        double sideMargin = Math.Max(MinSideMargin, fontInches * SideMarginOfFontSize);
        double inkLeft = ink.X, inkRight = ink.X + ink.Width, inkTop = ink.Y, inkBottom = ink.Y + ink.Height;
        // A left-column anchor runs the box rightward past the ink's right edge. A middle column
        // makes the box symmetric about the anchor, wide enough for the farther ink side. A right
        // column runs it leftward past the ink's left edge. Worked example at 10 pt: margin =
        // max(0.04, 0.069) = 0.069; for ax = 1 and ink from 1.05 to 1.55, column 0 gives 0.55 +
        // 0.069 ≈ 0.619.
        double width = ((int)anchor % 3) switch
        {
            0 => inkRight - ax + sideMargin,
            1 => 2.0 * Math.Max(ax - inkLeft, inkRight - ax) + 2.0 * sideMargin,
            _ => ax - inkLeft + sideMargin,
        };
        // Rows follow the same rule as columns, using the top inset instead of the side margin.
        double height = ((int)anchor / 3) switch
        {
            0 => inkBottom - ay + topInset,
            1 => 2.0 * Math.Max(ay - inkTop, inkBottom - ay) + 2.0 * topInset,
            _ => ay - inkTop + topInset,
        };
        // The minimum height is one 1.2 em line, about 0.167 inches at 10 pt, so short ink such as
        // lowercase text still gets a full line.
        height = Math.Max(height, fontInches * 1.2);
        // The width never drops below the ink width, even when the anchor lies inside the ink.
        width = Math.Max(width, ink.Width);
        (double originX, double originY) = ResolveTopLeft(anchor, ax, ay, width, height);
        return (originX, originY, width, height);
    }

    /// <summary>
    /// Returns false, with zero outputs, when the flag byte is missing or either value is out of
    /// range. The caller then falls back to preview measurement.
    /// </summary>
    private static bool TryReadTextBoxSize(byte[] p, int boxOptionsOffset, out double width, out double height)
    {
        width = height = 0;

        // Two 32-bit values, width and height in thousandths of an inch, start 101 bytes before
        // the marker, preceded by the 0x01 that flags a sized box.
        int valuesOffset = boxOptionsOffset - 101;
        // Requiring valuesOffset ≥ 1 keeps the flag read at valuesOffset − 1 inside the array,
        // including when the marker sits near the payload start.
        if (valuesOffset < 1 || p[valuesOffset - 1] != 1)
        {
            return false;
        }

        int widthThousandths = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(valuesOffset));
        int heightThousandths = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(valuesOffset + 4));
        // Each dimension must be positive and at most 100 inches (100000 thousandths); otherwise
        // the bytes are not taken as a box size.
        if (widthThousandths <= 0 || widthThousandths > 100000 || heightThousandths <= 0 || heightThousandths > 100000)
        {
            return false;
        }

        width = widthThousandths / 1000.0;
        height = heightThousandths / 1000.0;
        return true;
    }

    private static ContentAnalysis AnalyzeContent(
        List<CStringAt> strings,
        BtwImportedObjectType type,
        IReadOnlyDictionary<string, BtwNamedDataSource> namedSources,
        IReadOnlySet<string> objectNames,
        string? selfName)
    {
        var result = new ContentAnalysis();

        // Images carry no printable content, so they get an empty analysis with default Kind and
        // no notes.
        if (type == BtwImportedObjectType.Image)
        {
            return result;
        }

        // Empty strings, boilerplate and print-condition expressions are dropped before any
        // interpretation.
        List<CStringAt> content = strings.Where(s => s.Text.Length > 0 && !IsBoilerplate(s.Text) && !IsCondition(s.Text)).ToList();

        // A QR code encodes its data source objects' values plus Application Identifier codes (AIs),
        // not a text run.
        if (type == BtwImportedObjectType.QrCode)
        {
            // When no application identifier is found, a QR code falls through to ordinary segment
            // analysis like any other object.
            CollectPayloadHints(content, namedSources, objectNames, selfName, result);
            if (result.PayloadHints.Count > 0)
            {
                result.Kind = BtwDataSourceKind.Composite;
                result.Confidence = ImportConfidence.Inferred;
                return result;
            }
        }

        // Strings equal to this object's name or any other object's name are labels, not content.
        List<CStringAt> meaningful = content.Where(s => s.Text != selfName && !objectNames.Contains(s.Text)).ToList();
        result.Segments.AddRange(BuildSegments(meaningful, type, namedSources));

        if (result.Segments.Count == 0)
        {
            // "Sample Text" is boilerplate and was filtered out above, so it is checked in the
            // unfiltered strings; a Text object that still carries it keeps it as embedded text.
            if (type == BtwImportedObjectType.Text && strings.Any(s => s.Text == "Sample Text"))
            {
                result.Segments.Add(
                    new BtwTextSegment { Kind = BtwDataSourceKind.Embedded, Text = "Sample Text" });
            }
            else
            {
                result.Notes.Add("The data this object prints could not be determined.");
                return result;
            }
        }

        // Embedded segments are joined in order into the static part; dynamic parts are left out.
        string staticText = string.Concat(result.Segments.Where(s => s.Kind == BtwDataSourceKind.Embedded).Select(s => s.Text));
        // The first non-embedded segment sets the object's kind, field name and date format. Any
        // later dynamic parts show only in the combined-parts note.
        BtwTextSegment? dynamic = result.Segments.FirstOrDefault(s => s.Kind != BtwDataSourceKind.Embedded);

        // Renders one part for the note: embedded text in quotes, date or time with its format,
        // and any other kind as its field name in braces.
        string Describe(BtwTextSegment s) => s.Kind switch
        {
            BtwDataSourceKind.Embedded => $"\"{s.Text}\"",
            BtwDataSourceKind.Date or BtwDataSourceKind.Time => $"{s.Kind.ToString().ToLowerInvariant()} ({s.DateTimeFormat})",
            _ => $"{{{s.SourceFieldName}}}",
        };

        if (dynamic is null)
        {
            result.Kind = BtwDataSourceKind.Embedded;
            result.StaticText = staticText;
            result.SampleValue = staticText;
            result.Confidence = ImportConfidence.Inferred;
            return result;
        }

        result.Kind = dynamic.Kind;
        result.SourceFieldName = dynamic.SourceFieldName;
        result.DateTimeFormat = dynamic.DateTimeFormat;
        result.StaticText = staticText.Length > 0 ? staticText : null;
        // A named source's sample comes from its declaration. Otherwise the sample captured after
        // a field-like name is used, if any.
        result.SampleValue = dynamic.SourceFieldName is not null && namedSources.TryGetValue(dynamic.SourceFieldName, out BtwNamedDataSource source)
            ? source.SampleValue
            : dynamic.SampleValue;
        // Only an object bound to a single named data source and nothing else counts as Exact.
        result.Confidence = dynamic.Kind == BtwDataSourceKind.NamedDataSource && result.Segments.Count == 1
            ? ImportConfidence.Exact
            : ImportConfidence.Inferred;
        if (dynamic.Kind == BtwDataSourceKind.Unknown)
        {
            result.Notes.Add(
                $"Appears to be bound to \"{dynamic.SourceFieldName}\", but the data source type could not be decoded.");
        }

        if (result.Segments.Count > 1)
        {
            result.Notes.Add(
                $"Combines several parts: {string.Join(" + ", result.Segments.Select(Describe))}.");
        }

        return result;
    }

    /// <summary>
    /// Reads the parts an object combines, in order: named data sources, date and time formats,
    /// field-like names (with the sample value that may follow them) and embedded text. A string
    /// repeated right after itself counts once, and a part equal to the one before it is dropped.
    /// </summary>
    private static List<BtwTextSegment> BuildSegments(
        List<CStringAt> strings,
        BtwImportedObjectType type,
        IReadOnlyDictionary<string, BtwNamedDataSource> namedSources)
    {
        var result = new List<BtwTextSegment>();

        // The order of checks below gives a named data source precedence over a date format, a
        // date format over a field-like name, and a field-like name over embedded text.
        for (int i = 0; i < strings.Count; i++)
        {
            string text = strings[i].Text;

            // A contents string is often repeated right after itself; the copy is skipped.
            bool duplicated = i + 1 < strings.Count
                && strings[i + 1].Text == text
                && strings[i + 1].Offset - strings[i].End <= 16;
            if (duplicated)
            {
                i++;
            }

            BtwTextSegment segment;
            if (namedSources.ContainsKey(text))
            {
                segment = new BtwTextSegment { Kind = BtwDataSourceKind.NamedDataSource, SourceFieldName = text };
            }
            else if (type == BtwImportedObjectType.Text && IsDateTimeFormat(text))
            {
                segment = new BtwTextSegment
                {
                    Kind = HasDateTokens(text) ? BtwDataSourceKind.Date : BtwDataSourceKind.Time,
                    DateTimeFormat = text,
                };
            }
            else if (!duplicated && FieldNamePattern.IsMatch(text))
            {
                string? sampleValue = null;
                // The next string is taken as this field's sample when it starts within 32 bytes
                // and is not itself a named source. Taking it advances i, so it does not become a
                // segment of its own.
                if (i + 1 < strings.Count
                    && strings[i + 1].Offset - strings[i].End <= 32
                    && !namedSources.ContainsKey(strings[i + 1].Text))
                {
                    sampleValue = strings[++i].Text;
                }

                segment = new BtwTextSegment
                {
                    Kind = BtwDataSourceKind.Unknown,
                    SourceFieldName = text,
                    SampleValue = sampleValue,
                };
            }
            else
            {
                segment = new BtwTextSegment { Kind = BtwDataSourceKind.Embedded, Text = text };
            }

            // A part identical to the one just added is dropped, so runs of repeats collapse to
            // one while non-adjacent repeats are kept.
            if (result.Count > 0 && SameSource(result[^1], segment))
            {
                continue;
            }

            result.Add(segment);
        }

        return result;
    }

    /// <summary>
    /// Sample values are not compared, so two unknown fields with the same name but different
    /// samples count as one.
    /// </summary>
    private static bool SameSource(BtwTextSegment a, BtwTextSegment b) =>
        a.Kind == b.Kind && a.Text == b.Text && a.SourceFieldName == b.SourceFieldName && a.DateTimeFormat == b.DateTimeFormat;

    private static void CollectPayloadHints(
        List<CStringAt> strings,
        IReadOnlyDictionary<string, BtwNamedDataSource> namedSources,
        IReadOnlySet<string> objectNames,
        string? selfName,
        ContentAnalysis result)
    {
        // Holds the last application identifier (AI) still waiting for a value. The first named
        // source, other object's name or date format after it binds to it and clears it. For
        // example, "01" followed by a named source "GTIN" yields one hint 01 → GTIN.
        string? pendingApplicationIdentifier = null;
        for (int i = 0; i < strings.Count; i++)
        {
            string text = strings[i].Text;
            if (ApplicationIdentifierPattern.IsMatch(text))
            {
                // A repeat of the pending AI keeps waiting. A different AI first records the
                // pending one as a bare hint.
                if (text != pendingApplicationIdentifier)
                {
                    Flush();
                    pendingApplicationIdentifier = text;
                }

                continue;
            }

            // URLs add a note but leave any pending AI untouched.
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                result.Notes.Add($"Payload uses a GS1 Digital Link domain ({text}); LabelEngine encodes GS1 element strings.");
                continue;
            }

            // Strings seen while no AI is pending carry no payload meaning and are skipped.
            if (pendingApplicationIdentifier is null)
            {
                continue;
            }

            if (namedSources.ContainsKey(text))
            {
                result.PayloadHints.Add(
                    new BtwPayloadHint { ApplicationIdentifier = pendingApplicationIdentifier, SourceFieldName = text });
                pendingApplicationIdentifier = null;

                continue;
            }

            if (text != selfName && objectNames.Contains(text))
            {
                result.PayloadHints.Add(
                    new BtwPayloadHint { ApplicationIdentifier = pendingApplicationIdentifier, SourceObjectName = text });
                pendingApplicationIdentifier = null;

                continue;
            }

            // The two default date and time formats are not taken as an AI's value.
            if (IsDateTimeFormat(text) && text != "M/d/yyyy" && text != "h:mm tt")
            {
                result.PayloadHints.Add(
                    new BtwPayloadHint { ApplicationIdentifier = pendingApplicationIdentifier, DateTimeFormat = text });
                pendingApplicationIdentifier = null;
            }
        }

        // An AI still pending at the end is recorded without a value.
        Flush();

        void Flush()
        {
            if (pendingApplicationIdentifier is not null)
            {
                result.PayloadHints.Add(new BtwPayloadHint { ApplicationIdentifier = pendingApplicationIdentifier });
            }
        }
    }

    /// <summary>
    /// Accepts at least two characters made only of quoted literals, format letters and separators,
    /// with at least one y, M, d, H, h, m or s. "HH:mm" passes, while "tt" alone fails.
    /// </summary>
    internal static bool IsDateTimeFormat(string text) =>
        text.Length >= 2
        && DateTimeFormatPattern.IsMatch(text)
        && text.Any(c => "yMdHhms".Contains(c))
        && !Regex.IsMatch(text, "^[a-z]+$"); // ordinary prose, e.g. "shin", "luk"

    /// <summary>
    /// Quoted literals are removed first, so "HH:mm 'd'" counts as a time and not a date.
    /// </summary>
    private static bool HasDateTokens(string format) =>
        Regex.Replace(format, "'[^']*'", string.Empty).Any(c => c is 'M' or 'd' or 'y');

    /// <summary>
    /// A condition starts with '[' and contains " Is ", " = " or IsNullOrEmpty.
    /// </summary>
    private static bool IsCondition(string text) =>
        text.StartsWith('[') && (text.Contains(" Is ", StringComparison.Ordinal)
            || text.Contains(" = ", StringComparison.Ordinal)
            || text.Contains("IsNullOrEmpty", StringComparison.Ordinal));

    /// <summary>
    /// Besides the fixed list, strings starting with "Root.", "&lt;" or "Background " are treated
    /// as boilerplate.
    /// </summary>
    private static bool IsBoilerplate(string text) =>
        Boilerplate.Contains(text) || text.StartsWith("Root.", StringComparison.Ordinal)
        || text.StartsWith('<') || text.StartsWith("Background ", StringComparison.Ordinal);

    /// <summary>
    /// The text must be non-empty, because text[0] is read; callers check the length first.
    /// </summary>
    private static bool IsIdentifierLike(string text) =>
        text.Length <= 64 && !text.Contains(' ') && char.IsLetter(text[0]);

    /// <summary>
    /// Reads, in order, every length-prefixed string marked by <c>FF FE FF</c> that lies wholly
    /// within [start, end).
    /// </summary>
    internal static List<CStringAt> ReadCStrings(byte[] payload, int start, int end)
    {
        var result = new List<CStringAt>();
        // Clamping lets callers pass an end beyond the payload.
        end = Math.Min(end, payload.Length);
        // The three marker bytes plus one more must fit before end.
        for (int i = start; i + 4 <= end; i++)
        {
            if (payload[i] != 0xFF || payload[i + 1] != 0xFE || payload[i + 2] != 0xFF)
            {
                continue;
            }

            var reader = new BtwArchiveReader(payload, i);
            // A string that decodes but runs past end is rejected. After a hit the scan resumes
            // after the string, so marker-like bytes inside its text are not read as new strings.
            if (reader.TryReadCString(out string? text) && reader.Position <= end)
            {
                result.Add(new CStringAt(i, reader.Position, text!));
                i = reader.Position - 1;
            }
        }

        return result;
    }

    private static int FindCString(byte[] payload, int start, int end, string value)
    {
        // The pattern is the marker, one length byte holding the character count, and the value as
        // UTF-16LE. It therefore matches only the one-byte length form.
        byte[] needle = new byte[] { 0xFF, 0xFE, 0xFF, (byte)value.Length }
            .Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        end = Math.Min(end, payload.Length);
        if (start >= end)
        {
            return -1;
        }

        // The match is searched only within [start, end), and the returned offset is absolute in
        // the payload.
        int found = payload.AsSpan(start, end - start).IndexOf(needle);
        return found >= 0 ? start + found : -1;
    }

    /// <summary>
    /// Result of AnalyzeContent, which BuildObject copies field by field onto the imported object.
    /// </summary>
    private sealed class ContentAnalysis
    {
        public BtwDataSourceKind Kind { get; set; }

        public string? StaticText { get; set; }

        public string? SourceFieldName { get; set; }

        public string? DateTimeFormat { get; set; }

        public string? SampleValue { get; set; }

        public ImportConfidence Confidence { get; set; }

        public List<BtwTextSegment> Segments { get; } = new();

        public List<BtwPayloadHint> PayloadHints { get; } = new();

        public List<string> Notes { get; } = new();
    }

    /// <summary>
    /// Offset is where the marker starts, and End is the position just past the string; segment and
    /// declaration checks compare these gaps.
    /// </summary>
    internal sealed record CStringAt(int Offset, int End, string Text);

    /// <summary>
    /// Finds the object header records and gives each object the body up to the next record or
    /// the next non-object class entry, whichever comes first; running an object body past one of
    /// them reads another object's strings as if they were its own content.
    /// </summary>
    internal static List<BtwObjectRecord> FindRecords(byte[] payload, IReadOnlyList<BtwClassDeclaration> declarations)
    {
        // Declarations are keyed by the offset of their tag, so a new-class tag is recognised in
        // one lookup per scanned byte.
        Dictionary<int, BtwClassDeclaration> declarationsByOffset = declarations.ToDictionary(d => d.Offset);
        var records = new List<BtwObjectRecord>();
        var classEntryOffsets = new List<int>();

        // Every byte offset is tried as a possible tag. The 32-byte margin leaves room for the
        // header check after a tag.
        for (int offset = 0; offset + 32 < payload.Length; offset++)
        {
            BtwClassTag tag;
            int afterTag;
            if (declarationsByOffset.TryGetValue(offset, out BtwClassDeclaration declaration))
            {
                // The header follows the declaration's six fixed bytes and its class name.
                afterTag = offset + 6 + declaration.ClassName.Length;
                tag = new BtwClassTag(BtwClassTagKind.NewClass, offset, declaration.ClassName, declaration.Schema, 0);
            }
            else
            {
                // A class reference is two little-endian bytes with the high bit set in the second
                // byte. Bytes of 0xFF are excluded because they belong to string markers. The
                // index is the low 15 bits, so bytes 03 80 give 0x8003 & 0x7FFF = 3.
                byte high = payload[offset + 1];
                if (high < 0x80 || high == 0xFF || payload[offset] == 0xFF)
                {
                    continue;
                }

                afterTag = offset + 2;
                tag = new BtwClassTag(
                    BtwClassTagKind.ClassReference,
                    offset,
                    null,
                    0,
                    BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(offset)) & 0x7FFFu);
            }

            // Most candidate offsets fail here, so the header decoder only runs where a plausible
            // header follows.
            if (!LooksLikeRecordHeader(payload, afterTag))
            {
                continue;
            }

            // Background and dialog entries create no object; their offsets only bound preceding
            // object bodies.
            if (tag.ClassName is not null && NonObjectClasses.Contains(tag.ClassName))
            {
                classEntryOffsets.Add(offset);
                continue;
            }

            BtwObjectRecord? parsed = TryReadHeader(payload, offset, tag, afterTag);
            if (parsed is null)
            {
                continue;
            }

            records.Add(parsed);
            // The loop's increment resumes scanning at BodyStart, so header bytes are not
            // reinterpreted as further tags.
            offset = parsed.BodyStart - 1;
        }

        for (int i = 0; i < records.Count; i++)
        {
            // A body ends at the next record or the next non-object class entry after this record,
            // whichever is first, or at the payload's end.
            int bodyLimit = i + 1 < records.Count ? records[i + 1].Offset : payload.Length;
            int entryLimit = classEntryOffsets.Where(o => o > records[i].Offset).DefaultIfEmpty(payload.Length).Min();
            records[i].End = Math.Min(bodyLimit, entryLimit);
        }

        // Class references can be resolved only once every record is known.
        ResolveClasses(records);
        return records;
    }

    private static bool LooksLikeRecordHeader(byte[] p, int afterTag)
    {
        // The shape check reads 24 bytes after the tag.
        if (afterTag + 24 > p.Length)
        {
            return false;
        }

        int x = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(afterTag));
        int y = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(afterTag + 4));
        // Plausible coordinates are within ±100 inches, followed by 12 zero bytes and then a
        // string marker at byte 20.
        return x is > -100_000 and < 100_000 && y is > -100_000 and < 100_000 &&
            p.AsSpan(afterTag + 8, 12).IndexOfAnyExcept((byte)0) < 0 &&
            p[afterTag + 20] == 255 && p[afterTag + 21] == 254 && p[afterTag + 22] == 255;
    }

    private static BtwObjectRecord? TryReadHeader(byte[] payload, int offset, BtwClassTag tag, int afterTag)
    {
        // A BtwFormatException during the read means the bytes do not form a header, and the
        // candidate is dropped.
        try
        {
            var reader = new BtwArchiveReader(payload, afterTag);
            var record = new BtwObjectRecord { Offset = offset, Tag = tag, ClassName = tag.ClassName };
            record.ClassConfidence = tag.ClassName is null ? ImportConfidence.Unknown : ImportConfidence.Exact;

            record.X = reader.ReadInt32();
            record.Y = reader.ReadInt32();
            // These are the 12 zero bytes already checked by LooksLikeRecordHeader.
            reader.Skip(12);
            reader.ReadCString();
            reader.ReadCString();
            reader.ReadByte();
            reader.ReadCString();
            // The print condition is kept only when this value is non-zero and the following
            // action string is non-empty.
            int conditional = reader.ReadInt32();
            string action = reader.ReadCString();
            reader.ReadByte();
            reader.ReadByte();
            record.AnchorByte = reader.ReadByte();

            // Searches up to 64 bytes ahead for the first non-empty string, which is taken as the
            // object's name; its end starts the body. If none is found, null is returned.
            int limit = Math.Min(payload.Length - 4, reader.Position + 64);
            for (int i = reader.Position; i < limit; i++)
            {
                if (payload[i] == 255 && payload[i + 1] == 254 && payload[i + 2] == 255 && payload[i + 3] != 0)
                {
                    var nameReader = new BtwArchiveReader(payload, i);
                    string name = nameReader.ReadCString();
                    record.PrintCondition = conditional != 0 && action.Length > 0 ? action : null;
                    record.Name = name;
                    record.BodyStart = nameReader.Position;
                    return record;
                }
            }
        }
        catch (BtwFormatException)
        {
            // Does not decode as an object header.
        }

        return null;
    }

    internal static void ResolveClasses(List<BtwObjectRecord> records)
    {
        // Class references are numbered in the order their classes were declared, and a class is
        // declared before any reference to it. Every assignment of declared classes to references
        // consistent with that order is enumerated — and when there is exactly one, it is the
        // answer rather than a guess.
        List<(string Name, int Offset)> declared = records
            .Where(r => r.Tag.Kind == BtwClassTagKind.NewClass && r.ClassName is not null)
            .GroupBy(r => r.ClassName!)
            .Select(g => (Name: g.Key, Offset: g.Min(r => r.Offset)))
            .OrderBy(c => c.Offset)
            .ToList();
        // Each reference index is kept once, with the offset of its first use, and sorted by index
        // so a lower index gets an earlier-declared class.
        List<(uint Index, int Offset)> references = records
            .Where(r => r.Tag.Kind == BtwClassTagKind.ClassReference)
            .GroupBy(r => r.Tag.Index)
            .Select(g => (Index: g.Key, Offset: g.Min(r => r.Offset)))
            .OrderBy(r => r.Index)
            .ToList();
        if (references.Count == 0)
        {
            return;
        }

        var solutions = new List<string[]>();
        // Assigns strictly increasing declared classes to increasing reference indices; each class
        // must be declared before the reference's first use. Example: declarations A at 100 and B
        // at 300, references 1 at 200 and 2 at 400 give the single solution A, B. The search stops
        // once a second solution appears.
        void Search(int refIndex, int minClass, string[] current)
        {
            if (solutions.Count > 1)
            {
                return;
            }

            if (refIndex == references.Count)
            {
                // The working array is reused across branches, so each solution is stored as a
                // copy.
                solutions.Add((string[])current.Clone());
                return;
            }

            for (int c = minClass; c < declared.Count; c++)
            {
                if (declared[c].Offset >= references[refIndex].Offset)
                {
                    break;
                }

                current[refIndex] = declared[c].Name;
                Search(refIndex + 1, c + 1, current);
            }
        }

        Search(0, 0, new string[references.Count]);
        // No solution or several solutions leave every reference without a class.
        if (solutions.Count != 1)
        {
            return;
        }

        var assignment = references
            .Select((r, i) => (r.Index, Name: solutions[0][i]))
            .ToDictionary(t => t.Index, t => t.Name);
        foreach (BtwObjectRecord record in records.Where(r => r.Tag.Kind == BtwClassTagKind.ClassReference))
        {
            // Each reference record takes its index's class, marked Inferred because it was
            // deduced rather than read.
            record.ClassName = assignment[record.Tag.Index];
            record.ClassConfidence = ImportConfidence.Inferred;
        }
    }

    /// <summary>
    /// Reads the form's data-source declarations: a name followed immediately by the same name
    /// again is how BarTender marks one in this section. The last meaningful string before the
    /// next declaration is taken as its sample value.
    /// </summary>
    internal static List<BtwNamedDataSource> ReadNamedDataSources(byte[] payload, int end)
    {
        List<CStringAt> strings = ReadCStrings(payload, 0, end);
        var declarationIndices = new List<int>();
        for (int i = 0; i + 1 < strings.Count; i++)
        {
            CStringAt first = strings[i];
            CStringAt second = strings[i + 1];
            // A declaration is a non-boilerplate identifier-like string repeated within 4 bytes.
            // The i++ skips the copy so it cannot start another pair.
            if (first.Text.Length > 0 && first.Text == second.Text && second.Offset - first.End <= 4
                && !Boilerplate.Contains(first.Text) && IsIdentifierLike(first.Text))
            {
                declarationIndices.Add(i);
                i++;
            }
        }

        var result = new List<BtwNamedDataSource>();
        for (int d = 0; d < declarationIndices.Count; d++)
        {
            // Samples are looked for between this declaration's pair and the next declaration. The
            // last surviving string wins, and prompt strings beginning "Enter " are skipped.
            int start = declarationIndices[d] + 2;
            int limit = d + 1 < declarationIndices.Count ? declarationIndices[d + 1] : strings.Count;
            string? sample = null;
            for (int i = start; i < limit; i++)
            {
                string text = strings[i].Text;
                if (text.Length == 0 || IsBoilerplate(text) || IsCondition(text) || text.StartsWith("Enter ", StringComparison.Ordinal))
                {
                    continue;
                }

                sample = text;
            }

            result.Add(new BtwNamedDataSource { Name = strings[declarationIndices[d]].Text, SampleValue = sample });
        }

        return result;
    }

    /// <summary>
    /// The classes recognised by name; other classes are typed by the "Bc" prefix rule in
    /// BuildObject.
    /// </summary>
    private static readonly Dictionary<string, BtwImportedObjectType> ObjectClasses = new(StringComparer.Ordinal)
    {
        ["TextData"] = BtwImportedObjectType.Text,
        ["BcC128Data"] = BtwImportedObjectType.Code128,
        ["BcGS1QrcodeData"] = BtwImportedObjectType.QrCode,
        ["BcQrcodeData"] = BtwImportedObjectType.QrCode,
        ["PictureData"] = BtwImportedObjectType.Image,
    };

    /// <summary>
    /// Entries of these classes are not objects but end the preceding object's body.
    /// </summary>
    private static readonly HashSet<string> NonObjectClasses = new(StringComparer.Ordinal) { "BackgroundData", "DialogData" };

    /// <summary>
    /// Strings never taken as content, data-source names or sample values.
    /// </summary>
    private static readonly HashSet<string> Boilerplate = new(StringComparer.Ordinal)
    {
        "1", "999999", "1000000", "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", "0123456789ABC",
        "Enter Data", "(999) 000-0000;0;_", "(___) ___-____", "(???) ???-????", "_",
        "[0-9A-Za-z]*", "OnProcessData", "OnPostSerialize", "Functions and Subs",
        "Procedures for All Events", "Box Options", "Box 1", "Data Type", "Data Source",
        "DataSource", "TextTransforms", "Action1", "System.Globalization.GregorianCalendar",
        "M/d/yyyy", "h:mm tt", " ", "Template 1", "Sample Text", "^1", "Serial", "Date Stamp",
        "Text 1", "Screen Data",
    };

    /// <summary>
    /// The whole string must consist of quoted literals, runs of format letters and the separators
    /// / : . - or space.
    /// </summary>
    private static readonly Regex DateTimeFormatPattern = new(@"^(?:'[^']*'|[yMdHhmsft]+|[/:.\- ])+$", RegexOptions.Compiled);

    /// <summary>
    /// Application identifiers are taken as strings of two to four digits.
    /// </summary>
    private static readonly Regex ApplicationIdentifierPattern = new(@"^\d{2,4}$", RegexOptions.Compiled);

    /// <summary>
    /// A field-like name starts with a letter or underscore, followed by letters, digits,
    /// underscores or dots.
    /// </summary>
    private static readonly Regex FieldNamePattern = new(@"^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.Compiled);
}
