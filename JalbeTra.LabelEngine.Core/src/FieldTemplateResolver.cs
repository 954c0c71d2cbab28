using System.Text.RegularExpressions;

namespace JalbeTra.LabelEngine.Core;

/// <summary>
/// Replaces {name} tokens with row values; unknown names become empty strings.
/// </summary>
public static class FieldTemplateResolver
{
    /// <summary>
    /// Tokens cannot nest or contain "{" or "}"; an unmatched "{" is left as it is.
    /// </summary>
    private static readonly Regex TokenRegex = new(
        @"\{(?<name>[^{}]+)\}",
        RegexOptions.Compiled);

    public static string Resolve(string? template, LabelRow row)
    {
        if (string.IsNullOrEmpty(template))
            return "";

        return TokenRegex.Replace(template, match =>
        {
            // Whitespace inside the braces is trimmed, so "{ Color }" and "{Color}" look up the
            // same key.
            var name = match.Groups["name"].Value.Trim();
            return row.Get(name) ?? "";
        });
    }
}
