/*
 * Serializable data for one constrained transform: the target object, rotation and position
 * offsets for two parents, and a blend weight, with no logic of its own.
 */
using Il2CppDummyDll;
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace Moon.Forsaken
{
    [Token(Token = "0x200009E")]
    [Serializable]
    public class ConstraintTransformData
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under the earlier field name still load into this
        /// field.
        /// </summary>
        [Token(Token = "0x400032B")]
        [FormerlySerializedAs("ConstraintedObject")]
        [FieldOffset(Offset = "0x10")]
        public Transform ConstrainedObject;

        /// <summary>
        /// Hidden from the Inspector, and FormerlySerializedAs maps data saved under the earlier
        /// name onto this field.
        /// </summary>
        [Token(Token = "0x400032C")]
        [FormerlySerializedAs("Parent1RotaionOffset")]
        [FieldOffset(Offset = "0x18")]
        [HideInInspector]
        public Quaternion Parent1RotationOffset;

        [Token(Token = "0x400032D")]
        [FormerlySerializedAs("Parent2RotaionOffset")]
        [FieldOffset(Offset = "0x28")]
        [HideInInspector]
        public Quaternion Parent2RotationOffset;

        [Token(Token = "0x400032E")]
        [FieldOffset(Offset = "0x38")]
        [HideInInspector]
        public Vector3 Parent1OffsetVector;

        [Token(Token = "0x400032F")]
        [FieldOffset(Offset = "0x44")]
        [HideInInspector]
        public Vector3 Parent2OffsetVector;

        /// <summary>
        /// Range(0, 1) limits the Inspector slider to 0–1, but values assigned from code are not
        /// clamped by it.
        /// </summary>
        [Token(Token = "0x4000330")]
        [Range(0, 1)]
        [FieldOffset(Offset = "0x50")]
        public float BlendWeight;
    }

}
