/*
 * Each frame, this animation job writes override values into one bound joint's local position and
 * rotation. A flag per channel chooses whether the override replaces the streamed value, and root
 * motion is left untouched.
 */
using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;

namespace Moon.Animation
{
    public struct OverrideJointsJob : IAnimatorPostprocessJob
    {
        public bool MatchPosition;
        public bool MatchRotation;
        private TransformStreamHandle m_sourceJointHandle;
        public Vector3 OverridePosition;
        public Quaternion OverrideRotation;

        public void Setup(MoonAnimator animator, Transform sourceJoint, Transform targetJoint)
        {
            m_sourceJointHandle = animator.BindStreamTransform(sourceJoint);
        }

        public void ProcessAnimation(AnimationStream stream)
        {
            // A factor of 1 returns OverridePosition exactly and 0 returns the streamed local
            // position, so the lerp and slerp act as per-channel switches. The values are local,
            // relative to the joint's parent.
            var destPos = Vector3.Lerp(m_sourceJointHandle.GetLocalPosition(stream), OverridePosition, MatchPosition ? 1f : 0f);
            var destRot = Quaternion.Slerp(m_sourceJointHandle.GetLocalRotation(stream), OverrideRotation, MatchRotation ? 1f : 0f);

            m_sourceJointHandle.SetLocalPosition(stream, destPos);
            m_sourceJointHandle.SetLocalRotation(stream, destRot);
        }

        public void ProcessRootMotion(AnimationStream stream)
        {
        }
    }
}
