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

        public UpdateType UpdateType { get; }

        /// <summary>
        /// Resolves the serialized references into the cached fields used by the enable, disable
        /// and update callbacks.
        /// </summary>
        public void ResolveRefs()
        {
        }

        protected void OnEnable()
        {
        }

        protected void OnDisable()
        {
        }

        public void OnUpdate(float delta)
        {
        }
    }
}
