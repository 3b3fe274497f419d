/*
 * Kinds of animation an IAnimation reports through its Type.
 */
using UnityEngine;

namespace Moon
{
    public enum AnimationType
    {
        Clip,
        Blend,
        DirectBlend,
        Blend2D,
        Crossfade,
        Layered
    }
}
