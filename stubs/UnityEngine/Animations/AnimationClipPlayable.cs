// Stands in for Unity's AnimationClipPlayable: a leaf that samples an AnimationClip at its own time.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    /// <summary>
    /// The node samples its clip at the playable's own time into a fresh bind pose; a null clip
    /// leaves every animated bit unset.
    /// </summary>
    internal sealed class AnimationClipNode : PlayableNode
    {
        internal readonly AnimationClip Clip;

        internal AnimationClipNode(PlayableGraphData graph, AnimationClip clip)
            : base(graph, 0)
        {
            Clip = clip;
        }

        internal override AnimationPose EvaluatePose(AnimationEvaluation evaluation)
        {
            var pose = new AnimationPose(evaluation.Rig);
            if (Clip != null)
                Clip.Sample(Time, evaluation.Rig, pose);
            return pose;
        }
    }

    public struct AnimationClipPlayable : IPlayable, IEquatable<AnimationClipPlayable>
    {
        private readonly PlayableHandle m_Handle;

        internal AnimationClipPlayable(PlayableHandle handle)
        {
            m_Handle = handle.As<AnimationClipNode>(nameof(AnimationClipPlayable));
        }

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            return new AnimationClipPlayable(new PlayableHandle(new AnimationClipNode(graph.Data, clip)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(AnimationClipPlayable playable) => new Playable(playable.m_Handle);

        public bool Equals(AnimationClipPlayable other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is AnimationClipPlayable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
