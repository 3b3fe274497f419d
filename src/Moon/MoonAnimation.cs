/*
 * Base asset type for animations driven by MoonAnimator: subclasses supply the kind, duration,
 * frame rate, looping and root motion, while this class stores the layer, blend and transition
 * settings they share. GetTransition chooses how to leave this animation for another, falling back
 * to the target's default transition in. Do_EvaluateRootMotion turns a normalized time into
 * seconds and runs the subclass's preparation before each evaluation. Setting Vector or Float
 * stores the value and then passes it, wrapped in a lazily created parameter asset, to a single
 * hook installed through SetOnVectorSet or SetOnFloatSet.
 */
using System;
using Moon;
using Moon.AnimationSystem;
using Moon.Debugging;
using UnityEngine;
using UnityEngine.Playables;

namespace Moon
{
    [Serializable]
    public abstract class MoonAnimation : ScriptableObject, IAnimation
    {
        /// <summary>
        /// A root pose: the position and rotation of the root at one time.
        /// </summary>
        public struct RootMotionSample
        {
            public Vector3 Position;
            public Quaternion Rotation;

            /// <summary>
            /// Blends both parts by t, and Unity's Lerp clamps t to 0..1: for positions (0,0,0) and
            /// (4,0,0), a t of 0.25 gives (1,0,0) and a t of 2 gives (4,0,0).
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
            // The type comes first, then the asset name, separated by one space.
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
        /// Values saved under the older field name still load into this field.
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

        [SerializeField]
        private bool m_omitFirstFrame;

        private float AdditiveWeightInternal => AdditiveWeightMultiplier;
        private MoonAnimatorDefinition AnimatorDefinitionInternal => AnimatorDefinition;

        /// <summary>
        /// The interface members read the public fields through the private properties above.
        /// </summary>
        float IAnimation.AdditiveWeightMultiplier => AdditiveWeightInternal;
        MoonAnimatorDefinition IAnimation.AnimatorDefinition => AnimatorDefinitionInternal;

        /// <summary>
        /// Unity's instance id, which is unique among loaded objects.
        /// </summary>
        public int Id => GetInstanceID();
        public bool OmitFirstFrame => m_omitFirstFrame;

        /// <summary>
        /// Defaults for kinds that don't override them: normal speed, and a start at the beginning.
        /// </summary>
        public virtual float GetSpeed(AnimationParameterSet parameterSet) => 1f;
        public virtual float GetStartTime(AnimationParameterSet parameterSet) => 0f;

        /// <summary>
        /// False once the asset is destroyed; kinds with required data check it too.
        /// </summary>
        public virtual bool Unsafe_IsValidAndInitialized() => this != null;

        public MoonAnimator.AnimationInstance CreateInstance(PlayableGraph graph, float StartTime, MoonAnimator animator)
        {
            return MoonAnimator.AnimationInstance.Create(this, graph, StartTime, animator);
        }

        /// <summary>
        /// The root motion at a normalized time of the animation, also handed out as position and
        /// rotation.
        /// </summary>
        public RootMotionSample Do_EvaluateRootMotion(float normalizedTime, AnimationParameterSet parameterSet, out Vector3 position, out Quaternion rotation)
        {
            // Runs on every call, so each evaluation sees freshly prepared state from the
            // subclass.
            PrepareRootMotionEvaluation();
            // Normalized time is scaled, not clamped: with a 2 s duration, 0.5 evaluates at 1 s
            // and 1.5 at 3 s.
            var sample = EvaluateRootMotion(normalizedTime * GetDuration(parameterSet), parameterSet);
            position = sample.Position;
            rotation = sample.Rotation;
            return sample;
        }

        /// <summary>
        /// The first of Transitions to the target whose exit range holds the time, or one with no
        /// exit range; without one, the target's default transition in when it uses it.
        /// </summary>
        public AnimationTransition GetTransition(IAnimation targetAnimation, float currentNormalizedTime)
        {
            // A null Transitions goes straight to the fallback. The target is matched by
            // reference, the first match in array order wins, and the exit range bounds are
            // inclusive: a range of 0.4 to 0.6 accepts 0.6 but not 0.61.
            if (Transitions != null)
                foreach (var transition in Transitions)
                    if (transition.TargetAnimation == (object)targetAnimation && (!transition.HasExitRange
                        || (currentNormalizedTime >= transition.ExitRangeBegin && currentNormalizedTime <= transition.ExitRangeEnd)))
                        return transition;

            // Null when no listed transition fits and the target doesn't use its default.
            return targetAnimation.UseDefaultTransitionIn ? targetAnimation.DefaultTransitionIn : null;
        }

        /// <summary>
        /// Single hooks: each setter call replaces the previous one, and passing null removes it.
        /// </summary>
        private Action<VectorAnimationParameter, Vector3> m_onVectorSet;
        private Action<FloatAnimationParameter, float> m_onFloatSet;

        private Vector3 m_vector;
        private float m_float;
        /// <summary>
        /// Created on the first set and then reused, so every hook call gets the same parameter
        /// object.
        /// </summary>
        private VectorAnimationParameter m_vectorParameter;
        private FloatAnimationParameter m_floatParameter;

        /// <summary>
        /// The vector and float values the animation is driven with. Setting one hands it to the
        /// hook with a parameter whose IAnimation is this animation.
        /// </summary>
        public Vector3 Vector
        {
            get => m_vector;
            set
            {
                // Stored before the hook runs, so a hook that reads Vector sees the new value.
                m_vector = value;
                (m_vectorParameter ??= CreateInstance<VectorAnimationParameter>()).IAnimation = this;
                m_onVectorSet?.Invoke(m_vectorParameter, value);
            }
        }

        public float Float
        {
            get => m_float;
            set
            {
                m_float = value;
                (m_floatParameter ??= CreateInstance<FloatAnimationParameter>()).IAnimation = this;
                m_onFloatSet?.Invoke(m_floatParameter, value);
            }
        }

        public void SetOnVectorSet(Action<VectorAnimationParameter, Vector3> onVectorSet) => m_onVectorSet = onVectorSet;
        public void SetOnFloatSet(Action<FloatAnimationParameter, float> onFloatSet) => m_onFloatSet = onFloatSet;

        /// <summary>
        /// Null when no definition is assigned.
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
        /// Evaluates with the default AnimationParameterSet value, for callers that have no
        /// parameters.
        /// </summary>
        public float GetDuration()
        {
            return GetDuration(default);
        }

        public float GetFrameRate()
        {
            return GetFrameRate(default);
        }
    }
}
