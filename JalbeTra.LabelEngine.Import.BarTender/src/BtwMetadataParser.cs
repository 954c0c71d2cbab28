/*
 * Turns BarTender header text into a BtwDocumentMetadata by reading it line by line. Lines that
 * start with "<Metadata" are parsed as an XML element, and lines that start with Application,
 * Document or Printer are split into semicolon-separated key=value pairs. The properties are then
 * filled from those sections and that XML, with the XML's TemplateSize text converted to inches. A
 * header with no integer Document ArchiveVersion throws BtwFormatException.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalbeTra.LabelEngine.Import.BarTender;

public static class BtwMetadataParser
{
    public static BtwDocumentMetadata Parse(string headerText)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        XElement? xml = null;

        // Scan every header line for the key/value sections and the metadata XML document.
        foreach (var raw in headerText.Split('\n'))
        {
            var line = raw.Trim();
            // A later metadata line replaces the earlier result, and resets it to null if that
            // line fails to parse.
            if (line.StartsWith("<Metadata", StringComparison.OrdinalIgnoreCase))
            {
                xml = TryParseXml(line);
                continue;
            }

            var separator = line.IndexOf(':');
            // Skips lines with no colon or a leading colon, which would give an empty section
            // name.
            if (separator <= 0)
            {
                continue;
            }

            var section = line[..separator].Trim();
            if (section is "Application" or "Document" or "Printer")
            {
                sections[section] = ParseKeyValues(line[(separator + 1)..]);
            }
        }

        sections.TryGetValue("Application", out var application);
        sections.TryGetValue("Document", out var document);
        sections.TryGetValue("Printer", out var printer);
        // ArchiveVersion is the only required value; a missing or non-integer value throws.
        var archiveVersion = ParseInt(document?.GetValueOrDefault("ArchiveVersion"))
                             ?? throw new BtwFormatException("BarTender header has no Document ArchiveVersion.");
        var templateSizeText = Element(xml, "TemplateSize");
        var templateSize = ParseTemplateSize(templateSizeText);

        return new BtwDocumentMetadata
        {
            ApplicationVersion = application?.GetValueOrDefault("Version"),
            Build = ParseInt(application?.GetValueOrDefault("Build")),
            Edition = application?.GetValueOrDefault("Edition"),
            CompatibleVersion = ParseInt(document?.GetValueOrDefault("CompatibleVersion")),
            ArchiveVersion = archiveVersion,
            PrinterName = printer?.GetValueOrDefault("Name") ?? Element(xml, "Printer"),
            PrinterModel = printer?.GetValueOrDefault("Model"),
            TemplateSizeText = templateSizeText,
            TemplateWidthIn = templateSize?.WidthInches,
            TemplateHeightIn = templateSize?.HeightInches,
            Title = Element(xml, "Title"),
            Author = Element(xml, "Author"),
            Description = Element(xml, "Description")
        };
    }

    /// <summary>
    /// Each dimension carries its own unit, so mixed units work. For example, "101.6mm x 152,4mm"
    /// gives (4.0, 6.0). Returns null on no match or a zero dimension.
    /// </summary>
    internal static (double WidthInches, double HeightInches)? ParseTemplateSize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var match = Regex.Match(text,
            @"^\s*(?<w>\d+(?:[.,]\d+)?)\s*(?<wu>""|in|mm|cm)\s*x\s*(?<h>\d+(?:[.,]\d+)?)\s*(?<hu>""|in|mm|cm)\s*$",
            RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        var width = ToInches(match.Groups["w"].Value, match.Groups["wu"].Value);
        var height = ToInches(match.Groups["h"].Value, match.Groups["hu"].Value);
        return width is > 0 and var w && height is > 0 and var h ? (w, h) : null;
    }

    private static double? ToInches(string number, string unit)
    {
        // Replacing ',' lets "152,4" parse under the invariant culture.
        if (!double.TryParse(number.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // The regex is case-insensitive, so "MM" or "IN" can arrive and is lowered here.
        return unit.ToLowerInvariant() switch
        {
            "\"" or "in" => value,
            "mm" => value / 25.4,
            "cm" => value / 2.54,
            _ => null
        };
    }

    private static Dictionary<string, string> ParseKeyValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Pieces without '=' or with an empty key are skipped; a repeated key keeps its last
        // value.
        foreach (var pair in text.Split(';'))
        {
            var separator = pair.IndexOf('=');
            if (separator > 0)
            {
                values[pair[..separator].Trim()] = pair[(separator + 1)..].Trim();
            }
        }

        return values;
    }

    private static XElement? TryParseXml(string line)
    {
        try
        {
            // Only XmlException is caught, so malformed metadata yields null instead of aborting
            // the parse.
            return XElement.Parse(line);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static string? Element(XElement? root, string name)
    {
        var value = root?.Element(name)?.Value;
        // Missing or whitespace-only elements become null; other values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static int? ParseInt(string? text)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
}
