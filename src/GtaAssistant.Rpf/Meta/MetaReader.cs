using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Meta;

/// <summary>
/// Decodes a Meta file's data blocks into a typed value tree, using its own structure schemas.
///
/// <para>
/// All offsets are bytes, not field counts: every field is read at the offset its schema stores,
/// never at a position inferred from the fields before it.
/// </para>
/// </summary>
public static class MetaReader
{
    /// <summary>How deep a structure tree may nest before the reader gives up on it.</summary>
    private const int MaxDepth = 24;

    /// <summary>
    /// Decodes the root block and everything it points at.
    ///
    /// <para>
    /// The root is always a <see cref="MetaObject"/>: a data block's payload is by definition an
    /// instance of a structure.
    /// </para>
    /// </summary>
    public static MetaObject Read(MetaFile meta)
    {
        MetaBlock? root = meta.Block(meta.RootBlockIndex)
            ?? throw new RpfParseException(
                $"'{meta.Name}' names block {meta.RootBlockIndex + 1} as its root, but it has {meta.Blocks.Length}.")
            {
                SourceName = meta.Name,
            };

        return ReadObject(meta, meta.RootStructureHash, root.Data, 0, "", 0);
    }

    private static MetaObject ReadObject(MetaFile meta, uint structureHash, byte[] data, int start, string name, int depth)
    {
        var obj = new MetaObject { Name = name, TypeName = MetaNames.Resolve(structureHash) };
        MetaStructure? structure = meta.Structure(structureHash);
        if (structure == null || depth > MaxDepth)
        {
            return obj;
        }

        // An array-info field describes the array field that follows it; the array field itself
        // carries no element type, so the info has to be carried forward to it.
        MetaField? pendingArrayInfo = null;

        foreach (MetaField field in structure.Fields)
        {
            if (field.IsArrayInfo)
            {
                pendingArrayInfo = field;
                continue;
            }

            int at = start + field.Offset;
            string fieldName = MetaNames.Resolve(field.NameHash);
            MetaValue? value = ReadField(meta, field, pendingArrayInfo, data, at, fieldName, depth);
            if (value != null)
            {
                obj.Fields.Add(value);
            }
        }

        return obj;
    }

    private static MetaValue? ReadField(MetaFile meta, MetaField field, MetaField? arrayInfo, byte[] data, int at, string name, int depth)
    {
        if (at < 0 || at >= data.Length)
        {
            return null;
        }

        switch (field.Type)
        {
            case MetaFieldType.Boolean:
                return Scalar(name, data[at] != 0 ? "true" : "false", MetaScalarKind.Boolean);

            case MetaFieldType.SignedByte:
                return Scalar(name, ((sbyte)data[at]).ToString(CultureInfo.InvariantCulture), MetaScalarKind.Integer);

            case MetaFieldType.ByteEnum:
                if (meta.Enum(field.ReferenceKey) != null)
                    return EnumScalar(meta, field, name, data[at]);
                return Scalar(name, data[at].ToString(CultureInfo.InvariantCulture), MetaScalarKind.Integer);

            case MetaFieldType.UnsignedByte:
                return Scalar(name, data[at].ToString(CultureInfo.InvariantCulture), MetaScalarKind.Integer);

            case MetaFieldType.SignedShort:
                return Scalar(name, ReadInt16(data, at));

            case MetaFieldType.UnsignedShort:
                return Scalar(name, ((ushort)ReadInt16(data, at)));

            case MetaFieldType.SignedInt:
                return Scalar(name, ReadInt32(data, at));

            case MetaFieldType.UnsignedInt:
                return Scalar(name, ((uint)ReadInt32(data, at)).ToString(CultureInfo.InvariantCulture), MetaScalarKind.Integer);

            case MetaFieldType.Float:
                return Scalar(name, FormatFloat(BitConverter.Int32BitsToSingle(ReadInt32(data, at))), MetaScalarKind.Float);

            case MetaFieldType.Vector3:
                return Vector(name, data, at, 3);

            case MetaFieldType.Vector4:
                return Vector(name, data, at, 4);

            case MetaFieldType.Hash:
            {
                uint hash = (uint)ReadInt32(data, at);
                return new MetaScalar
                {
                    Name = name,
                    Text = hash == 0 ? "" : MetaNames.Resolve(hash),
                    Kind = MetaScalarKind.Text,
                    Hash = hash,
                };
            }

            case MetaFieldType.IntEnum:
            case MetaFieldType.IntFlags1:
            case MetaFieldType.IntFlags2:
                return EnumScalar(meta, field, name, ReadInt32(data, at));

            case MetaFieldType.ShortFlags:
                return EnumScalar(meta, field, name, (ushort)ReadInt16(data, at));

            case MetaFieldType.ArrayOfChars:
            {
                int capacity = (int)field.ReferenceKey;
                if (capacity <= 0 || at + capacity > data.Length) return null;
                return Scalar(name, CString(data, at, capacity), MetaScalarKind.Text);
            }

            case MetaFieldType.CharPointer:
                return Scalar(name, ReadStringPointer(meta, data, at), MetaScalarKind.Text);

            case MetaFieldType.Structure:
                return ReadObject(meta, field.ReferenceKey, data, at, name, depth + 1);

            case MetaFieldType.Array:
                return ReadArray(meta, arrayInfo, data, at, name, depth);

            case MetaFieldType.StructurePointer:
                // A bare pointer, with no count of its own to say how many structures it names.
                return null;

            case MetaFieldType.ArrayOfBytes:
            case MetaFieldType.DataBlockPointer:
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads a UInt64 array pointer plus its matching array-info field.
    ///
    /// <para>
    /// The pointer names a block index and an offset: <c>index = bits 0..11</c>,
    /// <c>offset = bits 12..31</c>, with the index biased so that 0 means null.
    /// </para>
    /// </summary>
    private static MetaValue? ReadArray(MetaFile meta, MetaField? arrayInfo, byte[] data, int at, string name, int depth)
    {
        if (arrayInfo == null || at + 16 > data.Length) return null;

        ulong pointer = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at, 8));
        int count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 8, 2));

        MetaField info = arrayInfo.Value;
        bool polymorphic = info.Type == MetaFieldType.StructurePointer;
        var array = new MetaArray
        {
            Name = name,
            ItemTypeName = info.Type == MetaFieldType.Structure ? MetaNames.Resolve(info.ReferenceKey) : null,
            ItemsArePolymorphic = polymorphic,
        };

        if (count == 0 || pointer == 0)
        {
            return array;
        }

        int index = (int)(pointer & 0xFFF) - 1;
        int offset = (int)((pointer >> 12) & 0xFFFFF);
        MetaBlock? block = meta.Block(index);
        if (block == null) return array;

        if (polymorphic)
        {
            // Each element is its own UInt64 pointer, naming a structure in some other block.
            ReadPolymorphicArray(meta, block, offset, count, array, depth);
            return array;
        }

        int itemSize = StorageSize(meta, info);
        if (itemSize <= 0) return array;

        for (int i = 0; i < count; i++)
        {
            int itemAt = offset + i * itemSize;
            if (itemAt + itemSize > block.Data.Length) break;

            MetaValue? item = info.Type == MetaFieldType.Structure
                ? ReadObject(meta, info.ReferenceKey, block.Data, itemAt, "", depth + 1)
                : ReadField(meta, info with { Offset = 0 }, null, block.Data, itemAt, "", depth + 1);
            if (item != null) array.Items.Add(item);
        }

        return array;
    }

    private static void ReadPolymorphicArray(MetaFile meta, MetaBlock block, int offset, int count, MetaArray array, int depth)
    {
        for (int i = 0; i < count; i++)
        {
            int at = offset + i * 8;
            if (at + 8 > block.Data.Length) break;

            ulong pointer = BinaryPrimitives.ReadUInt64LittleEndian(block.Data.AsSpan(at, 8));
            if (pointer == 0) continue;

            MetaBlock? referenced = meta.Block((int)(pointer & 0xFFF) - 1);
            if (referenced == null) continue;

            int pointeeAt = (int)((pointer >> 12) & 0xFFFFF);
            if (pointeeAt < 0 || pointeeAt >= referenced.Data.Length) continue;

            array.Items.Add(ReadObject(meta, referenced.StructureNameHash, referenced.Data, pointeeAt, "", depth + 1));
        }
    }

    /// <summary>The bytes one element of a primitive or structure array occupies.</summary>
    private static int StorageSize(MetaFile meta, MetaField field)
    {
        return field.Type switch
        {
            MetaFieldType.Boolean or MetaFieldType.SignedByte or
            MetaFieldType.UnsignedByte or MetaFieldType.ByteEnum => 1,

            MetaFieldType.SignedShort or MetaFieldType.UnsignedShort or
            MetaFieldType.ShortFlags => 2,

            MetaFieldType.SignedInt or MetaFieldType.UnsignedInt or MetaFieldType.Float or
            MetaFieldType.Hash or MetaFieldType.IntEnum or MetaFieldType.IntFlags1 or
            MetaFieldType.IntFlags2 => 4,

            MetaFieldType.Vector3 or MetaFieldType.Vector4 => 16,
            MetaFieldType.Structure => meta.Structure(field.ReferenceKey)?.Size ?? 0,
            _ => 0,
        };
    }

    private static MetaValue EnumScalar(MetaFile meta, MetaField field, string name, int value)
    {
        var enumeration = meta.Enum(field.ReferenceKey);
        string? entry = enumeration?.Find(value);
        return entry != null
            ? Scalar(name, entry, MetaScalarKind.Text)
            : Scalar(name, value);
    }

    /// <summary>A <c>char*</c> field: 16 bytes holding a block pointer and a length.</summary>
    private static string ReadStringPointer(MetaFile meta, byte[] data, int at)
    {
        if (at + 16 > data.Length) return "";

        ulong pointer = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at, 8));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 8, 2));
        if (pointer == 0 || length <= 0) return "";

        MetaBlock? block = meta.Block((int)(pointer & 0xFFF) - 1);
        if (block == null) return "";

        int offset = (int)((pointer >> 12) & 0xFFFFF);
        if (offset < 0 || offset + length > block.Data.Length) return "";

        return CString(block.Data, offset, length);
    }

    private static string CString(byte[] data, int at, int capacity)
    {
        int end = Array.IndexOf(data, (byte)0, at, Math.Min(capacity, data.Length - at));
        int length = end < 0 ? capacity : end - at;
        return Encoding.UTF8.GetString(data, at, Math.Max(length, 0));
    }

    private static MetaValue Vector(string name, byte[] data, int at, int components)
    {
        if (at + components * 4 > data.Length)
        {
            return Scalar(name, "", MetaScalarKind.Text);
        }

        var parts = new string[components];
        for (int i = 0; i < components; i++)
        {
            parts[i] = FormatFloat(BitConverter.Int32BitsToSingle(ReadInt32(data, at + i * 4)));
        }
        return new MetaScalar { Name = name, Text = string.Join(' ', parts), Kind = MetaScalarKind.Vector };
    }

    private static short ReadInt16(byte[] data, int at) =>
        at + 2 <= data.Length ? BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(at, 2)) : (short)0;

    private static int ReadInt32(byte[] data, int at) =>
        at + 4 <= data.Length ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at, 4)) : 0;

    /// <summary>
    /// A floating-point value written the way a person would write it: invariant culture, at most
    /// seven decimal places and no trailing zeros.
    /// </summary>
    private static string FormatFloat(float value) => value.ToString("0.#######", CultureInfo.InvariantCulture);

    private static MetaScalar Scalar(string name, int value) =>
        Scalar(name, value.ToString(CultureInfo.InvariantCulture), MetaScalarKind.Integer);

    private static MetaScalar Scalar(string name, string text, MetaScalarKind kind) =>
        new() { Name = name, Text = text, Kind = kind };
}
