/*
 * Runs a SNES-style emulator inside Unity. Each Update call paces emulated frames against real
 * time. RunFrame then steps the 65c816 CPU, the SPC700, the PPU and any cartridge chip one
 * scanline at a time through ExecuteLine. Around that loop the class keeps a fixed ring of
 * in-memory snapshots for rewind, a layered history of snapshots taken every 20 seconds, and file
 * save states whose stream order is shared by SaveState and LoadStateFilename. LoadRom must
 * succeed before frames run, because it initializes the cores, cheat codes, mod data and clock
 * ratios and sets _executing, which Update checks.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.IO.Compression;
using UnityEngine.Profiling;
using System;
using System.IO;
using TMPro;
using UnityEngine.Networking;

public class MasterExecutor : MonoBehaviour
{
    /// <summary>
    /// Set in Awake so other components can reach the executor. If more than one instance wakes,
    /// the last Awake wins.
    /// </summary>
    public static MasterExecutor Instance = null;

    public MainMenuManager mainMenuManager;
    public ZSNESUIInterface uiInterface;

    public CPU65c816 CPUCore65c816;
    public CPUSPC700 CPUCoreSPC700;
    public DSPAudio DSPAudioCore;
    public MainMemoryMap CoreMemoryMap;
    public SNESPPU CorePPU;
    public PPURenderer snesRenderer;
    public GameStateUI gameStateUI;

    public Camera mainCamera;

    public GameObject slotSelectOverlay;

    public ModLoadData modLoadData;
    public MSU1 msu1;
    public ModData modData { get; set; }
    public ModData audioModData { get; set; }

    /// <summary>
    /// Holds the timing counters, frame number, scene name and optional screenshot. It is the first
    /// object in every file save state, so LoadSaveStateInfoFilename can read just this object to
    /// build a slot preview.
    /// </summary>
    [System.Serializable]
    public class SaveStateMaster
    {
        /// <summary>
        /// Copied from _saveStateVersionNo on each save; SetState does not read it back.
        /// </summary>
        public int _saveStateVersionNo;

        public int _cur65816Cycle;
        public int _curSPC700Cycle;
        public int _curFrameNo;

        public string _curScene;

        /// <summary>
        /// PNG bytes from CaptureScreenshot. Stays null for a snapshot whose first save was taken
        /// without a screenshot.
        /// </summary>
        public byte[] screenshot;
    }

    /// <summary>
    /// Written into each SaveStateMaster by GetState and StoreState.
    /// </summary>
    int _saveStateVersionNo = 1;

    /// <summary>
    /// Cycle budget of one ordinary scanline in ExecuteLine. It is scaled by the overclock ratios,
    /// so 1364 becomes 2046 at a ratio of 1.5. SetupIrq also uses it to turn a horizontal IRQ
    /// position into a delay.
    /// </summary>
    private const int kCyclesPerScanline = 1364;
    private const int kLeftEdgeCycle = 88;
    private const int kMiddleCycle = 536;
    /// <summary>
    /// ExecuteLine runs the main CPU up to this cycle before doing HDMA, and IsInHBlank reports
    /// true past it.
    /// </summary>
    private const int kRightEdgeCycle = 1112;
    private const int kCPUDRAMRefresh = 40;
    private const int kDMACyclePerByte = 8;
    private const int kSPCCyclePerClock = 24;
    public const int kVBlankLine = 225;
    public const int kVBlankLineOverscan = 240;
    private const int kLastLineNTSC = 261;
    private const int kLastLinePAL = 311;

    /// <summary>
    /// Filled by LogTrace only while traceWriter is open; sorted and written out at the end of
    /// every RunFrame.
    /// </summary>
    public List<TraceLogEntry> traceLogs = new List<TraceLogEntry>();

    StreamWriter writer;
    public StreamWriter traceWriter;
    public StreamWriter spcTraceWriter;
    public bool IsRunning { set; get; } = false;

    public bool enableDebugCPU = false;
    public bool debugSPC700 = false;
    public bool fullDebugLogs = false;

    public int fullDebugLogStartFrame = 0;
    public int fullDebugLogEndFrame = 0;

    public bool IsNTSC = false;
    public bool IsOverscan = false;

    public bool enableTraceLog = false;
    public bool enableCPUTraceDisasm = false;

    public bool enableSPCTrace = false;
    public bool enablePPUTrace = false;

    public bool enableGSUTraceOp = false;
    public bool enableGSUTraceMisc = false;

    public struct TraceLogEntry
    {
        public long timestamp;
        public string log;
    }

    /// <summary>
    /// Buffers the entry instead of writing it, so FlushTraceLogs can put entries from different
    /// callers into timestamp order before they reach the file.
    /// </summary>
    public void LogTrace(long timestamp, string log)
    {
        if (traceWriter != null)
        {
            traceLogs.Add(new TraceLogEntry() { timestamp = timestamp, log = log });
        }
    }

    /// <summary>
    /// Writes at once with a "timestamp: " prefix; unlike LogTrace there is no buffering or
    /// sorting.
    /// </summary>
    public void LogSPCTrace(long timestamp, string log)
    {
        if (enableSPCTrace && spcTraceWriter != null)
        {
            spcTraceWriter.WriteLine(timestamp.ToString() + ": " + log);
        }
    }

    public void FlushTraceLogs()
    {
        if (traceWriter != null && traceLogs.Count > 0)
        {
            // List.Sort is not stable, so entries that share a timestamp may change their relative
            // order.
            traceLogs.Sort((a,b) => { return a.timestamp.CompareTo(b.timestamp); });
            foreach (var traceLog in traceLogs)
            {
                traceWriter.WriteLine(traceLog.log);
            }

            // Cleared after writing so each frame's entries are written once.
            traceLogs.Clear();
        }
    }

    public int _lastLineNo = 0;

    public GameObject fastForward;
    public GameObject rewind;
    public TextMeshProUGUI textrewff;

    /// <summary>
    /// Layered history saved to the .szhistory file. group[0] holds the newest snapshots and deeper
    /// groups hold older ones spaced further apart. timeElapsed is total tracked play time, and
    /// timer counts up toward the next 20-second snapshot.
    /// </summary>
    [System.Serializable]
    public class MemoryStateHistory
    {
        public List<MemoryStateGroup> group;
        public float timeElapsed;
        public float timer;
    }

    [System.Serializable]
    public class MemoryStateGroup
    {
        public List<SNESMemoryState> states;
        /// <summary>
        /// Number of snapshots this layer has taken since its oldest state last cascaded to the
        /// next layer; UpdateHistoryState compares it with kNumMemoryStates.
        /// </summary>
        public int numIter;
    }


    /// <summary>
    /// Per-layer limit for UpdateHistoryState. The array length also sets how many layers exist,
    /// here four layers of five.
    /// </summary>
    int[] kNumMemoryStates = new int[]
    {
        5,
        5,
        5,
        5
    };

    /// <summary>
    /// In-memory snapshot used by the rewind ring, the history and the preview scratch state.
    /// Initialize allocates fixed-size buffers once, so later SaveState calls copy into them
    /// instead of allocating. Initialize must therefore run before SaveState or LoadState.
    /// </summary>
    [System.Serializable]
    public class SNESMemoryState : EmuUIInterface.MemoryState
    {
        SaveStateMaster masterState;
        CPU65c816.SaveState65816 state65816;
        CPUSPC700.SaveStateSPC700 stateSPC700;
        SNESPPU.PPUParams statePPU;
        DSPAudio.SaveStateData stateDSP;
        /// <summary>
        /// Whatever object the active cartridge chip returns from GetSaveState; null when no chip
        /// is active.
        /// </summary>
        System.Object stateSpecialChip;

        /// <summary>
        /// Buffer sizes match the Array.Copy lengths in SaveState and LoadState, for example
        /// 0x20000 bytes of main RAM and 544 bytes of OAM.
        /// </summary>
        byte[] mainRam;
        byte[] spcRam;
        byte[] cgRam;
        byte[] cgRamStart;
        byte[] oamRam;
        byte[] oamRamStart;
        byte[] ppuRam;
        byte[] ioRegisters;

        /// <summary>
        /// Play time stored with history snapshots and returned by GetTimerValue.
        /// </summary>
        float timerValue;

        MSU1.MSU1Save msu1state;

        public override void Initialize(EmuUIInterface uiInterface)
        {
            masterState = new SaveStateMaster();
            state65816 = new CPU65c816.SaveState65816();
            stateSPC700 = new CPUSPC700.SaveStateSPC700();
            statePPU = new SNESPPU.PPUParams();
            stateDSP = new DSPAudio.SaveStateData();
            // The DSP save object is prepared before DSPAudio.SaveData fills it.
            stateDSP.Init();

            mainRam = new byte[0x20000];
            spcRam = new byte[0x10000];
            cgRam = new byte[512];
            cgRamStart = new byte[512];
            oamRam = new byte[544];
            oamRamStart = new byte[544];
            ppuRam = new byte[0x10000];
            ioRegisters = new byte[0x4000];
        }

        /// <summary>
        /// Takes each component's scalar state through StoreState, then copies the live memory
        /// buffers into this instance's preallocated arrays, so the snapshot stays fixed while
        /// emulation keeps writing. A screenshot is captured only when saveScreenshot is true;
        /// otherwise masterState keeps the screenshot from an earlier save.
        /// </summary>
        public override void SaveState(EmuUIInterface uiInterface, bool saveScreenshot = false, float timerVal = 0)
        {
            MasterExecutor inst = ((ZSNESUIInterface)uiInterface).masterExectutor;
            byte[] ramData = inst.CoreMemoryMap.GetRam();
            byte[] spcData = inst.CPUCoreSPC700.GetSPC700Memory();
            byte[] cgRamData = inst.CorePPU.GetCGMemory();
            byte[] cgRamStartData = inst.CorePPU.GetCGMemoryStartFrame();
            byte[] oamData = inst.CorePPU.GetOAMMemory();
            byte[] oamRamStartData = inst.CorePPU.GetStartFrameOAMMemory();
            byte[] ppuData = inst.CorePPU.GetPPUMemory();
            byte[] ioRegistersData = inst.CorePPU.GetIORegisters();

            inst.StoreState(masterState, saveScreenshot);
            inst.CPUCore65c816.StoreState(state65816);
            inst.CPUCoreSPC700.StoreState(stateSPC700);
            inst.CorePPU.StoreState(statePPU);
            inst.DSPAudioCore.SaveData(stateDSP);
            // Cleared first so a snapshot taken with no active chip does not carry a chip state
            // from an earlier save.
            stateSpecialChip = null;
            if (inst.CoreMemoryMap.activeChip != null)
            {
                stateSpecialChip = inst.CoreMemoryMap.activeChip.GetSaveState();
            }
            Array.Copy(ramData, mainRam, 0x20000);
            Array.Copy(spcData, spcRam, 0x10000);
            Array.Copy(cgRamData, cgRam, 512);
            Array.Copy(cgRamStartData, cgRamStart, 512);
            Array.Copy(oamData, oamRam, 544);
            Array.Copy(oamRamStartData, oamRamStart, 544);
            Array.Copy(ppuData, ppuRam, 0x10000);
            Array.Copy(ioRegistersData, ioRegisters, 0x4000);
            timerValue = timerVal;
            // The MSU1 save object is created on first use and reused by later snapshots.
            if (RomLoader.Instance.romInfo.IsMSU1)
            {
                if (msu1state == null)
                {
                    msu1state = new MSU1.MSU1Save();
                }
                inst.msu1.StoreState(msu1state);
            }
        }

        /// <summary>
        /// Mirrors SaveState. Scalar state is restored through each component's SetState, then the
        /// saved arrays are copied back into the live buffers the components returned. Array.Copy
        /// writes into those existing arrays, so references the components hold stay valid.
        /// </summary>
        public override void LoadState(EmuUIInterface uiInterface)
        {
            MasterExecutor inst = ((ZSNESUIInterface)uiInterface).masterExectutor;
            byte[] ramData = inst.CoreMemoryMap.GetRam();
            byte[] spcData = inst.CPUCoreSPC700.GetSPC700Memory();
            byte[] cgRamData = inst.CorePPU.GetCGMemory();
            byte[] cgRamStartData = inst.CorePPU.GetCGMemoryStartFrame();
            byte[] oamData = inst.CorePPU.GetOAMMemory();
            byte[] oamRamStartData = inst.CorePPU.GetStartFrameOAMMemory();
            byte[] ppuData = inst.CorePPU.GetPPUMemory();
            byte[] ioRegistersData = inst.CorePPU.GetIORegisters();
            inst.SetState(masterState);
            inst.CPUCore65c816.SetState(state65816);
            inst.CPUCoreSPC700.SetState(stateSPC700);
            inst.CorePPU.SetState(statePPU);
            inst.DSPAudioCore.LoadData(stateDSP);
            // Chip state is restored only when a chip is active now and the snapshot captured one.
            if (inst.CoreMemoryMap.activeChip != null && stateSpecialChip != null)
            {
                inst.CoreMemoryMap.activeChip.SetSaveState(stateSpecialChip);
            }
            Array.Copy(mainRam, ramData, 0x20000);
            Array.Copy(spcRam, spcData, 0x10000);
            Array.Copy(cgRam, cgRamData, 512);
            Array.Copy(cgRamStart, cgRamStartData, 512);
            Array.Copy(oamRam, oamData, 544);
            Array.Copy(oamRamStart, oamRamStartData, 544);
            Array.Copy(ppuRam, ppuData, 0x10000);
            Array.Copy(ioRegisters, ioRegistersData, 0x4000);
            // If no MSU1 state was ever saved into this snapshot, a fresh MSU1Save is created and
            // loaded.
            if (RomLoader.Instance.romInfo.IsMSU1)
            {
                if (msu1state == null)
                {
                    msu1state = new MSU1.MSU1Save();
                }
                inst.msu1.LoadState(msu1state);
            }
        }

        public override float GetTimerValue()
        {
            return timerValue;
        }

        /// <summary>
        /// Returns a new texture on every call. It is a 2x2 placeholder when no PNG is stored;
        /// otherwise LoadImage resizes it to the PNG's size.
        /// </summary>
        public override Texture2D GetScreenshot()
        {

            Texture2D texture = new Texture2D(2, 2);
            if (masterState.screenshot != null && masterState.screenshot.Length > 0)
            {
                texture.LoadImage(masterState.screenshot);
            }
            return texture;
        }
    }

    /// <summary>
    /// Used in LoadRom to checksum the cartridge title and match it against the titleCRC lists of
    /// mods.
    /// </summary>
    Crc32 crc32 = new Crc32();

    /// <summary>
    /// Maps an address to its value. ApplyCheatCodes rebuilds it, and only the first value given
    /// for an address is kept.
    /// </summary>
    public Dictionary<int, byte> cheatCodes { get; set; } = new Dictionary<int, byte>();

    /// <summary>
    /// Ring buffer of snapshots, sized by SetupSaveFrames to numRewindFrames. _curRewindPtr is the
    /// next slot to write. _numRewinds counts how many slots behind it hold valid snapshots, capped
    /// at numRewindFrames.
    /// </summary>
    List<SNESMemoryState> _rewindStates = new List<SNESMemoryState>();

    /// <summary>
    /// Scratch snapshot that GetRewindFrame uses to hold the live state during a preview and
    /// restore it afterwards.
    /// </summary>
    SNESMemoryState _currentHeldState = new SNESMemoryState();
    MemoryStateHistory _currentHistoryState = new MemoryStateHistory();

    int _curRewindPtr = 0;
    int _numRewinds = 0;

    public float clockSpeedRatio = 1.0f;
    public float clockSpeedRatio65816Only = 1.0f;

    /// <summary>
    /// Ignores an address that is already present, so the first enabled code for an address wins.
    /// The debug log is written only for the primary address, not for mirror copies.
    /// </summary>
    private void AddCheatCode(int addr, byte val, bool debugShow = false)
    {
        if (!cheatCodes.ContainsKey(addr))
        {
            cheatCodes.Add(addr, val);
            if (debugShow)
            {
                Debug.Log("ADD CHEAT: " + addr.ToString("X6") + "-" + val.ToString("X2"));
            }
        }
    }

    /// <summary>
    /// Rebuilds the dictionary from the enabled codes only. Each code is converted to a string of
    /// eight hex digits, six for the address and two for the value, and codes of any other length
    /// are skipped. Convert.ToInt32 throws on text that is not hex.
    /// </summary>
    public void ApplyCheatCodes()
    {
        cheatCodes = new Dictionary<int, byte>();
        foreach (EmuUIInterface.CheatCode cheatCode in uiInterface.cheatCodes)
        {
            if (cheatCode.enabled)
            {
                foreach (string code in cheatCode.cheatCodes)
                {
                    string pcCode = uiInterface.ConvertCheatCode(code);
                    if (pcCode.Length == 8)
                    {
                        string addr = pcCode.Substring(0, 6);
                        string val = pcCode.Substring(6, 2);

                        AddCheatCode(System.Convert.ToInt32(addr, 16), (byte)System.Convert.ToInt32(val, 16), true);
                        // Codes in bank 7E with an offset below 0x2000 are also entered at the
                        // same offset in banks 0x00-0x3F and 0x80-0xBF. For example, 7E1234 with
                        // value 05 adds 0x001234 through 0x3F1234 and 0x801234 through 0xBF1234,
                        // 128 more entries.
                        if (addr.Substring(0, 2) == "7E" && System.Convert.ToInt32(addr.Substring(2, 4), 16) < 0x2000)
                        {
                            for (int mirrorNo = 0; mirrorNo < 64; mirrorNo++)
                            {
                                // The mirror offset is the four digits after the bank, parsed
                                // again on each pass.
                                addr = pcCode.Substring(2, 4);

                                AddCheatCode(System.Convert.ToInt32(addr, 16) + (mirrorNo * 65536), (byte)System.Convert.ToInt32(val, 16));
                                AddCheatCode(System.Convert.ToInt32(addr, 16) + ((mirrorNo + 128) * 65536), (byte)System.Convert.ToInt32(val, 16));
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Links the singleton and the PPU, then reads command-line flags before adding components such
    /// as PPUTracer, because the flags decide whether those components are added.
    /// </summary>
    private void Awake()
    {
        // Removes stack traces from plain Debug.Log output.
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);

        Instance = this;

        CorePPU.masterExecutor = this;

        prevHeight = Screen.height;
        prevWidth = Screen.width;

        string[] args = System.Environment.GetCommandLineArgs();
        Debug.Log("NUM ARGS: " + args.Length.ToString());
        if (args.Length > 1)
        {
            // Argument 0 is the program path, so parsing starts at 1. Unknown options beginning
            // with a dash are ignored.
            for (int argNo = 1; argNo < args.Length; argNo++)
            {
                if (args[argNo] == "--trace")
                {
                    enableTraceLog = true;
                }
                else if (args[argNo] == "--fulldebuglogs")
                {
                    fullDebugLogs = true;
                }
                else if (args[argNo] == "--tracecpu")
                {
                    enableCPUTraceDisasm = true;
                }
                else if (args[argNo] == "--spctrace")
                {
                    enableSPCTrace = true;
                }
                else if (args[argNo] == "--pputrace")
                {
                    enablePPUTrace = true;
                }
                else if (args[argNo] == "--gsutraceop")
                {
                    enableGSUTraceOp = true;
                }
                else if (args[argNo] == "--gsutracemisc")
                {
                    enableGSUTraceMisc = true;
                }
                else if (!args[argNo].StartsWith("-"))
                {
                    string extensionTest = args[argNo].ToLower();
                    if (extensionTest.EndsWith(".smc") || extensionTest.EndsWith(".sfc") || extensionTest.EndsWith(".zip") || extensionTest.EndsWith(".swc") || extensionTest.EndsWith(".ufo"))
                    {
                        mainMenuManager.startUpGameLoad = args[argNo];
                    }
                }
            }
        }

        if (enablePPUTrace)
        {
            gameObject.AddComponent<PPUTracer>();
        }

        Texture2D mouseCursor = Resources.Load<Texture2D>("MouseCursor");
        if (mouseCursor != null)
        {
            Cursor.SetCursor(mouseCursor, Vector2.zero, CursorMode.Auto);
        }

        if (GetComponent<AudioVisualizer>() == null)
        {
            gameObject.AddComponent<AudioVisualizer>();
        }

        // Each initialization has its own try block, so a failure in the menu still lets the
        // renderer initialize. Errors are logged and Awake carries on.
        try
        {
            mainMenuManager.Initialize(uiInterface);
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Main Menu Init Error:" + ex.Message + " " + ex.StackTrace);
        }

        try
        {
            snesRenderer.Init();
        }
        catch (System.Exception ex)
        {
            Debug.LogError("SNES Renderer Init Error:" + ex.Message + " " + ex.StackTrace);
        }

        // The fade starts at 1 while no game runs; LoadRom, Reset and ReturnToGame set it to 0.
        snesRenderer.screenMat.SetFloat("_UIFade", 1.0f);

        // A 256x224 crop target and a 396x224 render target, shared by CaptureScreenshot and
        // GetRewindFrame.
        saveStateTexture = new Texture2D(256, 224, TextureFormat.RGBA32, false);
        saveStateRenTexture = new RenderTexture(396, 224, 24);

        // The held state's buffers are allocated once here, before any preview can use them.
        _currentHeldState.Initialize(uiInterface);
    }

    RenderTexture saveStateRenTexture;
    Texture2D saveStateTexture;

    int prevHeight, prevWidth;

    /// <summary>
    /// Counts down after a window size change; the resolution event fires once the size has stayed
    /// the same for 0.25 s.
    /// </summary>
    float resChangeTimer = 0;
    
    /// <summary>
    /// Previews a rewind point without leaving the current one. It saves the live state into
    /// _currentHeldState, loads the chosen snapshot, runs one frame and renders it, captures the
    /// centered crop, then restores the held state. rewFrame 0 is the newest snapshot, and larger
    /// values are clamped to the number recorded. The returned texture is shared and is overwritten
    /// by the next capture.
    /// </summary>
    public Texture GetRewindFrame(int rewFrame)
    {
        int ptr;
        
        rewFrame = Mathf.Min(rewFrame, _numRewinds - 1);
        
        // Counts back from the write position with wraparound. For example, _curRewindPtr 2,
        // rewFrame 4 and numRewindFrames 10 give 2 - 5 = -3, which wraps to slot 7.
        ptr = _curRewindPtr - (rewFrame + 1);

        if (ptr < 0)
        {
            var mainMenuSettings = MainMenuManager.Instance.mainMenuSettings;
            ptr += mainMenuSettings.numRewindFrames;
        }

        _currentHeldState.SaveState(uiInterface);
        _rewindStates[ptr].LoadState(uiInterface);

        CorePPU.SetDirty();
        RunFrame();
        snesRenderer.GenerateBackgrounds();

        RenderTexture oldRenTex = mainCamera.targetTexture;
        mainCamera.targetTexture = saveStateRenTexture;
        mainCamera.Render();

        mainCamera.targetTexture = oldRenTex;
        RenderTexture.active = saveStateRenTexture;
        // Centers the 256-pixel crop in the 396-pixel render: (396 - 256) / 2 = 70 pixels from the
        // left.
        int saveTexPos = Mathf.Max(0, (saveStateRenTexture.width - saveStateTexture.width) / 2);
        saveStateTexture.ReadPixels(new Rect(saveTexPos, 0, Mathf.Min(saveStateTexture.width, saveStateRenTexture.width), saveStateTexture.height), 0, 0);

        Color[] pixels = saveStateTexture.GetPixels();
        // Alpha is forced to 1 so transparent parts of the render appear solid in the preview.
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i].a = 1.0f;
        }
        saveStateTexture.SetPixels(pixels);
        saveStateTexture.Apply();
        RenderTexture.active = null;

        // Restoring the held state undoes the RunFrame that was run only for the preview.
        _currentHeldState.LoadState(uiInterface);
        CorePPU.SetDirty();

        return saveStateTexture;
    }

    /// <summary>
    /// Commits to a rewind point. It loads that snapshot and discards it and every newer one by
    /// moving the write pointer onto its slot and shrinking _numRewinds. For example, _numRewinds 6
    /// with rewFrame 2 leaves 3, and the loaded slot is the next one overwritten.
    /// </summary>
    public void LoadRewindFrame(int rewFrame)
    {
        int ptr;

        rewFrame = Mathf.Min(rewFrame, _numRewinds - 1);

        ptr = _curRewindPtr - (rewFrame + 1);

        if (ptr < 0)
        {
            var mainMenuSettings = MainMenuManager.Instance.mainMenuSettings;
            ptr += mainMenuSettings.numRewindFrames;
        }

        _curRewindPtr = ptr;
        _numRewinds -= rewFrame + 1;
        _rewindStates[ptr].LoadState(uiInterface);

        // LoadNewGame and one emulated frame follow the load so the screen shows the restored
        // point.
        uiInterface.LoadNewGame();
        CorePPU.SetDirty();
        RunFrame();
        snesRenderer.GenerateBackgrounds();
    }

    /// <summary>
    /// Loads a history snapshot; the rewind ring is left as it is.
    /// </summary>
    public void LoadHistoryFrame(EmuUIInterface.MemoryState memState)
    {
        memState.LoadState(uiInterface);
        uiInterface.LoadNewGame();
        CorePPU.SetDirty();
        RunFrame();
        snesRenderer.GenerateBackgrounds();
    }

    /// <summary>
    /// Builds a new object for file saves and, unlike StoreState, always captures a screenshot.
    /// </summary>
    public SaveStateMaster GetState()
    {
        SaveStateMaster state = new SaveStateMaster();

        state._saveStateVersionNo = _saveStateVersionNo;

        state._cur65816Cycle = _cur65816Cycle;
        state._curSPC700Cycle = _curSPC700Cycle;

        state._curFrameNo = _frameNo;

        // Stays null when the UI has no current scene data.
        state._curScene = null;
        state.screenshot = CaptureScreenshot();
        if (uiInterface.GetCurSceneData() != null)
        {
            state._curScene = uiInterface.GetCurSceneData().sceneName;
        }
        return state;
    }

    /// <summary>
    /// Fills an existing object; used by in-memory snapshots, where taking a screenshot is
    /// optional.
    /// </summary>
    public void StoreState(SaveStateMaster state, bool saveScreenshot)
    {
        state._saveStateVersionNo = _saveStateVersionNo;

        state._cur65816Cycle = _cur65816Cycle;
        state._curSPC700Cycle = _curSPC700Cycle;
        state._curFrameNo = _frameNo;
        state._curScene = null;
        if (saveScreenshot)
        {
            state.screenshot = CaptureScreenshot();
        }
        if (uiInterface.GetCurSceneData() != null)
        {
            state._curScene = uiInterface.GetCurSceneData().sceneName;
        }
    }

    /// <summary>
    /// Restores the counters and the scene; the stored version number is not checked.
    /// </summary>
    public void SetState(SaveStateMaster state)
    {
        _cur65816Cycle = state._cur65816Cycle;
        _curSPC700Cycle = state._curSPC700Cycle;

        _frameNo = state._curFrameNo;

        uiInterface.SetCurrentScene(state._curScene);
    }

    public int GetNumRewindFrames()
    {
        return _numRewinds;
    }

    public int GetCurRewindFrames()
    {
        return _curRewindPtr;
    }

    /// <summary>
    /// Both the pause flag and the DSP are told, so audio stops along with emulation.
    /// </summary>
    public void PauseGame()
    {
        _gamePaused = true;
        DSPAudioCore.GamePaused();
    }
    public void ResumeGame()
    {
        _gamePaused = false;
        DSPAudioCore.GameUnpaused();
    }

    /// <summary>
    /// Update reads this flag while paused: it runs one RunFrame and then clears it.
    /// </summary>
    public void StepFrameForward()
    {
        _progressFrame = true;
    }

    /// <summary>
    /// Loads the newest recorded snapshot and drops it from the ring, stepping the pointer back
    /// with wraparound. Does nothing when no snapshot is recorded.
    /// </summary>
    public void StepFrameBackward()
    {
        if (_numRewinds > 0)
        {
            var mainMenuSettings = MainMenuManager.Instance.mainMenuSettings;
            _curRewindPtr--;
            if (_curRewindPtr < 0)
            {
                _curRewindPtr += mainMenuSettings.numRewindFrames;
            }
            _rewindStates[_curRewindPtr].LoadState(uiInterface);
            _numRewinds--;
            CorePPU.SetDirty();
        }
    }

    /// <summary>
    /// One-shot flag; the next RunFrame logs that frame to its own file and then clears it.
    /// </summary>
    public void OutputFrameDebug()
    {
        _frameDebug = true;
    }

    /// <summary>
    /// Opens the log files that the flags request. Trace writers are created only once and use
    /// AutoFlush, so each line reaches disk at once. IsNTSC and IsOverscan are reset to false until
    /// LoadRom and RunFrame set them.
    /// </summary>
    public void StartExecution()
    {
        if (enableDebugCPU)
        {
            writer = File.CreateText("cpu_output.txt");
        }

        if (enableTraceLog && traceWriter == null)
        {
            traceWriter = new StreamWriter("trace.log");
            traceWriter.AutoFlush = true;
        }

        if (enableSPCTrace && spcTraceWriter == null)
        {
            spcTraceWriter = new StreamWriter("spctrace.log");
            spcTraceWriter.AutoFlush = true;
        }

        IsNTSC = false;
        IsOverscan = false;
    }

    /// <summary>
    /// Switches games in a fixed order. First it saves the outgoing game's battery data, "-last"
    /// state and history while that game's ROM info is still loaded. Then it asks RomLoader to load
    /// the new file. Only on success does it reset per-game state, initialize the cores, apply mod
    /// data and clock ratios, and start execution. On failure, audio stays paused from the first
    /// line.
    /// </summary>
    public void LoadRom(string fileName, bool loadLastState)
    {
        DSPAudioCore.GamePaused();
        Resources.UnloadUnusedAssets();

        if (CoreMemoryMap != null && RomLoader.Instance.Loaded())
        {
            CoreMemoryMap.SaveSaveData();
            if (!MainMenuManager.Instance.mainMenuSettings.lastSaveStateDisabled)
            {
                uiInterface.SaveState("-last");
            }

            uiInterface.SaveHistory();
            DSPAudioCore.ResetDSP();
        }

        if (RomLoader.Instance.StartLoadRom(fileName))
        {
            mainMenuManager.AddRecentFile(fileName);
            if (enableTraceLog && traceWriter == null)
            {
                traceWriter = new StreamWriter("trace.log");
                traceWriter.AutoFlush = true;
            }

            if (enableSPCTrace && spcTraceWriter == null)
            {
                spcTraceWriter = new StreamWriter("spctrace.log");
                spcTraceWriter.AutoFlush = true;
            }

            uiInterface.EndAudioCapture();

            _currentHistoryState = new MemoryStateHistory();
            LoadSaveStateHistory();

            // The rewind ring is emptied so snapshots from the previous game cannot be loaded.
            _curRewindPtr = 0;
            _numRewinds = 0;

            uiInterface.curSceneData = null;

            uiInterface.ClearProjectData();
            uiInterface.LoadCheatCodes(); // Do this early so that no variable overlaps on first frame

            RomLoader.RomInfo romInfo = RomLoader.Instance.romInfo;

            // Country codes 2 through 12 and 0x11 select 50 Hz pacing and 312-line frames; any
            // other code selects 60 Hz and 262 lines.
            IsNTSC = !((romInfo.country >= 2 && romInfo.country <= 12) || romInfo.country == 0x11);

            // The memory map is initialized and linked to the CPU before the CPU reset, which
            // receives the map. Special chips and the PPU are set up after both CPUs.
            CoreMemoryMap.Initialize();
            CoreMemoryMap.Set65c816CPU(CPUCore65c816);
            CPUCore65c816.Initialize(this, CPUCoreSPC700, CorePPU);
            CPUCore65c816.ResetCPU(romInfo, CoreMemoryMap);
            CPUCoreSPC700.Initialize(this);
            CPUCoreSPC700.ResetCPU();

            CoreMemoryMap.InitSpecialChips();

            CorePPU.Init();

            snesRenderer.ResetRenderer();

            snesRenderer.screenMat.SetFloat("_UIFade", 0.0f);

            // Mod data is chosen by the CRC32 of the cartridge title's UTF-8 bytes. Every entry
            // whose titleCRC list contains that value is loaded, so several matches are applied in
            // list order. A failure to deserialize one entry is logged and the rest continue.
            string title = RomLoader.Instance.romInfo.cartridgeTitle;
            if (!string.IsNullOrEmpty(title))
            {
                byte[] titleBytes = System.Text.Encoding.UTF8.GetBytes(title);
                uint cksum = crc32.ComputeChecksum(titleBytes);
                Debug.Log("Title Checksum: " + cksum.ToString());
                foreach (var modData in modLoadData.modInfo)
                {
                    bool valid = false;
                    foreach (uint ttlCRC in modData.titleCRC)
                    {
                        if (ttlCRC == cksum)
                        {
                            valid = true;
                        }
                    }
                    if (valid)
                    {
                        TextAsset modText = Resources.Load<TextAsset>(modData.resourceName);
                        Debug.Log(modText.bytes.Length);
                        try
                        {
                            BinaryFormatter formatter = new BinaryFormatter();
                            using (MemoryStream ms = new MemoryStream(modText.bytes))
                            {
                                ModData loadedModData = (ModData)formatter.Deserialize(ms);
                                if (loadedModData != null)
                                {
                                    Debug.Log("Set Mod Data");
                                    uiInterface.SetModData(loadedModData, true);
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError("Failed to deserialize data: " + e.Message);
                        }
                    }
                }

                // Audio mods are matched the same way, against the separate audioModInfo list.
                foreach (var modData in modLoadData.audioModInfo)
                {
                    bool valid = false;
                    foreach (uint ttlCRC in modData.titleCRC)
                    {
                        if (ttlCRC == cksum)
                        {
                            valid = true;
                        }
                    }
                    if (valid)
                    {
                        TextAsset modText = Resources.Load<TextAsset>(modData.resourceName);
                        Debug.Log(modText.bytes.Length);
                        try
                        {
                            BinaryFormatter formatter = new BinaryFormatter();
                            using (MemoryStream ms = new MemoryStream(modText.bytes))
                            {
                                ModData loadedModData = (ModData)formatter.Deserialize(ms);
                                if (loadedModData != null)
                                {
                                    uiInterface.SetAudioModData(loadedModData);
                                    Debug.Log("Set Audio Mod Data");
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError("Failed to deserialize data: " + e.Message);
                        }
                    }
                }
            }

            // Both ratios are reset so one game's overclock does not carry into the next. A
            // positive overclockRatio from the global scene data then replaces the base ratio.
            clockSpeedRatio = 1.0f;
            clockSpeedRatio65816Only = 1.0f;

            if (uiInterface.GetGlobalMaterialSceneData() != null)
            {
                ModData.SceneData sceneData = uiInterface.GetGlobalMaterialSceneData();
                if (sceneData.sceneInfo.overclockRatio > 0.0f && Mathf.Abs(clockSpeedRatio - sceneData.sceneInfo.overclockRatio) > float.Epsilon)
                {
                    clockSpeedRatio = sceneData.sceneInfo.overclockRatio;
                }
            }

            uiInterface.CalculateCurSceneData();

            Cursor.visible = false;

            // _firstFrame makes the first RunFrame skip the vblank lines and start directly with a
            // new frame.
            _executing = true;
            _firstFrame = true;
            _frameNo = 0;

            // The "-last" state is loaded only after everything is initialized, so it overwrites
            // the freshly reset state.
            if (loadLastState && !(MainMenuManager.Instance.mainMenuSettings.lastSaveStateDisabled))
            {
                LoadState("-last");
            }

            System.GC.Collect();
            Resources.UnloadUnusedAssets();
            DSPAudioCore.GameUnpaused();
        }
    }

    private void SaveSlotSelect()
    {
        slotSelectOverlay.SetActive(true);
    }

    /// <summary>
    /// Renders the main camera into the off-screen target, restores the camera's own target, copies
    /// the centered 256x224 region into saveStateTexture with alpha forced to 1, and encodes it as
    /// PNG. If rendering throws, only the active render texture is reset, and the PNG holds
    /// whatever the texture kept from the last capture.
    /// </summary>
    byte[] CaptureScreenshot()
    {
        try
        {
            RenderTexture oldRenTex = mainCamera.targetTexture;
            mainCamera.targetTexture = saveStateRenTexture;
            mainCamera.Render();

            mainCamera.targetTexture = oldRenTex;
            RenderTexture.active = saveStateRenTexture;
            int saveTexPos = Mathf.Max(0, (saveStateRenTexture.width - saveStateTexture.width) / 2);
            saveStateTexture.ReadPixels(new Rect(saveTexPos, 0, Mathf.Min(saveStateTexture.width, saveStateRenTexture.width), saveStateTexture.height), 0, 0);

            Color[] pixels = saveStateTexture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i].a = 1.0f;
            }
            saveStateTexture.SetPixels(pixels);
            saveStateTexture.Apply();
            RenderTexture.active = null;
        }
        catch (System.Exception)
        {
            RenderTexture.active = null;
        }
        return ImageConversion.EncodeToPNG(saveStateTexture);
    }

    /// <summary>
    /// Writes the file in the order LoadStateFilename reads it: the serialized master, 65816,
    /// SPC700, PPU and DSP objects; a chip object only when a chip is active; then the raw arrays
    /// (main RAM, SPC RAM, CGRAM, OAM, PPU memory, IO registers, start-of-frame CGRAM and OAM);
    /// then an MSU1 object for MSU1 ROMs. The raw arrays have no length prefix, so buffer sizes
    /// must be the same at save and at load.
    /// </summary>
    public void SaveState(string slotPostfix = "")
    {
        try
        {
            Debug.Log("Save State: " + slotPostfix);
            string fileName = MainMenuManager.Instance.uiInterface.GetSaveDataPathForSave(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);
            // An empty postfix uses the current slot number, so slot 3 gives ".szst3"; a postfix
            // such as "-last" gives ".szst-last".
            if (string.IsNullOrEmpty(slotPostfix))
            {
                fileName += ".szst" + uiInterface.gameSaveData.saveSlot.ToString();
            }
            else
            {
                fileName += ".szst" + slotPostfix;
            }

            Debug.LogWarning("SAVE STATE: " + fileName);

            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {

                formatter.Serialize(ms, GetState());
                formatter.Serialize(ms, CPUCore65c816.GetSaveState());
                formatter.Serialize(ms, CPUCoreSPC700.GetState());
                formatter.Serialize(ms, CorePPU.GetState());

                DSPAudio.SaveStateData dspData = new DSPAudio.SaveStateData();
                dspData.Init();
                DSPAudioCore.SaveData(dspData);
                formatter.Serialize(ms, dspData);

                if (CoreMemoryMap.activeChip != null)
                {
                    formatter.Serialize(ms, CoreMemoryMap.activeChip.GetSaveState());
                }

                byte[] ramData = CoreMemoryMap.GetRam();
                byte[] spcData = CPUCoreSPC700.GetSPC700Memory();
                byte[] cgRamData = CorePPU.GetCGMemory();
                byte[] cgRamStartData = CorePPU.GetCGMemoryStartFrame();
                byte[] oamData = CorePPU.GetOAMMemory();
                byte[] oamRamStartData = CorePPU.GetStartFrameOAMMemory();
                byte[] ppuData = CorePPU.GetPPUMemory();
                byte[] ioRegistersData = CorePPU.GetIORegisters();

                ms.Write(ramData, 0, ramData.Length);
                ms.Write(spcData, 0, spcData.Length);
                ms.Write(cgRamData, 0, cgRamData.Length);
                ms.Write(oamData, 0, oamData.Length);
                ms.Write(ppuData, 0, ppuData.Length);
                ms.Write(ioRegistersData, 0, ioRegistersData.Length);
                ms.Write(cgRamStartData, 0, cgRamStartData.Length);
                ms.Write(oamRamStartData, 0, oamRamStartData.Length);

                if (RomLoader.Instance.romInfo.IsMSU1)
                {
                    formatter.Serialize(ms, msu1.GetStateToSave());
                }

                // MemoryStream.ToArray still returns the data after Close.
                ms.Close();

                FileHelper.WriteBytesToFile(fileName, ms.ToArray());

                // The existence check is the only confirmation of the write. On failure the UI
                // shows the error and the slot message is skipped.
                if (!FileHelper.FileExists(fileName))
                {
                    gameStateUI.SetGameUIString("Save failed.");
                    return;
                }
            }
            // Saves under a named postfix such as "-last" show no message.
            if (string.IsNullOrEmpty(slotPostfix))
            {
                gameStateUI.SetGameUIString("State " + uiInterface.gameSaveData.saveSlot.ToString() + " Saved.");
            }

        }
        catch (System.Exception ex)
        {
            Debug.LogError("Exception saving state: " + ex);
            gameStateUI.SetGameUIString("Save failed.");
        }
    }

    /// <summary>
    /// Copies the history into one list per layer, newest layer first. timeElapsed is overwritten
    /// only when a history exists, so otherwise the caller's value stays. The returned states are
    /// the live snapshot objects, not copies.
    /// </summary>
    public List<List<EmuUIInterface.MemoryState>> GetHistorySlots(ref float timeElapsed)
    {
        List<List<EmuUIInterface.MemoryState>> saveStates = new List<List<EmuUIInterface.MemoryState>>();
        if (_currentHistoryState != null && _currentHistoryState.group != null)
        {
            timeElapsed = _currentHistoryState.timeElapsed;
            foreach (MemoryStateGroup group in _currentHistoryState.group)
            {
                List<EmuUIInterface.MemoryState> memStates = new List<EmuUIInterface.MemoryState>();
                foreach (SNESMemoryState state in group.states)
                {
                    memStates.Add(state);
                }
                saveStates.Add(memStates);
            }
        }
        return saveStates;
    }

    /// <summary>
    /// Serializes the whole layered history object into one file; nothing is written when history
    /// is disabled.
    /// </summary>
    public void SaveHistory()
    {
        if (!MainMenuManager.Instance.mainMenuSettings.historyDisabled)
        {
            string fileName = MainMenuManager.Instance.uiInterface.GetSaveDataPathForSave(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename) + ".szhistory";

            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {

                formatter.Serialize(ms, _currentHistoryState);
                FileHelper.WriteBytesToFile(fileName, ms.ToArray());

                ms.Close();
            }
        }
    }

    public (string filename, DateTime lastWriteTime, Texture2D screenshot) LoadSaveStateInfo(string slotPostfix)
    {
        string fileName = MainMenuManager.Instance.uiInterface.GetSaveDataPathForLoad(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);
        fileName += ".szst" + slotPostfix;
        return LoadSaveStateInfoFilename(fileName);
    }

    /// <summary>
    /// Deserializes only the first object, the master state, so a slot preview does not load the
    /// rest. A missing file returns an empty filename, the current time and a null screenshot. A
    /// screenshot that fails to decode also leaves the screenshot null.
    /// </summary>
    public (string filename, DateTime lastWriteTime, Texture2D screenshot) LoadSaveStateInfoFilename(string filename)
    {
        (string filename, DateTime lastWriteTime, Texture2D screenshot) stateInfo = ("", System.DateTime.Now, null);

        if (FileHelper.FileExists(filename))
        {
            stateInfo.lastWriteTime = System.IO.File.GetLastWriteTime(filename);

            byte[] fileData = FileHelper.ReadBytesFromFile(filename);
            BinaryFormatter formatter = new BinaryFormatter { Binder = new SaveStateBinder() };
            MemoryStream ms = new MemoryStream(fileData);
            SaveStateMaster stateMaster = (SaveStateMaster)formatter.Deserialize(ms);
            ms.Close();

            Texture2D tex = new Texture2D(2, 2);
            if (stateMaster.screenshot != null && stateMaster.screenshot.Length > 0)
            {
                if (tex.LoadImage(stateMaster.screenshot))
                {
                    stateInfo.screenshot = tex;
                }
            }
            stateInfo.filename = filename;
        }
        return stateInfo;
    }

    /// <summary>
    /// Uses the same slot naming as SaveState, with the load path in place of the save path.
    /// </summary>
    public void LoadState(string slotPostfix = "")
    {
        string fileName = MainMenuManager.Instance.uiInterface.GetSaveDataPathForLoad(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);
        if (string.IsNullOrEmpty(slotPostfix))
        {
            fileName += ".szst" + uiInterface.gameSaveData.saveSlot.ToString();
        }
        else
        {
            fileName += ".szst" + slotPostfix;
        }

        LoadStateFilename(fileName);
    }

    /// <summary>
    /// Any failure while reading or deserializing replaces the history with an empty one. A missing
    /// file leaves the empty history that LoadRom has just set.
    /// </summary>
    private void LoadSaveStateHistory()
    {
        try
        {
            string fileName = MainMenuManager.Instance.uiInterface.GetSaveDataPathForLoad(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);
            fileName += ".szhistory";

            if (FileHelper.FileExists(fileName))
            {
                byte[] fileData = FileHelper.ReadBytesFromFile(fileName);
                BinaryFormatter formatter = new BinaryFormatter { Binder = new SaveStateBinder() };
                MemoryStream ms = new MemoryStream(fileData);

                _currentHistoryState = (MemoryStateHistory)formatter.Deserialize(ms);

                ms.Close();
            }
        }
        catch (System.Exception)
        {
            _currentHistoryState = new MemoryStateHistory();
        }
    }

    /// <summary>
    /// Reads objects in SaveState's order and restores the scalar state, then reads the raw arrays
    /// straight into the live component buffers. The chip object is read only if a chip is active
    /// now, so the stream position depends on the current cartridge matching the one that was
    /// saved.
    /// </summary>
    public void LoadStateFilename(string saveName)
    {
        if (FileHelper.FileExists(saveName))
        {
            byte[] fileData = FileHelper.ReadBytesFromFile(saveName);
            BinaryFormatter formatter = new BinaryFormatter { Binder = new SaveStateBinder() };
            MemoryStream ms = new MemoryStream(fileData);
            SaveStateMaster stateMaster = (SaveStateMaster)formatter.Deserialize(ms);
            CPU65c816.SaveState65816 cpu65816 = (CPU65c816.SaveState65816)formatter.Deserialize(ms);
            CPUSPC700.SaveStateSPC700 cpuSPC700 = (CPUSPC700.SaveStateSPC700)formatter.Deserialize(ms);
            SNESPPU.PPUParams ppuParams = (SNESPPU.PPUParams)formatter.Deserialize(ms);
            DSPAudio.SaveStateData actualdspData = (DSPAudio.SaveStateData)formatter.Deserialize(ms);

            if (CoreMemoryMap.activeChip != null)
            {
                object specialChipData = formatter.Deserialize(ms);
                if (specialChipData != null)
                {
                    CoreMemoryMap.activeChip.SetSaveState(specialChipData);
                }
            }

            SetState(stateMaster);
            CPUCore65c816.SetState(cpu65816);
            CPUCoreSPC700.SetState(cpuSPC700);
            CorePPU.SetState(ppuParams);
            DSPAudioCore.LoadData(actualdspData);

            byte[] ramData = CoreMemoryMap.GetRam();
            byte[] spcData = CPUCoreSPC700.GetSPC700Memory();
            byte[] cgRamData = CorePPU.GetCGMemory();
            byte[] cgRamStartData = CorePPU.GetCGMemoryStartFrame();
            byte[] oamData = CorePPU.GetOAMMemory();
            byte[] oamRamStartData = CorePPU.GetStartFrameOAMMemory();
            byte[] ppuData = CorePPU.GetPPUMemory();
            byte[] ioRegistersData = CorePPU.GetIORegisters();

            ms.Read(ramData, 0, ramData.Length);
            ms.Read(spcData, 0, spcData.Length);
            ms.Read(cgRamData, 0, cgRamData.Length);
            ms.Read(oamData, 0, oamData.Length);
            ms.Read(ppuData, 0, ppuData.Length);
            ms.Read(ioRegistersData, 0, ioRegistersData.Length);
            ms.Read(cgRamStartData, 0, cgRamStartData.Length);
            ms.Read(oamRamStartData, 0, oamRamStartData.Length);

            if (RomLoader.Instance.romInfo.IsMSU1)
            {
                try
                {
                    MSU1.MSU1Save msu1Save = (MSU1.MSU1Save)formatter.Deserialize(ms);
                    msu1.LoadState(msu1Save);
                }
                catch (Exception)
                {
                    // Older save states carry no MSU1 data
                }
            }
            ms.Close();

            gameStateUI.SetGameUIString("State " + uiInterface.gameSaveData.saveSlot.ToString() + " Loaded.");
            uiInterface.LoadNewGame();
            CorePPU.SetDirty();

            // Clearing _firstFrame makes the next RunFrame run the vblank lines too, continuing
            // from the loaded point instead of starting a fresh frame.
            _firstFrame = false;

            // The sample pointer is reset after the audio state has been replaced.
            CPUCoreSPC700.ResetSampleGeneratedPointer();
        }
        else
        {
            // When the file is missing only a message is shown, and emulation continues unchanged.
            gameStateUI.SetGameUIString("Save State Not Found.");
        }
    }

    public void AddDebugLine(string line)
    {
        // Writes only while enableDebugCPU is on; the writer is opened by StartExecution,
        // OutputDebug or RunFrame.
        if (enableDebugCPU)
        {
            writer.WriteLine(line);
        }
    }

    public bool IsExecuting()
    {
        return _executing;
    }

    /// <summary>
    /// Restarts the current ROM. It resets the CPUs, PPU, renderer and active chip, but unlike
    /// LoadRom it does not initialize the memory map or reload cheats and mod data.
    /// </summary>
    public void Reset()
    {
        RomLoader.RomInfo romInfo = RomLoader.Instance.romInfo;
        CPUCore65c816.ResetCPU(romInfo, CoreMemoryMap);
        CPUCoreSPC700.ResetCPU();
        CorePPU.ResetPPU();

        snesRenderer.ResetRenderer();

        snesRenderer.screenMat.SetFloat("_UIFade", 0.0f);

        _executing = true;
        _firstFrame = true;
        Cursor.visible = false;

        _frameNo = 0;
        System.GC.Collect();
        Resources.UnloadUnusedAssets();
        DSPAudioCore.GameUnpaused();

        if (CoreMemoryMap.activeChip != null)
        {
            CoreMemoryMap.activeChip.Reset();
        }
    }

    /// <summary>
    /// Resumes the running game without resetting anything.
    /// </summary>
    public void ReturnToGame()
    {
        Resources.UnloadUnusedAssets();
        snesRenderer.screenMat.SetFloat("_UIFade", 0.0f);
        Cursor.visible = false;
        _executing = true;
        DSPAudioCore.GameUnpaused();
    }

    /// <summary>
    /// Acts only while a game runs in the Normal state. Like Escape in Update, it stops rumble,
    /// saves the "-last" state and history, and opens the menu and its audio page.
    /// </summary>
    public void OnControllerDisconnected()
    {
        if (_executing && uiInterface.emuState == EmuUIInterface.EmuState.Normal)
        {
            if (MainMenuManager.Instance.mainMenuSettings.snesRumble)
            {
                ZInputSystem.Instance.SetRumble(0, 0, 0);
                ZInputSystem.Instance.SetRumble(1, 0, 0);
            }

            _gamePaused = false;
            _executing = false;
            Cursor.visible = true;
            if (RomLoader.Instance.Loaded())
            {
                if (!MainMenuManager.Instance.mainMenuSettings.lastSaveStateDisabled)
                {
                    uiInterface.SaveState("-last");
                }
                uiInterface.SaveHistory();
            }
            mainMenuManager.OpenMenu();
            DSPAudioCore.GamePaused();
            mainMenuManager.AudioMenu();
        }
    }

    /// <summary>
    /// Hides the rewind and fast-forward overlays, because Update stops refreshing them once
    /// _executing is false. It also sets emuState back to Normal so perspective editing ends.
    /// </summary>
    public void EscapeBackToMenu(bool clearUIString = true)
    {
        CoreMemoryMap.SaveSaveData();
        rewind.SetActive(false);
        fastForward.SetActive(false);
        textrewff.gameObject.SetActive(false);
        _gamePaused = false;
        _executing = false;
        Cursor.visible = true;

        mainMenuManager.OpenMenu();

        DSPAudioCore.GamePaused();
        if (clearUIString)
        {
            gameStateUI.SetGameUIString("");
        }

        uiInterface.emuState = EmuUIInterface.EmuState.Normal;
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Grows the pool to numRewindFrames but never shrinks it; the modulo in Update keeps the write
    /// pointer below the current setting. The ring is then marked empty.
    /// </summary>
    public void SetupSaveFrames(MainMenuManager inst)
    {
        while (_rewindStates.Count < inst.mainMenuSettings.numRewindFrames)
        {
            SNESMemoryState newState = new SNESMemoryState();
            newState.Initialize(uiInterface);
            _rewindStates.Add(newState);
        }
        _curRewindPtr = 0;
        _numRewinds = 0;
    }

    public bool debugDSP1 { get; set; } = false;

    public System.IO.StreamWriter DSP1writer { get; set; }

    List<int> debugFind = new List<int>();

    bool[] found = null;

    bool debugAddrFound = false;

    /// <summary>
    /// On the first call, debugFind is replaced by an empty list and found is sized to match. An
    /// address in debugFind triggers once: it is logged, CPU debug output is turned on and PPU data
    /// is dumped. After such a hit, reaching 0xcc45 logs RAM bytes 0x40-0x5F once and clears the
    /// flag. Returns enableDebugCPU, which the hit may have just set.
    /// </summary>
    public bool CPUDebugOn(int addr)
    {
        if (found == null)
        {
            debugFind = new List<int>();
            found = new bool[debugFind.Count];
        }
        if (debugFind.Contains(addr))
        {
            int index = debugFind.IndexOf(addr);

            if (!found[index])
            {
                Debug.Log("FOUND: " + debugFind[index].ToString("X6"));
                debugAddrFound = true;
                found[index] = true;
                enableDebugCPU = true;
                CorePPU.DumpPPUData();
            }
        }

        if(addr == 0xcc45 && debugAddrFound)
        {
            Debug.Log("FOUND2: " + addr.ToString("X6"));

            for(int i = 0x40; i <= 0x5f; i++)
            {
                Debug.Log(i.ToString("X2") + " " + CoreMemoryMap.GetRam()[i].ToString("X2"));
            }
            debugAddrFound = false;
        }

        return enableDebugCPU;
    }

    public bool SPCDebugOn()
    {
        return debugSPC700;
    }

    public bool DisplayFullDebug()
    {
        if (fullDebugLogs)
        {
            return true;
        }

        return false;
    }

    public bool DisplayFullDebugSPC()
    {
        return fullDebugLogs;
    }

    /// <summary>
    /// Opens the writer on first use, so the call works even when StartExecution did not open it.
    /// </summary>
    public void OutputDebug(string st)
    {
        if (writer == null)
        {
            writer = File.CreateText("cpu_output.txt");
        }

        writer.WriteLine(st);
    }

    /// <summary>
    /// Saves the "-last" state and history only if a game is running, then closes whichever log
    /// writers are open.
    /// </summary>
    private void OnDestroy()
    {
        if (_executing && RomLoader.Instance.Loaded())
        {
            if (!MainMenuManager.Instance.mainMenuSettings.lastSaveStateDisabled)
            {
                uiInterface.SaveState("-last");
            }
            uiInterface.SaveHistory();
        }
        if (enableDebugCPU)
        {
            writer.Close();
        }

        if (traceWriter != null)
            traceWriter.Close();
        if (spcTraceWriter != null)
            spcTraceWriter.Close();
    }

    /// <summary>
    /// Every 20 s of unpaused play, a snapshot goes to the front of group[0]. Each layer accepts
    /// five inserts; on the next insert its oldest state moves to the front of the next layer and
    /// its counter restarts. A state pushed off the last layer, or trimmed from a layer that holds
    /// more than five, is reused as the new snapshot object instead of allocating one.
    /// </summary>
    private void UpdateHistoryState()
    {
        if (!MainMenuManager.Instance.mainMenuSettings.historyDisabled)
        {
            _currentHistoryState.timeElapsed += Time.deltaTime;
            _currentHistoryState.timer += Time.deltaTime;

            float saveInterval = 20.0f;
            if (_currentHistoryState.timer > saveInterval)
            {
                // Subtracting the interval keeps any overshoot, so snapshots do not drift later
                // over time.
                _currentHistoryState.timer -= saveInterval;

                if (_currentHistoryState.group == null)
                {
                    _currentHistoryState.group = new List<MemoryStateGroup>();
                }

                if (_currentHistoryState.group.Count == 0)
                {
                    _currentHistoryState.group.Add(new MemoryStateGroup());
                }

                if (_currentHistoryState.group[0].states == null)
                {
                    _currentHistoryState.group[0].states = new List<SNESMemoryState>();
                }

                bool insertOldFrame = false;
                int layer = 0;
                // A null placeholder holds the front position while the cascade runs; it is filled
                // after the loop.
                _currentHistoryState.group[0].states.Insert(0, null);
                SNESMemoryState carryState = null;
                SNESMemoryState latestState = null;
                while (!insertOldFrame && layer < kNumMemoryStates.Length)
                {
                    if (_currentHistoryState.group.Count <= layer)
                    {
                        _currentHistoryState.group.Add(new MemoryStateGroup());
                    }
                    var curLayer = _currentHistoryState.group[layer];
                    if (curLayer.states == null)
                    {
                        curLayer.states = new List<SNESMemoryState>();
                    }
                    if (carryState != null)
                    {
                        curLayer.states.Insert(0, carryState);
                        carryState = null;
                    }
                    // Trace from an empty history: ticks 1-5 give layer 0 one to five states. On
                    // tick 6 its counter is at 5, so its oldest state moves to layer 1 and its
                    // counter drops to 0. Layer 1's counter becomes 1 and layer 0 keeps five
                    // states, counting the new one.
                    if (curLayer.numIter >= kNumMemoryStates[layer])
                    {
                        curLayer.numIter = 0;
                        carryState = curLayer.states[curLayer.states.Count - 1];
                        curLayer.states.RemoveAt(curLayer.states.Count - 1);
                        layer++;
                    }
                    else
                    {
                        // A layer holding more than its limit drops its oldest state, and that
                        // object is recycled for the new snapshot.
                        if (curLayer.states.Count > kNumMemoryStates[layer])
                        {
                            SNESMemoryState removedState = curLayer.states[curLayer.states.Count - 1];
                            curLayer.states.RemoveAt(curLayer.states.Count - 1);
                            latestState = removedState;
                        }
                        curLayer.numIter++;
                        insertOldFrame = true;
                    }
                }
                // A carry still set here fell off the last layer, and its object is recycled.
                if (carryState != null)
                {
                    latestState = carryState;
                }
                if (latestState != null)
                {
                    _currentHistoryState.group[0].states[0] = latestState;
                }
                else
                {
                    _currentHistoryState.group[0].states[0] = new SNESMemoryState();
                    _currentHistoryState.group[0].states[0].Initialize(uiInterface);
                }
                // History snapshots always include a screenshot and the elapsed play time.
                _currentHistoryState.group[0].states[0].SaveState(uiInterface, saveScreenshot:true, timerVal:_currentHistoryState.timeElapsed);

                int numStoredStates = 0;
                foreach (var group in _currentHistoryState.group)
                {
                    numStoredStates += group.states.Count;
                }
            }
        }
    }

    float _accumulatedDT = 0.0f;

    float _timeToRewind = 0.0f;
    float _speedUpTimer = 0.0f;
    bool _rewindHeld = false;

    /// <summary>
    /// Per-frame driver. It debounces resolution changes, handles menu and state hotkeys, and then
    /// runs a single step while paused, plays the rewind ring backward, or records rewind snapshots
    /// and runs as many emulated frames as real time allows.
    /// </summary>
    void Update()
    {
        int tWidth = Screen.width;
        int tHeight = Screen.height;
        // Any size change restarts the 0.25 s countdown, so the event fires once after resizing
        // stops.
        if (prevHeight != tHeight || prevWidth != tWidth)
        {
            prevHeight = tHeight;
            prevWidth = tWidth;
            resChangeTimer = 0.25f;
        }

        if (resChangeTimer > 0.0f)
        {
            resChangeTimer -= Time.deltaTime;
            if (resChangeTimer <= 0.0f)
            {
                MainMenuManager.Instance.resolutionChanged.Invoke();
            }
        }

        if (_executing)
        {
            // In perspective edit mode audio is paused and the controls are shown; Escape returns
            // to the menu, and Backspace switches between perspective and orthographic.
            if (uiInterface.emuState == EmuUIInterface.EmuState.PerspectiveMod)
            {
                DSPAudioCore.GamePaused();
                string grStr = uiInterface.inPerspectiveEdit ? "Perspective" : "Ortho";
                gameStateUI.SetGameUIString("[" + grStr + "]. Up/Down = Z axis, Left/Right = forward/back, [ / ] FOV, - / = Angle, Backspace = Persp <-> Ortho");
                if (ZInputSystem.Instance.EscapePressed(fromGame: true))
                {
                    EscapeBackToMenu();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Backspace))
                {
                    uiInterface.inPerspectiveEdit = !uiInterface.inPerspectiveEdit;
                }
            }

            if (uiInterface.emuState == EmuUIInterface.EmuState.Normal)
            {
                if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.SaveState))
                {
                    SaveState();
                }

                if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.StateSelect))
                {
                    Cursor.visible = true;
                    SaveSlotSelect();
                    DSPAudioCore.GamePaused();
                }

                if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.LoadState))
                {
                    LoadState();
                }

                // Escape stops execution, saves the "-last" state, history and battery data, opens
                // the menu and returns so no frame runs.
                if (ZInputSystem.Instance.EscapePressed(fromGame: true))
                {
                    if (MainMenuManager.Instance.mainMenuSettings.snesRumble)
                    {
                        ZInputSystem.Instance.SetRumble(0, 0, 0);
                        ZInputSystem.Instance.SetRumble(1, 0, 0);
                    }
                    _gamePaused = false;
                    _executing = false;
                    Cursor.visible = true;
                    if (RomLoader.Instance.Loaded())
                    {
                        if (!MainMenuManager.Instance.mainMenuSettings.lastSaveStateDisabled)
                        {
                            uiInterface.SaveState("-last");
                        }
                        uiInterface.SaveHistory();
                    }
                    mainMenuManager.OpenMenu();
                    DSPAudioCore.GamePaused();
                    mainMenuManager.AudioMenu();

                    CoreMemoryMap.SaveSaveData();
                    return;
                }
            }

            // Each press flips one renderer layer flag.
            if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.DisableBG0))
            {
                snesRenderer.disableBG1 = !snesRenderer.disableBG1;
            }

            if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.DisableBG1))
            {
                snesRenderer.disableBG2 = !snesRenderer.disableBG2;
            }

            if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.DisableBG2))
            {
                snesRenderer.disableBG3 = !snesRenderer.disableBG3;
            }

            if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.DisableBG3))
            {
                snesRenderer.disableBG4 = !snesRenderer.disableBG4;
            }

            if (ZInputSystem.Instance.ButtonPressedThisFrame(0, ZInputSystem.GameInput.DisableObj))
            {
                snesRenderer.disableObj = !snesRenderer.disableObj;
            }
            
            float rewVal = ZInputSystem.Instance.GetRewindValue();

            float ffVal = ZInputSystem.Instance.GetFFValue();
            
            var mainMenuSettings = MainMenuManager.Instance.mainMenuSettings;

            // The overlays are hidden every frame and shown again below only while rewinding or
            // fast-forwarding.
            rewind.SetActive(false);
            fastForward.SetActive(false);
            textrewff.gameObject.SetActive(false);

            // While paused or outside Normal state, only a requested single step runs; backgrounds
            // are still regenerated so edits show up.
            if (_gamePaused || uiInterface.emuState != EmuUIInterface.EmuState.Normal)
            {
                if(_progressFrame)
                {
                    RunFrame();
                    _progressFrame = false;
                }
                snesRenderer.GenerateBackgrounds();
                DSPAudioCore.GamePaused();
            }
            else
            {
                // Rewinding needs recorded snapshots. _rewindHeld blocks rewinding once the ring
                // is exhausted, until the button is released.
                if ((ZInputSystem.Instance.ButtonPressed(0, ZInputSystem.GameInput.Rewind) || rewVal > 0.0f) && _numRewinds > 0 && !_rewindHeld)
                {
                    // The overlay blinks: it shows while the integer part of _speedUpTimer is
                    // even.
                    rewind.SetActive((int)_speedUpTimer % 2 == 0);
                    DSPAudioCore.GameUnpaused();
                    float rewindSpeed = mainMenuSettings.rewindSpeed;
                    // Analog strength maps to speed. A strength of 0.5 or less gives 1, and 1.0
                    // gives the full rewindSpeed; for example, 0.75 with rewindSpeed 3 gives 2.
                    // The timer then clamps the rate to between 1 and 2.5.
                    rewVal = Mathf.Max(ZInputSystem.Instance.ButtonStrength(0, ZInputSystem.GameInput.Rewind), rewVal);
                    if(rewVal > 0.0f)
                    {
                        rewVal = Mathf.Clamp01(Mathf.InverseLerp(0.5f, 1.0f, rewVal));

                        rewindSpeed = Mathf.Lerp(1.0f, mainMenuSettings.rewindSpeed, rewVal);
                    }
                    textrewff.gameObject.SetActive(rewind.activeSelf);
                    textrewff.text = "";
                    _timeToRewind += Time.deltaTime * Mathf.Clamp(rewindSpeed, 1.0f, 2.5f);
                    _speedUpTimer += rewindSpeed * Time.deltaTime;

                    // One snapshot is loaded for each 1 / rewindFPS of accumulated time, 0.1 s at
                    // a rewindFPS of 10.
                    if(_timeToRewind > 1.0f / mainMenuSettings.rewindFPS)
                    {
                        _curRewindPtr--;
                        if (_curRewindPtr < 0)
                        {
                            _curRewindPtr += mainMenuSettings.numRewindFrames;
                        }
                        _rewindStates[_curRewindPtr].LoadState(uiInterface);
                        _numRewinds--;
                        if(_numRewinds == 0)
                        {
                            _rewindHeld = true;
                        }
                        CorePPU.SetDirty();
                        RunFrame();
                        snesRenderer.GenerateBackgrounds();

                        _timeToRewind -= 1.0f / mainMenuSettings.rewindFPS;
                    }
                }
                else
                {
                    DSPAudioCore.GameUnpaused();
                    // Releasing the button clears the exhausted-ring block.
                    if(!ZInputSystem.Instance.ButtonPressed(0, ZInputSystem.GameInput.Rewind))
                    {
                        _rewindHeld = false;
                    }

                    // Recording. _timeToRewind also serves as a countdown here: when it goes below
                    // zero, the current slot is saved, the pointer advances modulo
                    // numRewindFrames, and the count rises up to that cap.
                    if (mainMenuSettings != null && mainMenuSettings.rewindFPS > 0 && mainMenuSettings.rewindSpeed > 0.0f && mainMenuSettings.rewindFPS > 0)
                    {
                        _timeToRewind -= Time.deltaTime;
                        if (_timeToRewind < 0.0f)
                        {
                            _timeToRewind += (1.0f / mainMenuSettings.rewindFPS);

                            _rewindStates[_curRewindPtr].SaveState(uiInterface);

                            _curRewindPtr = (_curRewindPtr + 1) % mainMenuSettings.numRewindFrames;
                            _numRewinds = Mathf.Min(_numRewinds + 1, mainMenuSettings.numRewindFrames);
                        }
                    }

                    if (uiInterface.gameSaveData != null)
                    {
                        uiInterface.gameSaveData.playedSeconds += Time.deltaTime;
                    }

                    UpdateHistoryState();

                    _accumulatedDT += Time.deltaTime;

                    // By default at most five frames run in one Update.
                    int fastForwardRate = 5;

                    if (ZInputSystem.Instance.ButtonPressed(0, ZInputSystem.GameInput.FastForward) || ffVal > 0.0f)
                    {
                        fastForward.SetActive((int)_speedUpTimer % 2 == 0);
                        float ffRate = 4.0f;
                        // Analog strength maps to rate: 0.75 gives 2.625 with a cap of 2 frames,
                        // and full strength gives 4. A digital press with no strength reading
                        // keeps 4.
                        ffVal = Mathf.Max(ZInputSystem.Instance.ButtonStrength(0, ZInputSystem.GameInput.FastForward), ffVal);
                        if(ffVal > 0.0f)
                        {
                            ffVal =  Mathf.Clamp01(Mathf.InverseLerp(0.5f, 1.0f, ffVal));
                            ffRate = Mathf.Lerp(1.25f, 4.0f, ffVal);
                        }
                        textrewff.gameObject.SetActive(fastForward.activeSelf);
                        textrewff.text = "";
                        // The whole accumulator is multiplied, including time left over from
                        // earlier updates.
                        _accumulatedDT *= ffRate;
                        fastForwardRate = (int)ffRate;
                        _speedUpTimer += ffRate * Time.deltaTime;
                    }

                    float RefreshRate = IsNTSC ? 60.0f : 50.0f;

                    // For example, 0.04 s at 60 Hz gives 2 frames and carries about 0.0067 s. The
                    // full count is subtracted even when the cap runs fewer frames, so frames
                    // above the cap are dropped rather than owed.
                    int numFramesToRender = (int)(_accumulatedDT / (1.0f / RefreshRate));
                    for (int i = 0; i < Mathf.Min(numFramesToRender, fastForwardRate); i++)
                    {
                        RunFrame();
                    }
                    _accumulatedDT -= (numFramesToRender * (1.0f / RefreshRate));

                    // Backgrounds are regenerated only when at least one frame ran.
                    if (numFramesToRender > 0)
                    {
                        snesRenderer.GenerateBackgrounds();
                    }
                }
            }
        }
        else
        {
            // While idle, a game requested by the menu is loaded here and the request cleared.
            if (!string.IsNullOrEmpty(mainMenuManager.gameToLoad))
            {
                LoadRom(mainMenuManager.gameToLoad, mainMenuManager.gameLoadLastState);
                mainMenuManager.gameToLoad = "";
            }
        }
    }

    /// <summary>
    /// Number of visible lines: 225 normally, 240 with overscan.
    /// </summary>
    public int GetNumLines()
    {
        if (!IsOverscan)
        {
            return kVBlankLine;
        }
        return kVBlankLineOverscan;
    }


    public int GetFrameNo()
    {
        return _frameNo;
    }

    /// <summary>
    /// Four cycles per pixel, so cycle 1348 is pixel 337.
    /// </summary>
    public int GetPixelNo()
    {
        return CPUCore65c816.GetCurCycles() / 4;
    }

    public bool IsInHBlank()
    {
        return CPUCore65c816.GetCurCycles() > kRightEdgeCycle;
    }

    public bool CanExecuteNMI()
    {
        return IsInVBlank();
    }

    /// <summary>
    /// On the last visible line, vblank is reported once the pixel passes 335, before RunFrame sets
    /// _inVBlank.
    /// </summary>
    public bool IsInVBlank()
    {
        int vBlankLine = IsOverscan ? kVBlankLineOverscan : kVBlankLine;

        if (_lineNo == vBlankLine - 1 && GetPixelNo() > 335)
        {
            return true;
        }
        return _inVBlank;
    }

    public bool AlmostVBlank()
    {
        int vBlankLine = IsOverscan ? kVBlankLineOverscan : kVBlankLine;

        if (_lineNo == vBlankLine - 1 && GetPixelNo() > 335)
        {
            return true;
        }
        return false;
    }

    public bool JoypadAutoreadInProgress()
    {
        return CorePPU.JoypadAutoreadInProgress();
    }

    public int GetLineNo()
    {
        return _lineNo;
    }

    /// <summary>
    /// Counts one line ahead once the pixel passes 128; for example, cycle 600 is pixel 150 and
    /// adds 1.
    /// </summary>
    public int GetRenderLineNo()
    {
        return _renderLineNo + ((GetPixelNo() > 128) ? 1 : 0);
    }

    /// <summary>
    /// Position within the current line. It is passed by reference to the cores and can run past
    /// the line budget; ExecuteLine carries the excess into the next line.
    /// </summary>
    int _cur65816Cycle = 0;
    int _curSPC700Cycle = 0;

    int _frameNo = 0;
    int _lineNo = 0;

    int _renderLineNo = 0;

    bool _inVBlank = false;
    private bool _executing = false;
    bool _gamePaused = false;
    bool _progressFrame = false;

    /// <summary>
    /// When true, the next RunFrame skips the vblank lines; set by LoadRom and Reset, cleared by
    /// RunFrame and LoadStateFilename.
    /// </summary>
    bool _firstFrame = false;
    bool _frameDebug = false;
    int _multiFrameDebug = 0;

    void RunFrame()
    {
        if (_multiFrameDebug > 0)
        {
            enableDebugCPU = true;
            fullDebugLogs = true;
        }

        if (_frameDebug)
        {
            writer = File.CreateText("frame_cpu_output.txt");
            enableDebugCPU = true;
            fullDebugLogs = true;
        }

        // A per-game setting can force the ratio to 1. A change in ratio resets the SPC700 sample
        // pointer so audio timing follows the new speed.
        if (uiInterface.GetGlobalMaterialSceneData() != null)
        {
            float curOverclockRatio = uiInterface.GetGlobalMaterialSceneData().sceneInfo.overclockRatio;
            if (mainMenuManager.GetGameSettings("") != null && mainMenuManager.GetGameSettings("").disEnhanceOC == true)
            {
                curOverclockRatio = 1.0f;
            }
            if (curOverclockRatio > 0.0f && Mathf.Abs(clockSpeedRatio - curOverclockRatio) > float.Epsilon)
            {
                clockSpeedRatio = curOverclockRatio;
                CPUCoreSPC700.ResetSampleGeneratedPointer();
            }
        }

        UpdateROMSpeed();

        CorePPU.UpdateInput();

        IsOverscan = CorePPU.IsOverscan();

        int numLinesVal = IsOverscan ? kVBlankLineOverscan : kVBlankLine;

        int lastLineNo = IsNTSC ? kLastLineNTSC : kLastLinePAL;

        if (!_firstFrame)
        {
            _inVBlank = true;
            // Bit 7 of the NMI/IRQ value decides whether vblank start raises an NMI or holds the
            // line low.
            if ((CorePPU.GetNmiIrqValue() & 128) != 0)
            {
                CPUCore65c816.NMIPending();
            }
            else
            {
                CPUCore65c816.NMILow();
            }
            CorePPU.StartVBlank();

            for (int lineNo = numLinesVal; lineNo <= lastLineNo; lineNo++)
            {
                _lineNo = lineNo;
                _renderLineNo = lineNo;
                ExecuteLine(lineNo, false);
                CPUCoreSPC700.UpdateAudioDSP();
            }

            CorePPU.UpdateJoypadTiming();

            // The frame number advances after vblank and before the new frame's visible lines.
            _frameNo++;
        }

        _firstFrame = false;
        _inVBlank = false;
        _renderLineNo = 0;
        _lineNo = 0;
        // NewFrame receives the cycle counter by reference and may adjust it.
        CorePPU.NewFrame(ref _cur65816Cycle);
        CPUCore65c816.ClearNMILow();

        for (int lineNo = 0; lineNo < numLinesVal; lineNo++)
        {
            _lineNo = lineNo;
            _renderLineNo = lineNo;
            ExecuteLine(lineNo, true);
            CPUCoreSPC700.UpdateAudioDSP();
        }

        // The single-frame debug capture ends here: the PPU frame is written and the file is
        // closed.
        if(_frameDebug)
        {
            snesRenderer.OutputPPUFrame(writer);
            enableDebugCPU = false;
            fullDebugLogs = false;
            writer.Close();
            _frameDebug = false;
        }

        if(_multiFrameDebug > 0)
        {
            _multiFrameDebug--;
            if(_multiFrameDebug == 0)
            {
                snesRenderer.OutputPPUFrame(writer);
                enableDebugCPU = false;
                fullDebugLogs = false;
                writer.Close();
            }
        }

        // The trace entries buffered during this frame are written in timestamp order.
        FlushTraceLogs();
    }

    /// <summary>
    /// Draws once with no mod data, giving plain visuals, then restores the mod and its scene data.
    /// </summary>
    public void RefreshVisualsNoLighting()
    {
        snesRenderer.ClearCache();

        ModData curMod = modData;
        modData = null;
        snesRenderer.UpdateModData(null);
        snesRenderer.GenerateBackgrounds();
        modData = curMod;
        snesRenderer.UpdateModData(uiInterface.GetCurSceneData());
    }

    public void RefreshVisuals()
    {
        snesRenderer.GenerateBackgrounds();
    }

    public void RefreshModData()
    {
        snesRenderer.ClearCache();
        snesRenderer.UpdateModData(uiInterface.GetCurSceneData());
    }

    /// <summary>
    /// Returns a cycle delay for a horizontal IRQ, or raises the IRQ at once. With bit 5 set and a
    /// vertical match, bit 4 plus H &gt; 0 gives a delay; otherwise the IRQ fires at once. With bit
    /// 5 clear and bit 4 set, this happens on every line. H at 340 or above gives no delay and no
    /// IRQ. Example: H 170 gives 1364 * 170 / 339 = 684.
    /// </summary>
    int SetupIrq(int lineNo)
    {
        int irqTimeDelayClocks = 0;
        if ((CorePPU.GetNmiIrqValue() & 32) != 0 && CorePPU.GetIrqVValue() == lineNo)
        {
            int irqPixelPos = CorePPU.GetIrqHValue();
            if ((CorePPU.GetNmiIrqValue() & 16) != 0 && irqPixelPos > 0)
            {
                if (irqPixelPos < 340)
                {
                    irqTimeDelayClocks = (kCyclesPerScanline * irqPixelPos) / 339;
                }
            }
            else
            {
                CPUCore65c816.IRQPending();
            }
        }
        else if ((CorePPU.GetNmiIrqValue() & 32) == 0 && (CorePPU.GetNmiIrqValue() & 16) == 16)
        {
            int irqPixelPos = CorePPU.GetIrqHValue();
            if (irqPixelPos > 0)
            {
                if (irqPixelPos < 340)
                {
                    irqTimeDelayClocks = (kCyclesPerScanline * irqPixelPos) / 339;
                }
            }
            else
            {
                CPUCore65c816.IRQPending();
            }
        }

        return irqTimeDelayClocks;
    }

    /// <summary>
    /// Runs one scanline: the main CPU up to kRightEdgeCycle, HDMA on visible lines, the rest of
    /// the budget, SPC700 catch-up, IRQ processing and a chip step. The counters are reduced by the
    /// budget rather than zeroed, so overshoot carries into the next line.
    /// </summary>
    void ExecuteLine(int lineNo, bool executeHDMA)
    {
        int numCycles = kCyclesPerScanline;

        if (lineNo == 0 && _frameNo == 0)
        {
            // The first line of frame 0 gets a budget of 1372.
            numCycles = 1372;
        }

        if (IsNTSC)
        {
            if (!CorePPU.IsInterlace() && (_frameNo & 1) == 1 && lineNo == kVBlankLineOverscan)
            {
                numCycles = kCyclesPerScanline - 4;
            }
        }
        else
        {
            if(CorePPU.IsInterlace() && (_frameNo & 1) == 1 && lineNo == kLastLinePAL)
            {
                numCycles = kCyclesPerScanline + 4;
            }
        }

        // The two ratios multiply: 1.5 and then 2.0 turn 1364 into 2046 and then 4092.
        if(Mathf.Abs(clockSpeedRatio - 1.0f) > float.Epsilon)
        {
            numCycles = (int)(numCycles * clockSpeedRatio);
        }

        if (Mathf.Abs(clockSpeedRatio65816Only - 1.0f) > float.Epsilon)
        {
            numCycles = (int)(numCycles * clockSpeedRatio65816Only);
        }

        int isCpuSleeping = 0;

        CPUCore65c816.ExecuteWRAMRefresh(ref _cur65816Cycle, _lineNo, 514);

        CPUCore65c816.ExecuteInstructionsMainCPU(ref _cur65816Cycle, ref isCpuSleeping, ref _curSPC700Cycle, kRightEdgeCycle, _frameNo, lineNo);

        if (executeHDMA)
        {
            CorePPU.UpdateHDMA(_lineNo - 1, ref _cur65816Cycle);
        }

        CPUCore65c816.ExecuteInstructionsMainCPU(ref _cur65816Cycle, ref isCpuSleeping, ref _curSPC700Cycle, numCycles, _frameNo, lineNo);

        CPUCore65c816.ExecuteInstructionsSPC700(ref _cur65816Cycle, ref _curSPC700Cycle);

        CPUCore65c816.ProcessIRQ(_lineNo, ref isCpuSleeping, 339);

        if (CoreMemoryMap.activeChip != null)
        {
            CoreMemoryMap.activeChip.Step(0);
        }

        _cur65816Cycle -= numCycles;
        // The SPC700 counter is scaled by 100 per main cycle, and its excess also carries into the
        // next line.
        _curSPC700Cycle -= numCycles * 100;

        _renderLineNo++;
    }

    /// <summary>
    /// Rebuilds the scene data and renderer cache; the renderer is reset only before the first
    /// frame of a load or reset.
    /// </summary>
    public void RefreshVisualData()
    {
        snesRenderer.ClearCache();
        uiInterface.CalculateCurSceneData();
        snesRenderer.UpdateModData(uiInterface.GetCurSceneData());
        if (_firstFrame)
        {
            snesRenderer.ResetRenderer();
        }
        snesRenderer.GenerateBackgrounds();
    }

    /// <summary>
    /// Passes the PPU's fast-memory flag to the CPU so ROM access timing follows it; called at the
    /// start of every RunFrame.
    /// </summary>
    public void UpdateROMSpeed()
    {
        CPUCore65c816.SetROMSpeed(CorePPU.IsFastMemorySpeed());
    }
}
