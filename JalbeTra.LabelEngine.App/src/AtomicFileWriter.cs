/*
 * Writes a file by filling a sibling ".tmp" file first, then replacing or moving it onto the
 * target path.
 */
namespace JalbeTra.LabelEngine.App;

public static class AtomicFileWriter
{
    public static void WriteAllText(string path, string contents)
    {
        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, contents);
            if (File.Exists(path)) File.Replace(tempPath, path, null);
            else File.Move(tempPath, path);
        }
        catch
        {
            // On failure the leftover temp file is removed and the original exception rethrown.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }
}
