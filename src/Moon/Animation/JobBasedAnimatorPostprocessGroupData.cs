/*
 * Serializable pairing of an AnimationPostprocessGroup with an Invert flag; a plain value type
 * with no logic of its own.
 */
using Il2CppDummyDll;
using System;
using UnityEngine;

namespace Moon.Animation
{
    [Token(Token = "0x20000B0")]
    [Serializable]
    public struct JobBasedAnimatorPostprocessGroupData
    {
        [Token(Token = "0x400037D")]
        [FieldOffset(Offset = "0x0")]
        public AnimationPostprocessGroup Group;

        /// <summary>
        /// Because this is a struct, each copy holds its own flag.
        /// </summary>
        [Token(Token = "0x400037E")]
        [FieldOffset(Offset = "0x8")]
        public bool Invert;
    }
}
