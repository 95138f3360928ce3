/*
 * Groups triangle-list parts and recomputes their totals on every read; the bounds can be set only
 * inside this assembly.
 */
using System.Collections.Generic;
using System.Linq;

namespace GtaAssistant.Rpf {
    /// <summary>
    /// Renderable mesh made of triangle-list parts, with its bounding box.
    /// </summary>
    public sealed class DrawableMesh {
        public List<MeshPart> Parts { get; } = [];
        /// <summary>
        /// Three floats make one vertex, so 9 positions count as 3; integer division drops any
        /// leftover values.
        /// </summary>
        public int VertexCount => Parts.Sum(part => part.Positions.Length / 3);
        public int TriangleCount => Parts.Sum(part => part.Indices.Length / 3);
        public (float X, float Y, float Z) Min { get; internal set; }
        public (float X, float Y, float Z) Max { get; internal set; }
    }
}
