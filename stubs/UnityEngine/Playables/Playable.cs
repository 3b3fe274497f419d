// Stands in for Unity's Playable, PlayableHandle and IPlayable: value handles to nodes of a PlayableGraph.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    /// <summary>
    /// One node of a graph: inputs with weights, at most one parent, its own time and speed.
    /// The base node blends its inputs like a mixer when an animation output evaluates it.
    /// </summary>
    internal class PlayableNode
    {
        internal readonly PlayableGraphData Graph;
        internal bool Destroyed;
        internal readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        internal readonly List<float> Weights = new List<float>();
        internal PlayableNode Parent;
        internal double Time;
        internal bool PropagateSetTime;
        internal double Speed = 1.0;
        internal double Step;

        internal PlayableNode(PlayableGraphData graph, int inputCount)
        {
            Graph = graph;
            graph.Playables.Add(this);
            SetInputCount(inputCount);
        }

        internal void SetInputCount(int count)
        {
            while (Inputs.Count > count)
            {
                DisconnectInput(Inputs.Count - 1);
                Inputs.RemoveAt(Inputs.Count - 1);
                Weights.RemoveAt(Weights.Count - 1);
            }
            while (Inputs.Count < count)
            {
                Inputs.Add(null);
                Weights.Add(0f);
            }
        }

        /// <summary>
        /// Connects source into port (growing the inputs if needed). Whatever fed the port is
        /// disconnected, and source leaves the parent it fed before. A source of another graph is
        /// refused.
        /// </summary>
        internal void Connect(int port, PlayableNode source, float? weight)
        {
            if (source != null && source.Graph != Graph)
            {
                Debug.LogError("Cannot connect playables of different graphs.");
                return;
            }
            if (port >= Inputs.Count)
                SetInputCount(port + 1);
            DisconnectInput(port);
            if (source != null)
            {
                source.Parent?.DisconnectFrom(source);
                source.Parent = this;
            }
            Inputs[port] = source;
            if (weight.HasValue)
                Weights[port] = weight.Value;
        }

        internal void DisconnectInput(int port)
        {
            var old = Inputs[port];
            if (old != null && old.Parent == this)
                old.Parent = null;
            Inputs[port] = null;
        }

        private void DisconnectFrom(PlayableNode source)
        {
            int port = Inputs.IndexOf(source);
            if (port >= 0)
                DisconnectInput(port);
        }

        internal void Destroy()
        {
            Parent?.DisconnectFrom(this);
            for (int i = 0; i < Inputs.Count; i++)
                DisconnectInput(i);
            foreach (var output in Graph.Outputs)
                if (output.Source == this)
                    output.Source = null;
            Graph.Playables.Remove(this);
            Destroyed = true;
        }

        internal virtual AnimationPose EvaluatePose(AnimationEvaluation evaluation)
        {
            return evaluation.Mix(this);
        }
    }

    public struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal readonly PlayableNode m_Node;

        internal PlayableHandle(PlayableNode node)
        {
            m_Node = node;
        }

        public bool IsValid() => m_Node != null && !m_Node.Destroyed;

        internal PlayableNode Node
        {
            get
            {
                if (!IsValid())
                    throw new InvalidOperationException("The Playable is invalid.");
                return m_Node;
            }
        }

        /// <summary>The handle itself when its node is a T (or it is null); otherwise a cast error.</summary>
        internal PlayableHandle As<T>(string typeName) where T : PlayableNode
        {
            if (m_Node != null && !(m_Node is T))
                throw new InvalidCastException("The Playable is not a " + typeName + ".");
            return this;
        }

        public bool Equals(PlayableHandle other) => m_Node == other.m_Node;

        public override bool Equals(object obj) => obj is PlayableHandle other && Equals(other);

        public override int GetHashCode() => m_Node != null ? m_Node.GetHashCode() : 0;

        public static bool operator ==(PlayableHandle x, PlayableHandle y) => x.m_Node == y.m_Node;

        public static bool operator !=(PlayableHandle x, PlayableHandle y) => x.m_Node != y.m_Node;
    }

    public struct Playable : IPlayable, IEquatable<Playable>
    {
        private readonly PlayableHandle m_Handle;

        internal Playable(PlayableHandle handle)
        {
            m_Handle = handle;
        }

        public static Playable Null => default;

        public PlayableHandle GetHandle() => m_Handle;

        public bool Equals(Playable other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is Playable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
