/*
 * Drives an object's pose through a Unity PlayableGraph built from prioritized animation requests.
 * Each Layer keeps its ActiveAnimation requests in descending priority. When the winner changes,
 * the layer builds an AnimationInstance tree for it, either directly or as a crossfade node whose
 * source is the tree played so far. Each frame, OnBeforePlayableGraphEvaluated updates parameters,
 * steps every layer's tree through OnPrepare, OnPostPrepare and OnProcessEvents, wires layers and
 * job postprocesses to the output, and blends postprocess weights. OnAfterPlayableGraphEvaluated
 * then runs the postprocess chain and root motion samples. Clip instances and blend mixers are
 * pooled in static tables shared by all animators, and a separate manual graph poses the object
 * for a previewer after saving its transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Assertions;
using UnityEngine.Playables;
using UnityEngine.Jobs;
using UnityEngine.Animations;
using UnityEngine;

namespace Moon
{
    public partial class MoonAnimator : Suspendable, IAnimator, IRecordable
    {
        /// <summary>
        /// One request to play an animation on a layer. It holds priority, speed, start time,
        /// callbacks and stop and orphan flags, plus the AnimationInstance built once the request
        /// wins the layer. Layer.Play fills m_animator and m_animation directly. The layer calls
        /// InstantiateAnimation when the request becomes its winner, and StopAnimation ends the
        /// request through OnRemovedFromAnimator.
        /// </summary>
        private class ActiveAnimation : ActiveContinuousAnimation
        {
            /// <summary>
            /// Set by Layer.Play and again by InitWith, and cleared by OnRemovedFromAnimator;
            /// ShouldContinue treats a null value as orphaned.
            /// </summary>
            internal MoonAnimator m_animator;
            internal IAnimation m_animation;
            /// <summary>
            /// Null until InitWith runs. IsPlaying, IsScheduled and NormalizedTime read it, and
            /// Speed and NormalizedTime forward to it only once it exists.
            /// </summary>
            private AnimationInstance m_animationInstance;

            private Action m_onStoppedPlaying;
            private Action m_onStartedPlaying;
            private Func<bool> m_continueCondition;

            /// <summary>
            /// Set once by InitWith, so OnStartedPlaying fires and OmitFirstFrame applies only to
            /// the first instance built for this request, not to later re-inits.
            /// </summary>
            internal bool m_startedPlaying;
            /// <summary>
            /// Set by RequestStop; it is acted on only in the next ShouldContinue, when the layer
            /// removes and stops the request.
            /// </summary>
            private bool m_stopRequested;
            private bool m_orphaned;

            private int m_priority;
            private float m_speed;
            /// <summary>
            /// Start time handed to CreateInstance by InstantiateAnimation. Layer.Play sets it from
            /// the animation's GetStartTime, and PlayAnimation may overwrite it. Changing it after
            /// the instance exists has no effect on that instance.
            /// </summary>
            private float m_time;
            /// <summary>
            /// Read by Layer.UpdateLayer when this request becomes the winner; a value replaces the
            /// layer definition's BlendDuration for that change.
            /// </summary>
            private float? m_crossfadeTimeOverride;
            /// <summary>
            /// Set by Layer.AdvanceCurrentInstance when a non-looping instance has played to its
            /// end, so that check runs once per request.
            /// </summary>
            internal bool m_isFinished;
            /// <summary>
            /// Copied from the animator's Weight parameter in InitWith and clamped to the range 0
            /// to 1.
            /// </summary>
            private float m_weight;


            public IAnimation Animation => m_animation;
            public int Priority { get => m_priority; set => m_priority = value; }
            /// <summary>
            /// The value is stored for InitWith and also pushed into the instance when one exists,
            /// so a speed set before instantiation is applied when the instance is built.
            /// </summary>
            public float Speed
            {
                get => m_speed;
                set
                {
                    m_speed = value;
                    if (m_animationInstance != null)
                        m_animationInstance.Speed = value;
                }
            }
            public float Time { get => m_time; set => m_time = value; }

            /// <summary>
            /// Reads 0 before an instance exists, and a value set before then is dropped, not
            /// stored; use Time to position a request that has not started.
            /// </summary>
            public float NormalizedTime
            {
                get => m_animationInstance == null ? 0f : m_animationInstance.NormalizedTime;
                set
                {
                    if (m_animationInstance != null)
                        m_animationInstance.NormalizedTime = value;
                }
            }

            public bool StartedPlaying => m_startedPlaying;
            public bool IsPlaying => m_animationInstance != null;
            /// <summary>
            /// True while no instance has been built, i.e. between Layer.Play and the UpdateLayer
            /// in which the request becomes the winner.
            /// </summary>
            public bool IsScheduled => m_animationInstance == null;
            public bool IsScheduledOrPlaying => m_animationInstance == null || m_animationInstance != null;
            public bool IsFinished => m_isFinished;
            public Func<bool> ContinueCondition { get => m_continueCondition; set => m_continueCondition = value; }
            public Action OnStartedPlaying { get => m_onStartedPlaying; set => m_onStartedPlaying = value; }
            public Action OnStoppedPlaying { get => m_onStoppedPlaying; set => m_onStoppedPlaying = value; }
            public bool StopRequested => m_stopRequested;
            public bool IsOrphaned => m_orphaned;
            /// <summary>
            /// The inverse of the orphan flag only; a request with a stop requested still counts as
            /// active until the layer removes it.
            /// </summary>
            public bool IsActive => !m_orphaned;

            /// <summary>
            /// Interface property backing m_crossfadeTimeOverride; PlayAnimation sets it right
            /// after Play, before the layer reads it.
            /// </summary>
            public float? CroffadeTimeOverride { get => m_crossfadeTimeOverride; set => m_crossfadeTimeOverride = value; }
            public float Weight { get => m_weight; set => m_weight = value; }

            /// <summary>
            /// Builds a rich-text debug line. The flags are S for started, R for stop requested, F
            /// for finished and O for orphaned, followed by the weight, the normalized time and the
            /// animation. The instance's own info and the root motion evaluated at the current
            /// normalized time come after that. Animations that are not MoonAnimation return a
            /// fixed message.
            /// </summary>
            public string GetInfo()
            {
                var nt = this.NormalizedTime;
                Vector3 updatedPos;
                Quaternion RootRotation;

                MoonAnimation temp = m_animation as MoonAnimation;
                if (temp is null) return "MoonAnimation is null";

                // Root motion is sampled through the animator's parameter set at the instance's
                // normalized time, or at 0 when nothing is instantiated yet.
                var rootM = temp.Do_EvaluateRootMotion(nt, m_animator.ParameterSet, out updatedPos, out RootRotation);

                var message = "<b>";

                message += m_startedPlaying ? "S" : " ";
                message += m_stopRequested ? "R" : " ";
                message += m_isFinished ? "F" : " ";
                message += m_orphaned ? "O" : " ";

                var a = nt;

                message += Weight.ToString("R");
                message += " - " + a.ToString("R");
                message += " - ";
                message += m_animation.ToString();
                message += "</b>\n";

                if (m_animationInstance != null)
                    message += m_animationInstance.GetInfo();

                message += "root motion start time: " + a;
                message += ". position: " + updatedPos;

                message += "root motion start time: " + a;
                message += ". rotation: " + RootRotation;

                message += "root motion : " + rootM;


                return message;
            }

            public MoonAnimator.AnimationInstance GetAnimationInstance()  
            {
                return m_animationInstance;
            }

            /// <summary>
            /// Called every frame by Layer.UpdateActiveAnimations, and a false result removes and
            /// stops the request. The checks run in this order: continue condition, stop request,
            /// then the lost-animator test that may orphan it.
            /// </summary>
            public bool ShouldContinue()
            {
                // This condition needs to be checked first, 
                // because it might orphan the animation 
                if (m_continueCondition != null && !m_continueCondition())
                {
                    return false;
                }

                if (m_stopRequested)
                {
                    return false;
                }

                // A request whose animator reference was cleared becomes orphaned for good, so
                // every later call returns false even if the other checks pass.
                if (m_orphaned == false && m_animator == null)
                {
                    m_orphaned = true;
                }

                return !m_orphaned;
            }

            /// <summary>
            /// Does not remove anything itself: the next ShouldContinue returns false, and the
            /// layer then removes and stops the request. AdvanceCurrentInstance and
            /// StopOrphanedAnimations use it.
            /// </summary>
            public void RequestStop()
            {
                m_stopRequested = true;
            }

            /// <summary>
            /// Accepts the value and keeps nothing.
            /// </summary>
            public void SetContextData(string contextData)
            {
            }

            /// <summary>
            /// After this, ShouldContinue returns false, and StopOrphanedAnimations also requests a
            /// stop for it.
            /// </summary>
            public void Orphan()
            {
                m_orphaned = true;
            }

            /// <summary>
            /// Builds the instance in the animator's graph at the stored start time and binds it
            /// through InitWith. The layer calls this both for a direct play and for the target of
            /// a crossfade.
            /// </summary>
            public AnimationInstance InstantiateAnimation(PlayableGraph graph, MoonAnimator animator)
            {
                // m_time is passed as the start time, so Layer.Play's GetStartTime or a later Time
                // assignment decides where playback begins.
                AnimationInstance instance = m_animation.CreateInstance(graph, StartTime: m_time, animator);
                return InitWith(instance, animator);
            }

            /// <summary>
            /// Applies the stored speed, tags the instance with the animation's Id, binds the
            /// animator and reads the Weight parameter. On the first call it also fires
            /// OnStartedPlaying and applies OmitFirstFrame. The animator argument must not be null,
            /// because the weight is read through it.
            /// </summary>
            public AnimationInstance InitWith(AnimationInstance instance, MoonAnimator animator)
            {
                instance.Speed = m_speed;
                // UserId carries the animation's Id so an instance can be matched to what it
                // plays.
                instance.UserId = m_animation.Id;

                // Only the reference is dropped; the previous instance is neither destroyed nor
                // released here.
                if(m_animationInstance != null)
                    InvalidateAnimationInstance();

                m_animationInstance = instance;
                m_animator = animator;
                // GetOrAddParameterInstance adds the Weight parameter to the set if it is missing.
                // The clamp then maps, for example, 1.4 to 1 and -0.2 to 0.
                m_weight = m_animator.m_parameterSet.GetOrAddParameterInstance(MoonAnimatorParameterDefinition.Weight.Instance).Value;
                m_weight = Mathf.Clamp(m_weight, 0, 1);

                if (!m_startedPlaying)
                {
                    m_startedPlaying = true;
                    OnStartedPlaying?.Invoke();

                    // The skip uses GlobalAnimationSettings.OmitFrameTime and is added to whatever
                    // start time CreateInstance set, once per request.
                    if (m_animation.OmitFirstFrame)
                        instance.Time = instance.Time + GlobalAnimationSettings.OmitFrameTime;
                }
                return instance;
            }

            public void InvalidateAnimationInstance()
            {
                m_animationInstance = null;
            }

            /// <summary>
            /// Called by Layer.StopAnimation. Clearing the animator and orphaning make every later
            /// ShouldContinue return false, and the OnStoppedPlaying callback fires last, after the
            /// request is already detached.
            /// </summary>
            public void OnRemovedFromAnimator()
            {
                m_animator = null;
                m_orphaned = true;

                OnStoppedPlaying?.Invoke();
            }
        }

        /// <summary>
        /// Describes a crossfade between instances that already exist: the layer's current tree as
        /// Source and the new winner's instance as Target. AnimationInstance.Create turns it into a
        /// SimpleCrossfadeInstance or an AnimatedCrossfadeInstance. It reports an infinite, looping
        /// duration and empty root motion, and it takes its frame rate from the target.
        /// </summary>
        private class CrossfadeAnimation : MoonAnimation
        {
            /// <summary>
            /// Lazily created shared object; SimpleCrossfadeInstance.OnPrepare writes the
            /// definition's transition into it. Layer.UpdateLayer builds separate objects with an
            /// initializer instead.
            /// </summary>
            private static CrossfadeAnimation s_instance;

            public MoonAnimator.AnimationInstance Source;
            public MoonAnimator.AnimationInstance Target;
            public AnimationTransition Transition;
            public float? CrossfadeTimeOverride;

            /// <summary>
            /// True once Target is set. BlendTreeSize falls back to int.MaxValue before then, while
            /// GetFrameRate needs a Target and would fail without one.
            /// </summary>
            private bool m_initialized => Target != null;

            public static CrossfadeAnimation Instance
            {
                get
                {
                    if (s_instance == null)
                        s_instance = new CrossfadeAnimation();

                    return s_instance;
                }
            }

            public override int BlendTreeSize => m_initialized ? Target.Animation.BlendTreeSize : int.MaxValue;
            public override AnimationType Type => AnimationType.Clip;
            public override void CollectParameters(AnimationParameterSet parameterSet) { }

            /// <summary>
            /// Infinite duration and looping keep AdvanceCurrentInstance from treating the
            /// crossfade as finished by its own length; ending is decided by the target in
            /// FinishedPlaying.
            /// </summary>
            public override float GetDuration(AnimationParameterSet parameterSet) => Math.MaxValue_Float;
            public override bool IsInfiniteDuration() => true;
            public override bool IsLooping() => true;
            public override float GetFrameRate(AnimationParameterSet parameterSet) => Target.Animation.GetFrameRate(parameterSet);

            public override void PrepareRootMotionEvaluation() { }
            public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet) =>
                new RootMotionSample();
        }

        /// <summary>
        /// An active animation made of several animations played together, one container each.
        /// </summary>
        public static class ActiveBlendedAnimation
        {
            public interface ActiveAnimationContainer : IActiveAnimation
            {
            }
        }

        /// <summary>
        /// One value per AnimationInstance subclass, returned by its Type property: ClipInstance,
        /// BlendInstance, DirectBlendInstance, Blend2DInstance, SimpleCrossfadeInstance,
        /// AnimatedCrossfadeInstance and LayeredInstance.
        /// </summary>
        public enum AnimationInstanceType
        {
            Clip,
            Blend,
            DirectBlend,
            Blend2D,
            SimpleCrossfade,
            AnimatedCrossfade,
            Layered,
        }

        /// <summary>
        /// Runtime node of a playable tree for one IAnimation in one graph. Its life runs through
        /// Create, then PrepareForAnimator, which binds Animator and builds or connects playables.
        /// Each frame brings OnPrepare, OnPostPrepare with the node's weight, and OnProcessEvents,
        /// and a node being faded away gets OnBlendOutStarted.
        /// MoonAnimator.DestroyAnimationInstance finally calls OnDestroy and then OnRetunedToPool.
        /// </summary>
        public abstract class AnimationInstance
        {
            /// <summary>
            /// Set by OnRetunedToPool and cleared when LeaseClipInstance hands the instance out
            /// again; only clip instances are looked up by it.
            /// </summary>
            protected bool m_isInPool;
            /// <summary>
            /// A weight at or above 0.1 disables postprocess groups and a weight below it gives
            /// them back. For example, 0.3 disables and a later 0.05 enables again.
            /// </summary>
            public const float GroupDisableWeightThreshold = 0.1f;

            public readonly PlayableGraph PlayableGraph;
            public readonly IAnimation Animation;
            /// <summary>
            /// Null while pooled. IsValid, Release and the group calls depend on it, and crossfade
            /// and blend parents overwrite it on their children in PrepareForAnimator.
            /// </summary>
            public MoonAnimator Animator;
            /// <summary>
            /// Set by UpdatePreview on the roots it builds in the preview graph.
            /// </summary>
            public bool IsPreview;


            /// <summary>
            /// Set by OnBlendOutStarted. BlendInstance.Update reads it to switch to the blend-out
            /// parameter value, and SimpleCrossfadeInstance.IsDone requires it.
            /// </summary>
            protected bool m_blendOutStarted;
            /// <summary>
            /// Remembers whether this instance currently holds groups disabled, so disable and
            /// enable calls always come in pairs.
            /// </summary>
            bool m_groupsDisabled;
            /// <summary>
            /// Groups this instance re-enabled through Enable modifiers; only these are disabled
            /// again when it stops, so others' disable requests are left alone.
            /// </summary>
            private readonly List<AnimationPostprocessGroup> m_enabledGroups = new List<AnimationPostprocessGroup>();

            #region Abstract & virtual Methods
            /// <summary>
            /// Abstract members each subclass maps onto its own playable or onto a child, such as a
            /// crossfade's target.
            /// </summary>
            public abstract AnimationInstanceType Type { get; }
            public abstract Playable Playable { get; }
            public abstract float Speed { get; set; }
            public abstract float Duration { get; }
            public abstract float SingleLoopDuration { get; }
            public abstract float Time { get; set; }
            public abstract float NormalizedTime { get; set; }
            public abstract void OnPostPrepare(float weight);
            public abstract void ShiftTime(float deltaTime);
            #endregion

            /// <summary>
            /// Stores the animation and graph; playables are created either here by subclasses or
            /// later in PrepareForAnimator.
            /// </summary>
            protected AnimationInstance(IAnimation animation, PlayableGraph playableGraph)
            {
                Animation = animation;
                PlayableGraph = playableGraph;
            }

            /// <summary>
            /// Builds the node kind of the animation, prepared for the animator. A crossfade's time
            /// is its target's, so the start time is only applied to the other kinds.
            /// </summary>
            public static AnimationInstance Create(IAnimation animation, PlayableGraph graph, float startTime, MoonAnimator animator)
            {
                // The first matching arm wins, so the animated crossfade arm must stay above the
                // plain CrossfadeAnimation arm, or every crossfade would become a
                // SimpleCrossfadeInstance. An unknown kind throws ArgumentException.
                AnimationInstance instance = animation switch
                {
                    CrossfadeAnimation crossfade when crossfade.Transition != null && crossfade.Transition.IsAnimatedTransitonRequired()
                        => new AnimatedCrossfadeInstance(crossfade, graph, animator),
                    CrossfadeAnimation crossfade => new SimpleCrossfadeInstance(crossfade, graph, animator),
                    ClipAnimation clip => LeaseClipInstance(clip, graph, animator),
                    BlendAnimation blend => new BlendInstance(blend, graph, animator),
                    BlendAnimation2D blend2D => new Blend2DInstance(blend2D, graph, animator),
                    DirectBlendAnimation directBlend => new DirectBlendInstance(directBlend, graph, animator),
                    LayeredAnimation layered => new LayeredInstance(layered, graph, animator),
                    _ => throw new ArgumentException("Unknown animation kind: " + animation),
                };

                // The time is written after PrepareForAnimator because the mixer kinds lease or
                // create their playable there, and a reused clip gets a new playable there. A time
                // set earlier would land on a playable that is then replaced.
                instance.PrepareForAnimator(animator);
                if (!(animation is CrossfadeAnimation))
                    instance.Time = startTime;

                return instance;
            }

            /// <summary>
            /// Clip instances, the leaves every tree is built of, are kept in AnimationInstancePool
            /// per definition and animation, and one handed back to the pool for the same graph is
            /// reused. A composite node is built anew, since its children are handed back apart.
            /// </summary>
            private static AnimationInstance LeaseClipInstance(ClipAnimation clip, PlayableGraph graph, MoonAnimator animator)
            {
                // Instances of the same clip under the same definition share one list across all
                // graphs and animators; the graph is matched below.
                var key = (animator.Definition, (IAnimation)clip);
                if (!AnimationInstancePool.TryGetValue(key, out var pool))
                {
                    pool = new List<AnimationInstance>();
                    AnimationInstancePool[key] = pool;
                }

                // Linear scan for the first pooled entry built on this graph; clips from another
                // graph cannot be reused because their playable belongs to that graph.
                var instance = pool.Find(item => item.m_isInPool && item.PlayableGraph.Equals(graph));
                if (instance != null)
                {
                    instance.m_isInPool = false;
                    return instance;
                }

                // Counts only newly built clip instances; a reuse from the pool does not increase
                // it.
                TotalAnimationChainsAllocated++;
                instance = new ClipInstance(clip, graph);
                // The new instance joins its list at once while in use (m_isInPool is false), so
                // the list holds every instance ever built for the key and never shrinks.
                pool.Add(instance);
                return instance;
            }

            /// <summary>
            /// Hands the instance back through its animator, which runs OnDestroy and then
            /// OnRetunedToPool. Because the pool return clears Animator, a second Release does
            /// nothing.
            /// </summary>
            public void Release()
            {
                if (Animator != null)
                    Animator.DestroyAnimationInstance(this);
            }

            /// <summary>
            /// Builds a rich-text debug block. The flags are D for blend-out started, F for IsDone
            /// and C for crossfading, followed by a 100-cell bar with an x in the cell that holds
            /// the normalized time, then children's info by kind. For example, 0.257 marks cell 25,
            /// and a time of exactly 1 or more falls in no cell.
            /// </summary>
            public string GetInfo()
            {
                var message = "<i>";

                message += m_blendOutStarted ? "D" : " ";
                message += " ";
                message += IsDone ? "F" : " ";
                message += IsCrossFading ? "C" : " ";

                double time = this.NormalizedTime;
                double partLength = 1 / 100.0;

                for (var i = 0; i < 100; ++i)
                {
                    if (time >= partLength * i && time < partLength * (i + 1))
                        message += "x";
                    else message += "_";
                }

                message += "</i>";

                if (this is AnimatedCrossfadeInstance)
                {
                    var instance = this as AnimatedCrossfadeInstance;
                    if (instance.SourceAnimationInstance != null)
                        message += "<br>" + instance.SourceAnimationInstance.GetInfo() + "</>";

                    if (instance.TransitionAnimationInstance != null)
                        message += "<br>" + instance.TransitionAnimationInstance.GetInfo() + "</>";

                    if (instance.TargetAnimationInstance != null)
                        message += "<br>" + instance.TargetAnimationInstance.GetInfo() + "</>";
                }
                else if (this is LayeredInstance)
                {
                    var instance = (this as LayeredInstance);

                    for (var i = 0; i < instance.ValidInputCount; ++i)
                    {
                        message += "<br>" + instance.InputInstances[i].GetInfo() + "</>";

                    }
                }
                else if (this is BlendInstance)
                {
                    var instance = (this as BlendInstance);

                    for (var i = 0; i < instance.ValidInputCount; ++i)
                    {
                        var t = instance.InputInstances[i];
                        // Each blend input lists the Speeds of its input definition, and a clip
                        // child adds its playback speed and clip name.
                        message += "<br>t <b>" + string.Join(", ", ((BlendAnimation.ClipInput)instance.ValidInputs[i]).Speeds) + "</b>";

                        if (t is ClipInstance)
                        {
                            var u = t as ClipInstance;
                            message += " - <b>Speed : </b> " + u.Speed + "<b> src: </b>" + u.Clip.name + "<br>";
                        }
                        else message += "" + instance.InputInstances[i].GetInfo() + "<br>";
                    }
                }
                else if (this is ClipInstance)
                {

                }
                else if (this is SimpleCrossfadeInstance)
                {
                    var instance = this as SimpleCrossfadeInstance;
                    if (instance.SourceAnimationInstance != null)
                        message += "<br>" + instance.SourceAnimationInstance.GetInfo() + "</>";

                    if (instance.TargetAnimationInstance != null)
                        message += "<br>" + instance.TargetAnimationInstance.GetInfo() + "</>";
                }
                else
                {
                    message += "Type:" + this.GetType() + "<br>";
                    message += "Type:" + this.GetType() + "<br>";
                    message += "Type:" + this.GetType() + "<br>";
                }



                return message;
            }


            /// <summary>
            /// True while bound to an animator; false once the instance was returned to its pool.
            /// </summary>
            public bool IsValid => Animator != null;
            /// <summary>
            /// Only the crossfade kinds override this; plain nodes never report done.
            /// </summary>
            public virtual bool IsDone { get { return false; } }

            public virtual bool IsCrossFading { get { return false; } }

            // UserId is an auxiliary value that client code may set to anything other than the default for its own bookkeeping
            public int UserId { get; set; }

            /// <summary>
            /// Plain nodes return themselves and crossfades return their target, so callers reach
            /// the animation being faded into.
            /// </summary>
            public virtual MoonAnimator.AnimationInstance MainAnimationInstance { get { return this; } }

            /// <summary>
            /// The base never reports finished. Only clips and the crossfades override it, so a
            /// non-looping blend or layered tree never becomes finished through
            /// AdvanceCurrentInstance.
            /// </summary>
            public virtual bool FinishedPlaying(float tolerance = 0.001f)
            {
                return false; 
            }

            public virtual void OnDestroy()
            {
            }

            /// <summary>
            /// Subclasses call this first and then build and connect their playables; Create and
            /// the crossfade parents rely on it to rebind reused nodes.
            /// </summary>
            public virtual void PrepareForAnimator(MoonAnimator animator)
            {
                this.Animator = animator;
            }

            public virtual bool OnPrepare(float deltaTime) { return false; }
            public virtual void OnReset() { }
            /// <summary>
            /// Groups go back before Animator is cleared, since enabling them goes through
            /// Animator's group manager; m_isInPool then lets LeaseClipInstance find the instance.
            /// </summary>
            public virtual void OnRetunedToPool(MoonAnimator animator)
            {
                HandleDisabledGroups(0f); // groups an animation disabled come back when it leaves
                Animator = null;
                m_isInPool = true;
            }
            /// <summary>
            /// Blend and crossfade subclasses also pass this on to their children; LayeredInstance,
            /// DirectBlendInstance, Blend2DInstance and both crossfades override it without calling
            /// the base.
            /// </summary>
            public virtual void OnBlendOutStarted()
            {
                m_blendOutStarted = true;
            }
            public virtual void OnProcessEvents(float deltaTime)
            {
            }

            // Disables postprocess transform groups while the instance is weighted in, for performance
            protected void HandleDisabledGroups(float weight)
            {
                // Called each frame from OnPostPrepare with the node's weight. It acts only when
                // the weight crosses the threshold against the current state, so a weight hovering
                // at 0.5 for many frames disables the groups once.
                if (weight >= GroupDisableWeightThreshold && !m_groupsDisabled)
                {
                    DisablePostprocessGroups();
                }
                else if (weight < GroupDisableWeightThreshold && m_groupsDisabled)
                {
                    EnablePostprocessGroups();
                }
            }

            private void DisablePostprocessGroups()
            {
                // The manager's transform groups are disabled as a whole before the animation's
                // own group settings are applied; the flag is set even with no animator.
                if(Animator != null) Animator.PostprocessGroupManager.DisableTransformGroups(); 
                SetGroups(true);
                m_groupsDisabled = true;
            }

            private void EnablePostprocessGroups()
            {
                // Re-enables every group of the manager, then takes back this animation's own
                // group changes.
                if(Animator != null) Animator.PostprocessGroupManager.EnableAllGroups(); 
                SetGroups(false);
                m_groupsDisabled = false;
            }

            /// <summary>
            /// Applies the animation's DisabledPostprocessGroups and PostprocessGroupModifiers
            /// while it plays, and takes them back afterwards.
            /// </summary>
            private void SetGroups(bool playing)
            {
                // Without an animator nothing is touched, but the caller still flips
                // m_groupsDisabled.
                if (Animator == null)
                    return;

                var manager = Animator.PostprocessGroupManager;
                // Listed groups are disabled while playing and enabled afterwards, with no blend
                // time.
                if (Animation.DisabledPostprocessGroups != null)
                {
                    foreach (var group in Animation.DisabledPostprocessGroups)
                    {
                        if (playing)
                        {
                            manager.DisableGroup(group);
                        }
                        else
                        {
                            manager.EnableGroup(group);
                        }
                    }
                }

                if (Animation.PostprocessGroupModifiers != null)
                {
                    foreach (var modifier in Animation.PostprocessGroupModifiers)
                    {
                        // Disable requests are counted: an enable takes back one of them while the
                        // animation plays, and only that one is given back at the end.
                        if (modifier.Enable)
                        {
                            // An Enable modifier only acts on a group that is disabled at that
                            // moment, and it records the group so the undo happens exactly once.
                            if (playing && manager.IsGroupDisabled(modifier.Group))
                            {
                                manager.EnableGroup(modifier.Group, modifier.BlendInDuration);
                                m_enabledGroups.Add(modifier.Group);
                            }
                            else if (!playing && m_enabledGroups.Remove(modifier.Group))
                            {
                                manager.DisableGroup(modifier.Group, modifier.BlendOutDuration);
                            }
                        }
                        else if (playing)
                        {
                            manager.DisableGroup(modifier.Group, modifier.BlendOutDuration);
                        }
                        else
                        {
                            manager.EnableGroup(modifier.Group, modifier.BlendInDuration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Leaf node wrapping one AnimationClipPlayable; it is pooled per definition and clip. It
        /// tracks the time window already scanned so clip events fire once per pass, including on
        /// every loop of a looping clip.
        /// </summary>
        public class ClipInstance : AnimationInstance
        {
            /// <summary>
            /// Computed once with no parameter set; Duration, SingleLoopDuration, NormalizedTime
            /// and the finish test all use it.
            /// </summary>
            public readonly float ClipLength;

            private AnimationClipPlayable m_clipPlayable;
            private ClipAnimation m_clipAnimation;
            /// <summary>
            /// End of the window already scanned for events; the next call starts from here.
            /// </summary>
            private float m_previousTime;
            /// <summary>
            /// False until the first OnProcessEvents after the playable was (re)created, so that
            /// call scans only the start time.
            /// </summary>
            private bool m_eventsStarted;

            public ClipInstance(ClipAnimation animation, PlayableGraph graph) : base(animation, graph)
            {
                m_clipAnimation = animation;
                ClipLength = animation.GetDuration(null);
                m_clipPlayable = AnimationClipPlayable.Create(graph, animation.Clip);
            }

            /// <summary>
            /// Only the playable is destroyed; the instance itself stays in its pool list, and
            /// PrepareForAnimator builds a new playable when it is leased again.
            /// </summary>
            public override void OnDestroy()
            {
                if (m_clipPlayable.IsValid())
                    m_clipPlayable.Destroy();
            }

            public override Playable Playable => m_clipPlayable;
            public override float Speed
            {
                get => (float)m_clipPlayable.GetSpeed();
                set => m_clipPlayable.SetSpeed(value);
            }
            public override float Duration => ClipLength;
            public override float Time
            {
                get => (float)m_clipPlayable.GetTime();
                set => m_clipPlayable.SetTime(value);
            }
            public override float NormalizedTime
            {
                // Clamped to the range 0 to 1, so a looping clip past its end reads 1. For
                // example, time 2.5 on a 2-second clip reads 1, and setting 0.5 on that clip sets
                // time 1.
                get => (float)Math.Clamp(m_clipPlayable.GetTime() / ClipLength, 0.0, 1.0);
                set => Time = value * Duration;
            }
            public override float SingleLoopDuration => ClipLength;

            public AnimationClip Clip => m_clipAnimation.Clip;

            public override AnimationInstanceType Type => AnimationInstanceType.Clip;

            /// <summary>
            /// Moves the playable's time directly; OnProcessEvents then scans the jumped-over span
            /// on the next call.
            /// </summary>
            public override void ShiftTime(float deltaTime)
            {
                Time += deltaTime;
            }

            /// <summary>
            /// A leaf only toggles its postprocess groups by the weight it is given.
            /// </summary>
            public override void OnPostPrepare(float weight)
            {
                HandleDisabledGroups(weight); 
            }
            /// <summary>
            /// Rebinding the animator is followed by a new playable when the old one was destroyed
            /// before pooling.
            /// </summary>
            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);
                // A reused instance had its playable destroyed when it went to the pool.
                if (!m_clipPlayable.IsValid())
                {
                    m_clipPlayable = AnimationClipPlayable.Create(PlayableGraph, Clip);
                    m_eventsStarted = false;
                }
            }

            /// <summary>
            /// A non-looping clip has finished once its time reaches the clip's end.
            /// </summary>
            public override bool FinishedPlaying(float tolerance = 0.001f)
            {
                // Looping clips never finish. With the default tolerance, a 1-second clip counts
                // as finished from time 0.999 on.
                return !m_clipAnimation.IsLooping() && Time >= ClipLength - tolerance;
            }
            public override void OnProcessEvents(float deltaTime)
            {
                // A backwards step beyond ZeroTolerance leaves m_previousTime untouched and fires
                // nothing.
                if (deltaTime < -Math.ZeroTolerance)
                {
                    // [NR] - we don't have support for reevaluating events while rolling back (or pausing) an animation
                    return;
                }

                var currentTime = Time;
                // The first call covers only the start time, so an event there fires once.
                var previousTime = m_eventsStarted ? m_previousTime : currentTime - Math.ZeroTolerance;
                // The flag is set before any event runs, so an event callback that re-enters does
                // not rescan the start.
                m_eventsStarted = true;

                // [NR] - we don't have support for overlapping time ranges of an animation instance
                if (previousTime > currentTime)
                {
                    // A backwards jump, such as a time set from 1.2 back to 0, gives an empty
                    // window and fires nothing.
                    previousTime = currentTime;
                }

                // Stored before the loop shift below, so the next window starts at this absolute
                // time.
                m_previousTime = currentTime;

                // Events fire once for each time in (previousTime, currentTime], on every loop of
                // a looping clip.
                var loopLength = m_clipAnimation.IsLooping() ? ClipLength : 0f;
                // The window is moved into the loop that holds its start. For example, with length
                // 2, previous 3.5 and current 4.2, loopStart is 2 and the window becomes (1.5,
                // 2.2]. An event at 0.1 is then tested at 0.1 and 2.1 and fires once, and an event
                // at 1.8 fires at 1.8.
                if (loopLength > 0f)
                {
                    var loopStart = Mathf.Floor(previousTime / loopLength) * loopLength;
                    previousTime -= loopStart;
                    currentTime -= loopStart;
                }

                foreach (var metadata in m_clipAnimation.Events ?? Array.Empty<ClipAnimation.EventMetadata>())
                {
                    // For a non-looping clip the step is infinite, so each event is tested once at
                    // its own time. An event at time 0 fires only on the first call, whose window
                    // starts just below the start time.
                    for (var t = metadata.Time; t <= currentTime; t += loopLength > 0f ? loopLength : float.PositiveInfinity)
                    {
                        if (t > previousTime)
                        {
                            // Needs a bound Animator. The event's own Process runs before the
                            // animator's OnEvent subscribers, so both see the same event in that
                            // order.
                            metadata.Event?.Process(Animator);
                            Animator.OnEvent?.Invoke(metadata);
                        }
                    }
                }

                // Wwise events use the same window and loop rule but only raise OnWwiseEvent.
                foreach (var metadata in m_clipAnimation.WwiseEvents ?? Array.Empty<ClipAnimation.WwiseEventMetadata>())
                {
                    for (var t = metadata.Time; t <= currentTime; t += loopLength > 0f ? loopLength : float.PositiveInfinity)
                    {
                        if (t > previousTime)
                        {
                            Animator.OnWwiseEvent?.Invoke(metadata);
                        }
                    }
                }
            }
        }

        // [NR] - Blend
        public class BlendInstance : AnimationInstance
        {
            /// <summary>
            /// Computed once from the asset's valid inputs; child arrays and mixer ports are sized
            /// by it.
            /// </summary>
            public readonly bool HasValidInput;
            public readonly int ValidInputCount;
            public readonly MoonAnimator.AnimationInstance[] InputInstances;
            public readonly BlendAnimation BlendAnimation;
            public readonly BlendAnimation.Input[] ValidInputs;

            /// <summary>
            /// Holds the result of BlendAnimation.Update. The mixer has a port per valid input, so
            /// it is kept when blendNodeIndex changes.
            /// </summary>
            private (int blendNodeIndex, float transitionValue, int prevBlendNodeIndex, float prevTransitionValue) m_routing;

            /// <summary>
            /// Leased from AnimationMixerPool under (definition, m_currentBlendNodeIndex, graph) in
            /// PrepareForAnimator and returned under the same key in OnDestroy.
            /// </summary>
            private AnimationMixerPlayable m_mixerPlayable;
            private float m_currentBlendWeight;
            private int m_currentBlendNodeIndex;
            /// <summary>
            /// Parameter that positions the blend; Update rebinds it each frame to the current
            /// animator's set.
            /// </summary>
            private FloatAnimationParameter.Instance m_param;
            /// <summary>
            /// Latched on the first GetEffectiveParameterValue when FixParameterValueAtStart is
            /// set; every later read returns it.
            /// </summary>
            private float? m_startParameterValue;

            /// <summary>
            /// Mean of the children's single-loop durations; Duration and NormalizedTime read it.
            /// </summary>
            private float m_singleLoopDuration;

            public override AnimationInstanceType Type => AnimationInstanceType.Blend;

            /// <summary>
            /// Creates an instance for each valid input. The mixer is later leased for the blend
            /// node of the parameter's current value, so the first update keeps it.
            /// </summary>
            public BlendInstance(BlendAnimation animation, PlayableGraph graph, MoonAnimator animator) : base(animation, graph)
            {
                // The children are created at start time 0 in the same graph. The parameter is
                // bound to the animator's set, and the starting blend node and weight are computed
                // before PrepareForAnimator leases the mixer.
                BlendAnimation = animation;
                ValidInputs = animation.ValidInputs;
                ValidInputCount = ValidInputs.Length;
                HasValidInput = ValidInputCount > 0;

                InputInstances = Array.ConvertAll(ValidInputs, input => input.Animation.CreateInstance(graph, 0f, animator));

                m_param = animator.ParameterSet.GetOrAddParameterInstance(animation.Parameter);
                // This reads the parameter, so with FixParameterValueAtStart the value is latched
                // here, at construction, rather than on the first frame.
                BlendAnimation.ComputeCurrentBlendNodes(ValidInputs, GetEffectiveParameterValue(), animation.Mode, out m_currentBlendWeight, out m_currentBlendNodeIndex);
                UpdateSingleLoopDuration();
            }

            // [NR] - Used for Optimization
            public bool IsChannelRelevant(int i)
            {
                // True when the mixer reports port i's weight as effective.
                return m_mixerPlayable.IsInputWeightEffective(i);
            }

            public override Playable Playable => m_mixerPlayable;
            public override float SingleLoopDuration => m_singleLoopDuration;

            private void UpdateSingleLoopDuration()
            {
                m_singleLoopDuration = 0f;
                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_singleLoopDuration += InputInstances[i].SingleLoopDuration;
                }
                m_singleLoopDuration /= ValidInputCount;
            }

            /// <summary>
            /// Writes the port weight and always returns true.
            /// </summary>
            public bool SetChannel(int i, float weight)
            {
                m_mixerPlayable.SetInputWeight(i, weight);
                return true;
            }

            public override void ShiftTime(float deltaTime)
            {
                Time += deltaTime;
            }

            public float GetInputWeight(int index)
            {
                return (float)m_mixerPlayable.GetInputWeight(index);
            }


            // [NR] - Allocation related change: mixers are leased from a shared pool.
            private void LeaseOrCreateMixerPlayable(MoonAnimator animator)
            {
                // The key carries m_currentBlendNodeIndex; ReturnOrDestroyMixerPlayable uses the
                // same index, so the mixer returns to the list it came from.
                MoonAnimator.AnimationMixerPool.TryLease((animator.Definition, m_currentBlendNodeIndex, PlayableGraph), out m_mixerPlayable);

                if (!m_mixerPlayable.IsValid())
                {
                    // LeaseOrCreate is only the fallback when the plain lease returned an invalid
                    // playable.
                    m_mixerPlayable = m_mixerPlayable.LeaseOrCreate(animator.Definition, m_currentBlendNodeIndex, PlayableGraph);
                }
                // A created mixer has no ports and a pooled one keeps its old count.
                m_mixerPlayable.SetInputCount(ValidInputCount);
            }

            /// <summary>
            /// Returns the mixer under its lease key, destroys it when the pool refuses, and then
            /// overwrites the field with Reset's result so this instance stops using the handle it
            /// gave away.
            /// </summary>
            private void ReturnOrDestroyMixerPlayable(MoonAnimator animator)
            {
                if (m_mixerPlayable.IsValid())
                {
                    if (!MoonAnimator.AnimationMixerPool.TryReturn((animator.Definition, m_currentBlendNodeIndex, PlayableGraph), m_mixerPlayable))
                    {
                        m_mixerPlayable.Destroy();
                    }
                }

                m_mixerPlayable = m_mixerPlayable.Reset();
            }

            /// <summary>
            /// Only unbinds the children. The mixer was already handed back in OnDestroy, which
            /// DestroyAnimationInstance runs first.
            /// </summary>
            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);

                for (var i = 0; i < ValidInputCount; i++)
                {
                    InputInstances[i].Animator = null;
                }
            }

            /// <summary>
            /// Uses Animator for the pool key, so it must run before OnRetunedToPool clears it;
            /// DestroyAnimationInstance keeps that order. Children get OnDestroy here and are not
            /// released.
            /// </summary>
            public override void OnDestroy()
            {
                for (var i = 0; i < ValidInputCount; i++)
                {
                    InputInstances[i].OnDestroy();
                }

                ReturnOrDestroyMixerPlayable(Animator);
            }

            /// <summary>
            /// Leases or creates the mixer, binds each child to the animator and connects each
            /// child with a valid playable to the port of its own index; a child without one leaves
            /// its port empty.
            /// </summary>
            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);
                LeaseOrCreateMixerPlayable(animator);

                for (var i = 0; i < ValidInputCount; i++)
                {
                    InputInstances[i].Animator = animator;

                    if(InputInstances[i].Playable.IsValid())
                        m_mixerPlayable.ConnectInput(i, InputInstances[i].Playable, 0);
                }
            }

            public override void OnBlendOutStarted()
            {
                base.OnBlendOutStarted();
                // When the blend starts blending out, all children need to be notified as well.
                for (var i = 0; i < ValidInputCount; i++)
                {
                    InputInstances[i].OnBlendOutStarted();
                }
            }

            /// <summary>
            /// The steps run in order: routing, speeds and weights; then mixer evaluation at the
            /// effective value; then children. Inputs whose mixer weight is not effective are not
            /// prepared and get speed 0, which holds them still for this evaluation.
            /// UpdateInputSpeeds sets their speed again next frame.
            /// </summary>
            public override bool OnPrepare(float deltaTime)
            {
                if (!Update()) // [NR] - if the parameter the blend uses is controlled by player (e.g. animated blend's alpha)
                {
                    return false;
                }

                BlendAnimation.EvaluateMixer(m_mixerPlayable, GetEffectiveParameterValue(), true, deltaTime);

                for (var i = 0; i < ValidInputCount; i++)
                {
                    if (m_mixerPlayable.IsInputWeightEffective(i))
                        InputInstances[i].OnPrepare(deltaTime);
                    else
                    {
                        InputInstances[i].Speed = 0f;
                    }
                }

                // Diagnostic only. While blending out, a blend whose parameter name contains
                // "Collision" but neither "Damage" nor "Tilt" logs an error, and in the editor
                // Debug.Break pauses play mode.
                if (m_blendOutStarted)
                {
                    var paramName = GetParameterName();
                    if (paramName.Contains("Collision") && !paramName.Contains("Damage") && !paramName.Contains("Tilt"))
                    {
                        Debug.LogError("Collision blend is getting blended out!!!! " + UnityEngine.Time.time.ToString("R"));
                        if (UnityEngine.Application.isEditor)
                            UnityEngine.Debug.Break();
                    }
                }

                return true;
            }

            /// <summary>
            /// Each child is post-prepared with its effective mixer weight, so postprocess groups
            /// toggle per input, not by the blend's own weight.
            /// </summary>
            public override void OnPostPrepare(float weight)
            {
                HandleDisabledGroups(weight); 


                for (var i = 0; i < ValidInputCount; i++)
                {
                    InputInstances[i].OnPostPrepare(BlendAnimation.GetEffectiveInputWeight(m_mixerPlayable, i));
                }
            }

            public override void OnProcessEvents(float deltaTime)
            {
                // Routing is recomputed before events, because the active blend node may have
                // changed since OnPrepare.
                m_routing = BlendAnimation.Update(m_mixerPlayable, GetEffectiveParameterValue(), out var weightHasChanged);

                // HighestWeight hands events on to the most weighted input only.
                var highest = -1;
                // The strict greater-than keeps the lowest index on ties; for example, weights 0.5
                // and 0.5 pick input 0, and 0.7 with 0.3 also picks input 0.
                if (BlendAnimation.AnimationEventMode == BlendAnimationEventMode.HighestWeight)
                {
                    for (var i = 0; i < ValidInputCount; i++)
                    {
                        if (highest < 0 || BlendAnimation.GetEffectiveInputWeight(m_mixerPlayable, i) > BlendAnimation.GetEffectiveInputWeight(m_mixerPlayable, highest))
                        {
                            highest = i;
                        }
                    }
                }

                // Inputs at or under ZeroTolerance call ResetJumps on their input definition and
                // fire nothing. The HighestWeight filter runs after that, so a weighted but not
                // highest input is skipped without a reset.
                for (var i = 0; i < ValidInputCount; i++)
                {
                    var weight = BlendAnimation.GetEffectiveInputWeight(m_mixerPlayable, i);
                    if (weight <= Math.ZeroTolerance)
                    {
                        ValidInputs[i].ResetJumps();
                        continue;
                    }
                    if (highest >= 0 && i != highest)
                        continue;

                    // [NR] - Events are handled here (not in Prepare) to be executed in the right order. 
                    InputInstances[i].OnProcessEvents(deltaTime);
                }
            }

            // [NR] - Shared body of OnPrepare() so it can be used without duplicating code
            private bool Update()
            {
                // During blend-out with BlendOutParameterValue set, the parameter is pushed to
                // that value and routing, speeds and weights are not recomputed. During blend-out
                // without one, nothing changes. The method returns true either way.
                var oldValue = GetEffectiveParameterValue();

                if (m_blendOutStarted && BlendAnimation.BlendOutParameterValue.HasValue)
                {
                    m_param.SetValueIfNecessary(BlendAnimation.BlendOutParameterValue.Value);
                }
                else if(!m_blendOutStarted)
                {
                    // Routing must run before speeds and weights, since both read the routing that
                    // UpdateBlendingInfo has just refreshed.
                    m_param = Animator.ParameterSet.GetOrAddParameterInstance(BlendAnimation.Parameter);
                    // UpdateInputWeights reads the transition value of the routing stored here, so
                    // it must follow this call.
                    UpdateBlendingInfo();
                    UpdateInputSpeeds();
                    var changed = UpdateInputWeights();
                    // Keeps Duration and NormalizedTime in step with the children after their
                    // clips changed.
                    UpdateDuration(); // The duration must follow changes of the input clips

                }

                // [NR] - The update also runs when the parameter no longer changes, to satisfy blend-out
                return true;
            }

            public float GetEffectiveParameterValue()
            {
                // The Normalized flag picks between the parameter's normalized and raw value;
                // every lookup in this class goes through the same choice. With
                // FixParameterValueAtStart the value the blend started with is kept.
                var value = m_startParameterValue ?? (BlendAnimation.Normalized ? m_param.NormalizedValue : m_param.Value);
                // Example: a first read of 0.3 is latched, and later reads keep returning 0.3 even
                // after the parameter moves to 0.8.
                if (BlendAnimation.FixParameterValueAtStart)
                    m_startParameterValue = value;
                return value;
            }

            public string GetParameterName()
            {
                // Returns the name in bold followed by a space, or an empty string while unbound.
                return m_param != null ? ("<b>" + m_param.Parameter.Name + "</b> ") : "";
            }

            // [NR] - Updates bounds of each transition & updates interpolation progress for each transition
            private void UpdateBlendingInfo()
            {
                // Stores the routing tuple for this frame; only its transitionValue is read, by
                // UpdateInputWeights.
                var parameterValue = GetEffectiveParameterValue();
                m_routing = BlendAnimation.Update(m_mixerPlayable, parameterValue, out var weightHasChanged);
            }

            /// <summary>
            /// Refreshes m_singleLoopDuration, which Duration and NormalizedTime read.
            /// </summary>
            private void UpdateDuration()
            {
                UpdateSingleLoopDuration();

                var allInfinite = true; // infinite durations are not counted
                var max = 0.0f;

                foreach (var inputInstane in InputInstances)
                {
                    if (!inputInstane.IsCrossFading)
                    {
                        if (allInfinite == true)
                        {
                            if (Math.Abs(inputInstane.Duration - Math.MaxValue_Float) < Math.ZeroTolerance)
                            { max = Math.Max(max, inputInstane.SingleLoopDuration); }
                            else
                            {
                                allInfinite = false;
                                max = inputInstane.Duration;
                            }
                        }
                        else
                        {
                            if (Math.Abs(inputInstane.Duration - Math.MaxValue_Float) >= Math.ZeroTolerance)
                            {
                                max = Math.Max(max, inputInstane.Duration);
                            }
                        }
                    }

                }
            }

            private void UpdateInputSpeeds()
            {
                // Fills temp_weights with the mixer's effective port weights and their sum; the
                // dynamic branch divides by that sum.
                m_mixerPlayable.GetEffectiveWeights(BlendAnimation.temp_weights, out var weightSum);

                var paramValue = BlendAnimation.Normalized ? m_param.NormalizedValue : m_param.Value;

                // With DynamicSpeed and a positive value, each input plays at the speed chosen for
                // the value, and the parameter's ValueSpeed becomes the weighted sum of weight
                // over speed. For example, weights 0.5 and 0.5 at speeds 1 and 2 give 0.5 + 0.25 =
                // 0.75.
                if (BlendAnimation.DynamicSpeed && paramValue > 0)
                {
                    var totalSpeed = 0.0f;

                    for (var i = 0; i < ValidInputCount; i++)
                    {
                        var input = ValidInputs[i];
                        var weight = BlendAnimation.temp_weights[i] / weightSum;

                        var inputIndex = input.GetSpeedIndex(paramValue);
                        var speed = BlendAnimation.Speeds[inputIndex];
                        InputInstances[i].Speed = speed;

                        // [NR] - If weight is 0 the input instance may be null, so its properties can't be accessed
                        if (weight > 0.0f && InputInstances[i].Speed > 0.0f)
                            totalSpeed += weight / InputInstances[i].Speed;
                    }

                    m_param.ValueSpeed = totalSpeed;
                }
                else
                {
                    // Otherwise every input plays at the speed at its EvenSpeedIndex, whatever the
                    // parameter value.
                    for (var i = 0; i < ValidInputCount; i++)
                    {
                        var input = ValidInputs[i];
                        var speed = BlendAnimation.Speeds[input.EvenSpeedIndex];
                        InputInstances[i].Speed = speed;
                    }
                }
            }

            private bool UpdateInputWeights()
            {
                // Weights and biases come from the transition value of the routing
                // UpdateBlendingInfo just stored.
                BlendAnimation.GetWeightsAndBiases(m_routing.transitionValue, out var tempBaises, out var tempWeights);


                // They are written into the mixer only when the asset's Duration is positive, and
                // the result tells whether that happened.
                if (BlendAnimation.Duration > 0)
                {
                    BlendAnimation.SetWeightsAndBiases(m_mixerPlayable, ValidInputs, tempWeights, tempBaises, InputInstances);
                    return true;
                }

                return false;
            }

            public override float Speed
            {
                get => (float)m_mixerPlayable.GetSpeed();
                set => m_mixerPlayable.SetSpeed(value);
            }

            public override float Duration => m_singleLoopDuration;

            public override float Time
            {
                get => (float)m_mixerPlayable.GetTime();
                set => m_mixerPlayable.SetTime(value);
            }

            public override float NormalizedTime
            {
                // Unclamped, unlike a clip: with Duration 2 and time 3 it reads 1.5; a
                // non-positive Duration reads 0.
                get => Duration > 0f ? Time / Duration : 0f;
                set => Time = value * Duration;
            }
        }

        /// <summary>
        /// Plays every valid input at once on an AnimationLayerMixerPlayable. Each input has a
        /// fixed weight, layer index and additive flag taken from the asset. The layer mixer is
        /// created in each PrepareForAnimator and destroyed on pool return, and inputs are prepared
        /// whatever their weight.
        /// </summary>
        public class LayeredInstance : AnimationInstance
        {
            private LayeredAnimation m_layeredAnimation;
            private AnimationLayerMixerPlayable m_layerMixerPlayable;
            private AnimationInstance[] m_inputInstances;
            private LayeredAnimation.Input[] m_validInputs;

            /// <summary>
            /// Creates an instance for each valid input; each one becomes a layer of the mixer.
            /// </summary>
            public LayeredInstance(LayeredAnimation animation, PlayableGraph graph, MoonAnimator animator) : base(animation, graph)
            {
                // Children are created at start time 0 in the same graph, one per valid input;
                // layer i of the mixer plays child i.
                m_layeredAnimation = animation;
                m_validInputs = animation.ValidInputs;

                m_inputInstances = Array.ConvertAll(m_validInputs, input => input.Animation.CreateInstance(graph, 0f, animator));
            }

            public bool HasValidInput => m_validInputs.Length > 0;
            public int ValidInputCount => m_validInputs.Length;
            public AnimationInstance[] InputInstances => m_inputInstances;

            public override Playable Playable => m_layerMixerPlayable;

            /// <summary>
            /// The children are only unbound here; the layer mixer is destroyed rather than pooled.
            /// </summary>
            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);

                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].Animator = null;
                }

                m_layerMixerPlayable.Destroy();
            }

            public override float Speed
            {
                get => (float)m_layerMixerPlayable.GetSpeed();
                set => m_layerMixerPlayable.SetSpeed(value);
            }

            public override float Duration => SingleLoopDuration;

            public override float Time
            {
                get => (float)m_layerMixerPlayable.GetTime();
                set => m_layerMixerPlayable.SetTime(value);
            }

            public override float NormalizedTime
            {
                get => Duration > 0f ? Time / Duration : 0f;
                set => Time = value * Duration;
            }

            /// <summary>
            /// Mean of the children's single-loop durations, recomputed on every read.
            /// </summary>
            public override float SingleLoopDuration
            {
                get
                {
                    var singleLoopDuration = 0f;
                    for (var i = 0; i < ValidInputCount; i++)
                    {
                        singleLoopDuration += InputInstances[i].SingleLoopDuration;
                    }
                    return singleLoopDuration / ValidInputCount;
                }
            }

            public override AnimationInstanceType Type => AnimationInstanceType.Layered;

            public override void ShiftTime(float deltaTime)
            {
                Time += deltaTime;
            }

            public float GetInputWeight(int index)
            {
                return m_layerMixerPlayable.GetInputWeight(index);
            }

            /// <summary>
            /// Unlike the blend kinds, the children are also handed back through Release after
            /// being destroyed. Release is a no-op for a child whose Animator is already null.
            /// </summary>
            public override void OnDestroy()
            {
                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].OnDestroy();
                }

                // the pieces of the layered instance inputs are released here
                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].Release();
                }
            }

            /// <summary>
            /// Builds a new layer mixer with a port per valid input. Each child is connected at
            /// weight 0 and then given the weight, layer index and additive flag of its input
            /// definition, and SetLayers applies the asset's layer definitions last.
            /// </summary>
            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);

                m_layerMixerPlayable = AnimationLayerMixerPlayable.Create(PlayableGraph);
                m_layerMixerPlayable.SetInputCount(ValidInputCount);

                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].Animator = animator;
                    m_layerMixerPlayable.ConnectInput(i, m_inputInstances[i].Playable, 0, 0.0f);
                    m_layerMixerPlayable.SetInputWeight(i, m_validInputs[i].weight);
                    m_layerMixerPlayable.SetLayerIndex(i, m_validInputs[i].layerIndex);
                    m_layerMixerPlayable.SetLayerAdditive((uint)i, m_validInputs[i].usePoseDifferenceAsAdditive);
                }

                m_layerMixerPlayable.SetLayers(m_layeredAnimation.layerDefinitions);
            }

            public override void OnBlendOutStarted()
            {
                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].OnBlendOutStarted();
                }
            }

            /// <summary>
            /// Every child is prepared whatever its weight; the NR comment in the loop gives the
            /// reason.
            /// </summary>
            public override bool OnPrepare(float deltaTime)
            {
                Update();

                for (var i = 0; i < ValidInputCount; i++)
                {
                    // [NR] - Inputs are prepared regardless of their weight, so that their indicated events are still called. 
                    m_inputInstances[i].OnPrepare(deltaTime);
                }

                return true;
            }

            /// <summary>
            /// Each child is post-prepared with its own layer weight, not the weight passed in.
            /// </summary>
            public override void OnPostPrepare(float weight)
            {
                Update();

                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].OnPostPrepare(m_layerMixerPlayable.GetInputWeight(i));
                }
            }

            public override void OnProcessEvents(float deltaTime)
            {
                Update();

                // [NR] - This is for the case that all the inputs are infinite
                var allInputsAreInfinite = AllInputsAreInfinite(); 

                for (var i = 0; i < ValidInputCount; i++)
                {
                    // An input at or under ZeroTolerance is skipped, unless every input is
                    // infinite, in which case all of them process events.
                    var weight = m_layerMixerPlayable.GetInputWeight(i);
                    if (weight <= Math.ZeroTolerance)
                    {
                        if (allInputsAreInfinite == false) continue;
                    }

                    m_inputInstances[i].OnProcessEvents(deltaTime);
                }
            }

            private void Update()
            {

            }

            // [NR] - Identifies if the layered blend should generate a const pose when all its inputs are infinite
            private bool AllInputsAreInfinite()
            {
                // An input counts as infinite when its Duration is within ZeroTolerance of
                // Math.MaxValue_Float; with no inputs the result is true.
                for (var i = 0; i < ValidInputCount; i++)
                {
                    if (Math.Abs(m_inputInstances[i].Duration - Math.MaxValue_Float)
                        >= Math.ZeroTolerance) return false;
                }

                return true;
            }

            private void UpdateDuration()
            {
                var allInfinite = true; // infinite durations are not counted
                var max = 0.0f;

                foreach (var inputInstane in InputInstances)
                {
                    if (allInfinite == true)
                    {
                        if (Math.Abs(inputInstane.Duration - Math.MaxValue_Float) < Math.ZeroTolerance)
                        {
                            max = Math.Max(max, inputInstane.SingleLoopDuration);
                        }
                        else
                        {
                            allInfinite = false;
                            max = inputInstane.Duration;
                        }
                    }
                    else
                    {
                        if (Math.Abs(inputInstane.Duration - Math.MaxValue_Float) >= Math.ZeroTolerance)
                        {
                            max = Math.Max(max, inputInstane.Duration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two-parameter blend. Every valid input gets a child instance, but mixer ports play only
        /// the currently weighted subset, capped at BlendAnimationManager.MaxTransitionsPerBlend.
        /// Each OnPrepare, OnPostPrepare and OnProcessEvents calls Update first, which reads
        /// parameters, updates the asset, remaps ports and sets speeds and weights.
        /// </summary>
        public class Blend2DInstance : AnimationInstance
        {
            private BlendAnimation2D m_blendAnimation;
            private AnimationMixerPlayable m_mixerPlayable;
            private AnimationInstance[] m_inputInstances;
            /// <summary>
            /// Port i plays input m_currentBlendNodeIndices[i] for i below m_activeBlendNodesCount;
            /// later entries are stale.
            /// </summary>
            private int[] m_currentBlendNodeIndices;
            private float[] m_currentBlendWeights;
            /// <summary>
            /// Number of ports in use; UpdateBlendingInfo keeps it at least 1.
            /// </summary>
            private int m_activeBlendNodesCount;
            private BlendAnimation2D.Input[] m_validInputs;

            /// <summary>
            /// Creates an instance for each valid input, binds the blend's parameters to the
            /// animator's set and picks the inputs the mixer starts with for their current values.
            /// </summary>
            public Blend2DInstance(BlendAnimation2D animation, PlayableGraph graph, MoonAnimator animator) : base(animation, graph)
            {
                // Children are created at start time 0. The asset's parameters are collected into
                // the animator's set before its Update reads them, and the port map is computed
                // while the mixer does not exist yet, so no port is connected here.
                m_blendAnimation = animation;
                m_validInputs = animation.ValidInputs;

                m_inputInstances = Array.ConvertAll(m_validInputs, input => input.Animation.CreateInstance(graph, 0f, animator));

                m_currentBlendNodeIndices = new int[m_validInputs.Length];
                m_currentBlendWeights = new float[m_currentBlendNodeIndices.Length];

                animation.CollectParameters(animator.ParameterSet);
                animation.Update(m_mixerPlayable);
                UpdateBlendingInfo();
            }

            public bool HasValidInput => m_validInputs.Length > 0;
            public int ValidInputCount => m_validInputs.Length;
            public AnimationInstance[] InputInstances => m_inputInstances;

            public override Playable Playable => m_mixerPlayable;

            public override float Speed
            {
                get => (float)m_mixerPlayable.GetSpeed();
                set => m_mixerPlayable.SetSpeed(value);
            }

            public override float Duration => SingleLoopDuration;

            public override float Time
            {
                get => (float)m_mixerPlayable.GetTime();
                set => m_mixerPlayable.SetTime(value);
            }

            public override float NormalizedTime
            {
                get => Duration > 0f ? Time / Duration : 0f;
                set => Time = value * Duration;
            }

            public override float SingleLoopDuration
            {
                get
                {
                    var singleLoopDuration = 0f;
                    for (var i = 0; i < ValidInputCount; i++)
                    {
                        singleLoopDuration += m_inputInstances[i].SingleLoopDuration;
                    }
                    // With no inputs this returns 0.
                    return ValidInputCount > 0 ? singleLoopDuration / ValidInputCount : 0f;
                }
            }

            public override void ShiftTime(float deltaTime)
            {
                Time += deltaTime;
            }

            public override AnimationInstanceType Type => AnimationInstanceType.Blend2D;

            public float GetInputWeight(int index)
            {
                return (float)m_mixerPlayable.GetInputWeight(index);
            }

            public override void OnDestroy()
            {
                for (var i = 0; i < ValidInputCount; i++)
                {
                    m_inputInstances[i].OnDestroy();
                }
            }

            /// <summary>
            /// The mixer is created only when missing, with a port per valid input rather than per
            /// active one. Only the currently mapped inputs are bound to the animator and
            /// connected.
            /// </summary>
            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);

                if (m_mixerPlayable.IsValid() == false)
                {
                    m_mixerPlayable = AnimationMixerPlayable.Create(PlayableGraph);
                    m_mixerPlayable.SetInputCount(ValidInputCount);
                }


                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    var j = m_currentBlendNodeIndices[i];
                    m_inputInstances[j].Animator = animator;
                    m_mixerPlayable.ConnectInput(i, m_inputInstances[j].Playable, 0);
                }
            }

            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);

                // Destroyed, not pooled, so the next PrepareForAnimator creates a new one.
                m_mixerPlayable.Destroy();
            }

            public override void OnReset()
            {
            }

            public override void OnBlendOutStarted()
            {
                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    m_inputInstances[m_currentBlendNodeIndices[i]].OnBlendOutStarted();
                }
            }

            /// <summary>
            /// Inputs whose port weight is at or under ZeroTolerance get OnReset and speed 0
            /// instead of being prepared.
            /// </summary>
            public override bool OnPrepare(float deltaTime)
            {
                Update();

                // The asset writes its mixer weights after Update has remapped the ports and set
                // the speeds.
                m_blendAnimation.EvaluateMixer(m_mixerPlayable);

                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    var j = m_currentBlendNodeIndices[i];
                    var weight = (float)m_mixerPlayable.GetInputWeight(i);
                    if (weight > Math.ZeroTolerance)
                    {
                        m_inputInstances[j].OnPrepare(deltaTime);
                    }
                    else
                    {
                        m_inputInstances[j].OnReset();
                        m_inputInstances[j].Speed = 0f;
                    }
                }



                return true;
            }

            public override void OnPostPrepare(float weight)
            {
                Update();

                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    var j = m_currentBlendNodeIndices[i];
                    m_inputInstances[j].OnPostPrepare((float)m_mixerPlayable.GetInputWeight(i));

                }
            }

            /// <summary>
            /// Unlike BlendInstance, the highest-weight search compares port weights directly, and
            /// ties keep the lowest port.
            /// </summary>
            public override void OnProcessEvents(float deltaTime)
            {
                Update();

                // HighestWeight hands events on to the most weighted input only.
                var highest = -1;
                if (m_blendAnimation.AnimationEventMode == BlendAnimationEventMode.HighestWeight)
                {
                    for (var i = 0; i < m_activeBlendNodesCount; i++)
                    {
                        if (highest < 0 || m_mixerPlayable.GetInputWeight(i) > m_mixerPlayable.GetInputWeight(highest))
                        {
                            highest = i;
                        }
                    }
                }

                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    var j = m_currentBlendNodeIndices[i];

                    var weight = (float)m_mixerPlayable.GetInputWeight(i);
                    if (weight <= Math.ZeroTolerance || (highest >= 0 && i != highest))
                    {
                        continue;
                    }

                    m_inputInstances[j].OnProcessEvents(deltaTime);
                }
            }

            private void Update()
            {
                // The asset reads the parameters of the set it last collected them into.
                m_blendAnimation.CollectParameters(Animator.ParameterSet);
                // The asset's Update runs before the port map is rebuilt, since the map reads the
                // effective input weights it produces.
                m_blendAnimation.Update(m_mixerPlayable);
                UpdateBlendingInfo();
                UpdateInputSpeeds();
                UpdateInputWeights();
            }

            /// <summary>
            /// Collects the inputs whose effective weight is above ZeroTolerance, in index order,
            /// stopping at MaxTransitionsPerBlend. If none qualifies, input 0 is used alone. For
            /// example, weights 0, 0.6, 0 and 0.4 map ports 0 and 1 to inputs 1 and 3.
            /// </summary>
            private void UpdateBlendingInfo()
            {
                var activeInputsCountPrev = m_activeBlendNodesCount;
                m_activeBlendNodesCount = 0;

                for (var i = 0; i < ValidInputCount; i++)
                {
                    if (m_blendAnimation.GetEffectiveInputWeight(m_mixerPlayable, i) <= Math.ZeroTolerance)
                        continue;
                    m_currentBlendNodeIndices[m_activeBlendNodesCount++] = i;
                    if (m_activeBlendNodesCount == BlendAnimationManager.MaxTransitionsPerBlend)
                        break;
                }

                if (m_activeBlendNodesCount == 0)
                {
                    m_currentBlendNodeIndices[0] = 0;
                    m_activeBlendNodesCount = 1;
                }

                // When the map changed, the ports are connected anew to the inputs they map to.
                // The mixer is not there yet while the instance is being built.
                if (!m_mixerPlayable.IsValid())
                    return;

                // Any port whose connected playable differs from its mapped input counts as a
                // change.
                var mapChanged = false;
                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    mapChanged |= !m_mixerPlayable.GetInput(i).Equals(m_inputInstances[m_currentBlendNodeIndices[i]].Playable);
                }

                if (!mapChanged)
                    return;

                // Every port is disconnected, including those past the active count, and then only
                // the active ports are reconnected, so unused ports stay empty.
                for (var i = 0; i < m_mixerPlayable.GetInputCount(); i++)
                {
                    m_mixerPlayable.DisconnectInput(i);
                }

                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    m_mixerPlayable.ConnectInput(i, m_inputInstances[m_currentBlendNodeIndices[i]].Playable, 0);
                }

            }

            private void UpdateDuration()
            {
                var max = 0.0f;

                for (var i = 0; i < ValidInputCount; i++)
                {
                    if (m_blendAnimation.Inputs[i].UseInSpeed == false)
                        continue;

                    var k = m_inputInstances[i];
                    if (k.IsCrossFading)
                        continue;

                    max = Math.Max(max, k.Duration);

                }

            }

            private void UpdateInputSpeeds()
            {
                // Only clip children get the speed at their input's EvenSpeedIndex; composite
                // children keep their own speeds.
                for (var k = 0; k < m_activeBlendNodesCount; k++)
                {
                    var ii = m_currentBlendNodeIndices[k];

                    var inputInstane = m_inputInstances[ii];
                    if (inputInstane is ClipInstance)
                    {
                        inputInstane.Speed = m_blendAnimation.Speeds[m_validInputs[ii].EvenSpeedIndex];
                    }
                }
            }

            private void UpdateInputWeights()
            {

                // The shared temp_weights array is resized to the active count before Param_1
                // fills it.
                if (m_blendAnimation.temp_weights.Length != m_activeBlendNodesCount)
                    m_blendAnimation.temp_weights = new float[m_activeBlendNodesCount];

                m_blendAnimation.Param_1.GetWeights(m_activeBlendNodesCount, m_blendAnimation.temp_weights);
                m_mixerPlayable.GetEffectiveWeights(BlendAnimation.temp_weights, out var sum);

                // With a second parameter, the two weight sets are multiplied element by element
                // and renormalized to sum 1. For example, 0.6 and 0.4 times 0.5 and 1.0 give 0.3
                // and 0.4, sum 0.7, then about 0.43 and 0.57. A zero sum is left unnormalized.
                if (m_blendAnimation.Param_2 != null)
                {
                    var tempWeights2 = m_blendAnimation.Param_2.GetWeights(m_activeBlendNodesCount);
                    var normalizeFactor = 0.0f;

                    for (var i = 0; i < tempWeights2.Length; i++)
                    {
                        // the weights of both parameters are combined here
                        m_blendAnimation.temp_weights[i] *= tempWeights2[i];
                        normalizeFactor += m_blendAnimation.temp_weights[i];
                    }
                    if (normalizeFactor != 0f)
                    {
                        normalizeFactor = 1.0f / normalizeFactor;
                        for (var i = 0; i < tempWeights2.Length; i++)
                        {
                            m_blendAnimation.temp_weights[i] *= normalizeFactor;
                        }
                    }
                }

                // Weights go to ports by position, so weight i drives the input mapped to port i.
                for (var i = 0; i < m_activeBlendNodesCount; i++)
                {
                    m_mixerPlayable.SetInputWeight(i, m_blendAnimation.temp_weights[i]);
                }
            }
        }


        /// <summary>
        /// Plays every valid input on its own port of a layer mixer, weighted directly from the
        /// asset's input weights or from its modifier, with no routing. The asset is given the
        /// mixer in PrepareForAnimator. Each frame step calls Update first.
        /// </summary>
        public class DirectBlendInstance : AnimationInstance
        {
            private DirectBlendAnimation m_blendAnimation;
            private AnimationLayerMixerPlayable m_mixerPlayable;
            private AnimationInstance[] m_inputInstances;
            private int m_validInputCount;

            /// <summary>
            /// Creates an instance for each valid input and binds the inputs' weight parameters to
            /// the animator's set.
            /// </summary>
            public DirectBlendInstance(DirectBlendAnimation animation, PlayableGraph graph, MoonAnimator animator) : base(animation, graph)
            {
                // The first ValidInputCount entries of the asset's inputs are instantiated at
                // start time 0, and the asset's parameters are collected into the animator's set.
                m_blendAnimation = animation;
                m_validInputCount = animation.ValidInputCount;

                m_inputInstances = new AnimationInstance[m_validInputCount];
                for (var i = 0; i < m_validInputCount; i++)
                {
                    m_inputInstances[i] = animation.inputs[i].Animation.CreateInstance(graph, 0f, animator);
                }

                animation.CollectParameters(animator.ParameterSet);
            }

            public bool HasValidInput => m_validInputCount > 0;
            public int ValidInputCount => m_validInputCount;
            public AnimationInstance[] InputInstances => m_inputInstances;
            public override Playable Playable => m_mixerPlayable;

            public override float Speed
            {
                get => (float)m_mixerPlayable.GetSpeed();
                set => m_mixerPlayable.SetSpeed(value);
            }

            /// <summary>
            /// Taken from the asset, so it follows whatever the asset's Duration holds.
            /// </summary>
            public override float Duration => m_blendAnimation.Duration;

            public override float Time
            {
                get => (float)m_mixerPlayable.GetTime();
                set => m_mixerPlayable.SetTime(value);
            }

            public override float NormalizedTime
            {
                get => Duration > 0f ? Time / Duration : 0f;
                set => Time = value * Duration;
            }

            public override float SingleLoopDuration
            {
                get
                {
                    var singleLoopDuration = 0f;
                    for (var i = 0; i < m_validInputCount; i++)
                    {
                        singleLoopDuration += m_inputInstances[i].SingleLoopDuration;
                    }
                    return m_validInputCount > 0 ? singleLoopDuration / m_validInputCount : 0f;
                }
            }

            public override AnimationInstanceType Type => AnimationInstanceType.DirectBlend;

            public override void ShiftTime(float deltaTime)
            {
                Time += deltaTime;
            }

            public float GetInputWeight(int index)
            {
                return (float)m_mixerPlayable.GetInputWeight(index);
            }

            public override void OnDestroy()
            {
                for (var i = 0; i < m_validInputCount; i++)
                {
                    m_inputInstances[i].OnDestroy();
                }
            }

            /// <summary>
            /// A new layer mixer is created on each call, and every child is connected at weight 0
            /// before the asset's DoPrepareForAnimator sets it up.
            /// </summary>
            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);

                m_mixerPlayable = AnimationLayerMixerPlayable.Create(PlayableGraph);
                m_mixerPlayable.SetInputCount(m_validInputCount);

                for (var i = 0; i < m_validInputCount; i++)
                {
                    m_inputInstances[i].Animator = animator;
                    m_mixerPlayable.ConnectInput(i, m_inputInstances[i].Playable, 0, 0.0f);
                }

                m_blendAnimation.DoPrepareForAnimator(m_mixerPlayable);
            }

            public override void OnBlendOutStarted()
            {
                for (var i = 0; i < m_validInputCount; i++)
                {
                    m_inputInstances[i].OnBlendOutStarted();
                }
            }

            /// <summary>
            /// Only inputs whose modified weight exceeds ZeroTolerance are prepared; the others
            /// keep their speed, unlike in BlendInstance.
            /// </summary>
            public override bool OnPrepare(float deltaTime)
            {
                Update();

                for (var i = 0; i < m_validInputCount; i++)
                {
                    var weight = m_blendAnimation._modifier.GetModifiedInputWeight(m_mixerPlayable, i);
                    if (weight > Math.ZeroTolerance)
                    {
                        m_inputInstances[i].OnPrepare(deltaTime);
                    }
                }

                return true;
            }

            public override void OnPostPrepare(float weight)
            {
                Update();

                for (var i = 0; i < m_validInputCount; i++)
                {
                    m_inputInstances[i].OnPostPrepare(m_blendAnimation._modifier.GetModifiedInputWeight(m_mixerPlayable, i));
                }
            }

            public override void OnProcessEvents(float deltaTime)
            {
                Update();

                for (var i = 0; i < m_validInputCount; i++)
                {
                    var weight = m_blendAnimation._modifier.GetModifiedInputWeight(m_mixerPlayable, i);
                    if (weight <= Math.ZeroTolerance)
                    {
                        continue;
                    }

                    m_inputInstances[i].OnProcessEvents(deltaTime);
                }
            }

            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);

                m_mixerPlayable.Destroy();
            }

            private void Update()
            {
                // The asset weights its inputs by the set it last collected its parameters into.
                m_blendAnimation.CollectParameters(Animator.ParameterSet);
                // Weights are written before UpdateDuration reads them back from the mixer.
                UpdateWeights();
                UpdateDuration();
            }

            /// <summary>
            /// Without a modifier, each port simply takes its input's Weight, in list order.
            /// </summary>
            private void UpdateWeights()
            {
                var modifier = m_blendAnimation._modifier;
                var inputs = m_blendAnimation.inputs;

                if (modifier == null)
                {
                    var i = 0;
                    foreach (var input in inputs)
                    {
                        m_mixerPlayable.SetInputWeight(i++, input.Weight);
                    }
                    return;
                }

                // Copied from the asset each frame; the exclusive path below also switches
                // normalize off locally.
                var normalizeWeights = m_blendAnimation.NormalizeWeights;
                var normalize = m_blendAnimation.Normalize;
                var exithiButWeDoNothingOnTheCurrentElement = m_blendAnimation.exithiButWeDoNothingOnTheCurrentElement;

                var maxInputWeight = 0f;
                var weightSum = 0f;

                // Non-null only for an ExclusiveModifier, which selects the fractional-position
                // path.
                var modifier2 = (modifier == null ? null : modifier as IAnimatorLayerModifierScalar) as DirectBlendAnimation.ExclusiveModifier;

                // An ExclusiveModifier with NormalizeWeights picks a fractional position along the
                // inputs that take part. Example: value 0.5 with 5 inputs gives limit 2.0, so lower
                // is index 2 and upper index 3, with fraction 0: index 2 gets the largest weight.
                if (normalizeWeights && modifier2 != null)
                {
                    // Turning normalize off means the rescaling at the end of this branch does not
                    // run, so the weights here are not rescaled.
                    normalize = false;
                    int i = 0;
                    // Inputs flagged ExcludeFromAutoWeightCalculation are skipped and do not
                    // advance i, so i ends as the number of inputs taking part.
                    foreach (var t in inputs) if (t.ExcludeFromAutoWeightCalculation == false)
                        {
                            var inputWeight = t.Weight;
                            maxInputWeight = Math.Max(maxInputWeight, inputWeight);

                            // Each taking part port first gets either its own weight or 0,
                            // depending on exithiButWeDoNothingOnTheCurrentElement, before the two
                            // chosen ports are overwritten.
                            m_mixerPlayable.SetInputWeight(i, exithiButWeDoNothingOnTheCurrentElement ? inputWeight : 0f);
                            weightSum += inputWeight;
                            ++i;
                        }
                    var limit = modifier2.Value * (i - 1);
                    // Example with a fraction: value 0.6 with 5 inputs gives limit 2.4. Index 2
                    // gets 0.6 of the largest weight and index 3 gets 0.4 of it.
                    var lower = Math.Lerp(0f, maxInputWeight, 1.0f - Math.Clamp(limit - Math.Floor(limit), 0f, 1f));
                    var upper = Math.Lerp(0f, maxInputWeight, Math.Clamp(limit - Math.Floor(limit), 0f, 1f));
                    // At value 1 with 5 inputs, limit is 4, so upper is 5 and out of range; only
                    // index 4 is set, with the full largest weight.
                    var upperInputIndex = Math.RoundToInt(Math.Floor(limit) + 1f);
                    var lowerInputIndex = upperInputIndex - 1;
                    if (lowerInputIndex >= 0 && lowerInputIndex < m_validInputCount)
                    {
                        m_mixerPlayable.SetInputWeight(lowerInputIndex, lower);
                        weightSum -= inputs[lowerInputIndex].Weight;
                        weightSum += lower;
                    }
                    if (upperInputIndex != lowerInputIndex && upperInputIndex >= 0 && upperInputIndex < m_validInputCount)
                    {
                        m_mixerPlayable.SetInputWeight(upperInputIndex, upper);
                        weightSum -= inputs[upperInputIndex].Weight;
                        weightSum += upper;
                    }
                    if (normalize && weightSum > 0)
                    {
                        var fact = 1f / weightSum;
                        for (var j = 0; j < m_validInputCount; ++j)
                        {
                            m_mixerPlayable.SetInputWeight(j, m_mixerPlayable.GetInputWeight(j) * fact);
                        }
                    }
                }
                else
                {
                    // Here the modifier is set, so each port takes GetModifiedInputWeight.
                    foreach (var input in inputs)
                    {
                        maxInputWeight = Math.Max(maxInputWeight, input.Weight);
                    }

                    for (var i = 0; i < m_validInputCount; ++i)
                    {
                        var weight = modifier == null
                            ? inputs[i].Weight
                            : modifier.GetModifiedInputWeight(m_mixerPlayable, i);
                        m_mixerPlayable.SetInputWeight(i, weight);
                        weightSum += weight;
                    }

                    // Normalizing scales the sum to the largest raw input weight. For example,
                    // modified weights 0.2 and 0.6 with a largest raw weight of 1 give a factor of
                    // 1.25, so 0.25 and 0.75.
                    if (normalize && weightSum > 0)
                    {
                        var fact = maxInputWeight / weightSum;
                        for (var i = 0; i < m_validInputCount; ++i)
                        {
                            m_mixerPlayable.SetInputWeight(i, m_mixerPlayable.GetInputWeight(i) * fact);
                        }
                    }
                }
            }

            private void UpdateDuration()
            {
                var durationTotalWeight = 0f;
                var durationTotal = 0f;

                for (var i = 0; i < m_validInputCount; i++)
                {
                    var w = (float)m_mixerPlayable.GetInputWeight(i);

                    if (Math.Abs(w) <= Math.ZeroTolerance)
                        continue;
                }

                if (durationTotalWeight > 0f)
                {
                    m_blendAnimation.Duration = durationTotal / durationTotalWeight;
                }

            }
        }


        public partial class SimpleCrossfadeInstance : AnimationInstance
        {
            /// <summary>
            /// Two-port crossfade: the source plays on port 0 and the target on port 1, and the
            /// weight moves linearly over the crossfade duration before the source is released.
            /// Time, speed, duration and normalized time follow the target. IsDone needs both the
            /// blend-out flag and a dropped source.
            /// </summary>
            private AnimationMixerPlayable m_mixerPlayable;
            private MoonAnimator.AnimationInstance m_source;
            private MoonAnimator.AnimationInstance m_target;
            private float m_currentTime;
            /// <summary>
            /// Taken from the CrossfadeAnimation's CrossfadeTimeOverride, or 0 without one. A
            /// duration of 0 drops the source on the first OnPrepare, since any accumulated time is
            /// at least 0.
            /// </summary>
            private float m_crossfadeDuration;

            public override MoonAnimator.AnimationInstance MainAnimationInstance => m_target;
            public override Playable Playable => m_mixerPlayable;
            public override bool IsDone => m_blendOutStarted && m_source == null;

            public readonly MoonAnimatorDefinition Definition;

            public override float Speed { get => m_target.Speed; set => m_target.Speed = value; }
            /// <summary>
            /// The crossfade time is added to the target's duration.
            /// </summary>
            public override float Duration => m_target.Duration + m_crossfadeDuration;
            public override float SingleLoopDuration => m_target.SingleLoopDuration;
            public override float Time { get => m_target.Time; set => m_target.Time = value; }
            public override float NormalizedTime { get => m_target.NormalizedTime; set => m_target.NormalizedTime = value; }

            private readonly CrossfadeAnimation m_animation;

            public AnimationInstance SourceAnimationInstance => m_source;
            public AnimationInstance TargetAnimationInstance => m_target;

            public SimpleCrossfadeInstance(IAnimation crossfade, PlayableGraph graph, MoonAnimator animator) : base(crossfade, graph)
            {
                var animation = (CrossfadeAnimation)crossfade;
                m_animation = animation;
                Definition = animator.Definition;
                m_source = animation.Source;
                m_target = animation.Target;
                // Source and target are existing instances from the layer; this node does not
                // create them, but it does release them.
                m_crossfadeDuration = animation.CrossfadeTimeOverride ?? 0f;
            }

            /// <summary>
            /// Moves the weight from the source port to the target port over the crossfade
            /// duration, then drops the source.
            /// </summary>
            private void HandleCrossfade(float deltaTime)
            {
                // Example: with duration 0.25 at time 0.1, the source weighs 0.6 and the target
                // 0.4. From time 0.25 on, the source is dropped and the target weighs 1.
                m_currentTime += deltaTime;

                if (m_source != null && m_currentTime >= m_crossfadeDuration)
                {
                    // The port is disconnected before Release, so the mixer no longer holds a
                    // playable that goes back to its pool.
                    m_mixerPlayable.DisconnectInput(0);
                    m_source.Release();
                    m_source = null;
                }

                var sourceWeight = m_source != null ? Mathf.Clamp01(SourceWeight) : 0f;
                m_mixerPlayable.SetInputWeight(0, sourceWeight);
                m_mixerPlayable.SetInputWeight(1, 1f - sourceWeight);
            }

            public float TargetWeight
            {
                get
                {
                    return Math.Max(
                        (m_currentTime - m_target.Duration) / m_crossfadeDuration,
                        0f);
                }
            }
            public float SourceWeight
            {
                get
                {
                    // Unclamped; it goes negative past the duration, and HandleCrossfade clamps
                    // it.
                    return 1f - (m_currentTime / m_crossfadeDuration);
                }
            }

            public override bool IsCrossFading => true;

            public override AnimationInstanceType Type => AnimationInstanceType.SimpleCrossfade;

            /// <summary>
            /// Both children are shifted, but the crossfade clock m_currentTime is not, so the fade
            /// keeps its pace.
            /// </summary>
            public override void ShiftTime(float deltaTime)
            {
                m_target.ShiftTime(deltaTime);
                m_source?.ShiftTime(deltaTime);
            }

            /// <summary>
            /// Ending depends on the target alone, whether or not the source is still fading.
            /// </summary>
            public override bool FinishedPlaying(float tolerance = 0.001f)
            {
                 return m_target.FinishedPlaying(tolerance);
            }

            /// <summary>
            /// The source may already be gone here if the fade completed, since HandleCrossfade
            /// released it then.
            /// </summary>
            public override void OnDestroy()
            {
                m_source?.OnDestroy();
                m_target.OnDestroy();
                // The children are handed back to the pool after being destroyed.
                m_source?.Release();
                m_target.Release();
            }

            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);

                // The playables are returned to the pool, so their children are reconnected here
                if (m_mixerPlayable.IsValid() == false)
                {
                    // The mixer comes from the pool under the definition, with no blend node
                    // index, and always gets two ports.
                    m_mixerPlayable = m_mixerPlayable.LeaseOrCreate(Definition, null, PlayableGraph);

                    m_mixerPlayable.SetInputCount(Animator == null ? 2 : 2);
                }

                // The source port is filled only while a source remains; the target always takes
                // port 1.
                if (m_source != null)
                {
                    m_source.Animator = animator;
                    m_mixerPlayable.ConnectInput(0, m_source.Playable, 0);
                }

                m_target.Animator = animator;
                m_mixerPlayable.ConnectInput(1, m_target.Playable, 0);
            }

            /// <summary>
            /// The mixer is returned or destroyed and the field reset, so the next
            /// PrepareForAnimator leases again.
            /// </summary>
            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);
                if (m_mixerPlayable.IsValid())
                {
                    m_mixerPlayable.TryReturnOrDestroy(PlayableGraph);
                    m_mixerPlayable = m_mixerPlayable.Reset();
                }
            }

            /// <summary>
            /// Blend-out is passed to the target only.
            /// </summary>
            public override void OnBlendOutStarted()
            {
                m_target.OnBlendOutStarted();
            }

            public override bool OnPrepare(float deltaTime)
            {

                // Writes the definition's transition into the shared CrossfadeAnimation.Instance
                // on every prepare.
                CrossfadeAnimation.Instance.Transition = Definition.Transition;

                // Weights are updated, and the source possibly released, before the children are
                // prepared, so a dropped source is not prepared this frame.
                HandleCrossfade(deltaTime);
                if (m_source != null)
                {
                    m_source.OnPrepare(deltaTime);
                }

                m_target.OnPrepare(deltaTime);
                return true;
            }

            public override void OnPostPrepare(float weight)
            {
                // The target gets the whole weight; the source is not post-prepared.
                m_target.OnPostPrepare(weight);

                HandleDisabledGroups(weight); 
            }

            public override void OnProcessEvents(float deltaTime)
            {
                // The source's events fire before the target's within the same frame.
                if (m_source != null)
                {
                    m_source.OnProcessEvents(deltaTime);
                }
                m_target.OnProcessEvents(deltaTime);
            }
        }

        public partial class AnimatedCrossfadeInstance : AnimationInstance
        {
            /// <summary>
            /// The states run in order: Source, then Transition after the in-duration, then
            /// TransitionToTarget once the transition nears its end, then Target after the
            /// out-duration. HandleCrossfade never enters SourceToTransition; it is handled
            /// alongside Source wherever it appears.
            /// </summary>
            private enum State
            {
                Source,
                SourceToTransition,
                Transition,
                TransitionToTarget,
                Target,
            }

            /// <summary>
            /// Three ports: 0 plays the source, 1 the transition animation and 2 the target.
            /// </summary>
            private AnimationMixerPlayable m_mixerPlayable;
            private State m_currentState;
            /// <summary>
            /// Time spent in the current state. It is reset on entering Transition and
            /// TransitionToTarget, and ShiftTime also advances it.
            /// </summary>
            private float m_currentStateTime;
            private float m_sourceAnimationTransitionTime;
            private float m_durationIn;
            private float m_durationOut;
            private float m_targetNormalizedTime;
            private readonly CrossfadeAnimation m_animation;

            public readonly MoonAnimatorDefinition Definition;

            public override bool IsCrossFading => true;
            public override AnimationInstance MainAnimationInstance => TargetAnimationInstance;
            public override Playable Playable => m_mixerPlayable;
            public override bool IsDone => m_currentState == State.Target;

            public override float Speed { get => TargetAnimationInstance.Speed; set => TargetAnimationInstance.Speed = value; }
            /// <summary>
            /// Sums the target's duration and both fade durations; the transition animation's own
            /// length is not counted.
            /// </summary>
            public override float Duration => TargetAnimationInstance.Duration + m_durationIn + m_durationOut;
            public override float SingleLoopDuration => TargetAnimationInstance.SingleLoopDuration;
            public override float Time { get => TargetAnimationInstance.Time; set => TargetAnimationInstance.Time = value; }
            public override float NormalizedTime { get => TargetAnimationInstance.NormalizedTime; set => TargetAnimationInstance.NormalizedTime = value; }
            public override bool FinishedPlaying(float tolerance = 0.001f)
            {
                return TargetAnimationInstance.FinishedPlaying() && m_currentState == State.Target;
            }

            public AnimationInstance SourceAnimationInstance { get; private set; }
            public AnimationInstance TransitionAnimationInstance { get; private set; }
            public AnimationInstance TargetAnimationInstance { get; private set; }

            public AnimatedCrossfadeInstance(IAnimation crossfade, PlayableGraph graph, MoonAnimator animator) : base(crossfade, graph)
            {
                var animation = (CrossfadeAnimation)crossfade;
                m_animation = animation;
                Definition = animator.Definition;
                SourceAnimationInstance = animation.Source;
                TargetAnimationInstance = animation.Target;
                // The transition instance is built by this node at time 0, so Create picks this
                // kind only when Transition is set.
                TransitionAnimationInstance = animation.Transition.TransitionAnimation.CreateInstance(graph, 0f, animator);
                m_durationIn = animation.Transition.CrossfadeFromSourceDuration;
                m_durationOut = animation.Transition.CrossfadeToTargetDuration;
                m_targetNormalizedTime = animation.Transition.TargetNormalizedStartTime;
                m_currentState = State.Source;
                // Positions the clips for the Source state. With an animated transition, the
                // transition's time goes to its duration plus TransitionEndOffsetTime. Otherwise
                // the target starts at its duration times TargetNormalizedStartTime; for example,
                // a 2-second target with 0.25 starts at 0.5.
                SetState(State.Source);
            }

            /// <summary>
            /// Steps the states: the source fades into the transition over the in-duration, the
            /// transition plays until the out-duration before its end, then fades into the target.
            /// </summary>
            private void HandleCrossfade(float deltaTime)
            {
                m_currentStateTime += deltaTime;

                switch (m_currentState)
                {
                    case State.Source:
                    case State.SourceToTransition:
                        // Leftover time is not carried over: reaching 0.21 on a 0.2 in-duration
                        // resets the clock to 0 and drops the 0.01.
                        if (m_currentStateTime >= m_durationIn)
                        {
                            m_currentState = State.Transition;
                            m_currentStateTime = 0f;
                        }
                        break;

                    case State.Transition:
                        // Uses the transition instance's own time, not the state clock. For
                        // example, a duration of 1.5 with an out-duration of 0.3 switches at 1.2.
                        if (TransitionAnimationInstance.Time >= TransitionAnimationInstance.Duration - m_durationOut)
                        {
                            m_currentState = State.TransitionToTarget;
                            m_currentStateTime = 0f;
                        }
                        break;

                    case State.TransitionToTarget:
                        // The clock is not reset on entering Target; it keeps growing, and no
                        // state reads it there.
                        if (m_currentStateTime >= m_durationOut)
                            m_currentState = State.Target;
                        break;
                }

                // The transition weight is scaled by one minus the source weight. Halfway through
                // the in-duration, the source weighs 0.5, the transition 0.5 and the target 0.
                // Halfway through TransitionToTarget, it is 0, 0.5 and 0.5.
                var sourceWeight = SourceAnimationInstance != null ? Mathf.Clamp01(SourceWeight) : 0f;
                var targetWeight = Mathf.Clamp01(TargetWeight);
                m_mixerPlayable.SetInputWeight(0, sourceWeight);
                m_mixerPlayable.SetInputWeight(1, Mathf.Clamp01(TransitionWeight) * (1f - sourceWeight));
                m_mixerPlayable.SetInputWeight(2, targetWeight);
            }

            public float TargetWeight
            {
                get
                {
                    // Outside play mode the target always weighs 1.
                    if (!UnityEngine.Application.isPlaying)
                        return 1.0f;

                    switch (m_currentState)
                    {
                        case State.Source:
                        case State.SourceToTransition:
                        case State.Transition:
                        {
                            // Before TransitionToTarget, a BlendInstance target whose
                            // BlendOutParameterValue equals its first input's LowerBound weighs 1;
                            // any other target weighs 0.
                            if (TargetAnimationInstance is BlendInstance)
                            {
                                var b = TargetAnimationInstance as BlendInstance;
                                return b.BlendAnimation.BlendOutParameterValue == b.BlendAnimation.Inputs[0].LowerBound ? 1.0f : 0.0f;
                            }
                            else return 0.0f;
                        }

                        // Rises linearly over the out-duration, mirroring TransitionWeight.
                        case State.TransitionToTarget: return m_currentStateTime / m_durationOut;
                        case State.Target: return 1.0f;
                        default: throw new ArgumentOutOfRangeException();
                    }
                }
            }
            public float TransitionWeight
            {
                get
                {
                    switch (m_currentState)
                    {
                        case State.Source:
                        case State.SourceToTransition:
                        case State.Transition: return 1.0f;
                        case State.TransitionToTarget: return 1.0f - m_currentStateTime / m_durationOut;
                        case State.Target: return 0.0f;
                        default: throw new ArgumentOutOfRangeException();
                    }
                }
            }
            public float SourceWeight
            {
                get
                {
                    switch (m_currentState)
                    {
                        // Falls linearly from 1 over the in-duration, and is 0 in every later
                        // state.
                        case State.Source: return 1.0f - m_currentStateTime / m_durationIn;
                        case State.SourceToTransition:
                        case State.Transition:
                        case State.TransitionToTarget: return 0.0f;
                        case State.Target: return 0.0f;
                        default: throw new ArgumentOutOfRangeException();
                    }
                }
            }

            public override AnimationInstanceType Type => AnimationInstanceType.AnimatedCrossfade;

            /// <summary>
            /// The source, the transition and the state clock advance, but the target is left where
            /// it is.
            /// </summary>
            public override void ShiftTime(float deltaTime)
            {
                SourceAnimationInstance?.ShiftTime(deltaTime);
                TransitionAnimationInstance?.ShiftTime(deltaTime);
                m_currentStateTime += deltaTime;
            }

            /// <summary>
            /// All three children are destroyed and then released, the transition included, since
            /// this node created it.
            /// </summary>
            public override void OnDestroy()
            {
                SourceAnimationInstance?.OnDestroy();
                TransitionAnimationInstance?.OnDestroy();
                TargetAnimationInstance?.OnDestroy();
                // the source, transition and target instances are released here
                SourceAnimationInstance?.Release();
                TransitionAnimationInstance?.Release();
                TargetAnimationInstance?.Release();
            }


            /// <summary>
            /// Source and SourceToTransition place the clips and reset the clock; Transition places
            /// them without a reset; the last two states do nothing.
            /// </summary>
            private void SetState(State state)
            {
                switch (state)
                {
                    case State.Source:

                        // From Source directly to Transition without a transition animation
                        if (TransitionAnimationInstance != null && m_animation.Transition.IsAnimatedTransitonRequired())
                            TransitionAnimationInstance.Time = TransitionAnimationInstance.Duration + m_animation.Transition.TransitionEndOffsetTime;
                        else
                            TargetAnimationInstance.Time = TargetAnimationInstance.Duration * m_targetNormalizedTime;

                        m_currentStateTime = 0f;
                        break;

                    case State.SourceToTransition:
                        if (TransitionAnimationInstance != null && m_animation.Transition.IsAnimatedTransitonRequired())
                            TransitionAnimationInstance.Time = TransitionAnimationInstance.Duration + m_animation.Transition.TransitionEndOffsetTime;
                        else
                            TargetAnimationInstance.Time = TargetAnimationInstance.Duration * m_targetNormalizedTime;

                        m_currentStateTime = 0f;
                        break;

                    case State.Transition:
                        if (TransitionAnimationInstance != null && m_animation.Transition.IsAnimatedTransitonRequired())
                            TransitionAnimationInstance.Time = TransitionAnimationInstance.Duration + m_animation.Transition.TransitionEndOffsetTime;
                        else
                            TargetAnimationInstance.Time = TargetAnimationInstance.Duration * m_targetNormalizedTime;

                        break;

                    case State.TransitionToTarget:
                        break;

                    case State.Target:
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(state), state, null);
                }
            }

            public override void PrepareForAnimator(MoonAnimator animator)
            {
                base.PrepareForAnimator(animator);

                // The playables are returned to the pool, so their children are reconnected here
                if (m_mixerPlayable.IsValid() == false)
                {
                    // The mixer is leased under the definition with no blend node index and always
                    // gets three ports.
                    m_mixerPlayable = m_mixerPlayable.LeaseOrCreate(Definition, null, PlayableGraph);
                    m_mixerPlayable.SetInputCount(Animator == null ? 3 : 3);
                }

                // The connection weights depend on the state. In the Source states the source is
                // connected at 1. In the Transition states it is connected at 0. In Target, the
                // source and transition are connected at 0. HandleCrossfade overwrites all port
                // weights on the next prepare.
                if (m_currentState == State.Source || m_currentState == State.SourceToTransition)
                {
                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(0, SourceAnimationInstance.Playable, 0, 1);
                    }

                    if (TransitionAnimationInstance != null)
                    {
                        TransitionAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(1, TransitionAnimationInstance.Playable, 0);
                    }

                    TargetAnimationInstance.Animator = animator;
                    m_mixerPlayable.ConnectInput(2, TargetAnimationInstance.Playable, 0);
                }
                else if (m_currentState == State.Transition || m_currentState == State.TransitionToTarget)
                {
                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(0, SourceAnimationInstance.Playable, 0, 0);
                    }

                    if (TransitionAnimationInstance != null)
                    {
                        TransitionAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(1, TransitionAnimationInstance.Playable, 0);
                    }

                    TargetAnimationInstance.Animator = animator;
                    m_mixerPlayable.ConnectInput(2, TargetAnimationInstance.Playable, 0);
                }
                else
                {
                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(0, SourceAnimationInstance.Playable, 0, 0f);
                    }

                    if (TransitionAnimationInstance != null)
                    {
                        TransitionAnimationInstance.Animator = animator;
                        m_mixerPlayable.ConnectInput(1, TransitionAnimationInstance.Playable, 0, 0f);
                    }

                    TargetAnimationInstance.Animator = animator;
                    m_mixerPlayable.ConnectInput(2, TargetAnimationInstance.Playable, 0);
                }
            }

            public override void OnRetunedToPool(MoonAnimator animator)
            {
                base.OnRetunedToPool(animator);

                if (m_mixerPlayable.IsValid())
                {
                    m_mixerPlayable.TryReturnOrDestroy(PlayableGraph);
                    m_mixerPlayable = m_mixerPlayable.Reset();
                }
            }

            public override void OnBlendOutStarted()
            {
                // Blend-out reaches the target only while fading into it; in every other state it
                // is ignored.
                if (m_currentState == State.TransitionToTarget)
                {
                    TargetAnimationInstance.OnBlendOutStarted();
                }
            }

            public override bool OnPrepare(float deltaTime)
            {
                // The state and weights advance first, then all three children are prepared every
                // frame whatever their weight.
                HandleCrossfade(deltaTime);

                if (SourceAnimationInstance != null)
                {
                    SourceAnimationInstance.OnPrepare(deltaTime);
                }

                if (TransitionAnimationInstance != null)
                {
                    TransitionAnimationInstance.OnPrepare(deltaTime);
                }

                if (TargetAnimationInstance != null)
                {
                    TargetAnimationInstance.OnPrepare(deltaTime);
                }
                return true;
            }

            public override void OnPostPrepare(float weight)
            {


                // Fixed weights by state rather than mixer weights, and the weight argument is
                // ignored. The Source states give source 1, transition 0 and target 0. The
                // Transition states give source 0, transition 1 and target 1. Target gives all
                // three 0. A BlendInstance target is post-prepared only when its
                // BlendOutParameterValue equals its first input's LowerBound.
                if (m_currentState == State.Source || m_currentState == State.SourceToTransition)
                {
                    TransitionAnimationInstance.OnPostPrepare(0);


                    if (TargetAnimationInstance is BlendInstance)
                    {
                        // OnPostPrepare should not be called for child blends or sub-clip animations that aren't needed

                        var b = TargetAnimationInstance as BlendInstance;


                        // for performance optimization 
                        if (b.BlendAnimation.BlendOutParameterValue == b.BlendAnimation.Inputs[0].LowerBound)
                        {
                            TargetAnimationInstance.OnPostPrepare(0);
                        }
                    }
                    else TargetAnimationInstance.OnPostPrepare(0);

                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.OnPostPrepare(1);
                    }
                }
                else if (m_currentState == State.Transition || m_currentState == State.TransitionToTarget)
                {
                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.OnPostPrepare(0);
                    }

                    if (TransitionAnimationInstance != null)
                    {
                        TransitionAnimationInstance.OnPostPrepare(1);
                    }

                    if (TargetAnimationInstance is BlendInstance)
                    {
                        // OnPostPrepare should not be called for child blends or sub-clip animations that aren't needed

                        var b = TargetAnimationInstance as BlendInstance;


                        // for performance optimization 
                        if (b.BlendAnimation.BlendOutParameterValue == b.BlendAnimation.Inputs[0].LowerBound)
                        {
                            TargetAnimationInstance.OnPostPrepare(1);
                        }
                    }
                    else TargetAnimationInstance.OnPostPrepare(1);
                }
                else
                {
                    if (SourceAnimationInstance != null)
                    {
                        SourceAnimationInstance.OnPostPrepare(0);
                    }

                    if (TransitionAnimationInstance != null)
                    {
                        TransitionAnimationInstance.OnPostPrepare(0);
                    }

                    if (TargetAnimationInstance is BlendInstance)
                    {
                        // OnPostPrepare should not be called for child blends or sub-clip animations that aren't needed

                        var b = TargetAnimationInstance as BlendInstance;

                        // for performance optimization 
                        if (b.BlendAnimation.BlendOutParameterValue == b.BlendAnimation.Inputs[0].LowerBound)
                        {
                            TargetAnimationInstance.OnPostPrepare(0);
                        }
                    }
                    else TargetAnimationInstance.OnPostPrepare(0);
                }
            }
        }

        /// <summary>
        /// One animation layer. It keeps its requests sorted by descending priority, with index 0
        /// as the winner. UpdateLayer drops requests that should not continue, and when the winner
        /// changes it builds a new tree for it, directly or as a crossfade from the current tree.
        /// It then steps the current tree every frame. UpdateWeight fades additional layers in and
        /// out.
        /// </summary>
        public class Layer
        {
            /// <summary>
            /// After every change this equals m_currentAnimationInstance; Play seeds it from the
            /// current instance when empty.
            /// </summary>
            private AnimationInstance m_transitionTargetAnimationInstance;
            private AnimationInstance m_currentAnimationInstance;
            /// <summary>
            /// The animation, possibly a CrossfadeAnimation, last instantiated; UpdateLayer
            /// compares it with the next choice to detect a change.
            /// </summary>
            private IAnimation m_transitionTargetAnimation;
            private IAnimation m_currentAnimation;
            /// <summary>
            /// The winner at the last change; comparing it by reference with m_activeAnimations[0]
            /// tells UpdateLayer whether the winner changed.
            /// </summary>
            private ActiveAnimation m_currentActiveAnimation;

            /// <summary>
            /// Sorted by descending priority. Public Play accepts only requests at or above the
            /// head's priority, so a higher one clears the list and an equal one is queued behind
            /// existing equals.
            /// </summary>
            private readonly List<ActiveAnimation> m_activeAnimations = new List<ActiveAnimation>();

            /// <summary>
            /// Scratch list so removals finish before StopAnimation callbacks run.
            /// </summary>
            private readonly List<ActiveAnimation> m_animationsToStop = new List<ActiveAnimation>();

            public AnimationInstance CurrentAnimationInstance => m_currentAnimationInstance;

            private readonly MoonAnimator m_animator;
            private readonly MoonAnimatorLayerDefinition m_definition;

            private float m_weight;
            /// <summary>
            /// Blend duration used at the last change; together with m_transitionTargetAnimation it
            /// decides whether anything must be rebuilt.
            /// </summary>
            private float m_blendDuration;

            public string Name => m_definition.Name;
            public MoonAnimatorLayerDefinition Definition => m_definition;

            public Layer(MoonAnimator animator, MoonAnimatorLayerDefinition definition)
            {
                m_animator = animator;
                m_definition = definition;
                // An additional layer weighs in once something plays on it.
                m_weight = definition.Name == MoonAnimatorLayerName.BaseLayer ? 1f : 0f;
            }

            public string GetInfo()
            {
                var message = "";

                foreach (var i in m_activeAnimations)
                {
                    message += i.GetInfo() + "\n";
                }

                return message;
            }

            public float Weight => m_weight;

            /// <summary>
            /// An additional layer weighs in over its animation's LayerBlendInDuration while
            /// something plays on it, and out over LayerBlendOutDuration once nothing does.
            /// </summary>
            public void UpdateWeight(float deltaTime)
            {
                // The base layer stays at 1. An additional layer without a winner yet keeps its
                // weight. After all requests stop, the last winner's LayerBlendOutDuration
                // applies. For example, a LayerBlendInDuration of 0.5 with frames of 0.1 adds 0.2
                // per frame.
                var animation = m_currentActiveAnimation?.Animation;
                if (m_definition.Name == MoonAnimatorLayerName.BaseLayer || animation == null)
                    return;
                var playing = m_activeAnimations.Count > 0;
                var duration = playing ? animation.LayerBlendInDuration : animation.LayerBlendOutDuration;
                m_weight = duration > 0f ? Mathf.MoveTowards(m_weight, playing ? 1f : 0f, deltaTime / duration) : playing ? 1f : 0f;
            }

            /// <summary>
            /// Stays true while a current instance is held, even after every request has stopped.
            /// </summary>
            public bool HasAnimationsPlaying => m_activeAnimations.Count > 0 || m_currentAnimationInstance != null;
            public AnimationInstance RootAnimationInstance => m_currentAnimationInstance;

            public IActiveAnimation Play(IAnimation animation, int priority, Func<bool> continueCondition = null, Action onStoppedPlaying = null)
            {
                // The first Play after a change seeds the transition target with the tree already
                // playing.
                if (m_transitionTargetAnimationInstance == null)
                    m_transitionTargetAnimationInstance = m_currentAnimationInstance;

                // Records the first animation ever played on the layer.
                if (m_currentAnimation == null)
                {
                    m_currentAnimation = animation;
                }


                // [NR] - Animations that first start playing with the same priority can both start playing
                if (m_activeAnimations.Count == 0 || priority >= m_activeAnimations[0].Priority)
                {
                    // Example: with the head at priority 5, a Play at 3 creates nothing and
                    // returns an existing request for the same animation or null; a Play at 5 or 7
                    // creates a new request.
                    var newActiveAnimation = new ActiveAnimation();

                    newActiveAnimation.m_animator = this.m_animator;
                    newActiveAnimation.m_startedPlaying = false;
                    newActiveAnimation.m_animation = animation;
                    newActiveAnimation.Priority = priority;
                    newActiveAnimation.ContinueCondition = continueCondition;
                    newActiveAnimation.OnStartedPlaying = null;
                    newActiveAnimation.OnStoppedPlaying = onStoppedPlaying;
                    // Speed and start time are read from the animation through the animator's
                    // parameter set when the request is made.
                    newActiveAnimation.Speed = animation.GetSpeed(m_animator.ParameterSet);
                    newActiveAnimation.Time = animation.GetStartTime(m_animator.ParameterSet);

                    Play(newActiveAnimation);
                }

                // Matched by reference. A same-animation request already queued was stopped and
                // removed by Play, so this returns the new request when one was made.
                return m_activeAnimations.FirstOrDefault(item => item.Animation == animation);
            }

            /// <summary>
            /// Only requests stops; removal and the stop callbacks happen in the next UpdateLayer.
            /// </summary>
            public void StopOrphanedAnimations()
            {
                var count = m_activeAnimations.Count;

                for (int i = count - 1; i >= 0; --i)
                {
                    if (m_activeAnimations[i].IsOrphaned)
                    {
                        m_activeAnimations[i].RequestStop();
                    }
                }
            }

            /// <summary>
            /// Returns whether the winner changed this frame; MoonAnimator uses that to resave the
            /// pose and reset the stream source.
            /// </summary>
            public bool UpdateLayer(float deltaTime)
            {
                UpdateActiveAnimations();

                var newActiveAnimation = m_activeAnimations.Count > 0 ? m_activeAnimations[0] : null;

                // Compared by reference, so a new request for the same animation counts as a
                // change.
                var topologyChanged = newActiveAnimation != m_currentActiveAnimation;

                // An unchanged winner keeps what the layer plays.
                if (!topologyChanged)
                {
                    // The current tree is stepped as before and nothing is rebuilt.
                    AdvanceCurrentInstance(deltaTime);
                    return false;
                }

                var newBlendDuration = 0f;

                if (topologyChanged)
                {
                    // The blend duration is only recomputed when the winner changes. A
                    // per-animation override takes precedence over the layer definition's
                    // BlendDuration.
                    newBlendDuration = newActiveAnimation != null && newActiveAnimation.CroffadeTimeOverride.HasValue
                        ? newActiveAnimation.CroffadeTimeOverride.Value
                        : Definition.BlendDuration;
                }

                IAnimation animToPlay = null;

                if (m_currentAnimation == null)
                {
                    // With no previous animation, the winner plays directly without a crossfade.
                    animToPlay = newActiveAnimation?.Animation;

                    m_transitionTargetAnimation = animToPlay;
                }
                else
                {
                    if (newActiveAnimation != null)
                    {
                        // A winner arriving after none, with an unchanged blend duration, plays
                        // directly.
                        if (m_currentActiveAnimation == null && m_blendDuration.Equals(newBlendDuration))
                        {
                            animToPlay = newActiveAnimation.Animation;
                        }
                        else
                        {
                            // if its a full replacement and the transition is already completed
                            if (m_weight == 1f && m_blendDuration == 0f)
                            {
                                animToPlay = newActiveAnimation.Animation;
                            }
                            else
                            {
                                // Crossfades from the current tree to a newly instantiated target.
                                // The transition comes from the previous winner's animation at the
                                // current normalized time, and falls back to the layer's
                                // transition when there is none.
                                animToPlay = new CrossfadeAnimation
                                {
                                    Source = m_currentAnimationInstance,
                                    Target = newActiveAnimation.InstantiateAnimation(m_animator.PlayableGraph, m_animator),
                                    Transition = m_currentActiveAnimation?.Animation.GetTransition(newActiveAnimation.Animation, m_currentAnimationInstance.NormalizedTime) ?? Definition.Transition,
                                    CrossfadeTimeOverride = newBlendDuration,
                                };
                            }
                        }
                    }
                    else
                    {
                        // With no winner the previous choice and duration are kept, so animChanged
                        // is false and AdvanceCurrentInstance holds the current tree still.
                        animToPlay = m_transitionTargetAnimation;
                        newBlendDuration = m_blendDuration;
                    }
                }

                // A change means a different animation object or blend duration; every new
                // CrossfadeAnimation is a new object and so always counts.
                var animChanged = !(m_transitionTargetAnimation == animToPlay && m_blendDuration == newBlendDuration);
                if (animChanged)
                {
                    // The tree about to become the crossfade source is told it is blending out, so
                    // blends can head for their blend-out value.
                    if (animToPlay is CrossfadeAnimation)
                        m_currentAnimationInstance?.OnBlendOutStarted();

                    // A crossfade keeps the current instance as its source; any other change
                    // replaces it.
                    if (m_currentAnimationInstance != null && !(animToPlay is CrossfadeAnimation))
                    {
                        // The previous instance is destroyed before being replaced, which
                        // returns its playables to their pools. Without this, each change of
                        // animation would leave a subtree behind in the graph.
                        m_animator.DestroyAnimationInstance(m_currentAnimationInstance);
                    }

                    // These assignments run only on a change; the new tree is built at the
                    // animation's start time or around existing instances.
                    m_transitionTargetAnimation = animToPlay;
                    m_blendDuration = newBlendDuration;
                    // A crossfade is built around instances that exist already; an animation is
                    // instantiated through its ActiveAnimation, at its start time.
                    m_transitionTargetAnimationInstance = animToPlay is CrossfadeAnimation || newActiveAnimation == null
                        ? m_transitionTargetAnimation.CreateInstance(m_animator.PlayableGraph, 0, m_animator)
                        : newActiveAnimation.InstantiateAnimation(m_animator.PlayableGraph, m_animator);

                    // All three fields move together, so the next frame's comparison sees the new
                    // winner and tree.
                    m_currentActiveAnimation = newActiveAnimation;
                    m_currentAnimationInstance = m_transitionTargetAnimationInstance;
                    m_currentAnimation = m_transitionTargetAnimation;
                }

                // Both paths step the tree once per frame, after any rebuild.
                AdvanceCurrentInstance(deltaTime);

                return topologyChanged;
            }

            /// <summary>
            /// Steps the current instance one frame. A non-looping animation that has played to its
            /// end is finished and stopped, unless it keeps its last frame. While nothing is active,
            /// the held instance keeps its pose, raises no events and weighs 0 for its groups.
            /// </summary>
            private void AdvanceCurrentInstance(float deltaTime)
            {
                // Nothing is held before the first play.
                if (m_currentAnimationInstance == null)
                    return;

                if (m_activeAnimations.Count == 0)
                {
                    // Speed 0 on the root freezes the pose, and a weight of 0 gives back the
                    // postprocess groups it held.
                    m_currentAnimationInstance.Playable.SetSpeed(0);
                    m_currentAnimationInstance.OnPostPrepare(0f);
                    return;
                }

                // The tree is prepared, then post-prepared with the layer weight, then events
                // fire, in that order.
                m_currentAnimationInstance.OnPrepare(deltaTime);
                m_currentAnimationInstance.OnPostPrepare(m_weight);
                m_currentAnimationInstance.OnProcessEvents(deltaTime);

                var activeAnimation = m_currentActiveAnimation;
                // The check is skipped for a request already finished, for looping animations and
                // for trees still playing; blends never report finished.
                if (activeAnimation.IsFinished || activeAnimation.Animation.IsLooping()
                    || !m_currentAnimationInstance.FinishedPlaying())
                    return;

                // Marked finished first, so the check does not repeat. A KeepLastFrame clip stays
                // the winner and holds its last frame, while anything else is stopped next frame.
                activeAnimation.m_isFinished = true;
                if (!(activeAnimation.Animation is ClipAnimation clip && clip.KeepLastFrame))
                    activeAnimation.RequestStop();
            }

            public IActiveAnimation GetActiveAnimation(IAnimation animation)
            {
                // Matched by reference; returns the first request for that animation, or null.
                for (var i = 0; i < m_activeAnimations.Count; ++i)
                {
                    if (m_activeAnimations[i].Animation == animation)
                        return m_activeAnimations[i];
                }

                return null;
            }

            public Playable GetRootPlayable()
            {
                // Playable.Null before anything has played; MoonAnimator.GetRootPlayable skips
                // such layers.
                return m_currentAnimationInstance != null ? m_currentAnimationInstance.Playable : Playable.Null;
            }

            public void Clear()
            {
                // Stops every request from the end, which raises the stop callbacks, then empties
                // the list; the current tree is kept.
                for (var i = m_activeAnimations.Count; i-- > 0;)
                {
                    StopAnimation(m_activeAnimations[i]);
                }
                m_activeAnimations.Clear();
            }

            private void UpdateActiveAnimations()
            {
                // Walking backwards lets RemoveAt run without skipping entries, and the stops run
                // after the loop so their callbacks see a settled list.
                var activeAnimationsCount = m_activeAnimations.Count;

                for (var i = activeAnimationsCount; i-- > 0;)
                {
                    var activeAnimation = m_activeAnimations[i];
                    Assert.IsNotNull(activeAnimation);

                    if (activeAnimation.ShouldContinue())
                    {
                        continue;
                    }

                    RemoveAnimationAt(i);
                    m_animationsToStop.Add(activeAnimation);
                }

                for (var i = 0; i < m_animationsToStop.Count; i++)
                {
                    StopAnimation(m_animationsToStop[i]);
                }
                m_animationsToStop.Clear();
            }

            /// <summary>
            /// Searches from the end for the request with an equal animation, removes it and queues
            /// it in m_animationsToStop; stopping it is left to whoever drains that list.
            /// </summary>
            private IActiveAnimation FindAndRemoveActiveAnimation(IAnimation animation, int priority)
            {
                for (var i = m_activeAnimations.Count; i-- > 0;)
                {
                    var activeAnimation = m_activeAnimations[i];

                    // [NR] - for now, there is no distinction between two animations based on "priority"
                    if (activeAnimation.Animation.Equals(animation))
                    {
                        m_animationsToStop.Add(activeAnimation);
                        RemoveAnimationAt(i);
                        return activeAnimation;
                    }
                }
                return null;
            }

            private void Play(ActiveAnimation newActiveAnimation)
            {
                // [NR] - If the active animations are empty, the new one is just inserted 
                bool shouldStopAll;
                // An empty list or a strictly higher priority clears the layer, stopping every
                // request, and the new one becomes the only entry.
                if (m_activeAnimations.Count == 0)
                    shouldStopAll = true;
                else shouldStopAll = m_activeAnimations[0].Priority < newActiveAnimation.Priority;

                if (shouldStopAll)
                {
                    for (var i = m_activeAnimations.Count; i-- > 0;)
                    {
                        StopAnimation(m_activeAnimations[i]);
                    }
                    m_activeAnimations.Clear();
                    m_activeAnimations.Insert(0, newActiveAnimation);



                }
                else
                {
                    // For an equal priority, an existing request for the same animation is stopped
                    // and removed. The new one goes before the first lower priority, which keeps
                    // the descending order.
                    var i = 0;
                    while (i < m_activeAnimations.Count)
                    {
                        var activeAnimation = m_activeAnimations[i];
                        if (activeAnimation.Animation == newActiveAnimation.Animation)
                        {
                            StopAnimation(activeAnimation);
                            RemoveAnimationAt(i);
                        }
                        else if (activeAnimation.Priority < newActiveAnimation.Priority)
                        {
                            m_activeAnimations.Insert(i, newActiveAnimation);
                            return;
                        }
                        else
                        {
                            ++i;
                        }
                    }

                    // [NR] - The animation with the current priority may have been stopped in the previous steps 
                    m_activeAnimations.Insert(m_activeAnimations.Count, newActiveAnimation);
                }
            }

            private void RemoveAnimationAt(int index)
            {
                m_activeAnimations.RemoveAt(index);
            }

            private void StartAnimation(ActiveAnimation animation)
            {
            }

            /// <summary>
            /// The request is detached and its own callback fires before the animator raises
            /// OnStopAnimation.
            /// </summary>
            private void StopAnimation(ActiveAnimation animation)
            {
                animation.OnRemovedFromAnimator();
                m_animator.OnStoppedPlayingAnimation(animation);
            }
        }

        /// <summary>
        /// One scheduled entry for the previewer: which animation plays on which layer, over which
        /// range of preview time and over which stretch of its own time, at what weight.
        /// </summary>
        public class PreviewAnimation
        {
            public float? LocalTimeOverride;

            public AnimationRange AnimationRange;
            public float StartTime;
            public float EndTime;

            public int Priority;
            public float Speed;

            /// <summary>
            /// The length of preview time needed to play from StartTime to EndTime; for example, 1
            /// to 3 at speed 2 takes 1.
            /// </summary>
            public float Duration => (EndTime - StartTime) / Speed;

            public MoonAnimation Animation;

            public int Id;
            public float Weight;

            public bool OverrideLayer;
            public MoonAnimatorLayerName LayerOverride;
        }

        /// <summary>
        /// Blend state of a postprocess in the chain; BlendingIn leads to Active, and BlendingOut
        /// ends in removal.
        /// </summary>
        private enum AnimationPostprocessState
        {
            Inactive,

            BlendingIn,
            Active,
            BlendingOut,
        }

        /// <summary>
        /// Chain entry for one AnimationPostprocess with its blend state and clock.
        /// RunPostprocessChain reads each entry, updates it and writes it back.
        /// </summary>
        private class AnimationPostprocessMetadata
        {
            public AnimationPostprocess Animation;
            public AnimationPostprocessState State;
            public float CurrentBlendTime;
            public float BlendDuration;
            /// <summary>
            /// The postprocess's unscaled weight. The chain writes scaled weights into
            /// postprocess.Weight, and removal restores this value.
            /// </summary>
            public float OriginalWeight;
            /// <summary>
            /// Last seen value of the postprocess's flag; a change makes the chain reconnect it to
            /// the graph.
            /// </summary>
            public bool IsProcessingActive;

            public string GetInfo()
            {
                var message = "";

                switch (State)
                {
                    case AnimationPostprocessState.Inactive:
                        message += "i";
                        break;

                    case AnimationPostprocessState.BlendingIn:
                        message += "<^";
                        break;

                    case AnimationPostprocessState.Active:
                        message += "A";
                        break;

                    case AnimationPostprocessState.BlendingOut:
                        message += ">v";
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (IsProcessingActive)
                    message += " processing\n";


                message += Animation.ToString();

                return message;
            }
        }

        /// <summary>
        /// Entry for a job-based postprocess running as its own playable; being a struct, it is
        /// read, changed and written back into the list.
        /// </summary>
        private struct AnimatorPostprocessData
        {
            public IAnimatorPostprocessBase Postprocess;
            public Playable Playable;
            /// <summary>
            /// Blending out; the entry leaves once Weight is 0.
            /// </summary>
            public bool Removed;
            public float BlendDuration;
            /// <summary>
            /// Runs from 0 to 1; it starts at 0 and moves by deltaTime over BlendDuration each
            /// frame.
            /// </summary>
            public float Weight;
        }

        private struct LayersUpdateResult
        {
            public bool AnyActive;
            public bool TopologyChanged;
        }

        /// <summary>
        /// Saved world pose of one transform for preview restore; IsJoint entries restore only
        /// scale.
        /// </summary>
        private struct TransformData
        {
            public bool IsJoint; // else : transform
            public Transform Transform;

            public Vector3 Postion;
            public Quaternion Rotation;
            public Vector3 Scale;

            public string DebugName;
        }

        /// <summary>
        /// Static counters shared by all animators; of these, only the chain counter is raised
        /// here, by LeaseClipInstance.
        /// </summary>
        public static int TotalAnimationChainsAllocated = 0;
        public static int TotalSimpleCrossfadesAllocated = 0;
        public static int TotalAnimatedCrossfadesAllocated = 0;

        /// <summary>
        /// Static clip instance pool shared by every animator, keyed by definition and clip; its
        /// lists only grow.
        /// </summary>
        public static Dictionary<(MoonAnimatorDefinition, IAnimation), List<AnimationInstance>> AnimationInstancePool =
                new Dictionary<(MoonAnimatorDefinition, IAnimation), List<AnimationInstance>>();

        public static Dictionary<MoonAnimatorDefinition, List<AnimationInstance>> SimpleCrossfadePool =
            new Dictionary<MoonAnimatorDefinition, List<AnimationInstance>>();

        public static Dictionary<MoonAnimatorDefinition, List<AnimationInstance>> AnimatedCrossfadePool =
            new Dictionary<MoonAnimatorDefinition, List<AnimationInstance>>();

        /// <summary>
        /// Mixer pool keyed by definition, blend node index and graph; BlendInstance leases and
        /// returns through it.
        /// </summary>
        public static PlayablePool<(MoonAnimatorDefinition, int, PlayableGraph), AnimationMixerPlayable> AnimationMixerPool;

        private const float MaxPreviewDeltaTime = 1.0f / 10f;
        private const float MaxRollbackDeltaTime = 0.06f;

        /// <summary>
        /// Animators in preview that were not created just for it; entering adds and exiting
        /// removes.
        /// </summary>
        private static readonly List<MoonAnimator> m_nonTemporaryAnimatorsInPreviewMode = new List<MoonAnimator>();
        private PlayableGraph m_previewPlayableGraph;
        private AnimationPlayableOutput m_previewPlayableOutput;
        /// <summary>
        /// Root instance per preview layer; its UserId is the Id of the preview entry it plays.
        /// </summary>
        private AnimationInstance[] m_previewBlendTreesRoots;
        private bool m_isTemporaryForPreview;
        /// <summary>
        /// Nesting count: the first enter sets preview up and the matching last exit tears it down.
        /// </summary>
        private int m_enterPreviewCounter;
        private float m_previewTime;
        private List<PreviewAnimation> m_previewAnimations;
        private List<TransformData> m_previewTransformsBackup = new List<TransformData>(50);
        private AnimationLayerMixerPlayable m_previewLayerMixer;
        private int m_nextPreviewAnimationId;
        /// <summary>
        /// Restored on exit, since entering forces AlwaysAnimate.
        /// </summary>
        private AnimatorCullingMode m_cullingModeBeforePreview;

        public static PlayableGraph PreviewGraph;

        public MoonAnimatorDefinition Definition;
        public GameObject AnimatedObject;

        public float LocalObjectScale = 1.0f;

        public Transform[] LocalObjectScaleJoints;

        private Animator m_unityAnimator;

        public static bool GloryHacks;
        private InstanceRef<MoonAnimatorInstance> m_instance;
        private bool m_topologyChanged;

        /// <summary>
        /// OnDestroy runs before OnRetunedToPool because blends return their mixers through
        /// Animator, which the pool return clears. A null argument is ignored.
        /// </summary>
        public void DestroyAnimationInstance(AnimationInstance animationInstance)
        {
            if (animationInstance == null)
                return;

            animationInstance.OnDestroy();
            animationInstance.OnRetunedToPool(this);
        }

        public bool IsInPreview => m_enterPreviewCounter > 0;

        public int PreviewFrameFromPreviewer => AnimationPreviewController.Instance.PlayingFrame;
        public float PreviewTime => m_previewTime;
        public PlayableGraph PreviewPlayableGraph => m_previewPlayableGraph;

        public bool IsTemporaryForPreview { set => m_isTemporaryForPreview = value; }

        public void EnterAnimationPreviewMode()
        {
            // Only the first entry does the setup. The Unity Animator is disabled and switched to
            // physics update and AlwaysAnimate, the preview graph is built, the layers are cleared
            // and the current pose is saved before registering.
            if (m_enterPreviewCounter == 0)
            {
                UnityAnimator.enabled = false;
                UnityAnimator.updateMode = AnimatorUpdateMode.AnimatePhysics;
                m_cullingModeBeforePreview = UnityAnimator.cullingMode;
                UnityAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                if (m_isTemporaryForPreview == false)
                    m_nonTemporaryAnimatorsInPreviewMode.Add(this);

                // This runs before CleanUp because CleanUp clears m_previewAnimations, which it
                // creates on first use.
                InitializePreviewResources();

                CleanUp();
                SaveCurrentAnimatedObjectPose();
                MoonAnimatorSystem.RegisterAnimatorForPreview(this);
            }

            ++m_enterPreviewCounter;
        }
        public void ExitAnimationPreviewMode()
        {
            // Exits without a matching enter are ignored.
            if (m_enterPreviewCounter == 0)
                return;
            --m_enterPreviewCounter;
            if (m_enterPreviewCounter == 0)
                ForceExitAnimationPreviewMode();
        }

        public void ClearPreview()
        {
            CleanUp();
        }

        public PreviewAnimation AddPreviewAnimation(MoonAnimation animation, float speed, int priority, float startTime,
            float endTime, [Optional] [DefaultParameterValue(1.0f)] float weight, [Optional] AnimationRange animationRange)
        {
            // An end before the start, a null animation or a weight of 0 or less is rejected with
            // null; weight defaults to 1 through the attributes.
            if ((endTime < startTime) || (animation == null) || (weight <= 0))
                return null;

            var previewAnimation = new PreviewAnimation
            {
                AnimationRange = animationRange,
                Animation = animation,
                StartTime = startTime,
                EndTime = endTime,
                Speed = speed,
                Priority = priority,
                Id = ++m_nextPreviewAnimationId,
                Weight = weight,
            };
            AddPreviewAnimation(previewAnimation);
            return previewAnimation;
        }

        public PreviewAnimation AddPreviewAnimation(MoonAnimation animation, float speed, int priority, float startTime,
            float endTime, MoonAnimatorLayerName layerOverride, float weight = 1f)
        {
            // Same checks as the other overload; this one covers the full range and binds the
            // entry to the given layer.
            if ((endTime < startTime) || (animation == null) || (weight <= 0))
                return null;

            var previewAnimation = new PreviewAnimation
            {
                AnimationRange = AnimationRange.FullRange,
                Animation = animation,
                StartTime = startTime,
                EndTime = endTime,
                Speed = speed,
                Priority = priority,
                Id = ++m_nextPreviewAnimationId,
                Weight = weight,
                OverrideLayer = true,
                LayerOverride = layerOverride,
            };
            AddPreviewAnimation(previewAnimation);
            return previewAnimation;
        }

        public void AddPreviewAnimation(PreviewAnimation previewAnimation)
        {
            // Ignored before preview was first entered, while the list does not exist yet.
            if (previewAnimation == null || m_previewAnimations == null)
                return;

            m_previewAnimations.Add(previewAnimation);
        }

        public void RemovePreviewAnimation(PreviewAnimation previewAnimation)
        {
            m_previewAnimations?.Remove(previewAnimation);
        }

        private void ForceExitAnimationPreviewMode()
        {
            // Undoes the setup in reverse. The Unity Animator settings are restored, the layers
            // are cleared and the saved pose is written back, then the joint scales, before the
            // preview graph is destroyed.
            UnityAnimator.enabled = true;
            UnityAnimator.updateMode = AnimatorUpdateMode.Normal;
            UnityAnimator.cullingMode = m_cullingModeBeforePreview;

            m_nonTemporaryAnimatorsInPreviewMode.Remove(this);

            CleanUp();
            MoonAnimatorSystem.UnregisterAnimatorForPreview(this);
            RestoreSavedAnimatedObjectPose();
            if (LocalObjectScaleJoints != null)
                RestoreSavedAnimatedObjectJointsPose();

            m_isTemporaryForPreview = false;

            DestroyPreviewResources();
        }
        private void SortPreviewAnimations(float time)
        {
            // Ascending priority; List.Sort is unstable, so entries of equal priority may swap.
            m_previewAnimations.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }
        private PreviewAnimation GetPreviewAnimationAtTime(float time, int startIndex,
            MoonAnimatorLayerName layer)
        {
            var count = m_previewAnimations.Count;

            // Returns the first entry from startIndex whose AnimationRange holds the time in
            // [start, end). Entries with a layer override match only that layer, and all others
            // match only the base layer.
            for (var i = startIndex; i < m_previewAnimations.Count; ++i)
            {
                var ani = m_previewAnimations[i];
                if (time < (ani.AnimationRange.StartTime) || time >= ani.AnimationRange.EndTime)
                    continue;
                if (ani.OverrideLayer)
                {
                    if (ani.LayerOverride != layer)
                        continue;
                }
                else
                {
                    if (layer != MoonAnimatorLayerName.BaseLayer)
                        continue;
                }

                return ani;
            }

            return null;
        }
        private void InitializePreviewResources()
        {
            // Built once, while no preview graph exists. It has manual time, a layer mixer port
            // per preview layer and an output bound to the Unity Animator; the roots are cleared
            // on every call.
            if (!m_previewPlayableGraph.IsValid())
            {
                m_previewAnimations = new List<PreviewAnimation>();
                m_previewTransformsBackup = new List<TransformData>();
                m_previewBlendTreesRoots = new AnimationInstance[AnimationPreviewController.PreviewAnimationLayerCount];
                for (var i = 0; i < AnimationPreviewController.PreviewAnimationLayerCount; ++i)
                {
                    m_previewBlendTreesRoots[i] = null;
                }

                m_previewPlayableGraph = PlayableGraph.Create("Animation Preview Graph");
                m_previewPlayableGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                m_previewPlayableGraph.SetResolveMode(PlayableGraphResolveMode.InBetween);

                m_previewPlayableOutput = AnimationPlayableOutput.Create(m_previewPlayableGraph, name, UnityAnimator);
                m_previewLayerMixer = AnimationLayerMixerPlayable.Create(m_previewPlayableGraph);
                m_previewLayerMixer.SetInputCount(AnimationPreviewController.PreviewAnimationLayerCount);
                m_previewPlayableOutput.ConnectToInput(m_previewLayerMixer);
            }

            ClearPreviewBlendTreesRoots();
        }
        private void DestroyPreviewResources()
        {
            // The backup and the entry list are cleared with the graph, so nothing points into the
            // destroyed graph.
            if (m_previewPlayableGraph.IsValid())
            {
                if (m_previewLayerMixer.IsValid())
                    m_previewLayerMixer.Destroy();
                m_previewPlayableGraph.Destroy();
                m_previewTransformsBackup.Clear();
                m_previewAnimations.Clear();
            }
        }
        /// <summary>
        /// Poses the animator at a time of the previewer. Preview layer i is the animator's layer
        /// i: it plays, at its weight, the highest priority preview animation whose range holds
        /// the time, from StartTime on at its speed and held at EndTime, or at LocalTimeOverride.
        /// </summary>
        internal void UpdatePreview(float time)
        {
            m_previewTime = time;
            SortPreviewAnimations(time);

            for (var layer = 0; layer < AnimationPreviewController.PreviewAnimationLayerCount; ++layer)
            {
                // Sorted by ascending priority, so the last match wins.
                PreviewAnimation chosen = null;
                // Preview layers past the animator's layer count stay empty with weight 0.
                if (layer < m_layers.Count)
                {
                    var layerName = m_layers[layer].Definition.Name;
                    var next = GetPreviewAnimationAtTime(time, 0, layerName);
                    // Each search starts after the last match, so the last, highest-priority match
                    // wins; for example, matching priorities 1, 2 and 3 choose 3.
                    while (next != null)
                    {
                        chosen = next;
                        next = GetPreviewAnimationAtTime(time, m_previewAnimations.IndexOf(next) + 1, layerName);
                    }
                }

                var root = m_previewBlendTreesRoots[layer];
                // The root is rebuilt when another entry wins or none does; the old root is only
                // destroyed, not pooled.
                if (root != null && root.UserId != chosen?.Id)
                {
                    root.OnDestroy();
                    root = null;
                    m_previewBlendTreesRoots[layer] = null;
                }

                m_previewLayerMixer.SetInputWeight(layer, chosen != null ? chosen.Weight : 0f);
                if (chosen == null)
                    continue;

                if (root == null)
                {
                    root = chosen.Animation.CreateInstance(m_previewPlayableGraph, 0f, this);
                    m_previewBlendTreesRoots[layer] = root;
                    root.IsPreview = true;
                    root.UserId = chosen.Id;
                    // Setting the time of a blend poses its inputs at that time too.
                    root.Playable.SetPropagateSetTime(true);
                    // Layer i of the preview mixer copies the additive flag and mask of the
                    // animator's layer i.
                    m_previewLayerMixer.ConnectInput(layer, root.Playable, 0, chosen.Weight);
                    m_previewLayerMixer.SetLayerAdditive((uint)layer, m_layers[layer].Definition.IsAdditive);
                    if (m_layers[layer].Definition.Mask != null)
                        m_previewLayerMixer.SetLayerMaskFromAvatarMask((uint)layer, m_layers[layer].Definition.Mask);
                }

                // The time is local: StartTime plus the elapsed range time times Speed, capped at
                // EndTime. For example, StartTime 0.5, range start 2, speed 1.5 and time 3 give
                // 2.0, and an EndTime of 1.8 caps it at 1.8.
                root.Time = chosen.LocalTimeOverride
                    ?? Mathf.Min(chosen.StartTime + (time - chosen.AnimationRange.StartTime) * chosen.Speed, chosen.EndTime);
                // A zero step updates blend weights without moving time.
                root.OnPrepare(0f);
            }

            // The graph is evaluated at the times just set, so the object shows the pose for this
            // preview time.
            m_previewPlayableGraph.Evaluate(0f);
        }

        private void ClearPreviewBlendTreesRoots()
        {
            if (m_previewBlendTreesRoots != null)
            {
                for (var i = 0; i < AnimationPreviewController.PreviewAnimationLayerCount; ++i)
                {
                    m_previewBlendTreesRoots[i]?.OnDestroy();
                    m_previewBlendTreesRoots[i] = null;
                }
            }
        }

        public override bool IsSuspended { get => m_suspended; set => m_suspended = value; }
        public bool IsValid { get => m_isValid; private set => m_isValid = value; }

        /// <summary>
        /// Zero when no Unity Animator is bound.
        /// </summary>
        public UnityEngine.Vector3 RootVelocity => UnityAnimator != null ? UnityAnimator.velocity : UnityEngine.Vector3.zero;

        public GameObject EffectiveAnimatedObject => AnimatedObject == null ? gameObject : AnimatedObject;

        public PlayableGraph PlayableGraph => m_playableGraph;
        private PlayableGraph m_playableGraph;
        private AnimationPlayableOutput m_playableOutput;

        /// <summary>
        /// A new array on each read, in chain order.
        /// </summary>
        public AnimationPostprocess[] PostprocessChain => m_postprocessChain.Select(item => item.Animation).ToArray();

        /// <summary>
        /// Sorted by Order; AddPostprocess keeps the order and RunPostprocessChain updates entries
        /// in place.
        /// </summary>
        private readonly List<AnimationPostprocessMetadata> m_postprocessChain = new List<AnimationPostprocessMetadata>();
        public AnimationPostprocessGroupManager PostprocessGroupManager => m_postprocessGroupManager;
        private readonly AnimationPostprocessGroupManager m_postprocessGroupManager = new AnimationPostprocessGroupManager();

        /// <summary>
        /// Empty mixer the output connects to when no layer plays and after each evaluation.
        /// </summary>
        private AnimationMixerPlayable m_proxyOutput;
        /// <summary>
        /// Used only with more than one layer; layer i feeds port i.
        /// </summary>
        private AnimationLayerMixerPlayable m_layerMixer;

        private readonly AnimationParameterSet m_parameterSet = new AnimationParameterSet();
        public AnimationParameterSet ParameterSet => m_parameterSet;

        public bool HasAnimationsPlaying
        {
            get
            {
                foreach (var t in m_layers)
                    if (t.HasAnimationsPlaying)
                        return true;
                return false;
            }
        }

        public string GetInfo()
        {
            var message = "";
            message += name;
            return message;
        }

        public List<Layer> Layers => m_layers;
        private readonly List<Layer> m_layers = new List<Layer>();

        public Layer BaseLayer => GetLayer(MoonAnimatorLayerName.BaseLayer);

        private bool m_isValid;

        private bool m_isVisibleCached;
        private int m_isVisibleCachedFrame;

        [NonSerialized]
        public Renderer[] RenderersForVisibility;

        private readonly List<AnimatorPostprocessData> m_animatorPostprocessJobDatas = new List<AnimatorPostprocessData>();

        public bool IsVisible
        {
            get
            {
                // Cached per frame: the renderers are checked once per frame, and the result is
                // true when any of them is visible.
                var frame = Time.frameCount;

                if (m_isVisibleCachedFrame == frame)
                    return m_isVisibleCached;
                m_isVisibleCachedFrame = frame;

                m_isVisibleCached = false;

                if (RenderersForVisibility != null)
                    for (var i = 0; i < RenderersForVisibility.Length; i++)
                        if (RenderersForVisibility[i].isVisible)
                            m_isVisibleCached = true;

                return m_isVisibleCached;
            }
        }

        private bool m_isInitializedForParallelUpdate = false;
        private bool m_suspended = false;
        public bool IsInitializedForParallelUpdate => m_isInitializedForParallelUpdate;

        public Animator UnityAnimator => m_unityAnimator;

        public bool IsRegisteredToManager { get; private set; }

        public bool IsConnectedToPlayableGraph { get; private set; }

        public bool StartedNewAnimation { get; set; }

        public RecordableParsingGroup ParsingGroup { get; set; }

        private bool m_initialized;

        #region Events

        public event System.Action<UnityEngine.Vector3> OnProcessRootMotion;
        public event System.Action<UnityEngine.Quaternion> OnProcessRootRotation;
        public event System.Action<IAnimation, IActiveAnimation, int, Func<bool>> OnPlayAnimation;
        public event System.Action<IAnimation, IActiveAnimation> OnStopAnimation;
        public event System.Action<FloatAnimationParameter, float> OnFloatParameterSet;
        public event System.Action<VectorAnimationParameter, Vector3> OnVectorParameterSet;
        public event System.Action<ClipAnimation.EventMetadata> OnEvent;
        public event System.Action<ClipAnimation.WwiseEventMetadata> OnWwiseEvent;
        public event System.Action OnEnabled;
        public event System.Action OnDisabled;

        #endregion

        public float GetParameterValue(FloatAnimationParameter parameter)
        {
            var value = m_parameterSet.GetValue(parameter);
            return value;
        }

        public FloatAnimationParameter.Instance GetParameterInstance(FloatAnimationParameter parameter)
        {
            var value = m_parameterSet.GetOrAddParameterInstance(parameter);
            return value;
        }

        public float GetParameterValueNoBlend(FloatAnimationParameter parameter)
        {
            var value = m_parameterSet.GetValueNoBlend(parameter);
            return value;
        }

        /// <summary>
        /// The parameter set is changed first and then OnFloatParameterSet is raised with the
        /// requested value, for both the blended and the NoBlend setters.
        /// </summary>
        public void SetParameterValue(FloatAnimationParameter parameter, float value)
        {
            m_parameterSet.SetValue(parameter, value);
            OnFloatParameterSet?.Invoke(parameter, value);
        }

        public void SetParameterValueNoBlend(FloatAnimationParameter parameter, float value)
        {
            m_parameterSet.SetValueNoBlend(parameter, value);
            OnFloatParameterSet?.Invoke(parameter, value);
        }

        public Vector3 GetParameterValue(VectorAnimationParameter parameter)
        {
            return m_parameterSet.GetValue(parameter);
        }

        /// <summary>
        /// Called by Layer.StopAnimation after the request was detached.
        /// </summary>
        public void OnStoppedPlayingAnimation(IActiveAnimation activeAnimation)
        {
            OnStopAnimation?.Invoke(activeAnimation.Animation, activeAnimation);
        }

        public void SetParameterValue(VectorAnimationParameter parameter, Vector3 value)
        {
            m_parameterSet.SetValue(parameter, value);
            OnVectorParameterSet?.Invoke(parameter, value);
        }

        public void SetParameterValueNoBlend(VectorAnimationParameter parameter, Vector3 value)
        {
            m_parameterSet.SetValueNoBlend(parameter, value);
            OnVectorParameterSet?.Invoke(parameter, value);
        }

        public bool HasValueForParameter(AnimationParameter parameter)
        {
            return m_parameterSet.HasValueForParameter(parameter);
        }

        public IActiveAnimation Play(
            IAnimation animation,
            int priority = 0,
            Func<bool> continueCondition = null,
            MoonAnimatorLayerName? layer = null,
            Action onStoppedPlaying = null)
        {
            // Without a layer, the animation's own layer is used when valid, and the base layer
            // otherwise; an unknown layer name returns null.
            if (!layer.HasValue)
                layer = animation.Layer.IsValid ? animation.Layer : MoonAnimatorLayerName.BaseLayer;

            var layerInstance = GetLayer(layer.Value);
            if (layerInstance == null)
                return null;

            if (!animation.Unsafe_IsValidAndInitialized())
            {
                Assert.IsTrue(true, "Invalid MoonAnimation! (" + animation.GetType() + ")");
                return null;
            }

            // The layer may refuse a lower priority and return an older request for this
            // animation, or null.
            var activeAnim = layerInstance.Play(animation, priority, continueCondition, onStoppedPlaying);

            if (activeAnim == null)
            {
                return null;
            }

            OnPlayAnimation?.Invoke(animation, activeAnim, priority, continueCondition);


            if (UnityEngine.Application.isEditor && activeAnim.GetType().IsAssignableFrom(typeof(MoonAnimator.ActiveAnimation)))
            {
                MoonAnimator.ActiveAnimation t = activeAnim as MoonAnimator.ActiveAnimation;
                if (t.Animation != animation)
                {
                    Assert.IsTrue(true,
                        "Returned Animation is not equal to the one that is trying to play: \n" +
                        t.NormalizedTime);
                }
            }

            // Orphaned requests on every layer get a stop request now and are removed in their
            // next UpdateLayer.
            StopOrphanedAnimsInLayers();
            return activeAnim;
        }

        /// <summary>
        /// Plays on the base layer with a crossfade time of its own and the given start time.
        /// </summary>
        public IActiveAnimation PlayAnimation(IAnimation animation, float crossfadeDuration, float startTime, int priority)
        {
            // Both values are set before the next UpdateLayer builds the instance, which reads
            // them then; a refused play returns null and sets nothing.
            var activeAnimation = Play(animation, priority);
            if (activeAnimation != null)
            {
                activeAnimation.CroffadeTimeOverride = crossfadeDuration;
                activeAnimation.Time = startTime;
            }

            return activeAnimation;
        }

        public TransformStreamHandle BindStreamTransform(Transform transform)
        {
            return UnityAnimator.BindStreamTransform(transform);
        }

        private void StopOrphanedAnimsInLayers()
        {
            for (var i = m_layers.Count; i-- > 0;)
            {
                m_layers[i].StopOrphanedAnimations();
            }
        }

        public IActiveAnimation GetActiveAnimation(IAnimation animation)
        {
            for (var i = 0; i < m_layers.Count; ++i)
            {
                var activeAnimation = m_layers[i].GetActiveAnimation(animation);
                if (activeAnimation != null)
                    return activeAnimation;
            }

            return null;
        }

        public AnimationPlayableOutput CurrentOutput => m_playableOutput;

        public void ConnectToPlayableGraph()
        {
            // Connects each chain postprocess's own playable; job entries are wired into the
            // output every frame instead.
            for (var i = 0; i < m_postprocessChain.Count; ++i)
            {
                var postprocess = m_postprocessChain[i];
                postprocess.Animation.ConnectToPlayableGraph(m_playableGraph, postprocess.Animation.GetPlayable());
            }
            IsConnectedToPlayableGraph = true;
        }

        public void DisconnectFromPlayableGraph()
        {
            for (var i = 0; i < m_postprocessChain.Count; ++i)
            {
                var postprocess = m_postprocessChain[i];
                postprocess.Animation.DisconnectFromPlayableGraph(m_playableGraph);
            }
            IsConnectedToPlayableGraph = false;
        }

        public void OnBeforePlayableGraphEvaluated(float deltaTime)
        {
            // update animation states

            StartedNewAnimation = false;
            // Both flags are cleared at the start of each frame and may be set again during it.
            m_topologyChanged = false;
            // Parameters advance before the layers, since blends read their values while being
            // prepared.
            m_parameterSet.Update(deltaTime);
            var layersUpdateResult = UpdateLayers(deltaTime);

            // output the final pose
            if (layersUpdateResult.AnyActive)
            {
                // With a layer playing, its root or the layer mixer drives the output; otherwise
                // the empty proxy does.
                m_playableOutput.ConnectToInput(GetRootPlayable(), deltaTime);
            }
            else m_playableOutput.ConnectToInput(m_proxyOutput);

            // [NR] - This condition decides when the local pose is copied
            if (StartedNewAnimation || m_topologyChanged)
            {
                // The stream source is cleared and set again when a new animation started or any
                // layer changed its tree, and the current pose is saved.
                if (!m_playableOutput.IsOutputValid())
                {
                    Assert.IsTrue(true, "not valid");
                }

                m_playableOutput.SetAnimationStreamSource(null);
                m_playableOutput.SetAnimationStreamSource(AnimatedObject != null ? AnimatedObject.transform : transform);

                SaveCurrentAnimatedObjectPose();
            }

            // Postprocess weights and group data are updated before the job playables are wired in
            // below.
            RunPostprocessChain(deltaTime);

            // The postprocess jobs sit between the layers' output and the animator's output:
            // output <- job <- ... <- layers' root.
            var source = m_playableOutput.GetSourcePlayable();
            // Example with jobs A and B: A takes the layers' root, B takes A and the output takes
            // B.
            for (var i = 0; i < m_animatorPostprocessJobDatas.Count; ++i)
            {
                var job = m_animatorPostprocessJobDatas[i].Playable;
                job.ConnectInput(0, source, 0, 1f);
                source = job;
            }
            m_playableOutput.ConnectToInput(source, deltaTime);

            Assert.IsTrue(m_playableGraph.IsValid(), "Playable Graph is not Valid before evaluating: " + this.name + this.GetHashCode());
        }

        public void OnAfterPlayableGraphEvaluated(float deltaTime)
        {
            // The chain works on the written pose, in Order; a postprocess may remove itself.
            for (var i = 0; i < m_postprocessChain.Count; ++i)
            {
                // Entries whose processing is off are skipped.
                var metadata = m_postprocessChain[i];
                if (!metadata.IsProcessingActive)
                    continue;
                metadata.Animation.Process(deltaTime);
                metadata.Animation.AfterProcess();
                // If the postprocess removed itself, the index steps back so the next entry, now
                // at this index, is not skipped.
                if (i >= m_postprocessChain.Count || m_postprocessChain[i] != metadata)
                    --i;
            }

            for (var i = 0; i < m_parameterSet.RootMotionSampleRequests.Count; ++i)
            {
                // Each root motion request is evaluated at the base layer's current normalized
                // time, so the base layer must hold a current instance.
                m_parameterSet.RootMotionSampleRequests[i].EvaluateRootMotion(this, GetLayer(MoonAnimatorLayerName.BaseLayer).CurrentAnimationInstance.NormalizedTime);
            }

            // The output goes back to the proxy after evaluation while connected.
            if (IsConnectedToPlayableGraph) m_playableOutput.ConnectToInput(m_proxyOutput);
        }
        public void AddPostprocess(AnimationPostprocess postprocess, float blendInTime = 0f)
        {
            Assert.IsFalse(IsRegisteredToManager);

            // A postprocess already in the chain is ignored.
            if (m_postprocessChain.Find(item => item.Animation == postprocess) != null)
                return;

            // When the graph is connected, the postprocess is connected now; otherwise
            // ConnectToPlayableGraph connects it later.
            if (IsConnectedToPlayableGraph)
                postprocess.ConnectToPlayableGraph(m_playableGraph, postprocess.GetPlayable());

            // The chain stays sorted by Order; equal orders keep the order they were added in.
            var index = m_postprocessChain.FindIndex(item => item.Animation.Order > postprocess.Order);
            // Example: with orders 1, 3 and 3, a new 3 finds no greater order and is appended,
            // while a new 2 goes in at index 1.
            m_postprocessChain.Insert(index < 0 ? m_postprocessChain.Count : index, new AnimationPostprocessMetadata
            {
                Animation = postprocess,
                CurrentBlendTime = 0f,
                BlendDuration = blendInTime,
                OriginalWeight = postprocess.Weight,
                State = blendInTime > Math.ZeroTolerance ? AnimationPostprocessState.BlendingIn : AnimationPostprocessState.Active,
                IsProcessingActive = postprocess.IsProcessingActive,
            });

            postprocess.Animator = this;
        }

        public void AddPostprocess(IAnimatorPostprocessBase postprocess, float blendInDuration = 0f)
        {
            Assert.IsTrue(Application.isEditor);
            Assert.IsNotNull(postprocess);

            // A wrapper that carries an AnimationPostprocess is added to the chain instead of as a
            // job.
            if (postprocess.GetPostprocess() != null)
            {
                AddPostprocess(postprocess.GetPostprocess(), blendInDuration);
                return;
            }

            // A job-based postprocess runs as a playable of its own, blended in by its entry.
            var playable = postprocess.ConstructPlayable(m_playableGraph);
            // A job entry starts at weight 0 and blends toward 1 over its blend-in in
            // RunPostprocessChain.
            m_animatorPostprocessJobDatas.Add(new AnimatorPostprocessData { Postprocess = postprocess, Playable = playable, BlendDuration = blendInDuration });
            postprocess.OnAddedToAnimator(this, playable);
        }

        public void RemovePostprocess(IAnimatorPostprocessBase postprocessToRemove, float blendOutDuration = 0f)
        {
            Assert.IsTrue(Application.isEditor);
            Assert.IsNotNull(postprocessToRemove);

            // A postprocess with no job entry is removed from the chain through its wrapped
            // AnimationPostprocess.
            var i = m_animatorPostprocessJobDatas.FindIndex(item => item.Postprocess == postprocessToRemove);
            if (i == -1)
            {
                RemovePostprocess(postprocessToRemove.GetPostprocess(), blendOutDuration);
            }
            else if (blendOutDuration <= Math.ZeroTolerance)
            {
                RemoveAnimatorPostprocessDataAt(i);
            }
            else
            {
                // Blended out from its current weight by RunPostprocessChain, then removed.
                var entry = m_animatorPostprocessJobDatas[i];
                // The flag reverses the weight's direction; the entry leaves once the weight
                // reaches 0.
                entry.Removed = true;
                entry.BlendDuration = blendOutDuration;
                m_animatorPostprocessJobDatas[i] = entry;
            }
        }

        public void RemovePostprocessImmediate(IAnimatorPostprocessBase postprocessToRemove)
        {
            Assert.IsNotNull(postprocessToRemove);

            RemovePostprocess(postprocessToRemove, 0f);
        }

        public void RemovePostprocessImmediate(AnimationPostprocess postprocess)
        {
            RemovePostprocess(postprocess, 0f);
        }

        private void RemovePostprocessJobAt(int index)
        {
            // Removes the chain entry at index, restores the postprocess's own weight, disconnects
            // it and clears its animator. Callers looping over the chain step their index back.
            Assert.IsFalse(IsRegisteredToManager);

            var postprocessMetadata =
                m_postprocessChain[index];
            var postprocess = postprocessMetadata.Animation;
            m_postprocessChain.RemoveAt(index);

            // The chain wrote blended weights into Weight; the postprocess leaves with its own.
            postprocess.Weight = postprocessMetadata.OriginalWeight;
            if (IsConnectedToPlayableGraph)
                postprocess.DisconnectFromPlayableGraph(m_playableGraph);
            postprocessMetadata.Animation.Animator = null;
        }

        private void RemoveAnimatorPostprocessDataAt(int index)
        {
            // The postprocess is told it was removed before its playable is destroyed.
            var entry = m_animatorPostprocessJobDatas[index];
            m_animatorPostprocessJobDatas.RemoveAt(index);
            entry.Postprocess.OnRemovedFromAnimator();
            entry.Playable.Destroy();
        }

        public void RemovePostprocess(AnimationPostprocess postprocess, float blendOutTime = 0f)
        {
            Assert.IsFalse(IsRegisteredToManager);

            // A postprocess not in the chain is ignored.
            var i = m_postprocessChain.FindIndex(item => item.Animation == postprocess);
            if (i == -1)
                return;

            var postprocessMetadata = m_postprocessChain[i];
            var data = postprocessMetadata;

            if (blendOutTime <= Math.ZeroTolerance)
            {
                RemovePostprocessJobAt(i);
            }
            else
            {
                // A blend-in still running turns around, so the weight falls from where it is.
                data.CurrentBlendTime = data.State == AnimationPostprocessState.BlendingIn ? (1f - data.CurrentBlendTime / data.BlendDuration) * blendOutTime : 0f;
                // Example: 0.1 s into a 0.4 s blend-in with a 0.2 s blend-out, the clock becomes
                // 0.75 × 0.2 = 0.15. The weight starts at 25%, as before.
                data.State = AnimationPostprocessState.BlendingOut;
                data.BlendDuration = blendOutTime;
                m_postprocessChain[i] = data;
            }
        }

        // Updates the animator after crossfades, clips and blends were edited in the inspector
        public void OnChangedThroughInspector()
        {
            ClearPools(); 
        }

        public void Clear()
        {
            // Each layer is cleared in turn, which stops its requests and raises their stop
            // callbacks.
            var layers = new List<Layer>(m_layers);
            for (var i = 0; i < layers.Count; i++)
            {
                layers[i].Clear();
            }
        }

        private void Awake()
        {
            AssureInitialized();
        }

        public void AssureInitialized()
        {
            // Runs once per component; Awake and OnEnable both call it.
            if (m_initialized)
                return;
            m_initialized = true;

            PerformSharedInitialization();
        }

        private void PerformSharedInitialization()
        {
            // Without an AnimatedObject, the component's own object is animated.
            AnimatedObject = AnimatedObject == null ? gameObject : AnimatedObject;

            m_postprocessGroupManager.Initialize();

            IsValid = true;
            IsRegisteredToManager = false;

            if (AnimatedObject != null)
            {
                var animator = AnimatedObject.GetComponent<Animator>();
                m_unityAnimator = animator;
                if (animator != null)
                {
                    // The Unity Animator is switched off, since this component evaluates its own
                    // graph.
                    animator.enabled = false;
                    animator.updateMode = AnimatorUpdateMode.Normal;
                    animator.cullingMode = AnimatorCullingMode.BasedOnRenderers;
                }
            }

            // These renderers drive IsVisible.
            RenderersForVisibility = AnimatedObject.GetComponentsInChildren<Renderer>().ToArray();

            // [NR] - Clears a possible leak from a previous play mode session that never started the game
            m_postprocessChain.Clear();
            StartedNewAnimation = true;
            
            {
                // A graph left from earlier is destroyed before a new one is made.
                if (m_playableGraph.IsValid()) m_playableGraph.Destroy();

                m_playableGraph = PlayableGraph.Create(this.name + " : Playable Graph");

                // Manual time mode: the graph advances only when evaluated with an explicit step.
                m_playableGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                m_playableGraph.SetResolveMode(PlayableGraphResolveMode.InBetween);

                m_playableOutput = AnimationPlayableOutput.Create(m_playableGraph, name, m_unityAnimator);
                m_proxyOutput = AnimationMixerPlayable.Create(m_playableGraph);
                m_layerMixer = AnimationLayerMixerPlayable.Create(m_playableGraph);
            }

            // The base layer comes first, then the definition's additional layers in their order.
            m_layers.Clear();
            // The base layer's blend duration is the definition's transition Duration, or 0
            // without a transition.
            m_layers.Add(new Layer(this, new MoonAnimatorLayerDefinition
            {
                Name = MoonAnimatorLayerName.BaseLayer,
                BlendDuration = Definition.Transition != null ? Definition.Transition.Duration : 0f,
                Transition = Definition.Transition,
            }));
            foreach (var layerDefinition in Definition.AdditionalLayers)
            {
                m_layers.Add(new Layer(this, layerDefinition));
            }

            // Layer i feeds port i of the layer mixer, the base layer at the bottom.
            m_layerMixer.SetInputCount(m_layers.Count);
            // Port 0, the base layer, keeps the mixer's default of override without a mask.
            for (var i = 1; i < m_layers.Count; ++i)
            {
                m_layerMixer.SetLayerAdditive((uint)i, m_layers[i].Definition.IsAdditive);
                if (m_layers[i].Definition.Mask != null)
                    m_layerMixer.SetLayerMaskFromAvatarMask((uint)i, m_layers[i].Definition.Mask);
            }
        }

        /// <summary>
        /// The counterpart of UnregisterAndDeconnectPlayableGraph: the postprocesses join the graph
        /// and the animator is handed to the system that evaluates it every frame.
        /// </summary>
        private void RegisterAndConnectPlayableGraph()
        {
            // Connection and registration are each done once; repeated calls do nothing until
            // unregistered.
            if (!IsConnectedToPlayableGraph)
                ConnectToPlayableGraph();

            if (!IsRegisteredToManager)
            {
                m_instance = MoonAnimatorSystem.RegisterAnimator(this);
                IsRegisteredToManager = true;
                // OnAnimatorMove forwards root motion only while this is set.
                m_isInitializedForParallelUpdate = true;
            }
        }

        private void OnEnable()
        {
            AssureInitialized();
            RegisterAndConnectPlayableGraph();

            // Subscribers hear of the enable after registration.
            if (OnEnabled != null) OnEnabled();
        }

        private void OnDisable()
        {
            // Unregisters first, so the system stops evaluating before subscribers hear of the
            // disable.
            UnregisterAndDeconnectPlayableGraph();

            if (OnDisabled != null) OnDisabled();
        }

        private void OnDestroy()
        {
            // Marked invalid before teardown, so anything checking IsValid sees it during
            // teardown.
            IsValid = false;

            PerformSharedDeinitialization();

            RemoveReferences();
        }

        private void RemoveReferences()
        {
            // Drops the subscribers of these events so they are not kept by a destroyed component.
            OnProcessRootMotion = null;
            OnProcessRootRotation = null;
            OnPlayAnimation = null;
            OnStopAnimation = null;
            OnFloatParameterSet = null;
            OnEvent = null;
            OnWwiseEvent = null;
        }

        private void ClearPools()
        {
        }

        /// <summary>
        /// Stops every animation of the layers and drops the preview animations and blend trees.
        /// </summary>
        private void CleanUp()
        {
            // Requires the preview list to exist, which InitializePreviewResources ensures.
            Clear();
            m_previewAnimations.Clear();
            ClearPreviewBlendTreesRoots();
        }

        private void UnregisterAndDeconnectPlayableGraph()
        {
            if (IsConnectedToPlayableGraph)
                DisconnectFromPlayableGraph();

            if (IsRegisteredToManager)
            {
                // The instance handle is given back and reset, so a later enable registers afresh.
                MoonAnimatorSystem.UnregisterAnimator?.Invoke(m_instance);
                m_instance = default;
                IsRegisteredToManager = false;
                m_isInitializedForParallelUpdate = false;
            }
        }

        private void PerformSharedDeinitialization()
        {
            UnregisterAndDeconnectPlayableGraph();

            // Entries are removed from the end, which keeps the indices valid and restores each
            // postprocess's weight.
            while (m_postprocessChain.Count > 0)
            {
                RemovePostprocessJobAt(m_postprocessChain.Count - 1);
            }

            while (m_animatorPostprocessJobDatas.Count > 0)
            {
                RemoveAnimatorPostprocessDataAt(m_animatorPostprocessJobDatas.Count - 1);
            }

            m_postprocessGroupManager.Deinitialize();

            // Layers are dropped without clearing them, so no stop callbacks are raised here.
            m_layers.Clear();
        }

        /// <summary>
        /// Updates every layer in order, since a layer leaves to the layers below it what its
        /// clips do not animate.
        /// m_topologyChanged is set here and cleared at the start of each frame.
        /// </summary>
        private LayersUpdateResult UpdateLayers(float deltaTime)
        {
            var anyAnimActive = false;

            for (var i = 0; i < m_layers.Count; ++i)
            {
                var layer = m_layers[i];
                // The weight updates after UpdateLayer, so it sees this frame's requests.
                var topologyChanged = layer.UpdateLayer(deltaTime);
                layer.UpdateWeight(deltaTime);
                // A layer with nothing playing neither counts as active nor reports a tree change.
                if (!layer.HasAnimationsPlaying)
                    continue;
                anyAnimActive = true;
                if (topologyChanged)
                    m_topologyChanged = true;
            }

            return new LayersUpdateResult
            {
                AnyActive = anyAnimActive,
                TopologyChanged = m_topologyChanged,
            };
        }

        /// <summary>
        /// Per frame, in this order: group and blend weights are advanced, group job data is
        /// reset, postprocesses prepare, job datas whose blend-out ended are pruned, the others
        /// get their weight, data is bound to groups, and then the modification jobs are scheduled.
        /// </summary>
        private void RunPostprocessChain(float deltaTime)
        {
            var groupCount = m_postprocessGroupManager.PostprocessGroupCount;
            m_postprocessGroupManager.Update(deltaTime);

            // modulate mixing weights:
            // IN: original weight growing from 0 to 1 for blending in
            // OUT: original weight shrinking from 1 to 0 for removing
            var processChainLength = m_postprocessChain.Count;
            // Each entry's weight is derived from its OriginalWeight by state, then written into
            // the postprocess and back into the list.
            for (var i = 0; i < processChainLength; ++i)
            {
                var postprocessMetadata = m_postprocessChain[i];
                var newWeight = postprocessMetadata.OriginalWeight;
                var currentBlendTime = postprocessMetadata.CurrentBlendTime + deltaTime;

                switch (postprocessMetadata.State)
                {
                    case AnimationPostprocessState.Inactive:
                        break;

                    case AnimationPostprocessState.BlendingIn:
                        {
                            // The sibling BlendingOut case scales down instead; for example, 0.2 s
                            // into a 0.5 s blend-out leaves 60% of the weight.
                            var f = postprocessMetadata.BlendDuration;
                            // When blending in completes, the clock resets and the weight goes
                            // back to the original value. Until then it scales linearly. Example:
                            // 0.1 s into a 0.4 s blend gives 25% of the original weight.
                            if (currentBlendTime >= f)
                            {
                                currentBlendTime = 0f;
                                postprocessMetadata.State = AnimationPostprocessState.Active;
                                newWeight = postprocessMetadata.OriginalWeight;
                            }
                            else
                            {
                                newWeight *= currentBlendTime / f;
                            }
                            break;
                        }

                    case AnimationPostprocessState.Active:
                        // A weight set while active is kept, and a later blend-out starts from it.
                        postprocessMetadata.OriginalWeight = postprocessMetadata.Animation.Weight;
                        // Every frame the postprocess's current weight is taken as its new
                        // original.
                        newWeight = postprocessMetadata.OriginalWeight;
                        break;

                    case AnimationPostprocessState.BlendingOut:
                        {
                            var f = postprocessMetadata.BlendDuration;
                            if (currentBlendTime >= f)
                            {
                                currentBlendTime = 0f;
                                postprocessMetadata.State = AnimationPostprocessState.Inactive;
                                newWeight = 0f;
                                // The entry is removed while iterating, so i and the length are
                                // stepped back, and nothing is written back for it.
                                RemovePostprocessJobAt(i);
                                --i;
                                --processChainLength;
                                continue;
                            }
                            else
                            {
                                newWeight *= 1f - currentBlendTime / f;
                            }
                            break;
                        }

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (postprocessMetadata.IsProcessingActive != postprocessMetadata.Animation.IsProcessingActive)
                {
                    // A change of processing state reconnects the postprocess, while the graph is
                    // connected.
                    postprocessMetadata.IsProcessingActive = postprocessMetadata.Animation.IsProcessingActive;

                    if (IsConnectedToPlayableGraph)
                    {
                        var postprocess = postprocessMetadata.Animation;
                        postprocess.DisconnectFromPlayableGraph(m_playableGraph);
                        postprocess.ConnectToPlayableGraph(m_playableGraph, postprocess.GetPlayable());
                    }
                }

                postprocessMetadata.CurrentBlendTime = currentBlendTime;
                postprocessMetadata.Animation.Weight = newWeight;
                m_postprocessChain[i] = postprocessMetadata;
            }

            // reset jobs
            m_postprocessGroupManager.EnableAllGroups();
            if (m_postprocessGroupManager.Initialized)
                m_postprocessGroupManager.PrepareForNextFrame();
            for (var i = 0; i < groupCount; ++i)
            {
                var transformGroup = m_postprocessGroupManager.GetPostprocessGroup(i);
                transformGroup.jobData = default;
            }

            var animatorPostprocessDataCount = m_animatorPostprocessJobDatas.Count;
            for (var i = 0; i < animatorPostprocessDataCount; ++i)
            {
                var entry = m_animatorPostprocessJobDatas[i];
                // A job entry's weight moves linearly from where it is toward 1 over its blend-in,
                // or toward 0 over its blend-out once Removed.
                var step = entry.BlendDuration > Math.ZeroTolerance ? deltaTime / entry.BlendDuration : 1f;
                // Example: a blend of 0.25 s at frames of 0.05 s moves 0.2 per frame, reaching
                // full weight in 5 frames; a blend of 0 jumps at once.
                entry.Weight = Mathf.Clamp01(entry.Weight + (entry.Removed ? -step : step));
                m_animatorPostprocessJobDatas[i] = entry;
            }

            // let all animation postprocess nodes prepare the postprocess data
            // reprepare only if the processing is active
            {
                // Only entries with processing on prepare their group data.
                var postpocessGroups = m_postprocessGroupManager.PostprocessGroups;
                for (var i = 0; i < processChainLength; ++i)
                {
                    var postprocessMetadata = m_postprocessChain[i];
                    if (postprocessMetadata.IsProcessingActive)
                    {
                        postprocessMetadata.Animation.PrepareForEvaluation(
                            postpocessGroups
                        );
                    }
                }

                // A job entry whose blend-out has ended leaves the graph.
                for (var j = 0; j < animatorPostprocessDataCount; ++j)
                {
                    // An entry that is removed and at weight 0 leaves, and the index and count
                    // step back so none is skipped.
                    var entry = m_animatorPostprocessJobDatas[j];
                    if (!entry.Removed || entry.Weight > 0f)
                        continue;
                    RemoveAnimatorPostprocessDataAt(j);
                    --j;
                    --animatorPostprocessDataCount;
                }
            }

            for (var j = 0; j < animatorPostprocessDataCount; ++j)
            {
                var entry = m_animatorPostprocessJobDatas[j];
                // Each job gets its weight and the frame step, then its pre-evaluation hook.
                entry.Postprocess.UpdateAnimatorPostprocessData(entry.Playable, new AnimatorPostprocessUpdateData { Weight = entry.Weight, DeltaTime = deltaTime });
                entry.Postprocess.OnPreEvaluation(
                    this,
                    entry.Playable,
                    deltaTime
                );
            }

            // send the bindings to the job data:
            // bind animation postprocess jobs with transform groups
            {
                var postprocessGroupManager = m_postprocessGroupManager;
                var postprocessGroups = postprocessGroupManager.PostprocessGroups;
                var transformGroups = postprocessGroupManager.TransformGroups;

                for (var i = 0; i < groupCount; ++i)
                {
                    // The root motion group is not bound here.
                    if (i == AnimationPostprocessGroupManager.RootMotionPostprocessGroupIndex)
                        continue;
                    ref var transformGroup = ref transformGroups[i];
                    ref var htransformGroup = ref postprocessGroups[i];
                    htransformGroup.binding.DataBinding(transformGroup.transformHandles, transformGroup.propertyHandles);
                    htransformGroup.jobData.DataBinding(transformGroup.transformWriteBufferHandle);
                }

                for (var j = 0; j < animatorPostprocessDataCount; ++j)
                {
                    var entry = m_animatorPostprocessJobDatas[j];
                    entry.Postprocess.BindDataToGroups(postprocessGroupManager);
                }
            }

            // let the debug transform drawer show the post-evaluation state
            if (DebugTransformsDrawer.DebugTransformsDrawerExistence == 1)
            {
                // Debug view only, active when the drawer reports it exists.
                DebugTransformsDrawer.UpdateTransfromAccessPool(this.GetHashCode().ToString(), m_postprocessGroupManager.PostprocessGroups);
            }

            // Only job type updates are inside the chain, so the modification jobs of the groups
            // are scheduled manually through the corresponding transform group
            for (var i = 0; i < m_postprocessGroupManager.PostprocessGroups.Length; i++)
            {
                // Only groups with property modifications schedule a job, and each job depends on
                // the combined dependency of those before it.
                if (m_postprocessGroupManager.PostprocessGroups[i].jobData.propertyModifications.Length > 0)
                {
                    m_postprocessGroupManager.PreviouslyScheduledTransformPostprocessJob.CombinedDependency = m_postprocessGroupManager.PostprocessGroups[i].jobData.ScheduleModificationJob(
                        m_postprocessGroupManager.TransformGroups[i].transformHandles,
                        m_postprocessGroupManager.PreviouslyScheduledTransformPostprocessJob.CombinedDependency
                    );
                }

            }
        }

        private void SaveCurrentAnimatedObjectPose()
        {
            // Falls back to this component's object when AnimatedObject is unset.
            var obj = AnimatedObject != null ? AnimatedObject : gameObject;
            if (obj == null) return;

            // The pose is saved anew on entering preview and kept while in it.
            if (!IsInPreview)
            {
                m_previewTransformsBackup.Clear();
                SaveTransformRecursively(obj.transform);
            }

            var o = AnimatedObject == null ? gameObject : AnimatedObject;

            if (PlayableGraph.IsValid())
            {
                m_playableOutput.SetAnimationStreamSource(null);
                m_playableOutput.SetAnimationStreamSource(o.transform);
            }
        }

        /// <summary>
        /// Records each transform's world position and rotation. A transform with non-unit local
        /// scale stops the recursion, so its children are not saved.
        /// </summary>
        private void SaveTransformRecursively(Transform t)
        {
            // World position and rotation are recorded, with lossy scale.
            var tp = t.position;
            var tr = t.rotation;

            m_previewTransformsBackup.Add(new TransformData
            {
                IsJoint = false,
                Transform = t,
                Postion = tp,
                Rotation = tr,
                Scale = t.lossyScale,
                DebugName = t.name,
            });


            // A unit-scale transform also gets an IsJoint entry, and its children are saved. A
            // transform with any other scale, such as 2, gets one entry and its subtree is
            // skipped.
            if (t.localScale != UnityEngine.Vector3.one)
                return;

            {
                // [NR] - The scale of these transforms must be ignored
                m_previewTransformsBackup.Add(new TransformData
                {
                    IsJoint = true,
                    Transform = t,
                    Postion = tp,
                    Rotation = tr,
                    Scale = t.lossyScale,
                    DebugName = t.name,
                });
            }

            for (var i = 0; i < t.childCount; i++)
                SaveTransformRecursively(t.GetChild(i));
        }

        private void RestoreSavedAnimatedObjectPose()
        {
            var obj = AnimatedObject != null ? AnimatedObject : gameObject;
            if (obj == null) return;

            var j = 0;
            foreach (var transform in m_previewTransformsBackup)
            {
                // Regular entries get their world pose back and local scale one; IsJoint entries
                // only have their local scale reset to one.
                if (!transform.IsJoint)
                {
                    transform.Transform.position = transform.Postion;
                    transform.Transform.rotation = transform.Rotation;
                    transform.Transform.localScale = UnityEngine.Vector3.one;
                    ++j;
                }
                else
                {
                    transform.Transform.localScale = UnityEngine.Vector3.one;
                }
            }
        }

        private void RestoreSavedAnimatedObjectJointsPose()
        {
            var transformSize = m_previewTransformsBackup.Count;

            // Each saved entry that matches a listed joint gets its pose back and a uniform
            // LocalObjectScale. A unit-scale transform has two entries and is set twice, to the
            // same values.
            for (var i = 0; i < transformSize; i++)
            {
                var jointCount = LocalObjectScaleJoints.Length;
                for (var j = 0; j < jointCount; j++)
                {
                    var joint = LocalObjectScaleJoints[j];

                    var transformData = m_previewTransformsBackup[i];
                    if (transformData.Transform == joint)
                    {
                        transformData.Transform.position = transformData.Postion;
                        transformData.Transform.rotation = transformData.Rotation;
                        transformData.Transform.localScale = new UnityEngine.Vector3(LocalObjectScale, LocalObjectScale, LocalObjectScale);
                    }
                }
            }
        }

        private void OnAnimatorMove()
        {
            // Root motion is forwarded only while registered for update.
            if (!m_isInitializedForParallelUpdate) return;

            Vector3 position = UnityAnimator.rootPosition;
            Quaternion rotation = UnityAnimator.rootRotation;

            OnProcessRootMotion?.Invoke(position);
            OnProcessRootRotation?.Invoke(rotation);
        }

        private Layer GetLayer(MoonAnimatorLayerName layerName)
        {
            // Linear search by name; returns null when no layer has it.
            for (var i = 0; i < m_layers.Count; ++i)
            {
                if (!string.Equals(m_layers[i].Name, layerName))
                    continue;
                return m_layers[i];
            }

            return null;
        }

        public bool ContainsLayer(MoonAnimatorLayerName layerName)
        {
            for (var i = 0; i < m_layers.Count; ++i)
                if (string.Equals(m_layers[i].Name, layerName))
                    return true;
            return false;
        }

        private UnityEngine.Playables.Playable GetRootPlayable()
        {
            // A single layer returns its root directly, without the layer mixer or any weight.
            if (m_layers.Count == 1)
                return m_layers[0].GetRootPlayable();
            m_layerMixer.SetInputCount(m_layers.Count);
            for (var i = 0; i < m_layers.Count; ++i)
            {
                var root = m_layers[i].GetRootPlayable();
                // A layer that has played nothing yet leaves its port empty.
                if (!root.IsValid())
                    continue;
                // Each layer that has a root feeds its own port at the layer's weight; for
                // example, base 1 and an additional layer at 0.4.
                m_layerMixer.ConnectInput(i, root, 0);
                m_layerMixer.SetInputWeight(i, m_layers[i].Weight);
            }

            return m_layerMixer;
        }

        #region Wem Restriction Logic

        private void UpdateSystemRegistration()
        {
            {
                // The output connects to the layer mixer, the graph is set to manual time and the
                // pre-evaluation step runs with Unity's frame delta; that step reconnects the
                // output itself.
                m_playableOutput.ConnectToInput(m_layerMixer);
                m_playableGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

                OnBeforePlayableGraphEvaluated(Time.deltaTime);
            }
        }

        #endregion
    }
}
