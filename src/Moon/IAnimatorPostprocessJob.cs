using UnityEngine.Animations;

namespace Moon
{
    /// <summary>
    /// An animation job run by a job-based postprocess on the animator's stream.
    /// </summary>
    public interface IAnimatorPostprocessJob : IAnimationJob
    {
    }
}
