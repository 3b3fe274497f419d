using UnityEngine;
using System;
using System.Runtime.CompilerServices;


namespace Moon
{
    /// <summary>
    /// Handle to one playing or scheduled instance of an animation.
    /// </summary>
    public interface IActiveAnimation
    {
        MoonAnimator.AnimationInstance GetAnimationInstance();
        
        IAnimation Animation { get; }

        float Speed { get; set; }

        float Time { get; set; }

        float NormalizedTime { get; set; }

        bool StartedPlaying { get; }

        bool IsPlaying { get; }

        bool IsScheduled { get; }

        bool IsScheduledOrPlaying { get; }

        bool IsFinished { get; }

        /// <summary>
        /// Polled to decide whether the animation keeps playing.
        /// </summary>
        Func<bool> ContinueCondition { get; set; }

        Action OnStartedPlaying { get; set; }

        Action OnStoppedPlaying { get; set; }

        void RequestStop();

        void Orphan();

        /// <summary>
        /// When set, this replaces the normal crossfade time.
        /// </summary>
        float? CroffadeTimeOverride { get; set; }

        float Weight { get; set; }

        int Priority { get; set; }

        /// <summary>
        /// False once the animation has left its animator.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// A note of who plays the animation, for debugging.
        /// </summary>
        void SetContextData(string contextData);
    }
}
