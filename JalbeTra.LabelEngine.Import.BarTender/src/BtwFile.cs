using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>Document metadata parsed from the <c>BarTender Properties</c> header block.</summary>
public sealed class BtwDocumentMetadata
{
    public string? ApplicationVersion { get; init; }
    public int? Build { get; init; }
    public string? Edition { get; init; }
    public int? CompatibleVersion { get; init; }
    public int ArchiveVersion { get; init; }

    public string? PrinterName { get; init; }
    public string? PrinterModel { get; init; }
    public double? TemplateWidthIn { get; init; }
    public double? TemplateHeightIn { get; init; }
    public string? TemplateSizeText { get; init; }

    public string? Title { get; init; }
    public string? Author { get; init; }
    public string? Description { get; init; }
}

/// <summary>A parsed <c>.btw</c>: the human-readable header, the two PNGs, and the raw archive.</summary>
public sealed class BtwFile
{
    public required string HeaderText { get; init; }
    public required BtwDocumentMetadata Metadata { get; init; }

    /// <summary>The label preview as drawn by BarTender (PNG bytes).</summary>
    public required byte[] PreviewPng { get; init; }
    /// <summary>The secondary (flipping) image (PNG bytes), normally blank.</summary>
    public required byte[] SecondaryPng { get; init; }

    /// <summary>The decompressed BarTender binary archive  –  the actual source of truth.</summary>
    public required byte[] Payload { get; init; }

    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Splits a <c>.btw</c> document into its four parts: a plain-text header that contains
/// <c>Bar Tender Format File</c> and is terminated by <c>0x1A</c>; a label preview PNG; a
/// "secondary image" PNG for label flipping; and a zlib-compressed binary archive holding
/// the label itself.
/// </summary>
public static class BtwFileReader
{
    /// <summary>Archive version the importer was validated against (BarTender 2022 R8).</summary>
    public const int ValidatedArchiveVersion = 113002;

    private const byte HeaderTerminator = 0x1A;
    private const int MaxHeaderBytes = 64 * 1024;
    private const int MaxGapBytes = 4 * 1024;
    private const long MaxPayloadBytes = 512L * 1024 * 1024;

    public static BtwFile Read(string path) => Read(File.ReadAllBytes(path));

    public static BtwFile Read(byte[] bytes)
    {
        // Only the first 64 KiB is searched for the header terminator, so a non-BarTender file
        // fails fast.
        int terminator = Array.IndexOf(bytes, HeaderTerminator, 0, Math.Min(bytes.Length, MaxHeaderBytes));
        if (terminator < 0)
        {
            throw new BtwFormatException("Not a BarTender document: no header terminator found.");
        }

        string header = DecodeHeader(bytes.AsSpan(0, terminator));
        if (!header.Contains("Bar Tender Format File", StringComparison.OrdinalIgnoreCase))
        {
            throw new BtwFormatException("Not a BarTender document: missing 'Bar Tender Format File' header.");
        }

        // Metadata parsing runs before image extraction, so the header is interpreted even if a
        // later step throws.
        var metadata = BtwMetadataParser.Parse(header);

        // The parts are found in order, each search starting where the previous part ended.
        int previewStart = FindPng(bytes, terminator + 1, "preview");
        int previewEnd = FindPngEnd(bytes, previewStart);
        int secondaryStart = FindPng(bytes, previewEnd, "secondary");
        int secondaryEnd = FindPngEnd(bytes, secondaryStart);

        var file = new BtwFile
        {
            HeaderText = header,
            Metadata = metadata,
            PreviewPng = bytes[previewStart..previewEnd],
            SecondaryPng = bytes[secondaryStart..secondaryEnd],
            Payload = Decompress(bytes, secondaryEnd, out string? decompressWarning),
        };
        if (decompressWarning != null) file.Warnings.Add(decompressWarning);

        if (metadata.ArchiveVersion != ValidatedArchiveVersion)
        {
            file.Warnings.Add(
                $"ArchiveVersion {metadata.ArchiveVersion} has not been validated (only {ValidatedArchiveVersion}, BarTender 2022 R8). " +
                "Imported values may be incomplete or wrong.");
        }
        // The four bytes just after the terminator hold a binary copy of the archive version; a
        // mismatch is only a warning.
        if (terminator + 5 <= bytes.Length)
        {
            int binaryVersion = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(terminator + 1));
            if (binaryVersion != metadata.ArchiveVersion)
            {
                file.Warnings.Add($"Binary ArchiveVersion {binaryVersion} does not match header ArchiveVersion {metadata.ArchiveVersion}.");
            }
        }
        // Length prefixes are only checked, not relied on; the PNG chunk walk decides each image's
        // bounds.
        CheckLengthPrefix(bytes, previewStart, previewEnd, "preview", file);
        CheckLengthPrefix(bytes, secondaryStart, secondaryEnd, "secondary", file);

        var archive = new BtwArchiveReader(file.Payload);
        // A missing signature is only a warning; the object parser still receives the payload.
        if (!archive.TryReadCString(out string signature) || signature != "BarTender")
        {
            file.Warnings.Add("Payload does not start with the expected \"BarTender\" archive signature.");
        }

        return file;
    }

    private static string DecodeHeader(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // Strict UTF-8 is tried first. Any invalid sequence falls back to Latin-1, which
            // decodes any byte sequence.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Each image follows the previous part after a short gap (including a 32-bit length prefix),
    /// so the PNG signature is located inside a small window after the prior part.
    /// </summary>
    private static int FindPng(byte[] bytes, int searchFrom, string name)
    {
        // A start at or past the end of the file gives a window of zero or less, which is reported
        // as a missing image.
        int window = Math.Min(MaxGapBytes, bytes.Length - searchFrom);
        int index = window <= 0 ? -1 : bytes.AsSpan(searchFrom, window).IndexOf(PngSignature);
        if (index < 0) throw new BtwFormatException($"BarTender {name} image not found where expected.");
        return searchFrom + index;
    }

    /// <summary>Walks the PNG chunk structure to find where an image ends (just past its IEND).</summary>
    private static int FindPngEnd(byte[] bytes, int start)
    {
        int offset = start + PngSignature.Length;
        // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC: 12 bytes plus
        // its length.
        while (offset + 12 <= bytes.Length)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset));
            bool isEnd = bytes.AsSpan(offset + 4, 4).SequenceEqual("IEND"u8);
            // The sum is computed in long, because a 32-bit chunk length could overflow int.
            long next = offset + 12L + length;
            // A chunk that runs past the end of the file stops the walk, and the image is reported
            // as truncated.
            if (next > bytes.Length) break;
            offset = (int)next;
            if (isEnd) return offset;
        }
        throw new BtwFormatException($"BarTender image starting at {start} is truncated.");
    }

    private static void CheckLengthPrefix(byte[] bytes, int pngStart, int pngEnd, string name, BtwFile file)
    {
        // The prefix is the 32-bit little-endian value just before the PNG signature; if there is
        // no room for it, nothing is checked.
        if (pngStart < 4) return;
        int declared = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pngStart - 4));
        int actual = pngEnd - pngStart;
        if (declared != actual)
        {
            file.Warnings.Add($"The {name} image's length prefix ({declared}) disagrees with its actual size ({actual}).");
        }
    }

    /// <summary>
    /// Streams the zlib archive in 80 KiB chunks, refusing anything that would write more than
    /// <see cref="MaxPayloadBytes"/>  –  so a hostile compression ratio cannot exhaust memory.
    /// </summary>
    private static byte[] Decompress(byte[] bytes, int afterImages, out string? warning)
    {
        warning = null;
        int position = afterImages;
        // The usual layout has the two bytes 00 01 before the zlib stream.
        if (position + 2 <= bytes.Length && bytes[position] == 0 && bytes[position + 1] == 1)
        {
            position += 2;                                // observed marker between images and stream
        }
        else
        {
            warning = "Unexpected bytes between the images and the compressed payload.";
            int found = -1;
            // Otherwise the first 16 bytes are searched for a valid zlib header, and the data is
            // accepted with a warning.
            for (int i = afterImages; i < Math.Min(bytes.Length - 1, afterImages + 16); i++)
            {
                if (IsZlibHeader(bytes[i], bytes[i + 1])) { found = i; break; }
            }
            if (found < 0) throw new BtwFormatException("Compressed BarTender payload not found.");
            position = found;
        }

        if (position + 2 > bytes.Length || !IsZlibHeader(bytes[position], bytes[position + 1]))
        {
            throw new BtwFormatException("Compressed BarTender payload does not start with a zlib header.");
        }

        try
        {
            using var source = new MemoryStream(bytes, position, bytes.Length - position, writable: false);
            using var inflater = new ZLibStream(source, CompressionMode.Decompress);
            using var target = new MemoryStream();
            var buffer = new byte[81_920];
            int read;
            while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The limit is checked before each write, so the buffer never grows past
                // MaxPayloadBytes.
                if (target.Length + read > MaxPayloadBytes)
                {
                    throw new BtwFormatException("BarTender payload is too large to import.");
                }
                target.Write(buffer, 0, read);
            }
            return target.ToArray();
        }
        catch (InvalidDataException e)
        {
            throw new BtwFormatException("BarTender payload is corrupt (zlib decompression failed).", e);
        }
    }

    // RFC 1950: method 8, and the 16-bit header must be a multiple of 31.
    private static bool IsZlibHeader(byte cmf, byte flg) => (cmf & 0x0F) == 8 && ((cmf << 8) | flg) % 31 == 0;

    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
}

/// <summary>Raised when a <c>.btw</c> document is malformed or not a form we understand.</summary>
public sealed class BtwFormatException : Exception
{
    public BtwFormatException(string message) : base(message)
    {
    }

    public BtwFormatException(string message, Exception inner) : base(message, inner)
    {
    }
}
