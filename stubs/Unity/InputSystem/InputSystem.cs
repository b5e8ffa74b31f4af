// Stands in for the Unity engine (Input System package): the device list, device changes and the frame step.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        internal static readonly List<Gamepad> gamepads = new List<Gamepad>();
        internal static readonly List<Joystick> joysticks = new List<Joystick>();
        internal static Keyboard keyboard;
        internal static Gamepad gamepad;

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        static InputSystem()
        {
            ResetForTests();
        }

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            T device = new T();
            int sameType = s_Devices.FindAll(d => d.GetType() == typeof(T)).Count;
            if (sameType > 0)
                device.name += sameType;
            s_Devices.Add(device);
            switch (device)
            {
                case Keyboard k: keyboard = k; break;
                case Gamepad g: gamepads.Add(g); gamepad = g; break;
                case Joystick j: joysticks.Add(j); break;
            }
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            s_Devices.Remove(device);
            gamepads.Remove(device as Gamepad);
            joysticks.Remove(device as Joystick);
            if (keyboard == device) keyboard = null;
            if (gamepad == device) gamepad = gamepads.Count > 0 ? gamepads[gamepads.Count - 1] : null;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>Stand-in hook: the frame loop calls this at the start of each frame. The states set
        /// since the last call become current and the current ones become the previous frame's, as the
        /// engine applies queued input events before the frame's updates.</summary>
        public static void AdvanceFrame()
        {
            foreach (InputDevice device in s_Devices)
                foreach (InputControl control in device.allControls)
                    control.Advance();
        }

        /// <summary>Stand-in hook: fresh devices (one keyboard and gamepad, no joystick), no listeners.</summary>
        public static void ResetForTests()
        {
            s_Devices.Clear();
            gamepads.Clear();
            joysticks.Clear();
            keyboard = null;
            gamepad = null;
            onDeviceChange = null;
            AddDevice<Keyboard>();
            AddDevice<Gamepad>();
        }
    }

    public static class InputControlExtensions
    {
        [Flags]
        public enum Enumerate { IgnoreControlsInCurrentState = 2 }

        // The stand-in sends no input events, so there are no controls to list.
        public static IEnumerable<InputControl> EnumerateControls(this InputEventPtr eventPtr, Enumerate flags, InputDevice device = null, float magnitudeThreshold = 0)
        {
            return Array.Empty<InputControl>();
        }
    }
}
