// Stands in for Unity's PlayableExtensions: the generic methods every playable type shares.
namespace UnityEngine.Playables
{
    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        /// <summary>Destroys this playable only; its inputs stay in the graph, disconnected. Invalid: nothing.</summary>
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            if (playable.GetHandle().IsValid())
                playable.GetHandle().Node.Destroy();
        }

        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Node.Speed;

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Node.Speed = value;

        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Node.Time;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable
        {
            SetTime(playable.GetHandle().Node, value, false);
        }

        // With the flag set, a time set on the playable is set on its whole input tree too.
        public static void SetPropagateSetTime<U>(this U playable, bool value) where U : struct, IPlayable => playable.GetHandle().Node.PropagateSetTime = value;

        private static void SetTime(PlayableNode node, double value, bool propagated)
        {
            node.Time = value;
            if (node.PropagateSetTime || propagated)
                foreach (var input in node.Inputs)
                    if (input != null)
                        SetTime(input, value, true);
        }

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Node.Inputs.Count;

        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable => playable.GetHandle().Node.SetInputCount(value);

        /// <summary>The playable connected at inputPort, or Playable.Null when the port is empty.</summary>
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var input = playable.GetHandle().Node.Inputs[inputPort];
            return input != null ? new Playable(new PlayableHandle(input)) : Playable.Null;
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.GetHandle().Node.Weights[inputIndex];

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.GetHandle().Node.Weights[inputIndex] = weight;

        /// <summary>Connects with weight 0.</summary>
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            ConnectInput(playable, inputIndex, sourcePlayable, sourceOutputIndex, 0f);
        }

        /// <summary>
        /// Connects sourcePlayable into inputIndex with weight; what fed that input is disconnected
        /// and sourcePlayable leaves any parent it fed before.
        /// </summary>
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight)
            where U : struct, IPlayable
            where V : struct, IPlayable
        {
            playable.GetHandle().Node.Connect(inputIndex, sourcePlayable.GetHandle().Node, weight);
        }

        public static void DisconnectInput<U>(this U playable, int inputPort) where U : struct, IPlayable => playable.GetHandle().Node.DisconnectInput(inputPort);
    }
}
