using System;
using Moon;
using Moon.AnimationSystem;
using Moon.Debugging;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Base asset for every animation kind; subclasses supply type, duration, frame rate, parameter
    /// collection and root motion sampling.
    /// </summary>
    [Serializable]
    public abstract class MoonAnimation : ScriptableObject, IAnimation
    {
        public struct RootMotionSample
        {
            public Vector3 Position;
            public Quaternion Rotation;

            /// <summary>
            /// Interpolates position and rotation independently; t of 0 gives s1 and 1 gives s2,
            /// e.g. t 0.25 moves a quarter of the way.
            /// </summary>
            public static RootMotionSample Lerp(in RootMotionSample s1, in RootMotionSample s2, float t)
            {
                return new()
                {
                    Position = Vector3.Lerp(s1.Position, s2.Position, t),
                    Rotation = Quaternion.Lerp(s1.Rotation, s2.Rotation, t),
                };
            }
        }

        public abstract AnimationType Type { get; }
        public abstract int BlendTreeSize { get; }

        public abstract bool IsInfiniteDuration();
        public abstract bool IsLooping();

        public string GetInfo()
        {
            return $"{Type} {Name}";
        }

        public abstract float GetDuration(AnimationParameterSet parameterSet);
        public abstract float GetFrameRate(AnimationParameterSet parameterSet);

        public abstract void CollectParameters(AnimationParameterSet parameterSet);

        public abstract void PrepareRootMotionEvaluation();
        public abstract RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet);

        public MoonAnimatorDefinition AnimatorDefinition;
        public AnimationTransition[] Transitions;
        public float AdditiveWeightMultiplier;

        [SerializeField]
        private MoonAnimatorLayerName m_layer;

        [SerializeField]
        private float m_layerBlendInDuration;

        [SerializeField]
        private float m_simpleCrossFadeDuration;

        [SerializeField]
        public bool m_recenterRootMotionExtraction;

        [SerializeField]
        private float m_layerBlendOutDuration;

        /// <summary>
        /// The attribute keeps assets saved under the old field name loading into this field, so
        /// renaming it again needs the same care.
        /// </summary>
        [SerializeField]
        [UnityEngine.Serialization.FormerlySerializedAs("DefaultTransitionInDuration")]
        public float m_defaultTransitionInDuration;

        [SerializeField]
        [UnityEngine.Serialization.FormerlySerializedAs("DisabledPostprocessGroups")]
        private AnimationPostprocessGroup[] m_disabledPostprocessGroups;

        [SerializeField]
        private AnimationPostprocessGroupModifier[] m_postprocessGroupModifiers;

        [SerializeField]
        private bool m_useDefaultTransitionIn;

        [SerializeField]
        private AnimationTransition m_defaultTransitionIn;

        private float AdditiveWeightInternal { get; }
        private MoonAnimatorDefinition AnimatorDefinitionInternal { get; }

        public AnimationTransition GetTransition(IAnimation targetAnimation, float currentNormalizedTime)
        {
            return default;
        }

        /// <summary>
        /// Null when no animator definition is assigned, so callers must handle a missing rig.
        /// </summary>
        public GameObject Rig => AnimatorDefinition != null ? AnimatorDefinition.Rig : null;

        public MoonAnimatorLayerName Layer { get => m_layer; set => m_layer = value; }
        public float LayerBlendInDuration { get => m_layerBlendInDuration; set => m_layerBlendInDuration = value; }
        public float SimpleCrossFadeDuration { get => m_simpleCrossFadeDuration; set => m_simpleCrossFadeDuration = value; }
        public float LayerBlendOutDuration { get => m_layerBlendOutDuration; set => m_layerBlendOutDuration = value; }
        public float DefaultTransitionInDuration { get => m_defaultTransitionInDuration; set => m_defaultTransitionInDuration = value; }
        public AnimationPostprocessGroup[] DisabledPostprocessGroups { get => m_disabledPostprocessGroups; set => m_disabledPostprocessGroups = value; }
        public AnimationPostprocessGroupModifier[] PostprocessGroupModifiers { get => m_postprocessGroupModifiers; set => m_postprocessGroupModifiers = value; }
        public string Name => name;
        public bool UseDefaultTransitionIn => m_useDefaultTransitionIn;
        public AnimationTransition DefaultTransitionIn => m_defaultTransitionIn;

        /// <summary>
        /// Passes a default parameter set, so results are only meaningful for animations that do
        /// not depend on parameters.
        /// </summary>
        public float GetDuration()
        {
            return GetDuration(default);
        }

        /// <summary>
        /// Same default parameter set as the duration overload.
        /// </summary>
        public float GetFrameRate()
        {
            return GetFrameRate(default);
        }
    }
}
