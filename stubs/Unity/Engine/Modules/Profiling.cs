// Stand-in for the Unity engine: UnityEngine.Profiling (no profiler: the namespace only).
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}
