using UnityEngine.Playables;

namespace Moon
{
    /// <summary>
    /// When a graph resolves the pose of its playables relative to its evaluation.
    /// </summary>
    public enum PlayableGraphResolveMode
    {
        InBetween,
    }

    public static class PlayableGraphResolveModeExtensions
    {
        /// <summary>
        /// Leaves the graph as it is: InBetween, the only mode, is how a graph resolves.
        /// </summary>
        public static void SetResolveMode(this PlayableGraph graph, PlayableGraphResolveMode mode)
        {
        }
    }
}
