/*
 * Writes a mesh as a binary glTF 2.0 file (.glb): one mesh with a primitive per part, its buffer
 * holding each part's positions, UVs and 32-bit indices, then the optional PNG, which becomes the
 * base-colour texture of the one material. The game is Z-up and glTF is Y-up, so the node turns the
 * mesh a quarter turn about X instead of rewriting the positions.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GtaAssistant.Rpf;

/// <summary>Binary glTF export of a <see cref="DrawableMesh"/>.</summary>
public static class GlbExporter
{
    private const int ArrayBuffer = 34962;
    private const int ElementArrayBuffer = 34963;
    private const int FloatComponent = 5126;
    private const int UIntComponent = 5125;

    public static byte[] ToGlb(DrawableMesh mesh, string name, byte[]? texturePng)
    {
        var bin = new MemoryStream();
        var views = new List<object>();
        var accessors = new List<object>();
        var primitives = new List<object>();

        // One buffer view per array, 4-byte aligned; returns the view's index.
        int View(byte[] bytes, int? target)
        {
            Align(bin);
            views.Add(new { buffer = 0, byteOffset = (int)bin.Length, byteLength = bytes.Length, target });
            bin.Write(bytes, 0, bytes.Length);
            return views.Count - 1;
        }

        int Accessor(float[] values, string type, int width, int count, bool bounds)
        {
            accessors.Add(new
            {
                bufferView = View(Floats(values, count * width), ArrayBuffer),
                componentType = FloatComponent,
                count,
                type,
                min = bounds ? Enumerable.Range(0, width).Select(axis => Enumerable.Range(0, count).Min(i => values[i * width + axis])).ToArray() : null,
                max = bounds ? Enumerable.Range(0, width).Select(axis => Enumerable.Range(0, count).Max(i => values[i * width + axis])).ToArray() : null,
            });
            return accessors.Count - 1;
        }

        foreach (var part in mesh.Parts.Where(part => part.Positions.Length >= 3 && part.Indices.Length >= 3))
        {
            var vertexCount = part.Positions.Length / 3;
            var attributes = new Dictionary<string, int> { ["POSITION"] = Accessor(part.Positions, "VEC3", 3, vertexCount, true) };
            if (part.Uvs.Length >= vertexCount * 2)
                attributes["TEXCOORD_0"] = Accessor(part.Uvs, "VEC2", 2, vertexCount, false);

            var indices = new byte[part.Indices.Length / 3 * 3 * 4];
            for (var i = 0; i < indices.Length / 4; i++)
                BinaryPrimitives.WriteInt32LittleEndian(indices.AsSpan(i * 4), part.Indices[i]);
            accessors.Add(new { bufferView = View(indices, ElementArrayBuffer), componentType = UIntComponent, count = indices.Length / 4, type = "SCALAR" });
            primitives.Add(new { attributes, indices = accessors.Count - 1, material = 0 });
        }

        var textured = texturePng is { Length: > 0 };
        var image = textured ? View(texturePng!, null) : 0;
        var gltf = new
        {
            asset = new { version = "2.0", generator = "GtaAssistant" },
            scene = 0,
            scenes = new[] { new { nodes = new[] { 0 } } },
            nodes = new[] { new { name, mesh = 0, rotation = new[] { -0.70710678f, 0f, 0f, 0.70710678f } } },
            meshes = new[] { new { name, primitives } },
            materials = new[]
            {
                new
                {
                    name,
                    doubleSided = true,
                    pbrMetallicRoughness = new { metallicFactor = 0f, baseColorTexture = textured ? new { index = 0 } : null },
                },
            },
            textures = textured ? new[] { new { source = 0 } } : null,
            images = textured ? new[] { new { bufferView = image, mimeType = "image/png" } } : null,
            buffers = new[] { new { byteLength = (int)Align(bin) } },
            bufferViews = views,
            accessors,
        };

        // The JSON chunk is padded with spaces to a multiple of four bytes.
        var text = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(gltf,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
        var json = Enumerable.Repeat((byte)' ', (text.Length + 3) / 4 * 4).ToArray();
        text.CopyTo(json, 0);

        // Header (magic "glTF", version 2, total length), then the JSON chunk and the BIN chunk.
        var glb = new byte[12 + 8 + json.Length + 8 + bin.Length];
        var span = glb.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, 0x46546C67);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(8), (uint)glb.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(12), (uint)json.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16), 0x4E4F534A);
        json.CopyTo(glb, 20);
        var binAt = 20 + json.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(binAt), (uint)bin.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(binAt + 4), 0x004E4942);
        bin.ToArray().CopyTo(glb, binAt + 8);
        return glb;
    }

    private static byte[] Floats(float[] values, int count)
    {
        var bytes = new byte[count * 4];
        Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Pads the stream with zeros to a multiple of four bytes and returns its new length.</summary>
    private static long Align(MemoryStream stream)
    {
        while (stream.Length % 4 != 0)
            stream.WriteByte(0);
        return stream.Length;
    }
}
