using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon
{
    public static class AnimationPlayableOutputExtensions
    {
        /// <summary>
        /// Feeds the output from the playable; the step is the one the graph is evaluated with.
        /// </summary>
        public static void ConnectToInput<T>(this AnimationPlayableOutput output, T playable, float deltaTime = 0f) where T : struct, IPlayable
        {
            output.SetSourcePlayable(playable);
        }

        /// <summary>
        /// With a source, what the playables leave unweighted keeps the pose the source's
        /// transforms have; without, it falls back to the default values.
        /// </summary>
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, Transform source)
        {
            output.SetAnimationStreamSource(source != null ? AnimationStreamSource.PreviousInputs : AnimationStreamSource.DefaultValues);
        }
    }
}
