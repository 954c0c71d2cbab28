using System.Globalization;

namespace JalbeTra.LabelEngine.Core;

/// <summary>
/// Turns a CustomField into text for one row; all "now" values come from the injected clock, so
/// tests can fix the time.
/// </summary>
public sealed class CustomFieldValueResolver
{
    public const string DefaultDateFormat = "MM/dd/yy";
    public const string DefaultDateTimeFormat = "MM/dd/yy HH:mm:ss";

    private readonly IClock _clock;

    public CustomFieldValueResolver(IClock clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// Print-based types use the row's generated timestamp and fall back to the clock; Current
    /// types always use the clock. Unknown types behave like StaticText. "/" and ":" in a format
    /// print as written on any machine.
    /// </summary>
    public string Resolve(CustomField field, LabelRow row)
    {
        return field.FieldType switch
        {
            CustomFieldType.StaticText =>
                field.DefaultValue ?? "",

            CustomFieldType.PrintDateTime =>
                FormatDateTime(
                    row.Get(GeneratedFields.PrintDateTimeStamp),
                    field.DateTimeFormat,
                    DefaultDateTimeFormat,
                    _clock.Now),

            CustomFieldType.PrintDate =>
                FormatDateTime(
                    row.Get(GeneratedFields.PrintDateTimeStamp),
                    field.DateTimeFormat,
                    DefaultDateFormat,
                    _clock.Now),

            CustomFieldType.CurrentDateTime =>
                _clock.Now.ToString(string.IsNullOrWhiteSpace(field.DateTimeFormat)
                    ? DefaultDateTimeFormat
                    : field.DateTimeFormat, PlainSeparatorCulture()),

            CustomFieldType.CurrentDate =>
                _clock.Now.ToString(string.IsNullOrWhiteSpace(field.DateTimeFormat)
                    ? DefaultDateFormat
                    : field.DateTimeFormat, PlainSeparatorCulture()),

            _ => field.DefaultValue ?? ""
        };
    }

    /// <summary>
    /// The current culture with "/" and ":" as its separators, so month and day names stay local
    /// while MM/dd/yy prints with slashes.
    /// </summary>
    private static CultureInfo PlainSeparatorCulture()
    {
        var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
        culture.DateTimeFormat.DateSeparator = "/";
        culture.DateTimeFormat.TimeSeparator = ":";
        return culture;
    }

    /// <summary>
    /// Uses the raw value when it parses, otherwise the fallback. With no format,
    /// "2024-03-05T14:07:09" becomes "03/05/24 14:07:09".
    /// </summary>
    private static string FormatDateTime(
        string? raw,
        string? format,
        string defaultFormat,
        DateTime fallback)
    {
        var parsed = fallback;
        if (!string.IsNullOrWhiteSpace(raw) &&
            DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out var csvDate))
        {
            parsed = csvDate;
        }

        return parsed.ToString(string.IsNullOrWhiteSpace(format)
            ? defaultFormat
            : format, PlainSeparatorCulture());
    }
}
