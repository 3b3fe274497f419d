using System.Runtime.CompilerServices;
using Moon.AnimationSystem;
using UnityEngine;

namespace Moon
{
	/// <summary>
	/// This adds an entry under this path to Unity's Assets &gt; Create menu, so each parameter is
	/// its own asset.
	/// </summary>
	[CreateAssetMenu(menuName = "MoonAnimation/Parameters/Float")]
	[System.Serializable]
	public class FloatAnimationParameter : AnimationParameter
	{
		public float MinValue;
		public float MaxValue;
		public float DefaultValue;
		public float SmoothTime;
		public bool Angular;

		/// <summary>
		/// The `new` keyword hides the base nested Instance, so code typed against
		/// AnimationParameter.Instance sees the base type, not this one.
		/// </summary>
		new public class Instance : AnimationParameter.Instance
		{
			public FloatAnimationParameter HackGetParam { get; }

			private FloatAnimationParameter m_parameter;
			private float m_targetValue;
			private float m_currentValue;
			private bool m_previewMode;

			public float TargetValue
			{
				get
				{
					return default;
				}

				// AggressiveInlining is only a hint to the compiler and runtime.
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set
				{
				}
			}

			public float CurrentValue { get; }

			public override bool PreviewMode
			{
				get
				{
					return default;
				}

				set
				{
				}
			}

			private float m_currentVelocity;

			public void SetValueNoBlend(float value)
			{
			}

			public Instance(FloatAnimationParameter parameter)
			{
			}

			public override void Update(float dt)
			{
			}
		}
	}
}
