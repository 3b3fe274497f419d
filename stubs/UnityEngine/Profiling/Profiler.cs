// Stand-in for the UnityEngine.Profiling namespace, which src imports without using any of it; this empty Profiler only gives the namespace a type.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}
