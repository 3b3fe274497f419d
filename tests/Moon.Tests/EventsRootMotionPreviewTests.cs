/*
 * Checks, through the shared Scene helper, how a MoonAnimator raises clip and Wwise events,
 * forwards root motion and poses its rig in preview mode. Play and Scene.Run drive normal frames,
 * while handlers on OnEvent, OnWwiseEvent and the root callbacks record what arrives. Preview
 * tests enter preview mode and add animations with a speed, priority, time offset and a frame
 * range or layer. They then pose the rig at an absolute previewer time through
 * MoonAnimatorSystem.UpdateMoonAnimatorPreviews, and leaving preview mode must restore the earlier
 * pose.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class EventsRootMotionPreviewTests
    {
        /// <summary>
        /// Records each animator passed to Process, so a test can see how often, and for which
        /// animator, the event ran.
        /// </summary>
        private class LogEvent : MoonAnimationEvent
        {
            public readonly List<MoonAnimator> Processed = new List<MoonAnimator>();
            public override void Process(MoonAnimator animator) => Processed.Add(animator);
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a reset scene.
        /// </summary>
        public EventsRootMotionPreviewTests()
        {
            Scene.Reset();
        }

        private static ClipAnimation.EventMetadata Event(float time) =>
            new ClipAnimation.EventMetadata { Event = ScriptableObject.CreateInstance<LogEvent>(), Time = time };

        private static int Count(MoonAnimator animator, ClipAnimation clip, int frames)
        {
            var fired = 0;
            // The handler is added before Play, so every event raised from the first frame on is
            // counted.
            animator.OnEvent += metadata => fired++;
            animator.Play(clip);
            Scene.Run(frames);
            return fired;
        }

        [Fact]
        public void ClipEventFiresOnceAtItsTime()
        {
            var animator = Scene.CreateAnimator(out _);
            var clip = Scene.Clip(1f);
            clip.Events = new[] { Event(0.32f) };
            clip.WwiseEvents = new[] { new ClipAnimation.WwiseEventMetadata { Time = 0.32f } };
            var raised = new List<string>();
            animator.OnEvent += metadata => raised.Add("event");
            animator.OnWwiseEvent += metadata => raised.Add("wwise");

            animator.Play(clip);
            // Seven frames reach 0.30, still short of 0.32.
            Scene.Run(7);
            Assert.Empty(raised);
            // The eighth frame reaches 0.35 and covers 0.32; the clip event is raised before the
            // Wwise event due at the same time.
            Scene.Run(1);
            Assert.Equal(new[] { "event", "wwise" }, raised);
            Scene.Run(30);

            // Thirty more frames raise nothing further, so each event fired only once.
            Assert.Equal(2, raised.Count);
            Assert.Equal(new[] { animator }, ((LogEvent)clip.Events[0].Event).Processed);
        }

        [Fact]
        public void EventRangesNeitherRepeatNorSkip()
        {
            // Frames see the times 0, 0.05, 0.1, ...; an event at the start fires on the first.
            var clip = Scene.Clip(1f);
            // 0.12 and 0.13 both fall between the frames at 0.10 and 0.15, so a single frame
            // raises both.
            clip.Events = new[] { Event(0f), Event(0.12f), Event(0.13f) };
            Assert.Equal(3, Count(Scene.CreateAnimator(out _), clip, 40));

            // A looping 0.4 s clip fires each event on every loop, also across the wrap.
            var loop = Scene.Clip(1f, length: 0.4f, looping: true);
            // The 0.38 event lies in the frame that ends on the wrap at 0.40, where the next
            // loop's 0 event is also due.
            loop.Events = new[] { Event(0f), Event(0.38f) };
            // Up to 0.95: 0, 0.4, 0.8 and 0.38, 0.78.
            Assert.Equal(5, Count(Scene.CreateAnimator(out _), loop, 20));
        }

        [Fact]
        public void RootMotionForwardsTheRootAsTheClipLeavesIt()
        {
            // The character stands at z 5, turned; its clip moves its root x 0 -> 2 over 1 s.
            var animator = Scene.CreateAnimator(out _);
            var yaw = Quaternion.AngleAxis(90f, Vector3.up);
            animator.transform.position = new Vector3(0f, 0f, 5f);
            animator.transform.rotation = yaw;
            var clip = Scene.Clip(0f);
            // x runs linearly from 0 at 0 s to 2 at 1 s, which is 2 units per second.
            clip.Clip.SetCurve("", typeof(Transform), "localPosition.x", AnimationCurve.Linear(0f, 0f, 1f, 2f));
            var positions = new List<Vector3>();
            var rotation = Quaternion.identity;
            animator.OnProcessRootMotion += positions.Add;
            animator.OnProcessRootRotation += value => rotation = value;

            animator.Play(clip);
            Scene.Run(3);

            // Each frame poses the clip 0.05 s further on.
            Assert.Equal(3, positions.Count);
            for (var i = 0; i < 3; i++)
            {
                // Steps of 0.05 s at 2 per second give 0.1, 0.2 and 0.3; x is not turned by the 90
                // degree yaw, and z keeps the transform's 5.
                Assert.Equal(0.1f * (i + 1), positions[i].x, 3);
                Assert.Equal(5f, positions[i].z, 3);
            }
            Assert.Equal(yaw.y, rotation.y, 3);
        }

        private static AnimationRange Frames(int start, int end) => new AnimationRange { StartFrame = start, EndFrame = end };

        [Fact]
        public void PreviewPosesTheRigAtATimeAndExitRestoresIt()
        {
            // Played before, the rig stands at (0.3, 0.4, 0) when the preview starts.
            var animator = Scene.CreateAnimator(out var bone);
            bone.localPosition = new Vector3(0f, 0.4f, 0f);
            // After ten frames this clip leaves x at 0.3, the pose that preview mode must restore.
            animator.Play(Scene.Clip(0.3f, length: 0.2f));
            Scene.Run(10);
            animator.EnterAnimationPreviewMode();
            // On the previewer from 0.5 s, the clip plays from 0.2 s at double speed.
            animator.AddPreviewAnimation(Scene.Clip(2f), 2f, 0, 0.2f, 1f, 1f, Frames(15, 60));

            // 0.1 s into the range at double speed from 0.2 is 0.4 s of clip, so x is 0.8;
            // previewer time 0.6 s is frame 18 at 30 frames per second.
            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.6f);
            Assert.Equal(0.8f, bone.localPosition.x, 3);
            Assert.Equal(18, animator.PreviewFrameFromPreviewer);
            // A frame in preview does not take the previewed pose for the saved one.
            Scene.Run(1);
            // 0.2 + 1.1 × 2 = 2.4 s is past the clip's end, so x holds its final value of 2.
            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(1.6f);
            Assert.Equal(2f, bone.localPosition.x, 3);

            animator.ExitAnimationPreviewMode();
            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.6f);
            Assert.Equal(new Vector3(0.3f, 0.4f, 0f), bone.localPosition);
        }

        [Fact]
        public void PreviewPosesABlendsInputsAtThePreviewTime()
        {
            var animator = Scene.CreateAnimator(out var bone);
            var blend = ScriptableObject.CreateInstance<BlendAnimation>();
            blend.Parameter = ScriptableObject.CreateInstance<FloatAnimationParameter>();
            blend.Parameter.Name = "Speed";
            blend.Inputs = new[] { new BlendAnimation.Input { Value = 0f, Animation = Scene.Clip(2f) }, new BlendAnimation.Input { Value = 1f, Animation = Scene.Clip(4f) } };
            animator.EnterAnimationPreviewMode();
            animator.AddPreviewAnimation(blend, 1f, 0, 0f, 1f, 1f, AnimationRange.FullRange);

            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.5f);

            // 1 is the Value 0 input's pose at 0.5 s, while the other input would give 2, so with
            // Speed unset the blend rests wholly on the first input.
            Assert.Equal(1f, bone.localPosition.x, 3);
        }

        [Fact]
        public void PreviewPicksByPriorityRangeAndLayer()
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var upper = definition.CreateNewAdditionalLayer("Upper").Name;
            var animator = Scene.CreateAnimator(out var bone, definition);
            animator.EnterAnimationPreviewMode();
            animator.AddPreviewAnimation(Scene.Clip(1f), 1f, 0, 0f, 1f, 1f, Frames(0, 90));
            animator.AddPreviewAnimation(Scene.Clip(3f), 1f, 5, 0f, 1f, 1f, Frames(0, 15));
            animator.AddPreviewAnimation(Scene.Clip(2f), 1f, 1, 0f, 1f, 1f, Frames(0, 90));
            // This overload takes the layer name in place of a frame range, so the scale animation
            // does not compete with the position animations.
            animator.AddPreviewAnimation(Scene.Clip(2f, channel: "localScale.x"), 1f, 9, 0f, 1f, upper);

            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.25f);
            // Priority 5 is inside frames 0 to 15 and outranks 0 and 1, giving 3 × 0.25 = 0.75;
            // the layer gives 2 × 0.25 = 0.5.
            Assert.Equal(0.75f, bone.localPosition.x, 3);
            Assert.Equal(0.5f, bone.localScale.x, 3);

            // Past the priority 5 animation's range the priority 1 one plays.
            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.75f);
            // 0.75 s is frame 22.5, so 2 × 0.75 = 1.5.
            Assert.Equal(1.5f, bone.localPosition.x, 3);

            // LocalTimeOverride holds the time.
            var held = animator.AddPreviewAnimation(Scene.Clip(4f), 1f, 2, 0f, 1f, 1f, Frames(0, 90));
            held.LocalTimeOverride = 0.5f;
            MoonAnimatorSystem.UpdateMoonAnimatorPreviews(0.75f);
            // Priority 2 outranks 1 and is posed at the held 0.5 s, so 4 × 0.5 = 2.
            Assert.Equal(2f, bone.localPosition.x, 3);
        }
    }
}
