/*
 * Configures a MatchJointsJob from inspector fields. When job data is allocated, it binds the
 * source and target joints to the animator's stream and copies both match flags into the job. The
 * update hook is empty, so flag edits made after allocation are not copied here.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Unity.Burst;
using UnityEngine.Jobs;
using Unity.Collections;
using Unity.Jobs;
using System;

namespace Moon.Animation
{
    [Serializable]
    public class MatchJointsPostprocessBase : JobBasedAnimatorPostprocess<MatchJointsJob>
    {
        public Transform SourceJoint;
        public Transform TargetJoint;
        public bool MatchPosition;
        public bool MatchRotation;

        protected override void OnAllocateJobData()
        {
            Job.Setup(Animator, SourceJoint, TargetJoint);
            Job.MatchPosition = MatchPosition;
            Job.MatchRotation = MatchRotation;
        }

        protected override void OnDeallocateJobData()
        {
        }

        protected override void OnUpdateAnimatorPostprocessData(Playable playable, AnimatorPostprocessUpdateData updateData)
        {
        }
    }
}
