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

        /// <summary>
        /// The job by reference, so that subclasses write into m_job itself.
        /// </summary>
        protected ref T Job => ref m_job;

        /// <summary>
        /// The animator this postprocess was added to; null while not added.
        /// </summary>
        protected MoonAnimator Animator => m_animator;

        /// <summary>
        /// True while added to an animator.
        /// </summary>
        public bool IsActive => m_animator != null;

        /// <summary>
        /// The job runs only in the playing animator's graph, so it is allowed while playing.
        /// </summary>
        public bool IsAllowed => Application.isPlaying;

        protected abstract void OnAllocateJobData();

        protected abstract void OnDeallocateJobData();

        protected abstract void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData);

        /// <summary>
        /// An AnimationScriptPlayable running the job, with one input for the pose it works on.
        /// </summary>
        public Playable ConstructPlayable(PlayableGraph playableGraph)
        {
            return AnimationScriptPlayable.Create(playableGraph, m_job, 1);
        }

        public void AddToAnimator(MoonAnimator animator, float blendInDuration)
        {
            animator.AddPostprocess(this, blendInDuration);
        }

        /// <summary>
        /// Blends the playable out over blendOutDuration before it is removed, whereas
        /// RemoveFromAnimatorImmediate skips the blend.
        /// </summary>
        public void RemoveFromAnimator(float blendOutDuration)
        {
            if (m_animator != null)
                m_animator.RemovePostprocess(this, blendOutDuration);
        }

        public void RemoveFromAnimatorImmediate()
        {
            if (m_animator != null)
                m_animator.RemovePostprocessImmediate(this);
        }

        /// <summary>
        /// Called by the animator with the playable made by ConstructPlayable: the job data is
        /// allocated and bound for this animator, then written into the playable.
        /// </summary>
        public void OnAddedToAnimator(MoonAnimator animator, Playable playable)
        {
            m_animator = animator;
            OnAllocateJobData();
            WriteJob(playable);
        }

        public void OnRemovedFromAnimator()
        {
            OnDeallocateJobData();
            m_animator = null;
        }

        /// <summary>
        /// The weight is scaled by the weights of Groups (one minus the weight for an inverted
        /// entry), the subclass updates the job, and the job is written back into the playable.
        /// </summary>
        public void UpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
            if (Groups != null && m_animator != null)
            {
                var groupManager = m_animator.PostprocessGroupManager;
                for (var i = 0; i < Groups.Length; ++i)
                {
                    var groupWeight = groupManager.GetGroupWeight(Groups[i].Group);
                    updateData.Weight *= Groups[i].Invert ? 1f - groupWeight : groupWeight;
                }
            }

            OnUpdateAnimatorPostprocessData(playable, updateData);
            WriteJob(playable);
        }

        /// <summary>
        /// The postprocess of this kind runs only as its playable; no AnimationPostprocess stands
        /// for it in the animator's chain.
        /// </summary>
        public AnimationPostprocess GetPostprocess()
        {
            return null;
        }

        /// <summary>
        /// Writes the job into the playable, so that changes made to Job since the last update
        /// reach the graph.
        /// </summary>
        public void OnPreEvaluation(MoonAnimator animator, Playable playable, float deltaTime)
        {
            WriteJob(playable);
        }

        /// <summary>
        /// The job works on the stream handles it bound itself, so no group data is bound.
        /// </summary>
        public void BindDataToGroups(AnimationPostprocessGroupManager groupManager)
        {
        }

        private void WriteJob(Playable playable)
        {
            if (!playable.IsValid())
                return;
            var scriptPlayable = (AnimationScriptPlayable)playable;
            scriptPlayable.SetJobData(m_job);
        }

        protected void OnDestroy()
        {
            RemoveFromAnimatorImmediate();
            OnDeallocateJobData();
        }

        /// <summary>
        /// Disposes array only if it was allocated, so teardown can run more than once or before
        /// allocation.
        /// </summary>
        protected void DisposeIfCreated<U>(ref NativeArray<U> array) where U : struct
        {
            if (array.IsCreated)
                array.Dispose();
            array = default;
        }
    }
}
