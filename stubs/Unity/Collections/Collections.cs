// Stand-in for the Unity engine: Unity.Collections (the namespace only).
namespace Unity.Collections
{
    public enum Allocator { }
}
