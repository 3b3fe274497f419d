// Stands in for Unity's PlayableOutput, PlayableOutputHandle, IPlayableOutput and PlayableOutputExtensions.
using System;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Stub graph outputs: a handle wraps a node holding a source playable and a weight, and
    /// reading the node through an invalid handle throws.
    /// </summary>
    public interface IPlayableOutput
    {
        PlayableOutputHandle GetHandle();
    }

    /// <summary>An output of a graph: a source playable and a weight; subclasses write the result.</summary>
    internal class PlayableOutputNode
    {
        internal bool Destroyed;
        internal PlayableNode Source;
        internal float Weight = 1f;

        internal PlayableOutputNode(PlayableGraphData graph, string name)
        {
            graph.Outputs.Add(this);
        }

        internal virtual void Evaluate(float deltaTime)
        {
        }
    }

    public struct PlayableOutputHandle : IEquatable<PlayableOutputHandle>
    {
        internal readonly PlayableOutputNode m_Node;

        internal PlayableOutputHandle(PlayableOutputNode node)
        {
            m_Node = node;
        }

        public bool IsValid() => m_Node != null && !m_Node.Destroyed;

        internal PlayableOutputNode Node
        {
            get
            {
                if (!IsValid())
                    throw new InvalidOperationException("The PlayableOutput is invalid.");
                return m_Node;
            }
        }

        public bool Equals(PlayableOutputHandle other) => m_Node == other.m_Node;

        public override bool Equals(object obj) => obj is PlayableOutputHandle other && Equals(other);

        public override int GetHashCode() => m_Node != null ? m_Node.GetHashCode() : 0;

        public static bool operator ==(PlayableOutputHandle x, PlayableOutputHandle y) => x.m_Node == y.m_Node;

        public static bool operator !=(PlayableOutputHandle x, PlayableOutputHandle y) => x.m_Node != y.m_Node;
    }

    public static class PlayableOutputExtensions
    {
        public static bool IsOutputValid<U>(this U output) where U : struct, IPlayableOutput => output.GetHandle().IsValid();

        /// <summary>The source playable, or Playable.Null when none is set.</summary>
        public static Playable GetSourcePlayable<U>(this U output) where U : struct, IPlayableOutput
        {
            var source = output.GetHandle().Node.Source;
            return source != null && !source.Destroyed ? new Playable(new PlayableHandle(source)) : Playable.Null;
        }

        public static void SetSourcePlayable<U, V>(this U output, V value)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
            SetSourcePlayable(output, value, 0);
        }

        /// <summary>Sets the playable the output evaluates; a null playable clears it.</summary>
        public static void SetSourcePlayable<U, V>(this U output, V value, int port)
            where U : struct, IPlayableOutput
            where V : struct, IPlayable
        {
            var node = output.GetHandle().Node;
            // The port argument is ignored, unlike Unity, which records which output port of the
            // source the output reads.
            node.Source = value.GetHandle().IsValid() ? value.GetHandle().m_Node : null;
        }
    }
}
