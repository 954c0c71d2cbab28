/*
 * Reads the entry assembly's version once, falling back to 1.0.0, and exposes its major number and
 * a Major.Minor.Build string.
 */
using System.Reflection;

namespace JalbeTra.LabelEngine.App.Licensing;

public static class AppVersionInfo
{
    private static readonly Version Version = Assembly.GetEntryAssembly()?.GetName().Version
        ?? new Version(1, 0, 0);

    public static int Major => Version.Major;
    public static string DisplayVersion => $"{Version.Major}.{Version.Minor}.{Version.Build}";
}
