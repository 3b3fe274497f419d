/*
 * Base asset for named animation parameters, each with a nested Instance type for runtime state
 * that Update(dt) advances.
 */
using System;
using UnityEngine;

namespace Moon {
    [Serializable]
    public abstract class AnimationParameter : ScriptableObject {
        [NonSerialized]
        private string m_cachedName;

        public string Name;

        /// <summary>
        /// The animation whose value this parameter carries, if any.
        /// </summary>
        public IAnimation IAnimation { get; set; }

        /// <summary>
        /// Reads Name once and then returns the cached copy, so later changes to Name are not seen;
        /// a null Name is re-read on each call.
        /// </summary>
        public string GetCachedName() {
            if (m_cachedName == null) {
                m_cachedName = Name;
            }
            return m_cachedName;
        }

        public abstract class Instance {
            public int StartFrame;

            public abstract bool PreviewMode { get; set; }

            public abstract void Update(float dt);
        }
    }
}
