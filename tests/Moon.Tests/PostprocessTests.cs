/*
 * Tests the animator's postprocess chain and the bundled postprocesses. Each test builds a small
 * rig, adds AnimationPostprocess components directly with AddPostprocess or through an
 * AnimatorPostprocessPlayer, and runs whole frames. It then checks bone transforms, chain contents
 * and weights. Several rigs first play a constant-zero clip via Held, so a postprocess's effect on
 * x can be read directly. Nudge is a test-only postprocess whose output equals its TotalWeight,
 * which turns ordering, blending and group fades into numbers. The last tests drive
 * AnimationPostprocessGroup weights through clip settings and through the group manager's counted
 * disables and enables.
 */
using System.Collections.Generic;
using Moon.Animation;
using Moon.Forsaken;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class PostprocessTests
    {
        public PostprocessTests()
        {
            Scene.Reset();
        }

        /// <summary>
        /// Pushes Bone along x by TotalWeight and logs its GameObject name each time it runs; Order
        /// comes from OrderNumber, so tests can set its place in the chain.
        /// </summary>
        private class Nudge : AnimationPostprocess // a user's own
        {
            public int OrderNumber;
            public Transform Bone;
            public List<string> Log;
            public override int Order => OrderNumber;

            public override void Process(float deltaTime)
            {
                Bone.localPosition += Vector3.right * TotalWeight;
                Log?.Add(name);
            }
        }

        /// <summary>
        /// Plays a looping clip that keeps x at 0; with this base pose the tests expect x after a
        /// frame to be what the postprocesses add, not a running total.
        /// </summary>
        private static MoonAnimator Held(out Transform bone)
        {
            var animator = Scene.CreateAnimator(out bone);
            animator.Play(Scene.Clip(0f, looping: true));
            return animator;
        }

        /// <summary>
        /// Each postprocess gets its own new GameObject and starts at Weight 1, so in these tests
        /// its blends and group fades are what move TotalWeight.
        /// </summary>
        private static T Add<T>(string name = "P") where T : AnimationPostprocess
        {
            var added = new GameObject(name).AddComponent<T>();
            added.Weight = 1f;
            return added;
        }

        /// <summary>
        /// blendIn is passed on to AddPostprocess; at 0 the nudge applies full weight from its
        /// first frame.
        /// </summary>
        private static Nudge AddNudge(MoonAnimator animator, Transform bone, string name = "Nudge", int order = 0, List<string> log = null, float blendIn = 0f)
        {
            var nudge = Add<Nudge>(name);
            (nudge.Bone, nudge.OrderNumber, nudge.Log) = (bone, order, log);
            animator.AddPostprocess(nudge, blendIn);
            return nudge;
        }

        [Fact]
        public void AdditivePlaysItsAnimationWhileWeighted()
        {
            var animator = Scene.CreateAnimator(out var bone);
            var postprocess = Add<AdditiveAnimationPostprocess>();
            (postprocess.WeightThreshold, postprocess.Animation) = (0.5f, Scene.Clip(2f, looping: true));
            var stopped = false;
            // Each stop event overwrites the flag, so it ends true only if the last stop was for
            // the additive's own animation.
            animator.OnStopAnimation += (animation, active) => stopped = animation == (IAnimation)postprocess.Animation;
            animator.AddPostprocess(postprocess);

            Scene.Run(16);
            Assert.Equal(1.5f, bone.localPosition.x, 1);
            // Dropping Weight to 0.2, under the 0.5 threshold, is expected to stop the additive
            // animation within two frames.
            postprocess.Weight = 0.2f;
            Scene.Run(2);
            Assert.True(stopped);
        }

        [Fact]
        public void BlendAnimationCopiesItsCopyAndRemovesItselfWhenDone()
        {
            var animator = Held(out var bone);
            var blend = Add<BlendAnimationPostprocess>();
            (blend.Animation, blend.AutoRemoveOnFinish) = (Scene.Clip(4f, length: 1f), true);
            animator.AddPostprocess(blend);

            Scene.Run(10);
            // Ten frames are 0.5 s of a clip rising to 4 over 1 s, which puts x near 2.
            Assert.InRange(bone.localPosition.x, 1.5f, 2.5f);
            Scene.Run(15);
            // By 25 frames (1.25 s) the 1 s clip is finished, AutoRemoveOnFinish has taken it out
            // of the chain, and the held clip's 0 shows again.
            Assert.Empty(animator.PostprocessChain);
            Assert.Equal(0f, bone.localPosition.x);
        }

        [Fact]
        public void BlendAnimationLeavesTheRootWhereTheGamePutsIt()
        {
            var animator = Held(out var bone);
            var blend = Add<BlendAnimationPostprocess>();
            blend.Animation = Scene.Clip(4f, looping: true);
            animator.AddPostprocess(blend);

            for (var z = 1; z <= 3; z++)
            {
                // The root is moved and turned before each frame; the blend animation must leave
                // those values as set while still moving the bone.
                animator.transform.position = new Vector3(0f, 0f, z);
                animator.transform.rotation = Quaternion.Euler(0f, 30f * z, 0f);
                Scene.Run(1);
                Assert.Equal(new Vector3(0f, 0f, z), animator.transform.position);
                Assert.Equal(30f * z, animator.transform.localEulerAngles.y, 3);
            }
            Assert.InRange(bone.localPosition.x, 0.1f, 1f);
        }

        [Fact]
        public void RetargetingMovesSelfAfterSource()
        {
            var animator = Scene.CreateAnimator(out var bone);
            var source = new GameObject("Character").transform;
            var sourceBone = new GameObject("Bone").transform;
            sourceBone.parent = source;
            var retargeting = Add<AnimationRetargeting>();
            (retargeting.Source, retargeting.Self, retargeting.DoPosition) = (source, animator.transform, true);
            retargeting.GlobalPositionMultiplier = new Vector3(2f, 1f, 1f);
            animator.AddPostprocess(retargeting);
            // A first frame runs with the source bone at rest, before it is moved.
            Scene.Run(1);

            sourceBone.localPosition = new Vector3(1.5f, 0f, 0f);
            Scene.Run(1);
            // The source bone's x of 1.5, times the x multiplier of 2, gives 3 on the animator's
            // bone.
            Assert.Equal(3f, bone.localPosition.x, 3);
        }

        [Fact]
        public void AimConstraintTurnsTheJointToItsTarget()
        {
            var animator = Held(out var bone);
            var aim = Add<AimConstraintPostprocess>();
            (aim.constraintedJoint, aim.aimTarget) = (bone, new GameObject("Target").transform);
            aim.aimTarget.position = new Vector3(5f, 0f, 0f);
            animator.AddPostprocess(aim);

            Scene.Run(2);
            // The bone sits at the root's origin with the target on +x, so its forward becomes (1,
            // 0, 0).
            Assert.Equal(1f, bone.forward.x, 3);
        }

        [Fact]
        public void ParentConstraintHoldsTheJointBetweenItsParents()
        {
            var animator = Held(out var bone);
            var constraint = Add<ParentConstraintPostprocess>();
            (constraint.parent1, constraint.parent2) = (new GameObject("P1").transform, new GameObject("P2").transform);
            constraint.parent1.position = Vector3.right;
            constraint.parent2.position = new Vector3(3f, 2f, 0f);
            constraint.constraintPosition = true;
            constraint.constraintedObjects = new[] { new ConstraintTransformData { ConstrainedObject = bone, BlendWeight = 0.5f } };
            animator.AddPostprocess(constraint);

            Scene.Run(2);
            // A BlendWeight of 0.5 puts the bone midway between (1, 0, 0) and (3, 2, 0), at (2, 1,
            // 0).
            Assert.Equal(new Vector3(2f, 1f, 0f), bone.position);
        }

        [Fact]
        public void DrivenTransformFollowsItsDriver()
        {
            var animator = Scene.CreateAnimator(out var bone);
            var driven = Add<DrivenTransformPostprocess>();
            (driven.DriverObject, driven.DrivenObject, driven.DriveAttr) = (new GameObject("Driver").transform, bone, DriveAttribute.positionX);
            (driven.AffectPosition, driven.PositionMultiplier) = (true, new Vector3(2f, 0f, 4f));
            animator.AddPostprocess(driven);

            driven.DriverObject.localPosition = new Vector3(0.5f, 0f, 0f);
            Scene.Run(1);
            // The driver's x of 0.5, scaled by the multiplier (2, 0, 4), gives (1, 0, 2).
            Assert.Equal(new Vector3(1f, 0f, 2f), bone.localPosition);
        }

        [Fact]
        public void HitReactionPushesTheJointAlongItsCurve()
        {
            var animator = Held(out var bone);
            var hit = Add<DirectionalHitReactionPostprocess>();
            (hit.Joint, hit.Strength, hit.Curve) = (bone, 2f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f)));
            animator.AddPostprocess(hit);
            Scene.Run(1);

            // Vector3.left pushes the joint toward negative x with Strength 2; the test expects a
            // push of 2.5 to 3 after 0.5 s, and none left 1.1 s after Play.
            hit.Play(Vector3.left, 1.5f);
            Scene.Run(10);
            Assert.InRange(bone.localPosition.x, -3f, -2.5f);
            Scene.Run(12);
            Assert.Equal(0f, bone.localPosition.x, 3);
        }

        /// <summary>
        /// The host stays inactive while the component is set up and the player gets its durations
        /// and references; Unity runs Awake and OnEnable on activation, so they see the finished
        /// setup.
        /// </summary>
        private static AnimatorPostprocessPlayer Player<T>(MoonAnimator animator, System.Action<T> setup, float blendIn = 0f, float blendOut = 0f) where T : MonoBehaviour, IAnimatorGetPlayer
        {
            var host = new GameObject("Player");
            host.SetActive(false);
            var component = host.AddComponent<T>();
            setup(component);
            var player = host.AddComponent<AnimatorPostprocessPlayer>();
            (player.BlendInDuration, player.BlendOutDuration) = (blendIn, blendOut);
            player.Animator = new MoonReference<MoonAnimator> { Target = animator };
            player.Postprocess = new MoonReference<IAnimatorGetPlayer> { Target = component };
            host.SetActive(true);
            return player;
        }

        [Fact]
        public void MatchJointsPutsTheTargetOnTheSource()
        {
            var animator = Scene.CreateAnimator(out var bone);
            (animator.transform.position, animator.transform.rotation) = (new Vector3(0f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f));
            animator.Play(Scene.Clip(2f));
            var holder = new GameObject("Holder").transform;
            holder.parent = animator.transform;
            (holder.localPosition, holder.localRotation) = (new Vector3(0f, 0f, 3f), Quaternion.Euler(0f, 0f, 45f));
            var target = new GameObject("Target").transform;
            target.parent = holder;
            // The target sits 3 units ahead of the raised, turned root and is tilted 45 degrees,
            // away from where the clip puts the bone, so matching must both move and turn the
            // bone.
            Player<MatchJointsPostprocess>(animator, c => c.job = new MatchJointsPostprocessBase { SourceJoint = bone, TargetJoint = target, MatchPosition = true, MatchRotation = true });

            Scene.Run(10);
            Assert.True(Vector3.Distance(bone.position, target.position) < 1e-4f);
            // Rotation is compared through each transform's up direction, within 1e-4.
            Assert.True(Vector3.Distance(bone.rotation * Vector3.up, target.rotation * Vector3.up) < 1e-4f);
        }

        [Fact]
        public void OverrideJointsHoldsTheGivenPoseUntilBlendedOut()
        {
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(Scene.Clip(2f, looping: true));
            var pose = new GameObject("Pose").transform;
            pose.localPosition = new Vector3(5f, 1f, 0f);
            var job = new OverrideJointsPostprocessBase { JointToOverride = bone, JointWithOverrideData = pose, MatchPosition = true };
            var player = Player<OverrideJointsPostprocess>(animator, c => c.job = job, blendOut: 0.5f);

            Scene.Run(10);
            // With MatchPosition the bone's local position is replaced by the pose's, in place of
            // the clip's value.
            Assert.Equal(pose.localPosition, bone.localPosition);

            // Disabled, the job stays in the graph for its blend-out, and then leaves it.
            player.enabled = false;
            // Five frames are 0.25 s of the 0.5 s blend-out, so the job is still active; eleven
            // frames (0.55 s) take it out.
            Scene.Run(5);
            Assert.True(job.IsActive);
            Scene.Run(6);
            Assert.False(job.IsActive);

            // Re-enabling the player adds the job back; RemoveFromAnimatorImmediate then drops it
            // without a blend-out.
            player.enabled = true;
            Scene.Run(1);
            Assert.Equal(pose.localPosition, bone.localPosition);
            job.RemoveFromAnimatorImmediate();
            Assert.False(job.IsActive);
        }

        /// <summary>
        /// Sets the bone's y and w rotation components to those of a yaw about Y, constant over the
        /// loop; Euler(0, degrees, 0) has x and z of 0.
        /// </summary>
        private static ClipAnimation Yaw(float degrees)
        {
            var animation = Scene.Clip(0f, looping: true, channel: "localRotation.y");
            var rotation = Quaternion.Euler(0f, degrees, 0f);
            animation.Clip.SetCurve("Bone", typeof(Transform), "localRotation.y", AnimationCurve.Constant(0f, 1f, rotation.y));
            animation.Clip.SetCurve("Bone", typeof(Transform), "localRotation.w", AnimationCurve.Constant(0f, 1f, rotation.w));
            return animation;
        }

        [Fact]
        public void DelayedJointTrailsAndCatchesUp()
        {
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(Yaw(0f));
            Player<DelayJointPostprocess>(animator, c => c.job = new DelayJointPostprocessBase { Joints = new[] { new DelayJointPostprocessBase.JointData { Transform = bone, RotationSmoothTime = 0.2f } } });
            Scene.Run(5);

            // After switching to the 90-degree clip, the delay should leave the bone partway after
            // 0.1 s and at 90 after 2 s more.
            animator.Play(Yaw(90f), 1);
            Scene.Run(2);
            var trailing = bone.localEulerAngles.y;
            Scene.Run(40);

            Assert.InRange(trailing, 5f, 60f);
            Assert.Equal(90f, bone.localEulerAngles.y, 1);
        }

        [Fact]
        public void ChainRunsInOrderAndKeepsItsEntriesThroughRemovals()
        {
            var animator = Held(out var bone);
            var log = new List<string>();
            var late = AddNudge(animator, bone, "late", 5, log);
            var early = AddNudge(animator, bone, "early", 1, log);
            var middle = AddNudge(animator, bone, "middle", 1, log);
            Scene.Run(1);
            // Lower Order runs first and equal orders keep the order they were added, giving
            // early, middle, late; three weights of 1 sum to x = 3.
            Assert.Equal(new[] { "early", "middle", "late" }, log);
            Assert.Equal(3f, bone.localPosition.x);

            // The first ends its blend-out while the last leaves at once; the middle stays.
            animator.RemovePostprocess(early, 0.1f);
            animator.RemovePostprocess(late);
            Scene.Run(4);
            // Four frames (0.2 s) outlast early's 0.1 s blend-out, and late left at once.
            Assert.Equal(new AnimationPostprocess[] { middle }, animator.PostprocessChain);
        }

        [Fact]
        public void BlendsInAndOutAndTurnsAroundWhenRemovedMidBlend()
        {
            var animator = Held(out var bone);
            var nudge = AddNudge(animator, bone, blendIn: 0.5f);
            Scene.Run(5);
            // Five frames are 0.25 s of the 0.5 s blend-in, which is half weight.
            Assert.Equal(0.5f, bone.localPosition.x, 3);
            Scene.Run(6);
            Assert.Equal(1f, bone.localPosition.x, 3);

            animator.RemovePostprocess(nudge, 1f);
            Scene.Run(5);
            // Blend-out moves full weight over the duration: 0.25 s of a 1 s fade takes 1 down to
            // 0.75.
            Assert.Equal(0.75f, bone.localPosition.x, 3);
            Scene.Run(16);
            Assert.Empty(animator.PostprocessChain);
            Assert.Null(nudge.Animator);
            // Removal fades TotalWeight and clears Animator but leaves the Weight field at 1.
            Assert.Equal(1f, nudge.Weight);

            // Removed while half blended in, it falls from half.
            animator.AddPostprocess(nudge, 1f);
            Scene.Run(10);
            animator.RemovePostprocess(nudge, 0.5f);
            Scene.Run(1);
            // The 0.5 s removal falls at 2 per second, so one 0.05 s frame takes 0.1 off half
            // weight: 0.5 − 0.1 = 0.4.
            Assert.Equal(0.4f, bone.localPosition.x, 3);
        }

        [Fact]
        public void GroupsFadeWhileAnAnimationDisablesThem()
        {
            var group = ScriptableObject.CreateInstance<AnimationPostprocessGroup>();
            group.SmoothTime = 0.1f;
            var animator = Scene.CreateAnimator(out var bone);
            var nudge = AddNudge(animator, bone);
            nudge.Group = group;
            var clip = Scene.Clip(0f, looping: true);
            clip.DisabledPostprocessGroups = new[] { group };

            animator.Play(clip);
            Scene.Run(2);
            var fading = nudge.TotalWeight;
            Scene.Run(20);
            // Two frames into a 0.1 s SmoothTime, the weight is partway down.
            Assert.InRange(fading, 0.05f, 0.95f);
            Assert.Equal(0f, nudge.TotalWeight, 3);

            // Disables are counted: the animation's end takes back one of two.
            animator.PostprocessGroupManager.DisableGroup(group);
            // Replacing the first clip ends it and takes back its disable, but the manual
            // DisableGroup still holds the weight at 0.
            animator.Play(Scene.Clip(0f, looping: true), 1);
            Scene.Run(20);
            Assert.Equal(0f, nudge.TotalWeight, 3);
            // The matching EnableGroup lifts the last disable; with 0 passed, the weight is 1 one
            // frame later.
            animator.PostprocessGroupManager.EnableGroup(group, 0f);
            Scene.Run(1);
            Assert.Equal(1f, nudge.TotalWeight);
        }

        [Fact]
        public void EnableModifierTakesBackOnlyItsOwnEnableWhenTheAnimationEnds()
        {
            var disabled = ScriptableObject.CreateInstance<AnimationPostprocessGroup>();
            var enabled = ScriptableObject.CreateInstance<AnimationPostprocessGroup>();
            var animator = Scene.CreateAnimator(out _);
            var manager = animator.PostprocessGroupManager;
            // The group starts disabled by hand before the clip runs.
            manager.DisableGroup(disabled);
            var clip = Scene.Clip(0f, length: 0.25f);
            clip.PostprocessGroupModifiers = new[]
            {
                new AnimationPostprocessGroupModifier { Group = disabled, Enable = true },
                new AnimationPostprocessGroupModifier { Group = enabled, Enable = true },
            };

            animator.Play(clip);
            Scene.Run(2);
            // While the clip plays, its Enable modifier brings the hand-disabled group to 1.
            var during = manager.GetGroupWeight(disabled);
            Scene.Run(10);

            Assert.Equal(1f, during);
            // Twelve frames outlast the 0.25 s clip, whose enables are taken back, so the disabled
            // group returns to 0 while the other stays at 1.
            Assert.Equal(0f, manager.GetGroupWeight(disabled));
            Assert.Equal(1f, manager.GetGroupWeight(enabled));
        }
    }
}
