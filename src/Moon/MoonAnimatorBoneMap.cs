/*
 * Serializable pair linking a bone id to a bone path string.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;

namespace Moon
{
    [Serializable]
    public class MoonAnimatorBoneMap
    {
        public int BoneId;
        public string BonePath;
    }

}
