/*
 * Builds QR payload bytes for a label row. Build240_90_250 writes a fixed layout of three
 * application identifiers, the last of which is a timestamp from the clock. BuildQrPayloadBytes
 * follows a QrDefinition instead. In GS1 mode it writes the parts as ASCII in list order; in
 * plain-text mode it resolves a template to UTF-8. Timestamp parts prefer the row's generated
 * print timestamp and fall back to the injected clock.
 */
using System.Text;

namespace JalbeTra.LabelEngine.Core;

public sealed class QrPayloadBuilder
{
    private readonly IClock _clock;
    private static readonly Encoding PayloadEncoding = Encoding.ASCII;

    public QrPayloadBuilder(IClock clock)
    {
        _clock = clock;
    }

    public byte[] Build240_90_250(LabelRow row)
    {
        // Format:
        // (240) PartNumber <GS>
        // (90)  Color      <GS>
        // (250) Timestamp  (no trailing GS)

        var partNumber = row.Get(Gs1.FieldPartNumber) ?? "";
        var color = row.Get(Gs1.FieldColor) ?? "";
        // This timestamp always comes from the clock, unlike definition parts, which prefer the
        // row's print timestamp.
        var ts = _clock.Now.ToString("yyyyMMddHHmmss");

        using var ms = new MemoryStream();

        WriteAi(ms, "240", partNumber);
        // Example: PartNumber "A1" and Color "RED" give 240A1<GS>90RED<GS>250 followed by the
        // 14-digit timestamp, with no separator after the last value.
        ms.WriteByte(Gs1.GroupSeparator);

        WriteAi(ms, "90", color);
        ms.WriteByte(Gs1.GroupSeparator);

        WriteAi(ms, "250", ts);

        return ms.ToArray();
    }

    public byte[] BuildQrPayloadBytes(QrDefinition qr, LabelRow row)
    {
        using var ms = new MemoryStream();

        // Any other PayloadMode value writes nothing, so the method returns an empty array.
        switch (qr.PayloadMode)
        {
            case QrPayloadMode.Gs1ElementString:
                foreach (var part in qr.PayloadParts)
                {
                    // A whitespace-only prefix is skipped entirely rather than written as spaces.
                    if (!string.IsNullOrWhiteSpace(part.Prefix))
                    {
                        var prefixBytes = Encoding.ASCII.GetBytes(part.Prefix);
                        ms.Write(prefixBytes, 0, prefixBytes.Length);
                    }

                    var value = part.SourceType switch
                    {
                        QrValueSourceType.CsvField =>
                            row.Get(part.SourceFieldKey) ?? "",
                        QrValueSourceType.Constant =>
                            part.ConstantValue ?? "",
                        QrValueSourceType.DateTimeStamp =>
                            FormatPrintTimestamp(row.Get(GeneratedFields.PrintDateTimeStamp), part.DateTimeFormat, _clock.Now),
                        _ => ""
                    };

                    // An empty value writes nothing, but the group separator below is still
                    // appended if the part asks for one.
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Encoding.ASCII writes "?" for any character outside ASCII.
                        var valueBytes = Encoding.ASCII.GetBytes(value);
                        ms.Write(valueBytes, 0, valueBytes.Length);
                    }

                    if (part.AppendGroupSeparator)
                        ms.WriteByte(Gs1.GroupSeparator);
                }
                break;

            case QrPayloadMode.PlainText:
                var textPayload = FieldTemplateResolver.Resolve(qr.PlainTextTemplate, row);
                // Plain-text mode uses UTF-8, so non-ASCII characters survive, and an empty
                // template gives an empty payload.
                var utf8 = Encoding.UTF8.GetBytes(textPayload);
                ms.Write(utf8);
                break;
        }

        return ms.ToArray();
    }

    private static string FormatPrintTimestamp(string? raw, string? format, DateTime fallback)
    {
        var dateTimeFormat = string.IsNullOrWhiteSpace(format)
            ? "yyyyMMddHHmmss"
            : format;

        var parsed = fallback;
        // The value is parsed with the current culture; missing or unparsable text silently falls
        // back to the clock time.
        if (!string.IsNullOrWhiteSpace(raw) &&
            DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var csvDate))
        {
            parsed = csvDate;
        }

        // Formatting uses the current culture, so "/" and ":" in a custom format take the
        // culture's separators, unlike in CustomFieldValueResolver.
        return parsed.ToString(dateTimeFormat);
    }
    /// <summary>
    /// Writes the identifier digits and the value back to back, with no parentheses or separator
    /// between them.
    /// </summary>
    private static void WriteAi(Stream s, string ai, string value)
    {
        var aiBytes = PayloadEncoding.GetBytes(ai);
        s.Write(aiBytes, 0, aiBytes.Length);

        var valBytes = PayloadEncoding.GetBytes(value);
        s.Write(valBytes, 0, valBytes.Length);
    }
}
