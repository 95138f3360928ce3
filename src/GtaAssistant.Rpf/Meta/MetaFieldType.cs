/*
 * Gives each serialized meta field kind an explicit byte code. The codes are not contiguous, so a
 * byte is a known kind only when it matches a declared member.
 */
using System.Buffers.Binary;
using System.Numerics;
using GtaAssistant.Core;

namespace GtaAssistant.Rpf.Meta;

/// <summary>The serialized field kinds.</summary>
public enum MetaFieldType : byte
{
    Boolean = 1,
    Structure = 5,
    StructurePointer = 7,
    SignedByte = 16,
    UnsignedByte = 17,
    SignedShort = 18,
    UnsignedShort = 19,
    SignedInt = 20,
    UnsignedInt = 21,
    Float = 33,
    Vector3 = 51,
    Vector4 = 52,
    ArrayOfChars = 64,
    CharPointer = 68,
    Hash = 74,
    ArrayOfBytes = 80,
    Array = 82,
    DataBlockPointer = 89,
    ByteEnum = 96,
    IntEnum = 98,
    IntFlags1 = 99,
    ShortFlags = 100,
    IntFlags2 = 101,
}
