// Stands in for Unity's PlayableGraph: owns playables and outputs; Evaluate(dt) advances times and writes the outputs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        Manual = 3,
    }

    internal sealed class PlayableGraphData
    {
        internal bool Destroyed;
        internal readonly List<PlayableNode> Playables = new List<PlayableNode>();
        internal readonly List<PlayableOutputNode> Outputs = new List<PlayableOutputNode>();
    }

    /// <summary>
    /// A value handle to a graph. Nothing advances on its own: the graph moves only when
    /// Evaluate(deltaTime) is called.
    /// </summary>
    public struct PlayableGraph
    {
        internal PlayableGraphData m_Data;

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { m_Data = new PlayableGraphData() };
        }

        internal PlayableGraphData Data
        {
            get
            {
                if (!IsValid())
                    throw new InvalidOperationException("The PlayableGraph is invalid.");
                return m_Data;
            }
        }

        public bool IsValid() => m_Data != null && !m_Data.Destroyed;

        /// <summary>Destroys the graph with all its playables and outputs.</summary>
        public void Destroy()
        {
            var data = Data;
            foreach (var node in data.Playables)
                node.Destroyed = true;
            foreach (var output in data.Outputs)
                output.Destroyed = true;
            data.Playables.Clear();
            data.Outputs.Clear();
            data.Destroyed = true;
        }

        public void SetTimeUpdateMode(DirectorUpdateMode value) => _ = Data;

        /// <summary>
        /// Advances the time of every playable reachable from an output (each once), then lets
        /// every output write its result.
        /// </summary>
        public void Evaluate(float deltaTime = 0f)
        {
            var data = Data;
            var visited = new HashSet<PlayableNode>();
            var outputs = data.Outputs.ToArray();
            foreach (var output in outputs)
                if (!output.Destroyed && output.Source != null && !output.Source.Destroyed)
                    Advance(output.Source, deltaTime, visited);
            foreach (var output in outputs)
                if (!output.Destroyed)
                    output.Evaluate(deltaTime);
        }

        private static void Advance(PlayableNode node, double parentStep, HashSet<PlayableNode> visited)
        {
            if (node == null || node.Destroyed || !visited.Add(node))
                return;
            double step = parentStep * node.Speed;
            node.Step = step;
            node.Time += step;
            foreach (var input in node.Inputs)
                Advance(input, step, visited);
        }
    }
}
