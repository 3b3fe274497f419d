/*
 * Field-only Unity property attribute, at most one per field, exposing a stored character string.
 */
using System;
using UnityEngine;

namespace Moon {
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class AnimationCharacterAttribute : PropertyAttribute {
        private string m_character;

        public string Character => m_character;
    }
}
