using UnityEngine.Animations;

namespace Moon
{
    /// <summary>
    /// Decides the weight each input of a layer mixer gets.
    /// </summary>
    public interface IAnimatorLayerModifier
    {
        float GetModifiedInputWeight(AnimationLayerMixerPlayable mixer, int inputIndex);
    }
}
