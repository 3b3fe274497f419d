using System;
using UnityEngine;

namespace Moon
{
    [Serializable]
    public struct MoonAnimatorLayerName
    {
        [SerializeField]
        private string m_displayName;

        [SerializeField]
        private int m_uid;

        public string DisplayName
        {
            readonly get => m_displayName;
            set => m_displayName = value;
        }

        public readonly int Uid => m_uid;

        /// <summary>
        /// Uid 0 with no display name marks the unset layer.
        /// </summary>
        public static readonly MoonAnimatorLayerName Invalid = new(null, 0);

        /// <summary>
        /// A layer counts as valid if it has a nonzero uid or a non-empty display name, so a uid of
        /// 0 alone does not make it invalid.
        /// </summary>
        public readonly bool IsValid => m_uid != Invalid.m_uid || !string.IsNullOrEmpty(DisplayName);

        public MoonAnimatorLayerName(string displayName, int uid)
        {
            m_displayName = displayName;
            m_uid = uid;
        }
    }
}
