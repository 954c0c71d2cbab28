using System.Windows.Media;

namespace JalbeTra.LabelEngine.App.Import;

/// <summary>
/// Font names that <see cref="Fonts.SystemTypefaces"/> and <see cref="Fonts.SystemFontFamilies"/>
/// offer. Each family is recorded under its family names, under each family name joined
/// with a face name, and under its source name. Lookups ignore case.
/// </summary>
internal static class InstalledFonts
{
    /// <summary>
    /// Built on first lookup and then reused, so fonts installed while the app runs are not seen.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Names = new(Load);

    /// <summary>True when the trimmed name matches one of the recorded font names.</summary>
    public static bool IsInstalled(string name) => Names.Value.Contains(name.Trim());

    /// <summary>
    /// Filled once when the class is first used; sorted without regard to case, so the picker shows
    /// names in that order.
    /// </summary>
    public static IReadOnlyList<string> FamilyNames { get; } =
        Fonts.SystemFontFamilies.Select(f => f.Source)
              .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    private static HashSet<string> Load()
    {
        // Case-insensitive set, so duplicates differing only in case collapse to one entry.
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tf in Fonts.SystemTypefaces)
            foreach (var family in tf.FontFamily.FamilyNames.Values)
            {
                all.Add(family);
                // Family names in every language the font provides, alone and with each face name.
                foreach (var face in tf.FaceNames.Values) all.Add(family + " " + face);
            }
        // Also the source name of each system font family.
        foreach (var family in Fonts.SystemFontFamilies) all.Add(family.Source);
        // A name like "Arial Bold" matches once the family "Arial" has a face "Bold".
        return all;
    }
}
