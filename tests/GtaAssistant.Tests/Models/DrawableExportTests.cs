/*
 * Model export: a drawable resource laid out in code (drawable → model list → model → geometry →
 * vertex/index buffers and vertex declaration, as a .ydr, inside a .yft and inside a .ydd) is read
 * by DrawableReader and written as .glb (with and without a texture) and .obj; broken or missing
 * geometry gives null.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using GtaAssistant.Rpf;
using GtaAssistant.Rpf.Textures;
using Xunit;

namespace GtaAssistant.Tests.Models;

public sealed class DrawableExportTests
{
    private const int Drawable = 0x40, Geometry = 0x180, VertexBuffer = 0x220, IndexBuffer = 0x2A0, Declaration = 0x310;

    private static readonly float[] Positions = [-1, -2, 0, 1, -2, 0, 1, 2, 3, -1, 2, 3];
    private static readonly float[] Uvs = [0, 0, 1, 0, 1, 0.5f, 0.25f, 1];
    private static readonly int[] Indices = [0, 1, 2, 0, 2, 3];

    [Theory]
    [InlineData(".ydr", false)]
    [InlineData(".yft", false)]
    [InlineData(".ydd", true)]
    public void ReadsGeometryAndExportsGlbAndObj(string extension, bool halfUvs)
    {
        var mesh = DrawableReader.TryRead(RageResource.Read(Resource(extension, halfUvs), "prop" + extension))!;

        var part = Assert.Single(mesh.Parts);
        Assert.Equal(Positions, part.Positions);
        Assert.Equal(Uvs, part.Uvs);
        Assert.Equal(Indices, part.Indices);
        Assert.Equal((-1f, -2f, 0f), mesh.Min);
        Assert.Equal((1f, 2f, 3f), mesh.Max);

        var png = Png.Encode([1, 2, 3, 255], 1, 1);
        foreach (var texture in new[] { null, png })
        {
            var glb = GlbExporter.ToGlb(mesh, "prop", texture);
            Assert.Equal("glTF", Encoding.ASCII.GetString(glb, 0, 4));
            Assert.Equal(glb.Length, BinaryPrimitives.ReadInt32LittleEndian(glb.AsSpan(8)));
            var jsonLength = BinaryPrimitives.ReadInt32LittleEndian(glb.AsSpan(12));
            var gltf = JsonDocument.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength)).RootElement;
            var bin = glb.AsSpan(28 + jsonLength);

            var primitive = gltf.GetProperty("meshes")[0].GetProperty("primitives")[0];
            Assert.Equal(Positions, Floats(gltf, bin, primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()));
            Assert.Equal(Uvs, Floats(gltf, bin, primitive.GetProperty("attributes").GetProperty("TEXCOORD_0").GetInt32()));
            var indices = View(gltf, bin, gltf.GetProperty("accessors")[primitive.GetProperty("indices").GetInt32()].GetProperty("bufferView").GetInt32()).ToArray();
            Assert.Equal(Indices, Enumerable.Range(0, 6).Select(i => BitConverter.ToInt32(indices, i * 4)));

            var material = gltf.GetProperty("materials")[0].GetProperty("pbrMetallicRoughness");
            Assert.Equal(texture is not null, material.TryGetProperty("baseColorTexture", out _));
            if (texture is not null)
                Assert.Equal(png, View(gltf, bin, gltf.GetProperty("images")[0].GetProperty("bufferView").GetInt32()).ToArray());
        }

        var obj = ObjExporter.ToObj(mesh, "prop", null, null).Split('\n');
        Assert.Equal(["v -1 0 2", "v 1 0 2", "v 1 3 -2", "v -1 3 -2"], obj.Where(line => line.StartsWith("v ")));
        Assert.Equal(["vt 0 1", "vt 1 1", "vt 1 0.5", "vt 0.25 0"], obj.Where(line => line.StartsWith("vt ")));
        Assert.Equal(["f 1/1 2/2 3/3", "f 1/1 3/3 4/4"], obj.Where(line => line.StartsWith("f ")));
        Assert.DoesNotContain(obj, line => line.StartsWith("mtllib") || line.StartsWith("usemtl"));
    }

    [Theory]
    [InlineData(0x50, 0u)]                                  // no model list in any level of detail
    [InlineData(VertexBuffer + 0x18, 3u)]                   // an index past the last vertex
    [InlineData(VertexBuffer + 0x10, 0x6FFFFFF0u)]          // vertex data past the end of the body
    [InlineData(Geometry + 0x38, 0x70000000u)]              // index buffer pointer in no segment
    [InlineData(Declaration, 0x58u)]                        // declaration without positions
    public void GivesNullWithoutReadableGeometry(int offset, uint value)
    {
        var system = System(".ydr", false);
        BinaryPrimitives.WriteUInt32LittleEndian(system.AsSpan(offset), value);
        var resource = RageResource.Read(RageResource.Assemble(system, Graphics(false), 0, 0), "prop.ydr");

        Assert.Null(DrawableReader.TryRead(resource));
    }

    private static float[] Floats(JsonElement gltf, ReadOnlySpan<byte> bin, int accessor)
    {
        var view = View(gltf, bin, gltf.GetProperty("accessors")[accessor].GetProperty("bufferView").GetInt32()).ToArray();
        return Enumerable.Range(0, view.Length / 4).Select(i => BitConverter.ToSingle(view, i * 4)).ToArray();
    }

    private static ReadOnlySpan<byte> View(JsonElement gltf, ReadOnlySpan<byte> bin, int index)
    {
        var view = gltf.GetProperty("bufferViews")[index];
        return bin.Slice(view.GetProperty("byteOffset").GetInt32(), view.GetProperty("byteLength").GetInt32());
    }

    internal static byte[] Resource(string extension, bool halfUvs, bool uvs = true)
        => RageResource.Assemble(System(extension, halfUvs), Graphics(halfUvs, uvs), 0, 0);

    /// <summary>The structures, with the drawable at 0x40 below a .yft's or .ydd's root (at 0 for a .ydr).</summary>
    private static byte[] System(string extension, bool halfUvs)
    {
        var system = new byte[0x320];
        void Put(int at, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(system.AsSpan(at), value);
        const ulong sys = 0x50000000, gfx = 0x60000000;

        var drawable = extension == ".ydr" ? 0 : Drawable;
        if (extension == ".yft")
            Put(0x30, sys + Drawable);
        if (extension == ".ydd")
        {
            Put(0x30, sys + 0x300);                         // u64[] drawables, 1 of them
            Put(0x38, 1);
            Put(0x300, sys + Drawable);
        }

        Put(drawable + 0x50, sys + 0x120);                  // high detail → model list
        Put(0x120, sys + 0x130);
        Put(0x128, 1);
        Put(0x130, sys + 0x140);                            // → model
        Put(0x140 + 0x08, sys + 0x170);
        Put(0x140 + 0x10, 1);
        Put(0x170, sys + Geometry);
        Put(Geometry + 0x18, sys + VertexBuffer);
        Put(Geometry + 0x38, sys + IndexBuffer);
        Put(VertexBuffer + 0x08, halfUvs ? 32u : 36u);      // stride
        Put(VertexBuffer + 0x10, gfx);
        Put(VertexBuffer + 0x18, 4);                        // vertices
        Put(VertexBuffer + 0x30, sys + Declaration);
        Put(IndexBuffer + 0x08, 6);
        Put(IndexBuffer + 0x10, gfx + 0x100);

        // Position (float3), normal (float3), colour (4 bytes), first UV set (float2 or half2).
        Put(Declaration, 0x59);
        Put(Declaration + 8, halfUvs ? 0x7755555551996996UL : 0x7755555555996996UL);
        return system;
    }

    private static byte[] Graphics(bool halfUvs, bool uvs = true)
    {
        var graphics = new byte[0x110];
        var stride = halfUvs ? 32 : 36;
        for (var v = 0; v < 4; v++)
        {
            for (var axis = 0; axis < 3; axis++)
                BinaryPrimitives.WriteInt32LittleEndian(graphics.AsSpan(v * stride + axis * 4), BitConverter.SingleToInt32Bits(Positions[v * 3 + axis]));
            for (var axis = 0; axis < 2 && uvs; axis++)
            {
                var uv = Uvs[v * 2 + axis];
                if (halfUvs)
                    BinaryPrimitives.WriteUInt16LittleEndian(graphics.AsSpan(v * stride + 28 + axis * 2), (ushort)(uv switch { 0 => 0, 0.25f => 0x3400, 0.5f => 0x3800, _ => 0x3C00 }));
                else
                    BinaryPrimitives.WriteInt32LittleEndian(graphics.AsSpan(v * stride + 28 + axis * 4), BitConverter.SingleToInt32Bits(uv));
            }
        }

        for (var i = 0; i < Indices.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(graphics.AsSpan(0x100 + i * 2), (ushort)Indices[i]);
        return graphics;
    }
}
