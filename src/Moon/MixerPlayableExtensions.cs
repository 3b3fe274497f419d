using System.Collections.Generic;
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
        /// The layer index each port of a layer mixer was given, kept from SetLayerIndex until
        /// SetLayers applies the layer definitions.
        /// </summary>
        private static readonly Dictionary<AnimationLayerMixerPlayable, int[]> s_pendingLayerIndices = new Dictionary<AnimationLayerMixerPlayable, int[]>();

        /// <summary>
        /// True when the port holds a valid playable and a weight above Math.ZeroTolerance, that is
        /// when the input shows in the mixer's result.
        /// </summary>
        public static bool IsInputWeightEffective(this AnimationMixerPlayable mixer, int inputIndex)
        {
            if (!mixer.IsValid() || inputIndex < 0 || inputIndex >= mixer.GetInputCount())
                return false;

            return mixer.GetInput(inputIndex).IsValid() && mixer.GetInputWeight(inputIndex) > Math.ZeroTolerance;
        }

        /// <summary>
        /// Writes the weight of each port into weights (0 for a port whose weight is not effective
        /// and for slots beyond the mixer's ports) and their total into sum.
        /// </summary>
        public static void GetEffectiveWeights(this AnimationMixerPlayable mixer, float[] weights, out float sum)
        {
            sum = 0f;
            var inputCount = mixer.IsValid() ? mixer.GetInputCount() : 0;

            for (var i = 0; i < weights.Length; i++)
            {
                var weight = i < inputCount && mixer.IsInputWeightEffective(i) ? mixer.GetInputWeight(i) : 0f;
                weights[i] = weight;
                sum += weight;
            }
        }

        /// <summary>
        /// Says which of the layer definitions handed to SetLayers the port uses. Ports never given
        /// one use the definition of their own index.
        /// </summary>
        public static void SetLayerIndex(this AnimationLayerMixerPlayable mixer, int inputIndex, int layerIndex)
        {
            var inputCount = mixer.GetInputCount();
            if (!s_pendingLayerIndices.TryGetValue(mixer, out var layerIndices) || layerIndices.Length < inputCount)
            {
                var grown = new int[System.Math.Max(inputCount, inputIndex + 1)];
                for (var i = 0; i < grown.Length; i++)
                    grown[i] = layerIndices != null && i < layerIndices.Length ? layerIndices[i] : i;
                layerIndices = grown;
                s_pendingLayerIndices[mixer] = layerIndices;
            }

            layerIndices[inputIndex] = layerIndex;
        }

        /// <summary>
        /// Applies to each port the definition of its layer index: the definition's mask limits the
        /// port to the bones it lets through, and an additive definition makes the port additive (a
        /// port already made additive stays so). Ports whose layer index has no definition are left
        /// as they are.
        /// </summary>
        public static void SetLayers(this AnimationLayerMixerPlayable mixer, MoonAnimatorLayerDefinition[] layerDefinitions)
        {
            s_pendingLayerIndices.TryGetValue(mixer, out var layerIndices);
            s_pendingLayerIndices.Remove(mixer);

            if (layerDefinitions == null)
                return;

            var inputCount = mixer.GetInputCount();
            for (var i = 0; i < inputCount; i++)
            {
                var layerIndex = layerIndices != null && i < layerIndices.Length ? layerIndices[i] : i;
                if (layerIndex < 0 || layerIndex >= layerDefinitions.Length)
                    continue;

                var definition = layerDefinitions[layerIndex];
                mixer.SetLayerMaskFromAvatarMask((uint)i, definition.Mask);
                if (definition.IsAdditive)
                    mixer.SetLayerAdditive((uint)i, true);
            }
        }
    }
}
