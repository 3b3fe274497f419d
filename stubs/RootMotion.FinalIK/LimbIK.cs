// Stand-in for RootMotion.FinalIK's LimbIK component, written from the project's calls.
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// Two-bone analytic IK: bone2 is placed by the law of cosines so that bone3 reaches
    /// solver.target (or points at it from full stretch), in the plane of the bend goal.
    /// </summary>
    public class LimbIK : IK
    {
        public IKSolverLimb solver = new IKSolverLimb();

        /// <summary>
        /// Resets the weights; bones, target and bend goal are kept.
        /// </summary>
        public void SetToDefaults()
        {
            solver.IKPositionWeight = 1f;
            solver.IKRotationWeight = 1f;
            solver.bendModifierWeight = 1f;
        }

        public void UpdateSolverExternal()
        {
            // With no limb or nothing to reach there is nothing to solve.
            if (solver.bone1 == null || solver.bone2 == null || solver.bone3 == null || solver.target == null) return;

            Transform bone1 = solver.bone1;
            Transform bone2 = solver.bone2;
            Transform bone3 = solver.bone3;
            Vector3 a = bone1.position;
            Vector3 b = bone2.position;
            Vector3 c = bone3.position;
            float upperLength = (b - a).magnitude;
            float lowerLength = (c - b).magnitude;

            Vector3 toTarget = solver.target.position - a;
            Quaternion targetRotation = solver.target.rotation;
            Vector3 direction = toTarget.normalized;
            // The reach is kept between fully folded and fully stretched.
            float distance = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(upperLength - lowerLength), upperLength + lowerLength);

            Vector3 pole = solver.bendGoal != null ? solver.bendGoal.position - a : b - a;
            Vector3 bendDirection = Vector3.ProjectOnPlane(pole, direction).normalized;
            // A straight limb aimed along its own line has no bend plane; any side will do.
            if (bendDirection == Vector3.zero) bendDirection = Vector3.Cross(direction, Vector3.right).normalized;
            if (bendDirection == Vector3.zero) bendDirection = Vector3.Cross(direction, Vector3.up).normalized;

            // Law of cosines: the angle at bone1 between the target line and the upper bone.
            float cosAngle = 0f;
            if (distance > 0f)
                cosAngle = Mathf.Clamp((upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * upperLength * distance), -1f, 1f);
            float sinAngle = System.MathF.Sqrt(1f - cosAngle * cosAngle);
            Vector3 solvedB = a + direction * (upperLength * cosAngle) + bendDirection * (upperLength * sinAngle);
            Vector3 solvedC = a + direction * distance;

            // World rotations of the solved pose: bone1 turns its child onto solvedB, carrying
            // bone2, which then turns bone3 onto solvedC.
            Quaternion rotation1 = bone1.rotation;
            Quaternion rotation2 = bone2.rotation;
            Quaternion turn1 = Quaternion.FromToRotation(b - a, solvedB - a);
            Quaternion turn2 = Quaternion.FromToRotation(turn1 * (c - b), solvedC - solvedB);
            Quaternion solved1 = turn1 * rotation1;
            Quaternion solved2 = turn2 * turn1 * rotation2;

            float weight = solver.IKPositionWeight;
            bone1.rotation = Quaternion.Slerp(rotation1, solved1, weight);
            bone2.rotation = Quaternion.Slerp(rotation2, solved2, weight);
            bone3.rotation = Quaternion.Slerp(bone3.rotation, targetRotation, solver.IKRotationWeight);
        }
    }
}
