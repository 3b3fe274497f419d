using Unity.Collections;

using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Serialization;

namespace Moon.Animation
{
    /// <summary>
    /// Bridges a MoonAnimator and a job-based postprocess, adding it with BlendInDuration and
    /// removing it with BlendOutDuration.
    /// </summary>
    public class AnimatorPostprocessPlayer : MonoBehaviour, IUpdateHandler, IUpdateHandlerBase
    {
        public MoonReference<MoonAnimator> Animator;

        public MoonReference<IAnimatorGetPlayer> Postprocess;

        public float BlendInDuration;

        /// <summary>
        /// Keeps values serialized under the earlier misspelled field name when older assets load.
        /// </summary>
        [FormerlySerializedAs("BlendOuDuration")]
        public float BlendOutDuration;

        private MoonAnimator m_resolvedAnimator;

        private IAnimatorPostprocessPlayerCompatible m_resolvedPostprocess;

        public UpdateType UpdateType => UpdateType.Update;

        /// <summary>
        /// Resolves the serialized references into the cached fields used by the enable, disable
        /// and update callbacks.
        /// </summary>
        public void ResolveRefs()
        {
            m_resolvedAnimator = Animator.Resolve();
            var getPlayer = Postprocess.Resolve();
            m_resolvedPostprocess = getPlayer != null ? getPlayer.GetPlayer() : null;
        }

        /// <summary>
        /// Adds the postprocess to the animator over BlendInDuration and registers with MoonUpdater.
        /// </summary>
        protected void OnEnable()
        {
            ResolveRefs();
            MoonUpdater.Instance.Add(this);
            AddIfAllowed();
        }

        /// <summary>
        /// Removes the postprocess from the animator over BlendOutDuration.
        /// </summary>
        protected void OnDisable()
        {
            MoonUpdater.Instance.RemoveIfExists(this);
            if (m_resolvedPostprocess != null && m_resolvedPostprocess.IsActive)
                m_resolvedPostprocess.RemoveFromAnimator(BlendOutDuration);
        }

        /// <summary>
        /// While enabled, adds the postprocess again once it is allowed and no longer on the
        /// animator.
        /// </summary>
        public void OnUpdate(float delta)
        {
            AddIfAllowed();
        }

        private void AddIfAllowed()
        {
            if (m_resolvedAnimator != null && m_resolvedPostprocess != null && !m_resolvedPostprocess.IsActive && m_resolvedPostprocess.IsAllowed)
                m_resolvedPostprocess.AddToAnimator(m_resolvedAnimator, BlendInDuration);
        }
    }
}
