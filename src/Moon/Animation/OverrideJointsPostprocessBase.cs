/*
 * Drives an OverrideJointsJob from a scene transform. On allocation it binds JointToOverride and
 * copies the match flags into the job. On each data update it feeds JointWithOverrideData's
 * current local pose into the job.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Unity.Burst;
using UnityEngine.Jobs;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.Serialization;
using System;

namespace Moon.Animation
{
    [Serializable]
    public class OverrideJointsPostprocessBase : JobBasedAnimatorPostprocess<OverrideJointsJob>
    {
        /// <summary>
        /// FormerlySerializedAs keeps values saved under the old field names when loading.
        /// </summary>
        [FormerlySerializedAs("SourceJoint")]
        public Transform JointToOverride;
        [FormerlySerializedAs("TargetJoint")]
        public Transform JointWithOverrideData;
        public bool MatchPosition;
        public bool MatchRotation;

        protected override void OnAllocateJobData()
        {
            Job.Setup(Animator, JointToOverride, JointWithOverrideData);
            Job.MatchPosition = MatchPosition;
            Job.MatchRotation = MatchRotation;
        }

        protected override void OnDeallocateJobData()
        {
        }

        protected override void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
            // Local values are copied, so the overridden joint gets the same pose relative to its
            // parent, not the same world pose.
            Job.OverridePosition = JointWithOverrideData.localPosition;
            Job.OverrideRotation = JointWithOverrideData.localRotation;
        }
    }
}
