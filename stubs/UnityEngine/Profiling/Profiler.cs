// Stand-in for UnityEngine.Profiling.Profiler: named samples, which measure nothing here.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}
