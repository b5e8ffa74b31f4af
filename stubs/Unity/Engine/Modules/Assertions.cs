// Stand-in for the Unity engine: UnityEngine.Assertions (the namespace only).
namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }
}
