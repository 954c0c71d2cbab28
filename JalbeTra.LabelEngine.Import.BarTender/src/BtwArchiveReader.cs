using System.Buffers.Binary;
using System.Text;

namespace JalbeTra.LabelEngine.Import.BarTender;

/// <summary>Tag preceding every serialised object in a BarTender binary archive.</summary>
public readonly record struct BtwClassTag(BtwClassTagKind Kind, int Offset, string? ClassName, int Schema, uint Index);

/// <summary>A complete class declaration found by scanning raw bytes.</summary>
public readonly record struct BtwClassDeclaration(int Offset, string ClassName, int Schema);

/// <summary>
/// Reads primitives from a BarTender binary archive  –  the MFC serialisation scheme used
/// throughout its format. Little-endian, no alignment; an object's tag is either an inline
/// class declaration or a reference to an earlier one.
/// </summary>
public sealed class BtwArchiveReader
{
    /// <summary>
    /// 0xFFFF opens an inline class declaration: schema, a 16-bit name length, then the ASCII name.
    /// </summary>
    private const ushort NewClassTag = 0xFFFF;
    /// <summary>
    /// With the high bit set, a 16-bit tag refers to an earlier class declaration by index.
    /// </summary>
    private const ushort ClassTagBit = 0x8000;
    /// <summary>
    /// 0x7FFF escapes to a 32-bit tag for archives with more objects or classes than 15 bits can
    /// index.
    /// </summary>
    private const ushort BigObjectTag = 0x7FFF;
    private const uint BigClassTagBit = 0x80000000u;
    /// <summary>
    /// Caps the declared character count, so a corrupt length fails before a huge allocation.
    /// </summary>
    private const int MaxStringChars = 16 * 1024 * 1024;

    private readonly byte[] _data;

    public BtwArchiveReader(byte[] data, int position = 0)
    {
        _data = data;
        Position = position;
    }

    public int Position { get; set; }
    public int Length => _data.Length;
    public int Remaining => _data.Length - Position;

    public byte ReadByte()
    {
        Require(1);
        return _data[Position++];
    }

    public ushort ReadUInt16()
    {
        Require(2);
        ushort value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Position));
        Position += 2;
        return value;
    }

    public int ReadInt32()
    {
        Require(4);
        int value = BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(Position));
        Position += 4;
        return value;
    }

    public uint ReadUInt32()
    {
        Require(4);
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(Position));
        Position += 4;
        return value;
    }

    public float ReadSingle()
    {
        Require(4);
        float value = BinaryPrimitives.ReadSingleLittleEndian(_data.AsSpan(Position));
        Position += 4;
        return value;
    }

    public byte[] ReadBytes(int count)
    {
        Require(count);
        var result = _data.AsSpan(Position, count).ToArray();
        Position += count;
        return result;
    }

    public void Skip(int count)
    {
        Require(count);
        Position += count;
    }

    /// <summary>
    /// MFC CString: a 1-byte length (or 0xFF escape to a 16-bit length, or 0xFFFF escape to a
    /// 32-bit length), optionally prefixed by an FFFE marker meaning the characters are UTF-16.
    /// </summary>
    public string ReadCString()
    {
        // The loop allows one FF FE FF Unicode marker before the real length; a second marker is
        // rejected.
        bool wide = false;
        long length;
        while (true)
        {
            length = ReadByte();
            if (length != 0xFF) break;
            ushort next = ReadUInt16();
            // FF then a 16-bit value below FFFE is the length itself, and FF FFFF escapes to a
            // 32-bit length. For example, FF 2C 01 means 300 characters.
            if (next != 0xFFFE) { length = next == 0xFFFF ? ReadUInt32() : next; break; }
            if (wide)
            {
                throw new BtwFormatException($"Malformed CString at {Position - 3}: repeated Unicode marker.");
            }
            wide = true;
        }

        if (length > MaxStringChars)
        {
            throw new BtwFormatException($"CString length {length} at {Position} is implausibly large.");
        }

        // The cast cannot overflow: length is at most 16 Mi, so a wide string needs at most 32
        // MiB.
        int byteCount = (int)length * (wide ? 2 : 1);
        Require(byteCount);
        string result = wide
            ? Encoding.Unicode.GetString(_data, Position, byteCount)
            : Encoding.Latin1.GetString(_data, Position, byteCount);
        Position += byteCount;
        return result;
    }

    /// <summary>Like <see cref="ReadCString"/> but restores the position and returns false on failure.</summary>
    public bool TryReadCString(out string value)
    {
        // A failed read may already have consumed the length bytes, so the start is saved and
        // restored.
        int start = Position;
        try
        {
            value = ReadCString();
            return true;
        }
        catch (BtwFormatException)
        {
            Position = start;
            value = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// MFC class tag: 0xFFFF + schema + name length + name (the class is declared here),
    /// 0x8000 | classIndex (reference to an earlier declaration), 0x7FFF + 32-bit index, or
    /// (high bit clear) a 15-bit object reference.
    /// </summary>
    public BtwClassTag ReadClassTag()
    {
        int start = Position;
        ushort tag = ReadUInt16();
        if (tag == NewClassTag)
        {
            ushort schema = ReadUInt16();
            ushort nameLength = ReadUInt16();
            // A zero length or one above 255 is taken as misaligned data rather than a real class
            // name.
            if (nameLength == 0 || nameLength > 255)
            {
                throw new BtwFormatException($"Implausible class name length {nameLength} at {start}.");
            }
            Require(nameLength);
            string name = Encoding.ASCII.GetString(_data, Position, nameLength);
            Position += nameLength;
            return new BtwClassTag(BtwClassTagKind.NewClass, start, name, schema, 0);
        }
        if (tag == BigObjectTag)
        {
            uint reference = ReadUInt32();
            // In the 32-bit form the high bit splits class references from object references, and
            // the low 31 bits are the index.
            return (reference & BigClassTagBit) == 0
                ? new BtwClassTag(BtwClassTagKind.ObjectReference, start, null, 0, reference)
                : new BtwClassTag(BtwClassTagKind.ClassReference, start, null, 0, reference & 0x7FFFFFFFu);
        }
        return (tag & ClassTagBit) == 0
            ? new BtwClassTag(BtwClassTagKind.ObjectReference, start, null, 0, tag)
            : new BtwClassTag(BtwClassTagKind.ClassReference, start, null, 0, (uint)(tag & 0x7FFF));
    }

    /// <summary>
    /// Finds every inline class declaration  –  <c>FF FF &lt;schema lo,hi&gt; &lt;namelen&gt; &lt;name&gt;</c>
    /// where the name is an identifier  –  by scanning the whole payload.
    /// </summary>
    public static List<BtwClassDeclaration> FindClassDeclarations(byte[] data)
    {
        var found = new List<BtwClassDeclaration>();
        ReadOnlySpan<byte> span = data;
        // Each candidate needs two marker bytes, two schema bytes and two length bytes before its
        // name.
        for (int i = 0; i + 6 < span.Length; i++)
        {
            if (span[i] != 0xFF || span[i + 1] != 0xFF) continue;
            ushort schema = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i + 2));
            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i + 4));
            // The limits on schema and name length are heuristics that reject most chance FF FF
            // pairs in ordinary data.
            if (schema > 255 || length is < 3 or > 64 || i + 6 + length > span.Length) continue;
            var name = span.Slice(i + 6, length);
            if (!IsIdentifier(name)) continue;
            found.Add(new BtwClassDeclaration(i, Encoding.ASCII.GetString(name), schema));
            // Together with the loop's i++, this lands on the first byte after the name, so name
            // bytes are never rescanned as new tags.
            i += 5 + length;                          // skip past this tag's name
        }
        return found;
    }

    private static bool IsIdentifier(ReadOnlySpan<byte> bytes)
    {
        static bool IsLetter(byte b) => b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';
        // The caller passes at least 3 bytes, so bytes[0] always exists.
        if (!IsLetter(bytes[0])) return false;
        foreach (byte b in bytes)
        {
            if (!IsLetter(b) && b is not (>= (byte)'0' and <= (byte)'9') and not (byte)'_') return false;
        }
        return true;
    }

    private void Require(int count)
    {
        // The count < 0 check also stops negative counts that ReadBytes or Skip could pass in.
        if (count < 0 || Position + count > _data.Length)
        {
            throw new BtwFormatException($"Unexpected end of BarTender payload at {Position} (needed {count} bytes).");
        }
    }
}
