// Stands in for the pose evaluation behind Unity's animation playables (internal): rig under an Animator, local pose, mixer blend.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    /// <summary>
    /// The transforms under an Animator (its own transform first, then every descendant), with
    /// their paths relative to it and their bind pose.
    /// </summary>
    internal sealed class AnimationRig
    {
        internal readonly Transform Root;
        internal readonly List<Transform> Transforms = new List<Transform>();
        internal readonly List<int> Parents = new List<int>();
        internal readonly List<string> Paths = new List<string>();
        internal readonly Vector3[] BindPos;
        internal readonly Quaternion[] BindRot;
        internal readonly Vector3[] BindScl;
        private readonly Dictionary<Transform, int> m_ByTransform = new Dictionary<Transform, int>();
        private readonly Dictionary<string, int> m_ByPath = new Dictionary<string, int>();
        private readonly string m_TopPrefix;

        internal AnimationRig(Animator animator)
        {
            Root = animator.transform;
            Add(Root, -1, "");
            int count = Transforms.Count;
            BindPos = new Vector3[count];
            BindRot = new Quaternion[count];
            BindScl = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                (BindPos[i], BindRot[i], BindScl[i]) = animator.GetBindPose(Transforms[i]);
            }
            m_TopPrefix = AvatarMask.PathFromTop(Root);
        }

        private void Add(Transform t, int parent, string path)
        {
            int index = Transforms.Count;
            Transforms.Add(t);
            Parents.Add(parent);
            Paths.Add(path);
            m_ByTransform[t] = index;
            m_ByPath.TryAdd(path, index);
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                Add(child, index, path.Length == 0 ? child.name : path + "/" + child.name);
            }
        }

        internal int Count => Transforms.Count;

        internal int IndexOf(Transform t) => t != null && m_ByTransform.TryGetValue(t, out int i) ? i : -1;

        internal int IndexOfPath(string path) => m_ByPath.TryGetValue(path, out int i) ? i : -1;

        /// <summary>Per transform, whether mask lets it through.</summary>
        internal bool[] Filter(AvatarMask mask)
        {
            var filter = new bool[Count];
            for (int i = 0; i < Count; i++)
            {
                string top = m_TopPrefix.Length == 0 ? Paths[i] : Paths[i].Length == 0 ? m_TopPrefix : m_TopPrefix + "/" + Paths[i];
                filter[i] = mask.IsActive(Paths[i], top);
            }
            return filter;
        }
    }

    /// <summary>
    /// Local values per rig transform, with a bit per position and scale component and one for the
    /// rotation telling whether something animated it. What has no bit holds the bind pose's value.
    /// </summary>
    internal sealed class AnimationPose
    {
        // x, y, z bits each; a mask shifted down by ScaleShift reads like a position mask.
        internal const byte PositionBit = 7;
        internal const byte RotationBit = 8;
        internal const byte ScaleBit = 112;
        internal const int ScaleShift = 4;

        internal readonly Vector3[] Pos;
        internal readonly Quaternion[] Rot;
        internal readonly Vector3[] Scl;
        internal readonly byte[] Set;

        internal AnimationPose(AnimationRig rig)
        {
            Pos = (Vector3[])rig.BindPos.Clone();
            Rot = (Quaternion[])rig.BindRot.Clone();
            Scl = (Vector3[])rig.BindScl.Clone();
            Set = new byte[rig.Count];
        }

        internal static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        /// <summary>q normalized, or fallback when q has no length.</summary>
        internal static Quaternion Normalize(Quaternion q, Quaternion fallback)
        {
            float length = MathF.Sqrt(Dot(q, q));
            if (length < 1e-8f)
                return fallback;
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        /// <summary>Normalized lerp from a to b, taking b's sign on a's hemisphere.</summary>
        internal static Quaternion Nlerp(Quaternion a, Quaternion b, float t)
        {
            float sign = Dot(a, b) < 0f ? -1f : 1f;
            float s = 1f - t;
            var q = new Quaternion(a.x * s + b.x * sign * t, a.y * s + b.y * sign * t, a.z * s + b.z * sign * t, a.w * s + b.w * sign * t);
            return Normalize(q, a);
        }

        internal static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>value's components whose bit (x 1, y 2, z 4) is set, keep's for the others.</summary>
        internal static Vector3 Select(Vector3 keep, Vector3 value, int bits) => new Vector3((bits & 1) != 0 ? value.x : keep.x, (bits & 2) != 0 ? value.y : keep.y, (bits & 4) != 0 ? value.z : keep.z);
    }

    /// <summary>One evaluation of a graph output over an Animator's rig.</summary>
    internal sealed class AnimationEvaluation
    {
        internal readonly AnimationRig Rig;

        internal AnimationEvaluation(AnimationRig rig)
        {
            Rig = rig;
        }

        internal AnimationPose Evaluate(PlayableNode node)
        {
            return node == null || node.Destroyed ? new AnimationPose(Rig) : node.EvaluatePose(this);
        }

        /// <summary>
        /// Weighted sum of the inputs' poses by input weight; a weight sum below 1 leaves the
        /// shortfall to the bind pose. Rotations are summed on one hemisphere and normalized.
        /// Components no input animates stay at the bind pose.
        /// </summary>
        internal AnimationPose Mix(PlayableNode node)
        {
            var result = new AnimationPose(Rig);
            var poses = new List<AnimationPose>();
            var weights = new List<float>();
            float total = 0f;
            for (int i = 0; i < node.Inputs.Count; i++)
            {
                var input = node.Inputs[i];
                float w = node.Weights[i];
                if (input == null || input.Destroyed || w <= 0f)
                    continue;
                poses.Add(Evaluate(input));
                weights.Add(w);
                total += w;
            }
            if (poses.Count == 0)
                return result;

            float rest = Math.Max(0f, 1f - total);
            for (int t = 0; t < Rig.Count; t++)
            {
                byte bits = 0;
                foreach (var pose in poses)
                    bits |= pose.Set[t];
                if (bits == 0)
                    continue;

                if ((bits & AnimationPose.PositionBit) != 0)
                {
                    var v = Rig.BindPos[t] * rest;
                    for (int k = 0; k < poses.Count; k++)
                        v = v + poses[k].Pos[t] * weights[k];
                    result.Pos[t] = AnimationPose.Select(result.Pos[t], v, bits);
                }
                if ((bits & AnimationPose.ScaleBit) != 0)
                {
                    var v = Rig.BindScl[t] * rest;
                    for (int k = 0; k < poses.Count; k++)
                        v = v + poses[k].Scl[t] * weights[k];
                    result.Scl[t] = AnimationPose.Select(result.Scl[t], v, bits >> AnimationPose.ScaleShift);
                }
                if ((bits & AnimationPose.RotationBit) != 0)
                {
                    var reference = poses[0].Rot[t];
                    float x = 0f, y = 0f, z = 0f, w = 0f;
                    for (int k = -1; k < poses.Count; k++)
                    {
                        var q = k < 0 ? Rig.BindRot[t] : poses[k].Rot[t];
                        float weight = k < 0 ? rest : weights[k];
                        if (AnimationPose.Dot(q, reference) < 0f)
                            weight = -weight;
                        x += q.x * weight;
                        y += q.y * weight;
                        z += q.z * weight;
                        w += q.w * weight;
                    }
                    result.Rot[t] = AnimationPose.Normalize(new Quaternion(x, y, z, w), Rig.BindRot[t]);
                }
                result.Set[t] = bits;
            }
            return result;
        }
    }
}
