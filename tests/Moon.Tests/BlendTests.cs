/*
 * Tests blending in MoonAnimator: one- and two-dimensional blends driven by parameters, direct and
 * exclusive blends, layered animations, additional layers and parameter easing. Assets are built
 * in code from looping clips that key constant local positions, so an expected position is just
 * the weighted sum of the poses involved. Most tests play an asset on an animator from
 * Scene.CreateAnimator, set parameters, advance frames with Scene.Run and read the driven bone's
 * position back. The two triangle tests instead call ComputeCurrentBlendNodes directly and compare
 * the weights per input. The timed expectations fit 0.05 s per Scene.Run frame.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class BlendTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so Scene.Reset runs ahead of
        /// each one.
        /// </summary>
        public BlendTests()
        {
            Scene.Reset();
        }

        /// <summary>A looping clip holding Bone's (and Arm's) local x.</summary>
        private static ClipAnimation Pose(float bone, float arm = 0f)
        {
            // Both curves are constant from time 0 to 1 and the clip loops, so whatever time the
            // blend samples gives the same pose: Bone at x = bone, Arm at x = arm.
            var animation = Scene.Clip(0f, looping: true);
            animation.Clip.SetCurve("Bone", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, bone));
            animation.Clip.SetCurve("Arm", typeof(Transform), "localPosition.x", AnimationCurve.Constant(0f, 1f, arm));
            return animation;
        }

        /// <summary>A looping clip holding the given components of Bone's local position, and nothing else.</summary>
        private static ClipAnimation Holding(params (string component, float value)[] keys)
        {
            // Unlike Pose, this skips Scene.Clip and keys only the listed components, with no Arm
            // curve. The override and additive tests rely on that to see which components a clip
            // leaves to the layers beneath it.
            var animation = ScriptableObject.CreateInstance<ClipAnimation>();
            animation.Clip = new AnimationClip { isLooping = true };
            foreach (var (component, value) in keys)
                animation.Clip.SetCurve("Bone", typeof(Transform), "localPosition." + component, AnimationCurve.Constant(0f, 1f, value));
            return animation;
        }

        /// <summary>
        /// Max defaults to 1 and smoothTime to 0; only the easing test passes a positive
        /// smoothTime.
        /// </summary>
        private static FloatAnimationParameter Parameter(string name, float max = 1f, float smoothTime = 0f)
        {
            var parameter = ScriptableObject.CreateInstance<FloatAnimationParameter>();
            parameter.Name = name;
            parameter.MaxValue = max;
            parameter.SmoothTime = smoothTime;
            return parameter;
        }

        /// <summary>
        /// Input i sits at parameter value i and holds Bone at poses[i], so Blend1D(speed, 0, 10,
        /// 30) puts pose 0 at value 0, pose 10 at 1 and pose 30 at 2, and a max of 2 reaches the
        /// last input.
        /// </summary>
        private static BlendAnimation Blend1D(FloatAnimationParameter parameter, params float[] poses)
        {
            var blend = ScriptableObject.CreateInstance<BlendAnimation>();
            blend.Parameter = parameter;
            var inputs = new List<BlendAnimation.Input>();
            for (var i = 0; i < poses.Length; i++)
                inputs.Add(new BlendAnimation.Input { Value = i, Animation = Pose(poses[i]) });
            blend.Inputs = inputs.ToArray();
            return blend;
        }

        private static float PoseAt(MoonAnimator animator, Transform bone, FloatAnimationParameter parameter, float value)
        {
            // The no-blend setter puts the value in place at once, so the single frame that
            // follows samples the blend at exactly that value instead of partway through easing.
            animator.SetParameterValueNoBlend(parameter, value);
            Scene.Run(1);
            return bone.localPosition.x;
        }

        /// <summary>
        /// Worked through inputs at 0, 1 and 2: 0.5 is halfway from 0 to 10, giving 5; 1.5 is
        /// halfway from 10 to 30, giving 20; 2 lands on the last input, giving 30; and 0.25 is a
        /// quarter of the way to 10, giving 2.5, which also checks that the blend moves back down.
        /// </summary>
        [Fact]
        public void Blend1DFollowsItsParameterAcrossTheInputs()
        {
            var speed = Parameter("Speed", 2f);
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(Blend1D(speed, 0f, 10f, 30f));

            Assert.Equal(5f, PoseAt(animator, bone, speed, 0.5f), 3);
            // Past the middle input the blend moves on to the next pair.
            Assert.Equal(20f, PoseAt(animator, bone, speed, 1.5f), 3);
            var instance = (MoonAnimator.BlendInstance)animator.BaseLayer.CurrentAnimationInstance;
            // At 1.5 only the two inputs on either side of the value carry weight, half each.
            Assert.Equal(new[] { 0f, 0.5f, 0.5f }, new[] { instance.GetInputWeight(0), instance.GetInputWeight(1), instance.GetInputWeight(2) });
            Assert.Equal(30f, PoseAt(animator, bone, speed, 2f), 3);
            Assert.Equal(2.5f, PoseAt(animator, bone, speed, 0.25f), 3);
        }

        /// <summary>
        /// Two animators share one blend asset and one definition. The test expects each to
        /// evaluate the blend in its own graph, and expects the first, after playing something else
        /// in between, to get back the mixer playable it had before.
        /// </summary>
        [Fact]
        public void AnimatorLeasesOnlyBlendMixersOfItsOwnGraph()
        {
            var speed = Parameter("Speed", 2f);
            var blend = Blend1D(speed, 0f, 10f, 30f);
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var first = Scene.CreateAnimator(out _, definition);
            var second = Scene.CreateAnimator(out var bone, definition);
            first.Play(blend);
            Scene.Run(1);
            // The mixer the first animator built for the blend, kept for comparison with what it
            // uses when it plays the blend again.
            var mixer = first.BaseLayer.CurrentAnimationInstance.Playable;
            first.Play(Pose(0f), 1);
            Scene.Run(1);

            second.Play(blend);
            Scene.Run(1);
            // A value of 1 lands on input 1, whose pose is 10, read on the second animator's own
            // bone.
            Assert.Equal(10f, PoseAt(second, bone, speed, 1f), 3);
            first.Play(blend, 2);
            Scene.Run(1);
            // The first animator's blend is expected to run on its earlier mixer again, not on the
            // one the second animator's graph is using.
            Assert.Equal(mixer, first.BaseLayer.CurrentAnimationInstance.Playable);
        }

        /// <summary>
        /// Both inputs hold the same looping Scene.Clip(1f), whose value moves with time, so a
        /// mixer that stayed frozen would show up as an unchanged position.
        /// </summary>
        [Fact]
        public void MixerOfAStoppedBlendPlaysWhenLeasedInsideAnotherAnimation()
        {
            var blend = Blend1D(Parameter("Speed"), 0f, 0f);
            blend.Inputs[0].Animation = blend.Inputs[1].Animation = Scene.Clip(1f, looping: true);
            var layered = ScriptableObject.CreateInstance<LayeredAnimation>();
            layered.Inputs = new[] { new LayeredAnimation.Input { Animation = blend } };
            var animator = Scene.CreateAnimator(out var bone);
            // The returned handle is what the test stops two frames later.
            var stopped = animator.Play(blend);
            Scene.Run(1);
            stopped.RequestStop();
            Scene.Run(1);
            animator.Play(Pose(0f)).RequestStop();
            Scene.Run(1);

            // The stopped blend was held still, then handed back its mixer; the layered animation's blend leases it.
            animator.Play(layered);
            Scene.Run(2);
            var before = bone.localPosition.x;
            Scene.Run(2);
            // The 0.1 rise over two frames shows the leased mixer advancing its clip instead of
            // staying at the pose where the stopped blend was held.
            Assert.Equal(before + 0.1f, bone.localPosition.x, 3);
        }

        /// <summary>
        /// The parameter is set to 0.5 before Play, so the blend starts at 5, halfway from 0 to 10.
        /// The test expects it to stay there after the parameter moves to 2, which would otherwise
        /// give 30.
        /// </summary>
        [Fact]
        public void BlendFixedAtStartKeepsTheValueItStartedWith()
        {
            var speed = Parameter("Speed", 2f);
            var animator = Scene.CreateAnimator(out var bone);
            var blend = Blend1D(speed, 0f, 10f, 30f);
            blend.FixParameterValueAtStart = true;
            animator.SetParameterValueNoBlend(speed, 0.5f);
            animator.Play(blend);

            Assert.Equal(5f, PoseAt(animator, bone, speed, 0.5f), 3);
            Assert.Equal(5f, PoseAt(animator, bone, speed, 2f), 3);
        }

        /// <summary>
        /// One blend of two inputs, pose 0 at value 0 and pose 10 at value 1, has its mode and
        /// threshold changed on the asset while it plays. The expectations rely on each change
        /// taking effect by the next frame.
        /// </summary>
        [Fact]
        public void BlendModesThresholdAndCurveShapeTheWeights()
        {
            var alpha = Parameter("Alpha");
            var animator = Scene.CreateAnimator(out var bone);
            var blend = Blend1D(alpha, 0f, 10f);
            animator.Play(blend);
            // With the blend's default mode the weight is linear: 10 × 0.4 = 4.
            Assert.Equal(4f, PoseAt(animator, bone, alpha, 0.4f), 3);

            blend.Mode = BlendAnimationMode.Nearest;
            // Nearest gives all the weight to the closer input: 0.4 is nearer 0 and 0.6 is nearer
            // 1.
            Assert.Equal(0f, PoseAt(animator, bone, alpha, 0.4f), 3);
            Assert.Equal(10f, PoseAt(animator, bone, alpha, 0.6f), 3);

            // Below the threshold an input drops out and the other takes the whole weight.
            blend.Mode = BlendAnimationMode.Smooth;
            blend.UseThreshold = true;
            blend.Threshold = 0.3f;
            // At 0.2 the upper input's weight of 0.2 is under the 0.3 threshold, which leaves 0.
            // At 0.5 both weights are 0.5 and clear it, giving 5.
            Assert.Equal(0f, PoseAt(animator, bone, alpha, 0.2f), 3);
            Assert.Equal(5f, PoseAt(animator, bone, alpha, 0.5f), 3);

            // The upper input's curve shapes its weight: 0.25 halfway.
            var curved = Blend1D(alpha, 0f, 10f);
            curved.Inputs[1].UseBlendCurve = true;
            // Unity curves use the Hermite form. With end tangents 0 and 2, the value at t = 0.5
            // is 0.5 × 1 + (−0.125) × 2 = 0.25.
            curved.Inputs[1].BlendCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f), new Keyframe(1f, 1f, 2f, 2f));
            animator.Play(curved, 1);
            // The upper input's weight of 0.25 times its pose of 10 gives 2.5.
            Assert.Equal(2.5f, PoseAt(animator, bone, alpha, 0.5f), 3);
        }

        /// <summary>
        /// Direct blend inputs take a fixed weight or the current value of a parameter, and an
        /// input marked Additive adds on top of the others.
        /// </summary>
        [Fact]
        public void DirectBlendWeighsInputsByParameterOrFixedWeight()
        {
            var lean = Parameter("Lean");
            var blend = ScriptableObject.CreateInstance<DirectBlendAnimation>();
            blend.Inputs = new[]
            {
                new DirectBlendAnimation.Input { FixedWeight = 1f, Animation = Pose(10f) },
                new DirectBlendAnimation.Input { Parameter = lean, Animation = Pose(20f) },
                new DirectBlendAnimation.Input { FixedWeight = 1f, Additive = true, Animation = Pose(1f) },
            };
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(blend);

            // The additive input adds its 1 on top of the override inputs.
            Assert.Equal(11f, PoseAt(animator, bone, lean, 0f), 3);
            // With Lean at 0.5 the second input pulls the first input's 10 halfway toward its own
            // 20: 10 + (20 − 10) × 0.5 = 15, and the additive 1 makes 16. A weighted average, (10
            // × 1 + 20 × 0.5) / 1.5 ≈ 13.33, would not match.
            Assert.Equal(16f, PoseAt(animator, bone, lean, 0.5f), 3);

            // A second animator with the same asset reads its own parameter.
            var other = Scene.CreateAnimator(out var otherBone);
            // PoseAt sets Lean to 0 on the second animator only. The first animator's bone still
            // reads 16 a frame later, so the test expects values to be kept per animator rather
            // than on the shared asset.
            other.Play(blend);
            Assert.Equal(11f, PoseAt(other, otherBone, lean, 0f), 3);
            Scene.Run(1);
            Assert.Equal(16f, bone.localPosition.x, 3);
        }

        /// <summary>A game's exclusive modifier: every input takes part in the frame's work.</summary>
        private class Exclusive : DirectBlendAnimation.ExclusiveModifier
        {
            /// <summary>
            /// Returns 1 whatever mixer and input index it is given.
            /// </summary>
            public override float GetModifiedInputWeight(UnityEngine.Animations.AnimationLayerMixerPlayable mixer, int inputIndex)
            {
                return 1f;
            }
        }

        [Fact]
        public void ExclusiveDirectBlendWeighsTheInputsNextToItsValue()
        {
            var blend = ScriptableObject.CreateInstance<DirectBlendAnimation>();
            // Three inputs holding 10, 20 and 30, each with a fixed weight of 1.
            blend.Inputs = System.Array.ConvertAll(new[] { 10f, 20f, 30f }, x => new DirectBlendAnimation.Input { FixedWeight = 1f, Animation = Pose(x) });
            blend.NormalizeWeights = true;
            // Value 0.5 is expected to give the middle input's 20, and Value 1 the last input's
            // 30. This fits Value spread over input indices 0 to 2: 0.5 × 2 = 1 and 1 × 2 = 2.
            var exclusive = new Exclusive { Value = 0.5f };
            // The modifier goes straight into the _modifier field, before the animator plays the
            // asset.
            blend._modifier = exclusive;
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(blend);
            Scene.Run(1);
            Assert.Equal(20f, bone.localPosition.x, 3);

            exclusive.Value = 1f;
            Scene.Run(1);
            // Changing Value on the same modifier object takes effect on the next frame, without
            // playing the blend again.
            Assert.Equal(30f, bone.localPosition.x, 3);
        }

        [Fact]
        public void Blend2DInterpolatesInsideTheTriangulationAndClampsOutside()
        {
            var x = Parameter("X");
            var y = Parameter("Y");
            var blend = ScriptableObject.CreateInstance<BlendAnimation2D>();
            blend.ParameterX = x;
            blend.ParameterY = y;
            // Inputs sit at the corners of the unit square. The expected values assume the square
            // is split into triangles along the edge from (1, 0) to (0, 1).
            blend.Inputs = new[]
            {
                new BlendAnimation2D.Input { Value = new Vector2(0f, 0f), Animation = Pose(0f) },
                new BlendAnimation2D.Input { Value = new Vector2(1f, 0f), Animation = Pose(10f) },
                new BlendAnimation2D.Input { Value = new Vector2(0f, 1f), Animation = Pose(20f) },
                new BlendAnimation2D.Input { Value = new Vector2(1f, 1f), Animation = Pose(40f) },
            };
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(blend);

            // Sets X at once, then lets PoseAt set Y and run one frame, so both parameters are
            // exact when the pose is read.
            float At(float px, float py)
            {
                animator.SetParameterValueNoBlend(x, px);
                return PoseAt(animator, bone, y, py);
            }

            // (1, 0) is input 1's own point, so its 10 comes through whole. The later cases work
            // out as follows. (0.25, 0.25) has weights 0.5, 0.25 and 0.25, giving 10 × 0.25 + 20 ×
            // 0.25 = 7.5. The edge midpoint gives (10 + 20) / 2 = 15. (2, 0.5) maps to (1, 0.5),
            // halfway from 10 to 40, giving 25.
            Assert.Equal(10f, At(1f, 0f), 3);
            // Inside the triangle of the first three inputs: barycentric 0.5, 0.25, 0.25.
            Assert.Equal(7.5f, At(0.25f, 0.25f), 3);
            // On the shared edge between (1, 0) and (0, 1).
            Assert.Equal(15f, At(0.5f, 0.5f), 3);
            // Outside, the closest point of the outline: halfway up the edge (1, 0)-(1, 1).
            Assert.Equal(25f, At(2f, 0.5f), 3);

            // ClosestPoint takes the single nearest input. (0.8, 0.7) is about 0.36 from (1, 1)
            // and 0.73 from (1, 0), so the result is 40.
            blend.Mode = BlendAnimationMode.ClosestPoint;
            Assert.Equal(40f, At(0.8f, 0.7f), 3);
        }

        /// <summary>The weight ComputeCurrentBlendNodes gives each input of a blend over the triangle of its three inputs.</summary>
        private static float[] TriangleWeights(BlendAnimation2D blend, float px, float py, BlendAnimationMode mode = BlendAnimationMode.Interpolate)
        {
            // Buffers that ComputeCurrentBlendNodes fills through ref, with room for 7 weights and
            // 6 node indices; count tells how many entries it used.
            var weights = new float[7];
            var nodes = new int[6];
            blend.ComputeCurrentBlendNodes(px, py, mode, ref weights, ref nodes, out var count);
            var byInput = new float[blend.ValidInputCount];
            // nodes[k] is an input index. Weights are added per input, so an input named by
            // several entries gets their sum.
            for (var k = 0; k < count; k++)
                byInput[nodes[k]] += weights[k];
            return byInput;
        }

        private static BlendAnimation2D Triangle(Vector2 a, Vector2 b, Vector2 c)
        {
            var blend = ScriptableObject.CreateInstance<BlendAnimation2D>();
            blend.ParameterX = Parameter("X");
            blend.ParameterY = Parameter("Y");
            // The triangulation state is written directly with tri = 0 before the inputs are
            // assigned. The tests read weights over the triangle formed by these three inputs.
            blend.m_triangulationState = new Blend2DTriangulationState { tri = 0 };
            blend.Inputs = new[]
            {
                new BlendAnimation2D.Input { Value = a, Animation = Pose(0f) },
                new BlendAnimation2D.Input { Value = b, Animation = Pose(10f) },
                new BlendAnimation2D.Input { Value = c, Animation = Pose(20f) },
            };
            return blend;
        }

        [Fact]
        public void Blend2DTriangleNodesWeighInsideAndBeyondEachEdge()
        {
            // Counterclockwise around the parameters' default point (0, 0).
            var blend = Triangle(new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(0f, 1f));

            // Inside the triangle the weights are barycentric. With A = (−1, −1), B − A = (2, 0)
            // and C − A = (1, 2), the point minus A is (1, 0.5) = 0.375 (B − A) + 0.25 (C − A),
            // leaving A 1 − 0.375 − 0.25 = 0.375. Next, (1, 0.5) lies beyond B–C. From B it
            // projects ((0, 1.5) · (−1, 2)) / 5 = 0.6 of the way to C, so B gets 0.4 and C gets
            // 0.6.
            Assert.Equal(new[] { 0.375f, 0.375f, 0.25f }, TriangleWeights(blend, 0f, -0.5f));
            // Beyond the edge opposite each corner, projected onto that edge.
            Assert.Equal(new[] { 0f, 0.4f, 0.6f }, TriangleWeights(blend, 1f, 0.5f), new Near());
            // (−1, 0.5) projects along A–C, whose direction is (1, 2): ((0, 1.5) · (1, 2)) / 5 =
            // 0.6, so A gets 0.4 and C gets 0.6.
            Assert.Equal(new[] { 0.4f, 0f, 0.6f }, TriangleWeights(blend, -1f, 0.5f), new Near());
            // (0.5, −2) projects along A–B: ((1.5, −1) · (2, 0)) / 4 = 0.75. Then (0, 3) projects
            // past C and stops there. (1.5, 0.5) projects to t = 0.5 on B–C, where ClosestPoint
            // gives everything to B.
            Assert.Equal(new[] { 0.25f, 0.75f, 0f }, TriangleWeights(blend, 0.5f, -2f), new Near());
            // Beyond a corner the projection stops at that corner.
            Assert.Equal(new[] { 0f, 0f, 1f }, TriangleWeights(blend, 0f, 3f), new Near());
            // Projected onto the middle of the edge, ClosestPoint picks the edge's start.
            Assert.Equal(new[] { 0f, 1f, 0f }, TriangleWeights(blend, 1.5f, 0.5f, BlendAnimationMode.ClosestPoint));
        }

        [Fact]
        public void Blend2DFallbackWeighsTheTriangleNodesByDistance()
        {
            // The default point (0, 0) lies outside, so a point beyond an edge fails the edge test.
            var blend = Triangle(new Vector2(1f, 1f), new Vector2(2f, 1f), new Vector2(1f, 2f));

            // The expected weights go by inverse squared distance. From (1.5, 0.5) the squared
            // distances are 0.5, 0.5 and 2.5, so the raw weights are 2, 2 and 0.4. Over a total of
            // 4.4 these are 5/11, 5/11 and 1/11. The next check compares exactly, without Near.
            Assert.Equal(new[] { 5f / 11f, 5f / 11f, 1f / 11f }, TriangleWeights(blend, 1.5f, 0.5f), new Near());
            // A hair below the second input, as an eased parameter ends up, counts as on it.
            Assert.Equal(new[] { 0f, 1f, 0f }, TriangleWeights(blend, 2f, 0.9999999f));
        }

        private class Near : IEqualityComparer<float>
        {
            /// <summary>
            /// Floats within 1e-4 count as equal, which is enough for single-precision sums such as
            /// 5/11.
            /// </summary>
            public bool Equals(float a, float b) => System.Math.Abs(a - b) < 1e-4f;
            /// <summary>
            /// A constant hash lets Equals decide for every pair; near values with different hashes
            /// would otherwise be told apart before Equals is asked.
            /// </summary>
            public int GetHashCode(float value) => 0;
        }

        [Fact]
        public void LayeredAnimationStacksItsInputsWithModeAndMask()
        {
            // A mask with one entry, the path "Arm".
            var armOnly = new AvatarMask { transformCount = 1 };
            armOnly.SetTransformPath(0, "Arm");
            var layered = ScriptableObject.CreateInstance<LayeredAnimation>();
            layered.Inputs = new[]
            {
                new LayeredAnimation.Input { Animation = Pose(10f) },
                new LayeredAnimation.Input { Animation = Pose(1f), BlendMode = MoonAnimatorLayerBlendingMode.Additive },
                new LayeredAnimation.Input { Animation = Pose(100f, 7f), Mask = armOnly },
            };
            var animator = Scene.CreateAnimator(out var bone);
            // Arm goes next to Bone under the same parent, where the clips' "Arm" curves are
            // expected to find it.
            var arm = new GameObject("Arm").transform;
            arm.parent = bone.parent;

            animator.Play(layered);
            Scene.Run(2);

            // Pose(10) sets Bone to 10, and the additive Pose(1) adds 1 for 11. The mask limits
            // Pose(100, 7) to Arm, so Bone stays at 11 while Arm takes 7.
            Assert.Equal(11f, bone.localPosition.x, 3);
            Assert.Equal(7f, arm.localPosition.x, 3);
        }

        [Fact]
        public void LayeredInputsOverrideAndAddOnlyWhatTheirClipsKey()
        {
            var layered = ScriptableObject.CreateInstance<LayeredAnimation>();
            // The base keys x = 10 and y = 5, the override keys only x = 3, and the additive keys
            // x = 3 and z = 0.5. That gives x = 3 + 3 = 6, y kept at the base's 5 because the
            // override leaves it unkeyed, and z = 0 + 0.5.
            layered.Inputs = new[]
            {
                new LayeredAnimation.Input { Animation = Holding(("x", 10f), ("y", 5f)) },
                new LayeredAnimation.Input { Animation = Holding(("x", 3f)) },
                new LayeredAnimation.Input { Animation = Holding(("x", 3f), ("z", 0.5f)), BlendMode = MoonAnimatorLayerBlendingMode.Additive },
            };
            var animator = Scene.CreateAnimator(out var bone);
            animator.Play(layered);

            // The base's y is kept, and the offsets are added once, frame after frame.
            Scene.Run(1);
            // ToString's two-decimal format checks all three components in one comparison.
            Assert.Equal("(6.00, 5.00, 0.50)", bone.localPosition.ToString());
            Scene.Run(4);
            Assert.Equal("(6.00, 5.00, 0.50)", bone.localPosition.ToString());
        }

        /// <summary>
        /// The upper layer is masked to Arm, so Bone stays with the base layer's Pose(10).
        /// </summary>
        [Fact]
        public void AdditionalLayerOverridesItsMaskedBonesWeighingInAndOut()
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var upper = definition.CreateNewAdditionalLayer("Upper");
            upper.Mask = new AvatarMask { transformCount = 1 };
            upper.Mask.SetTransformPath(0, "Arm");
            // The mask change is written back with UpdateAdditionalLayer before any animator is
            // created from the definition.
            definition.UpdateAdditionalLayer(upper);
            var animator = Scene.CreateAnimator(out var bone, definition);
            var arm = new GameObject("Arm").transform;
            arm.parent = bone.parent;
            var wave = Pose(100f, 8f);
            wave.Layer = upper.Name;
            // 0.5 s to weigh in and 0.25 s to weigh out. The checks below count 0.05 s per frame.
            wave.LayerBlendInDuration = 0.5f;
            wave.LayerBlendOutDuration = 0.25f;

            animator.Play(Pose(10f));
            var waving = animator.Play(wave);
            Scene.Run(5);
            // Five frames are 0.25 s, half the blend-in: 8 × 0.5 = 4 over the base's Arm of 0.
            Assert.Equal(4f, arm.localPosition.x, 3);
            Scene.Run(10);
            // After 0.75 s the layer is fully in, and the mask keeps Bone at the base's 10.
            Assert.Equal(8f, arm.localPosition.x, 3);
            Assert.Equal(10f, bone.localPosition.x, 3);

            waving.RequestStop();
            Scene.Run(2);
            // Two frames of blend-out are 0.1 s of 0.25 s, leaving a weight of 0.6: 8 × 0.6 = 4.8.
            Assert.Equal(4.8f, arm.localPosition.x, 3);
            Scene.Run(5);
            // By 0.35 s the blend-out is over and Arm falls back to the base Pose, which keys Arm
            // at its default of 0.
            Assert.Equal(0f, arm.localPosition.x, 3);
            Assert.Equal(10f, bone.localPosition.x, 3);
        }

        /// <summary>
        /// The layered-inputs case again, through two additional layers. Upper overrides x with 3,
        /// Lean adds x = 3 and z = 0.5, and the base keeps y = 5, giving (6, 5, 0.5).
        /// </summary>
        [Fact]
        public void AdditionalLayersOverrideAndAddOnlyWhatTheirClipsKey()
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            var upper = definition.CreateNewAdditionalLayer("Upper");
            var lean = definition.CreateNewAdditionalLayer("Lean");
            lean.BlendMode = MoonAnimatorLayerBlendingMode.Additive;
            // Only Lean is written back, since only its blend mode changed.
            definition.UpdateAdditionalLayer(lean);
            var animator = Scene.CreateAnimator(out var bone, definition);
            var over = Holding(("x", 3f));
            over.Layer = upper.Name;
            var offset = Holding(("x", 3f), ("z", 0.5f));
            offset.Layer = lean.Name;

            // The base clip has no Layer set, unlike the two clips that name their layers.
            animator.Play(Holding(("x", 10f), ("y", 5f)));
            animator.Play(over);
            animator.Play(offset);
            Scene.Run(1);
            Assert.Equal("(6.00, 5.00, 0.50)", bone.localPosition.ToString());
            Scene.Run(4);
            Assert.Equal("(6.00, 5.00, 0.50)", bone.localPosition.ToString());
        }

        /// <summary>
        /// SetParameterValue sets a target that the eased value approaches over frames, while
        /// SetParameterValueNoBlend moves both at once. Either kind of set fires the animator's set
        /// events with the new target.
        /// </summary>
        [Fact]
        public void ParametersEaseTowardTheirTargetsAndReportBeingSet()
        {
            var speed = Parameter("Speed", 10f, smoothTime: 0.2f);
            var heading = Parameter("Heading", 360f, smoothTime: 0.2f);
            heading.Angular = true;
            var direction = ScriptableObject.CreateInstance<VectorAnimationParameter>();
            direction.Name = "Direction";
            var animator = Scene.CreateAnimator(out _);
            var log = new List<string>();
            animator.OnFloatParameterSet += (parameter, value) => log.Add(parameter.Name + " " + value);
            animator.OnVectorParameterSet += (parameter, value) => log.Add(parameter.Name + " " + value.y);

            // A parameter counts as having a value only after something sets it on this animator.
            Assert.False(animator.HasValueForParameter(speed));
            animator.SetParameterValue(speed, 4f);
            Assert.True(animator.HasValueForParameter(speed));
            Assert.Equal(4f, animator.GetParameterValueNoBlend(speed));
            // Right after SetParameterValue the target is 4, but the eased value is still at its
            // start of 0.
            Assert.Equal(0f, animator.GetParameterValue(speed));
            Scene.Run(4);
            // With smoothTime 0.2, four frames bring it partway: past 1 and short of 3.9.
            Assert.InRange(animator.GetParameterValue(speed), 1f, 3.9f);
            Scene.Run(40);
            // Forty frames later it has settled on the target to within 0.001.
            Assert.Equal(4f, animator.GetParameterValue(speed), 3);

            animator.SetParameterValueNoBlend(speed, 1f);
            // The no-blend setter also moves the eased value, with no frames in between.
            Assert.Equal(1f, animator.GetParameterValue(speed));

            // An angle eases the shorter way round, through 360.
            animator.SetParameterValueNoBlend(heading, 350f);
            animator.SetParameterValue(heading, 10f);
            Scene.Run(3);
            // The range from 350.5 to 370 accepts only a rise from 350, reading the target 10 as
            // 370. A move down toward 10 would fail it.
            Assert.InRange(animator.GetParameterValue(heading), 350.5f, 370f);

            animator.SetParameterValueNoBlend(direction, new Vector3(0f, 2f, 0f));
            Assert.Equal(new Vector3(0f, 2f, 0f), animator.GetParameterValue(direction));
            animator.SetParameterValue(direction, Vector3.zero);
            Scene.Run(1);
            // Vector parameters ease too: one frame from (0, 2, 0) toward zero leaves y strictly
            // between the two.
            Assert.InRange(animator.GetParameterValue(direction).y, 0.1f, 1.9f);

            // Every set, blended or not, logs its target once and in call order; no eased values
            // appear. The vector handler logs only y, and 4f prints as "4".
            Assert.Equal(new[] { "Speed 4", "Speed 1", "Heading 350", "Heading 10", "Direction 2", "Direction 0" }, log);
        }
    }
}
