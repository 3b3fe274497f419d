/*
 * Serializable entry that turns a postprocess group on or off, with blend durations.
 */
using System;
using UnityEngine;

namespace Moon
{
    [Serializable]
    public class AnimationPostprocessGroupModifier
    {
        public AnimationPostprocessGroup Group;
        public bool Enable;
        public float BlendInDuration;
        public float BlendOutDuration;
    }
}
