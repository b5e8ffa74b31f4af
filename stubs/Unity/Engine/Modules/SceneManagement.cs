// Stand-in for the Unity engine: UnityEngine.SceneManagement (one scene, built by the player: the namespace only).
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { }
}
