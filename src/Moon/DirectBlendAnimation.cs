using Moon.AnimationSystem;
using UnityEngine;

namespace Moon
{
	[System.Serializable]
	public class DirectBlendAnimation : MoonAnimation
	{
		/// <summary>
		/// One blended source. The description weights it by its Parameter or by FixedWeight.
		/// </summary>
		[System.Serializable]
		public class Input
		{
			public FloatAnimationParameter Parameter;
			public float FixedWeight;
			public MoonAnimation Animation;
			/// <summary>
			/// An additive input is applied on top of the others, not blended in place of them.
			/// </summary>
			public bool Additive;
			/// <summary>
			/// An AvatarMask restricts this input to the bones it enables.
			/// </summary>
			public AvatarMask Mask;

			public bool IsValid { get; }
		}

		public Input[] Inputs;

		public float Speed;
		public bool SynchronizeTime;
		public int ValidInputCount { get; }

		public override int BlendTreeSize { get; }
		public override AnimationType Type { get; }

		public override bool IsInfiniteDuration()
		{
			return false;
		}

		public override bool IsLooping()
		{
			return false;
		}

		public override void CollectParameters(AnimationParameterSet parameterSet)
		{
		}

		public override float GetDuration(AnimationParameterSet parameterSet)
		{
			return 0;
		}

		public override float GetFrameRate(AnimationParameterSet parameterSet)
		{
			return 0;
		}

		public override void PrepareRootMotionEvaluation()
		{
		}

		public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			return default;
		}
	}
}
