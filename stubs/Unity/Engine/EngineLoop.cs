// Stand-in for the Unity engine: the frame loop (not a Unity class; the player and the tests drive it).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const int AudioChannels = 2, AudioFramesPerVideoFrame = 800;

        // Errors and exceptions logged so far (Debug.LogError, Debug.LogException).
        public static readonly List<string> Errors = new List<string>();

        // Raised each frame with the interleaved stereo mix pulled through OnAudioFilterRead.
        public static event Action<float[]> AudioMixed;

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Finds a message method (any access level, inherited too), cached per type.
        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == (name == "OnAudioFilterRead" ? 2 : 0)) { m = mi; break; }
            return methods[(type, name)] = m;
        }

        // Calls a message method if the object has one; an exception is logged and the loop goes on.
        internal static void Call(Object target, string name, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length > 0 ? args : null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject g in GameObject.all.ToArray())
                if (g.activeInHierarchy)
                    foreach (Component c in g.components)
                        if (c is MonoBehaviour b && b.engineOn) list.Add(b);
            return list;
        }

        public static void RunFrame()
        {
            Input.AdvanceFrame();
            InputSystem.InputSystem.AdvanceFrame();
            List<MonoBehaviour> running = Running();
            foreach (MonoBehaviour b in running)
                if (b && b.engineOn && !b.engineStarted) { b.engineStarted = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in running)
                if (b && b.engineOn && b.engineStarted) Call(b, "Update");
            foreach (MonoBehaviour b in running)
                if (b && b.engineOn && b.engineStarted) Call(b, "LateUpdate");

            var mix = new float[AudioFramesPerVideoFrame * AudioChannels];
            foreach (MonoBehaviour b in Running())
            {
                if (Find(b.GetType(), "OnAudioFilterRead") == null) continue;
                var data = new float[mix.Length];
                Call(b, "OnAudioFilterRead", data, AudioChannels);
                for (int i = 0; i < mix.Length; i++) mix[i] += data[i];
            }
            AudioMixed?.Invoke(mix);
        }

        // Runs n frames, stopping early when Application.Quit is called; returns whether it was.
        public static bool RunFrames(int n)
        {
            for (int i = 0; i < n && !Application.quitRequested; i++) RunFrame();
            return Application.quitRequested;
        }

        // The end of the program: OnApplicationQuit on every component, then everything is destroyed.
        public static void Shutdown()
        {
            foreach (GameObject g in GameObject.all.ToArray())
                foreach (Component c in g.components.ToArray())
                    if (c is MonoBehaviour b && b.engineAwoken) Call(b, "OnApplicationQuit");
            DestroyAll();
        }

        // A fresh start for tests: no objects, time at zero, no quit request, no logged errors, input released.
        public static void Reset()
        {
            DestroyAll();
            Time.captureDeltaTime = 0;
            Application.quitRequested = false;
            Errors.Clear();
            AudioMixed = null;
            RenderTexture.active = null;
            Screen.Reset();
            Input.Reset();
            InputSystem.InputSystem.ResetForTests();
        }

        static void DestroyAll()
        {
            foreach (GameObject g in GameObject.all.ToArray())
                if (g && g.transform.parent == null) Object.Destroy(g);
            GameObject.all.Clear();
        }
    }
}
