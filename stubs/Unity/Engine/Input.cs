// Stand-in for the Unity engine: the legacy Input class. Its state is set by the player or a test
// (SetKey, mousePosition, mouseScrollDelta) and becomes current at the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Backspace = 8, Escape = 27 }

    public static class Input
    {
        static HashSet<KeyCode> next = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static void SetKey(KeyCode key, bool down) { if (down) next.Add(key); else next.Remove(key); }
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);

        internal static void AdvanceFrame()
        {
            before = held;
            held = new HashSet<KeyCode>(next);
        }
        internal static void Reset()
        {
            next.Clear(); held.Clear(); before.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
        }
    }
}
