/*
 * Turns keyboard, gamepad, generic joystick and on-screen touch state into per-frame answers for
 * game actions and menu navigation. Bindings live in a dictionary keyed by (GameInput, control
 * number). Control 0 holds global actions and controls 1 and up hold player pads. Each entry is an
 * InputConfig of up to three alternative Inputs, and any one of them counts. A query runs from
 * ButtonPressed or ButtonPressedThisFrame to IsPressed or IsPressedThisFrame for each Input, then
 * to the keyboard, the Gamepad layout, or a fallback that reads a Joystick by the same 1-based
 * index. Update builds repeating UI direction pulses, LateUpdate records each joystick's stick for
 * the next frame's edge tests, and a shared flag silences most queries while a text box has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Singleton MonoBehaviour reached through Instance. Each binding query reads
/// MainMenuManager.Instance.mainMenuSettings.inputData at call time, so that manager and its
/// settings must exist before ButtonPressed, ButtonPressedThisFrame or ButtonStrength is called.
/// </summary>
public class ZInputSystem : MonoBehaviour
{
    /// <summary>
    /// Source kind for an Input. IsPressed, PressedStrength and IsPressedThisFrame act only on
    /// Keyboard and Gamepad, and read None and Joypad as not pressed. Bindings captured from a
    /// generic joystick are stored as Gamepad, so the Joystick fallback in IsButtonPressed picks
    /// them up.
    /// </summary>
    public enum ControllerType
    {
        None,
        Keyboard,
        Gamepad,
        Joypad
    }

    /// <summary>
    /// Logical actions, paired with a control number to form the dictionary key. Values are
    /// explicit and grouped in blocks of hundreds, so adding a member does not renumber the
    /// existing ones.
    /// </summary>
    public enum GameInput
    {
        None = 0,
        Run = 1,
        SaveState = 2,
        LoadState = 3,
        StateSelect = 4,
        DisableBG0 = 100,  
        DisableBG1 = 101, 
        DisableBG2 = 102, 
        DisableBG3 = 103, 
        DisableObj = 104, 
        FastForward = 200,
        Rewind = 201, 
        Screenshot = 300, 
        /// <summary>
        /// The pad buttons U through SL are the ones SetDefaultController* bind per control number,
        /// and the ones the touch overlay can supply in ButtonPressed.
        /// </summary>
        U = 1000,
        D = 1001,
        L = 1002,
        R = 1003,
        A = 1004,
        B = 1005,
        X = 1006,
        Y = 1007,
        LB = 1008,
        RB = 1009,
        ST = 1010,
        SL = 1011,
    }

    /// <summary>
    /// Physical control on a pad. GetControllerButton maps every non-None member to a Gamepad
    /// control. GetJoystickButton maps only the face, shoulder, trigger, select and start members
    /// to a button ordinal; the four directions are read from a stick instead.
    /// </summary>
    public enum ButtonType
    {
        None = 0,
        U = 1, //DPad Up
        D = 2,
        L = 3,
        R = 4,
        BW = 5, //Button West (X)
        BE = 6, //Button East (A)
        BS = 7, //Button South (Cross)
        BN = 8, //Button North (Y)
        RT = 9, //Right Trigger (Analog) 
        LT = 10, //Left Trigger (Analog)
        RS = 11, //Right Shoulder
        LS = 12, //Left Shoulder
        ST = 13, //Button Start
        SL = 14,  //Button Select,
        LSB = 15, //Left Stick Button
        RSB = 16 //Right Stick Button
    }

    /// <summary>
    /// Set by the first Awake. A later instance destroys its own GameObject and leaves this
    /// unchanged.
    /// </summary>
    public static ZInputSystem Instance;
    
    /// <summary>
    /// Indexed like Joystick.all. Holds the first Vector2Control value of each joystick as read in
    /// LateUpdate, and during the next frame's Update IsButtonPressedThisFrame compares against it
    /// to detect a stick crossing 0.5. The list grows on demand and is never shrunk.
    /// </summary>
    private List<Vector2> prevJoystickValues = new List<Vector2>();

    // Pressing up down left and right with a controller causes spam (On the OG Xbox One Controller at least) This code handles that.
    private bool[] pressedMode = new bool[4];
    /// <summary>
    /// Seconds left before the next repeat pulse for each direction, indexed 0 up, 1 down, 2 left,
    /// 3 right. CheckDir sets it to 0.4 on a fresh press and to 0.075 after each repeat.
    /// </summary>
    private float[] pressedTimer = new float[4];
    /// <summary>
    /// One-frame pulses per direction, written by CheckDir in Update and read by UpPressedUI and
    /// its siblings. CheckDir clears each slot at the start of every frame, so a true value lasts a
    /// single frame.
    /// </summary>
    private bool[] isPressed = new bool[4];
    
    /// <summary>
    /// While true, ButtonPressed, ButtonPressedThisFrame, ButtonStrength, EscapePressed and every
    /// *PressedUI method report no input. OnInputBoxSelected and OnInputBoxDeselected set and clear
    /// it. CheckForAnyKeyOrButton, GetRewindValue and GetFFValue do not look at it.
    /// </summary>
    public bool _onInputBoxSelected = false;
    
    /// <summary>
    /// Optional on-screen controls. When null, touch is skipped everywhere. When set, its flags
    /// answer for control numbers 0 and 1 before the binding dictionary is consulted.
    /// </summary>
    public TouchManager _touchManager;
    
    /// <summary>
    /// Up to three alternative Inputs for one (GameInput, control) slot. A query succeeds if any
    /// one is pressed, tested in A, B, C order, and null slots read as not pressed. The order
    /// matters for ButtonStrength, which returns the strength of the first pressed slot.
    /// </summary>
    [Serializable]
    public class InputConfig
    {
        public Input inputA;
        public Input inputB;
        public Input inputC;

        /// <summary>
        /// Leaves all three slots null, so the config never reads as pressed until slots are
        /// filled.
        /// </summary>
        public InputConfig()
        {
        }

        /// <summary>
        /// Key, pad button and second key: A is keyCode on ctrlNo, B is button on pad ctrlNo2, C is
        /// keyCode2 on ctrlNo. For example, Left on a shared control becomes the A key, pad 1's
        /// D-pad left, and the Left arrow.
        /// </summary>
        public InputConfig(int ctrlNo, int ctrlNo2, Key keyCode, Key keyCode2, ButtonType button)
        {
            inputA = new Input();
            inputA.controllerNo = ctrlNo;
            inputA.ctrlType = ControllerType.Keyboard;
            inputA.keyCode = keyCode;
            
            inputB = new Input();
            inputB.controllerNo = ctrlNo2;
            inputB.ctrlType = ControllerType.Gamepad;
            inputB.button = button;

            inputC = new Input();
            inputC.controllerNo = ctrlNo;
            inputC.ctrlType = ControllerType.Keyboard;
            inputC.keyCode = keyCode2;
        }  
            
        /// <summary>
        /// Same as the five-argument form without a second key, leaving inputC null.
        /// </summary>
        public InputConfig(int ctrlNo, int ctrlNo2, Key keyCode, ButtonType button)
        {
            inputA = new Input();
            inputA.controllerNo = ctrlNo;
            inputA.ctrlType = ControllerType.Keyboard;
            inputA.keyCode = keyCode;
            
            inputB = new Input();
            inputB.controllerNo = ctrlNo2;
            inputB.ctrlType = ControllerType.Gamepad;
            inputB.button = button;
        }
        
        /// <summary>
        /// Gamepad-only binding. ctrlNo is the 1-based pad number, and inputB and inputC stay null.
        /// </summary>
        public InputConfig(int ctrlNo, ButtonType button)
        {
            inputA = new Input();
            inputA.controllerNo = ctrlNo;
            inputA.ctrlType = ControllerType.Gamepad;
            inputA.button = button;
        }

        /// <summary>
        /// Single key. Every default here passes ctrlNo 0, since the keyboard path in IsPressed
        /// never reads controllerNo.
        /// </summary>
        public InputConfig(int ctrlNo, Key keyCode)
        {
            inputA = new Input();
            inputA.controllerNo = ctrlNo;
            inputA.ctrlType = ControllerType.Keyboard;
            inputA.keyCode = keyCode;
        }

        /// <summary>
        /// Two alternative keys in slots A and B, for example W or the Up arrow for Up. inputC
        /// stays null.
        /// </summary>
        public InputConfig(int ctrlNo, Key keyCode, Key keyCode2)
        {
            inputA = new Input();
            inputA.controllerNo = ctrlNo;
            inputA.ctrlType = ControllerType.Keyboard;
            inputA.keyCode = keyCode;

            inputB = new Input();
            inputB.controllerNo = ctrlNo;
            inputB.ctrlType = ControllerType.Keyboard;
            inputB.keyCode = keyCode2;
        }
    }

    /// <summary>
    /// One physical binding. controllerNo is 0 for keyboard; for pads it is a 1-based index into
    /// Gamepad.all and, as a fallback, into Joystick.all. keyCode is read only when ctrlType is
    /// Keyboard, and button only when it is Gamepad.
    /// </summary>
    [Serializable]
    public class Input
    {
        public int controllerNo;
        public ControllerType ctrlType;
        public Key keyCode;
        public ButtonType button;
    }

    /// <summary>
    /// Keeps one live instance. A second copy destroys its GameObject and returns before
    /// subscribing, so OnDeviceChange is registered by the surviving instance only.
    /// </summary>
    void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        InputSystem.onDeviceChange += OnDeviceChange;
    }

    /// <summary>
    /// Unsubscribes so the input system stops calling into a destroyed component.
    /// </summary>
    void OnDestroy()
    {
        InputSystem.onDeviceChange -= OnDeviceChange;
    }

    /// <summary>
    /// Builds a fresh binding table: globals under control 0, control 1 as keyboard plus pad 1, and
    /// control 2 as pad 2 only. Every setter uses Dictionary.Add, so running one again on a table
    /// that already has its keys throws ArgumentException. Clear a control with
    /// RemoveInputDataOfController first.
    /// </summary>
    public static Dictionary<(ZInputSystem.GameInput, int), InputConfig> GetDefaultSave()
    {
        Dictionary<(GameInput, int), InputConfig> inputData = new Dictionary<(GameInput, int), InputConfig>();

        SetDefaultGlobals(inputData);

        SetDefaultControllerGamepadAndKeyboard(inputData, 1, 1);
        SetDefaultControllerGamepad(inputData, 2, 2);

        return inputData;
    }

    /// <summary>
    /// Deletes every binding whose control number matches. For example, controllerNo 2 removes all
    /// (x, 2) keys and leaves the globals at 0. The keys are copied into a list first because
    /// removing from a Dictionary while enumerating it throws.
    /// </summary>
    public void RemoveInputDataOfController(Dictionary<(GameInput, int), InputConfig> inputData, int controllerNo)
    {
        IEnumerable<(GameInput, int)> duplicates = inputData.Where(kvp => kvp.Key.Item2 == controllerNo).Select(kvp => kvp.Key).ToList();
        foreach (var duplicate in duplicates)
        {
            inputData.Remove(duplicate);
        }
    }

    /// <summary>
    /// Global actions keyed to control 0. Run is bound only to pad 1's right stick button.
    /// FastForward and Rewind take a key in slot A and pad 1's right or left trigger in slot B, so
    /// ButtonStrength reports the trigger's analog depth whenever the key is up.
    /// </summary>
    public static void SetDefaultGlobals( Dictionary<(GameInput, int), InputConfig> inputData )
    {
        inputData.Add((GameInput.Run, 0), new InputConfig(1, ButtonType.RSB));
        inputData.Add((GameInput.SaveState, 0), new InputConfig(0, Key.F2));
        inputData.Add((GameInput.LoadState, 0), new InputConfig(0, Key.F4));
        inputData.Add((GameInput.StateSelect, 0), new InputConfig(0, Key.F3));
        inputData.Add((GameInput.FastForward, 0), new InputConfig(0, 1, Key.Backquote, ButtonType.RT));
        inputData.Add((GameInput.Rewind, 0), new InputConfig(0, 1, Key.Backspace, ButtonType.LT));
    }

    /// <summary>
    /// Binds one control number to one pad: directions on the D-pad (plus the left stick, via
    /// IsButtonPressed), east for A, south for B, north for X, west for Y, and the shoulders for LB
    /// and RB. controlNo is the logical slot and gamepadNo the 1-based device index, and the two
    /// need not match.
    /// </summary>
    public static void SetDefaultControllerGamepad(Dictionary<(GameInput, int), InputConfig> inputData, int controlNo, int gamepadNo)
    {

        inputData.Add((GameInput.L, controlNo), new InputConfig(gamepadNo, ButtonType.L));
        inputData.Add((GameInput.R, controlNo), new InputConfig(gamepadNo, ButtonType.R));
        inputData.Add((GameInput.U, controlNo), new InputConfig(gamepadNo, ButtonType.U));
        inputData.Add((GameInput.D, controlNo), new InputConfig(gamepadNo, ButtonType.D));
        inputData.Add((GameInput.A, controlNo), new InputConfig(gamepadNo, ButtonType.BE));
        inputData.Add((GameInput.B, controlNo), new InputConfig(gamepadNo, ButtonType.BS));
        inputData.Add((GameInput.X, controlNo), new InputConfig(gamepadNo, ButtonType.BN));
        inputData.Add((GameInput.Y, controlNo), new InputConfig(gamepadNo, ButtonType.BW));
        inputData.Add((GameInput.LB, controlNo), new InputConfig(gamepadNo, ButtonType.LS));
        inputData.Add((GameInput.RB, controlNo), new InputConfig(gamepadNo, ButtonType.RS));
        inputData.Add((GameInput.ST, controlNo), new InputConfig(gamepadNo, ButtonType.ST));
        inputData.Add((GameInput.SL, controlNo), new InputConfig(gamepadNo, ButtonType.SL));
    }

    /// <summary>
    /// Keyboard-only layout: WASD or arrows for directions, I/K/U/J for A/B/X/Y, O or PageUp and L
    /// or PageDown for the shoulders, H or Enter for start, G or RightShift for select. All keys
    /// carry controller number 0.
    /// </summary>
    public static void SetDefaultControllerKeyboard(Dictionary<(GameInput, int), InputConfig> inputData, int controlNo)
    {
        int gamepadNo = 0;
        inputData.Add((GameInput.L, controlNo), new InputConfig(gamepadNo, Key.A, Key.LeftArrow));
        inputData.Add((GameInput.R, controlNo), new InputConfig(gamepadNo, Key.D, Key.RightArrow));
        inputData.Add((GameInput.U, controlNo), new InputConfig(gamepadNo, Key.W, Key.UpArrow));
        inputData.Add((GameInput.D, controlNo), new InputConfig(gamepadNo, Key.S, Key.DownArrow));
        inputData.Add((GameInput.A, controlNo), new InputConfig(gamepadNo, Key.I));
        inputData.Add((GameInput.B, controlNo), new InputConfig(gamepadNo, Key.K));
        inputData.Add((GameInput.X, controlNo), new InputConfig(gamepadNo, Key.U));
        inputData.Add((GameInput.Y, controlNo), new InputConfig(gamepadNo, Key.J));
        inputData.Add((GameInput.LB, controlNo), new InputConfig(gamepadNo, Key.O, Key.PageUp));
        inputData.Add((GameInput.RB, controlNo), new InputConfig(gamepadNo, Key.L, Key.PageDown));
        inputData.Add((GameInput.ST, controlNo), new InputConfig(gamepadNo, Key.H, Key.Enter)); 
        inputData.Add((GameInput.SL, controlNo), new InputConfig(gamepadNo, Key.G, Key.RightShift));
    }

    /// <summary>
    /// Merges the key and button layouts into one entry per action: slot A holds a key, slot B a
    /// pad button, and slot C a second key where there is one. Unlike SetDefaultControllerKeyboard,
    /// the shoulders get no second key here.
    /// </summary>
    public static void SetDefaultControllerGamepadAndKeyboard(Dictionary<(GameInput, int), InputConfig> inputData, int controlNo, int gamepadNo)
    {
        inputData.Add((GameInput.L, controlNo), new InputConfig(0, gamepadNo, Key.A, Key.LeftArrow, ButtonType.L));
        inputData.Add((GameInput.R, controlNo), new InputConfig(0, gamepadNo, Key.D, Key.RightArrow, ButtonType.R));
        inputData.Add((GameInput.U, controlNo), new InputConfig(0, gamepadNo, Key.W, Key.UpArrow, ButtonType.U));
        inputData.Add((GameInput.D, controlNo), new InputConfig(0, gamepadNo, Key.S, Key.DownArrow, ButtonType.D));
        inputData.Add((GameInput.A, controlNo), new InputConfig(0, gamepadNo, Key.I, ButtonType.BE));
        inputData.Add((GameInput.B, controlNo), new InputConfig(0, gamepadNo, Key.K, ButtonType.BS));
        inputData.Add((GameInput.X, controlNo), new InputConfig(0, gamepadNo, Key.U, ButtonType.BN));
        inputData.Add((GameInput.Y, controlNo), new InputConfig(0, gamepadNo, Key.J, ButtonType.BW));
        inputData.Add((GameInput.LB, controlNo), new InputConfig(0, gamepadNo, Key.O, ButtonType.LS));
        inputData.Add((GameInput.RB, controlNo), new InputConfig(0, gamepadNo, Key.L, ButtonType.RS));
        inputData.Add((GameInput.ST, controlNo), new InputConfig(0, gamepadNo, Key.H, Key.Enter, ButtonType.ST));
        inputData.Add((GameInput.SL, controlNo), new InputConfig(0, gamepadNo, Key.G, Key.RightShift, ButtonType.SL));
    }


    /// <summary>
    /// Logs the name of each control in a gamepad event whose value differs from the device's
    /// current state. IgnoreControlsInCurrentState skips the controls that did not change.
    /// </summary>
    private void OnInputSystemEvent(InputEventPtr eventPtr, InputDevice device)
    {
        if (device is Gamepad gamepad)
        {
            // Iterate over all controls in the event and check if they're pressed
            foreach (InputControl control in eventPtr.EnumerateControls(InputControlExtensions.Enumerate.IgnoreControlsInCurrentState))
            {
                Debug.Log("Any button pressed on " + gamepad.name + ": " + control.name);
            }
        }
    }

    /// <summary>
    /// The direction repeat state is rebuilt here every frame before UI code reads it. Scripts
    /// whose Update runs before this one see the previous frame's pulses.
    /// </summary>
    void Update()
    {
        CheckDirectionsHeld();
    }

    /// <summary>
    /// Runs after every Update, so these stored values are the previous frame's sticks when
    /// IsButtonPressedThisFrame runs next frame. Only the first Vector2Control of each joystick is
    /// read, which is the same one IsButtonPressed and CheckForAnyKeyOrButton use.
    /// </summary>
    void LateUpdate()
    {
        // Update prevJoystickValues with the latest controller joystick values
        for (int i = 0; i < Joystick.all.Count; i++)
        {
            // Pads the list so index i exists before the value below is assigned to it.
            if (prevJoystickValues.Count <= i)
            {
                prevJoystickValues.Add(new Vector2(0, 0));
            }
            
            Joystick joystick = Joystick.all[i];

            // A null entry stops the scan, leaving the stored values for later indexes unchanged
            // this frame.
            if (joystick == null)
            {
                break;
            }

            for (int j = 0; j < joystick.allControls.Count; j++)
            {
                if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.Vector2Control vector2Control)
                {
                    Vector2 value =  vector2Control.ReadValue();
                    prevJoystickValues[i] = value;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Edge detector over a caller-owned flag; it returns true only on the call where pressed goes
    /// from false to true. For example, calls with true, true, false, true return true, false,
    /// false, true.
    /// </summary>
    private bool GetPressedFrame(bool pressed, ref bool held)
    {
        if (pressed)
        {
            if (!held)
            {
                held = true;
                return true;
            }
        }
        else
        {
            held = false;
        }
        
        return false;
    }
    
    /// <summary>
    /// Back or cancel test. Outside gameplay (fromGame false), X or Y on any control 1 to 5 counts.
    /// In all cases, Escape or the global Run binding counts; Run is pad 1's right stick button, or
    /// the touch back button. The key and pad checks are edge-based, so holding one fires once.
    /// </summary>
    public bool EscapePressed(bool fromGame=false)
    {
        if (_onInputBoxSelected)
        {
            return false;
        }
        
        if (!fromGame)
        {
            // Control numbers 1 to 5 are scanned here and in the other UI helpers. Bindings on
            // control 0 or above 5 never drive menus.
            for (int i = 1; i <= 5; i++)
            {
                if (ButtonPressedThisFrame(i, GameInput.X) || ButtonPressedThisFrame(i, GameInput.Y))
                {
                    return true;
                }
            }
        }
        return (Keyboard.current != null && Keyboard.current[Key.Escape].wasPressedThisFrame) || ButtonPressedThisFrame(0, GameInput.Run);
    }
    
    /// <summary>
    /// Merges every source into one pressed edge and one held level per direction, then hands both
    /// to CheckDir. Touch supplies edges from its *PressedThisFrame flags, and its held state comes
    /// through ButtonPressed on control 1. Pads and keys on controls 1 to 5 supply both.
    /// </summary>
    private void CheckDirectionsHeld()
    {
        bool heldUp = false;
        bool pressedUp = false;
        
        bool heldDown = false;
        bool pressedDown = false;    
        
        bool heldLeft = false;
        bool pressedLeft = false;    
        
        bool heldRight = false;
        bool pressedRight = false;

        if (_touchManager != null)
        {
            if (_touchManager.upPressedThisFrame)
            {
                pressedUp = true;
            }
            if (_touchManager.downPressedThisFrame)
            {
                pressedDown = true;
            }
            if (_touchManager.leftPressedThisFrame)
            {
                pressedLeft = true;
            }
            if (_touchManager.rightPressedThisFrame)
            {
                pressedRight = true;
            }
        }
        
        for (int i = 1; i <= 5; i++)
        {
            heldUp |= ButtonPressed(i, GameInput.U);
            pressedUp |= ButtonPressedThisFrame(i, GameInput.U);
            
            heldDown |= ButtonPressed(i, GameInput.D);
            pressedDown |= ButtonPressedThisFrame(i, GameInput.D);
            
            heldLeft |= ButtonPressed(i, GameInput.L);
            pressedLeft |= ButtonPressedThisFrame(i, GameInput.L);
            
            heldRight |= ButtonPressed(i, GameInput.R);
            pressedRight |= ButtonPressedThisFrame(i, GameInput.R);
        }
        
        // The one-shot edge starts the repeat, and the continuous state drives the countdown.
        CheckDir(0, pressedUp, heldUp);
        CheckDir(1, pressedDown, heldDown);
        CheckDir(2, pressedLeft, heldLeft);
        CheckDir(3, pressedRight, heldRight);
    }

    /// <summary>
    /// Key repeat for one direction. A fresh press pulses at once and arms a 0.4 s delay. While the
    /// direction is held, the timer counts down by frame time, and once it drops below zero it
    /// pulses and rearms at 0.075 s. At 60 fps the first repeat lands about 25 frames after the
    /// press, then every 5th frame, since 0.075 minus 0.0167 per frame first goes negative on the
    /// fifth. A release leaves the timer as it is, and the next press resets it.
    /// </summary>
    void CheckDir(int idx, bool pressed, bool held)
    {
        // Cleared first so a pulse lasts only the frame in which it was set.
        isPressed[idx] = false;
        if (pressed)
        {
            pressedMode[idx] = true;
            isPressed[idx] = true;
            pressedTimer[idx] = 0.4f;
            return;
        }
        
        if (held)
        {
            pressedTimer[idx] -= Time.deltaTime;
            if (pressedTimer[idx] < 0)
            {
                isPressed[idx] = true;
                pressedTimer[idx] = 0.075f;
            }
        }
    }

    /// <summary>
    /// Returns this frame's up pulse from CheckDir, so holding gives a press, a pause, then steady
    /// repeats. Down, left and right read indexes 1, 2 and 3 the same way.
    /// </summary>
    public bool UpPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }
        
        return isPressed[0];
    }

    public bool DownPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }
        
        return isPressed[1];
    }

    public bool LeftPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }
        
        return isPressed[2];
    }

    public bool RightPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }
        
        return isPressed[3];
    }

    /// <summary>
    /// Shoulder buttons are edge-only with no repeat, unlike the directions.
    /// </summary>
    public bool LButtonPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }

        for (int i = 1; i <= 5; i++)
        {
            if (ButtonPressedThisFrame(i, GameInput.LB))
            {
                return true;
            }
        }

        return false;
    }

    public bool RButtonPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }


        for (int i = 1; i <= 5; i++)
        {
            if (ButtonPressedThisFrame(i, GameInput.RB))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A, B and start all confirm, on any control 1 to 5, for one frame per press.
    /// </summary>
    public bool AcceptPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }

        for (int i = 1; i <= 5; i++)
        {
            if (ButtonPressedThisFrame(i, GameInput.A) || ButtonPressedThisFrame(i, GameInput.B) || ButtonPressedThisFrame(i, GameInput.ST))
            {
                return true;
            }
        }

        return false;
    }

    
    /// <summary>
    /// North (X) on controls 1 to 5, once per press. EscapePressed also treats X as back when
    /// fromGame is false, so a caller that checks both in one frame sees both true.
    /// </summary>
    public bool TopButtonPressedUI()
    {
        if (_onInputBoxSelected)
        {
            return false;
        }

        for (int i = 1; i <= 5; i++)
        {
            if (ButtonPressedThisFrame(i, GameInput.X))
            {
                return true;
            }
        }

        return false;
    }
    
    

    // Returns true every frame
    public bool ButtonPressed(int controlNo, GameInput input)
    {
        // Level check over every slot. Touch is tried first, then the InputConfig for (input,
        // controlNo) is looked up and slots A, B, C are tested in order. An action with no entry,
        // or a null table, reads as not held.
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }

        if (_touchManager != null)
        {
            // Control 0 carries the global actions and control 1 the first player, so one overlay
            // serves both. A touch button never satisfies control 2 and up.
            if (controlNo is 0 or 1)
            {
                switch (input)
                {
                    case GameInput.Run:
                        if (_touchManager.buttonBackPressed)
                            return true;
                        break;
                    case GameInput.SaveState:
                        if (_touchManager.buttonSaveStatePressed)
                            return true;
                        break;
                    case GameInput.LoadState:
                        if (_touchManager.buttonLoadStatePressed)
                            return true;
                        break;
                    case GameInput.StateSelect:
                        if (_touchManager.buttonPickStatePressed)
                            return true;
                        break;
                    case GameInput.FastForward:
                        if (_touchManager.buttonFFPressed)
                            return true;
                        break;
                    case GameInput.Rewind:
                        if (_touchManager.buttonREWPressed)
                            return true;
                        break;
                    case GameInput.U:
                        if (_touchManager.upPressed)
                            return true;
                        break;
                    case GameInput.D:
                        if (_touchManager.downPressed)
                            return true;
                        break;
                    case GameInput.L:
                        if (_touchManager.leftPressed)
                            return true;
                        break;
                    case GameInput.R:
                        if (_touchManager.rightPressed)
                            return true;
                        break;
                    case GameInput.A:
                        if (_touchManager.buttonAPressed)
                            return true;
                        break;
                    case GameInput.B:
                        if (_touchManager.buttonBPressed)
                            return true;
                        break;
                    case GameInput.X:
                        if (_touchManager.buttonXPressed)
                            return true;
                        break;
                    case GameInput.Y:
                        if (_touchManager.buttonYPressed)
                            return true;
                        break;
                    case GameInput.LB:
                        if (_touchManager.buttonLPressed)
                            return true;
                        break;
                    case GameInput.RB:
                        if (_touchManager.buttonRPressed)
                            return true;
                        break;
                    case GameInput.ST:
                        if (_touchManager.buttonSTPressed)
                            return true;
                        break;
                    case GameInput.SL:
                        if (_touchManager.buttonSELPressed)
                            return true;
                        break;
                }
            }
        }
        
        // MainMenuManager.Instance and mainMenuSettings must be non-null here; the pattern only
        // guards against a null table.
        if (MainMenuManager.Instance.mainMenuSettings.inputData is {} _inputData)
        {
            var val = (input, controlNo);
            if (_inputData.ContainsKey(val))
            {
                InputConfig keys = _inputData[val];
                if (IsPressed(keys.inputA)) 
                    return true;
                if (IsPressed(keys.inputB)) 
                    return true;
                if (IsPressed(keys.inputC)) 
                    return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Analog level for an action, from 0 to 1, taken from the first pressed slot in A, B, C order.
    /// A key gives 1, a trigger its analog value, and other pad buttons 1. For example, FastForward
    /// with Backquote up and pad 1's right trigger pulled to 0.9 gives 0.9 from slot B. Touch is
    /// not consulted.
    /// </summary>
    public float ButtonStrength(int controlNo, GameInput input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return 0f;
        }

        if (MainMenuManager.Instance.mainMenuSettings.inputData is {} _inputData)
        {
            var val = (input, controlNo);
            if (_inputData.ContainsKey(val))
            {
                InputConfig keys = _inputData[val];
                if (IsPressed(keys.inputA)) 
                    return PressedStrength(keys.inputA);
                if (IsPressed(keys.inputB)) 
                    return PressedStrength(keys.inputB);
                if (IsPressed(keys.inputC)) 
                    return PressedStrength(keys.inputC);
            }
        }

        return 0f;
    }

    /// <summary>
    /// Dispatches one binding by source. Keyboard reads the key's held state on the current
    /// keyboard, and Gamepad goes to IsButtonPressed. A null slot or a missing keyboard reads as
    /// not pressed.
    /// </summary>
    bool IsPressed(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }
        
        if (input == null)
        {
            return false;
        }
        
        switch (input.ctrlType)
        {
            case ControllerType.Keyboard:
                return Keyboard.current != null && Keyboard.current[input.keyCode].isPressed;
            case ControllerType.Gamepad:
                return IsButtonPressed(input);
            default:
                return false;
        }
    }

    /// <summary>
    /// Keyboard gives only 0 or 1. Gamepad defers to ButtonPressedStrength, which is where trigger
    /// depth comes from.
    /// </summary>
    float PressedStrength(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return 0f;
        }
        
        if (input == null)
        {
            return 0f;
        }
        
        switch (input.ctrlType)
        {
            case ControllerType.Keyboard:
                return Keyboard.current != null && Keyboard.current[input.keyCode].isPressed ? 1f : 0f;
            case ControllerType.Gamepad:
                return ButtonPressedStrength(input);
            default:
                return 0f;
        }
    }

    // Fires once on button press
    public bool ButtonPressedThisFrame(int controlNo, GameInput input)
    {
        // Edge check over every slot. For touch, only Run and the three state actions are read,
        // through the same flags ButtonPressed reads. Touch directions reach the UI repeat logic
        // through CheckDirectionsHeld instead.
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }
        
        if (_touchManager != null)
        {
            if (controlNo is 0 or 1)
            {
                switch (input)
                {
                    case GameInput.Run:
                        if (_touchManager.buttonBackPressed)
                            return true;
                        break;
                    case GameInput.SaveState:
                        if (_touchManager.buttonSaveStatePressed)
                            return true;
                        break;
                    case GameInput.LoadState:
                        if (_touchManager.buttonLoadStatePressed)
                            return true;
                        break;
                    case GameInput.StateSelect:
                        if (_touchManager.buttonPickStatePressed)
                            return true;
                        break;
                }
            }
        }

        if (MainMenuManager.Instance.mainMenuSettings.inputData is {} _inputData)
        {
            var val = (input, controlNo);

            if (_inputData.ContainsKey(val))
            {
                InputConfig keys = _inputData[val];
                if (IsPressedThisFrame(keys.inputA)) 
                    return true;
                if (IsPressedThisFrame(keys.inputB)) 
                    return true;
                if (IsPressedThisFrame(keys.inputC)) 
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Right-stick rewind speed, active only when the rightStickGameSpeed setting is on. Any pad
    /// with its stick pushed right returns 0 at once; otherwise the last pad in Gamepad.all with a
    /// left push sets the value. For example, pad 1 at x = -0.3 and pad 2 at -0.8 gives 0.8, while
    /// pad 1 at -0.5 and pad 2 at 0.2 gives 0.
    /// </summary>
    public float GetRewindValue()
    {
        if (MainMenuManager.Instance == null || MainMenuManager.Instance.mainMenuSettings == null ||
            !MainMenuManager.Instance.mainMenuSettings.rightStickGameSpeed)
        {
            return 0f;
        }
        
        
        float val = 0f;
        foreach (Gamepad g in Gamepad.all)
        {
            if (g.rightStick.value.x > 0f)
            {
                return 0f;
            }
            else if (g.rightStick.value.x < 0f)
            {
                val = Mathf.Abs(g.rightStick.value.x);
            }
        }

        return val;
    }

    /// <summary>
    /// Fast-forward version of GetRewindValue: the last pad whose right stick points right sets the
    /// value. For example, pad 1 at 0.9 and pad 2 at 0.4 gives 0.4. Left pushes are ignored rather
    /// than cancelling.
    /// </summary>
    public float GetFFValue()
    {
        if (MainMenuManager.Instance == null || MainMenuManager.Instance.mainMenuSettings == null ||
            !MainMenuManager.Instance.mainMenuSettings.rightStickGameSpeed)
        {
            return 0f;
        }
        
        
        float val = 0f;
        foreach (Gamepad g in Gamepad.all)
        {
            if (g.rightStick.value.x > 0f)
            {
                val = Mathf.Abs(g.rightStick.value.x);
            }
        }

        return val;
    }

    
    /// <summary>
    /// Same dispatch as IsPressed but reading wasPressedThisFrame, so it is true only on the frame
    /// the key or button goes down.
    /// </summary>
    bool IsPressedThisFrame(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }
        
        if (input == null)
        {
            return false;
        }
        
        switch (input.ctrlType)
        {
            case ControllerType.Keyboard:
                return Keyboard.current != null && Keyboard.current[input.keyCode].wasPressedThisFrame;
            case ControllerType.Gamepad:
                return IsButtonPressedThisFrame(input);
            default:
                return false;
        }
    }

    /// <summary>
    /// Two-stage lookup by one 1-based number. First it tries Gamepad.all[controllerNo - 1], where
    /// each direction accepts either the D-pad or the left stick's matching half. If that reports
    /// nothing, it tries Joystick.all at the same index. A controllerNo of 0, or one beyond both
    /// lists, reads as not pressed.
    /// </summary>
    bool IsButtonPressed(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }

        if (input.controllerNo > 0)
        {
            // Count >= controllerNo keeps index controllerNo - 1 in range; for example, two pads
            // allow numbers 1 and 2.
            if (Gamepad.all.Count >= input.controllerNo)
            {
                Gamepad gamepad = Gamepad.all[input.controllerNo - 1];
                switch (input.button)
                {
                    case ButtonType.U:
                        if (gamepad.dpad.up.isPressed || gamepad.leftStick.up.isPressed)
                        {
                            return true;
                        }
                        break;
                    case ButtonType.D:
                        if (gamepad.dpad.down.isPressed || gamepad.leftStick.down.isPressed)
                        {
                            return true;
                        }
                        break;
                    case ButtonType.L:
                        if (gamepad.dpad.left.isPressed || gamepad.leftStick.left.isPressed)
                        {
                            return true;
                        }
                        break;
                    case ButtonType.R:
                        if (gamepad.dpad.right.isPressed || gamepad.leftStick.right.isPressed)
                        {
                            return true;
                        }
                        break;
                    default:
                        ButtonControl buttonControl = GetControllerButton(input);

                        if (buttonControl != null && buttonControl.isPressed)
                        {
                            return true;
                        }
                        break;
                }   

            }
        }
        // The joystick stage also runs when a Gamepad at that index exists but was idle, so both
        // lists feed the same binding.
        int idx = input.controllerNo - 1;
        if (idx >= 0)
        {
            if (idx < Joystick.all.Count)
            {
                Joystick joystick = Joystick.all[idx];
                
                if (joystick == null)
                {
                    return false;
                }

                // Directions come from the first Vector2Control, with a 0.5 threshold per axis.
                // For example, (0.3, 0.7) counts as up only. A joystick without such a control
                // reads as not pressed.
                if (input.button == ButtonType.U || input.button == ButtonType.D ||
                    input.button == ButtonType.L || input.button == ButtonType.R)
                {
                    for (int j = 0; j < joystick.allControls.Count; j++)
                    {
                        if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.Vector2Control vector2Control)
                        {
                            Vector2 value = vector2Control.ReadValue();
                            if (input.button == ButtonType.U)
                            {
                                return value.y > 0.5f;
                            }

                            if (input.button == ButtonType.D)
                            {
                                return value.y < -0.5f;
                            }

                            if (input.button == ButtonType.L)
                            {
                                return value.x < -0.5f;
                            }

                            if (input.button == ButtonType.R)
                            {
                                return value.x > 0.5f;
                            }

                            break;
                        }
                    }

                    return false;
                }

                // Other buttons are found by their position among the joystick's ButtonControls.
                // LSB, RSB and None have no position and read as not pressed.
                ButtonControl joybutton = GetJoystickButton(joystick, input.button);
                return joybutton?.isPressed ?? false;
            }
        }

        return false;
    }

    /// <summary>
    /// Gamepad-only level check, matching the first stage of IsButtonPressed but with no joystick
    /// fallback.
    /// </summary>
    bool IsGamepadPressed(Input input)
    {
        if (Gamepad.all.Count > input.controllerNo - 1)
        {
            Gamepad gamepad = Gamepad.all[input.controllerNo - 1];
            switch (input.button)
            {
                case ButtonType.U:
                    return gamepad.dpad.up.isPressed || gamepad.leftStick.up.isPressed;
                case ButtonType.D:
                    return gamepad.dpad.down.isPressed || gamepad.leftStick.down.isPressed;
                case ButtonType.L:
                    return gamepad.dpad.left.isPressed || gamepad.leftStick.left.isPressed;
                case ButtonType.R:
                    return gamepad.dpad.right.isPressed || gamepad.leftStick.right.isPressed;
                default:
                    ButtonControl buttonControl = GetControllerButton(input);

                    if (buttonControl == null)
                    {
                        return false;
                    }
                    return buttonControl.isPressed;
            }
        }

        return false;
    }

    /// <summary>
    /// Triggers return the Gamepad control's analog value, and every other button returns 1 or 0
    /// through IsButtonPressed. When no Gamepad exists at that index, only the 1-or-0 path remains,
    /// and it also covers a joystick at that index.
    /// </summary>
    float ButtonPressedStrength(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return 0f;
        }

        if (Gamepad.all.Count > input.controllerNo - 1)
        {
            Gamepad gamepad = Gamepad.all[input.controllerNo - 1];
            switch (input.button)
            {
                case ButtonType.RT:
                case ButtonType.LT:
                    ButtonControl buttonControl = GetControllerButton(input);
                    if (buttonControl == null)
                    {
                        return 0f;
                    }
                    return buttonControl.value;
                default:
                    if (IsButtonPressed(input))
                    {
                       return 1f; 
                    }

                    return 0f;
            }
        }
        
        if (IsButtonPressed(input))
        {
            return 1f; 
        }

        return 0f;
    }

    /// <summary>
    /// Tries a gamepad edge first, then a joystick at the same index. Joystick buttons use
    /// wasPressedThisFrame. Stick directions compare this frame's value with the one LateUpdate
    /// stored last frame.
    /// </summary>
    bool IsButtonPressedThisFrame(Input input)
    {
        if (_onInputBoxSelected || !Application.isFocused)
        {
            return false;
        }
        
        if (IsGamepadPressedThisFrame(input))
        {
            return true;
        }

        int idx = input.controllerNo - 1;
        if (idx >= 0)
        {
            if (idx < Joystick.all.Count)
            {
                Joystick joystick = Joystick.all[idx];
                
                if (joystick == null)
                {
                    return false;
                }
                if (input.button == ButtonType.U || input.button == ButtonType.D ||
                    input.button == ButtonType.L || input.button == ButtonType.R)
                {
                    for (int j = 0; j < joystick.allControls.Count; j++)
                    {
                        if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.Vector2Control vector2Control)
                        {
                            Vector2 value = vector2Control.ReadValue();
                            // A joystick not yet recorded by LateUpdate is compared against (0,
                            // 0), so a stick already past 0.5 on its first frame counts as a fresh
                            // press.
                            Vector2 prev = new Vector2(0f, 0f);
                            if (idx < prevJoystickValues.Count)
                            {
                                prev = prevJoystickValues[idx];
                            }
                            // A direction fires only when the previous value was short of 0.5 and
                            // the current one is past it. For example, prev.y 0.3 and value.y 0.7
                            // gives true for U, while prev.y 0.7 skips every branch and reaches
                            // the break, returning false.
                            if (input.button == ButtonType.U && prev.y < 0.5f)
                            {
                                return value.y > 0.5f;
                            }

                            if (input.button == ButtonType.D && prev.y > -0.5f)
                            {
                                return value.y < -0.5f;
                            }

                            if (input.button == ButtonType.L && prev.x > -0.5f)
                            {
                                return value.x < -0.5f;
                            }

                            if (input.button == ButtonType.R && prev.x < 0.5f)
                            {
                                return value.x > 0.5f;
                            }

                            break;
                        }
                    }

                    return false;
                }

                ButtonControl joybutton = GetJoystickButton(joystick, input.button);
                return joybutton?.wasPressedThisFrame ?? false;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Maps a ButtonType to a 1-based ordinal among the joystick's ButtonControls: BN 1, BE 2, BS
    /// 3, BW 4, LS 5, RS 6, LT 7, RT 8, SL 9, ST 10. CheckForAnyKeyOrButton holds the same table
    /// reversed, so a captured button resolves back to the same control; change both together.
    /// </summary>
    ButtonControl GetJoystickButton(Joystick joystick, ButtonType buttonType)
    {
        int neededButtonIndex = -1;
        switch (buttonType)
        {
            case ButtonType.BN:
                neededButtonIndex = 1;
                break;
            case ButtonType.BE:
                neededButtonIndex = 2;
                break;
            case ButtonType.BS:
                neededButtonIndex = 3;
                break;
            case ButtonType.BW:
                neededButtonIndex = 4;
                break;
            case ButtonType.LS:
                neededButtonIndex = 5;
                break;
            case ButtonType.RS:
                neededButtonIndex = 6;
                break;
            case ButtonType.LT:
                neededButtonIndex = 7;
                break;
            case ButtonType.RT:
                neededButtonIndex = 8;
                break;
            case ButtonType.SL:
                neededButtonIndex = 9;
                break;
            case ButtonType.ST:
                neededButtonIndex = 10;
                break;
            default:
                return null;
        }
        
        // Walks allControls counting only ButtonControls. For RS it returns the sixth one found,
        // or null if the joystick has fewer. Counting stops after 32 buttons.
        int buttonIndex = 1;
        for (int j = 0; j < joystick.allControls.Count; j++)
        {
            if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.ButtonControl buttonControl)
            {
                if (buttonIndex == neededButtonIndex)
                {
                    return buttonControl;
                }
                buttonIndex++;

                if (buttonIndex > 32)
                {
                    break;
                }
            }
        }
        return null;
    }
    
    /// <summary>
    /// Edge version of the gamepad stage. A direction accepts a fresh D-pad press or the left
    /// stick's matching half becoming pressed this frame. Other buttons use the control returned by
    /// GetControllerButton.
    /// </summary>
    bool IsGamepadPressedThisFrame(Input input)
    {
        if (Gamepad.all.Count > input.controllerNo - 1)
        {
            Gamepad gamepad = Gamepad.all[input.controllerNo - 1];
            switch (input.button)
            {
                case ButtonType.U:
                    return gamepad.dpad.up.wasPressedThisFrame || gamepad.leftStick.up.wasPressedThisFrame;
                case ButtonType.D:
                    return gamepad.dpad.down.wasPressedThisFrame || gamepad.leftStick.down.wasPressedThisFrame;
                case ButtonType.L:
                    return gamepad.dpad.left.wasPressedThisFrame || gamepad.leftStick.left.wasPressedThisFrame;
                case ButtonType.R:
                    return gamepad.dpad.right.wasPressedThisFrame || gamepad.leftStick.right.wasPressedThisFrame;
                default:
                    ButtonControl buttonControl = GetControllerButton(input);

                    if (buttonControl == null)
                    {
                        return false;
                    }

                    return buttonControl.wasPressedThisFrame;
            }
        }

        return false;
    }

    /// <summary>
    /// Direct map from ButtonType to the Gamepad layout's controls. Directions map to the D-pad
    /// only, and triggers map to ButtonControls whose value gives analog depth. It returns null
    /// only for None. The list is indexed unchecked, so a Gamepad must exist at controllerNo - 1.
    /// </summary>
    ButtonControl GetControllerButton(Input input)
    {
        Gamepad gamepad = Gamepad.all[input.controllerNo - 1];
        
        switch (input.button)
        {
            case ButtonType.RS:
                return gamepad.rightShoulder;
            case ButtonType.LS:
                return gamepad.leftShoulder;
            case ButtonType.BW:
                return gamepad.buttonWest;
            case ButtonType.BE:
                return gamepad.buttonEast;
            case ButtonType.BS:
                return gamepad.buttonSouth;
            case ButtonType.BN:
                return gamepad.buttonNorth;
            case ButtonType.RT:
                return gamepad.rightTrigger;
            case ButtonType.LT:
                return gamepad.leftTrigger;
            case ButtonType.ST:
                return gamepad.startButton;
            case ButtonType.SL:
                return gamepad.selectButton;
            case ButtonType.LSB:
                return gamepad.leftStickButton;
            case ButtonType.RSB:
                return gamepad.rightStickButton;
            case ButtonType.L:
                return gamepad.dpad.left;
            case ButtonType.R:
                return gamepad.dpad.right;
            case ButtonType.U:
                return gamepad.dpad.up;
            case ButtonType.D:
                return gamepad.dpad.down;
        }

        return null;
    }

    /// <summary>
    /// Looks on joystick controllerNo - 1 for a pressed ButtonControl whose name contains st. It
    /// returns null when nothing matches or the match is not held, so a non-null result already
    /// means pressed.
    /// </summary>
    ButtonControl CheckJoystickButton(Input input, string st)
    {
        Joystick[] joys = Joystick.all.ToArray();
        foreach (InputControl ic in joys[input.controllerNo - 1].allControls)
        {
            if (ic is ButtonControl bt)
            {
                if (bt.isPressed)
                {
                    for (int i = 0; i < bt.name.Length; i++)
                    {
                        if (bt.name.Contains(st))
                        {
                            return bt;
                        }
                    }
                }
            }
        }
        
        return null;
    }

    /// <summary>
    /// Name-based alternative to the ordinal lookup. Face, shoulder, start and select buttons go to
    /// control names through CheckJoystickButton, and directions go to the joystick's stick halves.
    /// Triggers, LSB and RSB return null.
    /// </summary>
    ButtonControl GetJoystickButton(Input input)
    {
        Joystick joystick = Joystick.all[input.controllerNo - 1];

        switch (input.button)
        {
            case ButtonType.RS:
                return CheckJoystickButton(input, "button6");
            case ButtonType.LS:
                return CheckJoystickButton(input, "button5");
            case ButtonType.BW:
                return CheckJoystickButton(input, "button4");
            case ButtonType.BE:
                return CheckJoystickButton(input, "button2");
            case ButtonType.BS:
                return CheckJoystickButton(input, "button3");
            case ButtonType.BN:
                return CheckJoystickButton(input, "trigger"); 
            case ButtonType.ST:
                return CheckJoystickButton(input, "button10");
            case ButtonType.SL:
                return CheckJoystickButton(input, "button9");
            case ButtonType.L:
                return joystick.stick.left;
            case ButtonType.R:
                return joystick.stick.right;
            case ButtonType.U:
                return joystick.stick.up;
            case ButtonType.D:
                return joystick.stick.down;
        }

        return null;
    }

    /// <summary>
    /// Capture for rebinding: writes the first input pressed this frame into input and returns
    /// true, or returns false if there is none. Sources are checked in order: gamepads (every
    /// ButtonType via GetControllerButton, so gamepad stick motion is not caught), then each
    /// joystick's first stick past 0.5, then joystick buttons by ordinal, then keyboard keys.
    /// Fields the chosen branch does not set keep their old values.
    /// </summary>
    public bool CheckForAnyKeyOrButton(Input input)
    {
        int gamepadControllers = Gamepad.all.Count;
        int joypadControllers = Joystick.all.Count;
        
        ZInputSystem.Input joyinput = new Input();
        for (int i = 0; i < gamepadControllers; i++)
        {
            if (Gamepad.all[i] != null)
            {
                joyinput.controllerNo = i + 1;
                foreach (ButtonType button in Enum.GetValues(typeof(ButtonType)))
                {
                    if (button != ButtonType.None)
                    {
                        joyinput.button = button;
                        joyinput.ctrlType = ControllerType.Gamepad;
                        // GetControllerButton returns a control for every non-None ButtonType, so
                        // no null check is needed here.
                        if (GetControllerButton(joyinput).wasPressedThisFrame)
                        {
                            input.controllerNo = i + 1;
                            input.button = button;
                            input.ctrlType = ControllerType.Gamepad;
                            Debug.Log("Pressed: " + button);
                            return true;
                        }
                    }
                }
            }
        }
        
        // Joystick captures are stored as ctrlType Gamepad with the joystick's 1-based index,
        // which IsButtonPressed later resolves through its Joystick.all fallback. Stick directions
        // here are level tests, so a stick already held past 0.5 is captured immediately.
        for (int i = 0; i < Joystick.all.Count; i++)
        {
            Joystick joystick = Joystick.all[i];
            if (joystick == null)
            {
                continue;
            }

            for (int j = 0; j < joystick.allControls.Count; j++)
            {
                if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.Vector2Control vector2Control)
                {
                    Vector2 value =  vector2Control.ReadValue();
                    if (value.y > 0.5f)
                    {
                        input.controllerNo = i + 1;
                        input.button = ButtonType.U;
                        input.ctrlType = ControllerType.Gamepad;
                        return true;
                    }
                    if (value.y < -0.5f)
                    {
                        input.controllerNo = i + 1;
                        input.button = ButtonType.D;
                        input.ctrlType = ControllerType.Gamepad;
                        return true;
                    }
                    if (value.x < -0.5f)
                    {
                        input.controllerNo = i + 1;
                        input.button = ButtonType.L;
                        input.ctrlType = ControllerType.Gamepad;
                        return true;
                    }
                    if (value.x > 0.5f)
                    {
                        input.controllerNo = i + 1;
                        input.button = ButtonType.R;
                        input.ctrlType = ControllerType.Gamepad;
                        return true;
                    }
                    
                    break;
                }
            }

            // Ordinals 1 to 10 map back to the same ButtonTypes that GetJoystickButton uses. For
            // example, pressing the third ButtonControl on joystick 2 sets controllerNo 2 and
            // button BS. Ordinals above 10 are ignored.
            int buttonIndex = 1;
            for (int j = 0; j < joystick.allControls.Count; j++)
            {
                if (joystick.allControls[j] is UnityEngine.InputSystem.Controls.ButtonControl buttonControl)
                {
                    if (buttonControl.wasPressedThisFrame)
                    {
                        ZInputSystem.ButtonType buttonType = ZInputSystem.ButtonType.None;
                        switch (buttonIndex)
                        {
                            case 1:
                                buttonType = ZInputSystem.ButtonType.BN;
                                break;
                            case 2:
                                buttonType = ZInputSystem.ButtonType.BE;
                                break;
                            case 3:
                                buttonType = ZInputSystem.ButtonType.BS;
                                break;
                            case 4:
                                buttonType = ZInputSystem.ButtonType.BW;
                                break;
                            case 5:
                                buttonType = ZInputSystem.ButtonType.LS;
                                break;
                            case 6:
                                buttonType = ZInputSystem.ButtonType.RS;
                                break;
                            case 7:
                                buttonType = ZInputSystem.ButtonType.LT;
                                break;
                            case 8:
                                buttonType = ZInputSystem.ButtonType.RT;
                                break;
                            case 9:
                                buttonType = ZInputSystem.ButtonType.SL;
                                break;
                            case 10:
                                buttonType = ZInputSystem.ButtonType.ST;
                                break;
                            default:
                                buttonType = ZInputSystem.ButtonType.None;
                                break;
                        }

                        if (buttonType != ZInputSystem.ButtonType.None)
                        {
                            input.controllerNo = i + 1;
                            input.button = buttonType;
                            input.ctrlType = ControllerType.Gamepad;
                            return true;
                        }
                    }

                    buttonIndex++;
                }
                // Stops after 32 ButtonControls have been counted on this joystick.
                if (buttonIndex > 32)
                {
                    break;
                }
            }
        }
        
        // Keyboard keys are captured last, with controllerNo 0, and Key.None entries are skipped.
        if (Keyboard.current == null)
        {
            return false;
        }
        foreach (UnityEngine.InputSystem.Controls.KeyControl keyControl in Keyboard.current.allKeys)
        {
            if (keyControl != null && keyControl.keyCode != Key.None && keyControl.wasPressedThisFrame)
            {
                input.controllerNo = 0;
                input.keyCode = keyControl.keyCode;
                input.ctrlType = ControllerType.Keyboard;
                Debug.Log("Key pressed: " + keyControl);
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Here controllerNo is a 0-based index into Gamepad.all, unlike the 1-based numbers used
    /// elsewhere. Each motor value is divided by 15, so 15 drives a motor at 1.0, 6 at 0.4, and 0
    /// stops it. An index with no pad does nothing.
    /// </summary>
    public void SetRumble(int controllerNo, int lowFreq, int highFreq )
    {
        for (int i = 0; i < Gamepad.all.Count; i++)
        {
            if (i == controllerNo)
            {
                Gamepad.all[i].SetMotorSpeeds(lowFreq / 15f, highFreq / 15f);
            }
        }
    }
    
    /// <summary>
    /// Only a disconnect is acted on, by notifying MainMenuManager's uiInterface; additions and
    /// removals fall through with no action.
    /// </summary>
    private void OnDeviceChange(InputDevice device, InputDeviceChange change)
    {
        switch (change)
        {
            case InputDeviceChange.Added:
                break;
            case InputDeviceChange.Removed:
                break;
            case InputDeviceChange.Disconnected:
                MainMenuManager.Instance.uiInterface.OnControllerDisconnected();
                break;
        }
    }

    private int _numConnected;

    /// <summary>
    /// Called when a text box gains focus; _onInputBoxSelected lists which queries go silent. It
    /// must be paired with OnInputBoxDeselected, or menu and game input stay off.
    /// </summary>
    public void OnInputBoxSelected()
    {
        _onInputBoxSelected = true;
    }

    public void OnInputBoxDeselected()
    {
        _onInputBoxSelected = false;
    }
}
