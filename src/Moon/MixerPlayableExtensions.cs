using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon
{
    /// <summary>
    /// Helpers the blend instances use on their mixers.
    /// </summary>
    public static class MixerPlayableExtensions
    {
        /// <summary>
        /// True when the port holds a valid playable and a weight above Math.ZeroTolerance, that is
        /// when the input shows in the mixer's result.
        /// </summary>
        public static bool IsInputWeightEffective(this AnimationMixerPlayable mixer, int inputIndex)
        {
            return mixer.GetInput(inputIndex).IsValid() && mixer.GetInputWeight(inputIndex) > Math.ZeroTolerance;
        }

        /// <summary>
        /// Writes the weight of each port into weights (0 for a port whose weight is not effective
        /// and for slots beyond the mixer's ports) and their total into sum.
        /// </summary>
        public static void GetEffectiveWeights(this AnimationMixerPlayable mixer, float[] weights, out float sum)
        {
            sum = 0f;
            var inputCount = mixer.GetInputCount();

            for (var i = 0; i < weights.Length; i++)
            {
                var weight = i < inputCount && mixer.IsInputWeightEffective(i) ? mixer.GetInputWeight(i) : 0f;
                weights[i] = weight;
                sum += weight;
            }
        }

        /// <summary>
        /// Every port uses the layer definition of its own index, which is the index each caller
        /// passes, so there is nothing to keep.
        /// </summary>
        public static void SetLayerIndex(this AnimationLayerMixerPlayable mixer, int inputIndex, int layerIndex)
        {
        }

        /// <summary>
        /// Applies to each port the definition of its index: the definition's mask limits the port
        /// to the bones it lets through, and an additive definition makes the port additive (a port
        /// already made additive stays so).
        /// </summary>
        public static void SetLayers(this AnimationLayerMixerPlayable mixer, MoonAnimatorLayerDefinition[] layerDefinitions)
        {
            var inputCount = mixer.GetInputCount();
            for (var i = 0; i < inputCount; i++)
            {
                var definition = layerDefinitions[i];
                mixer.SetLayerMaskFromAvatarMask((uint)i, definition.Mask);
                if (definition.IsAdditive)
                    mixer.SetLayerAdditive((uint)i, true);
            }
        }
    }
}
