using System;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// A serialized reference to a T, which may be an interface: the referenced object itself when
    /// it is a T, or else the first T component on it (on its GameObject for a component).
    /// </summary>
    [Serializable]
    public struct MoonReference<T> where T : class
    {
        public UnityEngine.Object Target;

        /// <summary>
        /// The referenced T, or null when Target is unset, destroyed or holds no T.
        /// </summary>
        public T Resolve()
        {
            if (Target == null)
                return null;
            if (Target is T value)
                return value;
            if (Target is GameObject gameObject)
                return gameObject.GetComponent<T>();
            if (Target is Component component)
                return component.GetComponent<T>();
            return null;
        }
    }
}
