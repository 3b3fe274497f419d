namespace Moon
{
    /// <summary>
    /// Asks an animator for the root motion of its base layer's animation after each evaluation.
    /// </summary>
    public class RootMotionSampleRequest
    {
        public MoonAnimation.RootMotionSample Sample;

        public void EvaluateRootMotion(MoonAnimator animator, float normalizedTime)
        {
            if (animator.BaseLayer.CurrentAnimationInstance?.Animation is MoonAnimation animation)
                Sample = animation.Do_EvaluateRootMotion(normalizedTime, animator.ParameterSet, out _, out _);
        }
    }
}
