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

        public override int Order => OrderNumber;

        /// <summary>
        /// Returns the rotation that faces constraintedJoint toward aimTarget.
        /// </summary>
        /// <remarks>
        /// The joint's forward (Z) axis points at aimTarget and its up (Y) axis leans toward the up
        /// vector that upType picks: toward upVectorTarget with aimTowards, or along its X, Y or Z
        /// axis with matchOrientX/Y/Z. Without upVectorTarget the world up is used.
        /// </remarks>
        private Quaternion CalculateAim()
        {
            var up = Vector3.up;
            if (upVectorTarget != null)
            {
                switch (upType)
                {
                    case AimType.aimTowards:
                        up = upVectorTarget.position - constraintedJoint.position;
                        break;
                    case AimType.matchOrientX:
                        up = upVectorTarget.right;
                        break;
                    case AimType.matchOrientY:
                        up = upVectorTarget.up;
                        break;
                    case AimType.matchOrientZ:
                        up = upVectorTarget.forward;
                        break;
                }
            }

            return Quaternion.LookRotation(aimTarget.position - constraintedJoint.position, up);
        }

        /// <summary>
        /// With maintainOffset, keeps the joint's current rotation relative to the aim as
        /// rotaionOffset; otherwise the offset is none.
        /// </summary>
        private void PreCalculate()
        {
            rotaionOffset = Quaternion.identity;
            if (maintainOffset && constraintedJoint != null && aimTarget != null)
                rotaionOffset = Quaternion.Inverse(CalculateAim()) * constraintedJoint.rotation;
        }

        public override void OnAddedToAnimator(MoonAnimator animator)
        {
            PreCalculate();
        }

        /// <summary>
        /// Turns the joint toward the aim (times rotaionOffset with maintainOffset) by TotalWeight.
        /// </summary>
        public override void Process(float deltaTime)
        {
            if (constraintedJoint == null || aimTarget == null)
                return;

            var aim = CalculateAim();
            if (maintainOffset)
                aim = aim * rotaionOffset;

            constraintedJoint.rotation = Quaternion.Slerp(constraintedJoint.rotation, aim, TotalWeight);
        }

        /// <summary>
        /// The data's Target, when set, becomes aimTarget; Params0.x (clamped to 0..1) becomes the
        /// Weight.
        /// </summary>
        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
            if (data.Target != null)
                aimTarget = data.Target;
            Weight = Mathf.Clamp(data.Params0.x, 0f, 1f);
        }
    }
}
