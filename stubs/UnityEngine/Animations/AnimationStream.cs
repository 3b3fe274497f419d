// Stands in for Unity's AnimationStream, TransformStreamHandle and AnimatorJobExtensions: a job's view of the pose.
using System;

namespace UnityEngine.Animations
{
    internal sealed class AnimationStreamState
    {
        internal readonly AnimationRig Rig;
        internal readonly AnimationPose Pose;
        internal readonly float DeltaTime;
        internal bool Valid = true;

        internal AnimationStreamState(AnimationRig rig, AnimationPose pose, float deltaTime)
        {
            Rig = rig;
            Pose = pose;
            DeltaTime = deltaTime;
        }
    }

    /// <summary>The pose being evaluated, valid while the job that received it runs.</summary>
    public struct AnimationStream
    {
        internal readonly AnimationStreamState m_State;

        internal AnimationStream(AnimationStreamState state)
        {
            m_State = state;
        }

        public bool isValid => m_State != null && m_State.Valid;

        public float deltaTime => m_State != null ? m_State.DeltaTime : 0f;

        internal AnimationStreamState State
        {
            get
            {
                if (!isValid)
                    throw new InvalidOperationException("The AnimationStream is invalid.");
                return m_State;
            }
        }
    }

    /// <summary>
    /// A transform under an Animator, read and written through the stream's pose. Local values
    /// are the pose's; world values go up the pose to the Animator and then the real parent above.
    /// </summary>
    public struct TransformStreamHandle
    {
        internal readonly Transform m_Transform;

        internal TransformStreamHandle(Transform transform)
        {
            m_Transform = transform;
        }

        private int Index(AnimationStreamState state)
        {
            int index = state.Rig.IndexOf(m_Transform);
            if (index < 0)
                throw new InvalidOperationException("The TransformStreamHandle is not bound to a transform under this stream's Animator.");
            return index;
        }

        public Vector3 GetLocalPosition(AnimationStream stream)
        {
            var s = stream.State;
            return s.Pose.Pos[Index(s)];
        }

        public Quaternion GetLocalRotation(AnimationStream stream)
        {
            var s = stream.State;
            return s.Pose.Rot[Index(s)];
        }

        public void SetLocalPosition(AnimationStream stream, Vector3 position)
        {
            var s = stream.State;
            int i = Index(s);
            s.Pose.Pos[i] = position;
            s.Pose.Set[i] |= AnimationPose.PositionBit;
        }

        public void SetLocalRotation(AnimationStream stream, Quaternion rotation)
        {
            var s = stream.State;
            int i = Index(s);
            s.Pose.Rot[i] = rotation;
            s.Pose.Set[i] |= AnimationPose.RotationBit;
        }

        public Vector3 GetPosition(AnimationStream stream)
        {
            var s = stream.State;
            WorldOf(s, Index(s), out var position, out _, out _);
            return position;
        }

        public Quaternion GetRotation(AnimationStream stream)
        {
            var s = stream.State;
            WorldOf(s, Index(s), out _, out var rotation, out _);
            return rotation;
        }

        public void SetPosition(AnimationStream stream, Vector3 position)
        {
            var s = stream.State;
            ParentWorldOf(s, Index(s), out var parentPosition, out var parentRotation, out var parentScale);
            var local = Quaternion.Inverse(parentRotation) * (position - parentPosition);
            SetLocalPosition(stream, new Vector3(local.x / parentScale.x, local.y / parentScale.y, local.z / parentScale.z));
        }

        public void SetRotation(AnimationStream stream, Quaternion rotation)
        {
            var s = stream.State;
            ParentWorldOf(s, Index(s), out _, out var parentRotation, out _);
            SetLocalRotation(stream, Quaternion.Inverse(parentRotation) * rotation);
        }

        // World values of the transform at index, scale as the product of the local scales (no skew).
        private static void WorldOf(AnimationStreamState s, int index, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            ParentWorldOf(s, index, out var parentPosition, out var parentRotation, out var parentScale);
            var pose = s.Pose;
            var local = pose.Pos[index];
            position = parentPosition + parentRotation * new Vector3(local.x * parentScale.x, local.y * parentScale.y, local.z * parentScale.z);
            rotation = parentRotation * pose.Rot[index];
            var ls = pose.Scl[index];
            scale = new Vector3(ls.x * parentScale.x, ls.y * parentScale.y, ls.z * parentScale.z);
        }

        private static void ParentWorldOf(AnimationStreamState s, int index, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            int parent = s.Rig.Parents[index];
            if (parent >= 0)
            {
                WorldOf(s, parent, out position, out rotation, out scale);
                return;
            }
            var real = s.Rig.Root.parent;
            if (real != null)
            {
                position = real.position;
                rotation = real.rotation;
                scale = real.lossyScale;
            }
            else
            {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                scale = Vector3.one;
            }
        }
    }

    public static class AnimatorJobExtensions
    {
        /// <summary>A handle on transform for the streams of this animator's graphs.</summary>
        public static TransformStreamHandle BindStreamTransform(this Animator animator, Transform transform)
        {
            // The animator argument is ignored in this stub and the handle only wraps the
            // transform; it is looked up in the rig of each stream when a Get or Set call runs,
            // and throws there if the transform is not in that rig. In Unity the handle is bound
            // to the given Animator when this method is called.
            return new TransformStreamHandle(transform);
        }
    }
}
