using Unity.Collections;

using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon.Animation
{
    /// <summary>
    /// Base for postprocesses that run a struct animation job T inside a playable on the
    /// MoonAnimator.
    /// </summary>
    public abstract class JobBasedAnimatorPostprocess<T> : IAnimatorPostprocess<T>, IAnimatorPostprocessBase, IAnimatorPostprocessPlayerCompatible where T : struct, IAnimatorPostprocessJob, IAnimationJob
    {
        public JobBasedAnimatorPostprocessGroupData[] Groups;

        protected MoonAnimator m_animator;

        /// <summary>
        /// The job is a value type, so changes must be written back onto its playable before the
        /// graph sees them.
        /// </summary>
        protected T m_job;

        public bool IsActive { get; }

        public bool IsAllowed { get; }

        protected abstract void OnAllocateJobData();

        protected abstract void OnDeallocateJobData();

        protected abstract void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData);

        public Playable ConstructPlayable(PlayableGraph playableGraph)
        {
            return default;
        }

        public void AddToAnimator(MoonAnimator animator, float blendInDuration)
        {
        }

        /// <summary>
        /// Blends the playable out over blendOutDuration before it is removed, whereas
        /// RemoveFromAnimatorImmediate skips the blend.
        /// </summary>
        public void RemoveFromAnimator(float blendOutDuration)
        {
        }

        public void RemoveFromAnimatorImmediate()
        {
        }

        public void OnAddedToAnimator(MoonAnimator animator, Playable playable)
        {
        }

        public void OnRemovedFromAnimator()
        {
        }

        public void UpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
        }

        protected void OnDestroy()
        {
        }

        /// <summary>
        /// Disposes array only if it was allocated, so teardown can run more than once or before
        /// allocation.
        /// </summary>
        protected void DisposeIfCreated<U>(ref NativeArray<U> array) where U : struct
        {
        }
    }
}
