using System.Collections.Generic;
using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Holds a character's postprocesses by their order, so one postprocess can run another
    /// before its own work.
    /// </summary>
    public class CurrentPoseStorage : MonoBehaviour
    {
        public Dictionary<int, AnimationPostprocess> Storage = new Dictionary<int, AnimationPostprocess>();
    }
}
