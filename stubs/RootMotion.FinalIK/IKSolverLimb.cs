// Stand-in for RootMotion.FinalIK's IKSolverLimb, written from the project's calls.
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>
    /// The settings of a two-bone limb: bone1 (upper), bone2 (middle) and bone3 (end), each
    /// a child of the one before, reaching for target.
    /// </summary>
    public class IKSolverLimb
    {
        public Transform bone1;
        public Transform bone2;
        public Transform bone3;

        public Transform target;
        /// <summary>
        /// Where the middle bone bends toward; without it the limb keeps its current bend plane.
        /// </summary>
        public Transform bendGoal;

        /// <summary>
        /// 0 leaves the animated pose, 1 reaches the target's position.
        /// </summary>
        public float IKPositionWeight = 1f;
        /// <summary>
        /// How far the end bone turns to the target's rotation.
        /// </summary>
        public float IKRotationWeight = 1f;
        /// <summary>
        /// Kept for the callers; the stand-in bends toward bendGoal or the current bend.
        /// </summary>
        public float bendModifierWeight = 1f;

        /// <summary>
        /// Switches the position and rotation effectors fully on or off.
        /// </summary>
        public void SetEffectorsActive(bool position, bool rotation)
        {
            IKPositionWeight = position ? 1f : 0f;
            IKRotationWeight = rotation ? 1f : 0f;
        }
    }
}
