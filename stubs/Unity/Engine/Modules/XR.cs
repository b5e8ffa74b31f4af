// Stand-in for the Unity engine: UnityEngine.XR (no headset here: the namespace only).
namespace UnityEngine.XR
{
    public static class XRSettings
    {
    }
}
