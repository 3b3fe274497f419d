// Stands in for Unity's AnimationPlayableOutput: writes the evaluated pose of its source to an Animator's transforms.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public enum AnimationStreamSource
    {
        DefaultValues = 0,
        PreviousInputs = 1,
    }

    internal sealed class AnimationOutputNode : PlayableOutputNode
    {
        internal Animator Target;

        internal AnimationOutputNode(PlayableGraphData graph, string name, Animator target)
            : base(graph, name)
        {
            Target = target;
        }

        /// <summary>
        /// Evaluates the source over the transforms under the target (alive, enabled or not) and
        /// writes the components the pose animates, blended from the current values by the output
        /// weight. The animator's velocity follows its transform's move, then the animator
        /// reports its root.
        /// </summary>
        internal override void Evaluate(float deltaTime)
        {
            if (Source == null || Source.Destroyed || Target == null || Target.gameObject == null)
                return;

            var rig = new AnimationRig(Target);
            var before = rig.Root.position;
            var pose = new AnimationEvaluation(rig).Evaluate(Source);
            float w = Weight;
            for (int i = 0; i < rig.Count; i++)
            {
                byte bits = pose.Set[i];
                if (bits == 0)
                    continue;
                var t = rig.Transforms[i];
                if ((bits & AnimationPose.PositionBit) != 0)
                    t.localPosition = AnimationPose.Select(t.localPosition, w >= 1f ? pose.Pos[i] : AnimationPose.Lerp(t.localPosition, pose.Pos[i], w), bits);
                if ((bits & AnimationPose.RotationBit) != 0)
                    t.localRotation = w >= 1f ? pose.Rot[i] : AnimationPose.Nlerp(t.localRotation, pose.Rot[i], w);
                if ((bits & AnimationPose.ScaleBit) != 0)
                    t.localScale = AnimationPose.Select(t.localScale, w >= 1f ? pose.Scl[i] : AnimationPose.Lerp(t.localScale, pose.Scl[i], w), bits >> AnimationPose.ScaleShift);
            }
            if (deltaTime > 0f)
                Target.velocity = (rig.Root.position - before) * (1f / deltaTime);
            Target.OnPoseWritten();
        }
    }

    public struct AnimationPlayableOutput : IPlayableOutput, IEquatable<AnimationPlayableOutput>
    {
        private readonly PlayableOutputHandle m_Handle;

        internal AnimationPlayableOutput(PlayableOutputHandle handle)
        {
            if (handle.m_Node != null && !(handle.m_Node is AnimationOutputNode))
                throw new InvalidCastException("The PlayableOutput is not an AnimationPlayableOutput.");
            m_Handle = handle;
        }

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput(new PlayableOutputHandle(new AnimationOutputNode(graph.Data, name, target)));
        }

        public PlayableOutputHandle GetHandle() => m_Handle;

        private AnimationOutputNode Node => (AnimationOutputNode)m_Handle.Node;

        /// <summary>Recorded only: with no other output on the animator, both sources start from the bind pose.</summary>
        public void SetAnimationStreamSource(AnimationStreamSource streamSource) => _ = Node;

        public bool Equals(AnimationPlayableOutput other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is AnimationPlayableOutput other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
