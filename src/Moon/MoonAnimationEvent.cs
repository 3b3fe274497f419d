/*
 * Base asset for animation events, each processed against an animator.
 */
using UnityEngine;
using UnityEngine.Playables;

namespace Moon
{
    public abstract class MoonAnimationEvent : ScriptableObject
    {
        public abstract void Process(MoonAnimator animator);
    }
}
