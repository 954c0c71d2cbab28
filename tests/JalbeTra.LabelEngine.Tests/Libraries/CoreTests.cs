using System.Text;
using JalbeTra.LabelEngine.Core;

namespace JalbeTra.LabelEngine.Tests.Libraries;

public sealed class CoreTests
{
    private static readonly IClock Clock = new FixedClock(new DateTime(2025, 1, 2, 3, 4, 5));

    private static LabelRow Row(params (string Key, string Value)[] fields) =>
        new() { Fields = fields.ToDictionary(f => f.Key, f => f.Value) };

    [Fact]
    public void Gs1ElementStringJoinsPrefixedPartsWithGroupSeparatorsWhereAsked()
    {
        var qr = new QrDefinition
        {
            PayloadParts =
            {
                new() { Prefix = "240", SourceType = QrValueSourceType.CsvField, SourceFieldKey = "PartNumber", AppendGroupSeparator = true },
                new() { Prefix = "90", SourceType = QrValueSourceType.Constant, ConstantValue = "RED", AppendGroupSeparator = true },
                new() { Prefix = "250", SourceType = QrValueSourceType.DateTimeStamp }
            }
        };

        var payload = new QrPayloadBuilder(Clock).BuildQrPayloadBytes(qr, Row(("PartNumber", "ABC")));

        Assert.Equal("240ABC\u001D90RED\u001D25020250102030405", Encoding.ASCII.GetString(payload));
    }

    [Fact]
    public void PlainTextResolvesFieldTokensAsUtf8AndUnknownTokensAsEmpty()
    {
        var qr = new QrDefinition { PayloadMode = QrPayloadMode.PlainText, PlainTextTemplate = "{ Name }-{Missing}é" };

        var payload = new QrPayloadBuilder(Clock).BuildQrPayloadBytes(qr, Row(("Name", "Zoë")));

        Assert.Equal("Zoë-é", Encoding.UTF8.GetString(payload));
    }

    [Theory]
    [InlineData(CustomFieldType.StaticText, null, "2024-03-05T14:07:09", "Hello")]
    [InlineData(CustomFieldType.PrintDateTime, null, "2024-03-05T14:07:09", "03/05/24 14:07:09")]
    [InlineData(CustomFieldType.PrintDate, "yyyy-MM-dd", "2024-03-05T14:07:09", "2024-03-05")]
    [InlineData(CustomFieldType.PrintDate, null, null, "01/02/25")]
    [InlineData(CustomFieldType.CurrentDateTime, "HH:mm", "2024-03-05T14:07:09", "03:04")]
    public void CustomFieldsResolveStaticTextOrTheRowsPrintTimeElseTheClock(
        CustomFieldType type, string? format, string? printStamp, string expected)
    {
        var field = new CustomField { FieldType = type, DefaultValue = "Hello", DateTimeFormat = format };
        var row = printStamp is null ? Row() : Row((GeneratedFields.PrintDateTimeStamp, printStamp));

        Assert.Equal(expected, new CustomFieldValueResolver(Clock).Resolve(field, row));
    }
}
