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

        /// <summary>
        /// Walks down one child name per path component; null, with a warning, at the first name
        /// not found, curPathIndex then pointing at it.
        /// </summary>
        private static Transform ResolveTransformByPathRecursive(GameObject root, Transform current, string[] pathComponents, ref int curPathIndex)
        {
            if (curPathIndex == pathComponents.Length)
                return current;

            var child = current.Find(pathComponents[curPathIndex]);
            if (child == null)
            {
                Debug.LogWarning($"Bone path part '{pathComponents[curPathIndex]}' not found under '{current.name}' in rig '{root.name}'");
                return null;
            }

            curPathIndex++;
            return ResolveTransformByPathRecursive(root, child, pathComponents, ref curPathIndex);
        }

        /// <summary>
        /// Bone id to transform of the rig: BoneMap paths (relative to the rig, unresolved ones
        /// left out), then the ids of every MoonAnimationBoneMarker in it.
        /// </summary>
        public Dictionary<int, Transform> ResolveBoneMapsForInstantiatedRig(GameObject rig)
        {
            var bones = new Dictionary<int, Transform>();
            foreach (var map in BoneMap ?? new List<MoonAnimatorBoneMap>())
            {
                var index = 0;
                var bone = ResolveTransformByPathRecursive(rig, rig.transform, map.BonePath.Split('/', System.StringSplitOptions.RemoveEmptyEntries), ref index);
                if (bone != null)
                    bones[map.BoneId] = bone;
            }

            foreach (var marker in rig.GetComponentsInChildren<MoonAnimationBoneMarker>(true))
                foreach (var id in marker.BoneIds)
                    bones[id] = marker.transform;

            return bones;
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
            return m_additionalLayers[index];
        }

        /// <summary>
        /// By uid; the default (invalid) layer when there is none.
        /// </summary>
        public MoonAnimatorLayerDefinition GetAdditionalLayer(MoonAnimatorLayerName layerName)
        {
            var index = GetAdditionalLayerIndex(layerName);
            return index >= 0 ? m_additionalLayers[index] : default;
        }

        public MoonAnimatorLayerDefinition GetAdditionalLayer(string displayName)
        {
            return m_additionalLayers?.FirstOrDefault(layer => layer.Name.DisplayName == displayName) ?? default;
        }

        public int GetAdditionalLayerIndex(MoonAnimatorLayerName layerName)
        {
            // Matches on uid only, so a renamed layer is still found; returns -1 when the list is
            // null or has no match.
            return m_additionalLayers?.FindIndex(layer => layer.Name.Uid == layerName.Uid) ?? -1;
        }

        public void SetAdditionalLayerIndex(MoonAnimatorLayerName layerName, int newIndex)
        {
            var index = GetAdditionalLayerIndex(layerName);
            if (index < 0)
                return;
            var layer = m_additionalLayers[index];
            m_additionalLayers.RemoveAt(index);
            m_additionalLayers.Insert(newIndex, layer);
        }

        /// <summary>
        /// Uids start at 1, since 0 is the base layer's.
        /// </summary>
        public MoonAnimatorLayerDefinition CreateNewAdditionalLayer(string displayName)
        {
            var layer = new MoonAnimatorLayerDefinition { Name = new MoonAnimatorLayerName(displayName, ++m_nextAdditionalLayerId) };
            (m_additionalLayers ??= new List<MoonAnimatorLayerDefinition>()).Add(layer);
            return layer;
        }

        public void RemoveAdditionalLayer(MoonAnimatorLayerName layerName)
        {
            var index = GetAdditionalLayerIndex(layerName);
            if (index >= 0)
                RemoveAdditionalLayer(index);
        }

        public void RemoveAdditionalLayer(int index)
        {
            m_additionalLayers.RemoveAt(index);
        }

        /// <summary>
        /// Replaces the stored layer of the same uid, so a rename keeps its place.
        /// </summary>
        public void UpdateAdditionalLayer(MoonAnimatorLayerDefinition layer)
        {
            var index = GetAdditionalLayerIndex(layer.Name);
            if (index >= 0)
                m_additionalLayers[index] = layer;
        }
    }
}
