using System.Collections.Generic;
using System.Linq;
using Moon;
using Moon.AnimationSystem;
using UnityEngine;

namespace Moon
{
    public class MoonAnimatorDefinition : ScriptableObject
    {
        public List<MoonAnimatorBoneMap> BoneMap;

        [SerializeField]
        private GameObject m_rig;

        public Vector3 RigScale;

        /// <summary>
        /// The transition the animator's crossfades use.
        /// </summary>
        public AnimationTransition Transition;

        /// <summary>
        /// Hidden counter used as the source of uids for new additional layers.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int m_nextAdditionalLayerId;

        [SerializeField]
        private List<MoonAnimatorLayerDefinition> m_additionalLayers;

        private static Transform ResolveTransformByPathRecursive(GameObject root, Transform current, string[] pathComponents, ref int curPathIndex)
        {
            return default;
        }

        public Dictionary<int, Transform> ResolveBoneMapsForInstantiatedRig(GameObject rig)
        {
            return default;
        }

        /// <summary>
        /// Returns a fresh copy each call, so edits to the array do not reach the definition; use
        /// the update and remove methods instead.
        /// </summary>
        public MoonAnimatorLayerDefinition[] AdditionalLayers { get => m_additionalLayers?.ToArray() ?? new MoonAnimatorLayerDefinition[0]; }
        /// <summary>
        /// Zero when the list has never been created.
        /// </summary>
        public int AdditionalLayerCount => m_additionalLayers?.Count ?? 0;

        public GameObject Rig { get => m_rig; set => m_rig = value; }

        public MoonAnimatorLayerDefinition GetAdditionalLayer(int index)
        {
            return default;
        }

        public MoonAnimatorLayerDefinition GetAdditionalLayer(MoonAnimatorLayerName layerName)
        {
            return default;
        }

        public MoonAnimatorLayerDefinition GetAdditionalLayer(string displayName)
        {
            return default;
        }

        public int GetAdditionalLayerIndex(MoonAnimatorLayerName layerName)
        {
            // Matches on uid only, so a renamed layer is still found; returns -1 when the list is
            // null or has no match.
            return m_additionalLayers?.FindIndex(layer => layer.Name.Uid == layerName.Uid) ?? -1;
        }

        public void SetAdditionalLayerIndex(MoonAnimatorLayerName layerName, int newIndex)
        {
        }

        public MoonAnimatorLayerDefinition CreateNewAdditionalLayer(string displayName)
        {
            return default;
        }

        public void RemoveAdditionalLayer(MoonAnimatorLayerName layerName)
        {
        }

        public void RemoveAdditionalLayer(int index)
        {
        }

        public void UpdateAdditionalLayer(MoonAnimatorLayerDefinition layer)
        {
        }
    }
}
