/*
 * Writes a mesh as Wavefront OBJ text: one object, a group per part, positions turned from the
 * game's Z-up to OBJ's customary Y-up, UVs flipped to OBJ's bottom-left origin, and 1-based faces
 * that count vertices (and UVs) across all parts. A material library and a material are named only
 * when given.
 */
using System.Globalization;
using System.Text;

namespace GtaAssistant.Rpf;

/// <summary>Wavefront OBJ export of a <see cref="DrawableMesh"/>.</summary>
public static class ObjExporter
{
    /// <param name="mtlFileName">The .mtl file to reference with <c>mtllib</c>, or null for none.</param>
    /// <param name="materialName">The material every face uses (<c>usemtl</c>), or null for none.</param>
    public static string ToObj(DrawableMesh mesh, string name, string? mtlFileName, string? materialName)
    {
        var text = new StringBuilder();
        text.Append("# ").Append(name).Append(": ").Append(mesh.VertexCount).Append(" vertices, ")
            .Append(mesh.TriangleCount).Append(" triangles\n");
        if (mtlFileName is not null)
            text.Append("mtllib ").Append(mtlFileName).Append('\n');
        text.Append("o ").Append(name).Append('\n');

        int first = 1, firstUv = 1;
        for (var p = 0; p < mesh.Parts.Count; p++)
        {
            var part = mesh.Parts[p];
            var count = part.Positions.Length / 3;
            var hasUvs = part.Uvs.Length >= count * 2;
            for (var v = 0; v < count; v++)
                text.Append("v ").Append(Number(part.Positions[v * 3])).Append(' ').Append(Number(part.Positions[v * 3 + 2]))
                    .Append(' ').Append(Number(-part.Positions[v * 3 + 1])).Append('\n');
            for (var v = 0; hasUvs && v < count; v++)
                text.Append("vt ").Append(Number(part.Uvs[v * 2])).Append(' ').Append(Number(1 - part.Uvs[v * 2 + 1])).Append('\n');

            text.Append("g ").Append(name).Append('_').Append(p).Append('\n');
            if (materialName is not null)
                text.Append("usemtl ").Append(materialName).Append('\n');
            for (var i = 0; i + 2 < part.Indices.Length; i += 3)
            {
                text.Append('f');
                for (var corner = 0; corner < 3; corner++)
                {
                    text.Append(' ').Append(part.Indices[i + corner] + first);
                    if (hasUvs)
                        text.Append('/').Append(part.Indices[i + corner] + firstUv);
                }
                text.Append('\n');
            }
            first += count;
            firstUv += hasUvs ? count : 0;
        }

        return text.ToString();
    }

    private static string Number(float value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
