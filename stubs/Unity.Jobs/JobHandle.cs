// Stand-in for Unity.Jobs.JobHandle: here every job has already run when it is scheduled, so each handle is complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted
        {
            get { return true; }
        }

        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1)
        {
            return default(JobHandle);
        }
    }
}
