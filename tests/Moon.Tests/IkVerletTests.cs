/*
 * Exercises the animator's postprocess chain for inverse kinematics and Verlet physics, and also
 * runs the IkChainSolver, VerletBody and VerletBodyIndexed solvers on their own. Small skeletons
 * are built from named child transforms under a Scene animator. IK or Verlet components are
 * attached and registered with AddPostprocess, frames run with Scene.Run, and world positions are
 * compared with hand-computed points through Near. LimbIK objects are configured while inactive,
 * so their setup is complete when they wake. The solver-only tests step points, links, angle
 * limits and collision shapes through Update directly.
 */
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class IkVerletTests
    {
        public IkVerletTests()
        {
            Scene.Reset();
        }

        /// <summary>
        /// Creates a named transform at the given local position under the parent; a null parent
        /// leaves it at the scene root, as happens for J0 below.
        /// </summary>
        private static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.parent = parent;
            child.localPosition = localPosition;
            return child;
        }

        private static Vector3 V(float x, float y, float z = 0f) => new Vector3(x, y, z);

        /// <summary>
        /// Compares vectors by distance, 0.02 by default, and prints both vectors on failure.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.02f)
        {
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{expected} != {actual}");
        }

        /// <summary>
        /// Bone (at the origin) - B1 - B2 one unit apart upward; the JointChain is on a copy of the
        /// skeleton, resolved by name.
        /// </summary>
        private static (Transform b1, Transform tip, Transform templateTip) IkCharacter(Vector3 target, float? weightOverride = null, InverseKinematicsSolver.AngleRestriction b1Range = null)
        {
            // The live bones are named Bone, B1 and B2 so the template's same-named JointChain
            // resolves onto them; the template hangs under its own Template object, and its tip is
            // returned so tests can check it stays put.
            var animator = Scene.CreateAnimator(out var bone);
            var b1 = Child("B1", bone, Vector3.up);
            var tip = Child("B2", b1, Vector3.up);
            if (b1Range != null)
                b1.gameObject.AddComponent<InverseKinematicsSettings>().AngleRestrictions = b1Range;
            var template = Child("Bone", new GameObject("Template").transform, Vector3.zero);
            var chain = template.gameObject.AddComponent<JointChain>();
            var templateB1 = Child("B1", template, Vector3.up);
            chain.Data = new[] { template, templateB1, Child("B2", templateB1, Vector3.up) };
            var parameter = ScriptableObject.CreateInstance<VectorAnimationParameter>();
            parameter.Name = "IkTarget";
            var ik = animator.gameObject.AddComponent<InverseKinematicsPostprocess>();
            ik.Chain = chain;
            ik.TargetParameter = parameter;
            ik.Weight = 1f;
            // Without an override the postprocess runs at its Weight of 1; with one,
            // UseWeightOverride is on and WeightOverride carries the value.
            ik.UseWeightOverride = weightOverride.HasValue;
            ik.WeightOverride = weightOverride ?? 0f;
            // The target travels as a vector parameter, set without blending so it is in place on
            // the first frame.
            animator.SetParameterValueNoBlend(parameter, target);
            animator.AddPostprocess(ik);
            return (b1, tip, chain.Data[2]);
        }

        [Fact]
        public void IkPostprocessKeepsARestrictedJointInItsRange()
        {
            var range = new InverseKinematicsSolver.AngleRestriction { zAxis = true, zMin = -30f, zMax = 30f };
            var (b1, tip, _) = IkCharacter(V(1.5f, 0.5f), b1Range: range);
            Scene.Run(2);

            var z = b1.localEulerAngles.z;
            // localEulerAngles gives 0 to 360, so values above 180 are shifted down, 350 becoming
            // −10, before the range check with 0.01 degree slack.
            Assert.InRange(z > 180f ? z - 360f : z, -30.01f, 30.01f);
            // Held by its limit, the tip only needs to come within one unit of the target.
            Assert.True(Vector3.Distance(tip.position, V(1.5f, 0.5f)) < 1f);
        }

        [Theory]
        [InlineData(0f, 1f, 1f, 0f, 2f)] // weight 0 keeps the animated pose
        [InlineData(1f, 1f, 1f, 1f, 1f)] // weight 1 reaches
        [InlineData(1f, 4f, 0f, 2f, 0f)] // unreachable: stretched toward it
        public void IkPostprocessTurnsTheChainToTheTargetParameterByItsWeight(float weight, float targetX, float targetY, float tipX, float tipY)
        {
            var (_, tip, templateTip) = IkCharacter(V(targetX, targetY), weight);
            Scene.Run(2);

            // Weight 0 keeps the straight-up pose with the tip at (0, 2). (1, 1) is √2 from the
            // root, within the two-unit reach, so weight 1 lands on it. (4, 0) is out of reach, so
            // the chain lies along x and the tip stops at (2, 0).
            Near(V(tipX, tipY), tip.position);
            // The template copy stays in its straight pose whatever the live chain does.
            Near(V(0f, 2f), templateTip.position);
        }
        [Fact]
        public void ChainSolverAtFullWeightKeepsAParentedChainOnTheTarget()
        {
            var solver = new IkChainSolver { MaxIterations = 20, Tolerance = 0.001f, TargetPositionWeight = 1f };
            Transform joint = null;
            for (var i = 0; i < 3; i++)
            {
                // J0 starts with no parent at the origin, and each later joint is a child one unit
                // above the previous, so turning a joint carries the rest, unlike the loose joints
                // in IkChainSolverTests.
                joint = Child("J" + i, joint, i == 0 ? Vector3.zero : Vector3.up);
                solver.AddJoint(new IkChainSolver.JointData { Transform = joint, Weight = 1f });
            }
            solver.Initialize();
            solver.TargetPosition = V(1f, 1f);

            solver.Solve();

            // (1, 1) is √2 away, within reach.
            Near(solver.TargetPosition, joint.position);
        }

        /// <summary>
        /// A limb bone - Mid - End, and an object with its LimbIK, set up before it wakes.
        /// </summary>
        private static (GameObject ik, Transform end) Limb(Transform bone, Vector3 direction, System.Action<GameObject, LimbIK> setup)
        {
            // Mid is pushed 0.05 along z and End is pulled back, so End sits exactly at twice
            // direction from the bone while the limb is slightly bent at Mid.
            var mid = Child("Mid", bone, direction + V(0f, 0f, 0.05f));
            var end = Child("End", mid, direction - V(0f, 0f, 0.05f));
            var ik = Child(bone.name + "Ik", bone.root, Vector3.zero).gameObject;
            // Unity does not wake components added to an inactive object, so the LimbIK bones and
            // whatever setup adds are all assigned before activation wakes them.
            ik.SetActive(false);
            var limb = ik.AddComponent<LimbIK>();
            limb.solver.bone1 = bone;
            limb.solver.bone2 = mid;
            limb.solver.bone3 = end;
            setup(ik, limb);
            ik.SetActive(true);
            return (ik, end);
        }

        [Theory]
        [InlineData(0f, 0f, -0.4f)]
        [InlineData(4f, 2f, -0.4f)]
        [InlineData(-6f, 0f, 0.1f)] // on a step whose top is at 0
        public void IkLimbPutsTheFootOnTheGroundBelowIt(float x, float z, float footY)
        {
            var animator = Scene.CreateAnimator(out var hip);
            animator.transform.position = V(x, 0f, z);
            // With the hip one unit up and two 0.8 segments below it, the foot would hang at y
            // −0.6 without the ground.
            hip.localPosition = Vector3.up;
            var (ik, foot) = Limb(hip, 0.8f * Vector3.down, (ik, limb) =>
            {
                limb.solver.target = new GameObject("FootTarget").transform;
                var leg = ik.AddComponent<IkLimbPostprocess>();
                leg.Root = hip;
                leg.Anchor = Vector3.up;
                leg.EndPointLocalSpaceNormal = Vector3.down;
                leg.InnerDistance = 2f;
                leg.Radius = 0.1f;
                leg.LayerMask = ~0;
            });
            // Unit box colliders are scaled to 20 × 2 × 20 and 4 × 2 × 4; the step spans x −8 to
            // −4 and z −2 to 2, so only x −6 stands on it, while (4, 2) is still over the large
            // box.
            foreach (var (position, scale) in new[] { (V(0f, -1.5f), V(20f, 2f, 20f)), (V(-6f, -1f), V(4f, 2f, 4f)) })
            {
                var box = new GameObject("Ground");
                box.AddComponent<BoxCollider>();
                (box.transform.position, box.transform.localScale) = (position, scale);
            }
            animator.AddPostprocess(ik.GetComponent<IkLimbPostprocess>());

            Scene.Run(3);

            // The foot's radius above the ground's top at -0.5, or the step's at 0.
            Near(V(x, footY, z), foot.position);
        }

        [Fact]
        public void IkLegSolvesWhenNothingIsStoredAtOrder10()
        {
            var animator = Scene.CreateAnimator(out var hip);
            // A pose storage is on the animator, but nothing with order number 10 is registered,
            // so the leg must solve on its own.
            animator.gameObject.AddComponent<CurrentPoseStorage>();
            var footTarget = new GameObject("FootTarget").transform;
            // (1, −1) is √2 from the hip, inside the two-unit reach.
            footTarget.position = V(1f, -1f);
            var (legIk, foot) = Limb(hip, Vector3.down, (ik, limb) =>
            {
                limb.solver.target = footTarget;
                ik.AddComponent<IkLegPostprocess>();
            });
            animator.AddPostprocess(legIk.GetComponent<IkLegPostprocess>());

            Scene.Run(2);

            Near(footTarget.position, foot.position);
        }

        [Fact]
        public void IkLegRunsTheHandIkStoredAtOrder10ThenBothReachTheirTargets()
        {
            var animator = Scene.CreateAnimator(out var hip);
            animator.gameObject.AddComponent<CurrentPoseStorage>();
            // The arm is a child of the animator one unit up, with its limb along x; the hand IK
            // gets order number 10, and only the leg is registered with the animator.
            var (handIk, hand) = Limb(Child("Arm", animator.transform, Vector3.up), Vector3.right,
                (ik, limb) => ik.AddComponent<IkHandPostprocess>().OrderNumber = 10);
            // (1, 2) is √2 from the arm at (0, 1), within reach.
            handIk.GetComponent<IkHandPostprocess>().SetTargetWorldPosition(V(1f, 2f));
            var footTarget = new GameObject("FootTarget").transform;
            footTarget.position = V(1f, -1f);
            var (legIk, foot) = Limb(hip, Vector3.down, (ik, limb) =>
            {
                limb.solver.target = footTarget;
                ik.AddComponent<IkLegPostprocess>().OrderNumber = 20;
            });
            animator.AddPostprocess(legIk.GetComponent<IkLegPostprocess>());

            Scene.Run(2);

            // The hand reaching its target shows that the leg postprocess ran the stored hand IK,
            // which was never added as a postprocess itself.
            Near(V(1f, 2f), hand.position);
            Near(footTarget.position, foot.position);
        }

        [Fact]
        public void IkHandOnTheHandBoneReachesItsTargetPositionAndRotation()
        {
            var animator = Scene.CreateAnimator(out var arm);
            var mid = Child("Mid", arm, V(1f, 0f, 0.05f));
            var hand = Child("Hand", mid, V(1f, 0f, -0.05f));
            hand.gameObject.SetActive(false);
            // Here the LimbIK sits on the hand bone itself, with the animator's bone as the upper
            // arm, and is set up while inactive as in Limb.
            var limb = hand.gameObject.AddComponent<LimbIK>();
            (limb.solver.bone1, limb.solver.bone2, limb.solver.bone3) = (arm, mid, hand);
            var handIk = hand.gameObject.AddComponent<IkHandPostprocess>();
            hand.gameObject.SetActive(true);
            handIk.SetTargetWorldPosition(V(1f, 1f));
            handIk.SetTargetWorldRotation(Quaternion.Euler(0f, 0f, 45f));
            animator.AddPostprocess(handIk);
            // The arm's animation poses the upper arm and forearm anew each frame.
            var pose = Scene.Clip(0f, looping: true, channel: "localRotation.z");
            // The path Bone/Mid reaches Mid through the bone named Bone; the constant curve holds
            // its localRotation.z at 0 for the loop's one second.
            pose.Clip.SetCurve("Bone/Mid", typeof(Transform), "localRotation.z", AnimationCurve.Constant(0f, 1f, 0f));
            animator.Play(pose);

            Scene.Run(2);

            Near(V(1f, 1f), hand.position);
            // q and −q are the same rotation, so an absolute dot of 1 means the hand matches the
            // 45 degree target.
            Assert.Equal(1f, Mathf.Abs(Quaternion.Dot(Quaternion.Euler(0f, 0f, 45f), hand.rotation)), 4);
        }

        [Fact]
        public void IkFabrikAndGrounderRunInTheChainWithTheirSolvers()
        {
            var animator = Scene.CreateAnimator(out _);
            var grounder = animator.gameObject.AddComponent<IkGrounderPostprocess>();
            animator.AddPostprocess(animator.gameObject.AddComponent<IkFabrikPostprocess>());
            animator.AddPostprocess(grounder);

            Scene.Run(2);

            // The test never adds either solver component; after two frames a FABRIK component
            // exists on the animator, and the grounder's Solver is the GrounderIK component found
            // there.
            Assert.NotNull(animator.GetComponent<FABRIK>());
            Assert.Same(animator.GetComponent<GrounderIK>(), grounder.Solver);
        }

        [Fact]
        public void VerletChainSwingsUnderGravityAndSettlesBackTowardItsPose()
        {
            var animator = Scene.CreateAnimator(out var bone);
            // Bone plus J1 to J3 lie one unit apart along x, a horizontal three-unit chain for
            // gravity to bend.
            var tip = Child("J3", Child("J2", Child("J1", bone, Vector3.right), Vector3.right), Vector3.right);
            var chains = animator.gameObject.AddComponent<JointChains>();
            chains.Chains = new[] { new JointChains.Chain { Data = new[] { bone, tip.parent.parent, tip.parent, tip } } };
            var verlet = animator.gameObject.AddComponent<VerletPhysicsAnimationPostprocess>();
            verlet.JointChains = chains;
            verlet.JointsAreAnimated = false;
            verlet.Weight = 1f;
            animator.AddPostprocess(verlet);

            var lowest = 0f;
            // Taking the minimum over 120 frames catches the overshoot.
            for (var i = 0; i < 120; i++)
            {
                Scene.Run(1);
                lowest = Mathf.Min(lowest, tip.position.y);
            }
            var settled = tip.position.y;
            Scene.Run(1);

            // Gravity swings it past its rest sag, gravity / pose retain force = 10 / 50.
            Assert.True(lowest < -0.3f);
            Assert.InRange(settled, -0.23f, -0.17f);
            // Rounded to two decimals, one more frame leaves the height unchanged, so the chain
            // has come to rest.
            Assert.Equal(settled, tip.position.y, 2);
        }

        /// <summary>
        /// A rope of three joints one unit apart along its root's right axis, simulated by the
        /// animator's Verlet postprocess.
        /// </summary>
        private static (Transform tip, VerletPhysicsAnimationPostprocess verlet) Rope(MoonAnimator animator, Transform root)
        {
            var tip = Child("R2", Child("R1", root, Vector3.right), Vector3.right);
            var chains = animator.gameObject.AddComponent<JointChains>();
            chains.Chains = new[] { new JointChains.Chain { Data = new[] { root, tip.parent, tip } } };
            var verlet = animator.gameObject.AddComponent<VerletPhysicsAnimationPostprocess>();
            (verlet.JointChains, verlet.JointsAreAnimated, verlet.Weight) = (chains, false, 1f);
            return (tip, verlet);
        }

        [Fact]
        public void VerletRopeFromARootWithoutParentKeepsHanging()
        {
            var animator = Scene.CreateAnimator(out _);
            var (tip, verlet) = Rope(animator, new GameObject("Rope").transform);
            // Assignment runs right to left, so R2 and then R1 take a local offset of one down,
            // and the rope starts hanging straight to y −2.
            tip.parent.localPosition = tip.localPosition = Vector3.down;
            animator.AddPostprocess(verlet);

            Scene.Run(20);

            // Twenty frames later the tip is still at that straight hanging point.
            Near(V(0f, -2f), tip.position);
        }

        [Fact]
        public void VerletRopeUnderATurnedParentKeepsHangingWithARotationCenter()
        {
            var animator = Scene.CreateAnimator(out _);
            var holder = new GameObject("Holder").transform;
            var (tip, verlet) = Rope(animator, Child("Rope", holder, Vector3.zero));
            // Turning the holder −90 degrees about z points the rope's right axis straight down,
            // so its x offsets also hang it to (0, −2).
            holder.rotation = Quaternion.Euler(0f, 0f, -90f);
            verlet.RotationCenterRatio = 1f;
            animator.AddPostprocess(verlet);

            Scene.Run(20);

            Near(V(0f, -2f), tip.position);
        }

        [Theory]
        [InlineData(0f, -0.5f, -0.2f)] // the usual retain force of 50
        [InlineData(1000f, -0.05f, -0.001f)]
        public void VerletOnlyEnabledDuringCrossfadeSwingsThenWithItsCrossfadeRetainForce(float retainDuringCrossfade, float lowestMin, float lowestMax)
        {
            var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            // The one second transition provides the base-layer crossfade during which the
            // postprocess is enabled.
            definition.Transition = new AnimationTransition { Duration = 1f };
            var animator = Scene.CreateAnimator(out var bone, definition);
            var tip = Child("J2", Child("J1", bone, Vector3.right), Vector3.right);
            var chains = animator.gameObject.AddComponent<JointChains>();
            chains.Chains = new[] { new JointChains.Chain { Data = new[] { bone, tip.parent, tip } } };
            var verlet = animator.gameObject.AddComponent<VerletPhysicsAnimationPostprocess>();
            verlet.JointChains = chains;
            verlet.JointsAreAnimated = false;
            verlet.Weight = 1f;
            verlet.OnlyEnableDuringBaseLayerAnimationCrossfade = true;
            verlet.CrossfadeEnableBlendInSpeed = verlet.CrossfadeEnableBlendOutSpeed = 100f;
            verlet.AnimationPoseRetainForceDuringCrossfade = retainDuringCrossfade;
            animator.AddPostprocess(verlet);
            animator.Play(Scene.Clip(0f, looping: true));
            Scene.Run(10);
            // Ten frames with a single clip and no crossfade: the postprocess stays off and the
            // horizontal chain sits exactly at y 0.
            var before = tip.position.y;

            // A second looping clip starts the crossfade.
            animator.Play(Scene.Clip(0f, looping: true), 1);
            var lowest = 0f;
            // Nineteen frames stay inside the one second crossfade, recording the lowest tip
            // height; the two frames after carry it past the end.
            for (var i = 0; i < 19; i++)
            {
                Scene.Run(1);
                lowest = Mathf.Min(lowest, tip.position.y);
            }
            Scene.Run(2);

            // Still before and after the one second crossfade, swinging during it.
            Assert.Equal(0f, before);
            Assert.InRange(lowest, lowestMin, lowestMax);
            // Once the crossfade ends, the chain is back at y 0 within four decimals.
            Assert.Equal(0f, tip.position.y, 4);
        }

        /// <summary>
        /// PreviousPosition equals Position, so each point starts with no Verlet velocity.
        /// </summary>
        private static VerletBody.Point BodyPoint(Vector3 position, float mass) =>
            new VerletBody.Point { Position = position, PreviousPosition = position, Mass = mass, Damping = 0.9f };

        [Fact]
        public void VerletBodyHangsFromItsFixedPointsNoFurtherThanItsAngleLimit()
        {
            // Root and elbow are immovable, so only the third point moves, hanging off the lower
            // link.
            var root = BodyPoint(Vector3.zero, VerletBody.Point.ImovableMass);
            var elbow = BodyPoint(Vector3.right, VerletBody.Point.ImovableMass);
            var free = BodyPoint(2f * Vector3.right, 1f);
            var upper = new VerletBody.Link(root, elbow, 1f, 1f);
            var lower = new VerletBody.Link(elbow, free, 1f, 1f);
            var body = new VerletBody
            {
                Gravity = V(0f, -10f),
                LinksAccuracy = 4,
                Points = new() { root, elbow, free },
                Links = new() { upper, lower },
                AngularConstraints = new() { new VerletBody.AngularContraint(upper, lower, 30f) },
            };

            for (var i = 0; i < 100; i++)
                body.Update(0.05f);

            Assert.Equal(Vector3.right, elbow.Position);
            // The lower link may bend at most 30 degrees from the upper one, so the free point
            // settles one unit from the elbow at 30 degrees below x, at (1 + cos 30, −0.5).
            Near(Vector3.right + new Vector3(Mathf.Cos(30f * Mathf.Deg2Rad), -0.5f, 0f), free.Position);
        }

        [Theory]
        [InlineData(VerletBodyIndexed.Link.InEqualityLessThan, 0.5f, 0.5f)]
        [InlineData(VerletBodyIndexed.Link.InEqualityLessThan, 3f, 1f)]
        [InlineData(VerletBodyIndexed.Link.InEqualityGreaterThan, 0.5f, 1f)]
        [InlineData(VerletBodyIndexed.Link.InEqualityGreaterThan, 3f, 3f)]
        public void IndexedLinkOfEachTypeCorrectsOnlyItsSideOfTheRestDistance(int type, float start, float expected)
        {
            var body = new VerletBodyIndexed();
            var fixedPoint = body.AddPoint(Vector3.zero, VerletBodyIndexed.Point.ImovableMass);
            var free = body.AddPoint(V(start, 0f), 1f, 0f);
            // The fifth argument picks which side of the rest distance of 1 is enforced.
            body.AddLink(fixedPoint, free, 1f, 1f, type);

            body.Update(0.05f);

            Assert.Equal(Vector3.zero, body.Points[fixedPoint].Position);
            // LessThan keeps the distance at or below 1: from 0.5 it stays, and from 3 it is
            // pulled to 1. GreaterThan keeps it at or above 1: 0.5 is pushed to 1, and 3 stays.
            Near(V(expected, 0f), body.Points[free].Position, 0.001f);
        }

        [Fact]
        public void IndexedBodyLimitsAnglesAndCollidesWithPlaneAndSpheres()
        {
            var body = new VerletBodyIndexed();
            var a = body.AddPoint(Vector3.zero, VerletBodyIndexed.Point.ImovableMass);
            var b = body.AddPoint(Vector3.right, VerletBodyIndexed.Point.ImovableMass);
            var bent = body.AddPoint(V(1f, 0f, 1f), 1f, 0f);
            // bent starts 90 degrees off the a–b direction; the 30 degree limit swings it to (1 +
            // cos 30, 0, sin 30 = 0.5).
            body.AddAngularConstraint(body.AddLink(a, b, 1f, 1f), body.AddLink(b, bent, 1f, 1f), 30f);
            var below = body.AddPoint(V(5f, -1f), 1f, 0f);
            var inside = body.AddPoint(V(10.5f, 0f), 1f, 0f);
            body.UseCollisionPlane = true;
            // An upward-facing plane through y −0.5; below starts half a unit under it.
            body.SetCollisionPlace(Vector3.up, V(0f, -0.5f));
            var sphere = new GameObject("Sphere").transform;
            sphere.position = V(10f, 0f);
            // The sphere has scale 2 at x 10; inside starts 0.5 from the centre and is pushed
            // along x to distance 1, ending at (11, 0).
            sphere.localScale = 2f * Vector3.one;

            // A single 0.05 s step resolves the angle limit, the plane and the sphere together.
            body.Update(0.05f, new[] { sphere }, 1);

            Near(new Vector3(1f + Mathf.Cos(30f * Mathf.Deg2Rad), 0f, 0.5f), body.Points[bent].Position, 0.001f);
            // below is lifted onto the plane at y −0.5.
            Near(V(5f, -0.5f), body.Points[below].Position, 0.001f);
            Near(V(11f, 0f), body.Points[inside].Position, 0.001f);
        }
    }
}
