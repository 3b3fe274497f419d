namespace Moon
{
    public static class GlobalAnimationSettings
    {
        /// <summary>
        /// One frame at 60 frames per second, skipped by animations that omit their first frame.
        /// </summary>
        public static float OmitFrameTime = 1f / 60f;
    }
}
