/*
 * Connects the emulator menus to the SNES core and answers their requests through masterExectutor,
 * snesPPU and romLoader. For audio, GotAudioStart can redirect a voice to a replacement sample
 * from the mod data, and in capture mode it records each sample it sees into the open mod project;
 * PlayAudio and PopulateAudio then preview a recorded sample through DecodeBRR. For graphics,
 * GetTiles turns the current frame's video memory into TileData for background layers, sprites,
 * the mode 7 plane or edited project tiles, and sprites can be gathered across many frames. It
 * also builds save paths, imports cheat files into cheatCodes, reads the cartridge header, and
 * picks the current scene by matching CRCs of palette memory. The crc32 instance and the
 * _audioOutData and _brrBuffer arrays are shared by several of these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Unity.Mathematics;
using UnityEngine;

public class ZSNESUIInterface : EmuUIInterface
{
    public MasterExecutor masterExectutor;
    public SNESPPU snesPPU;
    public RomLoader romLoader;

    public enum UIPress
    {
        Up,
        Down,
        Left,
        Right,
        Escape,
        Enter,
        SaveState,
        SaveStateSelect,
        LoadState,
        BackendEscape
    }

    /// <summary>
    /// Empty serializable subclass that is stored as the emulator-specific save data. SetSaveInfo
    /// casts any incoming value to this type, so another AdditionalSaveInfo subtype throws
    /// InvalidCastException, while null passes through.
    /// </summary>
    [Serializable]
    public class ZSNESAdditionalSaveInfo : EmuUIInterface.AdditionalSaveInfo
    {
    }

    /// <summary>
    /// A single CRC-32 instance is reused for tile graphics, palette blocks and ROM titles. Tile
    /// CRCs, scene detection and HasEnhancement therefore all depend on the same checksum.
    /// </summary>
    private Crc32 crc32 = new Crc32();

    public ModData.SceneData curSceneData { get; set; }

    public ModData.SceneData detectedSceneData { get; set; }

    public ZSNESAdditionalSaveInfo saveInfo { get; set; }

    /// <summary>
    /// Reused output buffer: GetColorPalettes refills and returns this same array on every call, so
    /// a caller holding an earlier result sees it change.
    /// </summary>
    private int[] palettes = new int[256];

    public override EmuUIInterface.AdditionalSaveInfo GetEmuSpecificSaveInfo()
    {
        return saveInfo;
    }

    public override void SetSaveInfo(EmuUIInterface.AdditionalSaveInfo saveInfo)
    {
        this.saveInfo = (ZSNESUIInterface.ZSNESAdditionalSaveInfo)saveInfo;
    }

    public override int[] GetColorPalettes()
    {
        // Colour memory holds 256 entries of two bytes each, low byte first; for example, bytes
        // 0x1F then 0x00 give 0x001F.
        byte[] cgMem = masterExectutor.CorePPU.GetCGMemory();
        for (int i = 0; i < 256; i++)
        {
            palettes[i] = cgMem[i * 2] + (cgMem[i * 2 + 1] << 8);
        }
        return palettes;
    }

    /// <summary>
    /// Reads a 15-bit colour with red in bits 0-4, green in 5-9 and blue in 10-14, each scaled from
    /// 0..31 to 0..1. So 0x001F gives pure red and 0x7FFF gives white; bit 15 is ignored and alpha
    /// is always 1.
    /// </summary>
    public override Color GetColorFromPalette(int colValue)
    {
        return new Color((colValue & 0x1f) / 31f, ((colValue >> 5) & 0x1f) / 31f, ((colValue >> 10) & 0x1f) / 31f);
    }

    public override bool IsRomLoaded()
    {
        // With no loader instance yet, no ROM can be loaded.
        if (RomLoader.Instance == null)
        {
            return false;
        }
        return RomLoader.Instance.Loaded();
    }

    public override ModData GetModData()
    {
        return masterExectutor.modData;
    }

    public override ModData GetAudioModData()
    {
        return masterExectutor.audioModData;
    }

    /// <summary>
    /// Set and cleared only by StartAudioCapture and EndAudioCapture. GotAudioStart records samples
    /// into the mod project only while this is true.
    /// </summary>
    private bool _inCaptureMode;

    public override void StartAudioCapture()
    {
        _inCaptureMode = true;
    }

    public override void EndAudioCapture()
    {
        _inCaptureMode = false;
    }

    public override void OnControllerDisconnected()
    {
        masterExectutor.OnControllerDisconnected();
    }

    public override bool IsInAudioCaptureMode()
    {
        return _inCaptureMode;
    }

    /// <summary>
    /// Returns the folder holding a ROM's save data. If noDirectoryForSaves is set, that is the
    /// ROM's own folder. Otherwise it is a "&lt;rom name&gt;.data.szsnes" folder inside the custom
    /// gameSavePath, or inside the ROM's folder when gameSavePath is empty. For "/roms/game.sfc"
    /// with no custom path this gives "/roms/game.data.szsnes"; the folder is not created here.
    /// </summary>
    public override string GetSaveDataPathForLoad(string fileName)
    {
        if (MainMenuManager.Instance.mainMenuSettings.noDirectoryForSaves)
        {
            return Path.GetDirectoryName(fileName);
        }

        string savePath = Path.GetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(MainMenuManager.Instance.mainMenuSettings.gameSavePath)) {
            savePath = MainMenuManager.Instance.mainMenuSettings.gameSavePath;
        }

        savePath = Path.Combine(savePath,
                   Path.GetFileNameWithoutExtension(fileName) + ".data.szsnes");

        return savePath;
    }

    /// <summary>
    /// Uses the same path rules as GetSaveDataPathForLoad, but takes the ROM folder through
    /// FileHelper. It creates the per-ROM folder when it is missing, so a save can write into it
    /// straight away.
    /// </summary>
    public override string GetSaveDataPathForSave(string fileName)
    {
        if (MainMenuManager.Instance.mainMenuSettings.noDirectoryForSaves)
        {
            return Path.GetDirectoryName(fileName);
        }

        string savePath = FileHelper.PathGetDirectoryName(fileName);
        if (!string.IsNullOrEmpty(MainMenuManager.Instance.mainMenuSettings.gameSavePath))
        {
            savePath = MainMenuManager.Instance.mainMenuSettings.gameSavePath;
        }

        savePath = Path.Combine(savePath,
                   Path.GetFileNameWithoutExtension(fileName) + ".data.szsnes");

        if (!FileHelper.DirExists(savePath))
        {
            Directory.CreateDirectory(savePath);
        }

        return savePath;
    }

    /// <summary>
    /// Called when a sound voice starts a sample identified by hash. It first may point the voice
    /// at a replacement sample from the mod data. Then, in capture mode, it records the sample and
    /// how it was played into the open mod project. memory is read from memStart and loopStart to
    /// copy the sample; pitch, adsr1, pcvalue and spvalue are matched against the replacement
    /// filters and stored with the capture.
    /// </summary>
    public void GotAudioStart(DSPAudio.VoiceState voice, int channelNo, uint2 hash, byte[] memory, int memStart, int loopStart, int pitch, int adsr1, int pcvalue, int spvalue)
    {
        // A game setting can turn audio enhancement off entirely, which also skips the capture
        // below.
        if (masterExectutor.mainMenuManager.GetGameSettings("") != null
                    && masterExectutor.mainMenuManager.GetGameSettings("").disEnhanceAudio)
        {
            return;
        }

        // Check if audio to be replaced, send to audio replace array.
        ModData modData = masterExectutor.modData;
        ModData audioModData = masterExectutor.audioModData;
        // When no audio-only mod is loaded, replacements come from the main mod data.
        if (audioModData == null)
        {
            audioModData = modData;
        }
        if (audioModData != null)
        {
            if (audioModData.audioReplaceData != null && audioModData.audioReplaceData.ContainsKey(hash))
            {
                ModData.AudioReplaceData firstData = audioModData.audioReplaceData[hash];
                // Entries are tested in list order and the first match wins. A match needs the
                // pitch inside the entry's range and every non-empty filter list to contain its
                // value. A null or empty filter list matches anything, and the scene filter is
                // ignored while no scene is current.
                for (int i = 0; i < firstData.data.Count; i++)
                {
                    ModData.AudioReplace audioReplace = firstData.data[i];

                    bool match = true;
                    if (pitch < audioReplace.minPitchDet || pitch > audioReplace.maxPitchDet)
                    {
                        match = false;
                    }
                    if (match && audioReplace.adsrFilters != null && audioReplace.adsrFilters.Count > 0)
                    {
                        match = audioReplace.adsrFilters.Contains(adsr1);
                    }
                    if (match && audioReplace.spcPCFilters != null && audioReplace.spcPCFilters.Count > 0)
                    {
                        match = audioReplace.spcPCFilters.Contains(pcvalue);
                    }
                    if (match && audioReplace.spcSPFilters != null && audioReplace.spcSPFilters.Count > 0)
                    {
                        match = audioReplace.spcSPFilters.Contains(spvalue);
                    }
                    if (match && curSceneData != null && audioReplace.sceneFilters != null && audioReplace.sceneFilters.Count > 0)
                    {
                        match = audioReplace.sceneFilters.Contains(curSceneData.sceneName);
                    }

                    if (match)
                    {
                        voice.mod_loop_point = audioReplace.loopPoint;
                        if (audioReplace.disableEnv)
                        {
                            voice.mod_state = DSPAudio.VoiceModState.ModNoEnv;
                        }
                        else
                        {
                            voice.mod_state = DSPAudio.VoiceModState.Mod;
                        }
                        voice.mod_wave_data = audioReplace.audioData;
                        voice.mod_wave_stereo = audioReplace.isStereo;
                        // 1.059462 is about the twelfth root of two, so each unit of pitchAdj
                        // minus the group's brrPitchAdj is one semitone, and the ratio is then
                        // scaled by the sample's rate against 32000. For example, a difference of
                        // 12 with a 32000 Hz sample gives about 2.0, doubling the playback speed.
                        voice.mod_wave_pitch = Mathf.Pow(1.059462f, (audioReplace.pitchAdj - firstData.brrPitchAdj)) * audioReplace.sampleRate / 32000f;
                        voice.mod_wave_volume = audioReplace.volAdj;
                        voice.mod_wave_brrvolume = audioReplace.brrVol;
                        voice.mod_wave_echooff = audioReplace.echoOff;
                        // sustainAdd is held between 0 and 0.95, whatever the mod data holds.
                        voice.mod_sustain_add = Mathf.Clamp(audioReplace.sustainAdd, 0, 0.95f);
                        break;
                    }
                }
            }

            #region Capture Data
            // Capture: the first time a hash is seen, its raw sample blocks are stored. Every time
            // it is seen, the pitch, envelope, PC and SP values and the play counters are added to
            // its entry.
            if (_inCaptureMode && MainMenuManager.Instance.modProject != null)
            {
                ModProjectData projectData = MainMenuManager.Instance.modProject;
                if (projectData.audioSources == null)
                {
                    projectData.audioSources = new();
                }
                if (!projectData.audioSources.ContainsKey(hash))
                {
                    AudioSourceData data = new();
                    (byte[] brrData, bool loop) = GetBRRData(memory, memStart);
                    // GetBRRData reports whether the sample ends with the loop flag; only then is
                    // the loop part read a second time from loopStart and kept separately.
                    if (loop)
                    {
                        (byte[] loopData, _) = GetBRRData(memory, loopStart);
                        data.brrLoopData = loopData;
                    }
                    data.brrData = brrData;
                    // The two 32-bit halves of the hash are joined into one 64-bit value, with
                    // hash.x high; "X8" pads the name to at least eight hex digits.
                    ulong hashDisplay = (((ulong)hash.x) << 32) | hash.y;
                    data.audioName = "AUD" + hashDisplay.ToString("X8");

                    // Starting at int.MaxValue lets the first recorded pitch become the lowest
                    // through the Min below.
                    data.lowestPitch = int.MaxValue;

                    // A sample whose end block is not found within the block limit yields null and
                    // is not added, so it is tried again on its next start.
                    if (brrData != null)
                    {
                        if (data.brrLoopData != null)
                        {
                            Debug.Log("FOUND LOOPED SAMPLE: " + data.brrData.Length + " + " + data.brrLoopData.Length);
                        }
                        else
                        {
                            Debug.Log("FOUND SAMPLE: " + data.brrData.Length);
                        }
                        projectData.audioSources.Add(hash, data);
                    }
                }

                // Runs for new and existing entries alike. The null checks first create any list
                // the entry does not have yet.
                if (projectData.audioSources.ContainsKey(hash))
                {
                    AudioSourceData data = projectData.audioSources[hash];

                    if (data.pitchesPlayed == null)
                    {
                        data.pitchesPlayed = new List<int>();
                    }
                    if (data.adsr1 == null)
                    {
                        data.adsr1 = new List<int>();
                    }
                    if (data.spcPCValues == null)
                    {
                        data.spcPCValues = new List<int>();
                    }
                    if (!data.spcPCValues.Contains(pcvalue))
                    {
                        data.spcPCValues.Add(pcvalue);
                    }
                    if (data.spcSPValues == null)
                    {
                        data.spcSPValues = new List<int>();
                    }
                    if (!data.spcSPValues.Contains(spvalue))
                    {
                        data.spcSPValues.Add(spvalue);
                    }

                    if (!data.pitchesPlayed.Contains(pitch))
                    {
                        data.pitchesPlayed.Add(pitch);
                    }
                    if (!data.adsr1.Contains(adsr1))
                    {
                        data.adsr1.Add(adsr1);
                    }
                    data.lowestPitch = Mathf.Min(data.lowestPitch, pitch);
                    data.highestPitch = Mathf.Max(data.highestPitch, pitch);
                    data.numPlayed++;
                    // A sample marked muted in the project is silenced on this voice, overriding
                    // any replacement set above.
                    if (data.muted)
                    {
                        voice.mod_state = DSPAudio.VoiceModState.Mute;
                    }
                }
            }
            #endregion
        }
    }

    /// <summary>
    /// Collects the raw sample blocks starting at addr. Each block is 9 bytes, read with addresses
    /// wrapped to 64 KiB; bit 0 of a block's first byte marks the last block, and bit 1 says the
    /// sample loops. For example, a header byte of 0x03 on the second block stops the read with 18
    /// bytes and loop set to true.
    /// </summary>
    private (byte[], bool) GetBRRData(byte[] mem, int addr)
    {
        bool loopEnabled = false;
        List<byte> result = new List<byte>();
        int cnt = 0;
        while (cnt++ < 5000)
        {
            for (int i = 0; i < 9; i++)
            {
                result.Add(mem[(addr + i) & 0xFFFF]);
            }
            byte brrDt = mem[addr & 0xFFFF];
            addr = (addr + 9) & 0xFFFF;
            if ((brrDt & 1) == 0)
            {
                continue;
            }
            if ((brrDt & 2)  != 0)
            {
                loopEnabled = true;
                break;
            }
            else
            {
                break;
            }

        }
        // cnt reaches 5001 only when the loop condition fails, which means 5000 blocks were read
        // without an end flag. A sample that ends exactly on block 5000 leaves cnt at 5000 and is
        // still returned.
        if (cnt > 5000)
        {
            return (null, false);
        }
        return (result.ToArray(), loopEnabled);
    }

    /// <summary>
    /// Preview playback state shared by PlayAudio and PopulateAudio. _audioDataOfs is the
    /// fractional read position within the 16 decoded samples in _audioOutData, _brrBuffer holds
    /// the decoder history, and _brrFreq is the speed factor.
    /// </summary>
    private float _audioDataOfs = 16.0f;
    private int[] _audioOutData = new int[16];
    private int[] _brrBuffer = new int[4];
    private float _brrFreq = 1f;
    /// <summary>
    /// Starts previewing a recorded sample. Setting the position to 16 makes the next PopulateAudio
    /// call decode the first block before it outputs anything, and state 0 plays brrData from its
    /// start.
    /// </summary>
    public override void PlayAudio(AudioSourceData data, float freqScale)
    {
        _curAudioPlay = null;
        _audioDataOfs = 16.0f;
        _brrState = 0;
        _brrPtr = 0;
        _curAudioPlay = data;
        _brrFreq = freqScale;
    }

    public override void StopAudio()
    {
        _curAudioPlay = null;
    }

    private AudioSourceData _curAudioPlay = null;
    /// <summary>
    /// State 0 plays brrData, 1 repeats brrLoopData, and -1 means the last block has been decoded,
    /// so playback ends at the next block boundary. _brrPtr is the byte offset of the next 9-byte
    /// block.
    /// </summary>
    private int _brrState  = 0;
    private int _brrPtr = 0;
    /// <summary>
    /// Fills an interleaved buffer, one frame per numChannels floats, writing the same value into
    /// the first two slots of each frame. Whenever the position reaches 16, a new block of 16
    /// samples is decoded. The position then advances by _brrFreq * 32/48 per frame, so at factor 1
    /// the frames read source positions 0, 0.67, 1.33, 2 and so on.
    /// </summary>
    public override void PopulateAudio(float[] data, int numChannels)
    {
        if (_curAudioPlay != null && _brrState >= 0)
        {
            for (int i = 0; i < data.Length && _curAudioPlay != null; i += numChannels)
            {
                // Subtracting 16 below keeps the fractional remainder, so a position of 16.33
                // continues at 0.33 in the new block.
                if (_audioDataOfs >= 16.0f)
                {
                    switch (_brrState)
                    {
                        case 0:
                            DecodeBRR(_curAudioPlay.brrData, _brrPtr, _audioOutData, _brrBuffer);
                            _brrPtr += 9;
                            // Once the intro data is used up, playback moves to the loop data, or
                            // to the end state if there is none.
                            if (_brrPtr >= _curAudioPlay.brrData.Length)
                            {
                                _brrPtr = 0;
                                if (_curAudioPlay.brrLoopData == null || _curAudioPlay.brrLoopData.Length == 0)
                                {
                                    _brrState = -1;
                                }
                                else
                                {
                                    _brrState = 1;
                                }
                            }
                            break;
                        case 1:
                            DecodeBRR(_curAudioPlay.brrLoopData, _brrPtr, _audioOutData, _brrBuffer);
                            _brrPtr += 9;
                            // Loop data wraps to its first block and repeats until StopAudio or
                            // PlayAudio changes the sample.
                            if (_brrPtr >= _curAudioPlay.brrLoopData.Length)
                            {
                                _brrPtr = 0;
                            }
                            break;
                        case -1:
                            _curAudioPlay = null;
                            break;
                    }
                    _audioDataOfs -= 16.0f;
                }
                if (_curAudioPlay != null)
                {
                    // Samples are 16-bit, so dividing by 32768 gives -1..1, which is then halved
                    // for volume.
                    float adjValue = (float)(_audioOutData[(int)_audioDataOfs] / 32768.0) * 0.5f;
                    data[i + 1] = adjValue;
                    data[i + 0] = adjValue;
                    _audioDataOfs += _brrFreq * (32.0f / 48.0f);
                }
            }
        }
    }

    /// <summary>
    /// Decodes a whole sample to 16-bit values: the intro blocks first, then the loop blocks once,
    /// with the decoder history carried from one into the other. It returns null when brrData is
    /// not a whole number of 9-byte blocks, and leaves out loop data that is not. Each block gives
    /// 16 values, so 18 bytes yield 32. It works in the same _audioOutData and _brrBuffer arrays
    /// that preview playback uses.
    /// </summary>
    public int[] GetBRRDecodedData(byte[] brrData, byte[] brrLoopData)
    {
        if (brrData.Length % 9 != 0)
        {
            return null;
        }
        List<int> samples = new List<int>();
        // Clears the filter history so that earlier decoding does not feed into the first block.
        Array.Clear(_brrBuffer, 0, 4);
        for (int i = 0; i < brrData.Length; i += 9)
        {
            DecodeBRR(brrData, i, _audioOutData, _brrBuffer);
            for (int j = 0; j < _audioOutData.Length; j++)
                samples.Add(_audioOutData[j]);
        }
        if (brrLoopData != null && brrLoopData.Length % 9 == 0)
        {
            for (int i = 0; i < brrLoopData.Length; i += 9)
            {
                DecodeBRR(brrLoopData, i, _audioOutData, _brrBuffer);
                for (int j = 0; j < _audioOutData.Length; j++)
                    samples.Add(_audioOutData[j]);
            }
        }
        return samples.ToArray();
    }

    /// <summary>
    /// Decodes one 9-byte block at address into 16 values in outSamples. brr_buffer[2] and [3] hold
    /// the last two outputs, which the prediction filters use and this method updates. The header
    /// gives a shift range in bits 4-7 and a filter in bits 2-3, and each following byte holds two
    /// 4-bit samples, high nibble first.
    /// </summary>
    public void DecodeBRR(byte[] memory, int address, int[] outSamples, int[] brr_buffer)
    {
        byte header = memory[address++];
        int range = (header >> 4) & 0xF;
        int filter = (header >> 2) & 3;

        for (int x = 0; x < 16; x++)
        {
            int s;

            if ((x & 1) == 0)
            {
                s = (memory[address & 0xFFFF] >> 4) & 0xF;
            }
            else
            {
                s = (memory[address & 0xFFFF]) & 0xF;
                address = (address + 1) & 0xFFFF;
            }
            // Treats the nibble as 4-bit two's complement, so 8..15 become -8..-1.
            if (s >= 8)
            {
                s -= 16;
            }
            int real_sample = s;
            // Ranges 0 to 12 shift the nibble left by the range and then halve it; nibble 3 with
            // range 12 gives (3 << 12) >> 1 = 6144. Ranges 13 to 15 give 0 for non-negative
            // nibbles and -2048 for negative ones.
            if (range <= 12)
            {
                real_sample = (real_sample << range) >> 1;
            }
            else
            {
                s >>= 3;
                real_sample = (s << 12) >> 1;
            }

            int s1 = brr_buffer[2];
            int s2 = brr_buffer[3];
            int s3 = 0;

            // s1 and s2 are stored doubled, so halving them works on the undoubled scale. Filter 0
            // adds nothing, and filter 1 adds s1/2 - s1/32, which is about 15/16 of the previous
            // undoubled output.
            switch (filter)
            {
                case 0:
                    s3 = real_sample;
                    break;
                case 1:
                    s3 = real_sample + (s1 >> 1) + ((-s1) >> 5);
                    break;
                case 2:
                    s3 = real_sample + (s1) + (((-s1) * 3) >> 6) - (s2 >> 1) + (s2 >> 5);
                    break;
                case 3:
                    s3 = real_sample + (s1) + (((-s1) * 13) >> 7) - (s2 >> 1) + ((s2 * 3) >> 5);
                    break;
            }
            // The sum is clamped to the signed 16-bit range before doubling.
            if (s3 > 0x7fff)
                s3 = 0x7fff;
            if (s3 < -0x8000)
                s3 = -0x8000;

            // Doubling and then casting to short keeps 16 bits and can wrap: a clamped 0x4000
            // becomes 0x8000, which reads back as -32768. The doubled value serves as both output
            // and history.
            s3 = (short)(s3 << 1);
            brr_buffer[3] = brr_buffer[2];
            brr_buffer[2] = s3;
            
            outSamples[x] = s3;
        }
    }

    public override void ContinueGame()
    {
        masterExectutor.ReturnToGame();
    }

    public override bool IsGameRunning()
    {
        return masterExectutor.IsExecuting();    
    }

    /// <summary>
    /// Clears sprite accumulation for a new game so tiles from the previous ROM do not carry over,
    /// and switches accumulation off.
    /// </summary>
    public override void LoadNewGame()
    {
        spriteAccTiles = new List<TileData>();
        crcAcc = new List<uint>();
        accUsedPos = new HashSet<(int, int)>();
        spriteAccOn = false;
        spriteUntouchedOnly = false;
    }

    /// <summary>
    /// The current scene is dropped before the core resets; CalculateCurSceneData or
    /// SetCurrentScene chooses it again.
    /// </summary>
    public override void ResetGame()
    {
        curSceneData = null;
        masterExectutor.Reset();
    }

    public override void SaveState(string slotPostfix = "")
    {
        masterExectutor.SaveState(slotPostfix);
    }

    public override void SaveHistory()
    {
        masterExectutor.SaveHistory();
    }

    public override void LoadState(string slotPostfix = "")
    {
        masterExectutor.LoadState(slotPostfix);
    }

    public override void LoadStateFilename(string filename)
    {
        masterExectutor.LoadStateFilename(filename);
    }

    public override void SetupSaveFrames(MainMenuManager manager)
    {
        masterExectutor.SetupSaveFrames(manager);
    }

    public override List<List<MemoryState>> GetHistorySaveSlots(ref float timeElapsed)
    {
        return masterExectutor.GetHistorySlots(ref timeElapsed);
    }

    public override int GetNumRewindFrames()
    {
        return masterExectutor.GetNumRewindFrames();
    }

    public override Texture GetRewindPreviewFrame(int frameNo)
    {
        return masterExectutor.GetRewindFrame(frameNo);
    }

    public override void LoadRewindFrame(int frameNo)
    {
        masterExectutor.LoadRewindFrame(frameNo);
    }

    public override void LoadHistoryFrame(MemoryState memState)
    {
        masterExectutor.LoadHistoryFrame(memState);
    }

    public override Texture GetHistoryPreviewFrame(int frameNo)
    {
        return null;
    }

    public override void RefreshVisuals()
    {
        masterExectutor.RefreshVisuals();
    }

    public override void RefreshVisualsWithNoLighting()
    {
        masterExectutor.RefreshVisualsNoLighting();
    }

    /// <summary>
    /// The executor always takes the new value, null included. Setup and the refresh run only for
    /// non-null data, with runtime passed through to Setup.
    /// </summary>
    public override void SetModData(ModData modData, bool runtime = false)
    {
        masterExectutor.modData = modData;

        if (modData != null)
        {
            Debug.Log("SET MOD DATA: " + runtime);
            modData.Setup(runtime);
            masterExectutor.RefreshModData();
        }
    }

    public override void SetAudioModData(ModData modData)
    {
        masterExectutor.audioModData = modData;
    }

    public override void RefreshModData()
    {
        masterExectutor.RefreshModData();
    }

    /// <summary>
    /// Turns a 9-character code with a dash at index 4 into eight hex digits; any other input is
    /// returned unchanged. Each character is swapped for another digit through the table below, and
    /// the dash adds nothing. The first two resulting digits are kept as the data byte. The
    /// remaining six are read as a 24-bit number and have their bits rearranged by rotY.
    /// </summary>
    public override string ConvertCheatCode(string c)
    {
        if (c.Length == 9 && c[4] == '-')
        {
            c = c.ToUpper();
            string newValue = "";

            for (int i = 0; i < 9; i++)
            {
                if (c[i] == 'D')
                {
                    newValue += "0";
                }
                if (c[i] == 'F')
                {
                    newValue += "1";
                }
                if (c[i] == '4')
                {
                    newValue += "2";
                }
                if (c[i] == '7')
                {
                    newValue += "3";
                }
                if (c[i] == '0')
                {
                    newValue += "4";
                }
                if (c[i] == '9')
                {
                    newValue += "5";
                }
                if (c[i] == '1')
                {
                    newValue += "6";
                }
                if (c[i] == '5')
                {
                    newValue += "7";
                }
                if (c[i] == '6')
                {
                    newValue += "8";
                }
                if (c[i] == 'B')
                {
                    newValue += "9";
                }
                if (c[i] == 'C')
                {
                    newValue += "A";
                }
                if (c[i] == '8')
                {
                    newValue += "B";
                }
                if (c[i] == 'A')
                {
                    newValue += "C";
                }
                if (c[i] == '2')
                {
                    newValue += "D";
                }
                if (c[i] == '3')
                {
                    newValue += "E";
                }
                if (c[i] == 'E')
                {
                    newValue += "F";
                }
            }

            string dataByte = newValue.Substring(0, 2);
            newValue = newValue.Substring(2, 6);
            int val = Convert.ToInt32(newValue, 16);

            // Bit 23 - i moves to bit 23 - rotY[i]. For example, the top bit (i = 0) moves to bit
            // 15 and the next (i = 1) moves to bit 14.
            int[] rotY = new int[24]
            {
                 8,  9, 10, 11, 16, 17, 18, 19, 14, 15, 0, 1,
                 2,  3, 20, 21, 22, 23,  4,  5,  6,  7, 12, 13
            };

            int newVal = 0;
            for (int i = 0; i < 24; i++)
            {
                newVal += ((val >> (23 - i)) & 0x01) << (23 - rotY[i]);
            }

            // "X6" pads to six digits, so the result is always eight characters: six rearranged
            // digits followed by the two data-byte digits.
            newValue = newVal.ToString("X6") + dataByte;

            return newValue;
        }
        return c;
    }

    /// <summary>
    /// Rebuilds cheatCodes for the loaded ROM. A JSON ".zcht" file in the save-data folder takes
    /// precedence. Otherwise a ".cht" file beside the ROM, or in the folder chtPath points to, is
    /// imported. With no ROM the list stays empty; the menu refresh runs whenever ROM info exists,
    /// even if no file was found.
    /// </summary>
    public override void LoadCheatCodes()
    {
        cheatCodes = new List<CheatCode>();

        if (RomLoader.Instance != null && RomLoader.Instance.romInfo != null)
        {
            string cheatBase = FileHelper.PathGetDirectoryName(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);
            string cheatBase2 = GetSaveDataPathForLoad(RomLoader.Instance.romInfo.filename) + FileHelper.PathGetSeparator() + FileHelper.PathGetFilenameWithoutExtension(RomLoader.Instance.romInfo.filename);

            string cheatFile = cheatBase + ".cht";
            string cheatFileNT = cheatBase2 + ".zcht";

            cheatFile = CommonTools.ModifyPathWithCustomPath(cheatFile, MainMenuManager.Instance.mainMenuSettings.chtPath);

            if (FileHelper.FileExists(cheatFileNT))
            {
                byte[] data = FileHelper.ReadBytesFromFile(cheatFileNT);

                // The file is read as UTF-8 JSON holding a CheatCodeList, and its codes list
                // replaces cheatCodes outright.
                CheatCodeList codeList = JsonUtility.FromJson<CheatCodeList>(Encoding.UTF8.GetString(data));

                cheatCodes = codeList.codes;
            } else if (FileHelper.FileExists(cheatFile))
            {
                ImportCheatCodes(cheatFile);
            }
            MainMenuManager.Instance.CheatCodeRefresh();
        }
    }

    /// <summary>
    /// Splits on CRLF, CR or LF so files with any line ending give the same lines; empty lines are
    /// kept.
    /// </summary>
    private string[] ReadAllLines(string path) {
        byte[] data = FileHelper.ReadBytesFromFile(path);
        return Encoding.UTF8.GetString(data).Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
    }

    // Import external cheat codes.
    public override void ImportCheatCodes(string importName)
    {
        // The format is chosen from the first bytes alone, tested in this order: 'c' with 's' at
        // index 5, then '"', then '<', then any other 'c'; everything else is read as the binary
        // layout. Each code found is passed to AddCode along with the description current at that
        // point.
        byte[] data = FileHelper.ReadBytesFromFile(importName);

        // Retroarch .cht
        if (data[0] == 'c' && data[5] == 's')
        {
            // Key-value lines starting with "cheat": the text after the first underscore must
            // begin with "desc = " or "code = ". The first line of the file is skipped. Quotes are
            // removed, and a code holding "+" is split into several codes that share the
            // description.
            Debug.Log("Retroarch .cht  Format Detected.");
            string[] lines = ReadAllLines(importName);
            string curDesc = "";
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.StartsWith("cheat") && line.Length > 10)
                {
                    string[] data2 = line.Split('_',2);
                    if (data2.Length > 1)
                    {
                        line = data2[1];
                        if (line.StartsWith("desc = "))
                        {
                            line = line.Substring(7);
                            line = line.Replace("\"", "");
                            curDesc = line;
                        } else if (line.StartsWith("code = "))
                        {
                            line = line.Substring(7);
                            line = line.Replace("\"", "");
                            if (line.Contains("+"))
                            {
                                string[] newVal = line.Split('+');
                                foreach (string val in newVal)
                                {
                                    if (!String.IsNullOrEmpty(val))
                                    {
                                        AddCode(curDesc, val.Trim());
                                    }
                                }
                            } else
                            {
                                AddCode(curDesc, line);
                            }
                        }
                    }
                }
            }
        }
        else if (data[0] == '\"') // BSNES old format.
        {
            // Comma-separated lines: field 1 is the code, and fields 2 onward are rejoined with
            // commas as the description, so commas inside a description survive. Field 0 is
            // ignored, and lines with fewer than three fields are skipped.
            Debug.Log("BSNES .cht  Format #1 Detected.");

            string[] lines = ReadAllLines(importName);

            foreach (string r in lines)
            {
                string[] split = r.Trim().Split(',');
                if (split.Length > 2)
                {
                    string c1 = split[1].Replace("\"", "");
                    string desc = "";
                    for (int i = 2; i < split.Length; i++)
                    {
                        if (i > 2)
                        {
                            desc += ",";
                        }
                        desc += split[i].Replace("\"", "");
                    }
                    AddCode(desc, c1);
                }
            }
        }   else if (data[0] == '<' ) // BSNES new format.
        {
            // Tag lines: a description line sets the current description with any CDATA wrapper
            // removed, and each code line is added under it. Codes that come before any
            // description are dropped, and a tag must open its trimmed line to count.
            Debug.Log("BSNES .cht  Format #2 Detected.");

            string[] lines = ReadAllLines(importName);
            string curDesc = "";
            foreach (string r in lines)
            {
                string line = r.Trim();
                if (line.StartsWith("<description>"))
                {
                    int start = line.IndexOf("<description>");
                    int end = line.IndexOf("</description>");
                    if (end > 0)
                    {
                        curDesc = line.Substring(start + 13, end - start - 13);
                        curDesc = curDesc.Replace("<![CDATA[", "");
                        curDesc = curDesc.Replace("]]>", "");
                    }
                }
                else if (line.StartsWith("<code>"))
                {
                    int start = line.IndexOf("<code>");
                    int end = line.IndexOf("</code>");
                    if (end > 0 && !String.IsNullOrEmpty(curDesc))
                    {
                        string code = line.Substring(start + 6, end - start - 6);
                        AddCode(curDesc, code);
                    }
                }
            }
        }
        else if (data[0] == 'c' ) // SNES9X code file.
        {
            // Lines starting "name: " and "code: "; every "=" is removed from the code, so
            // 7E0010=FF becomes 7E0010FF.
            Debug.Log("SNES9x .cht  Format Detected.");

            string[] lines = ReadAllLines(importName);
            string curDesc = "";
            foreach (string r in lines)
            {
                string line = r.Trim();
                if (line.StartsWith("name: "))
                {
                    curDesc = line.Replace("name: ", "");
                }
                else if (line.StartsWith("code: "))
                {
                    string code = line.Replace("code: ", "");
                    code = code.Replace("=", "");
                    AddCode(curDesc, code);
                }
            }
        }
        else // ZSNES format.
        { 
            Debug.Log("ZSNES .cht Format Detected.");
            // .cht format as follows
            // <4 byte code><4 byte null terminator><char * length null terminated>
            int pos = 0;
            // The code is built as hex from the bytes at offsets 4, 3, 2 and 1, in that order, so
            // bytes 01 02 03 04 there give "04030201"; the byte at offset 0 is not used. The name
            // starts at offset 8 and runs to a zero byte, and a record needs at least 9 bytes left
            // to begin.
            while (data.Length >= pos + 9)
            {
                string v = data[pos + 4].ToString("X2") + data[pos + 3].ToString("X2") + data[pos + 2].ToString("X2") + data[pos + 1].ToString("X2");
                pos += 8;
                string name = "";
                while (data[pos] != 0)
                {
                    name += ((char)data[pos]).ToString();
                    pos++;
                }
                pos++;
                AddCode(name, v);
            }
        }
    }

    public override void ApplyCheatCodes()
    {
        masterExectutor.ApplyCheatCodes();
    }

    /// <summary>
    /// Reads the 21-character title at 0x7FC0, or at 0xFFC0 when romLoader treats the image as
    /// HiROM. Each byte becomes one char with no trimming; a null image or one under 0x8000 bytes
    /// gives "".
    /// </summary>
    public override string GetGameTitle(byte[] data)
    {
        if (data == null)
            return "";
        if (data.Length < 0x8000)
            return "";

        int ofs = 0;
        if (romLoader.IsHiROM(data))
        {
            ofs = 0x8000;
        }
        string text = "";
        for (int i = 0; i < 21; i++)
        {
            text += ((char)data[ofs + 0x7fc0 + i]).ToString();
        }

        return text;
    }

    /// <summary>
    /// Reads the same header block as GetGameTitle. The size bytes are used as powers of two, so a
    /// value of 10 is shown as 1024K, and the coprocessor type comes from romLoader.GetROMType at
    /// the same offset.
    /// </summary>
    public override string GetGameInfo(byte[] data)
    {
        if (data == null)
            return "";
        if (data.Length < 0x8000)
            return "";

        int ofs = 0;
        if (romLoader.IsHiROM(data))
        {
            ofs = 0x8000;
        }

        int romSize = 1 << data[ofs + 0x7fd7];
        int ramSize = 1 << data[ofs + 0x7fd8];
        int country = data[ofs + 0x7fd9];
        int devId = data[ofs + 0x7fda];
        int version = data[ofs + 0x7fdb];

        (RomLoader.ROMType, RomLoader.COProcessorType) romInfo = romLoader.GetROMType(data, ofs);
        return "ROM:" + romSize + "K RAM:" + ramSize + "K\nCountry:" + country + " DevID: " + devId + "\nRomVer:" + version + " CoProc:" + romInfo.Item2;
    }

    /// <summary>
    /// Returns true when the CRC-32 of the header title matches any titleCRC in modInfo or
    /// audioModInfo. The title is re-encoded as UTF-8 before hashing, so each byte of 0x80 or above
    /// becomes two bytes, and the stored CRCs must have been computed the same way.
    /// </summary>
    public override bool HasEnhancement(byte[] data)
    {
        if (data == null)
            return false;
        if (data.Length < 0x8000)
            return false;

        int ofs = 0;
        if (romLoader.IsHiROM(data))
        {
            ofs = 0x8000;
        }

        string text = "";
        for (int i = 0; i < 21; i++)
        {
            text += ((char)data[ofs + 0x7fc0 + i]).ToString();
        }
        byte[] d = Encoding.UTF8.GetBytes(text); 
        uint fcrc = crc32.ComputeChecksum(d);
        foreach (ModLoadData.ModInfo mi in masterExectutor.modLoadData.modInfo)
        {
            foreach (uint c in mi.titleCRC)
            {
                if (c == fcrc)
                {
                    Debug.Log("FOUND!");
                    return true;
                }
            }
        }
        foreach (ModLoadData.ModInfo mi in masterExectutor.modLoadData.audioModInfo)
        {
            foreach (uint c in mi.titleCRC)
            {
                if (c == fcrc)
                {
                    Debug.Log("FOUND!");
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Shows the stored play time as hh:mm:ss along with the load count; a game with no stored data
    /// gives "".
    /// </summary>
    public override string GetGameStats(string filename)
    {

        GameSpecificData data = mainMenuManager.GetGameSpecificSave(filename);

        if (data != null)
        {
            var t = TimeSpan.FromSeconds((int)data.playedSeconds);

            string result = string.Format("{0:D2}:{1:D2}:{2:D2}",
                t.Hours,
                t.Minutes,
                t.Seconds);            

            return "Play Time: " + result + "\nTimes Loaded: " + data.timesLoaded;
        }

        return "";
    }

    /// <summary>
    /// Loads the screenshot kept in the ROM's ".szst-last" save state for the load menu. The file
    /// is deserialised with BinaryFormatter using SaveStateBinder as its binder, and LoadImage
    /// resizes the 2x2 placeholder to the image. A missing file, an empty screenshot, a failed
    /// decode or any exception yields null.
    /// </summary>
    public override Texture GetLoadImage(string filename) {
        Texture result = null;
        try
        {
            string savePath = GetSaveDataPathForLoad(filename);

            string stateBase = savePath + "/" + Path.GetFileNameWithoutExtension(filename);
            string fileIn = stateBase + ".szst-last";
            if (FileHelper.FileExists(fileIn))
            {
                byte[] loadData = FileHelper.ReadBytesFromFile(fileIn);

                var binaryFormatter = new BinaryFormatter { Binder = new SaveStateBinder() };
                var memoryStream = new MemoryStream(loadData);

                MasterExecutor.SaveStateMaster sm = (MasterExecutor.SaveStateMaster)binaryFormatter.Deserialize(memoryStream);

                if (sm.screenshot != null && sm.screenshot.Length > 0)
                {
                    Texture2D texture = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(texture, sm.screenshot))
                    {
                        result = texture;
                    }
                }
            }
        } catch (Exception e)
        {
        }

        return result;
    }

    public override void SetDefaultSaveInfo()
    {
        saveInfo = new ZSNESAdditionalSaveInfo();
    }

    public ZSNESAdditionalSaveInfo GetSaveInfo()
    {
        return saveInfo;
    }

    /// <summary>
    /// Sprite accumulation state. While spriteAccOn is set, LogSpriteAccIfOn adds each logged
    /// frame's new sprite tiles to spriteAccTiles; crcAcc lists the CRCs already added and
    /// accUsedPos the grid cells already taken. As a result, tiles from different frames neither
    /// repeat nor overlap.
    /// </summary>
    private bool spriteAccOn;
    private bool spriteUntouchedOnly;

    private List<TileData> spriteAccTiles = new List<TileData>();
    private List<uint> crcAcc = new List<uint>();
    private HashSet<(int, int)> accUsedPos = new HashSet<(int, int)>();

    /// <summary>
    /// Switching from off to on starts with empty lists; switching off keeps what was gathered, and
    /// repeating the current state changes nothing. untouchedOnly is updated on every call.
    /// </summary>
    public override void SetSpriteAcc(bool turnOn, bool untouchedOnly)
    {
        if (turnOn != spriteAccOn)
        {
            if (turnOn)
            {
                spriteAccTiles = new List<TileData>();
                crcAcc = new List<uint>();
                accUsedPos = new HashSet<(int, int)>();
                spriteAccOn = true;
            } else
            {
                spriteAccOn = false;
            }
        }

        spriteUntouchedOnly = untouchedOnly;
    }

    /// <summary>
    /// Duplicate CRCs are filtered only here, because noDuplicateCRC is true and the shared
    /// accUsedPos carries taken cells across calls.
    /// </summary>
    public override void LogSpriteAccIfOn()
    {
        if (spriteAccOn)
        {
            GenSprites(spriteAccTiles, accUsedPos, true);
        }
    }

    /// <summary>
    /// Bits per pixel of each background layer, indexed by BG mode 0 to 7. GetTiles produces no
    /// tiles for a value other than 2, 4 or 8, such as 0.
    /// </summary>
    private int[] bg1NoBits = { 2, 4, 4, 8, 8, 4, 4, 7 };
    private int[] bg2NoBits = { 2, 4, 4, 4, 2, 2, 0, 0 };
    private int[] bg3NoBits = { 2, 2, 0, 0, 0, 0, 0, 0 };
    private int[] bg4NoBits = { 2, 0, 0, 0, 0, 0, 0, 0 };

    /// <summary>
    /// Sprite sizes in 8-pixel tiles for each of the eight size settings: the A arrays give the
    /// small size and the B arrays the large, X the width and Y the height. Setting 5, for example,
    /// makes small sprites 4x4 tiles and large ones 8x8.
    /// </summary>
    private int[] objsizeAX = { 1, 1, 1, 2, 2, 4, 2, 2 };
    private int[] objsizeAY = { 1, 1, 1, 2, 2, 4, 4, 4 };
    private int[] objsizeBX = { 2, 4, 8, 4, 8, 8, 4, 4 };
    private int[] objsizeBY = { 2, 4, 8, 4, 8, 8, 8, 4 };

    /// <summary>
    /// Builds the tiles of one layer around the camera: bgNo 0-3 are background layers, 4 sprites,
    /// 5 the mode 7 plane, and 6 the project's edited tiles. For layers 0-3, the registers are
    /// taken as they were at frame start and then updated by each recorded mid-frame write up to
    /// lineNo. With accumulation on, bgNo 4 returns the accumulated list itself rather than a copy.
    /// </summary>
    public override List<TileData> GetTiles(int bgNo, Vector3 camPos, int lineNo)
    {
        List<TileData> results = new List<TileData>();
        switch (bgNo)
        {
            case 4:
                if (spriteAccOn)
                {
                    return spriteAccTiles;
                } else
                {
                    // This set is fresh on each call, so pieces avoid only one another within this
                    // single frame.
                    HashSet<(int,int)> usedPos = new HashSet<(int, int)>();
                    GenSprites(results, usedPos);
                }
                break;
            case 5:
                GenMode7(results, camPos);
                break;
            case 6:
                GenModTiles(results);
                break;
            default:
                int baseAddr = 0;
                int[] tsNobits = bg1NoBits;
                int basescrollx = 0;
                int basescrolly = 0;
                switch (bgNo)
                {
                    case 0:
                        // The tile data base is a 4-bit field times 0x2000 bytes, so a value of 2
                        // puts it at 0x4000. BG1 and BG2 use the low and high nibbles of one
                        // start-frame byte, and BG3 and BG4 those of the next byte.
                        baseAddr = (snesPPU._ppuStartFrame[11] & 0xF) * 0x2000;
                        tsNobits = bg1NoBits;
                        basescrollx = snesPPU._startScrollXBG1;
                        basescrolly = snesPPU._startScrollYBG1;
                        break;
                    case 1:
                        baseAddr = ((snesPPU._ppuStartFrame[11] & 0xF0) >> 4) * 0x2000;
                        tsNobits = bg2NoBits;
                        basescrollx = snesPPU._startScrollXBG2;
                        basescrolly = snesPPU._startScrollYBG2;
                        break;
                    case 2:
                        baseAddr = (snesPPU._ppuStartFrame[12] & 0xF) * 0x2000;
                        tsNobits = bg3NoBits;
                        basescrollx = snesPPU._startScrollXBG3;
                        basescrolly = snesPPU._startScrollYBG3;
                        break;
                    case 3:
                        baseAddr = ((snesPPU._ppuStartFrame[12] & 0xF0) >> 4) * 0x2000;
                        tsNobits = bg4NoBits;
                        basescrollx = snesPPU._startScrollXBG4;
                        basescrolly = snesPPU._startScrollYBG4;
                        break;
                }
               
                // Byte 7 + bgNo holds this layer's tilemap setting and byte 5 the BG mode; the
                // changes loop below may replace both.
                byte oldTiles = snesPPU._ppuStartFrame[7 + bgNo];
                int oldBGMode = snesPPU._ppuStartFrame[0x5];
                // Changes are applied in list order, and the loop stops at the first one after
                // lineNo, so the list must be sorted by line.
                for (int j = 0; j < snesPPU._curPPUChangeIdx; j++)
                {
                    if (snesPPU._ppuLineChanges[j].lineNo > lineNo)
                        break;

                    switch (snesPPU._ppuLineChanges[j].address)
                    {
                        // A write to 0x2105 sets the mode; 0x2107 to 0x210A are the four layers'
                        // tilemap settings, matched by their offset from 0x2107.
                        case 0x2105:
                            oldBGMode = snesPPU._ppuLineChanges[j].val; 
                            break;
                        case 0x2107:
                        case 0x2108:
                        case 0x2109:
                        case 0x210A:
                            if ((uint)(snesPPU._ppuLineChanges[j].address - 0x2107) == bgNo)
                            {
                                oldTiles = snesPPU._ppuLineChanges[j].val; 
                            }
                            break;
                        case 0x210B:
                            if (bgNo == 0)
                            {
                                baseAddr = (snesPPU._ppuLineChanges[j].val & 0xF) * 0x2000;
                            }
                            if (bgNo == 1)
                            {
                                baseAddr = ((snesPPU._ppuLineChanges[j].val & 0xF0) >> 4) * 0x2000;
                            }
                            break;
                        case 0x210C:
                            if (bgNo == 2)
                            {
                                baseAddr = (snesPPU._ppuLineChanges[j].val & 0xF) * 0x2000;
                            }
                            if (bgNo == 3)
                            {
                                baseAddr = ((snesPPU._ppuLineChanges[j].val & 0xF0) >> 4) * 0x2000;
                            }
                            break;
                        // Scroll registers take two writes. Each write shifts the old value down 8
                        // bits and puts the new byte on top, so starting at 0, writing 0x34 then
                        // 0x12 gives 0x3400 and then 0x1234.
                        case 0x210D:
                            if (bgNo == 0)
                            {
                                basescrollx = ((basescrollx >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x210E:
                            if (bgNo == 0)
                            {
                                basescrolly = ((basescrolly >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x210F:
                            if (bgNo == 1)
                            {
                                basescrollx = ((basescrollx >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x2110:
                            if (bgNo == 1)
                            {
                                basescrolly = ((basescrolly >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x2111:
                            if (bgNo == 2)
                            {
                                basescrollx = ((basescrollx >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x2112:
                            if (bgNo == 2)
                            {
                                basescrolly = ((basescrolly >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x2113:
                            if (bgNo == 3)
                            {
                                basescrollx = ((basescrollx >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                        case 0x2114:
                            if (bgNo == 3)
                            {
                                basescrolly = ((basescrolly >> 8) | (snesPPU._ppuLineChanges[j].val << 8)) & 0xFFFF;
                            }
                            break;
                    }
                }
                // Only the low 3 bits choose the mode; the higher bits are read below as the 16x16
                // tile flags.
                int oldBGMod = oldBGMode & 0x7;

                int oldTS = oldTiles;
                // The top six bits of the tilemap setting give its base in 0x800-byte steps, so
                // 0x7C << 9 = 0xF800. The low two bits are the layout flags passed to
                // GetTileAddress.
                int oldBGSC = oldTS & 0xFC;
                int oldBGSCA = oldBGSC << 9;

                // A window of 40 by 30 tiles is built around the camera.
                int sizeX = 40;
                int sizeY = 30;

                int minX = (Mathf.FloorToInt(camPos.x - 0.5f) - sizeX / 2);
                int minY = -(Mathf.FloorToInt(camPos.y - 0.5f) + sizeY / 2);

                // Scroll is converted from pixels to whole tiles, dropping the pixel remainder,
                // and offset by half the window so that window cells line up with the screen.
                int scrollX = basescrollx / 8 + sizeX / 2;
                int scrollY = basescrolly / 8 + sizeY / 2;

                byte[] memory = snesPPU.GetPPUMemory();
                int endTileBit = tsNobits[oldBGMod];
                int endTileCnt = 1 << endTileBit;
                // The shift binds after the addition, so bit 4 + bgNo of the mode byte is this
                // layer's 16x16 tile flag.
                int halfTileValue = (oldBGMode >> 4 + bgNo) & 1;
                int hlOffs = 0;
                // In mode 0 each layer has its own 32-colour block, so layer 2's palettes start at
                // colour 64.
                if (oldBGMod == 0)
                {
                    hlOffs = 32 * bgNo;
                }

                for (int x = minX; x < minX + sizeX; x++)
                {
                    for (int y = minY; y < minY + sizeY; y++)
                    {
                        int txx = (scrollX + x);  
                        int tyy = (scrollY + y) ;
                        // World y is the negated window row, so tilemap rows run downward; the
                        // half-tile offset centres each tile in its cell.
                        Vector3 camLoc = new Vector3(x,-y,0) + new Vector3(-0.5f, -0.5f, 0f);
                        // Adds the entry offset to the tilemap base; the reads below wrap to 64
                        // KiB so they stay inside video memory.
                        int addr = oldBGSCA + GetTileAddress(txx, tyy, (byte)oldTS, (byte)halfTileValue);
                        byte a16 = memory[addr & 0xFFFF];
                        byte a17 = memory[(addr + 1) & 0xFFFF];

                        // In a tilemap entry, bits 0-9 are the tile number, bits 10-12 the
                        // palette, and 0x4000 and 0x8000 the flip flags.
                        int v = a16 + (a17 << 8);
                        int colval = v & 0x3FF;

                        
                        // For 16x16 tiles, each quarter is a separate 8x8 tile: the right half
                        // adds 1 and the lower half adds 16, and a set flip flag swaps which half
                        // gets the offset.
                        if (halfTileValue > 0)
                        {
                            int hip = (txx) & 1;
                            int hldat;
                            if ((v & 0x4000) == 0)
                            {
                                hldat = 0;
                            } else
                            {
                                hldat = 1;
                            }
                            
                            if ((hip ^ hldat) > 0)
                            {
                                colval += 1;
                            }
                            int vip = tyy & 1;
                            int vldat;
                            if ((v & 0x8000) == 0)
                            {
                                vldat = 0;
                            } else
                            {
                                vldat = 1;
                            }
                            if ((vip ^ vldat) > 0)
                            {
                                colval += 16;
                            }
                        }
                        // Each tile takes 8 * bits-per-pixel bytes (16, 32 or 64). The addition
                        // happens before the mask, so tile 3 at 4 bpp with base 0x4000 lands at
                        // (96 + 0x4000) & 0xFFFF = 0x4060.
                        int tileAddr = (colval & 0x3FF) * 8 * endTileBit + baseAddr & 0xFFFF;
                        // Palette 3 at 4 bpp starts at colour 3 * 16 = 48, plus the mode 0 offset.
                        int colPalStart = ((v & 0x1C00) >> 10) * endTileCnt + hlOffs;

                        TileData tiledata = null;
                        switch (endTileBit)
                        {
                            case 2:
                                tiledata = GenTileData2bpp(tileAddr, colPalStart, camLoc);
                                break;
                            case 4:
                                tiledata = GenTileData4bpp(tileAddr, colPalStart, camLoc);
                                break;
                            case 8:
                                tiledata = GenTileData8bpp(tileAddr, colPalStart, camLoc);
                                break;
                        }
                        if (tiledata != null)
                        {
                            // A set flip flag gives scale 1 on its axis and a clear flag gives -1.
                            // This pairs with the decoders, which place bit 0 of each plane in
                            // column 0.
                            tiledata.scale = new Vector3((v & 0x4000) != 0 ? 1 : -1, (v & 0x8000) != 0 ? 1 : -1, 1f);
                            results.Add(tiledata);
                        }
                    }
                }
                break;
        }

        return results;
    }

    /// <summary>
    /// Shows every edited tile of the project in a grid 20 tiles wide, starting at (-10, 10) and
    /// moving down one row after each 20 tiles. Each tile is keyed by its CRC, and its colour array
    /// is also used as tilesPal.
    /// </summary>
    private void GenModTiles(List<TileData> tiles) {
        ModProjectData project = GetProjectData();
        int x = -10;
        int y = 10;
        foreach (KeyValuePair<uint, TileEditData> kvp in project.tileEditSourceData)
        {
            Vector3 camLoc = new Vector3(x - 0.5f, y - 0.5f, 0f);

            Color[] tiledata = new Color[kvp.Value.pixelData.Length];
            int[] tileint = new int[kvp.Value.pixelData.Length];
            for (int i = 0; i < kvp.Value.pixelData.Length; i++)
            {
                PixelData pd = kvp.Value.pixelData[i];
                tiledata[i] = new Color(pd.r, pd.g, pd.b, pd.a);
                tileint[i] = pd.colVal;
            }

            tiles.Add(new TileData()
            {
                centerPos = camLoc,
                tileRes = 8,
                tiles = tiledata,
                tilesPal = tiledata,
                tilesInt = tileint,
                colIdx = null,
                crcValue = kvp.Key,
                scale = new Vector3(1, 1, 1)
            });
            x++;
            if (x >= 10)
            {
                x = -10;
                y--;
            }
        }
    }

    /// <summary>
    /// The mode 7 map is 128x128 tile numbers held in the even bytes of video memory, with tile
    /// pixels in the odd bytes. The camera shifts the map with wraparound at 128, and only the
    /// middle block of tiles is produced: x from 40 to 87 and y from 48 to 79.
    /// </summary>
    private void GenMode7(List<TileData> tiles, Vector2 camPos)
    {
        byte[] memory = snesPPU.GetPPUMemory();
        
        int sizeX = 40;
        int sizeY = 48;

        int sx = (int)(camPos.x + 0.5f);
        int sy = (int)(camPos.y + 0.5f);

        for (int x = sizeX; x < 128 - sizeX; x++)
        {
            for (int y = sizeY; y < 128 - sizeY; y++)
            {
                int cx = (x + sx) & 127;
                int cy = (y + sy) & 127;
                // Map cell (cx, cy) is at byte (cx + cy * 128) * 2, so cell (1, 2) reads byte 514.
                int t = memory[(cx + (cy * 128)) * 2];
                Vector3 camLoc = new Vector3(x - 64 - 0.5f + sx, y - 64 - 0.5f + sy, 0f);
                TileData td = GenTileDataMode7(t, camLoc);
                if (td != null)
                {
                    td.scale = new Vector3(1, 1, 1);
                    tiles.Add(td);
                }
            }
        }
    }

    /// <summary>
    /// Turns the objects in frame-start OAM into 8x8 tiles laid out on a grid. First, each
    /// on-screen piece is put into a bucket by its screen row. Then, within each bucket, pieces are
    /// sorted by x and each gets its own column, so overlapping pieces end up side by side. Cells
    /// already in usedPos are skipped, and noDuplicateCRC drops pieces whose CRC is already in
    /// crcAcc.
    /// </summary>
    private void GenSprites(List<TileData> tiles, HashSet<(int,int)> usedPos, bool noDuplicateCRC = false)
    {
        // IO byte 0x101 holds the object settings: bits 5-7 choose the size pair, bits 3-4 place
        // the second name table (n + 1) * 8 KiB further on, and bits 0-1 give the name base in 16
        // KiB steps.
        byte objectSize = snesPPU.GetIORegisters()[0x101];

        int objSel = objectSize >> 5 & 0b111;
        int bNameSel = ((objectSize >> 3 & 0b11) + 1) << 13;
        int objSizeAX = objsizeAX[objSel];
        int objSizeAY = objsizeAY[objSel];
        int objSizeBX = objsizeBX[objSel];
        int objSizeBY = objsizeBY[objSel];
        int objSelAdd = (objectSize & 0b011) << 14;

        ModProjectData projectData = GetProjectData();

        // Objects are read from the OAM copy taken at frame start, together with the priority
        // rotation value from the PPU.
        byte[] oamData = snesPPU.GetStartFrameOAMMemory();

        int oamStart = snesPPU.GetOAMPriority();

        // When bit 15 of the priority value is set, reading starts at object (value & 0xFE) >> 1
        // and wraps after object 127, so 0x8010 starts at object 8.
        int oddOAMFlip = 0;
        if ((oamStart & 0x8000) != 0)
        {
            oddOAMFlip = (oamStart & 0xFE) >> 1;
        }

        // We need to ordered objects in terms of lowest y now
        // This is due to priority and overriding previous drawn tiles.
        Dictionary<int, List<(int, float, float, int, bool, bool)>> lowerStart = new();

        // OAM holds 4 bytes per object (x, y, tile, attributes), followed at byte 512 by 2 extra
        // bits per object: bit 0 extends x and bit 1 selects the large size. Object 5, for
        // example, reads bits 2-3 of byte 513.
        for (int i = 0; i < 128; i++)
        {
            int objIndex = oddOAMFlip;
            int objXPos = oamData[objIndex * 4];
            int objYPos = oamData[objIndex * 4 + 1] + 1;
            int charOffset = oamData[objIndex * 4 + 2];
            int attribute = oamData[objIndex * 4 + 3];
            int spriteNo = (attribute & 0x30) >> 4;
            int vertToHorzDir = (attribute >> 6) & 1;
            int dir = (attribute >> 7) & 1;
            int secondBit = (oamData[512 + (objIndex / 4)] >> ((objIndex % 4) << 1)) & 0x3;
            // When the extension bit is set, x moves by 256: downward from values above 127 and
            // upward otherwise.
            if ((secondBit & 0x1) != 0)
            {
                if (objXPos > 127)
                {
                    objXPos -= 256;
                }
                else
                {
                    objXPos += 256;
                }
            }
            // Y values of 240 and above wrap to negative values at the top, so 250 becomes -6.
            if (objYPos >= 240)
            {
                objYPos -= 256;
            }

            int objWidth = ((secondBit & 0x2) != 0) ? objSizeBX : objSizeAX;
            int objHeight = ((secondBit & 0x2) != 0) ? objSizeBY : objSizeAY;
            
            // Sprite colours start at entry 128 with 16 per palette, so palette 2 starts at 160.
            int cgStart = ((attribute & 0xE) >> 1) * 16 + 128;
            // Bit 0 of the attributes selects the second name table. Each tile is 32 bytes, so
            // tile 3 starts 96 bytes in.
            int bName = objSelAdd + ((attribute & 0x1) != 0 ? bNameSel : 0) + charOffset * 32;

            for (int j = 0; j < objWidth; j++)
            {
                for (int k = 0; k < objHeight; k++)
                {
                    // Flipping reverses the order of the pieces inside the object.
                    int xPosAdj = vertToHorzDir > 0 ? objXPos + (objWidth - j - 1) * 8 : objXPos + j * 8;
                    int yPosAdj = dir > 0 ? objYPos + (objHeight - k - 1) * 8 : objYPos + k * 8;
                    // Pieces lying wholly outside the 256x224 screen are dropped.
                    if (xPosAdj <= -8 || xPosAdj >= 256 || yPosAdj <= -8 || yPosAdj >= 224)
                        continue;
                    // Tiles lie in a sheet 16 tiles wide, so one step right adds 32 bytes and one
                    // step down adds 512.
                    int ba = bName + j * 32 + k * 32 * 16;
                    ba &= 0xFFFF;
                    // Priority 0 to 3 gives a depth from -0.1 to 0.05.
                    float depth = spriteNo * 0.05f - 0.1f;
                    // Row bucket: y 0 gives floor(13.5625) = 13 and y 8 gives 12, so rows higher
                    // on screen get larger keys.
                    int screenDepth = Mathf.FloorToInt((float)(-yPosAdj) / 8f - 0.5f + 14f + 0.0625f);
                    if (!lowerStart.ContainsKey(screenDepth))
                    {
                        lowerStart.Add(screenDepth, new List<(int, float, float, int, bool, bool)>());
                    }
                    
                    lowerStart[screenDepth].Add((ba, (float)xPosAdj, depth, cgStart, vertToHorzDir > 0, dir > 0));
                }
            }

            oddOAMFlip = (oddOAMFlip + 1) % 128;
        }
        #region Depth Sorting
        // This is how it is calculated based on description on snesdev wiki. Generate a table of tiles horizontally then vertically.
        
        foreach (var layers in lowerStart)
        {
            var currentData = layers.Value;

            if (currentData.Count > 0)
            {
                // Sorting by x lets columns be assigned in a single left-to-right pass.
                currentData = currentData.OrderBy(x => { return x.Item2; }).ToList();
                // minXVal is the next free column and starts one to the left of the first piece.
                // For example, pieces at x 0 and x 4 get columns -16 and -15, because the second
                // would otherwise share the first's column.
                int minXVal = Mathf.FloorToInt((currentData[0].Item2) / 8f + 0.5f - 16) - 1;
                int yVal = layers.Key;

                foreach (var ld in currentData)
                {
                    int charStart = ld.Item1;
                    float depth = ld.Item3;
                    int curX = Mathf.FloorToInt((ld.Item2) / 8f + 0.5f - 16);
                    int minStart = minXVal;
                    // Jumps ahead to the piece's own column if the next free one lies to its left;
                    // it never moves back.
                    while (minXVal < curX)
                    {
                        minXVal += 1;
                    }
                    int left_most_x = minXVal;
                    minXVal += 1;
                    int cgStart = ld.Item4;
                    bool dirX = ld.Item5;
                    bool dirY = ld.Item6;

                    Vector3 camLoc = new Vector3((left_most_x + 0.5f) , (yVal + 0.5f), depth);
                    TileData tiledata = GenTileData4bpp(charStart, cgStart, camLoc);
                    
                    if (tiledata != null)
                    {
                        int copyXVal = left_most_x;
                        // A taken cell pushes the piece one column right. After 32 steps it wraps
                        // back and moves to row yVal + 1, and yVal stays changed for later pieces
                        // in this bucket.
                        while (usedPos.Contains((left_most_x, yVal)))
                        {
                            left_most_x += 1;
                            if (left_most_x >= copyXVal + 32)
                            {
                                left_most_x -= 32;
                                yVal += 1;
                            }
                        }

                        tiledata.centerPos = new Vector3((left_most_x + 0.5f), (yVal + 0.5f), depth);
                        tiledata.scale = new Vector3(dirX ? 1 : -1, dirY ? 1 : -1, 1f);
                        // In untouched-only mode, tiles that already have UV mod data are skipped,
                        // and restoring minXVal gives back the column reserved for them.
                        if (spriteUntouchedOnly && projectData.modData.tileUVModData.ContainsKey(tiledata.crcValue))
                        {
                            minXVal = minStart;
                        }
                        else
                        {
                            if (noDuplicateCRC)
                            {
                                if (!crcAcc.Contains(tiledata.crcValue))
                                {
                                    usedPos.Add((left_most_x, yVal));
                                    tiles.Add(tiledata);
                                    crcAcc.Add(tiledata.crcValue);
                                }
                                else
                                {
                                    minXVal = minStart;
                                }
                            } else
                            {
                                usedPos.Add((left_most_x, yVal));
                                tiles.Add(tiledata);
                            }
                        }

                    } else
                    {
                        minXVal = minStart;
                    }
                }
             }
        }
        #endregion
    }

    /// <summary>
    /// Decodes a 2 bpp tile: each row is two bytes, one per bit plane, and pixel value 0 is
    /// transparent. Colours come from palette entries starting at cgofs. tilesPal holds the pixel
    /// colours in its first 64 slots followed by the 4 palette colours. Returns null when every
    /// pixel is 0; otherwise crcValue is the CRC of the 16 tile bytes, so identical graphics match
    /// whatever their palette.
    /// </summary>
    private TileData GenTileData2bpp(int addr, int cgofs, Vector3 pos)
    {
        int start = addr;
        byte[] memory = snesPPU.GetPPUMemory();
        byte[] cgMemo = snesPPU.GetCGMemory();

        Color[] tiles = new Color[64];
        Color[] tilesPal = new Color[64+4];
        int[] tilesInt = new int[64];
        int[] colIdx = new int[64];
        TileData result = null;

        bool hasData = false;

        byte[] selTile = new byte[16];
        for (int j = 0; j < 16; j++)
        {
            selTile[j] = memory[addr + j];
        }

        for (int i = 0; i < 4; i++)
        {
            int pltVal = cgMemo[(cgofs + i) * 2] | (cgMemo[(cgofs + i) * 2 + 1] << 8);

            tilesPal[64 + i] = GetColorFromPalette(pltVal);
        }

        for (int y = 0; y < 8; y++)
        {
            int b0 = memory[addr];
            int b1 = memory[addr + 1];
            addr += 2;
            for (int x = 0; x < 8; x++)
            {
                // Bit 0 of each plane gives column 0, and the planes then shift right for the next
                // column.
                int pval = ((b0 & 1) | ((b1 & 1) << 1));
                if (pval == 0)
                {
                    tiles[x + y * 8] = new Color(0, 0, 0, 0);
                    tilesInt[x + y * 8] = 0;
                    colIdx[x + y * 8] = -1;
                }
                else
                {
                    pval = pval + cgofs;
                    int pltVal = cgMemo[(pval) * 2] | (cgMemo[(pval) * 2 + 1] << 8);
                    tiles[x + y * 8] = GetColorFromPalette(pltVal);
                    tilesPal[x + y * 8] = GetColorFromPalette(pltVal);
                    tilesInt[x + y * 8] = pltVal;
                    colIdx[x + y * 8] = pval;
                    hasData = true;
                }
                b0 >>= 1;
                b1 >>= 1;
            }
        }

        if (hasData)
        {
            result = new();
            result.centerPos = pos;
            result.tileRes = 8;
            result.tiles = tiles;
            result.tilesPal = tilesPal;
            result.tilesInt = tilesInt;
            result.colIdx = colIdx;
            result.crcValue = crc32.ComputeChecksum(selTile);
            result.addr = start;
        }

        return result;
    }


    /// <summary>
    /// The 4 bpp version: planes 0 and 1 are the row's two bytes and planes 2 and 3 sit 16 bytes
    /// later. The 16-colour palette follows the pixels in tilesPal, and the CRC covers 32 bytes.
    /// </summary>
    private TileData GenTileData4bpp(int addr, int cgofs, Vector3 pos)
    {
        int start = addr;
        byte[] memory = snesPPU.GetPPUMemory();
        byte[] cgMemo = snesPPU.GetCGMemory();
        Color[] tiles = new Color[64];
        int[] tilesInt = new int[64];
        int[] colIdx = new int[64];
        TileData result = null;
        bool hasData = false;

        byte[] selTile = new byte[32];
        for (int j = 0; j < 32; j++)
        {
            selTile[j] = memory[addr + j];
        }

        Color[] tilesPal = new Color[64 + 16];
        for (int i = 0; i < 16; i++)
        {
            int pltVal = cgMemo[(cgofs + i) * 2] | (cgMemo[(cgofs + i) * 2 + 1] << 8);

            tilesPal[64 + i] = GetColorFromPalette(pltVal);
        }
        for (int y = 0; y < 8; y++)
        {
            int b0 = memory[addr];
            int b1 = memory[addr + 1];
            int b2 = memory[addr + 16];
            int b3 = memory[addr + 17];
            addr += 2;
            for (int x = 0; x < 8; x++)
            {
                int pval = ((b0 & 1) | ((b1 & 1) << 1) | ((b2 & 1) << 2) | ((b3 & 1) << 3));
                
                if (pval == 0)
                {
                    tiles[x + y * 8] = new Color(0, 0, 0, 0);
                    tilesInt[x + y * 8] = 0;
                    colIdx[x + y * 8] = -1;
                }
                else
                {
                    pval = pval + cgofs;
                    int pltVal = cgMemo[(pval) * 2] | (cgMemo[(pval) * 2 + 1] << 8);
                    tilesInt[x + y * 8] = pltVal;
                    tiles[x + y * 8] = GetColorFromPalette(pltVal);

                    tilesPal[x + y * 8] = GetColorFromPalette(pltVal);
                    hasData = true;
                    colIdx[x + y * 8] = pval;
                }
                b0 >>= 1;
                b1 >>= 1;
                b2 >>= 1;
                b3 >>= 1;
            }
        }

        if (hasData) {
            result = new();
            result.centerPos = pos;
            result.tileRes = 8;
            result.tiles = tiles;
            result.tilesPal = tilesPal;
            result.tilesInt = tilesInt;
            result.colIdx = colIdx;
            result.crcValue = crc32.ComputeChecksum(selTile);
            result.addr = start;
        }
        return result;
    }

    /// <summary>
    /// The 8 bpp version: planes come in pairs at offsets 0, 16, 32 and 48, and the pixel value is
    /// used directly as the colour index. tilesPal is the same array as tiles with no palette
    /// appended, and the CRC covers 64 bytes.
    /// </summary>
    private TileData GenTileData8bpp(int addr, int cgofs, Vector3 pos)
    {
        int start = addr;
        byte[] memory = snesPPU.GetPPUMemory();
        byte[] cgMemo = snesPPU.GetCGMemory();

        Color[] tiles = new Color[64];
        int[] tilesInt = new int[64];
        int[] colIdx = new int[64];
        TileData result = null;
        bool hasData = false;

        byte[] selTile = new byte[64];
        for (int j = 0; j < 64; j++)
        {
            selTile[j] = memory[addr + j];
        }

        for (int y = 0; y < 8; y++)
        {
            int b0 = memory[addr];
            int b1 = memory[addr + 1];
            int b2 = memory[addr + 16];
            int b3 = memory[addr + 17];
            int b4 = memory[addr + 32];
            int b5 = memory[addr + 33];
            int b6 = memory[addr + 48];
            int b7 = memory[addr + 49];
            addr += 2;
            for (int x = 0; x < 8; x++)
            {
                int pval = ((b0 & 1) | ((b1 & 1) << 1) | ((b2 & 1) << 2) | ((b3 & 1) << 3) | ((b4 & 1) << 4) | ((b5 & 1) << 5) | ((b6 & 1) << 6) | ((b7 & 1) << 7));
                
                if (pval == 0)
                {
                    tilesInt[x + y * 8] = 0;
                    tiles[x + y * 8] = new Color(0, 0, 0, 0);
                    colIdx[x + y * 8] = -1;
                }
                else
                {
                    int pltVal = cgMemo[(pval) * 2] | (cgMemo[(pval) * 2 + 1] << 8);
                    tilesInt[x + y * 8] = pltVal;
                    tiles[x + y * 8] = GetColorFromPalette(pltVal);
                    hasData = true;
                    colIdx[x + y * 8] = pval;
                }
                b0 >>= 1;
                b1 >>= 1;
                b2 >>= 1;
                b3 >>= 1;
                b4 >>= 1;
                b5 >>= 1;
                b6 >>= 1;
                b7 >>= 1;
            }
        }

        if (hasData)
        {
            result = new();
            result.centerPos = pos;
            result.tilesPal = tiles;
            result.tileRes = 8;
            result.tiles = tiles;
            result.tilesInt = tilesInt;
            result.colIdx = colIdx;
            result.crcValue = crc32.ComputeChecksum(selTile);
            result.addr = start;
        }
        return result;
    }

    /// <summary>
    /// Mode 7 tile t has 64 one-byte pixels in the odd bytes starting at t * 128, and twice a pixel
    /// value is the byte offset of its colour. colIdx stores each pixel's video memory address, and
    /// tiles and tilesPal are the same array.
    /// </summary>
    private TileData GenTileDataMode7(int t, Vector3 pos)
    {
        byte[] memory = snesPPU.GetPPUMemory();
        byte[] cgMemo = snesPPU.GetCGMemory();
        Color[] tilesPal = new Color[64];
        int[] tilesInt = new int[64];
        int[] colIdx = new int[64];
        TileData result = null;
        bool hasData = false;

        byte[] selTile = new byte[64];
        int startAddress = t * 64 * 2;

        for (int j = 0; j < 64; j++)
        {
            selTile[j] = memory[startAddress + j * 2 + 1];
        }

        // When bit 0x40 of start-frame byte 0x33 is set, the top bit of each pixel is dropped, so
        // 0x81 reads as 1.
        bool tileWrap = false;
        if ((snesPPU._ppuStartFrame[0x33] & 0x40) != 0)
        {
            tileWrap = true;
        }

        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                int address = (x + y * 8 + t * 64) * 2 + 1;
                int tn = memory[address];
                if (tileWrap)
                {
                    tn &= 0x7F;
                }
                tn *= 2;
                if (tn == 0)
                {
                    tilesPal[x + y * 8] = new Color(0, 0, 0, 0);
                    tilesInt[x + y * 8] = 0;
                }
                else
                {
                    int pltVal = (cgMemo[tn + 1] << 8) + cgMemo[tn];
                    tilesInt[x + y * 8] = pltVal;
                    tilesPal[x + y * 8] = GetColorFromPalette(pltVal);
                    colIdx[x + y * 8] = address;
                    hasData = true;
                }
            }
        }
        
        if (hasData)
        {
            result = new();
            result.centerPos = pos;
            result.tileRes = 8;
            result.tiles = tilesPal;
            result.tilesPal = tilesPal;
            result.tilesInt = tilesInt;
            result.colIdx = colIdx;
            result.crcValue = crc32.ComputeChecksum(selTile);
            result.addr = startAddress;
        }
        return result;
    }

    /// <summary>
    /// Returns the byte offset of the tilemap entry for tile (x, y), in screens of 32x32 entries
    /// with 64 bytes per row. Bit 0 of bgsc adds a second screen to the right and bit 1 one below.
    /// With both bits set, the lower screens start at 0x1000; with only bit 1, the lower screen
    /// follows at 0x800. For example, x 33 and y 2 with bit 0 give 0x800 + 2 + 128 = 0x882.
    /// </summary>
    private int GetTileAddress(int x, int y, byte bgsc, byte tileSize)
    {
        // A 16x16 tile covers two cells each way, so the coordinates are halved first.
        if (tileSize > 0)
        {
            x >>= 1;
            y >>= 1;
        }
        int address = 0;
        if ((bgsc & 0x1) != 0)
        {
            if ((x & 0x20) != 0)
                address += 0x800;
            if ((bgsc & 0x2) != 0)
                if ((y & 0x20) != 0)
                    address += 0x1000;
        }
        else if ((bgsc & 0x2) != 0)
        {
            if ((y & 0x20) != 0)
            {
                address += 0x800;
            }
        }
        return ((x & 0x1F) * 2 + ((y & 0x1F) * 64) + address);
    }

    public override ModData.SceneData GetCurSceneData()
    {
        return curSceneData;
    }

    /// <summary>
    /// Prefers the current scene's info and falls back to that of the global material scene;
    /// returns null when neither exists.
    /// </summary>
    public override ModData.SceneInfo GetCurSceneInfo()
    {
        if (curSceneData != null && curSceneData.sceneInfo != null)
        {
            return curSceneData.sceneInfo;
        }
        ModData.SceneData globalScene = GetGlobalMaterialSceneData();
        if (globalScene != null)
        {
            return globalScene.sceneInfo;
        }
        return null;
    }

    /// <summary>
    /// Returns null while no mod data is set.
    /// </summary>
    public override ModData.SceneData GetGlobalMaterialSceneData()
    {
        ModData modData = masterExectutor.modData;
        if (modData == null)
        {
            return null;
        }
        return modData.GetGlobalScene();
    }

    public override ModData.SceneData GetDetectedSceneData()
    {
        return detectedSceneData;
    }

    /// <summary>
    /// An empty name or a missing scene list clears the current scene, but a name that matches
    /// nothing leaves it as it was. When names repeat, the first scene with that name wins.
    /// </summary>
    public override void SetCurrentScene(string scene)
    {
        if (string.IsNullOrEmpty(scene) || masterExectutor.modData == null || masterExectutor.modData.sceneData == null)
        {
            curSceneData = null;
            return;
        }
        foreach (ModData.SceneData sd in masterExectutor.modData.sceneData)
        {
            if (sd.sceneName == scene)
            {
                curSceneData = sd;
                break;
            }
        }
    }

    public override (string, DateTime, Texture2D) GetSaveSlotData(string slotPostfix)
    {
        return masterExectutor.LoadSaveStateInfo(slotPostfix);
    }

    public override (string, DateTime, Texture2D) GetSaveSlotDataFilename(string filename)
    {
        return masterExectutor.LoadSaveStateInfoFilename(filename);
    }

    /// <summary>
    /// Scratch space for CalculateCurSceneData: cgMemBuf holds one 32-byte palette block and cgSet
    /// collects this frame's block CRCs.
    /// </summary>
    private byte[] cgMemBuf = new byte[32];
    private uint[] cgMemCRC = new uint[16];

    private HashSet<uint> cgSet = new HashSet<uint>(16);

    /// <summary>
    /// Picks the scene from the colours in palette memory. The 512 bytes are cut into 16 blocks of
    /// 32 bytes, and each block's CRC goes into cgSet. Scenes are tried in list order, skipping
    /// global material scenes. A scene with no detect values matches at once; otherwise a scene
    /// matches when every CRC in any one of its lists is present. A match sets both curSceneData
    /// and detectedSceneData; if nothing matches, only detectedSceneData is cleared and the current
    /// scene is kept.
    /// </summary>
    public override void CalculateCurSceneData()
    {
        detectedSceneData = null;
        if (masterExectutor.modData == null)
        {
            return;
        }

        if (masterExectutor.modData.sceneData == null || masterExectutor.modData.sceneData.Count == 0)
        {
            return;
        }

        byte[] cgMem = masterExectutor.CorePPU.GetCGMemory();
        cgSet.Clear();
        for (int i = 0; i < 256 * 2; i += 32)
        {
            for (int j = 0; j < 32; j++)
            {
                cgMemBuf[j] = cgMem[i + j];
            }
            cgSet.Add(crc32.ComputeChecksum(cgMemBuf));
        }

        for (int i = 0; i < masterExectutor.modData.sceneData.Count; i++)
        {
            ModData.SceneData sceneData = masterExectutor.modData.sceneData[i];
            if (!sceneData.globalMaterialScene) // For these having any global material scene attached, ignore this.
            {
                if (sceneData.palDetectCRCValues == null || sceneData.palDetectCRCValues.Count == 0)
                {
                    curSceneData = sceneData;
                    detectedSceneData = sceneData;
                    return;
                }

                for (int j = 0; j < sceneData.palDetectCRCValues.Count; j++)
                {
                    List<uint> crcValues = sceneData.palDetectCRCValues[j];
                    bool match = true;
                    for (int k = 0; k < crcValues.Count; k++)
                    {
                        if (!cgSet.Contains(crcValues[k]))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        curSceneData = sceneData;
                        detectedSceneData = sceneData;
                        return;
                    }
                }
            }
        }
        
    }
}
