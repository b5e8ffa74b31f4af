// Stand-in for the Unity engine: UnityEngine.Rendering (the namespace only).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
}
