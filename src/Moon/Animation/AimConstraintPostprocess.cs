using Moon.Forsaken;

using UnityEngine;

namespace Moon.Animation
{
    /// <summary>
    /// Rotates constraintedJoint toward aimTarget, with upVectorTarget and upType giving the roll
    /// reference.
    /// </summary>
    public class AimConstraintPostprocess : RiggingPostprocess, IAnimationPostProcessControllable
    {
        public int OrderNumber;

        public Transform constraintedJoint;

        public Transform aimTarget;

        public Transform upVectorTarget;

        public AimType upType;

        public bool maintainOffset;

        /// <summary>
        /// Hidden because it is filled at runtime when maintainOffset is set, not authored in the
        /// inspector.
        /// </summary>
        [HideInInspector]
        public Quaternion rotaionOffset;

        public override int Order => 0;

        /// <summary>
        /// Returns the rotation that faces constraintedJoint toward aimTarget.
        /// </summary>
        private Quaternion CalculateAim()
        {
            return default;
        }

        private void PreCalculate()
        {
        }

        public override void Process(float deltaTime)
        {
        }

        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
        }
    }
}
