namespace Moon
{
    /// <summary>
    /// A layer modifier driven by one scalar, for example a position along the inputs.
    /// </summary>
    public interface IAnimatorLayerModifierScalar : IAnimatorLayerModifier
    {
        float Value { get; set; }
    }
}
