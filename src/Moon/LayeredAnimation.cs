namespace Moon
{
    using System;
    using UnityEngine;
    
    [Serializable]
    public class LayeredAnimation : MoonAnimation
    {
        /// <summary>
        /// Authored inputs may include invalid entries; only valid ones are used.
        /// </summary>
        public LayeredAnimation.Input[] Inputs;
        /// <summary>
        /// Filtered copy of Inputs holding only entries whose IsValid is true.
        /// </summary>
        [NonSerialized]
        private LayeredAnimation.Input[] m_validInputs;
        /// <summary>
        /// One layer definition per valid input (its blend mode and mask), in the order of
        /// ValidInputs; each input's layerIndex points into it.
        /// </summary>
        [NonSerialized]
        private MoonAnimatorLayerDefinition[] m_layerDefinitions;
        public override AnimationType Type => AnimationType.Layered;
        /// <summary>
        /// Size of the blend tree needed to blend the inputs.
        /// </summary>
        public override int BlendTreeSize => ValidInputCount;
        public int ValidInputCount => ValidInputs.Length;
        /// <summary>
        /// Worked out from Inputs on first use and kept.
        /// </summary>
        public LayeredAnimation.Input[] ValidInputs {
            get {
                if (m_validInputs == null) {
                    RecalculateValidInputs();
                }
                return m_validInputs;
            }
        }
        public MoonAnimatorLayerDefinition[] layerDefinitions {
            get {
                if (m_validInputs == null) {
                    RecalculateValidInputs();
                }
                return m_layerDefinitions;
            }
        }
        
        private void RecalculateValidInputs() {
            m_validInputs = System.Array.FindAll(Inputs ?? new LayeredAnimation.Input[0], input => input != null && input.IsValid);
            m_layerDefinitions = new MoonAnimatorLayerDefinition[m_validInputs.Length];
            for (var i = 0; i < m_validInputs.Length; i++) {
                m_validInputs[i].layerIndex = i;
                m_layerDefinitions[i] = new MoonAnimatorLayerDefinition {
                    BlendMode = m_validInputs[i].BlendMode,
                    Mask = m_validInputs[i].Mask
                };
            }
        }
        
        /// <summary>
        /// Valid when it has at least one valid input.
        /// </summary>
        public override bool Unsafe_IsValidAndInitialized() {
            return base.Unsafe_IsValidAndInitialized() && ValidInputCount > 0;
        }
        
        /// <summary>
        /// Infinite only when every input is infinite duration.
        /// </summary>
        public override bool IsInfiniteDuration() {
            return AllInputsAreInfiniteDuration();
        }
        
        /// <summary>
        /// Loops only when every input loops.
        /// </summary>
        public override bool IsLooping() {
            return AllInputsAreLooping();
        }
        
        /// <summary>
        /// Collects the parameters of every valid input.
        /// </summary>
        public override void CollectParameters(AnimationParameterSet parameterSet) {
            foreach (var input in ValidInputs) {
                input.Animation.CollectParameters(parameterSet);
            }
        }
        
        /// <summary>
        /// The highest frame rate of the inputs, 0 without inputs.
        /// </summary>
        public override float GetFrameRate(AnimationParameterSet parameterSet) {
            var frameRate = 0f;
            foreach (var input in ValidInputs) {
                frameRate = Math.Max(frameRate, input.Animation.GetFrameRate(parameterSet));
            }
            return frameRate;
        }
        
        /// <summary>
        /// The longest duration among the inputs that are not infinite; Math.MaxValue_Float when
        /// every input is infinite, 0 without inputs.
        /// </summary>
        public override float GetDuration(AnimationParameterSet parameterSet) {
            if (ValidInputCount == 0) {
                return 0f;
            }
            if (AllInputsAreInfiniteDuration()) {
                return Math.MaxValue_Float;
            }
            var duration = 0f;
            foreach (var input in ValidInputs) {
                if (!input.Animation.IsInfiniteDuration()) {
                    duration = Math.Max(duration, input.Animation.GetDuration(parameterSet));
                }
            }
            return duration;
        }
        
        /// <summary>
        /// Must run before EvaluateRootMotion so inputs are ready to sample.
        /// </summary>
        public override void PrepareRootMotionEvaluation() {
            foreach (var input in ValidInputs) {
                input.Animation.PrepareRootMotionEvaluation();
            }
        }
        
        /// <summary>
        /// Samples root motion at the given time using the parameter set. The root motion is the
        /// base layer's, the first valid input's; the layers above it pose the body on top.
        /// </summary>
        public override MoonAnimation.RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet) {
            if (ValidInputCount == 0) {
                return new MoonAnimation.RootMotionSample { Position = Vector3.zero, Rotation = Quaternion.identity };
            }
            return ValidInputs[0].Animation.EvaluateRootMotion(time, parameterSet);
        }
        
        /// <summary>
        /// With no valid inputs the result depends on how the check treats an empty set.
        /// </summary>
        private bool AllInputsAreInfiniteDuration() {
            foreach (var input in ValidInputs) {
                if (!input.Animation.IsInfiniteDuration()) {
                    return false;
                }
            }
            return true;
        }
        
        private bool AllInputsAreLooping() {
            foreach (var input in ValidInputs) {
                if (!input.Animation.IsLooping()) {
                    return false;
                }
            }
            return true;
        }
        
        public LayeredAnimation() {
        }
        
        [Serializable]
        public class Input
        {
            public MoonAnimation Animation;
            /// <summary>
            /// Mode used to blend this input with the ones below it.
            /// </summary>
            public MoonAnimatorLayerBlendingMode BlendMode;
            /// <summary>
            /// Restricts the input's effect to the bones the mask allows.
            /// </summary>
            public AvatarMask Mask;
            /// <summary>
            /// Valid when it has an animation that is valid itself.
            /// </summary>
            public bool IsValid => Animation != null && Animation.Unsafe_IsValidAndInitialized();
            /// <summary>
            /// Every layer plays at full weight; its mask and blend mode shape its effect.
            /// </summary>
            public float weight => 1f;
            /// <summary>
            /// Index of this input's definition in layerDefinitions, set when the valid inputs are
            /// worked out.
            /// </summary>
            [NonSerialized]
            public int layerIndex;
            /// <summary>
            /// An additive layer adds its difference from the bind pose to the layers below it.
            /// </summary>
            public bool usePoseDifferenceAsAdditive => BlendMode == MoonAnimatorLayerBlendingMode.Additive;
        }
    }
}
