// Stands in for Unity's AnimationClip: Transform curves (local position, rotation, scale) per relative path.
using System;
using System.Collections.Generic;
using UnityEngine.Animations;

namespace UnityEngine
{
    /// <summary>
    /// Keeps per-path curves only for Transform local position, rotation and scale, and lets no
    /// other property be animated. Sample writes the curves present into a pose, clamping or
    /// wrapping the time by length, and gives each channel it writes a bit in the pose.
    /// </summary>
    public sealed class AnimationClip : Object
    {
        // Channel order: localPosition xyz, localRotation xyzw, localScale xyz.
        private sealed class Binding
        {
            public readonly AnimationCurve[] Curves = new AnimationCurve[10];
        }

        private readonly Dictionary<string, Binding> m_Bindings = new Dictionary<string, Binding>();

        public AnimationClip()
        {
        }

        public float frameRate { get; set; } = 60f;

        /// <summary>
        /// This is settable here, whereas Unity's isLooping is read-only and comes from the clip's
        /// loop settings.
        /// </summary>
        public bool isLooping { get; set; }

        /// <summary>The time of the last key over all curves.</summary>
        public float length
        {
            get
            {
                float length = 0f;
                foreach (var binding in m_Bindings.Values)
                    foreach (var curve in binding.Curves)
                        if (curve != null && curve.length > 0)
                            length = Math.Max(length, curve[curve.length - 1].time);
                return length;
            }
        }

        /// <summary>
        /// Sets (or with a null curve removes) the curve of one Transform channel at relativePath.
        /// Other component types and property names are ignored.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // Any other component type is dropped without error, whereas Unity's SetCurve binds
            // properties of other component types too.
            if (type != typeof(Transform))
                return;
            int channel = ChannelOf(propertyName);
            if (channel < 0)
                return;
            relativePath = relativePath ?? "";
            if (!m_Bindings.TryGetValue(relativePath, out var binding))
            {
                if (curve == null)
                    return;
                binding = new Binding();
                m_Bindings.Add(relativePath, binding);
            }
            binding.Curves[channel] = curve;
        }

        private static int ChannelOf(string propertyName)
        {
            if (propertyName == null)
                return -1;
            if (propertyName.StartsWith("m_LocalPosition.", StringComparison.Ordinal) || propertyName.StartsWith("m_LocalRotation.", StringComparison.Ordinal) || propertyName.StartsWith("m_LocalScale.", StringComparison.Ordinal))
                propertyName = "l" + propertyName.Substring(3);
            switch (propertyName)
            {
                case "localPosition.x": return 0;
                case "localPosition.y": return 1;
                case "localPosition.z": return 2;
                case "localRotation.x": return 3;
                case "localRotation.y": return 4;
                case "localRotation.z": return 5;
                case "localRotation.w": return 6;
                case "localScale.x": return 7;
                case "localScale.y": return 8;
                case "localScale.z": return 9;
                default: return -1;
            }
        }

        /// <summary>
        /// Writes the clip's channels at time into pose, for the paths that exist in the rig.
        /// Looping clips wrap the time by length; others clamp it to [0, length].
        /// Components without a curve keep the pose's value.
        /// </summary>
        internal void Sample(double time, AnimationRig rig, AnimationPose pose)
        {
            float len = length;
            float t = (float)time;
            if (isLooping && len > 0f)
            {
                t %= len;
                if (t < 0f)
                    t += len;
            }
            else
            {
                t = Math.Clamp(t, 0f, len);
            }

            foreach (var pair in m_Bindings)
            {
                int index = rig.IndexOfPath(pair.Key);
                if (index < 0)
                    continue;
                var c = pair.Value.Curves;

                if (c[0] != null || c[1] != null || c[2] != null)
                {
                    var p = pose.Pos[index];
                    pose.Pos[index] = new Vector3(c[0] != null ? c[0].Evaluate(t) : p.x, c[1] != null ? c[1].Evaluate(t) : p.y, c[2] != null ? c[2].Evaluate(t) : p.z);
                    pose.Set[index] |= (byte)((c[0] != null ? 1 : 0) | (c[1] != null ? 2 : 0) | (c[2] != null ? 4 : 0));
                }
                if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                {
                    var q = pose.Rot[index];
                    var r = new Quaternion(c[3] != null ? c[3].Evaluate(t) : q.x, c[4] != null ? c[4].Evaluate(t) : q.y, c[5] != null ? c[5].Evaluate(t) : q.z, c[6] != null ? c[6].Evaluate(t) : q.w);
                    pose.Rot[index] = AnimationPose.Normalize(r, q);
                    pose.Set[index] |= AnimationPose.RotationBit;
                }
                if (c[7] != null || c[8] != null || c[9] != null)
                {
                    var s = pose.Scl[index];
                    pose.Scl[index] = new Vector3(c[7] != null ? c[7].Evaluate(t) : s.x, c[8] != null ? c[8].Evaluate(t) : s.y, c[9] != null ? c[9].Evaluate(t) : s.z);
                    pose.Set[index] |= (byte)(((c[7] != null ? 1 : 0) | (c[8] != null ? 2 : 0) | (c[9] != null ? 4 : 0)) << AnimationPose.ScaleShift);
                }
            }
        }
    }
}
