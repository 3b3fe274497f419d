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

        /// <summary>Position and rotation of the animator's transform as the last graph evaluation left them.</summary>
        public Vector3 rootPosition { get; internal set; }

        public Quaternion rootRotation { get; internal set; }

        /// <summary>
        /// After a graph has written its pose: takes the root as it stands, then sends
        /// OnAnimatorMove to the enabled behaviours on the animator's GameObject.
        /// </summary>
        internal void OnPoseWritten()
        {
            rootPosition = transform.position;
            rootRotation = transform.rotation;
            foreach (Component component in gameObject.m_components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.IsLiveAndEnabled())
                    Messages.Send(behaviour, "OnAnimatorMove");
            }
        }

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
