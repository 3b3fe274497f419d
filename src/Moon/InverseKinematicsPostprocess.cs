namespace Moon
{
    using RootMotion.FinalIK;
    using System;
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
        public override int Order { get; }
        public override float TotalWeight { get; }
        
        public void Awake() {
        }
        
        public override void OnAddedToAnimator(MoonAnimator animator) {
        }
        
        public override void Process(float deltaTime) {
        }
        
        public void Process(MoonAnimator animator, float deltaTime) {
        }
        
        /// <summary>
        /// allowInactive defaults to false, so inactive children are skipped unless asked for.
        /// </summary>
        private static Transform FindChildRecursive(GameObject go, string name, bool allowInactive = false) {
            return null;
        }
        
        public InverseKinematicsPostprocess() {
        }
    }
}
