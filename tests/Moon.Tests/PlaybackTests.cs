/*
 * Exercises MoonAnimator playback over whole frames. Each test builds an animator over a one-bone
 * rig with the Scene helper, plays ClipAnimation assets, and advances the player loop 0.05 s per
 * frame. It then reads the bone's local x or the active animation's flags. The Animator helper
 * records play and stop events in m_log, so tests can check the order of starts, stops and queued
 * plays. xUnit gives each test a new class instance, so the constructor resets the scene and
 * animator system before every test.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class PlaybackTests
    {
        /// <summary>
        /// Filled by the handlers that Animator attaches, as "play &lt;name&gt;" and "stop
        /// &lt;name&gt;", in the order the animator raises them.
        /// </summary>
        private readonly List<string> m_log = new List<string>();

        public PlaybackTests()
        {
            Scene.Reset();
        }

        /// <summary>
        /// blendDuration goes into the definition's Transition, so with the default 0 each Play
        /// switches clips without a crossfade; bone is the rig's child named Bone that the clips
        /// drive.
        /// </summary>
        private MoonAnimator Animator(out Transform bone, float blendDuration = 0f)
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            definition.Transition = new AnimationTransition { Duration = blendDuration };
            var animator = Scene.CreateAnimator(out bone, definition);
            animator.OnPlayAnimation += (animation, active, priority, condition) => m_log.Add("play " + animation.Name);
            animator.OnStopAnimation += (animation, active) => m_log.Add("stop " + animation.Name);
            return animator;
        }

        [Fact]
        public void BoneFollowsThePlayedClip()
        {
            var animator = Animator(out var bone);
            var walk = Scene.Clip(2f);

            var active = animator.Play(walk);
            Scene.Run(10);

            Assert.True(active.StartedPlaying);
            // Ten frames are 0.5 s of a clip rising from 0 to 2 over 1 s, so x is 1.
            Assert.Equal(1f, bone.localPosition.x, 3);
        }

        [Fact]
        public void SwitchingAnimationsCrossfadesOverTheBlendDuration()
        {
            var animator = Animator(out var bone, blendDuration: 0.5f);
            animator.Play(Scene.Clip(0f, looping: true));
            Scene.Run(2);
            // The target rises 1 unit per second (100 over 100 s), and its priority 1 above the
            // source's 0 makes it replace the source through the 0.5 s blend.
            animator.Play(Scene.Clip(100f, length: 100f), 1);

            Scene.Run(5);
            var halfway = bone.localPosition.x;
            Scene.Run(10);

            // Halfway through, the target's 0.25 is blended half with the source's 0.
            Assert.InRange(halfway, 0.05f, 0.2f);
            // After 15 frames (0.75 s) the blend is over and x is the target's own 0.75.
            Assert.Equal(0.75f, bone.localPosition.x, 3);
        }

        [Fact]
        public void TransitionWithAnAnimationPlaysItBetweenSourceAndTarget()
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            definition.Transition = new AnimationTransition
            {
                Duration = 0.2f,
                TransitionAnimation = Scene.Clip(0f, length: 0.4f),
                TransitionEndOffsetTime = -0.4f,
                CrossfadeFromSourceDuration = 0.1f,
                CrossfadeToTargetDuration = 0.1f,
            };
            ((ClipAnimation)definition.Transition.TransitionAnimation).Clip.SetCurve("Bone", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 0.4f, 5f));
            var target = Scene.Clip(0f, looping: true);
            target.Clip.SetCurve("Bone", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, 10f));
            var animator = Scene.CreateAnimator(out var bone, definition);
            animator.Play(Scene.Clip(0f, looping: true));
            Scene.Run(1);

            animator.Play(target, 1);
            Scene.Run(3);
            // Three frames are 0.15 s into the 0.2 s transition; the test expects the transition
            // animation's constant 5 there, unmixed with the target's 10.
            var duringTransition = bone.localPosition.x;
            Scene.Run(20);

            Assert.Equal(5f, duringTransition, 3);
            Assert.Equal(10f, bone.localPosition.x, 3);
        }

        [Fact]
        public void SourceFadesIntoTheTransitionAnimation()
        {
            var source = Scene.Clip(0f, looping: true);
            source.Clip.SetCurve("Bone", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, 2f));
            var transition = Scene.Clip(0f);
            transition.Clip.SetCurve("Bone", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, 4f));
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            definition.Transition = new AnimationTransition { Duration = 0.2f, TransitionAnimation = transition, TransitionEndOffsetTime = -1f, CrossfadeFromSourceDuration = 0.1f };
            var animator = Scene.CreateAnimator(out var bone, definition);
            animator.Play(source);
            Scene.Run(10);

            animator.Play(Scene.Clip(0f), 1);
            Scene.Run(1);

            // One frame is 0.05 s, half of CrossfadeFromSourceDuration, so x is the even mix of
            // source 2 and transition 4: (2 + 4) / 2 = 3.
            Assert.Equal(3f, bone.localPosition.x, 3);
        }

        [Fact]
        public void HigherPriorityStopsTheRestAndEqualPriorityQueuesBehind()
        {
            var animator = Animator(out var bone);
            var idle = Scene.Clip(1f, looping: true);
            var wave = Scene.Clip(5f, looping: true);
            var nod = Scene.Clip(-5f, looping: true);
            idle.name = "idle"; wave.name = "wave"; nod.name = "nod";

            animator.Play(idle, 1);
            var waving = animator.Play(wave, 2);
            // A second priority-2 request does not displace the playing one; it waits, and is
            // returned with StartedPlaying still false.
            var queued = animator.Play(nod, 2);
            // A priority below the current one is refused: Play returns null and the log gains no
            // entry.
            var rejected = animator.Play(idle, 0);
            Scene.Run(4);

            Assert.Null(rejected);
            Assert.Equal(new[] { "play idle", "stop idle", "play wave", "play nod" }, m_log);
            Assert.True(waving.StartedPlaying);
            Assert.False(queued.StartedPlaying);
            Assert.True(bone.localPosition.x > 0f);

            // Stopping the playing animation lets the queued one start, which turns x negative.
            waving.RequestStop();
            Scene.Run(2);

            Assert.Contains("stop wave", m_log);
            Assert.True(queued.StartedPlaying);
            Assert.True(bone.localPosition.x < 0f);
        }

        [Fact]
        public void ContinueConditionStopsTheAnimation()
        {
            var animator = Animator(out _);
            var keepGoing = true;
            var walk = Scene.Clip(1f, looping: true);
            walk.name = "walk";

            // The third argument is checked while playing; once it returns false the animation
            // stops and raises OnStopAnimation, as the log shows.
            var active = animator.Play(walk, 0, () => keepGoing);
            Scene.Run(2);
            keepGoing = false;
            Scene.Run(1);

            Assert.Equal(new[] { "play walk", "stop walk" }, m_log);
            Assert.False(active.IsActive);
        }

        [Fact]
        public void StoppedAnimationHoldsItsPoseRaisesNoEventsAndGivesBackItsGroups()
        {
            var animator = Animator(out var bone);
            var group = ScriptableObject.CreateInstance<AnimationPostprocessGroup>();
            var walk = Scene.Clip(-1f, looping: true);
            walk.Events = new[] { new ClipAnimation.EventMetadata { Time = 0.1f } };
            walk.DisabledPostprocessGroups = new[] { group };
            var keepGoing = true;
            var events = 0;
            animator.OnEvent += metadata => events++;

            animator.Play(walk, 0, () => keepGoing);
            Scene.Run(4);
            var disabledWeight = animator.PostprocessGroupManager.GetGroupWeight(group);
            keepGoing = false;
            // 26 frames in all are 1.3 s; a clip still looping would pass the 0.1 s event again at
            // 1.1 s, so one event and x held at -0.2 (4 frames at -1 per second) show it stopped
            // and froze the pose.
            Scene.Run(22);

            Assert.Equal(0f, disabledWeight);
            Assert.Equal(-0.2f, bone.localPosition.x, 3);
            Assert.Equal(1, events);
            // Stopping the animation gives back its disable, so the group weight returns to 1.
            Assert.Equal(1f, animator.PostprocessGroupManager.GetGroupWeight(group));
        }

        [Fact]
        public void FinishedClipStopsUnlessItKeepsItsLastFrame()
        {
            var animator = Animator(out var bone);
            var once = Scene.Clip(1f, length: 0.2f);
            var held = Scene.Clip(3f, length: 0.2f);
            held.KeepLastFrame = true;

            var onceActive = animator.Play(once);
            // Six frames (0.3 s) run past the 0.2 s clip, so it finishes and leaves the active
            // set.
            Scene.Run(6);
            Assert.True(onceActive.IsFinished);
            Assert.False(onceActive.IsActive);

            // With KeepLastFrame the finished clip stays active and holds its end value of 3.
            var heldActive = animator.Play(held);
            Scene.Run(10);
            Assert.True(heldActive.IsFinished);
            Assert.True(heldActive.IsActive);
            Assert.Equal(3f, bone.localPosition.x, 3);
        }

        [Fact]
        public void ReplacedClipInstanceIsReusedFromThePool()
        {
            var animator = Animator(out var bone);
            var walk = Scene.Clip(1f, looping: true);
            var run = Scene.Clip(-1f, looping: true);

            animator.Play(walk);
            Scene.Run(2);
            var first = animator.BaseLayer.CurrentAnimationInstance;
            animator.Play(run, 1);
            Scene.Run(2);
            // Playing walk again at a higher priority gets back the instance it first used, and
            // its time restarts: four frames give 0.2, not a continuation.
            animator.Play(walk, 2);
            Scene.Run(4);

            Assert.Same(first, animator.BaseLayer.CurrentAnimationInstance);
            Assert.Equal(0.2f, bone.localPosition.x, 3);
        }

        [Fact]
        public void LoopingClipWrapsAround()
        {
            var animator = Animator(out var bone);
            animator.Play(Scene.Clip(1f, looping: true));

            // 25 frames are 1.25 s of a 1 s loop, which wraps to 0.25 s, so x is 0.25.
            Scene.Run(25);

            Assert.Equal(0.25f, bone.localPosition.x, 3);
        }
    }
}
