namespace Moon
{
    using System;
    using UnityEngine;
    
    public class JointChain : MonoBehaviour
    {
        public Transform[] Data;
        /// <summary>
        /// At least two joints, none missing.
        /// </summary>
        public bool IsValid => JointChains.IsValidChain(Data, JointChains.PinningMode.StartPinned);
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
            // Every joint must exist; a pinned start needs one free joint after it, and pinned
            // ends need one free joint between them. An unpinned chain still needs one bone.
            if (chain == null)
                return false;
            foreach (Transform joint in chain)
            {
                if (joint == null)
                    return false;
            }
            int minimumJointCount = pinningMode == PinningMode.StartEndPinned ? 3 : 2;
            return chain.Length >= minimumJointCount;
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
            /// <summary>
            /// The JointChain component this chain was taken from, if any.
            /// </summary>
            public JointChain Template;

            /// <summary>
            /// The transform the chain hangs from: the parent of its first joint.
            /// </summary>
            public Transform Parent
            {
                get { return Data.Length > 0 ? Data[0].parent : null; }
            }

            /// <summary>
            /// One bone per transform of Data, in order; a new array each call.
            /// </summary>
            public Bone[] Bones
            {
                get
                {
                    Bone[] bones = new Bone[Data.Length];
                    for (int i = 0; i < Data.Length; ++i)
                        bones[i].Transform = Data[i];
                    return bones;
                }
            }

            public struct Bone
            {
                public Transform Transform;

                /// <summary>
                /// Current world position of the bone's transform.
                /// </summary>
                public Vector3 BonePosition
                {
                    get { return Transform.position; }
                }
            }
        }
    }
}
