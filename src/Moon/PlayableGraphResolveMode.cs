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
        /// The stand-in graph resolves while it is evaluated, which is the InBetween mode, so
        /// nothing needs to change.
        /// </summary>
        public static void SetResolveMode(this PlayableGraph graph, PlayableGraphResolveMode mode)
        {
        }
    }
}
