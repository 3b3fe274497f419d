/*
 * Component that tags a transform with a list of bone ids.
 */
using UnityEngine;
using UnityEngine.Animations;
using System.Collections.Generic;

namespace Moon
{
    public class MoonAnimationBoneMarker : MonoBehaviour
    {
        public List<int> BoneIds;
    }
}
