// Stand-in for the Unity engine: UnityEngine.Networking (no network: the namespace only).
namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
    }
}
