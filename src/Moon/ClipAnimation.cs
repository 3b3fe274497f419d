using Moon.AnimationSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace Moon
{
	[System.Serializable]
	public class ClipAnimation : MoonAnimation
	{
		public override AnimationType Type { get; }

		private const float c_default_Missing_Clip_Duration = 10.0f;
		private const float c_default_Frame_Rate = 60.0f;

		public AnimationClip Clip;
		public bool KeepLastFrame;

		/// <summary>
		/// Each event carries its own Time on the clip.
		/// </summary>
		public EventMetadata[] Events;

		/// <summary>
		/// Each sound event carries its own Time, and FoleyType picks its foley category.
		/// </summary>
		public WwiseEventMetadata[] WwiseEvents;
		
		public RootMotionData RootMotionPositionCurves;
		public RootMotionData RootMotionRotationCurves;

		/// <summary>
		/// Range only limits the inspector slider. Values set from code or data are not clamped by
		/// it.
		/// </summary>
		[Range(0.1f, 10f)]
		public float Speed = 1f;

		public override int BlendTreeSize => 1;
		public float ClampedSpeed => Mathf.Clamp(Speed, 0.1f, 10f);

		public override float GetSpeed(AnimationParameterSet parameterSet) => ClampedSpeed;


		public override void CollectParameters(AnimationParameterSet parameterSet)
		{
		}

		public override float GetDuration(AnimationParameterSet parameterSet)
		{
			return Clip != null ? Clip.length : c_default_Missing_Clip_Duration;
		}

		public override float GetFrameRate(AnimationParameterSet parameterSet)
		{
			return Clip != null ? Clip.frameRate : c_default_Frame_Rate;
		}

		public override bool IsInfiniteDuration()
		{
			return false;
		}

		public override bool IsLooping()
		{
			return Clip != null && Clip.isLooping;
		}

		public override void PrepareRootMotionEvaluation()
		{
		}

		public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			return default;
		}

		public void RefreshRootMotionData()
		{
		}

		[System.Serializable]
		public class WwiseEventMetadata
		{
			public Moon.Wwise.MoonWwiseTypes.EventReference WwiseEvent;

			/// <summary>
			/// FormerlySerializedAs lets assets saved under the old field name WwiseFootSwitch
			/// still load into WwiseSwitch. Removing it would silently drop those stored switches.
			/// </summary>
			[FormerlySerializedAs("WwiseFootSwitch")]
			public Moon.Wwise.MoonWwiseTypes.SwitchReference WwiseSwitch;

			public FoleyType FoleyType;
			public bool EventPlayed;
			public float Time;
		}

		[System.Serializable]
		public class EventMetadata
		{
			public MoonAnimationEvent Event;
			public string Type;
			public float Time;
		}

		[System.Serializable]
		public class RootMotionData
		{
			/// <summary>
			/// The initial world pose is stored with the curves.
			/// </summary>
			public Quaternion InitialWorldRotation;
			public Vector3 InitialWorldPosition;
			
			public bool ExtractAsLocalSpace;

			public AnimationCurve XCurve;
			public AnimationCurve YCurve;
			public AnimationCurve ZCurve;
			public AnimationCurve WCurve;

			private bool m_isDirty;
			public bool IsDirty { get; set; }

			public Vector3 SampleRootMotionData(float time)
			{
				return default;
			}

			public Quaternion SampleRootMotionRotationData(float time)
			{
				return default;
			}

			private bool CurvesEquals(AnimationCurve curveA, AnimationCurve curveB)
			{
				return default;
			}

			private bool KeyEqualsNonAlloc(Keyframe keyA, Keyframe keyB)
			{
				return default;
			}
		}

		/// <summary>
		/// Unity serializes these values as their numbers, so renumbering an entry changes the
		/// meaning of every saved asset that uses it.
		/// </summary>
		[System.Serializable]
		public enum FoleyType
		{
			Foot = 0,
			Body = 1,
			Pants = 2,
			Helmet = 3,
			/// <summary>
			/// Other is pinned at 99, apart from the dense values, so new categories can be added
			/// below it without shifting it.
			/// </summary>
			Other = 99,
		}
	}
}
