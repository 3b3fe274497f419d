/*
 * Identifies an animator layer by a numeric uid plus a display name. Equality and hashing cover
 * both parts, and the name converts implicitly to its display name.
 */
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
        /// Invalid and BaseLayer share uid 0 and differ only by name.
        /// </summary>
        public static readonly MoonAnimatorLayerName Invalid = new(null, 0);

        public static readonly MoonAnimatorLayerName BaseLayer = new("Base Layer", 0);

        /// <summary>
        /// Valid when the uid is nonzero or the name is non-empty, so BaseLayer counts as valid,
        /// while Invalid and a uid 0 with "" don't.
        /// </summary>
        public readonly bool IsValid => m_uid != Invalid.m_uid || !string.IsNullOrEmpty(DisplayName);

        public MoonAnimatorLayerName(string displayName, int uid)
        {
            m_displayName = displayName;
            m_uid = uid;
        }

        /// <summary>
        /// Both parts must match: a renamed layer with the same uid compares unequal.
        /// </summary>
        public static bool operator ==(MoonAnimatorLayerName a, MoonAnimatorLayerName b) => a.m_uid == b.m_uid && a.m_displayName == b.m_displayName;
        public static bool operator !=(MoonAnimatorLayerName a, MoonAnimatorLayerName b) => !(a == b);
        public override readonly bool Equals(object obj) => obj is MoonAnimatorLayerName other && this == other;
        public override readonly int GetHashCode() => HashCode.Combine(m_uid, m_displayName);

        /// <summary>
        /// Layers are looked up by their display name.
        /// </summary>
        public static implicit operator string(MoonAnimatorLayerName name) => name.m_displayName;
    }
}
