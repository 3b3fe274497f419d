namespace Moon
{
    using RootMotion.FinalIK;
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    
    public class InverseKinematicsPostprocess : AnimationPostprocess
    {
        public JointChain Chain;
        public VectorAnimationParameter TargetParameter;
        public int OrderNumber;
        /// <summary>
        /// Range keeps the override between zero and one, a blend weight.
        /// </summary>
        [Range(0F, 1F)]
        public float WeightOverride;
        /// <summary>
        /// WeightOverride applies only when this flag is set.
        /// </summary>
        public bool UseWeightOverride;
        /// <summary>
        /// Allows child lookup to include inactive children when resolving joints by name.
        /// </summary>
        public bool AllowFindInactiveChildren;
        protected IK m_ik;
        private IK IK { get; }
        /// <summary>
        /// Ordering among postprocesses; OrderNumber is the configurable value.
        /// </summary>
        public override int Order => OrderNumber;
        public override float TotalWeight => UseWeightOverride ? WeightOverride : base.TotalWeight;
        private InverseKinematicsSolver m_solver;
        /// <summary>
        /// The joints' animated local rotations, blended with the solved ones by TotalWeight.
        /// </summary>
        private Quaternion[] m_animatedPose;
        
        public void Awake() {
            m_solver = new InverseKinematicsSolver { JointEntities = new List<InverseKinematicsSolver.JointEntity>() };
        }
        
        /// <summary>
        /// Resolves the chain's joints by name under the animated object (the chain may be set up
        /// on another copy of the skeleton; a joint not found there is used as it is), each with
        /// the AngleRestrictions of its InverseKinematicsSettings, if it has one.
        /// </summary>
        public override void OnAddedToAnimator(MoonAnimator animator) {
            m_solver.JointEntities.Clear();
            if (Chain == null || !Chain.IsValid) return;
            foreach (Transform chainJoint in Chain.Data) {
                Transform joint = FindChildRecursive(animator.EffectiveAnimatedObject, chainJoint.name, AllowFindInactiveChildren);
                if (joint == null) joint = chainJoint;
                var settings = joint.GetComponent<InverseKinematicsSettings>();
                m_solver.JointEntities.Add(new InverseKinematicsSolver.JointEntity { Joint = joint, AngleRestrictionRange = settings != null ? settings.AngleRestrictions : null });
            }
            m_animatedPose = new Quaternion[Chain.Data.Length];
        }
        
        public override void Process(float deltaTime) {
            Process(Animator, deltaTime);
        }
        
        /// <summary>
        /// Turns the chain so its end reaches toward TargetParameter's value on the animator (a
        /// world position), blended over the animated pose by TotalWeight.
        /// </summary>
        public void Process(MoonAnimator animator, float deltaTime) {
            float weight = Mathf.Clamp01(TotalWeight);
            var joints = m_solver.JointEntities;
            if (animator == null || TargetParameter == null || weight <= 0f || joints.Count < 2) return;
            for (int i = 0; i < joints.Count; ++i) m_animatedPose[i] = joints[i].Joint.localRotation;
            m_solver.Target = animator.GetParameterValue(TargetParameter);
            m_solver.Solve();
            if (weight >= 1f) return;
            for (int i = 0; i < joints.Count; ++i)
                joints[i].Joint.localRotation = Quaternion.Slerp(m_animatedPose[i], joints[i].Joint.localRotation, weight);
        }
        
        /// <summary>
        /// allowInactive defaults to false, so inactive children are skipped unless asked for.
        /// </summary>
        private static Transform FindChildRecursive(GameObject go, string name, bool allowInactive = false) {
            foreach (Transform child in go.transform) {
                if (!allowInactive && !child.gameObject.activeSelf) continue;
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child.gameObject, name, allowInactive);
                if (found != null) return found;
            }
            return null;
        }
        
        public InverseKinematicsPostprocess() {
        }
    }
}
