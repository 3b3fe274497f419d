using System;
using UnityEngine;

namespace Moon
{
    [Serializable]
    public struct MoonAnimatorLayerDefinition
    {
        public MoonAnimatorLayerName Name;
        public MoonAnimatorLayerBlendingMode BlendMode;
        public AvatarMask Mask;

        /// <summary>
        /// Seconds a change of animation on this layer crossfades over.
        /// </summary>
        public float BlendDuration;
        public AnimationTransition Transition;

        /// <summary>
        /// Validity depends only on the layer name, not on the mask or blend mode.
        /// </summary>
        public readonly bool IsValid { get => Name.IsValid; }
        public readonly bool IsAdditive => BlendMode == MoonAnimatorLayerBlendingMode.Additive;
    }
}
