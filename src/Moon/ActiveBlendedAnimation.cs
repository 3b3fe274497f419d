using System.Collections.Generic;

namespace Moon
{
    /// <summary>
    /// An active animation made of several, each in a MoonAnimator.ActiveBlendedAnimation.ActiveAnimationContainer.
    /// </summary>
    public interface ActiveBlendedAnimation : IActiveAnimation
    {
        IEnumerable<IActiveAnimation> ActiveAnimations { get; }
    }
}
