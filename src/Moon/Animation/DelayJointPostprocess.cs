using System;

using Unity.Collections;

using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Jobs;
using UnityEngine.Playables;

namespace Moon.Animation
{
    /// <summary>
    /// Animation job that lags joint rotations toward the animated pose, blended in by Weight.
    /// </summary>
    public struct DelayJointPostprocessJob : IAnimatorPostprocessJob, IAnimationJob
    {
        public float Weight;

        /// <summary>
        /// Set to jump the stored rotations straight to the target instead of smoothing toward it.
        /// </summary>
        public bool Snap;

        /// <summary>
        /// Parallel arrays: index i in every array refers to the same joint, so they must share one
        /// length.
        /// </summary>
        public NativeArray<TransformStreamHandle> DelayedRotationsTransformHandles;

        public NativeArray<float> DelayedRotationsSmoothTimes;

        public NativeArray<Quaternion> DelayedRotationsCurrentValues;

        /// <summary>
        /// Per-joint velocity state carried between frames by SmoothDamp; it must persist for the
        /// lag to stay continuous.
        /// </summary>
        public NativeArray<Quaternion> DelayedRotationsDerivatives;

        public Quaternion RigRotation;

        public void ProcessAnimation(AnimationStream stream)
        {
        }

        public void ProcessRootMotion(AnimationStream stream)
        {
        }

        /// <summary>
        /// Moves rot toward target over roughly time seconds, updating derivative in place.
        /// </summary>
        private Quaternion SmoothDamp(Quaternion rot, Quaternion target, ref Quaternion derivative, float time, float deltaTime)
        {
            return default;
        }
    }

    public class DelayJointPostprocess : MonoBehaviour, IAnimatorGetPlayer
    {
        public DelayJointPostprocessBase job;

        public IAnimatorPostprocessPlayerCompatible GetPlayer()
        {
            return null;
        }
    }

    /// <summary>
    /// Serializable so Joints can be authored on the owning DelayJointPostprocess component.
    /// </summary>
    [Serializable]
    public class DelayJointPostprocessBase : JobBasedAnimatorPostprocess<DelayJointPostprocessJob>
    {
        [Serializable]
        public class JointData
        {
            public Transform Transform;

            public float RotationSmoothTime;
        }

        public JointData[] Joints;

        /// <summary>
        /// Sign of the previous determinant, kept so a handedness flip between updates can be
        /// noticed.
        /// </summary>
        private float m_previousDeterminantSign;

        protected override void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
        }

        /// <summary>
        /// Creates the native arrays sized to Joints; OnDeallocateJobData must dispose them.
        /// </summary>
        protected override void OnAllocateJobData()
        {
        }

        protected override void OnDeallocateJobData()
        {
        }
    }
}
