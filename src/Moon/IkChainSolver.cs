using System;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Inverse Kinematics chain solver using FABRIK algorithm (Forward And Backward Reaching Inverse Kinematics) and simplified joint angle constraints
    /// </summary>
    public class IkChainSolver
    {
        // PUBLIC ATTRIBUTES

        /// <summary>
        /// The Max number of iterations
        /// </summary>
        public int MaxIterations;
        /// <summary>
        /// The Max tolerance
        /// </summary>
        public float Tolerance;
        /// <summary>
        /// The position of the ik target
        /// </summary>
        public Vector3 TargetPosition;
        /// <summary>
        /// The weight of the end position, so that we can do blending between the ik and the animation
        /// </summary>
        public float TargetPositionWeight;
        /// <summary>
        /// The Joints data, passed in from the editor
        /// </summary>
        public JointData[] Joints;
        /// <summary>
        /// The LocalDirection
        /// </summary>
        Vector3 LocalDirection => Quaternion.Inverse(Joints[Joints.Length - 1].Transform.rotation) * (TargetPosition - Joints[0].Transform.position);

        // PRIVATE ATTRIBUTES

        /// <summary>
        /// The chain length
        /// </summary>
        float m_chainLength;
        /// <summary>
        /// The last local direction
        /// </summary>
        Vector3 m_lastLocalDirection;
        /// <summary>
        /// The joint positions worked out by the backward pass, read by the forward pass
        /// </summary>
        Vector3[] m_jointPositions;

        // SET UP AND RESET 

        /// <summary>
        /// Adds the joint
        /// </summary>
        /// <param name="jointData">The joint data.</param>
        /// <returns>The index of the added joint</returns>
        public int AddJoint(JointData jointData)
        {
            // A null array counts as empty, so the first joint added gets index 0.
            int count = (Joints == null ? 0 : Joints.Length);
            // The array is reallocated on every call, so joints hold their order and index but any
            // earlier reference to the array goes stale.
            Array.Resize(ref Joints, count + 1);
            Joints[Joints.Length - 1] = jointData;
            return count;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // All solver entry points return early on a null array, so a cleared solver does
            // nothing until at least two joints are added again.
            Joints = null;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // A chain needs at least two joints to have a segment; with fewer there is nothing to
            // measure or solve.
            if (Joints == null || Joints.Length <= 1) return;


            UpdateSegmentsLength();
        }

        /// <summary>
        /// Updates the segments length.
        /// </summary>
        public void UpdateSegmentsLength()
        {
            if (Joints == null || Joints.Length <= 1) return;

            // The chain length is rebuilt from scratch, so calling this again after joints move
            // gives fresh lengths rather than adding to the old total.
            m_chainLength = 0.0f;
            for (int i = 0; i < Joints.Length - 1; ++i)
            {
                var startJoint = Joints[i];
                var endJoint = Joints[i + 1];
                // The last joint keeps its serialized SegmentLength because segments are stored on
                // the start joint of each pair; joints at 0,0,0 then 0,1,0 then 0,1,2 give lengths
                // 1 and 2 and a chain of 3.
                Joints[i].SegmentLength = Vector3.Distance(startJoint.Transform.position, endJoint.Transform.position);
                m_chainLength += Joints[i].SegmentLength;
                // Set to in-Editor position/rotations
                endJoint.Transform.rotation = startJoint.Transform.rotation;
            }

            // Setup default rotation limits
            for (int i = 0; i < Joints.Length; ++i)
            {
                // A ref is needed because JointData is a struct; a copy would drop the default
                // rotations written below.
                ref var joint = ref Joints[i];
                switch (joint.RotationLimit.Type)
                {
                    case RotationLimitType.None:
                        break;
                    case RotationLimitType.Spherical:
                        // This stores the joint rotation relative to its parent, or to world space
                        // for a root joint, so later limited rotations can be re-expressed from
                        // it.
                        joint.RotationLimit.DefaultLocalRotation =
                            Quaternion.Inverse(
                                (joint.Transform.parent != null) ? joint.Transform.parent.rotation : Quaternion.identity) *
                            joint.Transform.rotation;
                        break;
                    case RotationLimitType.Hinge:
                        joint.RotationLimit.InverseDefaultLocalRotation =
                            Quaternion.Inverse(
                                (joint.Transform.parent != null) ? joint.Transform.parent.rotation : Quaternion.identity) *
                            joint.Transform.rotation;
                        // Seeding LastRotation here gives the first Slerp in Solve a real rotation
                        // instead of the all-zero default quaternion.
                        joint.RotationLimit.Hinge.LastRotation = joint.Transform.rotation;
                        break;
                }
            }
        }

        // SOLVE IK

        /// <summary>
        /// Solves the chain
        /// </summary>
        public void Solve()
        {
            // Solve has the same two-joint minimum as setup, and it expects UpdateSegmentsLength
            // to have run first so m_chainLength and segment lengths are set.
            if (Joints == null || Joints.Length <= 1) return;

            Vector3 singularityOffset = Vector3.zero;
            // The singularity test compares against the direction saved by the previous Solve, so
            // the first call compares against a zero vector.
            if (CheckForSingularity())
                singularityOffset = ComputeSingularityOffset();

            // Squared lengths avoid a square root. A target exactly at full reach counts as
            // unreachable and gets the straight-line pose.
            if ((TargetPosition - Joints[0].Transform.position).sqrMagnitude >= m_chainLength * m_chainLength)
            {
                // If target is too far away then direct the joints toward it
                Vector3 direction = (TargetPosition - Joints[0].Transform.position).normalized;

                // Set everything after root
                for (int i = 1; i < Joints.Length; ++i)
                {
                    ref var joint = ref Joints[i];
                    // Each joint is placed from its parent's new position, so the order from root
                    // to tip matters; the root never moves.
                    joint.Transform.position = Joints[i - 1].Transform.position + (direction * Joints[i - 1].SegmentLength);
                }
            }
            else
            {
                // A local copy keeps the configured MaxIterations unchanged for later frames.
                int MaxIterationAttempts = MaxIterations;
                // Calculate joint positions once without tolerance, otherwise we waste a lot for nothing
                SolveBackward(true);
                SolveForward(true);
                // The loop ends as soon as the tip is within Tolerance, or after MaxIterations
                // extra passes; a MaxIterations of 0 leaves only the first pass.
                while ((Tolerance < Vector3.Distance(Joints[Joints.Length - 1].Transform.position, TargetPosition)) && (MaxIterationAttempts > 0))
                {
                    SolveBackward();
                    SolveForward();
                    MaxIterationAttempts--;
                }
            }

            // A weight below 1 blends each joint between its previous hinge rotation and the
            // solved one; a weight of 1 or more takes the fully aimed path below.
            if (TargetPositionWeight < 1)
            {
                // Only do rotation solving if a joint is off chain
                for (int i = 0; i < Joints.Length - 1; ++i)
                {
                    ref var joint = ref Joints[i];
                    var child = Joints[i + 1].Transform;
                    // With weight 0 the aim point is the parent position, or a point one unit
                    // along the joint's right axis for a root joint; with weight 1 it is the child
                    // position.
                    Vector3 nextPosition = Vector3.Lerp(
                        (joint.Transform.parent != null) ? joint.Transform.parent.position : joint.Transform.position + joint.Transform.right,
                        child.position, TargetPositionWeight);
                    switch (joint.RotationLimit.Type)
                    {
                        case RotationLimitType.None:
                            var rotation = joint.Transform.rotation;
                            joint.Transform.rotation = Quaternion.FromToRotation(child.position - joint.Transform.position, nextPosition - joint.Transform.position) * rotation;
                            // The singularity offset is subtracted after rotating; it is zero
                            // unless a singularity was found.
                            joint.Transform.position = joint.Transform.position - singularityOffset;
                            break;
                        case RotationLimitType.Spherical:
                            joint.Transform.rotation = LimitSwing(
                                // The direction of the target projected on the bone's plane, with respect to the bone's right.
                                Vector3.ProjectOnPlane(nextPosition - joint.Transform.position, joint.Transform.right),
                                // The current bone's rotation, adjusted with respect to the bone's right
                                Quaternion.FromToRotation(joint.Transform.right, child.position - joint.Transform.position) * joint.Transform.rotation,
                                joint.RotationLimit.Spherical.Limit) * joint.RotationLimit.DefaultLocalRotation;
                            joint.Transform.position = joint.Transform.position - singularityOffset;
                            break;
                        case RotationLimitType.Hinge:
                            joint.Transform.rotation = Quaternion.FromToRotation(child.position - joint.Transform.position, nextPosition - joint.Transform.position) * joint.Transform.rotation;
                            // Single axis hinge rotation
                            float angle = Mathf.Acos(Vector3.Dot(joint.RotationLimit.Axis, joint.Transform.rotation.normalized * joint.RotationLimit.InverseDefaultLocalRotation * Vector3.right) / Mathf.Max(0.00001f, joint.RotationLimit.Axis.magnitude));
                            Debug.DrawRay(joint.Transform.position, (joint.Transform.parent != null) ? joint.Transform.parent.rotation * joint.RotationLimit.InverseDefaultLocalRotation * Vector3.right : joint.Transform.rotation * joint.RotationLimit.InverseDefaultLocalRotation * Vector3.right, Color.grey);
                            Debug.DrawRay(joint.Transform.position, (joint.Transform.parent != null) ? joint.Transform.parent.rotation * joint.RotationLimit.InverseDefaultLocalRotation * joint.RotationLimit.Axis : joint.Transform.rotation * joint.RotationLimit.InverseDefaultLocalRotation * joint.RotationLimit.Axis, Color.white);
                            // The angle is in radians and is compared straight to Min and Max, so
                            // the limits are read as radians here; Min and Max may be given in
                            // either order.
                            if (float.IsNaN(angle))
                            {
                                angle = 0.0f;
                            }
                            else if (angle > Mathf.Max(joint.RotationLimit.Hinge.Min, joint.RotationLimit.Hinge.Max))
                            {
                                angle = Mathf.Max(joint.RotationLimit.Hinge.Min, joint.RotationLimit.Hinge.Max);
                            }
                            else if (angle < Mathf.Min(joint.RotationLimit.Hinge.Min, joint.RotationLimit.Hinge.Max))
                            {
                                angle = Mathf.Min(joint.RotationLimit.Hinge.Min, joint.RotationLimit.Hinge.Max);
                            }
                            // Use a Quaternion from-to trick to force the joint to rotate exactly to the limit in any cross product axis direction the angle is less than 90 degrees
                            if (180.0f * angle / Mathf.PI != Mathf.Max(joint.RotationLimit.Hinge.Min, joint.RotationLimit.Hinge.Max))
                            {
                                joint.Transform.rotation = Quaternion.FromToRotation(joint.Transform.rotation.normalized * joint.RotationLimit.InverseDefaultLocalRotation * Vector3.right, Vector3.Lerp(joint.Transform.rotation.normalized * joint.RotationLimit.InverseDefaultLocalRotation * Vector3.right, joint.Transform.rotation.normalized * joint.RotationLimit.InverseDefaultLocalRotation * joint.RotationLimit.Axis, Mathf.Sin(angle)));
                                joint.Transform.rotation *= joint.RotationLimit.InverseDefaultLocalRotation;
                            }
                            // The stored rotation and angle feed the Slerp below and the
                            // full-weight hinge branch on later calls.
                            joint.RotationLimit.Hinge.LastRotation = joint.Transform.rotation;
                            joint.RotationLimit.Hinge.LastAngle = angle;
                            break;
                    }
                    // This blend uses Hinge.LastRotation for every limit type, so non-hinge joints
                    // blend from whatever that field last held.
                    joint.Transform.rotation = Quaternion.Slerp(joint.RotationLimit.Hinge.LastRotation, joint.Transform.rotation, TargetPositionWeight);
                }
            }
            else
            {
                // The tip joint is skipped because it has no child to aim along.
                for (int i = 0; i < Joints.Length - 1; ++i)
                {
                    // Only orientation solving if joint is on chain
                    ref var joint = ref Joints[i];
                    var child = Joints[i + 1].Transform;
                    switch (joint.RotationLimit.Type)
                    {
                        case RotationLimitType.None:
                            // The joint turns by the rotation taking its child's direction to the
                            // target's; the child is put back where the solve placed it, since on a
                            // parented chain the turn would carry it, and the tip, off the target.
                            Vector3 childPosition = child.position;
                            Quaternion childRotation = child.rotation;
                            joint.Transform.rotation = Quaternion.FromToRotation(child.position - joint.Transform.position, TargetPosition - joint.Transform.position) * joint.Transform.rotation;
                            child.position = childPosition;
                            child.rotation = childRotation;
                            break;
                        case RotationLimitType.Spherical:
                            // setup limit rotation
                            joint.Transform.rotation = LimitSwing(
                                Vector3.ProjectOnPlane(TargetPosition - joint.Transform.position, joint.Transform.right),
                                Quaternion.FromToRotation(joint.Transform.right, child.position - joint.Transform.position) * joint.Transform.rotation,
                                joint.RotationLimit.Spherical.Limit) * joint.RotationLimit.DefaultLocalRotation;
                            break;
                        case RotationLimitType.Hinge:
                            // Hinge joints take the angle from the last blended solve rather than
                            // aiming now, so a hinge that never ran the blended path keeps a
                            // LastAngle of 0.
                            joint.Transform.rotation = Quaternion.AngleAxis(180f * joint.RotationLimit.Hinge.LastAngle / Mathf.PI, joint.RotationLimit.Axis.normalized) * joint.RotationLimit.InverseDefaultLocalRotation;
                            break;
                    }
                }
            }

            // This is saved for the next call's singularity test, which compares the direction
            // between frames.
            m_lastLocalDirection = LocalDirection;
        }

        /// <summary>
        /// The backward reaching pass: puts the tip on the target and pulls each joint before it,
        /// back to the one after the root, to its segment length along its line to the next joint.
        /// The root stays where it is, since the forward pass puts it back there anyway.
        /// </summary>
        /// <param name="ignoreTolerance">True to run the pass even when the tip is already within Tolerance of the target.</param>
        private void SolveBackward(bool ignoreTolerance = false)
        {
            int last = Joints.Length - 1;
            if (!ignoreTolerance && Vector3.Distance(Joints[last].Transform.position, TargetPosition) <= Tolerance) return;

            if (m_jointPositions == null || m_jointPositions.Length != Joints.Length)
                m_jointPositions = new Vector3[Joints.Length];

            // The positions are only worked out here; writing them to the transforms tip first
            // would drag the already placed children along with each parent.
            m_jointPositions[last] = TargetPosition;
            for (int i = last - 1; i > 0; --i)
            {
                Vector3 direction = (Joints[i].Transform.position - m_jointPositions[i + 1]).normalized;
                m_jointPositions[i] = m_jointPositions[i + 1] + direction * Joints[i].SegmentLength;
            }
        }

        /// <summary>
        /// The forward reaching pass: from the fixed root, places each joint at its segment length
        /// along its line to where the backward pass put it, and writes the positions to the
        /// joints from root to tip.
        /// </summary>
        /// <param name="ignoreTolerance">True to run the pass even when the tip is already within Tolerance of the target.</param>
        private void SolveForward(bool ignoreTolerance = false)
        {
            int last = Joints.Length - 1;
            if (!ignoreTolerance && Vector3.Distance(Joints[last].Transform.position, TargetPosition) <= Tolerance) return;

            m_jointPositions[0] = Joints[0].Transform.position;
            for (int i = 1; i <= last; ++i)
            {
                Vector3 direction = (m_jointPositions[i] - m_jointPositions[i - 1]).normalized;
                m_jointPositions[i] = m_jointPositions[i - 1] + direction * Joints[i - 1].SegmentLength;
                // Root to tip, so a parent moved here carries its children, which are then set
                // in their turn.
                Joints[i].Transform.position = m_jointPositions[i];
            }
        }

        // HELPERS

        /// <summary>
        /// Assuming Abs(Dot(chain axis, gravity)) is near +/-1, computes and returns a perpendicular offset to apply to each joint to ensure health IK solving with continuous results
        /// </summary>
        /// <returns>Offset vector for joints</returns>
        private Vector3 ComputeSingularityOffset()
        {
            // The chain axis is not normalized, so the 0.9 test below depends on the distance to
            // the target as well as its direction.
            Vector3 chainAxis = TargetPosition - Joints[0].Transform.position;
            Vector3 offsetAxis = new Vector3(1.0f, 0.0f, 0.0f); // arbitrary

            // offset vector must be orthogonal to chainAxis vector otherwise it "cancels out" gravity effect
            if (Mathf.Abs(Vector3.Dot(offsetAxis, chainAxis)) > 0.9f) // test if "near" parallel
            {
                offsetAxis = new Vector3(0.0f, 1.0f, 0.0f); // try another axis
            }
            // The offset is always 0.03 world units long, perpendicular to the root-to-target
            // direction.
            Vector3 singularOffset = 0.03f * Vector3.Cross(chainAxis, offsetAxis).normalized; // compute "random" perpendicular
            return singularOffset;
        }

        /// <summary>
        /// Check for singularity.
        /// </summary>
        /// <returns>True is singularity detected.</returns>
        private bool CheckForSingularity()
        {
            var dirNormalized = LocalDirection.normalized; // might be better to avoid use of root node ? (we don't know anything about root)
            var localMovementDirection = Vector3.Cross(dirNormalized, m_lastLocalDirection);

            float movementThreshold = 0.0001f; // may require some tuning based on the effective scale of the scene

            // A singularity means the target direction has barely turned since the last call, by a
            // cross product under 0.0001, while the target is beyond the chain's reach.
            if ((localMovementDirection.sqrMagnitude < movementThreshold * movementThreshold) && (LocalDirection.sqrMagnitude > (m_chainLength * m_chainLength)))
            {
                Debug.DrawRay(Joints[0].Transform.position, TargetPosition - Joints[0].Transform.position, Color.red, 0.01f);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Limits the rotation horizontally
        /// </summary>
        /// <param name="axis">The axis.</param>
        /// <param name="rotation">The rotation.</param>
        /// <param name="limit">The limit.</param>
        /// <returns></returns>
        private static Quaternion LimitSwing(Vector3 axis, Quaternion rotation, float limit)
        {
            // A near-zero axis gives no swing direction, so the identity is returned rather than a
            // rotation from a degenerate vector.
            if (axis.sqrMagnitude < Mathf.Epsilon) return Quaternion.identity;
            // The swing turns toward the axis by at most limit degrees.
            float angle = Vector3.Angle(rotation * Vector3.right, axis);
            return Quaternion.FromToRotation(rotation * Vector3.right, Vector3.Slerp(rotation * Vector3.right, axis, angle > limit ? limit / angle : 1.0f));
        }

        /// <summary>
        /// Limits the rotation twist up and down (y axis)
        /// </summary>
        /// <param name="rotation">The rotation.</param>
        /// <param name="axis">The axis.</param>
        /// <param name="orthoAxis">The ortho axis.</param>
        /// <param name="twistLimit">The twist limit.</param>
        /// <returns></returns>
        private static Quaternion LimitTwist(Quaternion rotation, Vector3 axis, Vector3 orthoAxis, float twistLimit)
        {
            var rotatedOtho = rotation * orthoAxis;
            var projectOnPlane = Vector3.ProjectOnPlane(rotatedOtho, axis);

            // The twist correction is capped at twistLimit degrees; an angle under Epsilon returns
            // the identity.
            var angle = Mathf.Min(Vector3.Angle(rotatedOtho, projectOnPlane), twistLimit);
            if (angle < Mathf.Epsilon) return Quaternion.identity;

            return Quaternion.AngleAxis(angle, Vector3.Cross(rotatedOtho, projectOnPlane).normalized);
        }

        /// <summary>
        /// The rotation limit type
        /// </summary>
        public enum RotationLimitType
        {
            None,
            Spherical,
            Hinge
        }

        /// <summary>
        /// The rotation limit data
        /// </summary>
        [Serializable]
        public struct RotationLimitData
        {
            public RotationLimitType Type;
            public Vector3 Axis;
            public Quaternion DefaultLocalRotation;
            public Quaternion InverseDefaultLocalRotation;
            public LimitHingeData Hinge;
            public LimitSpehricalData Spherical;
            
            /// <summary>
            /// This takes the cross product with the axis's components rotated, so it is
            /// perpendicular to Axis unless all three components are equal, when the cross product
            /// is zero.
            /// </summary>
            public Vector3 SecondaryAxis => -Vector3.Cross(Axis, new Vector3(Axis.z, Axis.x, Axis.y)).normalized;
        }

        /// <summary>
        /// The joint data
        /// </summary>
        [Serializable]
        public struct JointData
        {
            /// <summary>
            /// The transform
            /// </summary>
            public Transform Transform;
            /// <summary>
            /// The segment length
            /// </summary>
            public float SegmentLength;
            /// <summary>
            /// The data used to limit the rotation in order to fake human limits
            /// </summary>
            public RotationLimitData RotationLimit;
            /// <summary>
            /// The contribution of each joint to the IK effect, useful for e.g chains where we only want the end part of the chain to do the ik.
            /// </summary>
            public float Weight;
        }

        [Serializable]
        public struct LimitHingeData
        {
            public bool UseLimits;
            public float Min;
            public float Max;
            public Quaternion LastRotation;
            public float LastAngle;
        }

        [Serializable]
        public struct LimitSpehricalData
        {
            public float Limit;
            public float TwistLimit;
        }
    }
}
