namespace Moon
{
    using System;
    using System.Collections.Generic;
    using Unity.Collections.LowLevel.Unsafe;
    using UnityEngine;
    using UnityEngine.Animations;
    using UnityEngine.Playables;
    
    public class MoonAnimatorSystem : MonoBehaviour
    {
        /// <summary>
        /// Previews are kept in a static list separate from animators registered through the
        /// RegisterAnimator hook.
        /// </summary>
        private static List<MoonAnimator> m_previewMoonAnimators;
        public static bool EnablePostprocessUpdate;
        public static bool EnablePostAnimationCullingOptimization;
        public static bool LogAnimatorsUpdate;
        /// <summary>
        /// Registration is routed through these static delegates, so they must be assigned before
        /// any animator registers.
        /// </summary>
        public static Func<MoonAnimator, InstanceRef<MoonAnimatorInstance>> RegisterAnimator;
        public static Action<InstanceRef<MoonAnimatorInstance>> UnregisterAnimator;
        /// <summary>
        /// Supplies the playable graph on demand rather than this system holding one itself.
        /// </summary>
        public static Func<PlayableGraph> PlayableGraph;

        /// <summary>
        /// A slot per registered animator; a handle's Index is its slot plus one, and a freed slot
        /// holds no animator until it is reused.
        /// </summary>
        private readonly List<MoonAnimatorInstance> m_animators = new List<MoonAnimatorInstance>();
        
        public static void RegisterAnimatorForPreview(MoonAnimator animator) {
            if (!m_previewMoonAnimators.Contains(animator))
                m_previewMoonAnimators.Add(animator);
        }
        
        public static void UnregisterAnimatorForPreview(MoonAnimator animator) {
            m_previewMoonAnimators.Remove(animator);
        }
        
        /// <summary>
        /// Shows the previewer's frame at currentTime (30 a second, as AnimationRange counts) and
        /// poses every animator in preview at that time.
        /// </summary>
        public static void UpdateMoonAnimatorPreviews(float currentTime) {
            AnimationPreviewController.Instance.PlayingFrame = Mathf.RoundToInt(currentTime * 30f);
            for (var i = 0; i < m_previewMoonAnimators.Count; i++)
                if (m_previewMoonAnimators[i] != null)
                    m_previewMoonAnimators[i].UpdatePreview(currentTime);
        }
        
        /// <summary>
        /// Static state outlives a scene, so it must be reset explicitly when statics are
        /// reinitialised.
        /// </summary>
        public static void ResetStatics() {
            m_previewMoonAnimators = new List<MoonAnimator>();
            RegisterAnimator = null;
            UnregisterAnimator = null;
            PlayableGraph = null;
            MoonAnimator.AnimationInstancePool.Clear();
            MoonAnimator.SimpleCrossfadePool.Clear();
            MoonAnimator.AnimatedCrossfadePool.Clear();
            MoonAnimator.AnimationMixerPool = new PlayablePool<(MoonAnimatorDefinition, int, PlayableGraph), AnimationMixerPlayable>();
        }
        
        /// <summary>
        /// Each registered animator updates its layers, its graph is evaluated, and then it reads
        /// back what the evaluation produced.
        /// </summary>
        public void OnUpdate(float deltaTime) {
            for (var i = 0; i < m_animators.Count; i++) {
                var animator = m_animators[i].Animator;
                // An animator in preview is posed by UpdateMoonAnimatorPreviews instead.
                if (animator == null || animator.IsSuspended || animator.IsInPreview)
                    continue;

                animator.OnBeforePlayableGraphEvaluated(deltaTime);
                animator.PlayableGraph.Evaluate(deltaTime);
                animator.OnAfterPlayableGraphEvaluated(deltaTime);
            }
        }
        
        static MoonAnimatorSystem() {
            ResetStatics();
        }

        /// <summary>
        /// The system takes the registration hooks while it is enabled, so animators enabled
        /// after it register with it.
        /// </summary>
        private void OnEnable() {
            RegisterAnimator = Register;
            UnregisterAnimator = Unregister;
        }

        private void OnDisable() {
            if (RegisterAnimator == Register) {
                RegisterAnimator = null;
                UnregisterAnimator = null;
            }
        }

        private void Update() {
            OnUpdate(Time.deltaTime);
        }

        private InstanceRef<MoonAnimatorInstance> Register(MoonAnimator animator) {
            var slot = m_animators.FindIndex(item => item.Animator == null);
            if (slot < 0) {
                slot = m_animators.Count;
                m_animators.Add(default);
            }
            m_animators[slot] = new MoonAnimatorInstance { Animator = animator };
            return new InstanceRef<MoonAnimatorInstance> { Index = slot + 1 };
        }

        private void Unregister(InstanceRef<MoonAnimatorInstance> instance) {
            if (instance.Index > 0 && instance.Index <= m_animators.Count)
                m_animators[instance.Index - 1] = default;
        }
    }
}
