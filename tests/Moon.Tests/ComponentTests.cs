/*
 * Tests the components and helper types built around MoonAnimator: play and loop components,
 * target matching, animation associations and time sync, the animation tester and its panel,
 * definition layers, the transition clipboard and bone maps. The constructor resets the scene and
 * destroys the updater's object before each test. Animators made through the Animator helper
 * report each play into m_played, which the tests count and compare. Components are added through
 * Add, which keeps the object inactive while their fields are filled in. The frame counts in the
 * expectations fit 0.05 s per Scene.Run frame.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class ComponentTests
    {
        /// <summary>
        /// Animation names in play order, as reported by animators made through Animator; xUnit
        /// makes a new instance per test, so the list starts empty each time.
        /// </summary>
        private readonly List<string> m_played = new List<string>();

        public ComponentTests()
        {
            Scene.Reset();
            // The updater of an earlier scene goes with it, as on a scene load.
            Object.Destroy(MoonUpdater.Instance.gameObject);
        }

        private MoonAnimator Animator(out Transform bone)
        {
            var animator = Scene.CreateAnimator(out bone);
            // Only the name is recorded; the active animation, priority and condition are ignored.
            animator.OnPlayAnimation += (animation, active, priority, condition) => m_played.Add(animation.Name);
            return animator;
        }

        private static ClipAnimation Clip(string name, float to, float length = 1f, bool looping = false)
        {
            var clip = Scene.Clip(to, length, looping);
            // The asset name is what Name, m_played and the tester assertions compare.
            clip.name = name;
            return clip;
        }

        /// <summary>
        /// The component is added and set up while the object is inactive, and the object is
        /// activated only afterwards. Whatever the component does when it wakes or is enabled
        /// therefore already sees the fields setUp filled in.
        /// </summary>
        private static T Add<T>(GameObject go, System.Action<T> setUp) where T : Component
        {
            go.SetActive(false);
            var component = go.AddComponent<T>();
            setUp(component);
            go.SetActive(true);
            return component;
        }

        [Fact]
        public void PlayLoopAnimationRestartsItsAnimationUntilTheAnimationIsGone()
        {
            var animator = Animator(out var bone);
            var wave = Clip("wave", 1f, length: 0.5f);
            // The clip lasts 0.5 s, or ten frames, so 25 frames are enough for it to be played at
            // least twice.
            Add<PlayLoopAnimation>(animator.gameObject, loop => loop.Animation = wave);

            Scene.Run(25);
            Assert.True(m_played.Count >= 2);
            // The clip goes only as far as 1, so any point in it leaves the bone between 0 and 1.
            Assert.InRange(bone.localPosition.x, 0f, 1f);

            // A destroyed animation fails the continue condition and is not played again.
            Object.Destroy(wave);
            var plays = m_played.Count;
            Scene.Run(25);
            Assert.Equal(plays, m_played.Count);

            // Without an animation nothing plays.
            Add<PlayLoopAnimation>(Animator(out _).gameObject, loop => { });
            Scene.Run(2);
            Assert.Equal(plays, m_played.Count);
        }

        [Fact]
        public void PlayAnimationComponentsPlayTheirAnimation()
        {
            var animator = Animator(out var bone);
            var walk = Clip("walk", 2f);
            // PlayAnimation sits on its own object and points at the animator through its field.
            var play = Add<PlayAnimation>(new GameObject("Player"), p => { p.Animator = animator; p.Animation = walk; });
            Scene.Run(10);
            // Ten frames are 0.5 s of the 1 s clip going to 2, so 1.
            Assert.Equal(1f, bone.localPosition.x, 3);
            var active = animator.GetActiveAnimation(walk);
            // The test expects disabling the component to stop its animation; the handle fetched
            // beforehand shows it inactive one frame later.
            play.enabled = false;
            Scene.Run(1);
            Assert.False(active.IsActive);

            var other = Animator(out var otherBone);
            // PlayAnimationOnStart gets no Animator field, only an animation, and sits on the
            // animator's own object.
            Add<PlayAnimationOnStart>(other.gameObject, p => p.Animation = walk);
            Scene.Run(5);
            // Five frames are 0.25 s: 2 × 0.25 = 0.5.
            Assert.Equal(0.5f, otherBone.localPosition.x, 3);
        }

        [Fact]
        public void TargetMatchPutsTheBoneOverTheAnchor()
        {
            var root = new GameObject("Root").transform;
            var bone = new GameObject("Bone").transform;
            bone.parent = root;
            bone.localPosition = new Vector3(1f, 2f, 0f);
            var match = Add<TargetMatch>(root.gameObject, m => { m.Root = root; m.BoneToMatch = bone; });

            // Putting Bone at (5, 9, 3) would need the root at (4, 7, 3). The expected (2, 0, 1.5)
            // is half of that in x and z, with y left at 0.
            match.Match(0.5f, new Vector3(5f, 9f, 3f));
            Assert.Equal(new Vector3(2f, 0f, 1.5f), root.position);
            match.Match(1f, new Vector3(5f, 9f, 3f));
            // With weight 1 the root reaches (4, 0, 3), which puts Bone at (5, 2, 3): over the
            // anchor in x and z, at its own height.
            Assert.Equal(new Vector3(5f, 2f, 3f), bone.position);
        }

        [Fact]
        public void AssociatedAnimatorMirrorsTheSource()
        {
            var source = Animator(out _);
            var matching = Scene.CreateAnimator(out var matchingBone);
            var walk = Clip("walk", 1f);
            var walkAssociated = Clip("walk associated", 3f);
            var association = new MoonAnimationAssociation
            {
                Entries = new List<MoonAnimationAssociation.AnimationAssociationEntry> { new() { Source = walk, Associated = walkAssociated } },
            };
            var stopped = new List<MoonAnimation>();
            // The play callback forwards what it receives to the matching animator with the same
            // priority and condition, and the stop callback records each stopped animation.
            association.Init(source, (animation, active, priority, condition) => matching.Play(animation, priority, condition), matching,
                (animation, active) => stopped.Add(animation));

            var active = source.Play(walk);
            Scene.Run(10);
            // The associated clip goes to 3, so 0.5 s in the matching bone reads 1.5.
            Assert.Equal(1.5f, matchingBone.localPosition.x, 3);
            walk.Float = 0.7f;
            walk.Vector = Vector3.up;
            // Float and Vector set on the source show up on the associated animation straight
            // away, without a frame.
            Assert.Equal((0.7f, Vector3.up), (walkAssociated.Float, walkAssociated.Vector));

            active.RequestStop();
            Scene.Run(1);
            // Stopping walk reports walkAssociated to the stop callback exactly once.
            Assert.Equal(new[] { walkAssociated }, stopped);

            // Unmapped animations are not mirrored, and after Reset nothing is.
            source.Play(Clip("idle", 1f));
            association.Reset();
            source.Play(walk, 1);
            Scene.Run(1);
            Assert.Null(matching.GetActiveAnimation(walk));
            Assert.Single(stopped);
        }

        [Fact]
        public void SyncAnimationsCopiesTimeSpeedAndPriority()
        {
            var source = Animator(out _).Play(Clip("a", 1f), 3);
            var slave = Animator(out _).Play(Clip("b", 1f));
            Scene.Run(6);
            source.Speed = 2f;

            MoonAnimationAssociation.SyncAnimations(source, slave);

            // After SyncAnimations the slave reports the source's time and normalized time, its
            // speed of 2 and its priority of 3.
            Assert.Equal((source.Time, source.NormalizedTime, 2f, 3), (slave.Time, slave.NormalizedTime, slave.Speed, slave.Priority));
        }

        [Fact]
        public void TesterChangesAnimationsOnScheduleAndItsPanelTogglesAnEntry()
        {
            var animator = Animator(out _);
            // The character is moved under the tester inside setUp, while the tester is still
            // inactive.
            var tester = Add<AnimationTester>(new GameObject("Tester"), t =>
            {
                animator.transform.parent = t.transform;
                // Two changes per second means one change every 10 frames.
                t.ChangesPerSec = 2;
                t.Entries = new List<AnimationTester.AnimationTestEntry>
                {
                    new() { Animator = animator, Animations = new List<MoonAnimation> { Clip("a", 1f), Clip("b", 1f) } },
                };
            });

            Scene.Run(9);
            Assert.Empty(m_played);
            // Nine frames (0.45 s) fall short of the first change; two more frames pass 0.5 s, and
            // a is played.
            Scene.Run(2);
            Assert.Equal(new[] { "a" }, m_played);
            // Ten more frames bring the next change, to b, which becomes the main animation on the
            // base layer.
            Scene.Run(10);
            Assert.Equal(new[] { "a", "b" }, m_played);
            Assert.Equal("b", animator.BaseLayer.CurrentAnimationInstance.MainAnimationInstance.Animation.Name);

            GUI.QueueClick("Animation tester");
            GUI.QueueClick("+ Tester");
            GUI.QueueClick("Character");
            Scene.Run(10);
            // After the queued clicks, the test expects the entry and its animator to be disabled
            // and nothing more to play during ten frames in which a change would have been due.
            Assert.False(tester.Entries[0].IsEnabled);
            Assert.False(animator.enabled);
            Assert.Equal(2, m_played.Count);
        }

        [Fact]
        public void TesterThatWakesBeforeItsCharactersPlaysThem()
        {
            var tester = new GameObject("Tester");
            // The tester stays inactive while the character, with its Animator, MoonAnimator and
            // definition, and the tester component are set up; all of it wakes when the tester is
            // activated.
            tester.SetActive(false);
            var character = new GameObject("Character");
            character.transform.parent = tester.transform;
            new GameObject("Bone").transform.parent = character.transform;
            character.AddComponent<Animator>();
            var animator = character.AddComponent<MoonAnimator>();
            animator.Definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var component = tester.AddComponent<AnimationTester>();
            // 20 changes per second is one per frame, so three frames give the tester time to play
            // a.
            component.ChangesPerSec = 20;
            component.Entries = new List<AnimationTester.AnimationTestEntry> { new() { Animator = animator, Animations = new List<MoonAnimation> { Clip("a", 1f) } } };

            tester.SetActive(true);
            Scene.Run(3);

            Assert.NotNull(animator.GetActiveAnimation(component.Entries[0].Animations[0]));
        }

        [Fact]
        public void DefinitionLayersAreCreatedRenamedMovedAndRemoved()
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var upper = definition.CreateNewAdditionalLayer("Upper");
            definition.CreateNewAdditionalLayer("Face");
            var hands = definition.CreateNewAdditionalLayer("Hands");
            // Uids count up from 1 in creation order.
            Assert.Equal(new[] { 1, 2, 3 }, System.Array.ConvertAll(definition.AdditionalLayers, l => l.Name.Uid));

            upper.Name.DisplayName = "Torso";
            definition.UpdateAdditionalLayer(upper);
            definition.SetAdditionalLayerIndex(hands.Name, 0);
            Assert.Equal(new[] { "Hands", "Torso", "Face" }, System.Array.ConvertAll(definition.AdditionalLayers, l => l.Name.DisplayName));
            // The lookup uses display name Upper with uid 1 and finds the layer renamed Torso, so
            // the uid decides the match.
            Assert.Equal(upper.Name, definition.GetAdditionalLayer(new MoonAnimatorLayerName("Upper", 1)).Name);
            Assert.Equal(2, definition.GetAdditionalLayer("Face").Name.Uid);

            // Removal by name takes Hands, and removal at index 0 then takes Torso, which has
            // moved to the front, leaving Face alone.
            definition.RemoveAdditionalLayer(hands.Name);
            definition.RemoveAdditionalLayer(0);
            Assert.Equal("Face", definition.GetAdditionalLayer(0).Name.DisplayName);
            // No layer has the display name Upper any more, so the lookup gives a layer whose name
            // is not valid.
            Assert.False(definition.GetAdditionalLayer("Upper").IsValid);
        }

        [Fact]
        public void TransitionIsClonedAndPastedThroughTheClipboard()
        {
            var transition = new AnimationTransition { Duration = 0.3f, ExitRangeEnd = 0.8f, TransitionAnimation = Clip("t", 1f) };
            AnimationTransition.AnimationTransitionClipBoard.SaveTransition(transition);
            // SaveTransition keeps a copy, so this later change leaves the pasted Duration at 0.3.
            transition.Duration = 1f;

            var pasted = AnimationTransition.AnimationTransitionClipBoard.GetTransition();
            Assert.True(AnimationTransition.AnimationTransitionClipBoard.ContainsTransition);
            Assert.Equal((0.3f, 0.8f, transition.TransitionAnimation), (pasted.Duration, pasted.ExitRangeEnd, pasted.TransitionAnimation));
            // Each GetTransition returns a fresh copy, while the transition animation stays the
            // same asset reference.
            Assert.NotSame(pasted, AnimationTransition.AnimationTransitionClipBoard.GetTransition());

            AnimationTransition.AnimationTransitionClipBoard.Clear();
            Assert.False(AnimationTransition.AnimationTransitionClipBoard.ContainsTransition);
            Assert.Null(AnimationTransition.AnimationTransitionClipBoard.GetTransition());
        }

        [Fact]
        public void BoneMapsResolveOnARigAndSkipPathsThatDoNotResolve()
        {
            var rig = new GameObject("Rig");
            var hips = new GameObject("Hips").transform;
            hips.parent = rig.transform;
            var spine = new GameObject("Spine").transform;
            spine.parent = hips;
            // The marker gives Hips bone id 7, which has no entry in the bone map.
            Add<MoonAnimationBoneMarker>(hips.gameObject, m => m.BoneIds = new List<int> { 7 });
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            definition.BoneMap = new List<MoonAnimatorBoneMap>
            {
                new() { BoneId = 1, BonePath = "Hips/Spine" },
                new() { BoneId = 2, BonePath = "Hips/Tail" },
            };

            var bones = definition.ResolveBoneMapsForInstantiatedRig(rig);

            // Only the mapped Spine and the marked Hips are in the result; id 2, whose path
            // Hips/Tail does not exist, is left out rather than mapped to null.
            Assert.Equal(new Dictionary<int, Transform> { [1] = spine, [7] = hips }, bones);
        }
    }
}
