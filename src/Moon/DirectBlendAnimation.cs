using System.Collections.Generic;
using Moon.AnimationSystem;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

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

			/// <summary>
			/// Valid when it has an animation that is valid itself.
			/// </summary>
			public bool IsValid => Animation != null && Animation.Unsafe_IsValidAndInitialized();

			/// <summary>
			/// The current weight: the value of Parameter in the parameter set the animation last
			/// collected its parameters into, or FixedWeight without a Parameter.
			/// </summary>
			public float Weight
			{
				get
				{
					if (Parameter == null)
						return FixedWeight;
					return m_parameterInstance.Value;
				}
			}

			/// <summary>
			/// Additive inputs lie on top of the others, so they take no part in sharing the weight
			/// among the inputs.
			/// </summary>
			public bool ExcludeFromAutoWeightCalculation => Additive;

			[System.NonSerialized]
			internal FloatAnimationParameter.Instance m_parameterInstance;
		}

		/// <summary>
		/// The default modifier: each input keeps its own Weight.
		/// </summary>
		public class InputWeightModifier : IAnimatorLayerModifier
		{
			private readonly DirectBlendAnimation m_animation;

			public InputWeightModifier(DirectBlendAnimation animation)
			{
				m_animation = animation;
			}

			public float GetModifiedInputWeight(AnimationLayerMixerPlayable mixer, int inputIndex)
			{
				return m_animation.inputs[inputIndex].Weight;
			}
		}

		/// <summary>
		/// A modifier driven by a position along the inputs, Value (0 to 1): with NormalizeWeights
		/// the blend gives weight only to the inputs next to it. A subclass decides the weight of
		/// each input.
		/// </summary>
		public abstract class ExclusiveModifier : IAnimatorLayerModifierScalar
		{
			public float Value { get; set; }

			public abstract float GetModifiedInputWeight(AnimationLayerMixerPlayable mixer, int inputIndex);
		}

		public Input[] Inputs;

		public float Speed;
		public bool SynchronizeTime;

		/// <summary>
		/// With an ExclusiveModifier, the weight goes only to the inputs next to its Value.
		/// </summary>
		public bool NormalizeWeights;

		/// <summary>
		/// Rescales the weights so they sum to the largest input weight.
		/// </summary>
		public bool Normalize;

		/// <summary>
		/// With NormalizeWeights, the inputs away from the modifier's Value keep their own weight
		/// instead of dropping to 0.
		/// </summary>
		public bool exithiButWeDoNothingOnTheCurrentElement;

		public int ValidInputCount => inputs.Count;

		/// <summary>
		/// The valid inputs, in the order of Inputs; each one feeds the mixer port of its index.
		/// Worked out from Inputs on first use and kept.
		/// </summary>
		public IReadOnlyList<Input> inputs
		{
			get
			{
				return m_validInputs ??= new List<Input>(System.Array.FindAll(Inputs, input => input.IsValid));
			}
		}

		[System.NonSerialized]
		private List<Input> m_validInputs;

		/// <summary>
		/// Decides the weight of each input; the InputWeightModifier unless another one is set.
		/// </summary>
		public IAnimatorLayerModifier _modifier
		{
			get
			{
				if (m_modifier == null)
					m_modifier = new InputWeightModifier(this);
				return m_modifier;
			}
			set
			{
				m_modifier = value;
			}
		}

		[System.NonSerialized]
		private IAnimatorLayerModifier m_modifier;

		/// <summary>
		/// The duration of one cycle of the blend. It is worked out from the inputs when the blend
		/// is prepared for an animator, and its instances may set it from their weighted inputs.
		/// </summary>
		public float Duration
		{
			get
			{
				return m_duration;
			}
			set
			{
				m_duration = value;
			}
		}

		[System.NonSerialized]
		private float m_duration;

		[System.NonSerialized]
		private AnimationParameterSet m_parameterSet;

		public override int BlendTreeSize => ValidInputCount;
		public override AnimationType Type => AnimationType.DirectBlend;

		/// <summary>
		/// Valid when it has at least one valid input.
		/// </summary>
		public override bool Unsafe_IsValidAndInitialized()
		{
			return base.Unsafe_IsValidAndInitialized() && ValidInputCount > 0;
		}

		/// <summary>
		/// Sets each port of the mixer up for its input: additive inputs add on top of the ports
		/// below them, and an input's Mask limits it to the bones it lets through. The duration is
		/// worked out again from the inputs.
		/// </summary>
		public void DoPrepareForAnimator(AnimationLayerMixerPlayable mixer)
		{
			for (var i = 0; i < ValidInputCount; i++)
			{
				var input = inputs[i];
				mixer.SetLayerAdditive((uint)i, input.Additive);
				mixer.SetLayerMaskFromAvatarMask((uint)i, input.Mask);
			}

			Duration = GetDuration(m_parameterSet);
		}

		/// <summary>
		/// Infinite only when every input is infinite duration.
		/// </summary>
		public override bool IsInfiniteDuration()
		{
			foreach (var input in inputs)
			{
				if (!input.Animation.IsInfiniteDuration())
					return false;
			}
			return true;
		}

		/// <summary>
		/// Loops only when every input loops.
		/// </summary>
		public override bool IsLooping()
		{
			foreach (var input in inputs)
			{
				if (!input.Animation.IsLooping())
					return false;
			}
			return true;
		}

		/// <summary>
		/// Adds the inputs' weight parameters and the inputs' own parameters to the set, and
		/// weights the inputs by their parameters' values in this set from now on.
		/// </summary>
		public override void CollectParameters(AnimationParameterSet parameterSet)
		{
			m_parameterSet = parameterSet;

			foreach (var input in inputs)
			{
				input.m_parameterInstance = input.Parameter != null ? parameterSet.GetOrAddParameterInstance(input.Parameter) : null;
				input.Animation.CollectParameters(parameterSet);
			}
		}

		/// <summary>
		/// The longest duration among the inputs that are not infinite; Math.MaxValue_Float when
		/// every input is infinite.
		/// </summary>
		public override float GetDuration(AnimationParameterSet parameterSet)
		{
			if (IsInfiniteDuration())
				return Math.MaxValue_Float;

			var duration = 0f;
			foreach (var input in inputs)
			{
				if (!input.Animation.IsInfiniteDuration())
					duration = Math.Max(duration, input.Animation.GetDuration(parameterSet));
			}
			return duration;
		}

		/// <summary>
		/// The highest frame rate of the inputs.
		/// </summary>
		public override float GetFrameRate(AnimationParameterSet parameterSet)
		{
			var frameRate = 0f;
			foreach (var input in inputs)
				frameRate = Math.Max(frameRate, input.Animation.GetFrameRate(parameterSet));
			return frameRate;
		}

		public override void PrepareRootMotionEvaluation()
		{
			foreach (var input in inputs)
				input.Animation.PrepareRootMotionEvaluation();
		}

		/// <summary>
		/// The weighted average of the root motion of the inputs that are not additive, by their
		/// current Weight; the first such input's root motion when none has weight.
		/// </summary>
		public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			var sample = new RootMotionSample { Position = Vector3.zero, Rotation = Quaternion.identity };
			var weightSum = 0f;
			var first = true;

			foreach (var input in inputs)
			{
				if (input.Additive)
					continue;

				var inputSample = input.Animation.EvaluateRootMotion(time, parameterSet);
				var weight = Math.Max(0f, input.Weight);
				if (first)
				{
					sample = inputSample;
					first = false;
				}
				else if (weight > 0f)
				{
					sample = RootMotionSample.Lerp(sample, inputSample, weight / (weightSum + weight));
				}
				weightSum += weight;
			}

			return sample;
		}
	}
}
