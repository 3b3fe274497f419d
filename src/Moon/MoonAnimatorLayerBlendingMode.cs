/*
 * Layer blending modes: a layer either overrides or adds.
 */
namespace Moon
{
    public enum MoonAnimatorLayerBlendingMode
    {
        Override,
        Additive
    }
}
