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
			public FloatAnimationParameter HackGetParam => m_parameter;
			public FloatAnimationParameter Parameter => m_parameter;

			private FloatAnimationParameter m_parameter;
			private float m_targetValue;
			private float m_currentValue;
			private bool m_previewMode;

			public float TargetValue
			{
				get
				{
					return m_targetValue;
				}

				// AggressiveInlining is only a hint to the compiler and runtime.
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set
				{
					m_targetValue = value;
				}
			}

			public float CurrentValue => m_currentValue;

			/// <summary>
			/// The current, eased value; setting it moves the current value only.
			/// </summary>
			public float Value { get => m_currentValue; set => m_currentValue = value; }

			/// <summary>
			/// The current value mapped from MinValue..MaxValue to 0..1.
			/// </summary>
			public float NormalizedValue => Mathf.InverseLerp(m_parameter.MinValue, m_parameter.MaxValue, m_currentValue);

			/// <summary>
			/// The playback speed the blend driven by this parameter reports back for its inputs.
			/// </summary>
			public float ValueSpeed { get; set; }

			public override bool PreviewMode
			{
				get
				{
					return m_previewMode;
				}

				set
				{
					m_previewMode = value;
				}
			}

			private float m_currentVelocity;

			public void SetValueNoBlend(float value)
			{
				m_targetValue = value;
				m_currentValue = value;
				m_currentVelocity = 0f;
			}

			/// <summary>
			/// Pins the parameter to the value unless it already holds it.
			/// </summary>
			public void SetValueIfNecessary(float value)
			{
				if (m_targetValue != value || m_currentValue != value)
					SetValueNoBlend(value);
			}

			public Instance(FloatAnimationParameter parameter)
			{
				m_parameter = parameter;
				m_targetValue = parameter.DefaultValue;
				m_currentValue = parameter.DefaultValue;
			}

			/// <summary>
			/// Eases the current value toward the target over SmoothTime; an Angular parameter takes
			/// the shorter way round in degrees.
			/// </summary>
			public override void Update(float dt)
			{
				if (m_parameter.Angular)
					m_currentValue = Mathf.SmoothDampAngle(m_currentValue, m_targetValue, ref m_currentVelocity, m_parameter.SmoothTime, Mathf.Infinity, dt);
				else
					m_currentValue = Mathf.SmoothDamp(m_currentValue, m_targetValue, ref m_currentVelocity, m_parameter.SmoothTime, Mathf.Infinity, dt);
			}
		}
	}
}
