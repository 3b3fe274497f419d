/*
 * Contract for a playable animation asset. It reports its layer, definition, default transition,
 * layer blend durations and postprocess group settings. It computes duration, frame rate, speed
 * and start time from a parameter set, and CreateInstance builds the runtime instance inside a
 * given playable graph for an animator.
 */
using UnityEngine;
using UnityEngine.Playables;
using System.Runtime.CompilerServices;

namespace Moon
{
    public interface IAnimation
    {
        string Name { get; }

        MoonAnimatorLayerName Layer { get; }

        MoonAnimatorDefinition AnimatorDefinition { get; }

        float DefaultTransitionInDuration { get; }

        bool UseDefaultTransitionIn { get; }

        AnimationTransition DefaultTransitionIn { get; }

        float LayerBlendInDuration { get; }

        float LayerBlendOutDuration { get; }

        AnimationPostprocessGroup[] DisabledPostprocessGroups { get; }

        AnimationPostprocessGroupModifier[] PostprocessGroupModifiers { get; }

        AnimationType Type { get; }

        /// <summary>
        /// Picks the transition to a target animation, given the normalized time this animation has
        /// reached.
        /// </summary>
        AnimationTransition GetTransition(IAnimation targetAnimation, float currentNormalizedTime);

        bool IsInfiniteDuration();

        bool IsLooping();

        float GetDuration(AnimationParameterSet parameterSet);

        float SimpleCrossFadeDuration { get; }

        float AdditiveWeightMultiplier { get; }

        int Id { get; }

        int BlendTreeSize { get; }

        /// <summary>
        /// The first instance starts one frame in, skipping the clip's first frame.
        /// </summary>
        bool OmitFirstFrame { get; }

        float GetFrameRate(AnimationParameterSet parameterSet);

        float GetSpeed(AnimationParameterSet parameterSet);

        float GetStartTime(AnimationParameterSet parameterSet);

        bool Unsafe_IsValidAndInitialized();

        MoonAnimator.AnimationInstance CreateInstance(PlayableGraph graph, float StartTime, MoonAnimator animator);
    }
}
