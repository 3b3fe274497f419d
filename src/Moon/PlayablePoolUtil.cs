using UnityEngine.Playables;

namespace Moon
{
    /// <summary>
    /// Global switch, so it affects every animator at once.
    /// </summary>
    public static class PlayablePoolUtil
    {
        public static bool IsDisabled = false;
    }
}
