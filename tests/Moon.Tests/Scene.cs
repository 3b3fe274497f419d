using Moon;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Moon.Tests
{
    /// <summary>
    /// Plays the host's part for the tests: a fresh scene with a MoonAnimatorSystem, a rig with a
    /// MoonAnimator, clips, and frames.
    /// </summary>
    internal static class Scene
    {
        public const float FrameTime = 0.05f;

        public static void Reset()
        {
            PlayerLoop.Reset();
            MoonAnimatorSystem.ResetStatics();
            new GameObject("System").AddComponent<MoonAnimatorSystem>();
        }

        /// <summary>
        /// A root with an Animator and a child bone named "Bone"; the animator wakes with the
        /// definition set, as a loaded scene does.
        /// </summary>
        public static MoonAnimator CreateAnimator(out Transform bone, MoonAnimatorDefinition definition = null)
        {
            var root = new GameObject("Character");
            root.SetActive(false);
            bone = new GameObject("Bone").transform;
            bone.parent = root.transform;
            root.AddComponent<Animator>();
            var animator = root.AddComponent<MoonAnimator>();
            animator.Definition = definition ?? ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
            root.SetActive(true);
            return animator;
        }

        /// <summary>
        /// A clip moving Bone's local x linearly from 0 to `to` over `length` seconds.
        /// </summary>
        public static ClipAnimation Clip(float to, float length = 1f, bool looping = false, string channel = "localPosition.x")
        {
            var clip = new AnimationClip { isLooping = looping };
            clip.SetCurve("Bone", typeof(Transform), channel, AnimationCurve.Linear(0f, 0f, length, to));
            var animation = ScriptableObject.CreateInstance<ClipAnimation>();
            animation.Clip = clip;
            return animation;
        }

        public static void Run(int frames)
        {
            for (var i = 0; i < frames; i++)
                PlayerLoop.RunFrame(FrameTime);
        }
    }
}
