namespace Moon
{
    using RootMotion.FinalIK;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    
    /// <summary>
    /// Iteratively rotates the joint chain toward Target.
    /// </summary>
    public class InverseKinematicsSolver
    {
        private const float IK_POS_THRESH = 0;
        /// <summary>
        /// Caps solver iterations so an unreachable target cannot loop forever.
        /// </summary>
        private const int MAX_IK_TRIES = 20;
        public Vector3 Target;
        public List<InverseKinematicsSolver.JointEntity> JointEntities;
        public bool IsDamping;
        /// <summary>
        /// Limits per-step rotation when IsDamping is set.
        /// </summary>
        public float DampingMax;
        
        public void Solve() {
            // The last entity is the end of the chain; the joints before it are turned, tip side
            // first, each so that the end swings onto its line to the target.
            int endIndex = JointEntities.Count - 1;
            Transform end = JointEntities[endIndex].Joint;
            
            for (int tries = 0; tries < MAX_IK_TRIES; ++tries) {
                if ((end.position - Target).sqrMagnitude <= IK_POS_THRESH) break;
                for (int i = endIndex - 1; i >= 0; --i) {
                    var jointEntity = JointEntities[i];
                    Transform joint = jointEntity.Joint;
                    Vector3 toEnd = end.position - joint.position;
                    Vector3 toTarget = Target - joint.position;
                    float angle = Vector3.Angle(toEnd, toTarget);
                    if (angle < Mathf.Epsilon) continue;
                    if (IsDamping && angle > DampingMax) angle = DampingMax;
                    Vector3 axis = Vector3.Cross(toEnd, toTarget);
                    // Opposite directions give no cross axis; any axis across the end direction
                    // turns it.
                    if (axis == Vector3.zero) axis = Vector3.Cross(toEnd, Vector3.up);
                    if (axis == Vector3.zero) axis = Vector3.Cross(toEnd, Vector3.right);
                    joint.rotation = Quaternion.AngleAxis(angle, axis.normalized) * joint.rotation;
                    CheckAngleRestrictions(jointEntity);
                }
            }
        }
        
        /// <summary>
        /// Clamps a joint's rotation to its allowed range on each enabled axis.
        /// </summary>
        private void CheckAngleRestrictions(InverseKinematicsSolver.JointEntity jointEntity) {
            // A joint without restrictions turns freely.
            var restriction = jointEntity.AngleRestrictionRange;
            if (restriction == null) return;
            
            // Local euler angles come in 0..360; they are taken to -180..180 so that limits
            // around zero, like -30..30, compare as meant.
            static float Signed(float angle) => angle > 180f ? angle - 360f : angle;
            Vector3 euler = jointEntity.Joint.localEulerAngles;
            if (restriction.xAxis) euler.x = Mathf.Clamp(Signed(euler.x), restriction.xMin, restriction.xMax);
            if (restriction.yAxis) euler.y = Mathf.Clamp(Signed(euler.y), restriction.yMin, restriction.yMax);
            if (restriction.zAxis) euler.z = Mathf.Clamp(Signed(euler.z), restriction.zMin, restriction.zMax);
            jointEntity.Joint.localEulerAngles = euler;
        }
        
        [Serializable]
        public class JointEntity
        {
            public Transform Joint;
            public InverseKinematicsSolver.AngleRestriction AngleRestrictionRange;
        }
        
        [Serializable]
        public class AngleRestriction
        {
            /// <summary>
            /// Each axis is limited only when its flag is set; min and max apply only then.
            /// </summary>
            public bool xAxis;
            public float xMin;
            public float xMax;
            public bool yAxis;
            public float yMin;
            public float yMax;
            public bool zAxis;
            public float zMin;
            public float zMax;
        }
    }
}
