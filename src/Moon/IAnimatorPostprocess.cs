using UnityEngine.Playables;

namespace Moon
{
    /// <summary>
    /// Lifecycle of a postprocess attached to an animator's playable graph.
    /// </summary>
    public interface IAnimatorPostprocessBase
    {
        void OnAddedToAnimator(MoonAnimator animator, Playable playable);

        void OnRemovedFromAnimator();

        void UpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData);

        Playable ConstructPlayable(PlayableGraph playableGraph);
    }

    /// <summary>
    /// Per-frame data passed to every postprocess update.
    /// </summary>
    public struct AnimatorPostprocessUpdateData
    {
        public float Weight;
        public float DeltaTime;
    }
}
