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

        /// <summary>
        /// The AnimationPostprocess in the animator's chain that stands for this postprocess, or
        /// null when it runs only as a playable.
        /// </summary>
        AnimationPostprocess GetPostprocess();

        /// <summary>
        /// Called by the animator each frame before the graph is evaluated, with the playable made
        /// by ConstructPlayable.
        /// </summary>
        void OnPreEvaluation(MoonAnimator animator, Playable playable, float deltaTime);

        /// <summary>
        /// Called by the animator each frame after the transform groups were bound.
        /// </summary>
        void BindDataToGroups(AnimationPostprocessGroupManager groupManager);
    }

    /// <summary>
    /// A postprocess that runs the animation job T in its playable.
    /// </summary>
    public interface IAnimatorPostprocess<T> : IAnimatorPostprocessBase where T : struct, IAnimatorPostprocessJob
    {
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
