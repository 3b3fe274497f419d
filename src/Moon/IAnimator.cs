/*
 * Minimal animator contract: play an animation with optional priority, continue condition, layer
 * and stop callback, then look up its active handle.
 */
using UnityEngine;
using System;


namespace Moon
{
    public interface IAnimator
    {
        IActiveAnimation Play(
            IAnimation animation,
            int priority = 0,
            Func<bool> continueCondition = null,
            MoonAnimatorLayerName? layer = null,
            Action onStoppedPlaying = null);

        IActiveAnimation GetActiveAnimation(IAnimation animation);
    }
}
