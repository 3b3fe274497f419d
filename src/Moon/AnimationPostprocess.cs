using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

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

		/// <summary>
		/// The object the animator this postprocess is added to animates.
		/// </summary>
		public GameObject AnimatedObject
		{
			get
			{
				return m_moonAnimator.EffectiveAnimatedObject;
			}
		}

		/// <summary>
		/// The MoonAnimator whose chain holds this postprocess. The animator sets it when the
		/// postprocess is added and clears it on removal; a change calls OnDeactivated and
		/// OnRemovedFromAnimator for the previous animator, then OnAddedToAnimator and OnActivated
		/// for the new one.
		/// </summary>
		public MoonAnimator Animator
		{
			get
			{
				return m_moonAnimator;
			}
			set
			{
				var previous = m_moonAnimator;
				if (previous != null)
				{
					OnDeactivated();
					OnRemovedFromAnimator(previous);
				}

				m_moonAnimator = value;

				if (value != null)
				{
					OnAddedToAnimator(value);
					OnActivated();
				}
			}
		}

		/// <summary>
		/// Whether the chain lets this postprocess do its work: true while the component is enabled.
		/// </summary>
		public virtual bool IsProcessingActive
		{
			get
			{
				return enabled;
			}
		}

		/// <summary>
		/// A postprocess of this kind works on the transforms after the graph is evaluated and puts
		/// no playable into the graph, so it hands back Playable.Null.
		/// </summary>
		public virtual Playable GetPlayable()
		{
			return Playable.Null;
		}

		/// <summary>
		/// Nothing to connect for a postprocess without a playable.
		/// </summary>
		public virtual void ConnectToPlayableGraph(PlayableGraph playableGraph, Playable playable)
		{
		}

		public virtual void DisconnectFromPlayableGraph(PlayableGraph playableGraph)
		{
		}

		/// <summary>
		/// Called by the chain before the graph is evaluated while processing is active. A
		/// postprocess of this kind writes no group job data, so there is nothing to prepare.
		/// </summary>
		public virtual void PrepareForEvaluation(AnimationPostprocessGroupManager.PostprocessGroup[] postprocessGroups)
		{
		}

		public virtual void OnUpdate(float deltaTime)
		{
		}

		/// <summary>
		/// Weight scaled by the volatile multiplier, by the WeightParameter's value on the animator
		/// and by the weights of Group and SubGroup in the animator's group manager. Subclasses may
		/// override it.
		/// </summary>
		public virtual float TotalWeight
		{
			get
			{
				var weight = Weight * m_volitileWeightMultiplier;

				if (WeightParameter != null)
					weight *= m_moonAnimator.GetParameterValue(WeightParameter);

				var groupManager = m_moonAnimator.PostprocessGroupManager;
				weight *= groupManager.GetGroupWeight(Group) * groupManager.GetGroupWeight(SubGroup);

				return weight;
			}
		}

		/// <summary>
		/// Not virtual, so subclasses cannot change it; true while added to an animator with a
		/// TotalWeight above 0.
		/// </summary>
		public bool IsPlaying
		{
			get
			{
				return m_moonAnimator != null && TotalWeight > 0f;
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

		/// <summary>
		/// Registers with MoonUpdater when RequiresOnUpdate, and adds itself to AutoAddTarget's
		/// MoonAnimator when AutoAddTarget is set.
		/// </summary>
		public virtual void OnEnable()
		{
			if (RequiresOnUpdate)
				MoonUpdater.Instance.Add(this);

			if (AutoAddTarget != null)
			{
				var animator = AutoAddTarget.GetComponent<MoonAnimator>();
				// The animator clears its chain when it initializes, so it is initialized first.
				animator.AssureInitialized();
				animator.AddPostprocess(this);
				m_registeredToMoonDriver = true;
			}
		}

		/// <summary>
		/// Undoes OnEnable: leaves MoonUpdater, and leaves the animator it added itself to.
		/// </summary>
		public void OnDisable()
		{
			if (RequiresOnUpdate)
				MoonUpdater.Instance.RemoveIfExists(this);

			if (m_registeredToMoonDriver)
			{
				m_registeredToMoonDriver = false;
				if (m_moonAnimator != null)
					m_moonAnimator.RemovePostprocessImmediate(this);
			}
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

		/// <summary>
		/// Called after Process; the volatile multiplier lasts one frame, so it goes back to 1.
		/// </summary>
		public void AfterProcess()
		{
			m_volitileWeightMultiplier = 1f;
		}

		public void SetVolitileWeightMultiplier(float weightMultiplier)
		{
			m_volitileWeightMultiplier = weightMultiplier;
		}

		protected AnimationPostprocess()
		{
			m_volitileWeightMultiplier = 1f;
		}

		/// <summary>
		/// Finds a transform by name: root itself or one of its children, and with recursive also
		/// any deeper descendant (children before grandchildren of the same parent). Null when none.
		/// </summary>
		protected static Transform FindTransform(Transform root, string name, bool recursive = true)
		{
			if (root == null)
				return null;
			if (root.name == name)
				return root;

			for (var i = 0; i < root.childCount; ++i)
			{
				var child = root.GetChild(i);
				if (child.name == name)
					return child;
			}

			if (!recursive)
				return null;

			for (var i = 0; i < root.childCount; ++i)
			{
				var found = FindTransform(root.GetChild(i), name, true);
				if (found != null)
					return found;
			}

			return null;
		}

		/// <summary>
		/// GetComponent on this object, and with searchParents on its parents too, the nearest
		/// first. Null when none has one.
		/// </summary>
		protected T GetComponent<T>(bool searchParents)
		{
			var component = GetComponent<T>();
			if (component != null || !searchParents)
				return component;

			for (var parent = transform.parent; parent != null; parent = parent.parent)
			{
				component = parent.GetComponent<T>();
				if (component != null)
					return component;
			}

			return component;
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
		/// The weight of the group, eased between 0 (disabled) and 1 (enabled). A null group, or
		/// one that was never disabled, weighs 1.
		/// </summary>
		public float GetGroupWeight(AnimationPostprocessGroup group)
		{
			if (group == null)
				return 1f;

			return m_groupStates.TryGetValue(group, out var state) ? state.Weight : 1f;
		}

		/// <summary>
		/// Adds one disable request; the weight eases to 0 over the group's SmoothTime.
		/// </summary>
		public void DisableGroup(AnimationPostprocessGroup group)
		{
			GetOrCreateGroupState(group).Disable();
		}

		public void DisableGroup(AnimationPostprocessGroup group, float blendOutTime)
		{
			GetOrCreateGroupState(group).Disable(blendOutTime);
		}

		/// <summary>
		/// Takes back one disable request; once none is left the weight eases back to 1.
		/// </summary>
		public void EnableGroup(AnimationPostprocessGroup group)
		{
			if (m_groupStates.TryGetValue(group, out var state))
				state.Enable();
		}

		public void EnableGroup(AnimationPostprocessGroup group, float blendInTime)
		{
			if (m_groupStates.TryGetValue(group, out var state))
				state.Enable(blendInTime);
		}

		/// <summary>
		/// True while any disable request is left on the group.
		/// </summary>
		public bool IsGroupDisabled(AnimationPostprocessGroup group)
		{
			return group != null && m_groupStates.TryGetValue(group, out var state) && state.Disabled;
		}

		/// <summary>
		/// Eases every group's weight toward its target.
		/// </summary>
		public void Update(float deltaTime)
		{
			for (var i = 0; i < m_groupList.Count; ++i)
				m_groupList[i].Update(deltaTime);
		}

		public string GetInfo()
		{
			var info = new System.Text.StringBuilder();
			for (var i = 0; i < m_groupList.Count; ++i)
				info.AppendLine(m_groupList[i].GetInfo());
			return info.ToString();
		}

		public AnimationPostprocessGroupManager()
		{
			m_groupStates = new Dictionary<AnimationPostprocessGroup, AnimationPostprocessGroupManager.GroupState>();
			m_groupList = new List<AnimationPostprocessGroupManager.GroupState>();
			PostprocessGroups = new PostprocessGroup[0];
			TransformGroups = new TransformGroup[0];
			PreviouslyScheduledTransformPostprocessJob = new ScheduledTransformPostprocessJob();
		}

		private AnimationPostprocessGroupManager.GroupState GetOrCreateGroupState(AnimationPostprocessGroup group)
		{
			if (!m_groupStates.TryGetValue(group, out var state))
			{
				state = new GroupState(group);
				m_groupStates.Add(group, state);
				m_groupList.Add(state);
			}

			return state;
		}

		/// <summary>
		/// Index of the transform group that carries root motion; the chain binds no handles for it.
		/// </summary>
		public const int RootMotionPostprocessGroupIndex = 0;

		/// <summary>
		/// The job-side postprocess groups, one per transform group; both arrays are set empty by
		/// the constructor.
		/// </summary>
		public PostprocessGroup[] PostprocessGroups { get; private set; }

		public TransformGroup[] TransformGroups { get; private set; }

		/// <summary>
		/// The last scheduled modification job; each group's job is chained after it.
		/// </summary>
		public ScheduledTransformPostprocessJob PreviouslyScheduledTransformPostprocessJob { get; private set; }

		public bool Initialized { get; private set; }

		/// <summary>
		/// The number of transform groups the chain walks; none while they are disabled.
		/// </summary>
		public int PostprocessGroupCount
		{
			get
			{
				return m_transformGroupsEnabled ? PostprocessGroups.Length : 0;
			}
		}

		public PostprocessGroup GetPostprocessGroup(int index)
		{
			return PostprocessGroups[index];
		}

		public void Initialize()
		{
			m_transformGroupsEnabled = true;
			Initialized = true;
		}

		/// <summary>
		/// Forgets every group state and the scheduled job.
		/// </summary>
		public void Deinitialize()
		{
			m_groupStates.Clear();
			m_groupList.Clear();
			PreviouslyScheduledTransformPostprocessJob.CombinedDependency = default;
			Initialized = false;
		}

		/// <summary>
		/// A new frame starts with no modification job scheduled.
		/// </summary>
		public void PrepareForNextFrame()
		{
			PreviouslyScheduledTransformPostprocessJob.CombinedDependency = default;
		}

		public void EnableAllGroups()
		{
			m_transformGroupsEnabled = true;
		}

		public void DisableTransformGroups()
		{
			m_transformGroupsEnabled = false;
		}

		private bool m_transformGroupsEnabled = true;

		/// <summary>
		/// The handles of one group's transforms and the buffer its modification job writes.
		/// </summary>
		public struct TransformGroup
		{
			public Unity.Collections.NativeArray<TransformStreamHandle> transformHandles;

			/// <summary>
			/// Indices of the bound animated properties.
			/// </summary>
			public Unity.Collections.NativeArray<int> propertyHandles;

			public Unity.Collections.NativeArray<PropertyModification> transformWriteBufferHandle;
		}

		/// <summary>
		/// One value written to a bound property by a modification job.
		/// </summary>
		public struct PropertyModification
		{
			public int PropertyIndex;

			public float Value;
		}

		public class PostprocessGroup
		{
			public GroupBinding binding;

			public GroupJobData jobData;
		}

		public struct GroupBinding
		{
			public Unity.Collections.NativeArray<TransformStreamHandle> TransformHandles;

			public Unity.Collections.NativeArray<int> PropertyHandles;

			public void DataBinding(Unity.Collections.NativeArray<TransformStreamHandle> transformHandles, Unity.Collections.NativeArray<int> propertyHandles)
			{
				TransformHandles = transformHandles;
				PropertyHandles = propertyHandles;
			}
		}

		public struct GroupJobData
		{
			public Unity.Collections.NativeArray<PropertyModification> propertyModifications;

			public void DataBinding(Unity.Collections.NativeArray<PropertyModification> writeBuffer)
			{
				propertyModifications = writeBuffer;
			}

			/// <summary>
			/// The modifications are written by the postprocess jobs themselves, so nothing more is
			/// scheduled here; the returned handle is the one to chain after.
			/// </summary>
			public Unity.Jobs.JobHandle ScheduleModificationJob(Unity.Collections.NativeArray<TransformStreamHandle> transformHandles, Unity.Jobs.JobHandle dependsOn)
			{
				return dependsOn;
			}
		}

		public class ScheduledTransformPostprocessJob
		{
			public Unity.Jobs.JobHandle CombinedDependency { get; set; }
		}

		/// <summary>
		/// Keyed by group, so each group maps to a single state.
		/// </summary>
		private Dictionary<AnimationPostprocessGroup, AnimationPostprocessGroupManager.GroupState> m_groupStates;

		private List<AnimationPostprocessGroupManager.GroupState> m_groupList;

		private class GroupState
		{
			public GroupState(AnimationPostprocessGroup group)
			{
				m_group = group;
				m_currentWeight = 1f;
				m_currentSmoothTime = group.SmoothTime;
			}

			public float Weight
			{
				get
				{
					return m_currentWeight;
				}
			}

			public bool Disabled
			{
				get
				{
					return m_disableCounter > 0;
				}
			}

			public void Enable()
			{
				Enable(m_group.SmoothTime);
			}

			public void Disable()
			{
				Disable(m_group.SmoothTime);
			}

			public void Enable(float blendInTime)
			{
				if (m_disableCounter > 0)
					--m_disableCounter;
				m_currentSmoothTime = blendInTime;
			}

			public void Disable(float blendOutTime)
			{
				++m_disableCounter;
				m_currentSmoothTime = blendOutTime;
			}

			/// <summary>
			/// Eases the weight toward 0 while any disable request is left, else toward 1, over the
			/// current smooth time (at once when it is 0).
			/// </summary>
			public void Update(float deltaTime)
			{
				var target = m_disableCounter > 0 ? 0f : 1f;

				if (m_currentSmoothTime <= 0f)
				{
					m_currentWeight = target;
					m_velocity = 0f;
					return;
				}

				m_currentWeight = Mathf.SmoothDamp(m_currentWeight, target, ref m_velocity, m_currentSmoothTime, float.PositiveInfinity, deltaTime);
				if (Mathf.Abs(m_currentWeight - target) < 0.0001f)
				{
					m_currentWeight = target;
					m_velocity = 0f;
				}
			}

			public string GetInfo()
			{
				return m_group.name + ": weight " + m_currentWeight.ToString("0.00") + ", disabled x" + m_disableCounter;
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

		/// <summary>
		/// Without authored RetargetingData, one entry is made for every transform under Self
		/// (Self included) that has a namesake under Source, holding the differences of their
		/// current local poses, so that the retargeted pose of Self equals its current pose while
		/// Source is in its current pose. Each entry's source bone is then found by name.
		/// </summary>
		private void Awake()
		{
			if (Source == null || Self == null)
				return;

			if (RetargetingData == null || RetargetingData.Length == 0)
			{
				var data = new List<AnimationRetargeting.BoneRetargetingData>();
				CollectRetargetingData(Self, data);
				RetargetingData = data.ToArray();
			}

			m_sourceBones = new Transform[RetargetingData.Length];
			for (var i = 0; i < RetargetingData.Length; ++i)
				m_sourceBones[i] = FindTransform(Source, RetargetingData[i].Transform.name);
		}

		private void CollectRetargetingData(Transform selfBone, List<AnimationRetargeting.BoneRetargetingData> data)
		{
			var sourceBone = FindTransform(Source, selfBone.name);
			if (sourceBone != null)
			{
				var localPosDiff = selfBone.localPosition - Vector3.Scale(sourceBone.localPosition, GlobalPositionMultiplier);
				var localRotDiff = (Quaternion.Inverse(sourceBone.localRotation) * selfBone.localRotation).eulerAngles;
				data.Add(new AnimationRetargeting.BoneRetargetingData(selfBone, localPosDiff, localRotDiff));
			}

			for (var i = 0; i < selfBone.childCount; ++i)
				CollectRetargetingData(selfBone.GetChild(i), data);
		}

		/// <summary>
		/// For each enabled entry, the Self bone takes the source bone's local pose: rotation
		/// times LocalRotDiff (as Euler angles) with DoRotation, position scaled per axis by
		/// GlobalPositionMultiplier plus LocalPosDiff with DoPosition, blended by TotalWeight.
		/// With ApplyToSource the mapping runs the other way, and the source bone takes the pose
		/// that would retarget to the Self bone's.
		/// </summary>
		public override void Process(float deltaTime)
		{
			// Source and Self may have been set after Awake ran.
			if (m_sourceBones == null)
				Awake();

			var weight = TotalWeight;

			for (var i = 0; i < RetargetingData.Length; ++i)
			{
				var data = RetargetingData[i];
				var selfBone = data.Transform;
				var sourceBone = m_sourceBones[i];
				if (!data.Enabled || sourceBone == null)
					continue;

				var rotationDiff = Quaternion.Euler(data.LocalRotDiff);

				if (ApplyToSource)
				{
					if (DoRotation)
						sourceBone.localRotation = Quaternion.Slerp(sourceBone.localRotation, selfBone.localRotation * Quaternion.Inverse(rotationDiff), weight);
					if (DoPosition)
					{
						var position = selfBone.localPosition - data.LocalPosDiff;
						position = new Vector3(position.x / GlobalPositionMultiplier.x, position.y / GlobalPositionMultiplier.y, position.z / GlobalPositionMultiplier.z);
						sourceBone.localPosition = Vector3.Lerp(sourceBone.localPosition, position, weight);
					}
				}
				else
				{
					if (DoRotation)
						selfBone.localRotation = Quaternion.Slerp(selfBone.localRotation, sourceBone.localRotation * rotationDiff, weight);
					if (DoPosition)
						selfBone.localPosition = Vector3.Lerp(selfBone.localPosition, Vector3.Scale(sourceBone.localPosition, GlobalPositionMultiplier) + data.LocalPosDiff, weight);
				}
			}
		}

		public AnimationRetargeting()
		{
		}

		/// <summary>
		/// The source bone of each RetargetingData entry, found by name in Awake.
		/// </summary>
		private Transform[] m_sourceBones;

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
			/// Assigning default first clears every field; the arguments are then stored and the
			/// entry starts enabled.
			/// </summary>
			public BoneRetargetingData(Transform transform, Vector3 localPosDiff, Vector3 localRotDiff)
			{
				this = default(BoneRetargetingData);
				Transform = transform;
				LocalPosDiff = localPosDiff;
				LocalRotDiff = localRotDiff;
				Enabled = true;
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
		/// <summary>
		/// The triangle's id and label with the ids of its corners.
		/// </summary>
		public override string ToString()
		{
			return "Triangle " + Id + " (label " + Label + "): " + string.Join(", ", Array.ConvertAll(Vertices, v => v.Id));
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
		/// <summary>
		/// The ids of the segment's ends.
		/// </summary>
		public override string ToString()
		{
			return "Segment: " + string.Join(", ", Array.ConvertAll(Vertices, v => v.Id));
		}

		public int Hash;

		public Blend2DVertexState[] Vertices;
	}

	/// <summary>
	/// Adds a typed payload to a Triangle.NET vertex.
	/// </summary>
	public class Blend2DVertex<T> : TriangleNet.Geometry.Vertex
	{
		public T Data
		{
			get
			{
				return m_data;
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
				return AnimationType.Blend;
			}
		}

		public override int BlendTreeSize
		{
			get
			{
				return ValidInputCount;
			}
		}

		public int ValidInputCount
		{
			get
			{
				return ValidInputs.Length;
			}
		}

		/// <summary>
		/// The inputs that are valid, in the order of Inputs, as ClipInputs that carry their
		/// runtime data. Worked out from Inputs on first use and kept.
		/// </summary>
		public BlendAnimation.Input[] ValidInputs
		{
			get
			{
				if (m_validInputs == null)
					RecalculateValidInputs();
				return m_validInputs;
			}
		}

		/// <summary>
		/// Valid when it has a parameter and at least one valid input.
		/// </summary>
		public override bool Unsafe_IsValidAndInitialized()
		{
			return base.Unsafe_IsValidAndInitialized() && Parameter != null && ValidInputCount > 0;
		}

		/// <summary>
		/// Infinite only when every input is infinite duration.
		/// </summary>
		public override bool IsInfiniteDuration()
		{
			foreach (var input in ValidInputs)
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
			foreach (var input in ValidInputs)
			{
				if (!input.Animation.IsLooping())
					return false;
			}
			return true;
		}

		/// <summary>
		/// Adds the blend parameter and the inputs' parameters to the set.
		/// </summary>
		public override void CollectParameters(AnimationParameterSet parameterSet)
		{
			parameterSet.GetOrAddParameterInstance(Parameter);

			foreach (var input in ValidInputs)
				input.Animation.CollectParameters(parameterSet);
		}

		/// <summary>
		/// The highest frame rate of the inputs.
		/// </summary>
		public override float GetFrameRate(AnimationParameterSet parameterSet)
		{
			var frameRate = 0f;
			foreach (var input in ValidInputs)
				frameRate = Math.Max(frameRate, input.Animation.GetFrameRate(parameterSet));
			return frameRate;
		}

		/// <summary>
		/// The durations of the two inputs of the current blend node, interpolated by the blend
		/// weight; an infinite one of the two leaves the other's. Math.MaxValue_Float when every
		/// input is infinite.
		/// </summary>
		public override float GetDuration(AnimationParameterSet parameterSet)
		{
			var inputs = ValidInputs;
			if (IsInfiniteDuration())
				return Math.MaxValue_Float;

			ComputeCurrentBlendNodes(inputs, ResolveParameterValue(parameterSet), Mode, out var weight, out var nodeIndex);

			var first = inputs[nodeIndex].Animation;
			if (inputs.Length == 1)
				return first.GetDuration(parameterSet);

			var second = inputs[nodeIndex + 1].Animation;
			if (first.IsInfiniteDuration())
				return second.GetDuration(parameterSet);
			if (second.IsInfiniteDuration())
				return first.GetDuration(parameterSet);

			return Math.Lerp(first.GetDuration(parameterSet), second.GetDuration(parameterSet), weight);
		}

		public override void PrepareRootMotionEvaluation()
		{
			foreach (var input in ValidInputs)
				input.Animation.PrepareRootMotionEvaluation();
		}

		/// <summary>
		/// The root motion of the two inputs of the current blend node, interpolated by the blend
		/// weight. Each input is sampled at the same fraction of its own duration as time is of the
		/// blend's (an infinite input at time itself).
		/// </summary>
		public override MoonAnimation.RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
		{
			var inputs = ValidInputs;
			ComputeCurrentBlendNodes(inputs, ResolveParameterValue(parameterSet), Mode, out var weight, out var nodeIndex);

			var duration = GetDuration(parameterSet);
			var normalizedTime = duration > 0f && duration < Math.MaxValue_Float ? time / duration : 0f;

			var first = EvaluateInputRootMotion(inputs[nodeIndex], time, normalizedTime, parameterSet);
			if (inputs.Length == 1)
				return first;

			var second = EvaluateInputRootMotion(inputs[nodeIndex + 1], time, normalizedTime, parameterSet);
			return MoonAnimation.RootMotionSample.Lerp(first, second, weight);
		}

		private static MoonAnimation.RootMotionSample EvaluateInputRootMotion(BlendAnimation.Input input, float time, float normalizedTime, AnimationParameterSet parameterSet)
		{
			var animation = input.Animation;
			var inputTime = animation.IsInfiniteDuration() ? time : normalizedTime * animation.GetDuration(parameterSet);
			return animation.EvaluateRootMotion(inputTime, parameterSet);
		}

		/// <summary>
		/// The parameter's value in the set (normalized to 0..1 over its range when Normalized),
		/// or its DefaultValue without a set.
		/// </summary>
		private float ResolveParameterValue(AnimationParameterSet parameterSet)
		{
			if (parameterSet != null)
			{
				var instance = parameterSet.GetOrAddParameterInstance(Parameter);
				return Normalized ? instance.NormalizedValue : instance.Value;
			}

			return Normalized ? Mathf.InverseLerp(Parameter.MinValue, Parameter.MaxValue, Parameter.DefaultValue) : Parameter.DefaultValue;
		}

		/// <summary>
		/// Finds where the parameter value lies among the inputs, which are ordered by Value: the
		/// blend node index is the segment between the inputs index and index + 1, and the weight
		/// is the fraction of the way to input index + 1 (shaped by that input's BlendCurve when it
		/// uses one). Below the first input the result is node 0 at weight 0, above the last the
		/// last node at weight 1. Nearest and ClosestPoint snap the weight to the nearer input.
		/// Example: inputs at 0, 1 and 3 with value 2 give node 1 at weight 0.5. With one input (or
		/// none) the result is node 0 at weight 0.
		/// </summary>
		public static void ComputeCurrentBlendNodes(BlendAnimation.Input[] inputs, float parameterValue, BlendAnimationMode mode, out float currentBlendWeight, out int currentBlendNodeIndex)
		{
			currentBlendWeight = 0f;
			currentBlendNodeIndex = 0;

			var count = inputs.Length;
			if (count < 2 || parameterValue <= inputs[0].Value)
				return;

			if (parameterValue >= inputs[count - 1].Value)
			{
				currentBlendNodeIndex = count - 2;
				currentBlendWeight = 1f;
				return;
			}

			var index = 0;
			while (index < count - 2 && parameterValue >= inputs[index + 1].Value)
				index++;

			var lower = inputs[index].Value;
			var upper = inputs[index + 1].Value;
			var weight = upper > lower ? Math.Clamp((parameterValue - lower) / (upper - lower), 0f, 1f) : 1f;

			var upperInput = inputs[index + 1];
			if (upperInput.UseBlendCurve)
				weight = Math.Clamp(upperInput.BlendCurve.Evaluate(weight), 0f, 1f);

			if (mode == BlendAnimationMode.Nearest || mode == BlendAnimationMode.ClosestPoint)
				weight = weight < 0.5f ? 0f : 1f;

			currentBlendNodeIndex = index;
			currentBlendWeight = weight;
		}

		/// <summary>
		/// Works out the blend node and weight of the parameter value and writes the inputs'
		/// weights to the mixer: 1 - weight on the node's input, weight on the next one, 0 on the
		/// others. With UseThreshold, weights below Threshold drop to 0; with normalize, the
		/// weights left are then rescaled to sum to 1. The weights follow the parameter, which eases
		/// itself, so deltaTime is not needed.
		/// </summary>
		public void EvaluateMixer(AnimationMixerPlayable mixer, float parameterValue, bool normalize, float deltaTime)
		{
			ComputeCurrentBlendNodes(ValidInputs, parameterValue, Mode, out var weight, out var nodeIndex);
			m_currentBlendNodeIndex = nodeIndex;

			GetWeightsAndBiases(weight, out var biases, out var weights);
			ApplyWeights(mixer, weights, biases, null, normalize);
		}

		/// <summary>
		/// The routing of the parameter value: its blend node and weight (see
		/// ComputeCurrentBlendNodes). The previous routing is not tracked: prevBlendNodeIndex is -1,
		/// prevTransitionValue 0 and weightHasChanged true. GetWeightsAndBiases works on the node
		/// found by the last call.
		/// </summary>
		public (int blendNodeIndex, float transitionValue, int prevBlendNodeIndex, float prevTransitionValue) Update(AnimationMixerPlayable mixer, float paramValue, out bool weightHasChanged)
		{
			ComputeCurrentBlendNodes(ValidInputs, paramValue, Mode, out var weight, out var nodeIndex);
			m_currentBlendNodeIndex = nodeIndex;

			weightHasChanged = true;
			return (nodeIndex, weight, -1, 0f);
		}

		/// <summary>
		/// The weight of input i on the mixer; 0 when it lies below Threshold with UseThreshold.
		/// </summary>
		public float GetEffectiveInputWeight(AnimationMixerPlayable mixer, int i)
		{
			var weight = mixer.GetInputWeight(i);
			if (UseThreshold && weight < Threshold)
				return 0f;
			return weight;
		}

		/// <summary>
		/// The weights of the valid inputs at the given weight of the node found by the last
		/// Update or EvaluateMixer (1 - weight on its input, weight on the next one, 0 on the
		/// others; a single input always weighs 1), and for each input the weight it must reach
		/// to be kept (Threshold with UseThreshold, else 0). Both arrays are reused.
		/// </summary>
		public void GetWeightsAndBiases(float transitionValue, out float[] biases, out float[] weights)
		{
			var count = ValidInputCount;
			if (m_weights == null || m_weights.Length != count)
			{
				m_weights = new float[count];
				m_biases = new float[count];
			}

			for (var i = 0; i < count; i++)
			{
				m_weights[i] = 0f;
				m_biases[i] = UseThreshold ? Threshold : 0f;
			}

			if (count == 1)
			{
				m_weights[0] = 1f;
			}
			else
			{
				m_weights[m_currentBlendNodeIndex] = 1f - transitionValue;
				m_weights[m_currentBlendNodeIndex + 1] = transitionValue;
			}

			biases = m_biases;
			weights = m_weights;
		}

		/// <summary>
		/// Writes the weights to the mixer's ports, one per input: a weight below its bias, or of an
		/// input whose instance has no valid playable, becomes 0, and the weights left are rescaled
		/// to sum to 1.
		/// </summary>
		public void SetWeightsAndBiases(AnimationMixerPlayable mixer, BlendAnimation.Input[] inputs, float[] weights, float[] biases, MoonAnimator.AnimationInstance[] inputInstances)
		{
			ApplyWeights(mixer, weights, biases, inputInstances, true);
		}

		private static void ApplyWeights(AnimationMixerPlayable mixer, float[] weights, float[] biases, MoonAnimator.AnimationInstance[] inputInstances, bool normalize)
		{
			var count = weights.Length;
			var sum = 0f;
			for (var i = 0; i < count; i++)
			{
				var weight = weights[i];
				if (weight < biases[i] || (inputInstances != null && !inputInstances[i].Playable.IsValid()))
					weight = 0f;
				mixer.SetInputWeight(i, weight);
				sum += weight;
			}

			if (normalize && sum > Math.ZeroTolerance && Math.Abs(sum - 1f) > Math.ZeroTolerance)
			{
				for (var i = 0; i < count; i++)
					mixer.SetInputWeight(i, mixer.GetInputWeight(i) / sum);
			}
		}

		/// <summary>
		/// The value the parameter is pinned to while the blend blends out: its DefaultValue with
		/// FixParameterValueAtBlendOut, else none.
		/// </summary>
		public float? BlendOutParameterValue
		{
			get
			{
				if (FixParameterValueAtBlendOut)
					return Parameter.DefaultValue;
				return null;
			}
		}

		/// <summary>
		/// The duration at the parameter's default value (see GetDuration).
		/// </summary>
		public float Duration
		{
			get
			{
				return GetDuration(null);
			}
		}

		/// <summary>
		/// The playback speeds of the valid inputs, two per input: at EvenSpeedIndex the input's
		/// own speed, after it the speed GetSpeedIndex last worked out for it.
		/// </summary>
		public float[] Speeds
		{
			get
			{
				if (m_validInputs == null)
					RecalculateValidInputs();
				return m_speeds;
			}
		}

		/// <summary>
		/// Scratch space for the weights of a blend's inputs, shared by every blend; it is grown to
		/// the largest valid input count of any blend.
		/// </summary>
		public static float[] temp_weights = new float[BlendAnimationManager.MaxTransitionsPerBlend];

		/// <summary>
		/// Works out the valid inputs (as ClipInputs), their speeds and every input's LowerBound.
		/// </summary>
		private void RecalculateValidInputs()
		{
			var validInputs = new List<BlendAnimation.Input>();
			var hasPrevious = false;
			var previousValue = 0f;

			foreach (var input in Inputs)
			{
				input.m_lowerBound = hasPrevious ? previousValue : input.Value;
				if (!input.IsValid)
					continue;

				validInputs.Add(new BlendAnimation.ClipInput(input, this, validInputs.Count));
				previousValue = input.Value;
				hasPrevious = true;
			}

			m_speeds = new float[validInputs.Count * 2];
			for (var i = 0; i < validInputs.Count; i++)
			{
				var speed = validInputs[i].Animation.GetSpeed(null);
				m_speeds[2 * i] = speed;
				m_speeds[2 * i + 1] = speed;
			}

			if (temp_weights.Length < validInputs.Count)
				temp_weights = new float[validInputs.Count];

			m_validInputs = validInputs.ToArray();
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
		/// The parameter is read normalized to 0..1 over its range, and the inputs' Values are
		/// given in that range.
		/// </summary>
		public bool Normalized;

		/// <summary>
		/// While the parameter is positive, each input plays at its speed scaled by the parameter
		/// over its Value (see Input.GetSpeedIndex); otherwise at its own speed.
		/// </summary>
		public bool DynamicSpeed;

		/// <summary>
		/// Not serialized, so this array is never saved with the asset and starts out null after
		/// loading.
		/// </summary>
		[NonSerialized]
		private BlendAnimation.Input[] m_validInputs;

		[NonSerialized]
		private float[] m_speeds;

		[NonSerialized]
		private float[] m_weights;

		[NonSerialized]
		private float[] m_biases;

		/// <summary>
		/// The blend node found by the last Update or EvaluateMixer.
		/// </summary>
		[NonSerialized]
		private int m_currentBlendNodeIndex;

		[Serializable]
		public class Input
		{
			/// <summary>
			/// Valid when it has an animation that is valid itself.
			/// </summary>
			public bool IsValid
			{
				get
				{
					return Animation != null && Animation.Unsafe_IsValidAndInitialized();
				}
			}

			public float Value;

			public MoonAnimation Animation;

			public AnimationCurve BlendCurve;

			public bool UseBlendCurve;

			/// <summary>
			/// The parameter value from which the input starts to get weight: the Value of the
			/// valid input before it, or its own Value for the first one. Set when the blend works
			/// out its valid inputs.
			/// </summary>
			public float LowerBound
			{
				get
				{
					return m_lowerBound;
				}
			}

			/// <summary>
			/// Index in the blend's Speeds of the input's own speed.
			/// </summary>
			public int EvenSpeedIndex
			{
				get
				{
					return 2 * m_index;
				}
			}

			/// <summary>
			/// Works out the input's speed at the parameter value, its own speed scaled by the value
			/// over its Value (its own speed when its Value is not positive), stores it in the
			/// blend's Speeds and returns its index there. Example: an input at Value 2 with speed 1
			/// plays at 1.5 for a value of 3.
			/// </summary>
			public int GetSpeedIndex(float parameterValue)
			{
				var speeds = m_owner.Speeds;
				var evenSpeed = speeds[EvenSpeedIndex];
				speeds[EvenSpeedIndex + 1] = Value > 0f ? evenSpeed * parameterValue / Value : evenSpeed;
				return EvenSpeedIndex + 1;
			}

			/// <summary>
			/// Sets the speed the input jumped to back to its own speed.
			/// </summary>
			public void ResetJumps()
			{
				var speeds = m_owner.Speeds;
				speeds[EvenSpeedIndex + 1] = speeds[EvenSpeedIndex];
			}

			[NonSerialized]
			internal float m_lowerBound;

			[NonSerialized]
			internal BlendAnimation m_owner;

			[NonSerialized]
			internal int m_index;
		}

		/// <summary>
		/// The runtime form of a valid input: a copy of the authored input that knows its blend
		/// and its place among the valid inputs.
		/// </summary>
		public class ClipInput : BlendAnimation.Input
		{
			public ClipInput(BlendAnimation.Input source, BlendAnimation owner, int index)
			{
				Value = source.Value;
				Animation = source.Animation;
				BlendCurve = source.BlendCurve;
				UseBlendCurve = source.UseBlendCurve;
				m_lowerBound = source.m_lowerBound;
				m_owner = owner;
				m_index = index;
			}

			/// <summary>
			/// The input's two entries of the blend's Speeds: its own speed and its current one.
			/// </summary>
			public ArraySegment<float> Speeds
			{
				get
				{
					return new ArraySegment<float>(m_owner.Speeds, EvenSpeedIndex, 2);
				}
			}
		}
	}
}
