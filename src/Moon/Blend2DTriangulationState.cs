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

        /// <summary>
        /// Valid-input index of the first corner of the triangle ClosestPointInterpolation reads;
        /// its corners are the inputs tri, tri + 1 and tri + 2.
        /// </summary>
        public int tri;
    }
}
