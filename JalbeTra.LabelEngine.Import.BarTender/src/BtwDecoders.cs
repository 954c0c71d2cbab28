/*
 * Decodes a template's preview PNG into an 8-bit luminance grid and uses it to recover object
 * boxes in inches. BtwPreviewMeasurer.TryCreate decodes the image through BtwPngDecoder and marks
 * every pixel darker than 128 as ink. It also fixes one scale and one centered origin that map
 * template inches to preview pixels. Each Measure method finds the ink pixel nearest an object's
 * anchor and grows a box from it. It then rejects boxes whose size or ink coverage does not suit
 * the object kind, and returns the box in inches, or null.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace JalbeTra.LabelEngine.Import.BarTender;

internal static class BtwPngDecoder
{
    private const int MaxDimension = 8192;

    public static byte[,]? DecodeLuminance(byte[] png)
    {
        // Malformed or truncated data surfaces as these exception types; they become null so a bad
        // preview only loses measurement.
        try { return Decode(png); }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or IndexOutOfRangeException or ArgumentException or OverflowException)
        { return null; }
    }

    private static byte[,]? Decode(byte[] png)
    {
        ReadOnlySpan<byte> signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        // 33 bytes is the signature plus one complete IHDR chunk, the least a valid PNG can begin
        // with.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(signature)) return null;

        int width = 0, height = 0, colorType = -1;
        byte[]? palette = null;
        using var compressed = new MemoryStream();

        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC. That
        // gives the 12-byte minimum, and the next chunk starts at data + length + 4.
        for (int offset = 8; offset + 12 <= png.Length;)
        {
            // A length above int.MaxValue turns negative in the cast and is rejected below, as is
            // any chunk that runs past the buffer.
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset));
            var type = png.AsSpan(offset + 4, 4);
            int data = offset + 8;
            if (length < 0 || data + length > png.Length) return null;

            // IDAT chunks are appended in order into one zlib stream, PLTE is kept as raw RGB
            // triples, and anything after IEND is ignored.
            if (type.SequenceEqual("IHDR"u8.ToArray()))
            {
                width = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(data));
                height = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(data + 4));
                byte bitDepth = png[data + 8];
                colorType = png[data + 9];
                byte interlace = png[data + 12];
                if (bitDepth != 8 || interlace != 0 || width <= 0 || width > MaxDimension || height <= 0 || height > MaxDimension)
                    return null;
            }
            else if (type.SequenceEqual("PLTE"u8.ToArray())) palette = png.AsSpan(data, length).ToArray();
            else if (type.SequenceEqual("IDAT"u8.ToArray())) compressed.Write(png, data, length);
            else if (type.SequenceEqual("IEND"u8.ToArray())) break;
            offset = data + length + 4;
        }

        // These are the samples per pixel for each PNG colour type. Any other type gives 0 and is
        // rejected, as is a palette image without PLTE and a stream that never had an IHDR (width
        // 0).
        int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0 || width == 0 || colorType == 3 && palette == null) return null;
        int rowBytes = width * channels;
        // Each scanline is one filter byte followed by rowBytes samples, so a 100 px RGB row takes
        // 301 bytes. ReadExactly throws EndOfStreamException on short data, and DecodeLuminance
        // turns that into null.
        var inflated = new byte[(rowBytes + 1) * height];
        compressed.Position = 0;
        using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
            zlib.ReadExactly(inflated);

        var image = new byte[width, height];
        // previous starts all zero, which is what PNG filters assume above the first row. The
        // buffers swap after each row, so previous holds the last row already unfiltered.
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        for (int y = 0; y < height; y++)
        {
            int start = y * (rowBytes + 1);
            byte filter = inflated[start];
            Array.Copy(inflated, start + 1, current, 0, rowBytes);
            Unfilter(filter, current, previous, channels);
            for (int x = 0; x < width; x++)
            {
                int p = x * channels;
                // Alpha is dropped. Gray types take the gray sample, colour types their luma, and
                // palette images the luma of the indexed entry.
                image[x, y] = colorType switch
                {
                    0 or 4 => current[p],
                    2 or 6 => Luma(current[p], current[p + 1], current[p + 2]),
                    3 => PaletteLuma(palette!, current[p]),
                    _ => (byte)255
                };
            }
            (current, previous) = (previous, current);
        }
        return image;
    }

    /// <summary>
    /// Undoes the PNG filter types in place. Byte additions wrap modulo 256, and bpp equals
    /// channels because only 8-bit depth is accepted. Left and upper-left neighbours before the
    /// first pixel count as zero.
    /// </summary>
    private static void Unfilter(byte filter, byte[] row, byte[] previous, int bpp)
    {
        switch (filter)
        {
            case 0 : return;
            case 1 : for (int i = bpp; i < row.Length; i++) row[i] += row[i - bpp]; return;
            case 2 : for (int i = 0; i < row.Length; i++) row[i] += previous[i]; return;
            case 3 : for (int i = 0; i < row.Length; i++) row[i] += (byte)(((i >= bpp ? row[i - bpp] : 0) + previous[i]) / 2); return;
            case 4 : for (int i = 0; i < row.Length; i++) row[i] += Paeth(i >= bpp ? row[i - bpp] : (byte)0, previous[i], i >= bpp ? previous[i - bpp] : (byte)0); return;
            default : throw new InvalidDataException($"Unknown PNG filter {filter}.");
        }
    }

    private static byte Paeth(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Picks whichever of a, b or c is nearest to a + b − c, preferring a and then b on ties.
        // For a=10, b=20, c=15, p is 15 and the distances are 5, 5 and 0, so the result is c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// An index past the palette reads as white, so it never counts as ink.
    /// </summary>
    private static byte PaletteLuma(byte[] palette, byte index)
        => index * 3 + 2 < palette.Length ? Luma(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2]) : (byte)255;

    /// <summary>
    /// Integer luma with weights 0.299, 0.587 and 0.114. Pure red (255, 0, 0) gives 76, which is
    /// ink.
    /// </summary>
    private static byte Luma(byte r, byte g, byte b) => (byte)((299 * r + 587 * g + 114 * b) / 1000);
}

/// <summary>
/// Recovers object geometry from a template's rendered preview PNG. The template is fitted
/// into the preview with a single scale and a centered origin, so preview ink pixels map to
/// inches through one affine transform.
/// </summary>
internal sealed class BtwPreviewMeasurer
{
    private readonly bool[,] _ink;
    private readonly int _width, _height;
    private readonly double _scale, _originX, _originY;
    private readonly int _minX, _minY, _maxX, _maxY;

    private BtwPreviewMeasurer(bool[,] ink, int width, int height, double templateWidthIn, double templateHeightIn)
    {
        _ink = ink;
        _width = width;
        _height = height;
        // For a 400 x 200 px preview of a 4 x 1 in template, the scale is min(100, 200) = 100
        // px/in and the origin is (0, 50). The stroke margin is ceil(2) + 1 = 3 px, so the search
        // area is x 3..397 and y 53..147.
        _scale = Math.Min(width / templateWidthIn, height / templateHeightIn);
        _originX = (width - templateWidthIn * _scale) / 2.0;
        _originY = (height - templateHeightIn * _scale) / 2.0;

        // Stay inside the template's printable area so the label border is
        // never sampled as anchor ink.
        int strokeMargin = (int)Math.Ceiling(_scale * 0.02) + 1;
        _minX = (int)Math.Ceiling(_originX) + strokeMargin;
        _minY = (int)Math.Ceiling(_originY) + strokeMargin;
        _maxX = (int)Math.Floor(_originX + templateWidthIn * _scale) - strokeMargin;
        _maxY = (int)Math.Floor(_originY + templateHeightIn * _scale) - strokeMargin;
    }

    public static BtwPreviewMeasurer? TryCreate(byte[] png, double templateWidthIn, double templateHeightIn)
    {
        var gray = BtwPngDecoder.DecodeLuminance(png);
        if (gray == null) return null;
        int width = gray.GetLength(0), height = gray.GetLength(1);
        var ink = new bool[width, height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                ink[x, y] = gray[x, y] < 128;
        return new BtwPreviewMeasurer(ink, width, height, templateWidthIn, templateHeightIn);
    }

    /// <summary>Symbol extents of a barcode whose frame is anchored at the given IN point.</summary>
    public (double X, double Y, double W, double H)? MeasureBarcode(double anchorXIn, double anchorYIn, BtwAnchorPoint anchor)
    {
        var seed = FindSeed(anchorXIn, anchorYIn, anchor, 0.3);
        if (seed == null) return null;
        var (sx, sy) = seed.Value;

        // Grow horizontally along the seed row, bridging gaps between bars up to this reach.
        int reach = Px(0.09);
        // At 100 px/in, reach is 9 px: gaps of up to nine blank pixels are bridged, and ten in a
        // row end the scan.
        int left = sx, right = sx;
        for (int x = sx - 1, gap = 0; x >= _minX && gap <= reach; x--) { if (_ink[x, sy]) { left = x; gap = 0; } else gap++; }
        for (int x = sx + 1, gap = 0; x <= _maxX && gap <= reach; x++) { if (_ink[x, sy]) { right = x; gap = 0; } else gap++; }

        // Median column extents keep stray crossing ink from tilting the vertical extent.
        var topByColumn = new List<int>();
        var bottomByColumn = new List<int>();
        // Only columns that are inked on the seed row count, and each one's run is followed up and
        // down from that row.
        for (int x = left; x <= right; x++)
        {
            if (!_ink[x, sy]) continue;
            int top = sy; while (top - 1 >= _minY && _ink[x, top - 1]) top--;
            int bottom = sy; while (bottom + 1 <= _maxY && _ink[x, bottom + 1]) bottom++;
            topByColumn.Add(top);
            bottomByColumn.Add(bottom);
        }
        // Fewer than three inked columns, or a run narrower than 0.1 in, is not treated as a
        // barcode.
        if (topByColumn.Count < 3 || right - left < Px(0.1)) return null;

        int anchorN = ToPxX(anchorXIn);
        // anchor % 3 is the anchor's column. A left anchor pins the left edge and a right anchor
        // the right edge. A centre anchor trims both sides to the shorter half: anchor 200 with a
        // span of 150..260 gives half 50 and 150..250. The vertical anchor plays no part.
        switch ((int)anchor % 3)
        {
            case 0: left = anchorN; break;
            case 2: right = anchorN; break;
            default:
                int half = Math.Min(anchorN - left, right - anchorN);
                left = anchorN - half;
                right = anchorN + half;
                break;
        }

        topByColumn.Sort();
        bottomByColumn.Sort();
        // These are the upper medians of the sorted tops and bottoms. The box must be at least
        // 0.05 in tall.
        int top0 = topByColumn[topByColumn.Count / 2];
        int bottom0 = bottomByColumn[bottomByColumn.Count / 2];
        if (bottom0 - top0 < Px(0.05)) return null;
        var box = (left, top0, right - left + 1, bottom0 - top0 + 1);

        // A barcode's ink coverage stays bounded; near-solid ink means the seed grabbed a wall.
        double coverage = InkCoverage(box.Item1, box.Item2, box.Item3, box.Item4);
        if (coverage < 0.2 || coverage > 0.85) return null;
        return ToInches(box);
    }

    /// <summary>Symbol extents of a square QR obstacle, placed from its anchor and the
    /// smaller side of the grown ink box.</summary>
    public (double X, double Y, double W, double H)? MeasureSquare(double anchorXIn, double anchorYIn, BtwAnchorPoint anchor)
    {
        var seed = FindSeed(anchorXIn, anchorYIn, anchor, 0.3);
        if (seed == null) return null;
        // The square's side is the smaller of the grown width and height, and it must be at least
        // 0.1 in.
        var ink = Grow(seed.Value, Px(0.05));
        int size = Math.Min(ink.Item3, ink.Item4);
        if (size < Px(0.1)) return null;

        // The square is placed again from the anchor through BtwObjectParser.ResolveTopLeft. It
        // must then lie within the search area, give or take 2 px, and be 25 to 80 percent ink.
        var (leftIn, topIn) = BtwObjectParser.ResolveTopLeft(anchor, anchorXIn, anchorYIn, size / _scale, size / _scale);
        int left = ToPxX(leftIn);
        int top = ToPxY(topIn);
        var box = (left, top, size, size);
        if (left < _minX - 2 || top < _minY - 2 || left + size > _maxX + 2 || top + size > _maxY + 2) return null;
        double coverage = InkCoverage(left, top, size, size);
        if (coverage < 0.25 || coverage > 0.8) return null;
        return ToInches(box);
    }

    /// <summary>Ink extents of a text object, for fonts whose point size is invisible in the
    /// preview (condensed and tiny faces).</summary>
    public (double X, double Y, double W, double H)? MeasureText(double anchorXIn, double anchorYIn, BtwAnchorPoint anchor, double? fontSizePt)
    {
        // An unknown size counts as 10 pt. That is about 0.139 in, so the seed reach is about
        // 0.167 in, and Grow bridges gaps of half that font height but never fewer than 2 px.
        double fontIn = (fontSizePt ?? 10.0) / 72.0;
        var seed = FindSeed(anchorXIn, anchorYIn, anchor, Math.Max(0.1, fontIn * 1.2));
        if (seed == null) return null;
        var ink = Grow(seed.Value, Math.Max(2, Px(fontIn * 0.5)));

        // Text is mostly blank; reject dense blobs.
        double coverage = InkCoverage(ink.Item1, ink.Item2, ink.Item3, ink.Item4);
        if (coverage > 0.6) return null;
        return ToInches(ink);
    }

    /// <summary>
    /// The search window reaches only 0.02 in past the anchor on the anchor's own side and reachIn
    /// on the other sides. A TopLeft anchor therefore looks right and down, while MiddleCenter
    /// looks all round. The window is clipped to the search area. The nearest ink pixel by squared
    /// distance wins, ties keep the first one met in row order, and no ink gives null.
    /// </summary>
    private (int X, int Y)? FindSeed(double anchorXIn, double anchorYIn, BtwAnchorPoint anchor, double reachIn)
    {
        int ax = ToPxX(anchorXIn), ay = ToPxY(anchorYIn);
        int reach = Px(reachIn);
        int margin = Px(0.02);
        int ci = (int)anchor % 3, ri = (int)anchor / 3;
        int x0 = ci == 0 ? ax - margin : ax - reach;
        int x1 = ci == 2 ? ax + margin : ax + reach;
        int y0 = ri == 0 ? ay - margin : ay - reach;
        int y1 = ri == 2 ? ay + margin : ay + reach;

        (int X, int Y)? best = null;
        long bestDistance = long.MaxValue;
        for (int y = Math.Max(_minY, y0); y <= Math.Min(_maxY, y1); y++)
            for (int x = Math.Max(_minX, x0); x <= Math.Min(_maxX, x1); x++)
            {
                if (!_ink[x, y]) continue;
                long d = (long)(x - ax) * (x - ax) + (long)(y - ay) * (y - ay);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = (x, y);
                }
            }
        return best;
    }

    /// <summary>Grows a box from a seed pixel, accepting only directions whose edge passes
    /// within <paramref name="margin"/> px, until the box stops growing.</summary>
    private (int X, int Y, int W, int H) Grow((int X, int Y) seed, int margin)
    {
        int left = seed.X, right = seed.X, top = seed.Y, bottom = seed.Y;
        bool grew = true;
        while (grew)
        {
            grew = false;
            for (int x = Math.Max(_minX, left - margin); x < left; x++)
                if (ColumnHasInk(x, top, bottom)) { left = x; grew = true; break; }
            for (int x = Math.Min(_maxX, right + margin); x > right; x--)
                if (ColumnHasInk(x, top, bottom)) { right = x; grew = true; break; }
            for (int y = Math.Max(_minY, top - margin); y < top; y++)
                if (RowHasInk(y, left, right)) { top = y; grew = true; break; }
            for (int y = Math.Min(_maxY, bottom + margin); y > bottom; y--)
                if (RowHasInk(y, left, right)) { bottom = y; grew = true; break; }
        }
        return (left, top, right - left + 1, bottom - top + 1);
    }

    private bool ColumnHasInk(int x, int y0, int y1)
    {
        for (int y = y0; y <= y1; y++) if (_ink[x, y]) return true;
        return false;
    }

    private bool RowHasInk(int y, int x0, int x1)
    {
        for (int x = x0; x <= x1; x++) if (_ink[x, y]) return true;
        return false;
    }

    /// <summary>
    /// Pixels outside the image are dropped from the count but not from the area w × h, so they
    /// weigh as blank. Math.Max keeps an empty box from dividing by zero.
    /// </summary>
    private double InkCoverage(int x, int y, int w, int h)
    {
        int ink = 0;
        for (int py = Math.Max(0, y); py < Math.Min(_height, y + h); py++)
            for (int px = Math.Max(0, x); px < Math.Min(_width, x + w); px++)
                if (_ink[px, py]) ink++;
        return (double)ink / Math.Max(1, w * h);
    }

    private (double X, double Y, double W, double H) ToInches((int X, int Y, int W, int H) box)
        => ((box.X - _originX) / _scale, (box.Y - _originY) / _scale, box.W / _scale, box.H / _scale);

    private int ToPxX(double inches) => (int)Math.Round(_originX + inches * _scale);
    private int ToPxY(double inches) => (int)Math.Round(_originY + inches * _scale);
    /// <summary>
    /// Converts a length rather than a position, so no origin is added.
    /// </summary>
    private int Px(double inches) => (int)Math.Round(inches * _scale);
}
