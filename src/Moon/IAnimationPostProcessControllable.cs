/*
 * Lets a postprocess take control values from AnimationPostProcessControlData.
 */
using UnityEngine;

namespace Moon
{
    public interface IAnimationPostProcessControllable
    {
        void ApplyAnimationControlData(AnimationPostProcessControlData data);
    }
}
