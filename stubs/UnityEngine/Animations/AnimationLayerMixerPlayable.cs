// Stands in for Unity's AnimationLayerMixerPlayable: stacks its inputs as layers, each overriding or adding.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    internal sealed class AnimationLayerMixerNode : PlayableNode
    {
        internal readonly Dictionary<uint, bool> Additive = new Dictionary<uint, bool>();
        internal readonly Dictionary<uint, AvatarMask> Masks = new Dictionary<uint, AvatarMask>();

        internal AnimationLayerMixerNode(PlayableGraphData graph, int inputCount)
            : base(graph, inputCount)
        {
        }

        /// <summary>
        /// Layers in input order over the bind pose: an override layer of weight w moves each
        /// component it animates toward its own value by w; an additive layer adds w times its
        /// difference from the bind pose. What a layer does not animate it leaves as it is. A
        /// layer's mask limits it to the transforms it lets through.
        /// </summary>
        internal override AnimationPose EvaluatePose(AnimationEvaluation evaluation)
        {
            var rig = evaluation.Rig;
            var result = new AnimationPose(rig);
            for (int i = 0; i < Inputs.Count; i++)
            {
                var input = Inputs[i];
                float w = Weights[i];
                if (input == null || input.Destroyed || w <= 0f)
                    continue;
                var pose = evaluation.Evaluate(input);
                bool[] filter = Masks.TryGetValue((uint)i, out var mask) && mask != null ? rig.Filter(mask) : null;
                Additive.TryGetValue((uint)i, out bool additive);

                for (int t = 0; t < rig.Count; t++)
                {
                    byte bits = pose.Set[t];
                    if (bits == 0 || (filter != null && !filter[t]))
                        continue;
                    if ((bits & AnimationPose.PositionBit) != 0)
                        result.Pos[t] = AnimationPose.Select(result.Pos[t], additive ? result.Pos[t] + (pose.Pos[t] - rig.BindPos[t]) * w : AnimationPose.Lerp(result.Pos[t], pose.Pos[t], w), bits);
                    if ((bits & AnimationPose.RotationBit) != 0)
                    {
                        if (additive)
                        {
                            var delta = AnimationPose.Nlerp(Quaternion.identity, Quaternion.Inverse(rig.BindRot[t]) * pose.Rot[t], w);
                            result.Rot[t] = AnimationPose.Normalize(result.Rot[t] * delta, result.Rot[t]);
                        }
                        else
                        {
                            result.Rot[t] = AnimationPose.Nlerp(result.Rot[t], pose.Rot[t], w);
                        }
                    }
                    if ((bits & AnimationPose.ScaleBit) != 0)
                        result.Scl[t] = AnimationPose.Select(result.Scl[t], additive ? result.Scl[t] + (pose.Scl[t] - rig.BindScl[t]) * w : AnimationPose.Lerp(result.Scl[t], pose.Scl[t], w), bits >> AnimationPose.ScaleShift);
                    result.Set[t] |= bits;
                }
            }
            return result;
        }
    }

    public struct AnimationLayerMixerPlayable : IPlayable, IEquatable<AnimationLayerMixerPlayable>
    {
        private readonly PlayableHandle m_Handle;

        internal AnimationLayerMixerPlayable(PlayableHandle handle)
        {
            m_Handle = handle.As<AnimationLayerMixerNode>(nameof(AnimationLayerMixerPlayable));
        }

        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0)
        {
            return new AnimationLayerMixerPlayable(new PlayableHandle(new AnimationLayerMixerNode(graph.Data, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        private AnimationLayerMixerNode Node => (AnimationLayerMixerNode)m_Handle.Node;

        public void SetLayerAdditive(uint layerIndex, bool value) => Node.Additive[layerIndex] = value;

        /// <summary>Limits the layer to the transforms the mask lets through; null removes the limit.</summary>
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => Node.Masks[layerIndex] = mask;

        public static implicit operator Playable(AnimationLayerMixerPlayable playable) => new Playable(playable.m_Handle);

        public bool Equals(AnimationLayerMixerPlayable other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is AnimationLayerMixerPlayable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
