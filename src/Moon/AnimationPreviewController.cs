namespace Moon
{
    /// <summary>
    /// The preview player: the frame it shows and how many layers a previewed animator has.
    /// </summary>
    public class AnimationPreviewController
    {
        public const int PreviewAnimationLayerCount = 2;

        public static AnimationPreviewController Instance { get; } = new AnimationPreviewController();

        public int PlayingFrame;
    }
}
