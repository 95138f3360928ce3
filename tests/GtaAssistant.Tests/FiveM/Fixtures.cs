/*
 * Test data for the FiveM tests, made in code: a package's assembly.xml and Meta map files (ytyp/ymap).
 */
using System.Buffers.Binary;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Crypto;
using static GtaAssistant.Tests.TestData;

namespace GtaAssistant.Tests.FiveM;

internal static class Fixtures
{
    public static byte[] Assembly(string name) => Text($"<?xml version=\"1.0\"?><package><metadata><name>{name}</name></metadata></package>");

    /// <summary>
    /// A Meta resource whose root <paramref name="rootType"/> holds the array <paramref name="arrayField"/>
    /// of <paramref name="itemType"/>; each item is a row of hash fields named <paramref name="fields"/>.
    /// </summary>
    public static byte[] Map(string rootType, string arrayField, string itemType, string[] fields, params string[][] items)
    {
        const uint Base = 0x50000000;
        int structs = 112, fieldTable = structs + 64, blocks = fieldTable + (2 + fields.Length) * 16, rootData = blocks + 32;
        int itemData = rootData + 16, end = itemData + items.Length * fields.Length * 4;
        var s = new byte[(end + 15) / 16 * 16];
        void U32(int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(s.AsSpan(at), v);
        void U64(int at, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(s.AsSpan(at), v);
        void U16(int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(s.AsSpan(at), (ushort)v);
        void Field(int at, uint name, int offset, byte type, uint key) { U32(at, name); U32(at + 4, (uint)offset); s[at + 8] = type; U32(at + 12, key); }
        uint H(string n) => RageCrypto.JenkinsHashExact(n); // schema names, as MetaNames hashes them

        U32(0x10, 0x50524430); U32(0x1C, 1);
        U64(0x20, Base + (uint)structs); U64(0x28, Base + (uint)structs); U64(0x30, Base + (uint)blocks);
        U16(0x48, 2); U16(0x4C, 2);
        // root structure: array info + array; item structure: one hash per field
        U32(structs, H(rootType)); U64(structs + 0x10, Base + (uint)fieldTable); U32(structs + 0x18, 16); U16(structs + 0x1E, 2);
        U32(structs + 32, H(itemType)); U64(structs + 48, Base + (uint)(fieldTable + 32)); U32(structs + 56, (uint)(fields.Length * 4)); U16(structs + 62, fields.Length);
        Field(fieldTable, 256, 0, 5, H(itemType));
        Field(fieldTable + 16, H(arrayField), 0, 82, 0);
        for (var f = 0; f < fields.Length; f++) Field(fieldTable + 32 + f * 16, H(fields[f]), f * 4, 74, 0);
        // blocks: the root, then the items
        U32(blocks, H(rootType)); U32(blocks + 4, 16); U64(blocks + 8, Base + (uint)rootData);
        U32(blocks + 16, H(itemType)); U32(blocks + 20, (uint)(end - itemData)); U64(blocks + 24, Base + (uint)itemData);
        U64(rootData, 2); U16(rootData + 8, items.Length);
        for (var i = 0; i < items.Length; i++)
            for (var f = 0; f < fields.Length; f++) U32(itemData + (i * fields.Length + f) * 4, RageCrypto.JenkinsHash(items[i][f]));
        return RageResource.Assemble(s, [], 2, 0);
    }
}
