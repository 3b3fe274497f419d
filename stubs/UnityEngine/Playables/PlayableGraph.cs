// Stands in for Unity's PlayableGraph: owns playables and outputs; Evaluate(dt) advances times and writes the outputs.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock = 0,
        GameTime = 1,
        UnscaledGameTime = 2,
        Manual = 3,
    }

    public enum PlayState
    {
        Paused = 0,
        Playing = 1,
    }

    internal sealed class PlayableGraphData
    {
        internal string Name;
        internal bool Destroyed;
        internal bool Playing;
        internal DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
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

        public static PlayableGraph Create()
        {
            return Create(null);
        }

        public static PlayableGraph Create(string name)
        {
            return new PlayableGraph { m_Data = new PlayableGraphData { Name = name } };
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

        public void SetTimeUpdateMode(DirectorUpdateMode value) => Data.UpdateMode = value;

        public DirectorUpdateMode GetTimeUpdateMode() => Data.UpdateMode;

        public void Play() => Data.Playing = true;

        public void Stop() => Data.Playing = false;

        public bool IsPlaying() => Data.Playing;

        public int GetPlayableCount() => Data.Playables.Count;

        public int GetOutputCount() => Data.Outputs.Count;

        public PlayableOutput GetOutput(int index) => new PlayableOutput(new PlayableOutputHandle(Data.Outputs[index]));

        /// <summary>Connects source's output to destination's input port; see PlayableNode.Connect.</summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            destination.GetHandle().Node.Connect(destinationInputPort, source.GetHandle().Node, null);
            return true;
        }

        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            input.GetHandle().Node.DisconnectInput(inputPort);
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            playable.Destroy();
        }

        public void DestroyOutput<U>(U output) where U : struct, IPlayableOutput
        {
            var node = output.GetHandle().m_Node;
            if (node == null || node.Destroyed)
                return;
            node.Destroyed = true;
            node.Graph.Outputs.Remove(node);
        }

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
            double step = node.State == PlayState.Playing ? parentStep * node.Speed : 0.0;
            node.Step = step;
            node.Time += step;
            if (node.Time >= node.Duration)
                node.Done = true;
            foreach (var input in node.Inputs)
                Advance(input, step, visited);
        }
    }
}
