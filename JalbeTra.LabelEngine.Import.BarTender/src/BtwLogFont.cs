using System.Buffers.Binary;
using System.Text;

namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>
/// A LOGFONTW found in BarTender object data.
/// </summary>
internal sealed record BtwLogFont(int Offset, string FaceName, double SizePt, int Weight, bool Italic, int EscapementTenths)
{
    /// <summary>
    /// 28 bytes of fixed fields followed by 32 UTF-16 face-name characters, 92 bytes in all.
    /// </summary>
    private const int StructSize = 28 + FaceNameChars * 2;
    private const int FaceNameChars = 32;

    /// <summary>
    /// 600 is the first weight counted as bold; 400 is normal.
    /// </summary>
    public bool Bold => Weight >= 600;

    /// <summary>Baseline rotation in degrees, normalised to 0..360.</summary>
    public int? RotationDegrees
    {
        get
        {
            // Escapement is in tenths of a degree; the double modulo maps negatives into range,
            // e.g. -900 gives 270.
            var degrees = (EscapementTenths / 10.0 % 360 + 360) % 360;
            var nearest = (int)(Math.Round(degrees / 90) * 90) % 360;
            // Within one degree of a quarter turn snaps to it, e.g. 89.5 gives 90 and 359.6 gives
            // 0; otherwise it rounds to the nearest whole degree.
            return Math.Abs(degrees - nearest) < 1 || Math.Abs(degrees - 360 - nearest) < 1
                ? nearest
                : (int)Math.Round(degrees);
        }
    }

    /// <summary>The first LOGFONT found in <paramref name="p"/> at or after <paramref name="start"/>.</summary>
    public static BtwLogFont? Find(byte[] p, int start, int end)
    {
        end = Math.Min(end, p.Length);
        // Scans every byte offset, because the struct can sit at any alignment inside object data.
        for (var i = start; i + StructSize <= end; i++)
        {
            if (TryRead(p, i) is { } font)
            {
                return font;
            }
        }
        return null;
    }

    static BtwLogFont? TryRead(byte[] p, int i)
    {
        var b = p.AsSpan(i);
        var height = BinaryPrimitives.ReadInt32LittleEndian(b);
        var width = BinaryPrimitives.ReadInt32LittleEndian(b[4..]);
        var escapement = BinaryPrimitives.ReadInt32LittleEndian(b[8..]);
        var orientation = BinaryPrimitives.ReadInt32LittleEndian(b[12..]);
        var weight = BinaryPrimitives.ReadInt32LittleEndian(b[16..]);

        // Range checks reject offsets that are not a LOGFONT; weight must be a multiple of 100 up
        // to 1000, and height must not be zero.
        if (height is < -20000 or > 20000 or 0 || width is < 0 or > 20000 ||
            escapement is < -3600 or > 3600 || orientation is < -3600 or > 3600 ||
            weight is < 0 or > 0x3E8 || weight % 0x64 != 0)
        {
            return null;
        }

        // Italic, underline and strike-out are flags, and out precision and quality have
        // small value sets; anything above them means this is not a LOGFONT at this offset.
        if (b[20] > 1 || b[21] > 1 || b[22] > 1 || b[24] > 0x0A || b[26] > 0x06)
        {
            return null;
        }

        var name = new StringBuilder();
        for (var c = 0; c < FaceNameChars; c++)
        {
            var ch = (char)BinaryPrimitives.ReadUInt16LittleEndian(b[(28 + c * 2)..]);
            if (ch == 0)
            {
                break;
            }
            // Only printable ASCII names are accepted, which also rejects random bytes read as
            // text.
            if (ch is < ' ' or > '~')
            {
                return null;
            }
            name.Append(ch);
        }
        if (name.Length < 2 || !char.IsLetter(name[0]))
        {
            return null;
        }

        // Height is taken as twentieths of a point here, so -200 gives 10 pt; the sign is ignored.
        return new BtwLogFont(i, name.ToString(), Math.Abs((double)height) / 20, weight, b[20] == 1, escapement);
    }
}
