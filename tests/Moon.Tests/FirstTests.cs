/*
 * Runs IkChainSolver, VerletBodyIndexed and AnimationParameterSet directly, without an animator.
 * It covers a three-joint chain reaching toward a target and held by a rotation limit, points
 * under gravity and a link kept at its rest length, and parameter values that are either set
 * outright or eased across Update calls.
 */
using UnityEngine;
using Xunit;

namespace Moon.Tests
{
    public class IkChainSolverTests
    {
        /// <summary>
        /// Builds three unparented joints at y 0, 1 and 2, a chain two units long; Initialize runs
        /// once all joints are added, and the end joint is returned.
        /// </summary>
        private static (IkChainSolver solver, Transform end) Chain()
        {
            PlayerLoop.Reset();
            var solver = new IkChainSolver { MaxIterations = 20, Tolerance = 0.001f, TargetPositionWeight = 1f };
            Transform joint = null;
            for (var i = 0; i < 3; i++)
            {
                joint = new GameObject("Joint" + i).transform;
                joint.position = new Vector3(0f, i, 0f);
                solver.AddJoint(new IkChainSolver.JointData { Transform = joint, Weight = 1f });
            }
            solver.Initialize();
            return (solver, joint);
        }

        [Fact]
        public void ChainPointsAtATargetPastItsLength()
        {
            var (solver, end) = Chain();
            solver.TargetPosition = new Vector3(5f, 0f, 0f);

            solver.Solve();

            // x 5 is beyond the two-unit reach, so the chain lies straight toward it and the end
            // stops at x 2.
            Assert.True(Vector3.Distance(end.position, new Vector3(2f, 0f, 0f)) < 0.01f);
        }

        [Theory]
        [InlineData(1f)]
        [InlineData(0.5f)]
        public void SphericalRootTurnsTowardTheTargetNoFurtherThanItsLimit(float weight)
        {
            var (solver, _) = Chain();
            solver.Joints[0].RotationLimit = new IkChainSolver.RotationLimitData { Type = IkChainSolver.RotationLimitType.Spherical, Spherical = { Limit = 30f } };
            // Runs again so the solver works with the 30 degree limit, which was set after Chain's
            // own Initialize.
            solver.Initialize();
            (solver.TargetPosition, solver.TargetPositionWeight) = (new Vector3(2f, 2f, 0f), weight);

            solver.Solve();

            // The target is 45 degrees up from the root's right axis.
            var right = solver.Joints[0].Transform.right;
            // At weights 1 and 0.5 alike, the root stops exactly at its 30 degree limit, short of
            // 45; right.y > 0 shows it turned up toward the target.
            Assert.Equal(30f, Vector3.Angle(Vector3.right, right), 2);
            Assert.True(right.y > 0f, right.ToString());
        }
    }

    public class VerletBodyIndexedTests
    {
        [Fact]
        public void FreePointFallsWhileAnImmovablePointStays()
        {
            var body = new VerletBodyIndexed { Gravity = new Vector3(0f, -10f, 0f) };
            var free = body.AddPoint(Vector3.zero, 1f, 1f);
            var fixedPoint = body.AddPoint(Vector3.right, VerletBodyIndexed.Point.ImovableMass, 0f);

            for (var i = 0; i < 10; i++)
                body.Update(0.1f);

            // Ten 0.1 s steps make one second; exact free fall under 10 would drop 5, and only
            // more than 4 is required.
            Assert.True(body.Points[free].Position.y < -4f);
            // Exact equality: the immovable point does not move at all.
            Assert.Equal(Vector3.right, body.Points[fixedPoint].Position);
        }

        [Fact]
        public void LinkPullsItsPointsBackToTheRestDistance()
        {
            var body = new VerletBodyIndexed();
            var a = body.AddPoint(Vector3.zero, 1f, 0f);
            var b = body.AddPoint(new Vector3(3f, 0f, 0f), 1f, 0f);
            // The rest distance is 1 with the points 3 apart, so a single update must close the
            // whole gap.
            body.AddLink(a, b, 1f, 1f);

            body.Update(0.1f);

            Assert.Equal(1f, Vector3.Distance(body.Points[a].Position, body.Points[b].Position), 3);
        }
    }

    public class AnimationParameterSetTests
    {
        [Fact]
        public void ValueSetWithoutBlendReadsBackAtOnce()
        {
            var set = new AnimationParameterSet();
            var speed = ScriptableObject.CreateInstance<FloatAnimationParameter>();
            speed.Name = "Speed";
            speed.SmoothTime = 0.5f;

            set.SetValueNoBlend(speed, 3f);

            // No Update has run, yet the value is already 3 despite the 0.5 s smoothing.
            Assert.Equal(3f, set.GetValue(speed));
        }

        [Fact]
        public void ValueSetWithoutBlendWhileEasingStaysPut()
        {
            var set = new AnimationParameterSet();
            var speed = ScriptableObject.CreateInstance<FloatAnimationParameter>();
            speed.Name = "Speed";
            speed.SmoothTime = 0.5f;
            set.SetValue(speed, 8f);
            set.Update(0.05f);

            set.SetValueNoBlend(speed, 3f);
            set.Update(0.05f);

            // The ease toward 8 that was under way is dropped: after the next Update the value is
            // still 3.
            Assert.Equal(3f, set.GetValue(speed));
        }

        [Fact]
        public void VectorParameterEasesTowardItsTargetFrameByFrame()
        {
            var set = new AnimationParameterSet();
            var direction = ScriptableObject.CreateInstance<VectorAnimationParameter>();
            direction.Name = "Direction";
            direction.SmoothTime = 0.1f;

            set.SetValue(direction, Vector3.one);
            set.Update(0.05f);
            var first = set.GetValue(direction).x;
            set.Update(0.05f);
            var second = set.GetValue(direction).x;

            // With SmoothTime 0.1, one 0.05 s step covers 30 to 50 percent of the way to 1; the
            // next step moves further but not past 0.7.
            Assert.InRange(first, 0.3f, 0.5f);
            Assert.InRange(second, first, 0.7f);
            Assert.True(second > first);
        }
    }
}
