/*
 * Two states of a directional hit reaction postprocess: inactive or playing.
 */
namespace Moon.Animation
{
    public enum DirectionalHitReactionPostprocessState
    {
        Inactive,
        Playing
    }
}
