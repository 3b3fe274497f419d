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
        }
        
        /// <summary>
        /// Clamps a joint's rotation to its allowed range on each enabled axis.
        /// </summary>
        private void CheckAngleRestrictions(InverseKinematicsSolver.JointEntity jointEntity) {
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
