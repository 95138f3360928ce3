/*
 * Reads the triangle-list geometry of a drawable resource: a .ydr's drawable, a .yft's main
 * drawable, every drawable of a .ydd. Of each drawable it takes the most detailed level that holds
 * geometry, and of each geometry the positions, the first UV set and the 16-bit indices. A pointer
 * that resolves nowhere, a count past its limit or a vertex layout it cannot place drops that
 * geometry; a resource left with none gives null, never an exception.
 */
using System.Buffers.Binary;

namespace GtaAssistant.Rpf;

/// <summary>
/// The drawable layout as read (offsets in bytes; every pointer is an RSC7 virtual pointer, see
/// <see cref="RageResource.AbsoluteOffset"/>):
/// <code>
///   drawable      0x50  u64[4]  -> model list per level of detail (high, medium, low, very low)
///   .yft root     0x30  u64     -> drawable
///   .ydd root     0x30  u64     -> u64[] drawables      0x38 u16 count
///   model list    0x00  u64     -> u64[] models         0x08 u16 count
///   model         0x08  u64     -> u64[] geometries     0x10 u16 count
///   geometry      0x18  u64     -> vertex buffer        0x38 u64 -> index buffer
///   vertex buffer 0x08  u16 stride, 0x10 u64 -> vertices, 0x18 u32 count, 0x30 u64 -> declaration
///   declaration   0x00  u32 component mask (bit 0 position, bit 6 first UV set), 0x08 u64 a 4-bit type per component
///   index buffer  0x08  u32 count, 0x10 u64 -> u16 indices
/// </code>
/// </summary>
public static class DrawableReader
{
    private const ulong Root = 0x50000000;
    private const int MaxItems = 4096;
    private const int MaxVertices = 1 << 20;

    /// <summary>Bytes per component type (half, half2-4, float, float2-4, ubyte4, colour, packed normal, 3 unknown, short2, short4); 0 = unknown.</summary>
    private static readonly int[] TypeSizes = [2, 4, 6, 8, 4, 8, 12, 16, 4, 4, 4, 0, 0, 0, 4, 8];

    /// <summary>The resource's geometry as one mesh, or null when it holds none this reader can read.</summary>
    public static DrawableMesh? TryRead(RageResource resource)
    {
        ulong[] drawables = Path.GetExtension(resource.Name).ToLowerInvariant() switch
        {
            ".yft" => Pointer(resource, Root + 0x30) is { } drawable ? [drawable] : [],
            ".ydd" => List(resource, Root + 0x30),
            _ => [Root],
        };

        var mesh = new DrawableMesh();
        foreach (var drawable in drawables)
        {
            for (var lod = 0; lod < 4; lod++)
            {
                var before = mesh.Parts.Count;
                if (Pointer(resource, drawable + 0x50 + (ulong)(lod * 8)) is { } models)
                {
                    foreach (var model in List(resource, models))
                    {
                        foreach (var geometry in List(resource, model + 0x08))
                        {
                            if (ReadGeometry(resource, geometry) is { } part)
                                mesh.Parts.Add(part);
                        }
                    }
                }

                if (mesh.Parts.Count > before)
                    break;
            }
        }

        if (mesh.Parts.Count == 0)
            return null;

        var positions = mesh.Parts.SelectMany(part => part.Positions).ToArray();
        mesh.Min = (Axis(positions, 0).Min(), Axis(positions, 1).Min(), Axis(positions, 2).Min());
        mesh.Max = (Axis(positions, 0).Max(), Axis(positions, 1).Max(), Axis(positions, 2).Max());
        return mesh;
    }

    private static IEnumerable<float> Axis(float[] positions, int axis)
    {
        for (var i = axis; i < positions.Length; i += 3)
            yield return positions[i];
    }

    private static MeshPart? ReadGeometry(RageResource resource, ulong geometry)
    {
        if (Pointer(resource, geometry + 0x18) is not { } vertexBuffer
            || Pointer(resource, geometry + 0x38) is not { } indexBuffer
            || At(resource, vertexBuffer, 0x38) is not { } vertexBufferAt
            || At(resource, indexBuffer, 0x18) is not { } indexBufferAt)
            return null;

        var data = resource.Data;
        var stride = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(vertexBufferAt + 0x08, 2));
        var vertexCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(vertexBufferAt + 0x18, 4));
        if (Pointer(resource, vertexBuffer + 0x30) is not { } declarationPointer
            || At(resource, declarationPointer, 0x10) is not { } declaration
            || vertexCount <= 0 || vertexCount > MaxVertices)
            return null;

        // Components sit in bit order, each as large as its type; the ones after a type of unknown size can't be placed.
        var mask = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(declaration, 4));
        var types = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(declaration + 8, 8));
        int offset = 0, uvAt = -1, uvType = 0;
        for (var component = 0; component < 16 && offset >= 0; component++)
        {
            if ((mask & (1u << component)) == 0)
                continue;
            var type = (int)(types >> (component * 4)) & 0xF;
            if (component == 6)
                (uvAt, uvType) = (offset, type);
            offset = TypeSizes[type] == 0 ? -1 : offset + TypeSizes[type];
        }

        var positionType = (int)types & 0xF;
        if ((mask & 1) == 0 || Width(positionType) < 3 || stride < TypeSizes[positionType]
            || Pointer(resource, vertexBuffer + 0x10) is not { } verticesPointer
            || At(resource, verticesPointer, (long)vertexCount * stride) is not { } vertices)
            return null;

        var indexCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(indexBufferAt + 0x08, 4)) / 3 * 3;
        if (indexCount <= 0 || indexCount > MaxVertices * 3
            || Pointer(resource, indexBuffer + 0x10) is not { } indicesPointer
            || At(resource, indicesPointer, indexCount * 2L) is not { } indexData)
            return null;

        var indices = new int[indexCount];
        for (var i = 0; i < indexCount; i++)
        {
            indices[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(indexData + i * 2, 2));
            if (indices[i] >= vertexCount)
                return null;
        }

        var readUvs = uvAt >= 0 && Width(uvType) >= 2 && uvAt + TypeSizes[uvType] <= stride;
        var positions = new float[vertexCount * 3];
        var uvs = new float[vertexCount * 2];
        for (var v = 0; v < vertexCount; v++)
        {
            var vertex = data.Slice(vertices + v * stride, stride);
            for (var axis = 0; axis < 3; axis++)
                positions[v * 3 + axis] = Value(vertex, positionType, axis);
            for (var axis = 0; readUvs && axis < 2; axis++)
                uvs[v * 2 + axis] = Value(vertex.Slice(uvAt), uvType, axis);
        }

        return new MeshPart(positions, uvs, indices);
    }

    /// <summary>How many floats a component type holds: types 0-3 are 1-4 halves, 4-7 are 1-4 floats, the rest none.</summary>
    private static int Width(int type) => type < 4 ? type + 1 : type < 8 ? type - 3 : 0;

    private static float Value(ReadOnlySpan<byte> component, int type, int index) => type < 4
        ? Half(BinaryPrimitives.ReadUInt16LittleEndian(component.Slice(index * 2, 2)))
        : BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(component.Slice(index * 4, 4)));

    private static float Half(ushort bits)
    {
        var sign = (bits >> 15) << 31;
        var exponent = (bits >> 10) & 0x1F;
        var mantissa = bits & 0x3FF;
        if (exponent == 0)
            return (sign == 0 ? 1 : -1) * mantissa / 16777216f; // zero or subnormal: mantissa × 2^-24
        return BitConverter.Int32BitsToSingle(sign | (exponent == 31 ? 0x7F800000 : (exponent + 112) << 23) | (mantissa << 13));
    }

    /// <summary>The items of a pointer list whose header (u64 pointer, u16 count) sits at <paramref name="header"/>.</summary>
    private static ulong[] List(RageResource resource, ulong header)
    {
        if (At(resource, header, 10) is not { } at)
            return [];
        var count = BinaryPrimitives.ReadUInt16LittleEndian(resource.Data.Slice(at + 8, 2));
        if (count > MaxItems || Pointer(resource, header) is not { } items || At(resource, items, count * 8) is not { } first)
            return [];

        var list = new ulong[count];
        for (var i = 0; i < count; i++)
            list[i] = BinaryPrimitives.ReadUInt64LittleEndian(resource.Data.Slice(first + i * 8, 8));
        return list;
    }

    /// <summary>The pointer stored at <paramref name="pointer"/>, or null when either resolves nowhere.</summary>
    private static ulong? Pointer(RageResource resource, ulong pointer)
    {
        if (At(resource, pointer, 8) is not { } at)
            return null;
        var value = BinaryPrimitives.ReadUInt64LittleEndian(resource.Data.Slice(at, 8));
        return resource.AbsoluteOffset(value) is null ? null : value;
    }

    /// <summary>The offset into the body of <paramref name="length"/> bytes at <paramref name="pointer"/>, or null when they don't all lie in it.</summary>
    private static int? At(RageResource resource, ulong pointer, long length)
        => resource.AbsoluteOffset(pointer) is { } at && at + length <= resource.Data.Length ? at : null;
}
