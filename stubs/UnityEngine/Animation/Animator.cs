// Stands in for Unity's Animator component: the target an AnimationPlayableOutput writes its pose to.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        BasedOnRenderers = 1,
    }

    public class Animator : Behaviour
    {
        // Bind pose: each transform's local values when the animator's graph first saw it.
        private readonly Dictionary<Transform, (Vector3 position, Quaternion rotation, Vector3 scale)> m_BindPose = new Dictionary<Transform, (Vector3, Quaternion, Vector3)>();

        public AnimatorUpdateMode updateMode { get; set; }

        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>Velocity of the animator's transform over the last graph evaluation that moved it.</summary>
        public Vector3 velocity { get; internal set; }

        internal (Vector3 position, Quaternion rotation, Vector3 scale) GetBindPose(Transform t)
        {
            if (!m_BindPose.TryGetValue(t, out var pose))
            {
                pose = (t.localPosition, t.localRotation, t.localScale);
                m_BindPose.Add(t, pose);
            }
            return pose;
        }
    }
}
