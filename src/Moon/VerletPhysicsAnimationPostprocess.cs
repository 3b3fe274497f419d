/*
 * Adds verlet-simulated secondary motion to chains of animated joints, as a postprocess that runs
 * after the animator. OnAddedToAnimator builds one VerletBodyIndexed per valid chain, made of
 * movable points at the joints, immovable rig points that mirror the animated pose, and the links
 * and angular constraints between them. Each Process call first runs PrepareChain on every chain
 * to read the pose and add forces, then steps every body through UpdateChainParallel, either in a
 * loop or as a parallel job. Last, WriteoutFinalLocalRotation aims the joints at the simulated
 * points and blends the result in by weight. m_wasJustActivated is set by OnActivated or by a
 * too-low weight, and it makes the next frame restart the chains at rest in the animated pose.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Unity.Burst;
using System.Collections.Generic;
using Utils3D;

#pragma warning disable CS1660

namespace Moon
{
    /// <summary>
    /// Postprocess which can add a lot of additional motion to skinned objects.
    /// </summary>
    public class VerletPhysicsAnimationPostprocess : AnimationPostprocess, ISerializationCallbackReceiver
	{
        /// <summary>
        /// Shared by every instance. When true, Process returns before reading the pose or writing
        /// any joint.
        /// </summary>
        public static bool DisableVerletPostProcess = false;
        #region Settings

        [Header("Main")]
        [Tooltip("Definition of the joint chains which will be simulated.")]
        public JointChains JointChains;
        [Tooltip("A list of sphere collider transforms")]
        public Transform[] Colliders;
        /// <summary>
        /// When set, PrepareChain passes its up axis and position to every body each frame as a
        /// collision plane. Null turns plane collision off.
        /// </summary>
        public Transform CollisionPlane;
        [Tooltip("The number that determines the position of this postprocess in an animated object postprocess chain.")]
        public int OrderNumber = 0;
        /// <summary>
        /// Below this TotalWeight, Process skips the frame and marks the chains to restart at rest.
        /// </summary>
        public float MinimumWeight = 0.001f;
        public override float TotalWeight { get => base.TotalWeight; }
        public override int Order { get => OrderNumber; }
        /// <summary>
        /// OnUpdate has an empty body; all per-frame work happens in Process.
        /// </summary>
        public override bool RequiresOnUpdate { get => false; }
        [Header("Simulation")]
        [Range(0, 100)] [Tooltip("Precision of the simulation. Usually value around 3 will do.")]
        public int VerletIterationCount = 5;
        /// <summary>
        /// Passed to the body. Any positive value also makes UpdateChainParallel move the chain
        /// frame to the simulated root position.
        /// </summary>
        public float RotationCenterRatio = 0;
        public bool RotationLocalSpaceExp = false;
        [Tooltip("Stretch stifness of the links")]
        public AnimationCurve StiffnessCurve = AnimationCurve.Constant(0f, 1f, 1f);
        [Tooltip("Bending stifness of the links")]
        public AnimationCurve BendingStiffnessCurve = AnimationCurve.Constant(0f, 1f, 1f);
        [Tooltip("Structural stifness of the links, use along with velocity scale. Values of (0.3, 0.3) are a good start.")]
        public AnimationCurve StructureStiffnessCurve = AnimationCurve.Constant(0f, 1f, 0f);
        [Range(0f, 1f)]
        public float VelocityScale = 0f;
        [Tooltip("Maximal angle relative to the parent bone.")]
        public AnimationCurve AngularLimitCurve = AnimationCurve.Constant(0f, 1f, 90f);
        /// <summary>
        /// Used only with SplitAngularConstraints; otherwise 180 is passed as the second limit.
        /// </summary>
        public AnimationCurve AngularLimitCurve2 = AnimationCurve.Constant(0f, 1f, 0f);
        [Tooltip("The simulation will snap back to rig positions at rest. Specified radii set the stiffness. Low values to allow some motion.")]
        public AnimationCurve SupportAttractionCurve = AnimationCurve.Constant(0f, 1f, 0f); 
        /// <summary>
        /// For example, 5 with an 8-point chain gives support links to points 0 to 4 at most.
        /// </summary>
        public int SupportJointCount = 5;
        [Tooltip("How fast will the velocity of the simulation joints diminish.")]
        public AnimationCurve DampingCurve = AnimationCurve.Constant(0f, 1f, 1f);
        /// <summary>
        /// Filled from StiffnessCurve only by SyncCurves, which runs in OnAddedToAnimator and
        /// before serialization. The other params below follow the same rule for their curves.
        /// </summary>
        public ClothCurveParam StiffnessCurveParam = new ClothCurveParam();
        public ClothCurveParam BendingStiffnessCurveParam = new ClothCurveParam();
        public ClothCurveParam StructureStiffnessCurveParam = new ClothCurveParam();
        public ClothCurveParam AngularLimitCurveParam = new ClothCurveParam();
        public ClothCurveParam AngularLimitCurveParam2 = new ClothCurveParam();
        public ClothCurveParam SupportAttractionCurveParam = new ClothCurveParam();
        public ClothCurveParam DampingCurveParam = new ClothCurveParam();
        [Tooltip("How much damping in the oposite direction deformation to apply.")]
        [Range(0f, 1f)]
        [HideInInspector]
        public float SpringDamping = 0.5f;
        /// <summary>
        /// Copied to the body at creation, like AngleTolerance.
        /// </summary>
        public float DistanceTolerance = 0.01f;
        public float AngleTolerance = 0.001f;
        [Tooltip("Scaling factor for gravity. Use 1 for (0, -10, 0) gravity, 0 for no gravity")]
        public float Gravity = 1;
        [Header("Simulation Toggles")]
        public bool EnableColliders = false;
        /// <summary>
        /// Also decides whether an immovable anchor point is placed at the chain's parent, which
        /// lets the root link take an angular constraint.
        /// </summary>
        public bool EnableAngularConstraints = false;
        /// <summary>
        /// Also makes PrepareChain set each constraint's up vector every frame from the parent
        /// joint's animated rotation.
        /// </summary>
        public bool SplitAngularConstraints = false;
        /// <summary>
        /// Removes the anchor point and keeps the root's animated rotation at writeout.
        /// UpdateChainParallel also builds the chain frame another way for a frozen root.
        /// </summary>
        public bool FreezeRootJoint = false;
        [Header("Forces")]
        [Tooltip("Additional force added every frame take from the parameter set of the target object.")]
        public VectorAnimationParameter AdditionalForceParameter = new VectorAnimationParameter();
        [Tooltip("Additional force added every frame to every joint.")]
        public Vector3 AdditionalForce = Vector3.zero;
        [Tooltip("Additional force added every frame which is periodically changing. The phase is different for every chain and every joint in the chain")]
        public Vector3 TurbulenceForce = Vector3.zero;
        [Tooltip("How fast is the turbulence. The value of 1 means one oscillation within 1 second.")]
        [Range(0f, 10f)]
        public float TurbulenceOscillationSpeed = 3f;
        [Tooltip("If true the turbulence is weaker towards the root of a chain.")]
        public bool AttenuateTurbulence = true;
        [Header("Animation Blending and Output")]
        [Tooltip("Should the simulation maintain the initial up vector of the joints. Prevents twisting.")]
        public bool MaintainUpVector = false;
        /// <summary>
        /// Writes the world positions of free joints, lerped by weight. The setup local positions
        /// are restored on removal and on frames with unanimated joints.
        /// </summary>
        public bool OutputPosition = false;
        public bool UseForceBasedStiffness = false;
        [Tooltip("How strongly will the simulated chain try match the current animation result pose.")]
        [Range(0f, 5000f)]
        public float AnimationPoseRetainForce = 50;
        /// <summary>
        /// When set, the retain force is lerped from the root value to the tip value by t. With 50
        /// and 10 on 5 points, point 2 (t = 0.5) gets 30.
        /// </summary>
        public bool UseAnimationPoseRetainForceTip = false;
        [Range(0f, 5000f)]
        public float AnimationPoseRetainForceTip = 0;
        /// <summary>
        /// Replaces the retain force while the base layer crossfades, but only when positive.
        /// </summary>
        public float AnimationPoseRetainForceDuringCrossfade = 0;
        [Range(1f, 10f)]
        public float AnimationRetainForceGravityFactor = 1;
        /// <summary>
        /// A positive value adds an InEqualityLessThan link that keeps the root point within this
        /// distance of its rig point. It applies only if the root is free.
        /// </summary>
        public float MaxRootDeviationFromPoseDistance = 0;
        /// <summary>
        /// The same for every other free point. Zero adds no link.
        /// </summary>
        public float MaxDeviationFromPoseDistance = 0;
        [Tooltip("What is the local space axis which points from a joint to the next joint.")]
        public Vector3 BoneDirectionAxis = Vector3.right;
        /// <summary>
        /// When on, the root axis comes from the chain's bone data. Each inner joint uses its
        /// direction to the next joint in its own local space, and the last joint copies the
        /// previous axis.
        /// </summary>
        public bool AutoDetectBoneDirectionAxis = true;
        [Tooltip("Adds one artificial joint to the simulation at the end in the direction of the bone axis. This way the rotation of the last skinning joint can be simulated")]
        public bool AnimateLastJointRotation = false;
        [Tooltip("Length of the last artificial link is length of previous last link * LastLinkLength")]
        [Range(0f, 2f)]
        public float LastLinkLength = 1f;
        /// <summary>
        /// Are the simulated joints animated by the animation system.
        /// Used to optimize postprocessing where no animation changes occur
        /// </summary>
        public bool JointsAreAnimated = true;
        /// <summary>
        /// Runs the chain steps as a Job with one chain per batch. Process waits for the job to
        /// complete.
        /// </summary>
        public bool Jobify = false;
        public bool UseOptimizedValueWriteout = false;
        /// <summary>
        /// When on, the sign of the product of the lossy scale components is tracked. UpdateStep is
        /// told on the one frame it flips, for example from (1,1,1) to (-1,1,1).
        /// </summary>
        public bool DetectDeterminantSignChange = false;
        /// <summary>
        /// When on, m_crossfadeBasedWeight moves toward 1 during base layer crossfades and toward
        /// CrossfadeEnableMinWeight otherwise.
        /// </summary>
        public bool OnlyEnableDuringBaseLayerAnimationCrossfade = false;
        /// <summary>
        /// Units of weight per second. A speed of 2 at dt 0.1 moves the weight by 0.2 in that
        /// frame, as does the blend out speed.
        /// </summary>
        public float CrossfadeEnableBlendInSpeed = 1;
        public float CrossfadeEnableBlendOutSpeed = 1;
        /// <summary>
        /// Both the starting weight and the resting weight outside crossfades.
        /// </summary>
        public float CrossfadeEnableMinWeight = 0;
        #endregion


        #region Private fields
        /// <summary>
        /// Created in OnAddedToAnimator, seeded with the instance id, and used to draw each chain's
        /// turbulence phase.
        /// </summary>
        private IRng m_rng;
        /// <summary>
        /// Read by PrepareChain to snap all points to the pose, and cleared once every chain is
        /// prepared.
        /// </summary>
        private bool m_wasJustActivated = false;
        /// <summary>
        /// Zero means not yet measured; otherwise it holds the last sign, 1 or -1.
        /// </summary>
        private int m_transformDeterminantSign = 0;

        /// <summary>
        /// Built in OnAddedToAnimator and set to null in OnRemovedFromAnimator. Its indices are the
        /// chain indices used by UpdateChainParallel and Job.
        /// </summary>
        private List<VerletChain> m_verletChains;
        /// <summary>
        /// Accumulated turbulence phase in radians, passed to UpdateStep. It is reset when the
        /// postprocess is added.
        /// </summary>
        private float m_simulationTime = 0;
        /// <summary>
        /// Always 1 when crossfade gating is off. It multiplies TotalWeight both in the step and at
        /// writeout.
        /// </summary>
        private float m_crossfadeBasedWeight = 0;
        #endregion

        /// <summary>
        /// One entry per simulated point, root to tip. The artificial last point has no transform.
        /// </summary>
        private class JointMetadata
		{
            public Transform InstanceTransform;
            /// <summary>
            /// False only for the artificial point added by AnimateLastJointRotation.
            /// </summary>
            public bool HasInstanceTransform;
            /// <summary>
            /// World position in this frame's animated pose. For the artificial point it is
            /// computed from the previous joint.
            /// </summary>
            public Vector3 InstancePosition;
            /// <summary>
            /// The joint's position in the root joint's local space at creation.
            /// </summary>
            public Vector3 InstanceRootLocalPosition;
            /// <summary>
            /// Animation output rotation, from 1 frame delay (actualized in OnUpdate)
            /// </summary>
            public Quaternion AnimationOutputJointRotation;
            /// <summary>
            /// Target anim + verlet
            /// </summary>
            public Quaternion ResultLocalRotation;
            /// <summary>
            /// Index of the joint's movable point in the chain body.
            /// </summary>
            public int VerletPointIndex;
            /// <summary>
            /// The stretch link from this point to the next one; it stays -1 for the last point.
            /// </summary>
            public int VerletLinkIndex;
            /// <summary>
            /// Local direction from the joint toward the next joint; writeout turns this axis onto
            /// the simulated link.
            /// </summary>
            public Vector3 Axis;
            /// <summary>
            /// The pose at creation, used when joints are not animated and on removal, along with
            /// OriginalLocalRotation.
            /// </summary>
            public Vector3 OriginalLocalPosition;
            public Quaternion OriginalLocalRotation;
            /// <summary>
            /// The chain's random phase plus the point index.
            /// </summary>
            public float TurbulenceOffset;
            /// <summary>
            /// A unit vector perpendicular to Axis. It is built from world up, or from forward when
            /// the axis is within about 25 degrees of vertical (|dot| ≥ 0.9).
            /// </summary>
            public Vector3 LocalJointUp;
            public Quaternion SimulationSpaceRotation;
        }
        /// <summary>
        /// Simulation state for one chain: its body and its joint metadata, in point order.
        /// </summary>
        private class VerletChain
		{
            /// <summary>
            /// Passed by ref to UpdateStep each step.
            /// </summary>
            public Vector3 TurbulenceForce;
            public bool HasTurbulenceForce;

            /// <summary>
            /// Set to identity in CreateChain and used as-is when building the chain frame.
            /// </summary>
            public Quaternion RootParentRotation;

            /// <summary>
            /// The localToWorld matrix of the root's parent, or identity without a parent.
            /// Refreshed every frame in PrepareChain.
            /// </summary>
            public Matrix4x4 RootWorldMatrix;
            /// <summary>
            /// Holds only the translation to the root's local position.
            /// </summary>
            public Matrix4x4 RootLocalMatrix;
            public VerletBodyIndexed Body;
            
            public List<JointMetadata> Joints;
        }

        #region AnimationPostprocess override
        /// <summary>
        /// The next Process starts the chains at rest in the animated pose.
        /// </summary>
        public override void OnActivated()
        {
            m_wasJustActivated = true;
        }

        public override void OnUpdate(float deltaTime)
        {
        }

        /// <summary>
        /// Gives the joints back their animation output and drops the chains.
        /// </summary>
        public override void OnRemovedFromAnimator(MoonAnimator animator)
        {
            // Joints get the rotation read in the last PrepareChain, so they keep the animated
            // pose rather than the simulated one.
            foreach (VerletChain chain in m_verletChains)
            {
                foreach (JointMetadata joint in chain.Joints)
                {
                    if (!joint.HasInstanceTransform)
                    {
                        continue;
                    }
                    joint.InstanceTransform.localRotation = joint.AnimationOutputJointRotation;
                    if (OutputPosition)
                    {
                        joint.InstanceTransform.localPosition = joint.OriginalLocalPosition;
                    }
                }
            }
            // Process and writeout iterate this list, so the postprocess must be added again
            // before it runs.
            m_verletChains = null;
        }

        /// <summary>
        /// Builds one VerletChain per valid chain of JointChains from the joints' current pose.
        /// </summary>
        public override void OnAddedToAnimator(MoonAnimator animator)
        {
            // Must come first, because CreateChain evaluates the curve params.
            SyncCurves();
            // A new generator on each add, so chain phases are drawn afresh.
            m_rng = new Rng(GetInstanceID());
            m_verletChains = new List<VerletChain>();
            m_simulationTime = 0;
            m_transformDeterminantSign = 0;
            m_crossfadeBasedWeight = OnlyEnableDuringBaseLayerAnimationCrossfade ? CrossfadeEnableMinWeight : 1;

            foreach (JointChains.Chain chain in JointChains.Chains)
            {
                // Skipped chains leave no entry, so positions in m_verletChains need not match
                // positions in JointChains.Chains.
                if (JointChains.IsValidChain(chain.Data, chain.PinningMode))
                {
                    m_verletChains.Add(CreateChain(chain));
                }
            }
        }

        /// <summary>
        /// Reads the animated pose, places the fixed and rig points, adds the pose retain and
        /// parameter forces, steps every chain and writes the joints back.
        /// </summary>
        public override void Process(float deltaTime)
        {
            // A zero or negative delta time changes nothing, not even the activation flag.
            if (DisableVerletPostProcess || deltaTime <= 0f)
            {
                return;
            }

            // Setting the flag here makes the first frame back above the threshold start at rest
            // instead of jumping from a stale state.
            if (TotalWeight < MinimumWeight)
            {
                m_wasJustActivated = true;
                return;
            }

            // The phase advances here, before any chain is stepped.
            m_simulationTime += deltaTime * TurbulenceOscillationSpeed * 2f * Mathf.PI;

            MoonAnimator.AnimationInstance baseInstance = Animator.BaseLayer.CurrentAnimationInstance;
            // A simple crossfade counts while it still has a source, and an animated one counts
            // until IsDone. Any other instance type counts as not crossfading.
            bool crossfading = baseInstance is MoonAnimator.SimpleCrossfadeInstance simple ? simple.SourceAnimationInstance != null
                : baseInstance is MoonAnimator.AnimatedCrossfadeInstance animated && !animated.IsDone;
            // Outside base layer crossfades the weight eases (per second) down to the minimum.
            if (OnlyEnableDuringBaseLayerAnimationCrossfade)
            {
                // For example, weight 0.2, crossfading, speed 1 and dt 0.1 gives 0.3. MoveTowards
                // never passes the target.
                m_crossfadeBasedWeight = Mathf.MoveTowards(m_crossfadeBasedWeight, crossfading ? 1f : CrossfadeEnableMinWeight,
                    (crossfading ? CrossfadeEnableBlendInSpeed : CrossfadeEnableBlendOutSpeed) * deltaTime);
            }

            bool transformDeterminantChanged = false;
            if (DetectDeterminantSignChange)
            {
                Vector3 scale = Animator.EffectiveAnimatedObject.transform.lossyScale;
                int sign = scale.x * scale.y * scale.z < 0f ? -1 : 1;
                // The first measurement only stores the sign, so a mirrored object does not flag a
                // change on its first frame.
                transformDeterminantChanged = m_transformDeterminantSign != 0 && sign != m_transformDeterminantSign;
                m_transformDeterminantSign = sign;
            }

            // The default parameter has no name and so no value on any animator.
            Vector3 parameterForce = !string.IsNullOrEmpty(AdditionalForceParameter.Name) ? Animator.GetParameterValue(AdditionalForceParameter) : Vector3.zero;

            // Every chain is prepared before any is stepped, so each step starts from this frame's
            // pose and forces.
            foreach (VerletChain chain in m_verletChains)
            {
                PrepareChain(chain, parameterForce, deltaTime, crossfading);
            }
            // Cleared only after all chains are prepared, so each of them sees the same activation
            // state.
            m_wasJustActivated = false;

            if (Jobify)
            {
                // Job has no instance fields, so the frame's values travel through its static
                // fields. Current is cleared after the job completes.
                Job.Current = this;
                Job.AdditionalForce = parameterForce;
                Job.DeltaTime = deltaTime;
                Job.Weight = m_crossfadeBasedWeight;
                Job.TransformDeterminantChanged = transformDeterminantChanged;
                // One chain per batch; Complete blocks until every chain has been stepped.
                new Job().Schedule(m_verletChains.Count, 1).Complete();
                Job.Current = null;
            }
            else
            {
                for (int i = 0; i < m_verletChains.Count; ++i)
                {
                    UpdateChainParallel(deltaTime, i, parameterForce, m_crossfadeBasedWeight, transformDeterminantChanged);
                }
            }

            // Runs after all steps, so every joint reads final simulated points.
            WriteoutFinalLocalRotation();
        }
        #endregion
        #region Private Functions
        /// <summary>
        /// Points: an anchor at the chain's parent (when angular limits apply to the root and the
        /// root is not frozen), one per joint, an artificial last one with AnimateLastJointRotation,
        /// then one fixed rig point per simulated point. Links run between neighbours (stretch),
        /// every second point (bending), each point and its rig point (structure, support
        /// attraction, maximal deviation); angular constraints join neighbouring links.
        /// </summary>
        private VerletChain CreateChain(JointChains.Chain chain)
        {
            Transform[] transforms = chain.Data;
            int jointCount = transforms.Length;
            // With AnimateLastJointRotation, an 8-joint chain gets 9 points.
            int pointCount = jointCount + (AnimateLastJointRotation ? 1 : 0);

            VerletChain verletChain = new VerletChain();
            VerletBodyIndexed body = new VerletBodyIndexed();
            verletChain.Body = body;
            verletChain.Joints = new List<JointMetadata>();
            // The chain frame built in UpdateChainParallel carries the parent's rotation already.
            verletChain.RootParentRotation = Quaternion.identity;
            verletChain.TurbulenceForce = TurbulenceForce;
            verletChain.HasTurbulenceForce = TurbulenceForce != Vector3.zero;

            body.LinksAccuracy = VerletIterationCount;
            body.Gravity = new Vector3(0f, -10f, 0f) * Gravity;
            body.DistanceTolerance = DistanceTolerance;
            body.AngleTolerance = AngleTolerance;
            body.SpringDampingFactor = SpringDamping;
            body.RotationCenterRatio = RotationCenterRatio;
            body.RotationLocalSpaceExp = RotationLocalSpaceExp;
            // A random phase in [0, 2π) per chain, so chains do not swing in step.
            body.TurbulencePhase = m_rng.Range(0f, 2f * Mathf.PI);
            body.AttenuateTurbulence = AttenuateTurbulence;
            if (EnableColliders)
            {
                body.Colliders = Colliders;
                body.ColliderCount = Colliders.Length;
            }

            Vector3 rootAxis = BoneDirectionAxis;
            // A zero detected vector keeps BoneDirectionAxis. Otherwise the world direction is
            // brought into the root's local space.
            if (AutoDetectBoneDirectionAxis)
            {
                Vector3 detected = DetectChainBoneDirectionAxis(chain);
                if (detected != Vector3.zero)
                {
                    rootAxis = transforms[0].InverseTransformDirection(detected).normalized;
                }
            }

            Transform parent = chain.Parent;
            // The anchor becomes point 0, immovable, so the joint points start at index 1 and
            // FirstPoint records that offset.
            if (parent != null && EnableAngularConstraints && !FreezeRootJoint)
            {
                body.AddPoint(parent.position, VerletBodyIndexed.Point.ImovableMass);
                body.FirstPoint = 1;
            }

            for (int j = 0; j < pointCount; ++j)
            {
                JointMetadata joint = new JointMetadata();
                Vector3 position;
                if (j < jointCount)
                {
                    Transform instance = transforms[j];
                    joint.InstanceTransform = instance;
                    joint.HasInstanceTransform = true;
                    joint.OriginalLocalPosition = instance.localPosition;
                    joint.OriginalLocalRotation = instance.localRotation;
                    joint.AnimationOutputJointRotation = instance.localRotation;
                    joint.ResultLocalRotation = instance.localRotation;
                    joint.InstanceRootLocalPosition = transforms[0].InverseTransformPoint(instance.position);
                    // The root takes the detected or configured axis. An inner joint points at its
                    // next joint; the last joint copies the previous axis, or uses
                    // BoneDirectionAxis without auto-detection.
                    if (j == 0)
                    {
                        joint.Axis = rootAxis;
                    }
                    else if (AutoDetectBoneDirectionAxis && j + 1 < jointCount)
                    {
                        joint.Axis = instance.InverseTransformDirection(transforms[j + 1].position - instance.position).normalized;
                    }
                    else
                    {
                        joint.Axis = AutoDetectBoneDirectionAxis ? verletChain.Joints[j - 1].Axis : BoneDirectionAxis;
                    }
                    position = instance.position;
                }
                else
                {
                    // The artificial point reads transforms[jointCount - 2], so it needs at least
                    // two joints.
                    JointMetadata last = verletChain.Joints[j - 1];
                    float lastLinkLength = Vector3.Distance(transforms[jointCount - 2].position, transforms[jointCount - 1].position);
                    joint.Axis = last.Axis;
                    position = last.InstancePosition + last.InstanceTransform.rotation * last.Axis * (lastLinkLength * LastLinkLength);
                }
                joint.InstancePosition = position;
                joint.TurbulenceOffset = body.TurbulencePhase + j;
                // Swaps to forward near vertical, so the projection onto the axis plane does not
                // collapse to zero.
                joint.LocalJointUp = Vector3.ProjectOnPlane(Mathf.Abs(Vector3.Dot(joint.Axis.normalized, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward, joint.Axis).normalized;
                joint.SimulationSpaceRotation = Quaternion.identity;

                // The end pin applies to the last real joint, never to the artificial point.
                bool pinned = (j == 0 && chain.PinningMode != JointChains.PinningMode.NotPinned)
                    || (j == jointCount - 1 && chain.PinningMode == JointChains.PinningMode.StartEndPinned);
                // The damping is set every frame in PrepareChain, from the frame's delta time.
                joint.VerletPointIndex = body.AddPoint(position, pinned ? VerletBodyIndexed.Point.ImovableMass : 1f, 1f);
                joint.VerletLinkIndex = -1;
                verletChain.Joints.Add(joint);
            }

            // Stretch links, joint j to j + 1; the anchor link comes first when there is an anchor.
            int anchorLink = -1;
            if (body.FirstPoint > 0)
            {
                anchorLink = body.AddLink(0, body.FirstPoint, Vector3.Distance(parent.position, transforms[0].position), 1f);
            }
            for (int j = 0; j + 1 < pointCount; ++j)
            {
                // For 5 points, t runs 0, 0.25, 0.5, 0.75. The tip point gets no stretch link.
                float t = j / (float)(pointCount - 1);
                JointMetadata joint = verletChain.Joints[j];
                int next = verletChain.Joints[j + 1].VerletPointIndex;
                // Rest lengths come from the setup pose.
                joint.VerletLinkIndex = body.AddLink(joint.VerletPointIndex, next, Vector3.Distance(joint.InstancePosition, verletChain.Joints[j + 1].InstancePosition), StiffnessCurveParam.Evaluate(t));
            }

            // Bending links skip one point.
            for (int j = 0; j + 2 < pointCount; ++j)
            {
                float stiffness = BendingStiffnessCurveParam.Evaluate(j / (float)(pointCount - 1));
                // A zero or negative curve value adds no bending link.
                if (stiffness > 0f)
                {
                    body.AddLink(verletChain.Joints[j].VerletPointIndex, verletChain.Joints[j + 2].VerletPointIndex, Vector3.Distance(verletChain.Joints[j].InstancePosition, verletChain.Joints[j + 2].InstancePosition), stiffness);
                }
            }

            if (EnableAngularConstraints)
            {
                for (int j = 0; j + 1 < pointCount; ++j)
                {
                    // The constraint joins the link into joint j with the link out of it. For the
                    // root, the incoming link is the anchor link.
                    int previousLink = j == 0 ? anchorLink : verletChain.Joints[j - 1].VerletLinkIndex;
                    if (previousLink < 0)
                    {
                        continue;
                    }
                    float t = j / (float)(pointCount - 1);
                    float maxAngle2 = SplitAngularConstraints ? AngularLimitCurveParam2.Evaluate(t) : 180f;
                    body.AddAngularConstraint(previousLink, verletChain.Joints[j].VerletLinkIndex, AngularLimitCurveParam.Evaluate(t), maxAngle2);
                }
            }

            // Rig point j sits at RigPositionsIndex + j, after every movable point.
            body.RigPositionsIndex = body.Points.Length;
            for (int j = 0; j < pointCount; ++j)
            {
                body.AddPoint(verletChain.Joints[j].InstancePosition, VerletBodyIndexed.Point.ImovableMass);
            }

            for (int j = 0; j < pointCount; ++j)
            {
                JointMetadata joint = verletChain.Joints[j];
                // Pinned points follow the pose directly, so they get no links to their rig
                // points.
                if (body.Points[joint.VerletPointIndex].InverseMass <= 0f)
                {
                    continue;
                }
                float t = j / (float)(pointCount - 1);
                int rigPoint = body.RigPositionsIndex + j;

                float structure = StructureStiffnessCurveParam.Evaluate(t);
                if (structure > 0f)
                {
                    // Rest distance zero pulls the point onto its rig point.
                    body.AddLink(joint.VerletPointIndex, rigPoint, 0f, structure, VerletBodyIndexed.Link.Equality, VelocityScale);
                }

                float support = SupportAttractionCurveParam.Evaluate(t);
                if (support > 0f && j < SupportJointCount)
                {
                    body.AddLink(joint.VerletPointIndex, rigPoint, 0f, Mathf.Clamp01(support));
                }

                float maxDeviation = j == 0 ? MaxRootDeviationFromPoseDistance : MaxDeviationFromPoseDistance;
                if (maxDeviation > 0f)
                {
                    // Only limits the distance from above; within maxDeviation the point moves
                    // freely.
                    body.AddLink(joint.VerletPointIndex, rigPoint, maxDeviation, 1f, VerletBodyIndexed.Link.InEqualityLessThan);
                }
            }

            Transform root = transforms[0];
            verletChain.RootWorldMatrix = root.parent != null ? root.parent.localToWorldMatrix : Matrix4x4.identity;
            verletChain.RootLocalMatrix = Matrix4x4.Translate(root.localPosition);
            // Starting the previous frame at the current one avoids a jump on the first step.
            body.PreviousLocalToWorldMatrix = verletChain.RootWorldMatrix * verletChain.RootLocalMatrix;
            return verletChain;
        }

        /// <summary>
        /// Serial part of a frame for one chain: reads the animated pose (or the pose at setup when
        /// the joints are not animated), moves the fixed and rig points there, sets the damping
        /// and adds the pose retain and parameter forces to the free points.
        /// </summary>
        private void PrepareChain(VerletChain chain, Vector3 parameterForce, float deltaTime, bool crossfading)
        {
            VerletBodyIndexed body = chain.Body;
            List<JointMetadata> joints = chain.Joints;
            int pointCount = joints.Count;

            foreach (JointMetadata joint in joints)
            {
                if (!joint.HasInstanceTransform)
                {
                    continue;
                }
                if (JointsAreAnimated)
                {
                    // This frame's animation output is whatever localRotation holds now. The else
                    // branch restores the setup pose first, so an earlier simulated rotation is
                    // not read back as animation.
                    joint.AnimationOutputJointRotation = joint.InstanceTransform.localRotation;
                }
                else
                {
                    joint.AnimationOutputJointRotation = joint.OriginalLocalRotation;
                    joint.InstanceTransform.localRotation = joint.OriginalLocalRotation;
                    if (OutputPosition)
                    {
                        joint.InstanceTransform.localPosition = joint.OriginalLocalPosition;
                    }
                }
                // Also gives UpdateChainParallel the root's animated rotation.
                joint.ResultLocalRotation = joint.AnimationOutputJointRotation;
            }

            for (int j = 0; j < pointCount; ++j)
            {
                JointMetadata joint = joints[j];
                if (joint.HasInstanceTransform)
                {
                    // Read after the rotations above, so the position reflects this frame's pose.
                    joint.InstancePosition = joint.InstanceTransform.position;
                }
                else
                {
                    JointMetadata last = joints[j - 1];
                    // The link rest distance equals the length chosen at creation, so the
                    // artificial point keeps its offset.
                    float length = body.Links[last.VerletLinkIndex].RestDistance;
                    joint.InstancePosition = last.InstancePosition + last.InstanceTransform.rotation * last.Axis.normalized * length;
                }
                // Rig points always take the pose.
                body.SetPointCurrentAndPrevPositions(body.RigPositionsIndex + j, joint.InstancePosition);
                // Pinned points always follow the pose. On activation every point snaps, with
                // current and previous positions equal.
                if (m_wasJustActivated || body.Points[joint.VerletPointIndex].InverseMass <= 0f)
                {
                    body.SetPointCurrentAndPrevPositions(joint.VerletPointIndex, joint.InstancePosition);
                }
            }

            Transform root = joints[0].InstanceTransform;
            if (body.FirstPoint > 0)
            {
                // The anchor follows the root's parent.
                body.SetPointCurrentAndPrevPositions(0, root.parent.position);
            }

            chain.RootWorldMatrix = root.parent != null ? root.parent.localToWorldMatrix : Matrix4x4.identity;
            chain.RootLocalMatrix = Matrix4x4.Translate(root.localPosition);
            if (m_wasJustActivated)
            {
                // Reset on activation, so the chain frame does not appear to have moved since the
                // last active frame.
                body.PreviousLocalToWorldMatrix = chain.RootWorldMatrix * chain.RootLocalMatrix;
            }

            if (CollisionPlane != null)
            {
                body.UseCollisionPlane = true;
                body.SetCollisionPlace(CollisionPlane.up, CollisionPlane.position);
            }
            else
            {
                body.UseCollisionPlane = false;
            }

            for (int j = 0; j < pointCount; ++j)
            {
                JointMetadata joint = joints[j];
                int pointIndex = joint.VerletPointIndex;
                if (body.Points[pointIndex].InverseMass <= 0f)
                {
                    continue;
                }

                float t = j / (float)(pointCount - 1);
                // The damping curve gives the rate per second at which the velocity fades.
                body.Points[pointIndex].Damping = Mathf.Exp(-DampingCurveParam.Evaluate(t) * deltaTime);
                float retainForce = UseAnimationPoseRetainForceTip ? Mathf.Lerp(AnimationPoseRetainForce, AnimationPoseRetainForceTip, t) : AnimationPoseRetainForce;
                // Zero leaves the usual retain force during crossfades, like the other zero-off settings.
                if (crossfading && AnimationPoseRetainForceDuringCrossfade > 0f)
                {
                    retainForce = AnimationPoseRetainForceDuringCrossfade;
                }
                // The force grows with the distance from the animated position.
                body.AddForceToPoint(pointIndex, (joint.InstancePosition - body.Points[pointIndex].Position) * retainForce);
                body.AddForceToPoint(pointIndex, parameterForce);

                // The constraint whose first link starts at joint j - 1 takes its up vector from
                // that joint's animated rotation. Pinned points skip this.
                if (SplitAngularConstraints && j > 0 && body.AngularConstraints != null && joints[j - 1].HasInstanceTransform)
                {
                    Vector3 up = joints[j - 1].InstanceTransform.rotation * joints[j - 1].LocalJointUp;
                    for (int c = 0; c < body.AngularConstraints.Length; ++c)
                    {
                        if (body.AngularConstraints[c].IndexL1 == joints[j - 1].VerletLinkIndex)
                        {
                            body.AngularConstraints[c].up = up;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Steps one chain by index, so both the serial loop and Job can call it. It builds the
        /// chain's target frame from the root's parent, local position and animated rotation, then
        /// calls UpdateStep.
        /// </summary>
        private unsafe void UpdateChainParallel(float deltaTime, int chainIndex, Vector3 additionalForce, float weight, bool transformDeterminantChanged)
        {
            // The first joint point comes after the anchor, when there is one.
            int pointerOffset = m_verletChains[chainIndex].Body.FirstPoint;
            // Simulated position, not the animated one.
            Vector3 rootCurrentPosition = m_verletChains[chainIndex].Body.Points[pointerOffset].Position;
            Matrix4x4 localToWorld = m_verletChains[chainIndex].RootWorldMatrix;
            // Still the animated rotation at this point, set in PrepareChain.
            Quaternion rootRotation = m_verletChains[chainIndex].Joints[0].ResultLocalRotation;
            Matrix4x4 targetTransform;
            Matrix4x4 worldToLocal;
            if (FreezeRootJoint == false)
            {
                // these matrix transposes are somewhat weird but this has to be used, there seems to be a different convention between unity and other libs
                if (RotationCenterRatio > 0)
				{
                    worldToLocal = localToWorld.inverse;
                    // The simulated root position in the parent's space; it becomes the
                    // translation at the end of this branch.
                    Vector3 rootPosition = worldToLocal.MultiplyPoint(rootCurrentPosition);
                    targetTransform = localToWorld * m_verletChains[chainIndex].RootLocalMatrix * Matrix4x4.Rotate(rootRotation);
                    targetTransform = Matrix4x4.Inverse(m_verletChains[chainIndex].RootParentRotation.ToMatrix()) * targetTransform * Matrix4x4.Inverse(rootRotation.ToMatrix());
                    // The frame is moved from the root's animated local position to its simulated one.
                    targetTransform = targetTransform * Matrix4x4.Inverse(m_verletChains[chainIndex].RootLocalMatrix) * Matrix4x4.Translate(rootPosition);
                }
                else
                {
                    targetTransform = localToWorld * m_verletChains[chainIndex].RootLocalMatrix * Matrix4x4.Rotate(rootRotation);
                    targetTransform = Matrix4x4.Inverse(m_verletChains[chainIndex].RootParentRotation.ToMatrix()) * targetTransform * Matrix4x4.Inverse(rootRotation.ToMatrix());
                }
            }
            else
            {
                // A frozen root with an anchor point is reported and the chain is not stepped this
                // frame.
                if (m_verletChains[chainIndex].Body.FirstPoint != 0)
				{
                    DebugUtils.Error("Not supported, m_verletChains[chainIndex].Body.FirstPoint = " + m_verletChains[chainIndex].Body.FirstPoint);
                    return;
				}
                worldToLocal = localToWorld.inverse;
                Vector3 rootPosition = worldToLocal.MultiplyPoint(rootCurrentPosition);

                // these matrix transposes are somewhat weird but this has to be used, there seems to be a different convention between unity and other libs
                targetTransform = m_verletChains[chainIndex].RootLocalMatrix * Matrix4x4.Rotate(rootRotation);
                targetTransform = localToWorld * Matrix4x4.Inverse(m_verletChains[chainIndex].RootParentRotation.ToMatrix()) * targetTransform * Matrix4x4.Inverse(rootRotation.ToMatrix());
            }
            // The root's axis and result rotation are passed by ref, so UpdateStep writes the
            // root's result directly. The previous matrix goes by address, so the stored field is
            // used rather than a copy. The weight is the crossfade weight times TotalWeight.
            m_verletChains[chainIndex].Body.UpdateStep(
                ref m_verletChains[chainIndex].Joints.ArrayElementAt(0).Axis,
                ref m_verletChains[chainIndex].Joints.ArrayElementAt(0).ResultLocalRotation,
                AdditionalForceParameter.UseDirectValue,
                AdditionalForce,
                weight * TotalWeight,
                Gravity == 0 && AdditionalForce == Vector3.zero,
                transformDeterminantChanged,
                deltaTime,
                (Matrix4x4*) UnsafeUtility.AddressOf(ref m_verletChains[chainIndex].Body.PreviousLocalToWorldMatrix),
                (Matrix4x4*) UnsafeUtility.AddressOf(ref targetTransform),
                ref m_verletChains[chainIndex].TurbulenceForce,
                m_simulationTime);
        }
        #region Determinant
        /// <summary>
        /// Turns each joint from its animated rotation so its axis follows the simulated link to
        /// the next point, root to tip, and blends the result in by TotalWeight (times the
        /// crossfade weight). The root's result comes from UpdateStep; a frozen root keeps the
        /// animation.
        /// </summary>
        private void WriteoutFinalLocalRotation()
        {
            // Clamped, so a TotalWeight above 1 does not overshoot the simulated pose.
            float weight = Mathf.Clamp01(TotalWeight * m_crossfadeBasedWeight);
            foreach (VerletChain chain in m_verletChains)
            {
                VerletBodyIndexed body = chain.Body;
                List<JointMetadata> joints = chain.Joints;
                for (int j = 0; j < joints.Count; ++j)
                {
                    JointMetadata joint = joints[j];
                    if (!joint.HasInstanceTransform)
                    {
                        continue;
                    }

                    Transform instance = joint.InstanceTransform;
                    Quaternion animated = joint.AnimationOutputJointRotation;
                    // MaintainUpVector turns the root here as well, keeping each joint's up.
                    if (j == 0 && (FreezeRootJoint || !MaintainUpVector))
                    {
                        if (FreezeRootJoint)
                        {
                            joint.ResultLocalRotation = animated;
                        }
                    }
                    else if (j + 1 < joints.Count)
                    {
                        // Setting the animated rotation first makes instance.rotation the animated
                        // world rotation under the parent's new pose. Joints run root to tip, so
                        // the parents have already been written.
                        instance.localRotation = animated;
                        Quaternion world = instance.rotation;
                        // The simulated direction from this point to the next.
                        Vector3 simulated = body.Points[joints[j + 1].VerletPointIndex].Position - body.Points[joint.VerletPointIndex].Position;
                        // With MaintainUpVector, the look rotation carries the rest frame (Axis,
                        // LocalJointUp) onto the simulated direction and the animated up.
                        // Otherwise the shortest rotation turns the animated axis onto the link.
                        world = MaintainUpVector
                            ? Quaternion.LookRotation(simulated, world * joint.LocalJointUp) * Quaternion.Inverse(Quaternion.LookRotation(joint.Axis, joint.LocalJointUp))
                            : Quaternion.FromToRotation(world * joint.Axis, simulated) * world;
                        Quaternion parentRotation = instance.parent != null ? instance.parent.rotation : Quaternion.identity;
                        joint.ResultLocalRotation = Quaternion.Inverse(parentRotation) * world;
                    }
                    else
                    {
                        // The last real joint has no next point unless AnimateLastJointRotation
                        // added one, so it keeps the animation.
                        joint.ResultLocalRotation = animated;
                    }

                    // A weight of 0 gives the animation and 1 gives the full simulated rotation.
                    instance.localRotation = Quaternion.Slerp(animated, joint.ResultLocalRotation, weight);
                    // Pinned points are not moved.
                    if (OutputPosition && body.Points[joint.VerletPointIndex].InverseMass > 0f)
                    {
                        instance.position = Vector3.Lerp(joint.InstancePosition, body.Points[joint.VerletPointIndex].Position, weight);
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Returns an unnormalized vector along the chain's first bone, bone 0 to bone 1, which
        /// needs at least two bones.
        /// </summary>
        private Vector3 DetectChainBoneDirectionAxis(JointChains.Chain chain)
        {
            Vector3 startPos;
            Vector3 endPos;
            // All three branches give Bones[1] - Bones[0]. With Bones[0] at (0,0,0) and Bones[1]
            // at (0,1,0), the template branch starts at (0,-1,0) and ends at (0,0,0), which gives
            // (0,1,0).
            if (chain.Parent != null)
            {
                startPos = chain.Bones[0].BonePosition;
                endPos = chain.Bones[1].BonePosition;
            }
            else
            {
                startPos = chain.Template == null ? 
                    chain.Bones[0].BonePosition : 
                    chain.Bones[0].BonePosition - (chain.Bones[1].BonePosition - chain.Bones[0].BonePosition);
                endPos = chain.Template == null ? chain.Bones[1].BonePosition : chain.Bones[0].BonePosition;
            }
            return endPos - startPos;
        }
        #endregion
        #region Serialization hooks
        /// <summary>
        /// Copies each authoring curve into its evaluated param. This must run before CreateChain
        /// for curve edits to reach new chains.
        /// </summary>
        public void SyncCurves()
        {
            StiffnessCurveParam.FromAnimationCurve(StiffnessCurve);
            BendingStiffnessCurveParam.FromAnimationCurve(BendingStiffnessCurve);
            StructureStiffnessCurveParam.FromAnimationCurve(StructureStiffnessCurve);
            AngularLimitCurveParam.FromAnimationCurve(AngularLimitCurve);
            AngularLimitCurveParam2.FromAnimationCurve(AngularLimitCurve2);
            SupportAttractionCurveParam.FromAnimationCurve(SupportAttractionCurve);
            DampingCurveParam.FromAnimationCurve(DampingCurve);
        }
        /// <summary>
        /// Keeps the params in step with the curves whenever Unity serializes the component.
        /// </summary>
        public void OnBeforeSerialize()
        {
            SyncCurves();
        }

        public void OnAfterDeserialize()
        {
        }
        #endregion

        /// <summary>
        /// Size 1 gives the struct without instance fields a non-zero size. Execute forwards one
        /// chain index to Current, using the static values Process sets before scheduling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 1)]
        private struct Job : IJobParallelFor
		{
            public static VerletPhysicsAnimationPostprocess Current;
            public static Vector3 AdditionalForce;
            public static float DeltaTime;
            public static float Weight;
            public static bool TransformDeterminantChanged;

            public void Execute(int chainIndex)
			{
                Current.UpdateChainParallel(DeltaTime, chainIndex, AdditionalForce, Weight, TransformDeterminantChanged);
			}
		}
	}
}
#pragma warning restore CS1660
