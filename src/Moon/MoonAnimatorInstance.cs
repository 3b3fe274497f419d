/*
 * Struct holding a reference to a MoonAnimator.
 */
namespace Moon
{
    public struct MoonAnimatorInstance
    {
        public MoonAnimator Animator;
    }
}
