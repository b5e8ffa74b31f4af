// Stand-in for the Unity engine: UnityEngine.Android (this is not Android: the namespace only).
namespace UnityEngine.Android
{
    public struct Permission
    {
    }
}
