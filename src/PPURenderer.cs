using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Draws the console picture in software from the frame record SNESPPU keeps: the registers at the
/// top of the frame, replayed with the register and palette changes at the lines they were made.
/// Output row r is console line r + 1 (line 0 is never shown); 224 or 239 rows, 256 wide, or 512
/// when a line of the frame is hi-res.
/// </summary>
public class PPURenderer : MonoBehaviour
{
    public Material screenMat;

    public bool disableBG1;
    public bool disableBG2;
    public bool disableBG3;
    public bool disableBG4;
    public bool disableObj;

    private MasterExecutor masterExecutor;
    private ModData.SceneData _sceneData;

    private Texture2D _picture;
    private Color32[] _pixels;
    // One 512-wide row per console line; lines that are not hi-res hold each pixel twice.
    private Color32[] _work = new Color32[512 * 239];

    // Replayed state of the line being drawn. _regs is $2100-$213F.
    private byte[] _regs = new byte[64];
    private byte[] _cg = new byte[512];
    private byte[] _oam;
    private byte[] _vram;
    private int _oamPriority;
    private int[] _hofs = new int[4];
    private int[] _vofs = new int[4];
    private int[] _m7 = new int[6];
    private int _m7hofs, _m7vofs;
    private int _bgofsLatch, _bghofsLatch;
    private int _fixedColor;
    private int _mosaicLine;

    // Decoded tiles, one byte per pixel and 64 bytes per tile, rebuilt from SNESPPU's dirty flags.
    private byte[] _tiles2 = new byte[4096 * 64];
    private byte[] _tiles4 = new byte[2048 * 64];
    private byte[] _tiles8 = new byte[1024 * 64];
    private bool _cacheValid;

    // Per-line layer output: BGR555 colour and depth (0 = transparent). Layers 0-3 are BG1-BG4
    // (512 wide for hi-res), 4 is OBJ.
    private int[][] _layerCol = { new int[512], new int[512], new int[512], new int[512], new int[512] };
    private byte[][] _layerZ = { new byte[512], new byte[512], new byte[512], new byte[512], new byte[512] };
    private bool[] _objMath = new bool[256];
    private int[] _objRange = new int[32];
    private int[] _mainLayers = new int[5];
    private int[] _subLayers = new int[5];
    // Window results per line: BG1-BG4, OBJ, colour window.
    private bool[][] _win = { new bool[256], new bool[256], new bool[256], new bool[256], new bool[256], new bool[256] };
    private byte[] _light = new byte[16 * 32];

    // HD tiles: the 32x32 remap of each tile CRC the mod data holds (null when it holds none) and
    // of each cached tile; per layer and pixel the 4x4 colours drawn from it; the picture at 4x.
    private Dictionary<uint, int[]> _hdRemap;
    private int[][] _hd2 = new int[4096][], _hd4 = new int[2048][], _hd8 = new int[1024][];
    private int[][] _layerHd = { new int[4096], new int[4096], new int[4096], new int[4096], new int[4096] };
    private bool[][] _layerHasHd = { new bool[512], new bool[512], new bool[512], new bool[512], new bool[512] };
    private Color32[] _hdWork;
    private Crc32 _crc = new Crc32();

    /// <summary>
    /// Depth of each layer per BG mode, higher in front, 0 where the mode has no such layer.
    /// Columns: BG1 lo/hi, BG2 lo/hi, BG3 lo/hi, BG4 lo/hi, OBJ priority 0-3. Row 8 is mode 1
    /// with the BG3 priority bit ($2105 bit 3); in mode 7 BG2 is EXTBG.
    /// </summary>
    private static readonly byte[,] kDepth =
    {
        { 8, 11, 7, 10, 2, 5, 1, 4, 3, 6, 9, 12 },
        { 6, 9, 5, 8, 1, 3, 0, 0, 2, 4, 7, 10 },
        { 3, 7, 1, 5, 0, 0, 0, 0, 2, 4, 6, 8 },
        { 3, 7, 1, 5, 0, 0, 0, 0, 2, 4, 6, 8 },
        { 3, 7, 1, 5, 0, 0, 0, 0, 2, 4, 6, 8 },
        { 3, 7, 1, 5, 0, 0, 0, 0, 2, 4, 6, 8 },
        { 2, 5, 0, 0, 0, 0, 0, 0, 1, 3, 4, 6 },
        { 3, 3, 1, 5, 0, 0, 0, 0, 2, 4, 6, 7 },
        { 5, 8, 4, 7, 1, 10, 0, 0, 2, 3, 6, 9 },
    };

    // Bits per pixel of BG1-BG4 in modes 0-6 (mode 7 is drawn apart).
    private static readonly int[,] kBpp =
    {
        { 2, 2, 2, 2 }, { 4, 4, 2, 0 }, { 4, 4, 0, 0 }, { 8, 4, 0, 0 },
        { 8, 2, 0, 0 }, { 4, 2, 0, 0 }, { 4, 0, 0, 0 },
    };

    private static readonly Color32 kBlack = new Color32(0, 0, 0, 255);

    // Sprite sizes in 8-pixel units for each $2101 size setting, small and large.
    private static readonly int[] kObjSmallW = { 1, 1, 1, 2, 2, 4, 2, 2 };
    private static readonly int[] kObjSmallH = { 1, 1, 1, 2, 2, 4, 4, 4 };
    private static readonly int[] kObjLargeW = { 2, 4, 8, 4, 8, 8, 4, 4 };
    private static readonly int[] kObjLargeH = { 2, 4, 8, 4, 8, 8, 8, 4 };

    public void Init()
    {
        masterExecutor = MasterExecutor.Instance;

        // Brightness 0 is black; level b scales each channel by (b + 1) / 16.
        for (int b = 1; b < 16; b++)
        {
            for (int c = 0; c < 32; c++)
            {
                _light[b * 32 + c] = (byte)(((c << 3) | (c >> 2)) * (b + 1) / 16);
            }
        }

        _picture = new Texture2D(256, 224, TextureFormat.RGBA32, false);
        _picture.filterMode = FilterMode.Point;
        _pixels = new Color32[256 * 224];
        screenMat = new Material(Shader.Find("Unlit/Texture"));
        screenMat.mainTexture = _picture;
        ResetRenderer();
    }

    public void ResetRenderer()
    {
        _cacheValid = false;
        _vram = null;
        _oam = null;
        Array.Fill(_pixels, kBlack);
        _picture.SetPixels32(_pixels);
        _picture.Apply();
    }

    public void ClearCache()
    {
        _cacheValid = false;
    }

    public void UpdateModData(ModData.SceneData scene)
    {
        _sceneData = scene;
        ModData mod = masterExecutor.modData;
        _hdRemap = null;
        _cacheValid = false;
        if (mod != null && mod.tileUVModData != null && mod.tileUVModData.Count > 0)
        {
            _hdRemap = new Dictionary<uint, int[]>();
            foreach (KeyValuePair<uint, ModData.TileUVModData> kvp in mod.tileUVModData)
            {
                // Editor data keeps the texel indices; runtime data has them only as UVs, 8 texels
                // across the texture.
                if (kvp.Value.uvModTexture != null)
                {
                    _hdRemap[kvp.Key] = kvp.Value.ofsData ?? Array.ConvertAll(kvp.Value.uvModTexture.GetPixels32(), c => (c.r >> 5) + (c.g >> 5) * 8);
                }
            }
            _hdWork ??= new Color32[1024 * 4 * 239];
        }
    }

    /// <summary>
    /// A new readable copy of the picture; the caller owns it and destroys it.
    /// </summary>
    public Texture2D GetFinalComposedTexture()
    {
        Texture2D copy = new Texture2D(_picture.width, _picture.height, TextureFormat.RGBA32, false);
        copy.SetPixels32(_pixels);
        copy.Apply();
        return copy;
    }

    /// <summary>
    /// Draws the last completed frame. SNESPPU's logs still describe it here, because the next
    /// frame's NewFrame has not run yet.
    /// </summary>
    public void GenerateBackgrounds()
    {
        // While mod data is loaded the scene is detected from the palettes at every frame drawn.
        if (masterExecutor.modData != null)
        {
            masterExecutor.uiInterface.CalculateCurSceneData();
            if (masterExecutor.uiInterface.GetCurSceneData() != _sceneData)
            {
                UpdateModData(masterExecutor.uiInterface.GetCurSceneData());
            }
        }

        SNESPPU ppu = masterExecutor.CorePPU;
        _vram = ppu.GetPPUMemory();
        _oam = ppu.GetStartFrameOAMMemory();
        _oamPriority = ppu.GetOAMPriority();
        UpdateTileCache(ppu);

        Array.Copy(ppu._ppuStartFrame, _regs, 64);
        Array.Copy(ppu.GetCGMemoryStartFrame(), _cg, 512);
        _hofs[0] = ppu._startScrollXBG1;
        _vofs[0] = ppu._startScrollYBG1;
        _hofs[1] = ppu._startScrollXBG2;
        _vofs[1] = ppu._startScrollYBG2;
        _hofs[2] = ppu._startScrollXBG3;
        _vofs[2] = ppu._startScrollYBG3;
        _hofs[3] = ppu._startScrollXBG4;
        _vofs[3] = ppu._startScrollYBG4;
        _m7hofs = ppu._startScrollXBG1;
        _m7vofs = ppu._startScrollYBG1;
        _m7[0] = ppu._startM7A;
        _m7[1] = ppu._startM7B;
        _m7[2] = ppu._startM7C;
        _m7[3] = ppu._startM7D;
        _m7[4] = ppu._startM7X;
        _m7[5] = ppu._startM7Y;
        _bgofsLatch = ppu._startbgofs_latch;
        _bghofsLatch = ppu._startbghofs_latch;
        _fixedColor = (int)ppu._startFixedColor;

        int height = masterExecutor.GetNumLines() - 1;
        int changeIdx = 0;
        int cgIdx = 0;
        bool anyHires = false;
        SNESPPU.PPULineChange[] changes = ppu._ppuLineChanges;
        SNESPPU.CGLineChange[] cgChanges = ppu._cgLineChanges;

        for (int line = 1; line <= height; line++)
        {
            // Register writes are tagged with the line they take effect on; palette writes with
            // the line they were made on, showing from the next one.
            while (changeIdx < ppu._curPPUChangeIdx && changes[changeIdx].lineNo <= line)
            {
                ApplyChange(changes[changeIdx].address, changes[changeIdx].val);
                changeIdx++;
            }
            while (cgIdx < ppu._cgChangeIdx && cgChanges[cgIdx].lineNo < line)
            {
                _cg[cgChanges[cgIdx].colNo * 2] = cgChanges[cgIdx].colorLo;
                _cg[cgChanges[cgIdx].colNo * 2 + 1] = cgChanges[cgIdx].colorHi;
                cgIdx++;
            }
            anyHires |= RenderLine(line, (line - 1) * 512);
        }

        int width = _hdRemap != null ? 1024 : anyHires ? 512 : 256;
        int rows = _hdRemap != null ? height * 4 : height;
        if (_picture.width != width || _picture.height != rows)
        {
            Destroy(_picture);
            _picture = new Texture2D(width, rows, TextureFormat.RGBA32, false);
            _picture.filterMode = FilterMode.Point;
            _pixels = new Color32[width * rows];
            screenMat.mainTexture = _picture;
        }
        for (int r = 0; _hdRemap != null && r < rows; r++)
        {
            Array.Copy(_hdWork, r * 1024, _pixels, (rows - 1 - r) * 1024, 1024);
        }

        // Texture rows run bottom-up, so console line 1 goes to the top row.
        int step = anyHires ? 1 : 2;
        for (int r = 0; _hdRemap == null && r < height; r++)
        {
            int dst = (height - 1 - r) * width;
            int src = r * 512;
            for (int x = 0; x < width; x++)
            {
                _pixels[dst + x] = _work[src + x * step];
            }
        }
        _picture.SetPixels32(_pixels);
        _picture.Apply();
    }

    /// <summary>
    /// Text dump of the frame record: registers at the top of the frame, then every register and
    /// palette change with its line.
    /// </summary>
    public void OutputPPUFrame(StreamWriter writer)
    {
        SNESPPU ppu = masterExecutor.CorePPU;
        writer.WriteLine("PPU frame start registers:");
        for (int i = 0; i < 64; i++)
        {
            writer.Write("$21" + i.ToString("X2") + "=" + ppu._ppuStartFrame[i].ToString("X2") + ((i & 15) == 15 ? "\n" : " "));
        }
        writer.WriteLine("Scroll BG1 " + ppu._startScrollXBG1 + "," + ppu._startScrollYBG1 + " BG2 " + ppu._startScrollXBG2 + "," + ppu._startScrollYBG2 +
            " BG3 " + ppu._startScrollXBG3 + "," + ppu._startScrollYBG3 + " BG4 " + ppu._startScrollXBG4 + "," + ppu._startScrollYBG4);
        writer.WriteLine("M7 A=" + ppu._startM7A.ToString("X4") + " B=" + ppu._startM7B.ToString("X4") + " C=" + ppu._startM7C.ToString("X4") +
            " D=" + ppu._startM7D.ToString("X4") + " X=" + ppu._startM7X.ToString("X4") + " Y=" + ppu._startM7Y.ToString("X4"));
        writer.WriteLine("Fixed colour " + ppu._startFixedColor.ToString("X4") + " latches " + ppu._startbgofs_latch.ToString("X2") + "/" + ppu._startbghofs_latch.ToString("X2") +
            " OAM priority " + ppu.GetOAMPriority().ToString("X4"));
        writer.WriteLine("Line changes:");
        for (int j = 0; j < ppu._curPPUChangeIdx; j++)
        {
            writer.WriteLine("L" + ppu._ppuLineChanges[j].lineNo + " $" + ppu._ppuLineChanges[j].address.ToString("X4") + "=" + ppu._ppuLineChanges[j].val.ToString("X2"));
        }
        writer.WriteLine("Palette changes:");
        for (int j = 0; j < ppu._cgChangeIdx; j++)
        {
            writer.WriteLine("L" + ppu._cgLineChanges[j].lineNo + " col " + ppu._cgLineChanges[j].colNo + "=" +
                (ppu._cgLineChanges[j].colorLo | ppu._cgLineChanges[j].colorHi << 8).ToString("X4"));
        }
    }

    private void ApplyChange(uint address, byte val)
    {
        if (address < 0x2100 || address > 0x213F)
        {
            return;
        }
        _regs[address - 0x2100] = val;
        switch (address)
        {
            // Scrolling, with SNESPPU's latch rules (HScrollOffset/VScrollOffset). $210D/$210E
            // also set the mode 7 offsets, which take the old value's high byte as their low one.
            case 0x210D:
            case 0x210F:
            case 0x2111:
            case 0x2113:
                _hofs[(address - 0x210D) >> 1] = (val << 8) | (_bgofsLatch & ~7) | (_bghofsLatch & 7);
                _bgofsLatch = val;
                _bghofsLatch = val;
                if (address == 0x210D)
                {
                    _m7hofs = ((_m7hofs >> 8) | (val << 8)) & 0xFFFF;
                }
                break;
            case 0x210E:
            case 0x2110:
            case 0x2112:
            case 0x2114:
                _vofs[(address - 0x210E) >> 1] = (val << 8) | _bgofsLatch;
                _bgofsLatch = val;
                if (address == 0x210E)
                {
                    _m7vofs = ((_m7vofs >> 8) | (val << 8)) & 0xFFFF;
                }
                break;
            case 0x211B:
            case 0x211C:
            case 0x211D:
            case 0x211E:
            case 0x211F:
            case 0x2120:
                int m = (int)address - 0x211B;
                _m7[m] = ((_m7[m] >> 8) | (val << 8)) & 0xFFFF;
                break;
            case 0x2132:
                int intensity = val & 0x1F;
                if ((val & 0x80) != 0)
                {
                    _fixedColor = (_fixedColor & 0x3FF) | (intensity << 10);
                }
                if ((val & 0x40) != 0)
                {
                    _fixedColor = (_fixedColor & 0x7C1F) | (intensity << 5);
                }
                if ((val & 0x20) != 0)
                {
                    _fixedColor = (_fixedColor & 0x7FE0) | intensity;
                }
                break;
        }
    }

    private void UpdateTileCache(SNESPPU ppu)
    {
        byte[] dirty2 = ppu._dirty2bpp;
        byte[] dirty4 = ppu._dirty4bpp;
        byte[] dirty8 = ppu._dirty8bpp;
        for (int t = 0; t < 4096; t++)
        {
            if (!_cacheValid || dirty2[t] != 0)
            {
                DecodeTile(t << 4, 2, _tiles2, t << 6);
                _hd2[t] = HdMap(t << 4, 16);
                dirty2[t] = 0;
            }
        }
        for (int t = 0; t < 2048; t++)
        {
            if (!_cacheValid || dirty4[t] != 0)
            {
                DecodeTile(t << 5, 4, _tiles4, t << 6);
                _hd4[t] = HdMap(t << 5, 32);
                dirty4[t] = 0;
            }
        }
        for (int t = 0; t < 1024; t++)
        {
            if (!_cacheValid || dirty8[t] != 0)
            {
                DecodeTile(t << 6, 8, _tiles8, t << 6);
                _hd8[t] = HdMap(t << 6, 64);
                dirty8[t] = 0;
            }
        }
        _cacheValid = true;
    }

    /// <summary>
    /// The HD remap of the tile of len bytes at addr, found by the CRC of those bytes.
    /// </summary>
    private int[] HdMap(int addr, int len)
    {
        if (_hdRemap == null)
        {
            return null;
        }
        byte[] bytes = new byte[len];
        Array.Copy(_vram, addr, bytes, 0, len);
        return _hdRemap.TryGetValue(_crc.ComputeChecksum(bytes), out int[] map) ? map : null;
    }

    /// <summary>
    /// The 4x4 colours of pixel x of a layer, drawn from texel (fx, fy) of the tile data at off
    /// (flips applied) by the remap: each HD texel names a texel of the tile, counted from the
    /// right as the CRC's bit order has it, or from 64 on an entry of the tile's palette. -1 is
    /// transparent.
    /// </summary>
    private void HdBlock(int layer, int x, int[] map, byte[] tiles, int off, int fx, int fy, bool flipH, bool flipV, int colBase)
    {
        for (int k = 0; k < 16; k++)
        {
            int hx = fx * 4 + (flipH ? 3 - (k & 3) : k & 3);
            int hy = fy * 4 + (flipV ? 3 - (k >> 2) : k >> 2);
            int idx = map[31 - hx + hy * 32];
            int p = idx < 64 ? tiles[off + (idx & ~7) + 7 - (idx & 7)] : idx - 64;
            _layerHd[layer][x * 16 + k] = idx < 64 && p == 0 ? -1 : CGColor(colBase + p);
        }
    }

    /// <summary>
    /// Planar tile to one byte per pixel. Planes come in pairs, 16 bytes per pair: row r of
    /// planes 2k and 2k+1 is at 16k + 2r and 16k + 2r + 1; bit 7 is the left pixel.
    /// </summary>
    private void DecodeTile(int addr, int bpp, byte[] dst, int dstOff)
    {
        for (int row = 0; row < 8; row++)
        {
            for (int x = 0; x < 8; x++)
            {
                int bit = 7 - x;
                int p = 0;
                for (int k = 0; k < bpp >> 1; k++)
                {
                    int a = addr + k * 16 + row * 2;
                    p |= ((_vram[a] >> bit) & 1) << (k * 2);
                    p |= ((_vram[a + 1] >> bit) & 1) << (k * 2 + 1);
                }
                dst[dstOff + row * 8 + x] = (byte)p;
            }
        }
    }

    /// <summary>
    /// Draws one console line into _work at outBase; returns whether it was hi-res.
    /// </summary>
    private bool RenderLine(int line, int outBase)
    {
        // The vertical mosaic counter runs on blanked lines too.
        int mosaicSize = (_regs[6] >> 4) + 1;
        if (line == 1 || line - _mosaicLine >= mosaicSize)
        {
            _mosaicLine = line;
        }

        int bright = _regs[0] & 0x0F;
        if ((_regs[0] & 0x80) != 0 || bright == 0)
        {
            Array.Fill(_work, kBlack, outBase, 512);
            if (_hdRemap != null)
            {
                Array.Fill(_hdWork, kBlack, (line - 1) * 4096, 4096);
            }
            return false;
        }

        int mode = _regs[5] & 7;
        bool hires = mode == 5 || mode == 6;
        bool split = hires || (_regs[0x33] & 0x08) != 0;
        int depthRow = (mode == 1 && (_regs[5] & 0x08) != 0) ? 8 : mode;

        int cgwsel = _regs[0x30];
        int cgadsub = _regs[0x31];
        // The sub screen is only looked at for hi-res or as the colour math addend.
        bool needSub = split || ((cgwsel & 0x02) != 0 && (cgadsub & 0x3F) != 0);
        int shown = (_regs[0x2C] | (needSub ? _regs[0x2D] : 0)) & ~((disableBG1 ? 1 : 0) | (disableBG2 ? 2 : 0) | (disableBG3 ? 4 : 0) |
            (disableBG4 ? 8 : 0) | (disableObj ? 0x10 : 0));
        if (mode == 7)
        {
            Array.Clear(_layerZ[2], 0, 512);
            Array.Clear(_layerZ[3], 0, 512);
            RenderMode7(line, (shown & 1) == 0, (shown & 2) == 0 || (_regs[0x33] & 0x40) == 0);
        }
        else
        {
            for (int bg = 0; bg < 4; bg++)
            {
                Array.Clear(_layerZ[bg], 0, 512);
                if (kBpp[mode, bg] != 0 && (shown & (1 << bg)) != 0)
                {
                    RenderBG(bg, kBpp[mode, bg], line, mode, hires, depthRow);
                }
            }
        }
        Array.Clear(_layerZ[4], 0, 256);
        if ((shown & 0x10) != 0)
        {
            RenderObj(line, depthRow);
        }

        int mainEn = _regs[0x2C] & shown;
        int subEn = _regs[0x2D] & shown;
        int mainWin = _regs[0x2E];
        int subWin = _regs[0x2F];
        int backdrop = CGColor(0);
        bool subtract = (cgadsub & 0x80) != 0;

        int mainCount = 0, subCount = 0;
        for (int l = 0; l < 5; l++)
        {
            int bit = 1 << l;
            if ((((mainEn & mainWin) | (subEn & subWin)) & bit) != 0)
            {
                ComputeWindow(l);
            }
            if ((mainEn & bit) != 0)
            {
                _mainLayers[mainCount++] = l;
            }
            if ((subEn & bit) != 0)
            {
                _subLayers[subCount++] = l;
            }
        }
        if ((cgwsel & 0xF0) != 0)
        {
            ComputeWindow(5);
        }

        for (int x = 0; x < 256; x++)
        {
            int mx = hires ? 2 * x + 1 : x;
            int sx = hires ? 2 * x : x;

            int mainZ = 0, mainCol = backdrop, mainLayer = 5;
            for (int i = 0; i < mainCount; i++)
            {
                int l = _mainLayers[i];
                int lx = l == 4 ? x : mx;
                if (_layerZ[l][lx] > mainZ && !(((mainWin >> l) & 1) != 0 && _win[l][x]))
                {
                    mainZ = _layerZ[l][lx];
                    mainCol = _layerCol[l][lx];
                    mainLayer = l;
                }
            }
            int subZ = 0, subCol = _fixedColor, subLayer = 5;
            for (int i = 0; i < subCount; i++)
            {
                int l = _subLayers[i];
                int lx = l == 4 ? x : sx;
                if (_layerZ[l][lx] > subZ && !(((subWin >> l) & 1) != 0 && _win[l][x]))
                {
                    subZ = _layerZ[l][lx];
                    subCol = _layerCol[l][lx];
                    subLayer = l;
                }
            }

            // Colour window: bits 6-7 clip the main screen to black, bits 4-5 prevent the math;
            // each never, outside, inside or always.
            bool clip = InRegion(cgwsel >> 6, _win[5][x]);
            bool math = !InRegion((cgwsel >> 4) & 3, _win[5][x]) && (cgadsub & (1 << mainLayer)) != 0 &&
                (mainLayer != 4 || _objMath[x]);
            // The sub screen is the addend when selected and not transparent, else the fixed
            // colour; halving is skipped on clipped pixels and over a transparent sub screen.
            bool useSub = (cgwsel & 0x02) != 0;
            bool half = (cgadsub & 0x40) != 0 && !clip && !(useSub && subLayer == 5);
            int mainOut = clip ? 0 : mainCol;
            if (math)
            {
                mainOut = Blend(mainOut, useSub && subLayer != 5 ? subCol : _fixedColor, subtract, half);
            }

            Color32 c = ToColor(mainOut, bright);
            _work[outBase + 2 * x + 1] = c;
            if (split)
            {
                int subOut = clip ? 0 : subCol;
                if (math)
                {
                    subOut = Blend(subOut, useSub ? mainCol : _fixedColor, subtract, half);
                }
                c = ToColor(subOut, bright);
            }
            _work[outBase + 2 * x] = c;

            // At 4x a pixel of an HD tile takes its 4x4 colours (with the pixel's colour math);
            // other pixels, and transparent HD texels, repeat the pixel.
            if (_hdRemap != null)
            {
                int hx = mainLayer == 4 ? x : mx;
                bool hd = mainLayer < 5 && mode != 7 && !split && !clip && _layerHasHd[mainLayer][hx];
                for (int k = 0; k < 16; k++)
                {
                    int s = hd ? _layerHd[mainLayer][hx * 16 + k] : -1;
                    _hdWork[((line - 1) * 4 + (k >> 2)) * 1024 + x * 4 + (k & 3)] = s < 0 ? _work[outBase + 2 * x + ((k & 3) >> 1)] :
                        ToColor(math ? Blend(s, useSub && subLayer != 5 ? subCol : _fixedColor, subtract, half) : s, bright);
                }
            }
        }
        return split;
    }

    private static bool InRegion(int setting, bool inside)
    {
        switch (setting & 3)
        {
            case 1: return !inside;
            case 2: return inside;
            case 3: return true;
        }
        return false;
    }

    /// <summary>
    /// Window area of one layer (0-3 BG, 4 OBJ, 5 colour): windows 1 and 2 span left..right,
    /// each enabled and inverted by its layer's nibble of $2123-$2125 and, when both are on,
    /// joined by the layer's logic in $212A/$212B (OR, AND, XOR, XNOR).
    /// </summary>
    private void ComputeWindow(int layer)
    {
        int sel = (_regs[0x23 + (layer >> 1)] >> ((layer & 1) << 2)) & 0x0F;
        int logic = layer < 4 ? (_regs[0x2A] >> (layer << 1)) & 3 : (_regs[0x2B] >> ((layer - 4) << 1)) & 3;
        bool[] win = _win[layer];
        bool en1 = (sel & 0x02) != 0, inv1 = (sel & 0x01) != 0;
        bool en2 = (sel & 0x08) != 0, inv2 = (sel & 0x04) != 0;
        int l1 = _regs[0x26], r1 = _regs[0x27], l2 = _regs[0x28], r2 = _regs[0x29];
        for (int x = 0; x < 256; x++)
        {
            bool w1 = (x >= l1 && x <= r1) != inv1;
            bool w2 = (x >= l2 && x <= r2) != inv2;
            if (en1 && en2)
            {
                switch (logic)
                {
                    case 0: win[x] = w1 || w2; break;
                    case 1: win[x] = w1 && w2; break;
                    case 2: win[x] = w1 != w2; break;
                    default: win[x] = w1 == w2; break;
                }
            }
            else
            {
                win[x] = (en1 && w1) || (en2 && w2);
            }
        }
    }

    private int CGColor(int idx)
    {
        return (_cg[idx * 2] | (_cg[idx * 2 + 1] << 8)) & 0x7FFF;
    }

    /// <summary>
    /// 8bpp pixel BBGGGRRR as a colour of its own, the tile's palette bits adding the low bit of
    /// each channel.
    /// </summary>
    private static int DirectColor(int p, int pal)
    {
        int r = ((p & 7) << 2) | ((pal & 1) << 1);
        int g = (((p >> 3) & 7) << 2) | (pal & 2);
        int b = (((p >> 6) & 3) << 3) | (pal & 4);
        return r | (g << 5) | (b << 10);
    }

    private static int Blend(int a, int b, bool subtract, bool half)
    {
        int res = 0;
        for (int s = 0; s < 15; s += 5)
        {
            int ca = (a >> s) & 31;
            int cb = (b >> s) & 31;
            int c = subtract ? Math.Max(0, ca - cb) : ca + cb;
            if (half)
            {
                c >>= 1;
            }
            res |= Math.Min(c, 31) << s;
        }
        return res;
    }

    private Color32 ToColor(int c, int bright)
    {
        int b = bright * 32;
        return new Color32(_light[b + (c & 31)], _light[b + ((c >> 5) & 31)], _light[b + ((c >> 10) & 31)], 255);
    }

    /// <summary>
    /// Tilemap entry at tile (tx, ty): 32x32 screens of 2 KB, side by side or stacked as $2107+
    /// bits 0-1 say.
    /// </summary>
    private int MapEntry(int mapBase, int sc, int tx, int ty)
    {
        tx &= (sc & 1) != 0 ? 63 : 31;
        ty &= (sc & 2) != 0 ? 63 : 31;
        int addr = mapBase + ((ty & 31) << 6) + ((tx & 31) << 1);
        if (tx >= 32)
        {
            addr += 0x800;
        }
        if (ty >= 32)
        {
            addr += (sc & 1) != 0 ? 0x1000 : 0x800;
        }
        addr &= 0xFFFF;
        return _vram[addr] | (_vram[(addr + 1) & 0xFFFF] << 8);
    }

    private void RenderBG(int bg, int bpp, int line, int mode, bool hires, int depthRow)
    {
        int sc = _regs[7 + bg];
        int mapBase = (sc & 0xFC) << 9;
        int charBase = ((_regs[0x0B + (bg >> 1)] >> ((bg & 1) << 2)) & 0x0F) << 13;
        bool big = (_regs[5] & (0x10 << bg)) != 0;
        bool wide = big || hires;
        int bppShift = bpp == 2 ? 4 : bpp == 4 ? 5 : 6;
        byte[] tiles = bpp == 2 ? _tiles2 : bpp == 4 ? _tiles4 : _tiles8;
        int tileMask = (0x10000 >> bppShift) - 1;
        int charTile = charBase >> bppShift;
        int palBase = mode == 0 ? bg * 32 : 0;
        bool direct = bpp == 8 && (_regs[0x30] & 1) != 0;
        bool mosaic = (_regs[6] & (1 << bg)) != 0;
        int msize = mosaic ? ((_regs[6] >> 4) + 1) * (hires ? 2 : 1) : 1;
        int y = mosaic ? _mosaicLine : line;
        bool opt = mode == 2 || mode == 4 || mode == 6;
        byte depthLo = kDepth[depthRow, bg * 2];
        byte depthHi = kDepth[depthRow, bg * 2 + 1];
        int[] col = _layerCol[bg];
        byte[] z = _layerZ[bg];
        int width = hires ? 512 : 256;

        // The tilemap entry and what follows from it are looked up once per 8-pixel tile row.
        int lastKey = -1;
        int rowOff = 0, flipX = 0, colBase = 0, pal = 0;
        byte depth = 0;
        int[] map = null;
        bool flipY = false;
        for (int x = 0; x < width; x++)
        {
            int mx = mosaic ? x - x % msize : x;
            int h = _hofs[bg] & 0x3FF;
            int v = _vofs[bg] & 0x3FF;
            if (opt)
            {
                OffsetPerTile(bg, hires ? mx >> 1 : mx, mode, ref h, ref v);
            }
            int px = (hires ? h << 1 : h) + mx;
            int py = v + y;
            int key = (px >> 3) | (py << 12);
            if (key != lastKey)
            {
                lastKey = key;
                int entry = MapEntry(mapBase, sc, px >> (wide ? 4 : 3), py >> (big ? 4 : 3));
                int fy = py & 7;
                int subX = wide ? (px >> 3) & 1 : 0;
                int subY = big ? (py >> 3) & 1 : 0;
                flipX = (entry & 0x4000) != 0 ? 7 : 0;
                if (flipX != 0)
                {
                    subX ^= wide ? 1 : 0;
                }
                if ((entry & 0x8000) != 0)
                {
                    fy = 7 - fy;
                    subY ^= big ? 1 : 0;
                }
                int charNo = ((entry & 0x3FF) + subX + (subY << 4)) & 0x3FF;
                rowOff = (((charTile + charNo) & tileMask) << 6) + (fy << 3);
                pal = (entry >> 10) & 7;
                colBase = bpp == 8 ? 0 : palBase + (pal << bpp);
                depth = (entry & 0x2000) != 0 ? depthHi : depthLo;
                map = hires || direct ? null : (bpp == 2 ? _hd2 : bpp == 4 ? _hd4 : _hd8)[(charTile + charNo) & tileMask];
                flipY = (entry & 0x8000) != 0;
            }
            int p = tiles[rowOff + ((px & 7) ^ flipX)];
            if (p == 0)
            {
                continue;
            }
            z[x] = depth;
            col[x] = direct ? DirectColor(p, pal) : CGColor(colBase + p);
            _layerHasHd[bg][x] = map != null;
            if (map != null)
            {
                HdBlock(bg, x, map, tiles, rowOff & ~63, (px & 7) ^ flipX, (rowOff >> 3) & 7, flipX != 0, flipY, colBase);
            }
        }
    }

    /// <summary>
    /// Offset-per-tile (modes 2, 4, 6): from the second visible tile column on, BG3's tilemap row
    /// at its own scroll gives per column a new H offset (tile part only) and/or V offset for BG1
    /// (bit 13) and BG2 (bit 14). Mode 4 has one row, bit 15 choosing V over H.
    /// </summary>
    private void OffsetPerTile(int bg, int x, int mode, ref int h, ref int v)
    {
        int column = (x + (h & 7)) >> 3;
        if (column == 0)
        {
            return;
        }
        int sc3 = _regs[9];
        int base3 = (sc3 & 0xFC) << 9;
        int tx = column - 1 + ((_hofs[2] & 0x3FF) >> 3);
        int ty = (_vofs[2] & 0x3FF) >> 3;
        int bit = 0x2000 << bg;
        int he = MapEntry(base3, sc3, tx, ty);
        if (mode == 4)
        {
            if ((he & bit) != 0)
            {
                if ((he & 0x8000) != 0)
                {
                    v = he & 0x3FF;
                }
                else
                {
                    h = (he & 0x3F8) | (h & 7);
                }
            }
            return;
        }
        int ve = MapEntry(base3, sc3, tx, ty + 1);
        if ((he & bit) != 0)
        {
            h = (he & 0x3F8) | (h & 7);
        }
        if ((ve & bit) != 0)
        {
            v = ve & 0x3FF;
        }
    }

    private static int Sign13(int v)
    {
        return (v << 19) >> 19;
    }

    private static int Clip10(int v)
    {
        return (v & 0x2000) != 0 ? (v | ~0x3FF) : (v & 0x3FF);
    }

    /// <summary>
    /// Mode 7: the 1024x1024 map of 128x128 tiles (low VRAM bytes) with 8bpp tiles (high bytes),
    /// seen through the matrix A-D around the centre X/Y after the offsets; $211A flips the
    /// screen and chooses wrap, transparent or tile 0 outside the map. EXTBG shows bits 0-6 as BG2
    /// with bit 7 as its priority.
    /// </summary>
    private void RenderMode7(int line, bool hide1, bool hide2)
    {
        Array.Clear(_layerZ[0], 0, 256);
        Array.Clear(_layerZ[1], 0, 256);
        if (hide1 && hide2)
        {
            return;
        }
        int sel = _regs[0x1A];
        int a = (short)_m7[0], b = (short)_m7[1], c = (short)_m7[2], d = (short)_m7[3];
        int cx = Sign13(_m7[4]), cy = Sign13(_m7[5]);
        int ho = Clip10(Sign13(_m7hofs) - cx), vo = Clip10(Sign13(_m7vofs) - cy);
        bool mosaic1 = (_regs[6] & 1) != 0;
        int msize = mosaic1 ? (_regs[6] >> 4) + 1 : 1;
        int y = mosaic1 ? _mosaicLine : line;
        if ((sel & 0x02) != 0)
        {
            y = 255 - y;
        }
        int psx = ((a * ho) & ~63) + ((b * vo) & ~63) + ((b * y) & ~63) + (cx << 8);
        int psy = ((c * ho) & ~63) + ((d * vo) & ~63) + ((d * y) & ~63) + (cy << 8);
        int over = sel >> 6;
        bool direct = (_regs[0x30] & 1) != 0;
        byte depth1 = kDepth[7, 0], depth2Lo = kDepth[7, 2], depth2Hi = kDepth[7, 3];

        for (int x = 0; x < 256; x++)
        {
            int sx = x - x % msize;
            if ((sel & 0x01) != 0)
            {
                sx = 255 - sx;
            }
            int vx = (psx + a * sx) >> 8;
            int vy = (psy + c * sx) >> 8;
            bool outside = ((vx | vy) & ~0x3FF) != 0;
            if (outside && over == 2)
            {
                continue;
            }
            int tile = (outside && over == 3) ? 0 : _vram[((((vy >> 3) & 127) << 7) + ((vx >> 3) & 127)) << 1];
            int p = _vram[(((tile << 6) + ((vy & 7) << 3) + (vx & 7)) << 1) + 1];
            if (!hide1 && p != 0)
            {
                _layerZ[0][x] = depth1;
                _layerCol[0][x] = direct ? DirectColor(p, 0) : CGColor(p);
            }
            if (!hide2 && (p & 0x7F) != 0)
            {
                _layerZ[1][x] = (p & 0x80) != 0 ? depth2Hi : depth2Lo;
                _layerCol[1][x] = CGColor(p & 0x7F);
            }
        }
    }

    /// <summary>
    /// Sprites of one line: the first 32 in range counted from the priority-rotation start, then
    /// at most 34 8-pixel slivers fetched from the last of those backwards. Lower-numbered
    /// sprites are drawn last, so they cover the others whatever their priority.
    /// </summary>
    private void RenderObj(int line, int depthRow)
    {
        int obsel = _regs[1];
        int sizeSel = obsel >> 5;
        int nameBase = (obsel & 7) << 14;
        int nameSel = (((obsel >> 3) & 3) + 1) << 13;
        int first = (_oamPriority & 0x8000) != 0 ? (_oamPriority >> 1) & 0x7F : 0;
        int count = 0;
        for (int i = 0; i < 128 && count < 32; i++)
        {
            int n = (first + i) & 0x7F;
            int hi = _oam[512 + (n >> 2)] >> ((n & 3) << 1);
            int w = ((hi & 2) != 0 ? kObjLargeW : kObjSmallW)[sizeSel] << 3;
            int h = ((hi & 2) != 0 ? kObjLargeH : kObjSmallH)[sizeSel] << 3;
            int x9 = _oam[n * 4] | ((hi & 1) << 8);
            if (((line - 1 - _oam[n * 4 + 1]) & 0xFF) >= h || (x9 > 256 && x9 + w - 1 < 512))
            {
                continue;
            }
            _objRange[count++] = n;
        }

        int slivers = 0;
        byte[] z = _layerZ[4];
        int[] col = _layerCol[4];
        for (int k = count - 1; k >= 0 && slivers < 34; k--)
        {
            int n = _objRange[k];
            int hi = _oam[512 + (n >> 2)] >> ((n & 3) << 1);
            int w = ((hi & 2) != 0 ? kObjLargeW : kObjSmallW)[sizeSel] << 3;
            int h = ((hi & 2) != 0 ? kObjLargeH : kObjSmallH)[sizeSel] << 3;
            int x = _oam[n * 4] | ((hi & 1) << 8);
            if (x >= 256)
            {
                x -= 512;
            }
            int attr = _oam[n * 4 + 3];
            int tileNo = _oam[n * 4 + 2];
            int row = (line - 1 - _oam[n * 4 + 1]) & 0xFF;
            int srcRow = (attr & 0x80) != 0 ? h - 1 - row : row;
            int palette = (attr >> 1) & 7;
            byte depth = kDepth[depthRow, 8 + ((attr >> 4) & 3)];
            int table = (nameBase + ((attr & 1) != 0 ? nameSel : 0)) & 0xFFFF;
            int tilesWide = w >> 3;
            for (int t = 0; t < tilesWide; t++)
            {
                int tx = x + (t << 3);
                if (tx <= -8 || tx >= 256)
                {
                    continue;
                }
                if (slivers++ >= 34)
                {
                    break;
                }
                int srcCol = (attr & 0x40) != 0 ? tilesWide - 1 - t : t;
                int charNo = ((((tileNo >> 4) + (srcRow >> 3)) & 0xF) << 4) | (((tileNo & 0xF) + srcCol) & 0xF);
                int off = ((((table + (charNo << 5)) & 0xFFFF) >> 5) << 6) + ((srcRow & 7) << 3);
                for (int px = 0; px < 8; px++)
                {
                    int sx = tx + px;
                    int p = _tiles4[off + ((attr & 0x40) != 0 ? 7 - px : px)];
                    if (p == 0 || sx < 0 || sx >= 256)
                    {
                        continue;
                    }
                    z[sx] = depth;
                    col[sx] = CGColor(128 + (palette << 4) + p);
                    _objMath[sx] = palette >= 4;
                    int[] map = _hd4[off >> 6];
                    _layerHasHd[4][sx] = map != null;
                    if (map != null)
                    {
                        HdBlock(4, sx, map, _tiles4, off & ~63, (attr & 0x40) != 0 ? 7 - px : px, srcRow & 7, (attr & 0x40) != 0, (attr & 0x80) != 0, 128 + (palette << 4));
                    }
                }
            }
        }
    }
}
