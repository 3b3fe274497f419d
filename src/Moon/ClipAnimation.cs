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
			RefreshRootMotionData();
		}

		/// <summary>
		/// The root motion curves at time (a looping clip wraps it by its length); no motion
		/// without curves.
		/// </summary>
		public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			var duration = GetDuration(parameterSet);
			if (IsLooping() && duration > 0f)
				time = Mathf.Repeat(time, duration);

			return new RootMotionSample
			{
				Position = RootMotionPositionCurves != null ? RootMotionPositionCurves.SampleRootMotionData(time) : Vector3.zero,
				Rotation = RootMotionRotationCurves != null ? RootMotionRotationCurves.SampleRootMotionRotationData(time) : Quaternion.identity,
			};
		}

		/// <summary>
		/// Curves marked dirty store their initial world pose again from their start, the pose
		/// local-space extraction measures from; the position is measured in the rotation's frame.
		/// </summary>
		public void RefreshRootMotionData()
		{
			if (RootMotionRotationCurves is { IsDirty: true } rotation)
			{
				rotation.InitialWorldRotation = Quaternion.identity;
				rotation.InitialWorldRotation = rotation.SampleRootMotionRotationData(0f);
				rotation.IsDirty = false;
			}

			if (RootMotionPositionCurves is { IsDirty: true } position)
			{
				position.InitialWorldPosition = Vector3.zero;
				position.InitialWorldRotation = Quaternion.identity;
				position.InitialWorldPosition = position.SampleRootMotionData(0f);
				position.InitialWorldRotation = RootMotionRotationCurves?.InitialWorldRotation ?? Quaternion.identity;
				position.IsDirty = false;
			}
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

			/// <summary>
			/// New data is dirty, so its first evaluation stores its initial pose.
			/// </summary>
			private bool m_isDirty = true;
			public bool IsDirty { get => m_isDirty; set => m_isDirty = value; }

			/// <summary>
			/// X, Y and Z at time (0 without a curve); in local space, measured from the initial
			/// world position in the frame of the initial world rotation.
			/// </summary>
			public Vector3 SampleRootMotionData(float time)
			{
				var position = new Vector3(Evaluate(XCurve, time, 0f), Evaluate(YCurve, time, 0f), Evaluate(ZCurve, time, 0f));
				return ExtractAsLocalSpace ? Quaternion.Inverse(InitialWorldRotation) * (position - InitialWorldPosition) : position;
			}

			/// <summary>
			/// The rotation X, Y, Z and W make at time (W 1 without a curve); in local space,
			/// relative to the initial world rotation.
			/// </summary>
			public Quaternion SampleRootMotionRotationData(float time)
			{
				var rotation = new Quaternion(Evaluate(XCurve, time, 0f), Evaluate(YCurve, time, 0f), Evaluate(ZCurve, time, 0f), Evaluate(WCurve, time, 1f)).normalized;
				return ExtractAsLocalSpace ? Quaternion.Inverse(InitialWorldRotation) * rotation : rotation;
			}

			private static float Evaluate(AnimationCurve curve, float time, float fallback)
			{
				return curve != null && curve.length > 0 ? curve.Evaluate(time) : fallback;
			}

			/// <summary>
			/// Both missing, or the same keys in the same order, read by index so that no key
			/// array is allocated.
			/// </summary>
			private bool CurvesEquals(AnimationCurve curveA, AnimationCurve curveB)
			{
				if (curveA == null || curveB == null)
					return curveA == curveB;
				if (curveA.length != curveB.length)
					return false;
				for (var i = 0; i < curveA.length; i++)
					if (!KeyEqualsNonAlloc(curveA[i], curveB[i]))
						return false;
				return true;
			}

			private bool KeyEqualsNonAlloc(Keyframe keyA, Keyframe keyB)
			{
				return keyA.time == keyB.time && keyA.value == keyB.value
					&& keyA.inTangent == keyB.inTangent && keyA.outTangent == keyB.outTangent;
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
