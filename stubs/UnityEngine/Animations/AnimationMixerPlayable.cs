// Stands in for Unity's AnimationMixerPlayable: blends its inputs' poses by input weight.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    /// <summary>
    /// The mixer node adds nothing to the base PlayableNode beyond the input count it is created
    /// with on the graph data.
    /// </summary>
    internal sealed class AnimationMixerNode : PlayableNode
    {
        internal AnimationMixerNode(PlayableGraphData graph, int inputCount)
            : base(graph, inputCount)
        {
        }
    }

    public struct AnimationMixerPlayable : IPlayable, IEquatable<AnimationMixerPlayable>
    {
        private readonly PlayableHandle m_Handle;

        internal AnimationMixerPlayable(PlayableHandle handle)
        {
            m_Handle = handle.As<AnimationMixerNode>(nameof(AnimationMixerPlayable));
        }

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationMixerPlayable(new PlayableHandle(new AnimationMixerNode(graph.Data, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        public static implicit operator Playable(AnimationMixerPlayable playable) => new Playable(playable.m_Handle);

        public bool Equals(AnimationMixerPlayable other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is AnimationMixerPlayable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
