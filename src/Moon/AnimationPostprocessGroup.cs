/*
 * Asset, creatable from the asset menu, holding a group's smoothing time.
 */
using UnityEngine;

namespace Moon
{
    [CreateAssetMenu(menuName = "MoonAnimation/Postprocess Group")]
    public class AnimationPostprocessGroup : ScriptableObject
    {
        public float SmoothTime;
    }
}
