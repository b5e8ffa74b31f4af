// Stands in for the Unity engine (Input System package): an input event (the stand-in sends none).
namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputEventPtr
    {
    }
}
