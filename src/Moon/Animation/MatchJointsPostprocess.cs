/*
 * Component that exposes its serialized match-joints postprocess as the player returned by
 * GetPlayer.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon.Animation
{
    public class MatchJointsPostprocess : MonoBehaviour, IAnimatorGetPlayer
    {
        public MatchJointsPostprocessBase job;

        public IAnimatorPostprocessPlayerCompatible GetPlayer()
        {
            return job;
        }
    }
}
