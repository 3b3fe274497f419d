using System.Collections.Generic;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// A debug component that the animators hand their postprocess groups to each frame while
    /// exactly one drawer exists.
    /// </summary>
    public class DebugTransformsDrawer : MonoBehaviour
    {
        /// <summary>
        /// The number of enabled drawers.
        /// </summary>
        public static int DebugTransformsDrawerExistence;

        /// <summary>
        /// The latest postprocess groups of each animator, by the animator's key.
        /// </summary>
        public static readonly Dictionary<string, AnimationPostprocessGroupManager.PostprocessGroup[]> TransformAccessPool = new Dictionary<string, AnimationPostprocessGroupManager.PostprocessGroup[]>();

        public static void UpdateTransfromAccessPool(string key, AnimationPostprocessGroupManager.PostprocessGroup[] postprocessGroups)
        {
            TransformAccessPool[key] = postprocessGroups;
        }

        private void OnEnable()
        {
            ++DebugTransformsDrawerExistence;
        }

        private void OnDisable()
        {
            --DebugTransformsDrawerExistence;
            if (DebugTransformsDrawerExistence == 0)
                TransformAccessPool.Clear();
        }
    }
}
