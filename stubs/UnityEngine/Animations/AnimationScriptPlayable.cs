// Stands in for Unity's AnimationScriptPlayable and IAnimationJob: runs a struct job over the pose of its input.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Animations
{
    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);

        void ProcessRootMotion(AnimationStream stream);
    }

    internal sealed class AnimationScriptNode : PlayableNode
    {
        // The job struct, boxed: ProcessAnimation runs on the box, so what it changes stays.
        internal object JobData;
        internal bool ProcessInputs = true;

        internal AnimationScriptNode(PlayableGraphData graph, object jobData, int inputCount)
            : base(graph, inputCount)
        {
            JobData = jobData;
        }

        /// <summary>
        /// The pose of the first connected input (when inputs are processed; else the bind pose),
        /// then the job's ProcessRootMotion and ProcessAnimation over a stream on that pose.
        /// </summary>
        internal override AnimationPose EvaluatePose(AnimationEvaluation evaluation)
        {
            AnimationPose pose = null;
            if (ProcessInputs)
            {
                foreach (var input in Inputs)
                {
                    if (input != null && !input.Destroyed)
                    {
                        pose = evaluation.Evaluate(input);
                        break;
                    }
                }
            }
            pose ??= new AnimationPose(evaluation.Rig);

            var state = new AnimationStreamState(evaluation.Rig, pose, (float)Step);
            var job = (IAnimationJob)JobData;
            job.ProcessRootMotion(new AnimationStream(state));
            job.ProcessAnimation(new AnimationStream(state));
            state.Valid = false;
            return pose;
        }
    }

    public struct AnimationScriptPlayable : IPlayable, IEquatable<AnimationScriptPlayable>
    {
        private readonly PlayableHandle m_Handle;

        internal AnimationScriptPlayable(PlayableHandle handle)
        {
            m_Handle = handle.As<AnimationScriptNode>(nameof(AnimationScriptPlayable));
        }

        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0)
            where T : struct, IAnimationJob
        {
            return new AnimationScriptPlayable(new PlayableHandle(new AnimationScriptNode(graph.Data, jobData, inputCount)));
        }

        public PlayableHandle GetHandle() => m_Handle;

        private AnimationScriptNode Node => (AnimationScriptNode)m_Handle.Node;

        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => Node.JobData = jobData;

        public static implicit operator Playable(AnimationScriptPlayable playable) => new Playable(playable.m_Handle);

        public static explicit operator AnimationScriptPlayable(Playable playable) => new AnimationScriptPlayable(playable.GetHandle());

        public bool Equals(AnimationScriptPlayable other) => m_Handle == other.m_Handle;

        public override bool Equals(object obj) => obj is AnimationScriptPlayable other && Equals(other);

        public override int GetHashCode() => m_Handle.GetHashCode();
    }
}
