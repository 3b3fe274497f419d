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
        /// A global switch shared by every instance of this postprocess.
        /// </summary>
        public static bool DisableVerletPostProcess = false;
        #region Settings

        [Header("Main")]
        [Tooltip("Definition of the joint chains which will be simulated.")]
        public JointChains JointChains;
        [Tooltip("A list of sphere collider transforms")]
        public Transform[] Colliders;
        public Transform CollisionPlane;
        [Tooltip("The number that determines the position of this postprocess in an animated object postprocess chain.")]
        public int OrderNumber = 0;
        /// <summary>
        /// Minimum weight for this postprocess.
        /// </summary>
        public float MinimumWeight = 0.001f;
        public override float TotalWeight { get => base.TotalWeight; }
        public override int Order { get => OrderNumber; }
        public override bool RequiresOnUpdate { get => false; }
        [Header("Simulation")]
        [Range(0, 100)] [Tooltip("Precision of the simulation. Usually value around 3 will do.")]
        public int VerletIterationCount = 5;
        /// <summary>
        /// Any value above zero selects the root-relative rotation center path in
        /// UpdateChainParallel. The size of the value is not read there.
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
        public AnimationCurve AngularLimitCurve2 = AnimationCurve.Constant(0f, 1f, 0f);
        [Tooltip("The simulation will snap back to rig positions at rest. Specified radii set the stiffness. Low values to allow some motion.")]
        public AnimationCurve SupportAttractionCurve = AnimationCurve.Constant(0f, 1f, 0f); 
        /// <summary>
        /// Number of support joints.
        /// </summary>
        public int SupportJointCount = 5;
        [Tooltip("How fast will the velocity of the simulation joints diminish.")]
        public AnimationCurve DampingCurve = AnimationCurve.Constant(0f, 1f, 1f);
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
        public float DistanceTolerance = 0.01f;
        public float AngleTolerance = 0.001f;
        [Tooltip("Scaling factor for gravity. Use 1 for (0, -10, 0) gravity, 0 for no gravity")]
        public float Gravity = 1;
        [Header("Simulation Toggles")]
        public bool EnableColliders = false;
        public bool EnableAngularConstraints = false;
        public bool SplitAngularConstraints = false;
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
        public bool OutputPosition = false;
        public bool UseForceBasedStiffness = false;
        [Tooltip("How strongly will the simulated chain try match the current animation result pose.")]
        [Range(0f, 5000f)]
        public float AnimationPoseRetainForce = 50;
        public bool UseAnimationPoseRetainForceTip = false;
        [Range(0f, 5000f)]
        public float AnimationPoseRetainForceTip = 0;
        public float AnimationPoseRetainForceDuringCrossfade = 0;
        [Range(1f, 10f)]
        public float AnimationRetainForceGravityFactor = 1;
        public float MaxRootDeviationFromPoseDistance = 0;
        public float MaxDeviationFromPoseDistance = 0;
        [Tooltip("What is the local space axis which points from a joint to the next joint.")]
        public Vector3 BoneDirectionAxis = Vector3.right;
        public bool AutoDetectBoneDirectionAxis = true;
        /// <summary>
        /// The extra joint lets the rotation of the last real joint be derived from a link, since a
        /// joint's rotation comes from the direction to its child.
        /// </summary>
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
        public bool Jobify = false;
        public bool UseOptimizedValueWriteout = false;
        public bool DetectDeterminantSignChange = false;
        public bool OnlyEnableDuringBaseLayerAnimationCrossfade = false;
        public float CrossfadeEnableBlendInSpeed = 1;
        public float CrossfadeEnableBlendOutSpeed = 1;
        public float CrossfadeEnableMinWeight = 0;
        #endregion


        #region Private fields
        private IRng m_rng;
        private bool m_wasJustActivated = false;
        private int m_transformDeterminantSign = 0;

        private List<VerletChain> m_verletChains;
        private float m_simulationTime = 0;
        private float m_crossfadeBasedWeight = 0;
        #endregion

        /// <summary>
        /// Per-joint data that links a skeleton transform to its point and link in the Verlet body.
        /// </summary>
        private class JointMetadata
		{
            public Transform InstanceTransform;
            public bool HasInstanceTransform;
            public Vector3 InstancePosition;
            public Vector3 InstanceRootLocalPosition;
            /// <summary>
            /// Animation output rotation, from 1 frame delay (actualized in OnUpdate)
            /// </summary>
            public Quaternion AnimationOutputJointRotation;
            /// <summary>
            /// Target anim + verlet
            /// </summary>
            public Quaternion ResultLocalRotation;
            public int VerletPointIndex;
            public int VerletLinkIndex;
            public Vector3 Axis;
            public Vector3 OriginalLocalPosition;
            public Quaternion OriginalLocalRotation;
            public float TurbulenceOffset;
            public Vector3 LocalJointUp;
            public Quaternion SimulationSpaceRotation;
        }
        /// <summary>
        /// One simulated chain. Body owns the points, and Joints[0] is the chain root used by
        /// UpdateChainParallel.
        /// </summary>
        private class VerletChain
		{
            public Vector3 TurbulenceForce;
            public bool HasTurbulenceForce;

            /// <summary>
            /// Rotation of the root's parent. It is factored out of the target transform on both
            /// sides.
            /// </summary>
            public Quaternion RootParentRotation;

            public Matrix4x4 RootWorldMatrix;
            public Matrix4x4 RootLocalMatrix;
            public VerletBodyIndexed Body;
            
            public List<JointMetadata> Joints;
        }

        #region AnimationPostprocess override
        public override void OnActivated()
        {
        }

        public override void OnUpdate(float deltaTime)
        {
        }

        public override void OnRemovedFromAnimator(MoonAnimator animator)
        {
        }

        public override void OnAddedToAnimator(MoonAnimator animator)
        {
        }

        public override void Process(float deltaTime)
        {
        }
        #endregion
        #region Private Functions
        /// <summary>
        /// Advances one chain by one step. It only reads shared settings and touches only
        /// m_verletChains[chainIndex], so separate chain indices can run side by side from the
        /// parallel job.
        /// </summary>
        private unsafe void UpdateChainParallel(float deltaTime, int chainIndex, Vector3 additionalForce, float weight, bool transformDeterminantChanged)
        {
            int pointerOffset = m_verletChains[chainIndex].Body.FirstPoint;
            Vector3 rootCurrentPosition = m_verletChains[chainIndex].Body.Points[pointerOffset].CurrentPosition;
            Matrix4x4 localToWorld = m_verletChains[chainIndex].RootWorldMatrix;
            Quaternion rootRotation = m_verletChains[chainIndex].Joints[0].ResultLocalRotation;
            Matrix4x4 targetTransform;
            Matrix4x4 worldToLocal;
            if (FreezeRootJoint == false)
            {
                // these matrix transposes are somewhat weird but this has to be used, there seems to be a different convention between unity and other libs
                if (RotationCenterRatio > 0)
				{
                    worldToLocal = localToWorld.inverse;
                    Vector3 rootPosition = worldToLocal.MultiplyPoint(rootCurrentPosition);
                    targetTransform = localToWorld * m_verletChains[chainIndex].RootLocalMatrix * Matrix4x4.Rotate(rootRotation);
                    // The root parent rotation is removed on the left and the root joint rotation
                    // on the right, so only the chain's frame remains and that rotation is not
                    // applied twice.
                    targetTransform = Matrix4x4.Inverse(m_verletChains[chainIndex].RootParentRotation.ToMatrix()) * targetTransform * Matrix4x4.Inverse(rootRotation.ToMatrix());
                    targetTransform = Matrix4x4.Inverse(Matrix4x4.Translate(-rootCurrentPosition) * targetTransform) * Matrix4x4.Translate(rootPosition) * Matrix4x4.Translate(rootCurrentPosition - rootPosition) * targetTransform;
                }
                else
                {
                    targetTransform = localToWorld * m_verletChains[chainIndex].RootLocalMatrix * Matrix4x4.Rotate(rootRotation);
                    targetTransform = Matrix4x4.Inverse(m_verletChains[chainIndex].RootParentRotation.ToMatrix()) * targetTransform * Matrix4x4.Inverse(rootRotation.ToMatrix());
                }
            }
            else
            {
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
            // Axis and ResultLocalRotation of the first joint are passed by reference into the
            // joint list's backing storage, so the solver writes straight into the chain metadata.
            // The list must not be resized while a step runs.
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
        private void WriteoutFinalLocalRotation()
        {
        }
        #endregion
        /// <summary>
        /// Returns an unnormalized vector along the chain's first bone. A chain with a parent uses
        /// bone 0 to bone 1, which needs at least two bones.
        /// </summary>
        private Vector3 DetectChainBoneDirectionAxis(JointChains.Chain chain)
        {
            Vector3 startPos;
            Vector3 endPos;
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
                endPos = chain.Bones[0].BonePosition;
            }
            return endPos - startPos;
        }
        #endregion
        #region Serialization hooks
        /// <summary>
        /// Copies every inspector AnimationCurve into its ClothCurveParam. A new curve setting
        /// needs a line here as well, or its param falls out of date when the object is serialized.
        /// </summary>
        public void SyncCurves()
        {
            StiffnessCurveParam.SyncCurve(StiffnessCurve);
            BendingStiffnessCurveParam.SyncCurve(BendingStiffnessCurve);
            StructureStiffnessCurveParam.SyncCurve(StructureStiffnessCurve);
            AngularLimitCurveParam.SyncCurve(AngularLimitCurve);
            AngularLimitCurveParam2.SyncCurve(AngularLimitCurve2);
            SupportAttractionCurveParam.SyncCurve(SupportAttractionCurve);
            DampingCurveParam.SyncCurve(DampingCurve);
        }
        public void OnBeforeSerialize()
        {
            SyncCurves();
        }

        public void OnAfterDeserialize()
        {
        }
        #endregion

        /// <summary>
        /// The job has no instance fields and reads all of its inputs from statics. Only one batch
        /// can be scheduled at a time, and the statics must be set before scheduling and kept until
        /// the job completes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 1)]
        private struct Job : IJobParallelFor
		{
            public static VerletPhysicsAnimationPostprocess Current;
            public static Vector3 AdditionalForce;
            public static float DeltaTime;
            public static float Weight;
            public static bool TransformDeterminantChanged;

            /// <summary>
            /// Each index is one chain in m_verletChains, so the job length must not exceed the
            /// chain count.
            /// </summary>
            public void Execute(int chainIndex)
			{
                Current.UpdateChainParallel(DeltaTime, chainIndex, AdditionalForce, Weight, TransformDeterminantChanged);
			}
		}
	}
}
#pragma warning restore CS1660
