// Plays the host's part: builds a small rig and two clips, adds MoonAnimatorSystem, a
// MoonAnimator and a PlayLoopAnimation, plays one clip looping, switches to the other through a
// crossfade, and prints where a bone is frame by frame.
using System;
using Moon;
using UnityEngine;

static class Program
{
    static void Main()
    {
        new GameObject("Animation System").AddComponent<MoonAnimatorSystem>();

        var character = new GameObject("Character");
        character.SetActive(false);
        var hips = new GameObject("Hips").transform;
        hips.parent = character.transform;
        var spine = new GameObject("Spine").transform;
        spine.parent = hips;
        spine.localPosition = new Vector3(0f, 1f, 0f);

        // Walk: the hips sway along x and back, once a second, looping.
        var walkClip = new AnimationClip { name = "Walk", isLooping = true };
        walkClip.SetCurve("Hips", typeof(Transform), "localPosition.x", new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f)));
        // Jump: the hips rise two units over one second and stay there.
        var jumpClip = new AnimationClip { name = "Jump" };
        jumpClip.SetCurve("Hips", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0f, 0f, 1f, 2f));

        var definition = ScriptableObject.CreateInstance<MoonAnimatorDefinition>();
        definition.Transition = new AnimationTransition { Duration = 0.25f };

        var walk = ScriptableObject.CreateInstance<ClipAnimation>();
        walk.name = "Walk";
        walk.Clip = walkClip;
        var jump = ScriptableObject.CreateInstance<ClipAnimation>();
        jump.name = "Jump";
        jump.Clip = jumpClip;

        character.AddComponent<Animator>();
        var animator = character.AddComponent<MoonAnimator>();
        animator.Definition = definition;
        character.SetActive(true);

        animator.OnPlayAnimation += (animation, active, priority, condition) => Console.WriteLine($"  played {animation.Name} (priority {priority})");
        animator.OnStopAnimation += (animation, active) => Console.WriteLine($"  stopped {animation.Name}");

        const float deltaTime = 1f / 20f;
        Console.WriteLine("Walk, looping, through a PlayLoopAnimation component:");
        var loop = character.AddComponent<PlayLoopAnimation>();
        loop.Animation = walk;
        loop.PlayAnimation();
        RunFrames(30, deltaTime, hips);

        Console.WriteLine("Jump, at a higher priority, crossfading over 0.25 s:");
        animator.Play(jump, 1);
        RunFrames(30, deltaTime, hips);
    }

    static void RunFrames(int count, float deltaTime, Transform bone)
    {
        for (var i = 0; i < count; i++)
        {
            PlayerLoop.RunFrame(deltaTime);
            Console.WriteLine($"  t={Time.time:F2}  {bone.name} {bone.localPosition}");
        }
    }
}
