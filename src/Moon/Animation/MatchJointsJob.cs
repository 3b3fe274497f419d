using UnityEngine;
using UnityEngine.Animations;
using Unity.Collections;

namespace Moon.Animation
{
    /// <summary>
    /// Runs after normal playback and writes the target joint's position and rotation from the
    /// source joint's stream values.
    /// </summary>
    public struct MatchJointsJob : IAnimatorPostprocessJob
    {
        public bool MatchPosition;
        public bool MatchRotation;
        private TransformStreamHandle m_sourceJointHandle;
        private TransformStreamHandle m_targetJointHandle;

        /// <summary>
        /// Both transforms must be bindable on this animator's stream.
        /// </summary>
        public void Setup(MoonAnimator animator, Transform sourceJoint, Transform targetJoint)
        {
            m_sourceJointHandle = animator.BindStreamTransform(sourceJoint);
            m_targetJointHandle = animator.BindStreamTransform(targetJoint);
        }

        public void ProcessAnimation(AnimationStream stream)
        {
            // Both joints are read and written as position and rotation, so the target lands on the
            // source whatever its parent.
            var sourcePosition = m_sourceJointHandle.GetPosition(stream);
            var sourceRotation = m_sourceJointHandle.GetRotation(stream);

            // The weight is only 0 or 1, so the target either keeps its animated value or takes
            // the source value outright.
            var finalTargetPos = Vector3.Lerp(m_targetJointHandle.GetPosition(stream), sourcePosition, MatchPosition ? 1f : 0f);
            var finalTargetRot = Quaternion.Slerp(m_targetJointHandle.GetRotation(stream), sourceRotation, MatchRotation ? 1f : 0f);

            m_targetJointHandle.SetPosition(stream, finalTargetPos);
            m_targetJointHandle.SetRotation(stream, finalTargetRot);
        }

        /// <summary>
        /// Root motion is left untouched.
        /// </summary>
        public void ProcessRootMotion(AnimationStream stream)
        {
        }
    }
}
