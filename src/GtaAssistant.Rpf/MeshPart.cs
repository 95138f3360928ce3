namespace GtaAssistant.Rpf {
    /// <summary>
    /// One triangle-list primitive belonging to a draw mesh:
    /// positions as xyz triples, uvs, and indices taken three per triangle.
    /// </summary>
    public sealed record MeshPart(float[] Positions, float[] Uvs, int[] Indices);
}
