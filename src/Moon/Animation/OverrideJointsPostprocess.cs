/*
 * Component that exposes its serialized override-joints postprocess as the player returned by
 * GetPlayer.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon.Animation
{
    public class OverrideJointsPostprocess : MonoBehaviour, IAnimatorGetPlayer
    {
        public OverrideJointsPostprocessBase job;

        public IAnimatorPostprocessPlayerCompatible GetPlayer()
        {
            return job;
        }
    }
}
