namespace Moon
{
    using System;
    using UnityEngine;
    
    public class JointChain : MonoBehaviour
    {
        public Transform[] Data;
        public bool IsValid { get; }
    }
    
    [ExecuteInEditMode()]
    public class JointChains : MonoBehaviour
    {
        /// <summary>
        /// Controls whether separate chains are joined together.
        /// </summary>
        public bool ConnectChains;
        public JointChains.Chain[] Chains;
        public bool ShowChains;
        
        /// <summary>
        /// Whether the chain is usable under the given pinning mode.
        /// </summary>
        public static bool IsValidChain(Transform[] chain, JointChains.PinningMode pinningMode) {
            return default(bool);
        }
        
        /// <summary>
        /// Which ends of a chain stay fixed while solving.
        /// </summary>
        public enum PinningMode
        {
            StartPinned = 0,
            StartEndPinned = 1,
            NotPinned = 2,
        }
        
        [Serializable]
        public class Chain
        {
            public Transform[] Data;
            public JointChains.PinningMode PinningMode;
        }
    }
}
