namespace Moon
{
    /// <summary>
    /// Where the animators hand their postprocess groups while exactly one debug drawer exists;
    /// the count of drawers stays 0 and nothing is kept.
    /// </summary>
    public static class DebugTransformsDrawer
    {
        public static int DebugTransformsDrawerExistence;

        public static void UpdateTransfromAccessPool(string key, AnimationPostprocessGroupManager.PostprocessGroup[] postprocessGroups)
        {
        }
    }
}
