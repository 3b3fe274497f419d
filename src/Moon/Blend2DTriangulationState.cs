using System;
using TriangleNet;

namespace Moon
{
    /// <summary>
    /// Serialized triangle list for a 2D blend space.
    /// </summary>
    [Serializable]
    public class Blend2DTriangulationState
    {
        public Blend2DTriangleState[] Triangles;
    }
}
