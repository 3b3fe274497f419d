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
        private LayeredAnimation.Input[] m_validInputs;
        public override AnimationType Type { get; }
        /// <summary>
        /// Size of the blend tree needed to blend the inputs.
        /// </summary>
        public override int BlendTreeSize { get; }
        public int ValidInputCount { get; }
        public LayeredAnimation.Input[] ValidInputs { get; }
        
        /// <summary>
        /// Infinite only when every input is infinite duration.
        /// </summary>
        public override bool IsInfiniteDuration() {
            return default(bool);
        }
        
        /// <summary>
        /// Loops only when every input loops.
        /// </summary>
        public override bool IsLooping() {
            return default(bool);
        }
        
        public override void CollectParameters(AnimationParameterSet parameterSet) {
        }
        
        public override float GetFrameRate(AnimationParameterSet parameterSet) {
            return default;
        }
        
        public override float GetDuration(AnimationParameterSet parameterSet) {
            return default;
        }
        
        /// <summary>
        /// Must run before EvaluateRootMotion so inputs are ready to sample.
        /// </summary>
        public override void PrepareRootMotionEvaluation() {
        }
        
        /// <summary>
        /// Samples root motion at the given time using the parameter set.
        /// </summary>
        public override MoonAnimation.RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet) {
            return default(MoonAnimation.RootMotionSample);
        }
        
        /// <summary>
        /// With no valid inputs the result depends on how the check treats an empty set.
        /// </summary>
        private bool AllInputsAreInfiniteDuration() {
            return default(bool);
        }
        
        private bool AllInputsAreLooping() {
            return default(bool);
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
            public bool IsValid { get; }
        }
    }
}
