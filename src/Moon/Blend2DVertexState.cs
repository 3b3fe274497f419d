/*
 * Serializable record of one 2D blend triangulation vertex, with coordinates and input index.
 */
using System;
using TriangleNet;
using UnityEngine;

namespace Moon
{
    [Serializable]
    public class Blend2DVertexState
    {
        public int Hash;
        public int Id;
        public int Label;
        public float X;
        public float Y;
        public int InputIndex;
        public VertexType Type;
    }
}
