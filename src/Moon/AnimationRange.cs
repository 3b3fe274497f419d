/*
 * Serializable frame range of an animation, converted to seconds at a fixed 30 frames per second.
 */
using System;
using UnityEngine;

namespace Moon
{
    [Serializable]
    public struct AnimationRange
    {
        public bool UseStart;
        public bool UseEnd;
        public int StartFrame;
        public int EndFrame;

        public static readonly AnimationRange FullRange = new AnimationRange { StartFrame = 0, EndFrame = int.MaxValue };

        /// <summary>
        /// Frame 45, for example, gives 1.5 s.
        /// </summary>
        public readonly float StartTime => StartFrame / 30f;
        public readonly float EndTime => EndFrame / 30f;
    }
}
