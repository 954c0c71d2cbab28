/*
 * Replaces each {FieldName} token with the row's field value, trimming spaces inside the braces.
 * Missing fields and a null or empty template give empty strings, and '{}' stays literal.
 */
using JalbeTra.LabelEngine.Core;
using System.Text.RegularExpressions;

namespace JalbeTra.LabelEngine.App.Automation
{
    public static class AutomationTokenResolver
    {
        private static readonly Regex TokenRegex = new(
            @"\{(?<name>[^}]+)\}",
            RegexOptions.Compiled);

        public static string Resolve(string? template, LabelRow row)
        {
            if (string.IsNullOrEmpty(template))
                return "";

            return TokenRegex.Replace(template, match =>
            {
                var fieldName = match.Groups["name"].Value.Trim();
                return row.Get(fieldName) ?? "";
            });
        }
    }
}
