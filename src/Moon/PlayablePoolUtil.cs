using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon
{
    /// <summary>
    /// Global switch, so it affects every animator at once.
    /// </summary>
    public static class PlayablePoolUtil
    {
        public static bool IsDisabled = false;

        /// <summary>
        /// Leases a mixer of the graph from the definition's pool for the blend node, or creates one
        /// in the graph. A null node index has no pool entry and always creates.
        /// </summary>
        public static AnimationMixerPlayable LeaseOrCreate(this AnimationMixerPlayable playable, MoonAnimatorDefinition definition, int? blendNodeIndex, PlayableGraph graph)
        {
            if (blendNodeIndex.HasValue && MoonAnimator.AnimationMixerPool.TryLease((definition, blendNodeIndex.Value, graph), out var leased) && leased.IsValid())
                return leased;

            return AnimationMixerPlayable.Create(graph);
        }

        /// <summary>
        /// A mixer without a pool key cannot be taken back, so it is destroyed.
        /// </summary>
        public static void TryReturnOrDestroy(this AnimationMixerPlayable playable, PlayableGraph graph)
        {
            if (playable.IsValid())
                playable.Destroy();
        }

        /// <summary>
        /// The empty, invalid value a field holds once its mixer was handed back.
        /// </summary>
        public static AnimationMixerPlayable Reset(this AnimationMixerPlayable playable)
        {
            return default;
        }
    }
}
