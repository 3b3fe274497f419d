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

        /// <summary>
        /// Each joint's rotation in the rig's space (RigRotation) trails the animated one: the
        /// stored rotation is smoothed toward it (or snapped with Snap), and the joint takes the
        /// stored rotation blended in by Weight.
        /// </summary>
        public void ProcessAnimation(AnimationStream stream)
        {
            var deltaTime = stream.deltaTime;
            var inverseRigRotation = Quaternion.Inverse(RigRotation);

            for (var i = 0; i < DelayedRotationsTransformHandles.Length; ++i)
            {
                var handle = DelayedRotationsTransformHandles[i];
                var localRotation = handle.GetLocalRotation(stream);
                var rotation = handle.GetRotation(stream);
                var target = inverseRigRotation * rotation;

                var current = DelayedRotationsCurrentValues[i];
                var derivative = DelayedRotationsDerivatives[i];
                if (Snap)
                {
                    current = target;
                    derivative = new Quaternion(0f, 0f, 0f, 0f);
                }
                else
                {
                    current = SmoothDamp(current, target, ref derivative, DelayedRotationsSmoothTimes[i], deltaTime);
                }
                DelayedRotationsCurrentValues[i] = current;
                DelayedRotationsDerivatives[i] = derivative;

                // The delayed rotation is in the rig's space; the parent's rotation is taken out to
                // set it as a local rotation.
                var delayedRotation = RigRotation * Quaternion.Slerp(target, current, Weight);
                handle.SetLocalRotation(stream, localRotation * Quaternion.Inverse(rotation) * delayedRotation);
            }
        }

        public void ProcessRootMotion(AnimationStream stream)
        {
        }

        /// <summary>
        /// Moves rot toward target over roughly time seconds, updating derivative in place.
        /// </summary>
        private Quaternion SmoothDamp(Quaternion rot, Quaternion target, ref Quaternion derivative, float time, float deltaTime)
        {
            if (deltaTime <= 0f)
                return rot;

            // q and -q are the same rotation; the target on rot's side is taken so the shorter way
            // is smoothed.
            var dot = rot.x * target.x + rot.y * target.y + rot.z * target.z + rot.w * target.w;
            var sign = dot < 0f ? -1f : 1f;
            target = new Quaternion(target.x * sign, target.y * sign, target.z * sign, target.w * sign);

            var result = new Quaternion(
                Mathf.SmoothDamp(rot.x, target.x, ref derivative.x, time, float.PositiveInfinity, deltaTime),
                Mathf.SmoothDamp(rot.y, target.y, ref derivative.y, time, float.PositiveInfinity, deltaTime),
                Mathf.SmoothDamp(rot.z, target.z, ref derivative.z, time, float.PositiveInfinity, deltaTime),
                Mathf.SmoothDamp(rot.w, target.w, ref derivative.w, time, float.PositiveInfinity, deltaTime)).normalized;

            // The derivative is kept tangent to the unit sphere at the result.
            var along = derivative.x * result.x + derivative.y * result.y + derivative.z * result.z + derivative.w * result.w;
            derivative = new Quaternion(
                derivative.x - along * result.x,
                derivative.y - along * result.y,
                derivative.z - along * result.z,
                derivative.w - along * result.w);

            return result;
        }
    }

    public class DelayJointPostprocess : MonoBehaviour, IAnimatorGetPlayer
    {
        public DelayJointPostprocessBase job;

        public IAnimatorPostprocessPlayerCompatible GetPlayer()
        {
            return job;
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

        /// <summary>
        /// Takes the weight and the rig's rotation. The stored rotations snap to the animated pose
        /// on the first update and whenever the sign of the rig's scale determinant flips.
        /// </summary>
        protected override void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
            var rig = GetRig();
            var scale = rig.lossyScale;
            var determinantSign = scale.x * scale.y * scale.z < 0f ? -1f : 1f;

            Job.Weight = updateData.Weight;
            Job.RigRotation = rig.rotation;
            Job.Snap = determinantSign != m_previousDeterminantSign;
            m_previousDeterminantSign = determinantSign;
        }

        /// <summary>
        /// Creates the native arrays sized to Joints; OnDeallocateJobData must dispose them.
        /// </summary>
        protected override void OnAllocateJobData()
        {
            var count = Joints != null ? Joints.Length : 0;
            var inverseRigRotation = Quaternion.Inverse(GetRig().rotation);

            Job.DelayedRotationsTransformHandles = new NativeArray<TransformStreamHandle>(count, Allocator.Persistent);
            Job.DelayedRotationsSmoothTimes = new NativeArray<float>(count, Allocator.Persistent);
            Job.DelayedRotationsCurrentValues = new NativeArray<Quaternion>(count, Allocator.Persistent);
            Job.DelayedRotationsDerivatives = new NativeArray<Quaternion>(count, Allocator.Persistent);

            for (var i = 0; i < count; ++i)
            {
                var joint = Joints[i];
                Job.DelayedRotationsTransformHandles[i] = Animator.BindStreamTransform(joint.Transform);
                Job.DelayedRotationsSmoothTimes[i] = joint.RotationSmoothTime;
                Job.DelayedRotationsCurrentValues[i] = inverseRigRotation * joint.Transform.rotation;
                Job.DelayedRotationsDerivatives[i] = new Quaternion(0f, 0f, 0f, 0f);
            }

            Job.Weight = 0f;
            Job.Snap = true;
            Job.RigRotation = GetRig().rotation;
            // No sign matches 0, so the first update snaps.
            m_previousDeterminantSign = 0f;
        }

        protected override void OnDeallocateJobData()
        {
            DisposeIfCreated(ref Job.DelayedRotationsTransformHandles);
            DisposeIfCreated(ref Job.DelayedRotationsSmoothTimes);
            DisposeIfCreated(ref Job.DelayedRotationsCurrentValues);
            DisposeIfCreated(ref Job.DelayedRotationsDerivatives);
        }

        /// <summary>
        /// The root of the rig: the object the animator animates.
        /// </summary>
        private Transform GetRig()
        {
            return Animator.EffectiveAnimatedObject.transform;
        }
    }
}
