/*
 * Defines a named QR payload in one of two forms. In GS1 form, each part is a prefix followed by a
 * row field, constant or timestamp value, with an optional group separator after it. In plain
 * form, it is a text template with {field} tokens. QrPayloadBuilder.BuildQrPayloadBytes turns a
 * definition and a row into bytes.
 */
namespace JalbeTra.LabelEngine.Core;

public enum QrPayloadMode
{
    Gs1ElementString = 0,
    PlainText = 1
}

public enum QrValueSourceType
{
    CsvField = 0,
    Constant = 1,
    DateTimeStamp = 2
}

public sealed class QrDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "QR";
    public BarcodeSymbology Symbology { get; set; }
    public QrPayloadMode PayloadMode { get; set; } = QrPayloadMode.Gs1ElementString;
    public string? PlainTextTemplate { get; set; }

    public List<QrPayloadPart> PayloadParts { get; set; } = new();
}

public sealed class QrPayloadPart
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Prefix { get; set; } = "";
    public QrValueSourceType SourceType { get; set; } = QrValueSourceType.Constant;
    public string SourceFieldKey { get; set; } = "";
    public string ConstantValue { get; set; } = "";
    /// <summary>
    /// An empty or whitespace format falls back to yyyyMMddHHmmss when the payload is built.
    /// </summary>
    public string DateTimeFormat { get; set; } = "yyyyMMddHHmmss";
    public bool AppendGroupSeparator { get; set; }
}
