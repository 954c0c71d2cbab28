namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>Facade: <c>.btw</c> bytes to <see cref="ImportedBtwTemplate"/>.</summary>
public static class BtwImporter
{
    /// <summary>Read a BarTender document and decompile its label.</summary>
    public static ImportedBtwTemplate Import(string path) => BtwObjectParser.Parse(BtwFileReader.Read(path));

    /// <summary>
    /// Both overloads run the same read-then-parse pipeline; format errors propagate as
    /// BtwFormatException.
    /// </summary>
    public static ImportedBtwTemplate Import(byte[] bytes) => BtwObjectParser.Parse(BtwFileReader.Read(bytes));
}
