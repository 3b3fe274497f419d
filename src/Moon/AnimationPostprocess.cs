using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moon
{
	public abstract class AnimationPostprocess : MonoBehaviour, IUpdateHandler, IUpdateHandlerBase
	{
		/// <summary>
		/// Returns the enum's default value, the one backed by 0, and cannot be overridden.
		/// </summary>
		public UpdateType UpdateType
		{
			get
			{
				return default(UpdateType);
			}
		}

		/// <summary>
		/// False unless a subclass overrides it.
		/// </summary>
		public virtual bool RequiresOnUpdate
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// False unless a subclass overrides it.
		/// </summary>
		public virtual bool IsActive
		{
			get
			{
				return false;
			}
		}

		public GameObject AnimatedObject
		{
			get
			{
				return null;
			}
		}

		public virtual void OnUpdate(float deltaTime)
		{
		}

		/// <summary>
		/// Returns 0 unless a subclass overrides it.
		/// </summary>
		public virtual float TotalWeight
		{
			get
			{
				return 0f;
			}
		}

		/// <summary>
		/// Not virtual, so subclasses cannot change it; it returns false here.
		/// </summary>
		public bool IsPlaying
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// False unless a subclass overrides it.
		/// </summary>
		public virtual bool HasFinished
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Every subclass must supply this; AnimationRetargeting returns 0.
		/// </summary>
		public abstract int Order { get; }

		public virtual void OnEnable()
		{
		}

		public void OnDisable()
		{
		}

		public virtual void OnAddedToAnimator(MoonAnimator animator)
		{
		}

		public virtual void OnRemovedFromAnimator(MoonAnimator animator)
		{
		}

		public virtual void OnActivated()
		{
		}

		public virtual void OnDeactivated()
		{
		}

		public virtual void InitializeForEditorPreview()
		{
		}

		/// <summary>
		/// Every subclass must implement this; it receives the frame's delta time.
		/// </summary>
		public abstract void Process(float deltaTime);

		public void AfterProcess()
		{
		}

		public void SetVolitileWeightMultiplier(float weightMultiplier)
		{
		}

		public virtual void OnSceneGui()
		{
		}

		/// <summary>
		/// Inspector limits this to 0..1; values set from code are not clamped by the attribute.
		/// </summary>
		[Range(0f, 1f)]
		[Header("Common")]
		public float Weight;

		public FloatAnimationParameter WeightParameter;

		public GameObject AutoAddTarget;

		public AnimationPostprocessGroup Group;

		public AnimationPostprocessGroup SubGroup;

		/// <summary>
		/// Kept apart from Weight so a per-frame multiplier can be set through
		/// SetVolitileWeightMultiplier without changing the serialized value.
		/// </summary>
		private float m_volitileWeightMultiplier;

		protected MoonAnimator m_moonAnimator;

		/// <summary>
		/// Not serialized, so this flag is never saved with the component and reads false on every
		/// fresh instance.
		/// </summary>
		[NonSerialized]
		private bool m_registeredToMoonDriver;
	}

	public class AnimationPostprocessGroupManager
	{
		/// <summary>
		/// Returns 0 for any group, including one that was never enabled.
		/// </summary>
		public float GetGroupWeight(AnimationPostprocessGroup group)
		{
			return 0f;
		}

		public void DisableGroup(AnimationPostprocessGroup group)
		{
		}

		public void DisableGroup(AnimationPostprocessGroup group, float blendOutTime)
		{
		}

		public void EnableGroup(AnimationPostprocessGroup group)
		{
		}

		public void EnableGroup(AnimationPostprocessGroup group, float blendInTime)
		{
		}

		public void Update(float deltaTime)
		{
		}

		public string GetInfo()
		{
			return null;
		}

		/// <summary>
		/// Keyed by group, so each group maps to a single state.
		/// </summary>
		private Dictionary<AnimationPostprocessGroup, AnimationPostprocessGroupManager.GroupState> m_groupStates;

		private List<AnimationPostprocessGroupManager.GroupState> m_groupList;

		private class GroupState
		{
			public float Weight
			{
				get
				{
					return 0f;
				}
			}

			public void Enable()
			{
			}

			public void Disable()
			{
			}

			public void Enable(float blendInTime)
			{
			}

			public void Disable(float blendOutTime)
			{
			}

			public void Update(float deltaTime)
			{
			}

			private AnimationPostprocessGroup m_group;

			/// <summary>
			/// Kept as a count, not a flag, so several disable requests can be recorded for one
			/// group.
			/// </summary>
			private int m_disableCounter;

			private float m_currentWeight;

			private float m_velocity;

			private float m_currentSmoothTime;
		}
	}

	public class AnimationRetargeting : AnimationPostprocess
	{
		public override int Order
		{
			get
			{
				return 0;
			}
		}

		private void Awake()
		{
		}

		public override void Process(float deltaTime)
		{
		}

		public AnimationRetargeting()
		{
		}

		public Transform Source;

		public Transform Self;

		public bool ApplyToSource;

		public bool DoPosition;

		public bool DoRotation;

		public Vector3 GlobalPositionMultiplier;

		public AnimationRetargeting.BoneRetargetingData[] RetargetingData;

		/// <summary>
		/// Serializable so the per-bone array can be saved with the component.
		/// </summary>
		[Serializable]
		public struct BoneRetargetingData
		{
			/// <summary>
			/// Assigning default first clears every field, Enabled included, so the arguments are
			/// not stored and Enabled starts false.
			/// </summary>
			public BoneRetargetingData(Transform transform, Vector3 localPosDiff, Vector3 localRotDiff)
			{
				this = default(BoneRetargetingData);
			}

			public Transform Transform;

			public Vector3 LocalPosDiff;

			public Vector3 LocalRotDiff;

			public bool Enabled;
		}
	}

	[Serializable]
	public class Blend2DTriangleState
	{
		public override string ToString()
		{
			return null;
		}

		public int Hash;

		public int Id;

		public Blend2DVertexState[] Vertices;

		public Blend2DSegmentState[] Segments;

		public int Label;

		/// <summary>
		/// Stored as double to match the double precision of Triangle.NET geometry.
		/// </summary>
		public double Area;
	}

	[Serializable]
	public class Blend2DSegmentState
	{
		public override string ToString()
		{
			return null;
		}

		public int Hash;

		public Blend2DVertexState[] Vertices;
	}

	/// <summary>
	/// Adds a typed payload to a Triangle.NET vertex; Data returns default(T) here.
	/// </summary>
	public class Blend2DVertex<T> : TriangleNet.Geometry.Vertex
	{
		public T Data
		{
			get
			{
				return default(T);
			}
		}

		internal T m_data;
	}

	[Serializable]
	public class BlendAnimation : MoonAnimation
	{
		public override AnimationType Type
		{
			get
			{
				return default(AnimationType);
			}
		}

		public override int BlendTreeSize
		{
			get
			{
				return 0;
			}
		}

		public int ValidInputCount
		{
			get
			{
				return 0;
			}
		}

		public BlendAnimation.Input[] ValidInputs
		{
			get
			{
				return null;
			}
		}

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

		public override float GetFrameRate(AnimationParameterSet parameterSet)
		{
			return 0f;
		}

		public override float GetDuration(AnimationParameterSet parameterSet)
		{
			return 0f;
		}

		public override void PrepareRootMotionEvaluation()
		{
		}

		public override MoonAnimation.RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			return default(MoonAnimation.RootMotionSample);
		}

		/// <summary>
		/// Returns 0 for any parameter set, so the blend always reads a parameter value of 0 here.
		/// </summary>
		private float ResolveParameterValue(AnimationParameterSet parameterSet)
		{
			return 0f;
		}

		/// <summary>
		/// Every call leaves the weight at 0 and the index at 0, whatever the inputs, parameter
		/// value or mode.
		/// </summary>
		public static void ComputeCurrentBlendNodes(BlendAnimation.Input[] inputs, float parameterValue, BlendAnimationMode mode, out float currentBlendWeight, out int currentBlendNodeIndex)
		{
			currentBlendWeight = 0f;
			currentBlendNodeIndex = 0;
		}

		public BlendAnimation()
		{
		}

		public FloatAnimationParameter Parameter;

		public BlendAnimation.Input[] Inputs;

		public bool UseThreshold;

		public float Threshold;

		public bool FixParameterValueAtStart;

		public bool FixParameterValueAtBlendOut;

		public BlendAnimationMode Mode;

		public BlendAnimationEventMode AnimationEventMode;

		/// <summary>
		/// Not serialized, so this array is never saved with the asset and starts out null after
		/// loading.
		/// </summary>
		[NonSerialized]
		private BlendAnimation.Input[] m_validInputs;

		[Serializable]
		public class Input
		{
			public bool IsValid
			{
				get
				{
					return false;
				}
			}

			public float Value;

			public MoonAnimation Animation;

			public AnimationCurve BlendCurve;

			public bool UseBlendCurve;
		}
	}
}
