/*
 * Emulates the picture processor and the CPU-side I/O register block as a Unity component. WriteIO
 * and ReadIO route each register access to VRAM, OAM and palette port handlers, the DMA and HDMA
 * engines, the multiply/divide unit, the WRAM port and the joypad shift registers, all backed by
 * the flat _ioMemory array indexed by bus address minus 0x2000. Register writes made while the
 * screen is drawing are logged with their render line, and per-line and per-tile dirty flags are
 * raised. NewFrame snapshots the frame's starting state and sets up HDMA, UpdateHDMA advances HDMA
 * by one line per call, UpdateDMA moves general DMA one unit per call, and StartVBlank schedules
 * joypad auto-read, which UpdateJoypadTiming applies lazily against the CPU cycle count. Init must
 * run before anything else, and GetState, StoreState and SetState copy only the PPUParams fields.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Holds all register and memory state; masterExecutor must be assigned before any register access,
/// because line numbers, cycle counts, bus reads and interrupt control all go through it.
/// </summary>
public class SNESPPU : MonoBehaviour {
	/// <summary>
	/// One logged register write made outside vertical blank: the render line from GetRenderLineNo,
	/// the full bus address and the byte written, filled in by WriteIO.
	/// </summary>
	public struct PPULineChange
	{
		public int lineNo;
		public uint address;
		public byte val;
	}

	/// <summary>
	/// One logged palette-word write from Write2122: colour index, both bytes, and the line from
	/// GetLineNo; only lines from 0 up to GetNumLines are recorded.
	/// </summary>
	public struct CGLineChange
	{
		public int lineNo;
		public byte colNo;
		public byte colorLo;
		public byte colorHi;
	}

	/// <summary>
	/// Serializable register state copied by GetState, StoreState and SetState; the memory arrays
	/// and dirty flags live outside it, so those three methods don't carry them.
	/// </summary>
	[Serializable]
	public class PPUParams
	{
		/// <summary>
		/// 15-bit colour built by writes to 0x2132, with five-bit fields at bits 0-4, 5-9 and
		/// 10-14.
		/// </summary>
		public uint _fixedColor;
		/// <summary>
		/// VRAM read prefetch: Read2139 returns the low byte and Read213A the high byte, and each
		/// refills its half from VRAM after the read when VRAM is accessible.
		/// </summary>
		public uint _vramReadLatch;
		/// <summary>
		/// Bits 8-15 hold the palette index, bits 0-7 the held low byte, and bit 16 toggles between
		/// the first and second access of a colour word.
		/// </summary>
		public uint _cgLatch;
		/// <summary>
		/// Bits 0-10 hold the OAM byte address, bits 16-23 a held byte for paired writes, and bit
		/// 31 is set while a pair is half-written.
		/// </summary>
		public uint _oamLatch;

		/// <summary>
		/// Bitmask of DMA channels still transferring; WriteDMA sets bits and TransferDMA clears
		/// each one when its count runs out.
		/// </summary>
		public uint _dmaActive;
		/// <summary>
		/// Bitmask of HDMA channels that will send data on the next UpdateHDMA call.
		/// </summary>
		public int _doTransferHDMA;
		/// <summary>
		/// Bitmask of HDMA channels that read a zero line counter; they are skipped until the next
		/// StartHDMA.
		/// </summary>
		public int _terminatedHDMA;
		/// <summary>
		/// Scroll values as built by HScrollOffset and VScrollOffset; they are not masked, so they
		/// can hold up to 16 bits.
		/// </summary>
		public int _scroll1X, _scroll1Y;
		public int _scroll2X, _scroll2Y;
		public int _scroll3X, _scroll3Y;
		public int _scroll4X, _scroll4Y;

		/// <summary>
		/// Mode 7 registers, each a 16-bit value built from two successive byte writes by the
		/// SetMode7 methods.
		/// </summary>
		public int _m7A;
		public int _m7B;
		public int _m7C;
		public int _m7D;
		public int _m7X;
		public int _m7Y;

		/// <summary>
		/// Bit 0 is set when a 0x2137 read latches the counters; bits 1 and 2 choose the low or
		/// high byte for the next 0x213C and 0x213D reads; a 0x213F read clears all bits.
		/// </summary>
		public int _counter_values;
		/// <summary>
		/// Pixel and line number captured by reading 0x2137.
		/// </summary>
		public int _ophct;
		public int _opvct;
		/// <summary>
		/// Copied from the OAM address register pair at NewFrame and exposed through
		/// GetOAMPriority.
		/// </summary>
		public int _oamPriority;
		/// <summary>
		/// 17-bit WRAM port address, wrapping at 0x1FFFF after each 0x2180 access.
		/// </summary>
		public int _wramAddress;
		/// <summary>
		/// Copy of the auto-read enable bit taken at StartVBlank; UpdateJoypadTiming shifts bits
		/// only while it is true.
		/// </summary>
		public bool _joypadAutoreadActive;

		/// <summary>
		/// Latch of the previous scroll-register byte, shared by every layer and used by both
		/// HScrollOffset and VScrollOffset.
		/// </summary>
		public byte _bgofs_latch;
		/// <summary>
		/// Previous horizontal scroll byte, which supplies the low three bits of the next
		/// horizontal value.
		/// </summary>
		public byte _bghofs_latch;
		/// <summary>
		/// CPU cycle at which joypad auto-read starts, or -1 when none is scheduled.
		/// </summary>
		public long _autoJoyStartTime;
		/// <summary>
		/// Bits already shifted into the auto-read registers this round (0 to 16), or -1 before
		/// this round's registers have been cleared.
		/// </summary>
		public int _autoJoyBitsShifted;
		/// <summary>
		/// Last level written to the strobe bit of 0x4016; while it is true, each
		/// UpdateJoypadTiming call reloads the shift registers.
		/// </summary>
		public bool _oldJoyStrb;
	}


	public MasterExecutor masterExecutor;

	/// <summary>
	/// 64 KB of video RAM addressed by byte; GetAddress returns word addresses, which callers
	/// double.
	/// </summary>
	private byte[] _ppuMemory;
	/// <summary>
	/// Register file for bus 0x2000-0x5FFF: every index is the bus address minus 0x2000, so 0x2100
	/// is at 0x100 and 0x4300 is at 0x2300.
	/// </summary>
	private byte[] _ioMemory;
	/// <summary>
	/// Palette memory: 256 colours of two bytes each, low byte first.
	/// </summary>
	private byte[] _cgMemory;
	/// <summary>
	/// Sprite attribute memory: a 512-byte main table, plus 32 bytes addressed from 512 upward.
	/// </summary>
	private byte[] _oamMemory;
	/// <summary>
	/// Copies taken by NewFrame, exposed by GetCGMemoryStartFrame and GetStartFrameOAMMemory.
	/// </summary>
	private byte[] _cgMemoryStartFrame;
	private byte[] _oamMemoryStartFrame;

	/// <summary>
	/// Current buttons for five players, packed by UpdateInput with B at bit 15 down to RB at bit
	/// 4.
	/// </summary>
	private uint[] controller = new uint[5];

	/// <summary>
	/// Per-player serial shift registers: the 16 button bits sit in bits 32-47 above 32 one-bits,
	/// and each read takes bit 47 and then shifts left, filling with 1, so every read after the
	/// 16th returns 1.
	/// </summary>
	private ulong[] readControllerValue = new ulong [5];
	/// <summary>
	/// Manual port reads since the last reload; reads 17 to 32 feed the rumble sample arrays.
	/// </summary>
	private int[] readControllerIndex = new int[5];

	/// <summary>
	/// Output-port bit sampled on each of the 16 manual reads after the button bits, for ports 0
	/// and 1, and checked on the 32nd read for a rumble command.
	/// </summary>
	private byte[] rumbleValuesp0 = new byte[16];
	private byte[] rumbleValuesp1 = new byte[16];

	/// <summary>
	/// Channel being processed by TransferDMA, or -1 outside it.
	/// </summary>
	public int activeDMAChannel = -1;

	/// <summary>
	/// Null until Init runs; most methods dereference it.
	/// </summary>
	private PPUParams ppuData;
	/// <summary>
	/// Register offsets into _ioMemory, each equal to the bus address minus 0x2000, so
	/// kNmiIrqJoyEnable refers to bus 0x4200.
	/// </summary>
	const int kScreenDisplay = 0x100;
	const int kOAMSize = 0x100;
	const int kBGMode = 0x105;
	const int kMosaic = 0x106;
	const int kVRAMAddrBG1 = 0x107;
	const int kVRAMAddrBG2 = 0x108;
	const int kVRAMAddrBG3 = 0x109;
	const int kVRAMAddrBG4 = 0x10A;
	const int kVRAMCHRAddrBG12 = 0x10B;
	const int kVRAMCHRAddrBG34 = 0x10C;
	const int kBG1HScroll = 0x10D;
	const int kBG1VScroll = 0x10E;
	const int kBG2HScroll = 0x10F;
	const int kBG2VScroll = 0x110;
	const int kBG3HScroll = 0x111;
	const int kBG3VScroll = 0x112;
	const int kBG4HScroll = 0x113;
	const int kBG4VScroll = 0x114;
	const int kM7Select = 0x11A;
	const int kM7A = 0x11B;
	const int kM7B = 0x11C;
	const int kM7C = 0x11D;
	const int kM7D = 0x11E;
	const int kM7X = 0x11F;
	const int kM7Y = 0x120;
	const int kW12SEL = 0x123;
	const int kW34SEL = 0x124;
	const int kWOBJSEL = 0x125;
	const int kW1LP = 0x126;
	const int kW1RP = 0x127;
	const int kW2LP = 0x128;
	const int kW2RP = 0x129;
	const int kWBGMASKLOG = 0x12A;
	const int kWOBJMASKLOG = 0x12B;
	const int kMainScreenTurnOn = 0x12C;
	const int kSubScreenTurnOn = 0x12D;
	const int kMainScreenWindow = 0x12E;
	const int kSubScreenWindow = 0x12F;
	const int kCGWSel = 0x130;
	const int CGADSUB = 0x131;
	const int SETINI = 0x133;
	const int COLDATA = 0x132;
	const int kPPUIncrMode = 0x115;
	const int kPPUAddress = 0x116;
	const int kNmiIrqJoyEnable = 0x2200;
	const int kCGAddress = 0x121;
	const int kCGData = 0x122;
	const int kOAMDataRead = 0x138;
	const int kVRAMDataRead = 0x139;
	const int kOPHCT = 0x13C;
	const int kOPVCT = 0x13D;

	/// <summary>
	/// Refreshed from game settings at each NewFrame; when true, VRAM can be read and written at
	/// any time instead of only during forced blank or vertical blank.
	/// </summary>
	private bool inaccurateMode = false;

	/// <summary>
	/// Turns on HDMA logging; Update clears it every Unity frame.
	/// </summary>
	private bool debugHDMA = false;


	/// <summary>
	/// Scroll, Mode 7, fixed colour and scroll-latch values captured by NewFrame before any of the
	/// frame's writes, so the frame's starting values stay available while _ppuLineChanges records
	/// later writes.
	/// </summary>
	public int _startScrollXBG1 { get; set; }
	public int _startScrollYBG1 { get; set; }

	public int _startScrollXBG2 { get; set; }
	public int _startScrollYBG2 { get; set; }

	public int _startScrollXBG3 { get; set; }
	public int _startScrollYBG3 { get; set; }

	public int _startScrollXBG4 { get; set; }
	public int _startScrollYBG4 { get; set; }

	public int _startM7A { get; set; }
	public int _startM7B { get; set; }
	public int _startM7C { get; set; }
	public int _startM7D { get; set; }
	public int _startM7X { get; set; }
	public int _startM7Y { get; set; }

	public uint _startFixedColor { get; set; }

	public byte _startbgofs_latch { get; set; }
	public byte _startbghofs_latch { get; set; }

	/// <summary>
	/// Count of valid entries in _ppuLineChanges and _cgLineChanges; both are reset to 0 at
	/// NewFrame.
	/// </summary>
	public int _curPPUChangeIdx { get; set; }
	public int _cgChangeIdx { get; set; }
	/// <summary>
	/// Fixed-size logs of this frame's register writes (8192 entries) and palette writes (4096
	/// entries); writes past the end are not recorded.
	/// </summary>
	public PPULineChange[] _ppuLineChanges { get; set; }
	public CGLineChange[] _cgLineChanges { get; set; }


	/// <summary>
	/// Copy of the 64 register bytes for bus 0x2100-0x213F, taken at NewFrame.
	/// </summary>
	public byte[] _ppuStartFrame { get; set; }



	/// <summary>
	/// VRAM change flags indexed by byte offset divided by 16, 32 and 64, one flag per 2bpp, 4bpp
	/// or 8bpp tile; they are raised only by VRAM writes that change a byte.
	/// </summary>
	public byte[] _dirty2bpp { get; set; }
	public byte[] _dirty4bpp { get; set; }
	public byte[] _dirty8bpp { get; set; }
	/// <summary>
	/// Palette change flags: one per 4-colour group, one per 16-colour group, and single flags for
	/// the whole palette as used by 8bpp and Mode 7.
	/// </summary>
	public byte[] _dirtycg2bpp { get; set; }
	public byte[] _dirtycg4bpp { get; set; }
	public byte _dirtycg8bpp { get; set; }
	public byte _dirtycgmode7 { get; set; }
	public bool[] _dirtyBG0 { get; set; }
	public bool[] _dirtyBG1 { get; set; }
	public bool[] _dirtyBG2 { get; set; }
	public bool[] _dirtyBG3 { get; set; }
	public bool[] _dirtyObj { get; set; }
	/// <summary>
	/// Flags for the first 256 Mode 7 tiles, raised by changes to odd VRAM bytes in the lower 32
	/// KB.
	/// </summary>
	public int[] _dirtyMode7Tiles { get; set; }
	/// <summary>
	/// Set by writes to 0x4200 and 0x4207-0x420A.
	/// </summary>
	public bool irqNMIChanged { get; set; }

	/// <summary>
	/// ppuData must exist before ResetPPU, because ResetPPU ends in SetDirty, which writes the
	/// joypad timing fields.
	/// </summary>
	public void Init ()
	{
		ppuData = new PPUParams ();
		ppuData._autoJoyStartTime = -1;
		ppuData._autoJoyBitsShifted = -1;
		ResetPPU ();
	}

	/// <summary>
	/// Returns a new PPUParams holding every field of the live state, so later emulation does not
	/// change the returned copy.
	/// </summary>
	public PPUParams GetState ()
	{
		PPUParams copy = new PPUParams ();
		copy._fixedColor = ppuData._fixedColor;
		copy._vramReadLatch = ppuData._vramReadLatch;
		copy._cgLatch = ppuData._cgLatch;
		copy._oamLatch = ppuData._oamLatch;

		copy._dmaActive = ppuData._dmaActive;
		copy._doTransferHDMA = ppuData._doTransferHDMA;
		copy._terminatedHDMA = ppuData._terminatedHDMA;

		copy._scroll1X = ppuData._scroll1X;
		copy._scroll1Y = ppuData._scroll1Y;
		copy._scroll2X = ppuData._scroll2X;
		copy._scroll2Y = ppuData._scroll2Y;
		copy._scroll3X = ppuData._scroll3X;
		copy._scroll3Y = ppuData._scroll3Y;
		copy._scroll4X = ppuData._scroll4X;
		copy._scroll4Y = ppuData._scroll4Y;

		copy._bghofs_latch = ppuData._bghofs_latch;
		copy._bgofs_latch = ppuData._bgofs_latch;

		copy._m7A = ppuData._m7A;
		copy._m7B = ppuData._m7B;
		copy._m7C = ppuData._m7C;
		copy._m7D = ppuData._m7D;
		copy._m7X = ppuData._m7X;
		copy._m7Y = ppuData._m7Y;

		copy._counter_values = ppuData._counter_values;

		copy._ophct = ppuData._ophct;
		copy._opvct = ppuData._opvct;

		copy._oamPriority = ppuData._oamPriority;
		copy._wramAddress = ppuData._wramAddress;
		copy._joypadAutoreadActive = ppuData._joypadAutoreadActive;

		copy._autoJoyStartTime = ppuData._autoJoyStartTime;
		copy._autoJoyBitsShifted = ppuData._autoJoyBitsShifted;
		copy._oldJoyStrb = ppuData._oldJoyStrb;

		return copy;
	}

	/// <summary>
	/// Copies the same field set as GetState into a caller-supplied object, with no allocation; the
	/// parameter hides the field, so this.ppuData is the source.
	/// </summary>
	public void StoreState (PPUParams ppuData)
	{
		ppuData._fixedColor = this.ppuData._fixedColor;
		ppuData._vramReadLatch = this.ppuData._vramReadLatch;
		ppuData._cgLatch = this.ppuData._cgLatch;
		ppuData._oamLatch = this.ppuData._oamLatch;

		ppuData._dmaActive = this.ppuData._dmaActive;
		ppuData._doTransferHDMA = this.ppuData._doTransferHDMA;
		ppuData._terminatedHDMA = this.ppuData._terminatedHDMA;

		ppuData._scroll1X = this.ppuData._scroll1X;
		ppuData._scroll1Y = this.ppuData._scroll1Y;
		ppuData._scroll2X = this.ppuData._scroll2X;
		ppuData._scroll2Y = this.ppuData._scroll2Y;
		ppuData._scroll3X = this.ppuData._scroll3X;
		ppuData._scroll3Y = this.ppuData._scroll3Y;
		ppuData._scroll4X = this.ppuData._scroll4X;
		ppuData._scroll4Y = this.ppuData._scroll4Y;

		ppuData._bghofs_latch = this.ppuData._bghofs_latch;
		ppuData._bgofs_latch = this.ppuData._bgofs_latch;

		ppuData._m7A = this.ppuData._m7A;
		ppuData._m7B = this.ppuData._m7B;
		ppuData._m7C = this.ppuData._m7C;
		ppuData._m7D = this.ppuData._m7D;
		ppuData._m7X = this.ppuData._m7X;
		ppuData._m7Y = this.ppuData._m7Y;

		ppuData._counter_values = this.ppuData._counter_values;

		ppuData._ophct = this.ppuData._ophct;
		ppuData._opvct = this.ppuData._opvct;


		ppuData._oamPriority = this.ppuData._oamPriority;
		ppuData._wramAddress = this.ppuData._wramAddress;
		ppuData._joypadAutoreadActive = this.ppuData._joypadAutoreadActive;

		ppuData._autoJoyStartTime = this.ppuData._autoJoyStartTime;
		ppuData._autoJoyBitsShifted = this.ppuData._autoJoyBitsShifted;
		ppuData._oldJoyStrb = this.ppuData._oldJoyStrb;
	}

	/// <summary>
	/// Copies every PPUParams field from the argument into the live state; the argument object is
	/// not kept, and the memory arrays are left as they are.
	/// </summary>
	public void SetState (PPUParams ppuData)
	{
		this.ppuData._fixedColor = ppuData._fixedColor;
		this.ppuData._vramReadLatch = ppuData._vramReadLatch;
		this.ppuData._cgLatch = ppuData._cgLatch;
		this.ppuData._oamLatch = ppuData._oamLatch;

		this.ppuData._dmaActive = ppuData._dmaActive;
		this.ppuData._doTransferHDMA = ppuData._doTransferHDMA;
		this.ppuData._terminatedHDMA = ppuData._terminatedHDMA;

		this.ppuData._scroll1X = ppuData._scroll1X;
		this.ppuData._scroll1Y = ppuData._scroll1Y;
		this.ppuData._scroll2X = ppuData._scroll2X;
		this.ppuData._scroll2Y = ppuData._scroll2Y;
		this.ppuData._scroll3X = ppuData._scroll3X;
		this.ppuData._scroll3Y = ppuData._scroll3Y;
		this.ppuData._scroll4X = ppuData._scroll4X;
		this.ppuData._scroll4Y = ppuData._scroll4Y;

		this.ppuData._bghofs_latch = ppuData._bghofs_latch;
		this.ppuData._bgofs_latch = ppuData._bgofs_latch;

		this.ppuData._m7A = ppuData._m7A;
		this.ppuData._m7B = ppuData._m7B;
		this.ppuData._m7C = ppuData._m7C;
		this.ppuData._m7D = ppuData._m7D;
		this.ppuData._m7X = ppuData._m7X;
		this.ppuData._m7Y = ppuData._m7Y;

		this.ppuData._counter_values = ppuData._counter_values;

		this.ppuData._ophct = ppuData._ophct;
		this.ppuData._opvct = ppuData._opvct;

		this.ppuData._oamPriority = ppuData._oamPriority;
		this.ppuData._wramAddress = ppuData._wramAddress;
		this.ppuData._joypadAutoreadActive = ppuData._joypadAutoreadActive;

		this.ppuData._autoJoyStartTime = ppuData._autoJoyStartTime;
		this.ppuData._autoJoyBitsShifted = ppuData._autoJoyBitsShifted;
		this.ppuData._oldJoyStrb = ppuData._oldJoyStrb;
	}

	/// <summary>
	/// Allocates fresh memories and logs, which zeroes every register, then presets a few register
	/// bytes and every DMA channel register to 0xFF before marking everything dirty.
	/// </summary>
	public void ResetPPU ()
	{
		_ppuMemory = new byte[65536];
		_ioMemory = new byte[16384];
		_cgMemory = new byte[512];
		_oamMemory = new byte[544];
		_cgMemoryStartFrame = new byte[512];
		_oamMemoryStartFrame = new byte[544];
		_curPPUChangeIdx = 0;
		_cgChangeIdx = 0;
		_ppuLineChanges = new PPULineChange[8192];
		_cgLineChanges = new CGLineChange[4096];

		_ppuStartFrame = new byte[64];

		// Presets bus 0x4202, 0x4204/0x4205 and the IRQ position pairs 0x4207-0x420A; GetIrqHValue
		// and GetIrqVValue mask to 9 bits, so both start at 0x1FF.
		_ioMemory[0x2208] = 0x01;
		_ioMemory[0x2207] = 0xFF;
		_ioMemory[0x220A] = 0x01;
		_ioMemory[0x2209] = 0xFF;
		_ioMemory[0x2202] = 0xFF;
		_ioMemory[0x2204] = 0xFF;
		_ioMemory[0x2205] = 0xFF;
		// Fills bus 0x4300-0x43FF, the register blocks of all eight channels.
		for( int i = 0; i < 256; i++ )
		{
			_ioMemory[ 0x4300 + i - 0x2000 ] = 0xFF;
		}

		ResetDirty();
	}

	/// <summary>
	/// Reallocates every dirty array, then marks everything dirty through SetDirty.
	/// </summary>
	public void ResetDirty ()
	{
		_dirty2bpp = new byte[8192];
		_dirty4bpp = new byte[4096];
		_dirty8bpp = new byte[2048];
		_dirtycg2bpp = new byte[64];
		_dirtycg4bpp = new byte[16];

		_dirtyBG0 = new bool[256];
		_dirtyBG1 = new bool[256];
		_dirtyBG2 = new bool[256];
		_dirtyBG3 = new bool[256];
		_dirtyObj = new bool[256];

		_dirtyMode7Tiles = new int[256];

		SetDirty();
	}

	/// <summary>
	/// Marks every tile, palette group, line and Mode 7 tile as changed, and also cancels any
	/// scheduled joypad auto-read.
	/// </summary>
	public void SetDirty ()
	{
		Array.Fill<byte>(_dirty2bpp, 1, 0, _dirty2bpp.Length);
		Array.Fill<byte>(_dirty4bpp, 1, 0, _dirty4bpp.Length);
		Array.Fill<byte>(_dirty8bpp, 1, 0, _dirty8bpp.Length);
		Array.Fill<byte>(_dirtycg2bpp, 1, 0, _dirtycg2bpp.Length);
		Array.Fill<byte>(_dirtycg4bpp, 1, 0, _dirtycg4bpp.Length);

		Array.Fill<bool>(_dirtyBG0, true, 0, _dirtyBG0.Length);
		Array.Fill<bool>(_dirtyBG1, true, 0, _dirtyBG1.Length);
		Array.Fill<bool>(_dirtyBG2, true, 0, _dirtyBG2.Length);
		Array.Fill<bool>(_dirtyBG3, true, 0, _dirtyBG3.Length);
		Array.Fill<bool>(_dirtyObj, true, 0, _dirtyObj.Length);

		Array.Fill<int>(_dirtyMode7Tiles, 1, 0, _dirtyMode7Tiles.Length);

		_dirtycg8bpp = 1;
		_dirtycgmode7 = 1;

		ppuData._autoJoyStartTime = -1;
		ppuData._autoJoyBitsShifted = -1;
	}

	/// <summary>
	/// These accessors return the live arrays, not copies, so a caller that writes into them
	/// changes emulator state.
	/// </summary>
	public byte[] GetIORegisters ()
	{
		return _ioMemory;
	}

	public byte[] GetPPUMemory ()
	{
		return _ppuMemory;
	}

	public byte[] GetCGMemory ()
	{
		return _cgMemory;
	}

	public byte[] GetCGMemoryStartFrame ()
	{
		return _cgMemoryStartFrame;
	}

	public byte[] GetOAMMemory ()
	{
		return _oamMemory;
	}

	public byte[] GetStartFrameOAMMemory ()
	{
		return _oamMemoryStartFrame;
	}

	public int GetOAMPriority ()
	{
		return ppuData._oamPriority;
	}

	/// <summary>
	/// Bit 0 of the stored bus 0x420D byte.
	/// </summary>
	public bool IsFastMemorySpeed ()
	{
		return (_ioMemory[0x220D] & 0x01) != 0;
	}

	/// <summary>
	/// Bits 0 and 2 of the byte stored for 0x2133.
	/// </summary>
	public bool IsInterlace ()
	{
		return (_ioMemory[SETINI] & 0x01) != 0;
	}

	public bool IsOverscan ()
	{
		return (_ioMemory[SETINI] & 0x04) != 0;
	}

	/// <summary>
	/// Writes layer addresses and hex dumps of all four memories to dump_ppu.txt in the working
	/// directory, replacing any earlier dump. The tilemap base is (register &amp; 0xFC) &lt;&lt; 9
	/// and the character base is the four-bit field &lt;&lt; 13; a BG1 tilemap register of 0x24
	/// prints 004800.
	/// </summary>
	public void DumpPPUData ()
	{
		StreamWriter writer = File.CreateText( "dump_ppu.txt" );
		writer.WriteLine( "BG1: Tilemap ADDR: " + (( _ioMemory[kVRAMAddrBG1] & 0xFC ) << 9).ToString("X6") + " CHR:" + ( ( _ioMemory[kVRAMCHRAddrBG12] & 0x0F ) << 13 ).ToString("X6") );
		writer.WriteLine( "BG2: Tilemap ADDR: " + (( _ioMemory[kVRAMAddrBG2] & 0xFC ) << 9).ToString("X6") + " CHR:" + ( ((_ioMemory[kVRAMCHRAddrBG12] & 0xF0 ) >> 4) << 13 ).ToString("X6") );
		writer.WriteLine( "BG3: Tilemap ADDR: " + (( _ioMemory[kVRAMAddrBG3] & 0xFC ) << 9).ToString("X6") + " CHR:" + ( ( _ioMemory[kVRAMCHRAddrBG34] & 0x0F ) << 13 ).ToString("X6") );
		writer.WriteLine( "BG4: Tilemap ADDR: " + (( _ioMemory[kVRAMAddrBG4] & 0xFC ) << 9).ToString("X6") + " CHR:" + ( ((_ioMemory[kVRAMCHRAddrBG34] & 0xF0 ) >> 4) << 13 ).ToString("X6") );
		writer.WriteLine();
		writer.WriteLine( "CG Memory:" );
		DumpData( writer, _cgMemory );
		writer.WriteLine();
		writer.WriteLine( "OAM Memory:" );
		DumpData( writer, _oamMemory );
		writer.WriteLine();
		writer.WriteLine( "PPU Memory:" );
		DumpData( writer, _ppuMemory );
		writer.WriteLine();
		writer.WriteLine( "IO Data:" );
		DumpData( writer, _ioMemory );

		writer.Close();
		UnityEngine.Debug.Log( "DUMPED PPU DATA" );
	}

	/// <summary>
	/// Prints 16 bytes per row after a four-digit hex offset; the array length must be a multiple
	/// of 16, which holds for 512, 544, 16384 and 65536.
	/// </summary>
	private void DumpData( StreamWriter writer, byte[] data )
	{
		for( int i = 0; i < data.Length; i += 16 )
		{
			writer.Write( i.ToString( "X4" ) + " " );
			for( int j = 0; j < 16; j++ )
			{
				writer.Write( data[i + j].ToString( "X2" ) + " " );
			}
			writer.WriteLine();
		}
	}

	/// <summary>
	/// Polls ZInputSystem for players 1-5 (indices 0-4) and packs each player into a 16-bit word;
	/// with only B and A pressed the word is 0x8080.
	/// </summary>
	public void UpdateInput ()
	{
		ZInputSystem inputSource = ZInputSystem.Instance;

		for( int playerIdx = 0; playerIdx < 5; playerIdx++ )
		{
			controller[playerIdx] = 0; 
			int pressVal = inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.B ) ? 0x8000 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.Y ) ? 0x4000 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.SL ) ? 0x2000 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.ST ) ? 0x1000 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.U ) ? 0x0800 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.D ) ? 0x0400 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.L ) ? 0x0200 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.R ) ? 0x0100 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.A ) ? 0x0080 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.X ) ? 0x0040 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.LB ) ? 0x0020 : 0x00;
			pressVal |= inputSource.ButtonPressed( playerIdx + 1, ZInputSystem.GameInput.RB ) ? 0x0010 : 0x00;
			controller[playerIdx] = (uint)pressVal;
		}
	}

	/// <summary>
	/// True for 4352 cycles (17 steps of 256) from the scheduled start; the timing update runs
	/// first so the state is current.
	/// </summary>
	public bool JoypadAutoreadInProgress ()
	{
		UpdateJoypadTiming();
		if( ppuData._autoJoyStartTime == -1 )
		{
			return false;
		}
		else
		{
			long cycle = masterExecutor.CPUCore65c816.GetTotalCycles() - ppuData._autoJoyStartTime;
			return cycle >= 0L && cycle < 4352L;
		}
	}

	/// <summary>
	/// Brings joypad state up to the current CPU cycle. Callers run it before any joypad read or
	/// strobe change, so bit shifting happens lazily on access instead of every cycle.
	/// </summary>
	public void UpdateJoypadTiming ()
	{
		if( ppuData._oldJoyStrb )
		{
			//if strobe is high, reset controller reading locations
			for( int idx = 0; idx < 5; idx++ )
			{
				// Runs on every timing update while the strobe stays high, and also zeroes the
				// read counters used for rumble sampling.
				readControllerValue[idx] = (ulong)controller[idx] << 32 | 0xFFFFFFFF;
				readControllerIndex[idx] = 0;
			}
		}

		// Auto-read advances only when it was enabled at StartVBlank and a start time is set.
		if( ppuData._joypadAutoreadActive && ppuData._autoJoyStartTime != -1 )
		{
			long cycle = masterExecutor.CPUCore65c816.GetTotalCycles();

			if( cycle >= ppuData._autoJoyStartTime )
			{
				// First call at or after the start time: clears the four 16-bit result registers
				// (bus 0x4218-0x421F) and reloads every shift register.
				if( ppuData._autoJoyBitsShifted < 0 )
				{
					ppuData._autoJoyBitsShifted = 0;

					for( int i = 0x4218; i <= 0x421F; i++ )
					{
						_ioMemory[i - 0x2000] = 0;
					}

					for( int idx = 0; idx < 5; idx++ )
					{
						readControllerValue[idx] = (ulong)controller[idx] << 32 | 0xFFFFFFFF;
						readControllerIndex[idx] = 0;
					}
				}

				// One bit is due per 256 cycles, the first after 256: a counter of 300 gives 1
				// bit, 512 gives 2, and anything from 4096 on is held at 16.
				long counter = cycle - ppuData._autoJoyStartTime;
				//For controllers, transfer 1 bit at a time
				int clockBitsPlayer12;
				if( counter < 256 )
				{
					clockBitsPlayer12 = 0;
				}
				else
				{
					clockBitsPlayer12 = (int)( ( counter - 256 ) / 256 ) + 1;
				}

				if( clockBitsPlayer12 > 16 )
				{
					clockBitsPlayer12 = 16;
				}

				// Catches up every bit due since the last call. Each step moves bit 47 of players
				// 0-3 into bit 0 of that player's result word and shifts the word left, so after
				// 16 steps the first button read sits at bit 15.
				while( ppuData._autoJoyBitsShifted < clockBitsPlayer12 )
				{
					for( int i = 0; i < 4; i++ )
					{
						byte val;
						if( ( readControllerValue[i] & 0x800000000000 ) != 0 )
						{
							val = 1;
						}
						else
						{
							val = 0;
						}
						readControllerValue[i] = ( readControllerValue[i] << 1 ) | 1;

						int addrLo = 0x4218 + ( i * 2 ) - 0x2000;
						ushort tmp = (ushort)( _ioMemory[addrLo] | _ioMemory[addrLo + 1] << 8 );
						tmp = (ushort)( ( tmp << 1 ) | val );
						_ioMemory[addrLo] = (byte)( tmp & 0xFF );
						_ioMemory[addrLo + 1] = (byte)( tmp >> 8 );
					}
					ppuData._autoJoyBitsShifted++;
				}
			}
		}
	}

	/// <summary>
	/// Reloads the OAM address unless forced blank is on, captures the auto-read enable, and
	/// schedules the auto-read start.
	/// </summary>
	public void StartVBlank ()
	{
		if( ( _ioMemory[kScreenDisplay] & 0x80 ) == 0 )
		{
			// 9-bit word address from the stored OAM address bytes, doubled into a byte address as
			// in OAMAddrWrite.
			int addr = ( _ioMemory[0x103] << 8 | _ioMemory[0x102] ) & 0x01FF;
			ppuData._oamLatch = (uint)( addr << 1 );
		}

		ppuData._joypadAutoreadActive = ( _ioMemory[kNmiIrqJoyEnable] & 0x01 ) != 0;
		// -1 makes the first UpdateJoypadTiming call at or after the start time clear the result
		// registers.
		ppuData._autoJoyBitsShifted = -1;

		// The start is the first cycle of the form 252 + 256k at or after now + 130; cycle 1000
		// gives (1000-252+255)/256 = 3, so the start is 1020, and any value below 252 gives a
		// start of 252.
		long cycle = masterExecutor.CPUCore65c816.GetTotalCycles() + 130;
		long counter = ( cycle - 252 + 255 ) / 256;
		if( cycle < 252 )
		{
			counter = 0;
		}
		ppuData._autoJoyStartTime = counter * 256 + 252;

		UpdateJoypadTiming();
	}


	/// <summary>
	/// Starts a frame: empties both change logs, snapshots registers, scroll, Mode 7, fixed colour,
	/// OAM and palette as the frame's starting state, clears the line-dirty flags, then sets up
	/// HDMA and charges its cost to cycles.
	/// </summary>
	public void NewFrame (ref int cycles)
	{
		_curPPUChangeIdx = 0;
		_cgChangeIdx = 0;

		// Copies bus 0x2100-0x213F into _ppuStartFrame.
		for( int i = 256; i < 320; i++ )
		{
			_ppuStartFrame[( i - 256 )] = _ioMemory[i];
		}

		Array.Fill<bool>(_dirtyBG0, false, 0, 240);
		Array.Fill<bool>(_dirtyBG1, false, 0, 240);
		Array.Fill<bool>(_dirtyBG2, false, 0, 240);
		Array.Fill<bool>(_dirtyBG3, false, 0, 240);
		Array.Fill<bool>(_dirtyObj, false, 0, 240);

		_startM7A = ppuData._m7A;
		_startM7B = ppuData._m7B;
		_startM7C = ppuData._m7C;
		_startM7D = ppuData._m7D;
		_startM7X = ppuData._m7X;
		_startM7Y = ppuData._m7Y;

		_startFixedColor = ppuData._fixedColor;

		_startScrollXBG1 = ppuData._scroll1X;
		_startScrollYBG1 = ppuData._scroll1Y;

		_startScrollXBG2 = ppuData._scroll2X;
		_startScrollYBG2 = ppuData._scroll2Y;

		_startScrollXBG3 = ppuData._scroll3X;
		_startScrollYBG3 = ppuData._scroll3Y;

		_startScrollXBG4 = ppuData._scroll4X;
		_startScrollYBG4 = ppuData._scroll4Y;

		_startbgofs_latch = ppuData._bgofs_latch;
		_startbghofs_latch = ppuData._bghofs_latch;

		// The full 16-bit register pair is stored here, without masking to 9 bits.
		int oamPriority = _ioMemory[0x0103] << 8 | _ioMemory[0x0102];
		ppuData._oamPriority = oamPriority;

		Array.Copy(_oamMemory, _oamMemoryStartFrame, 544);
		Array.Copy(_cgMemory, _cgMemoryStartFrame, 512);

		StartHDMA( ref cycles );

		// The setting is read again every frame, so a change takes effect from the next frame.
		inaccurateMode = MainMenuManager.Instance.GetGameSettings( "" ).inaccurateEmuMode;
	}

	/// <summary>
	/// After both bytes are shifted right by shiftRight, each changed bit 0-3 marks background 0-3
	/// dirty on lineNo, and a changed bit 4 marks sprites when includeSprite is set; 0x2105 passes
	/// 4, so its bits 4-7 map to backgrounds 0-3.
	/// </summary>
	private void CheckBitsDirtyBG( byte prevVal, byte val, int shiftRight, int lineNo, bool includeSprite = false )
	{
		val = ( byte )( val >> shiftRight );
		prevVal = ( byte )( prevVal >> shiftRight );
		if( ( ( prevVal ^ val ) & 0x01 ) != 0 )
		{
			_dirtyBG0[lineNo] = true;
		}
		if( ( ( prevVal ^ val ) & 0x02 ) != 0 )
		{
			_dirtyBG1[lineNo] = true;
		}
		if( ( ( prevVal ^ val ) & 0x04 ) != 0 )
		{
			_dirtyBG2[lineNo] = true;
		}
		if( ( ( prevVal ^ val ) & 0x08 ) != 0 )
		{
			_dirtyBG3[lineNo] = true;
		}
		if( includeSprite && ( ( prevVal ^ val ) & 0x10 ) != 0 )
		{
			_dirtyObj[lineNo] = true;
		}
	}

	/// <summary>
	/// Handles one CPU or DMA write in order: trace, MSU-1 redirect, mid-frame logging, dirty
	/// marking, storing the byte, then per-register side effects. Dirty checks compare against the
	/// old stored byte, so they must run before the store.
	/// </summary>
	public void WriteIO (uint addr, byte val)
	{
		// Traces the PPU registers, 0x4200-0x421F, and any address with all the 0x4300 bits set.
		if( masterExecutor.enablePPUTrace && ( ( addr >= 0x2100 && addr <= 0x213F ) ||
			( addr >= 0x4200 && addr <= 0x421F ) || ( addr & 0x4300 ) == 0x4300 ) )
		{
			PPUTracer.Instance.LogEvent( ( ushort )addr, val, true );
		}

		// With an MSU-1 cartridge, 0x2000-0x20FF goes to the MSU-1 and is neither stored nor
		// logged.
		if( addr >= 0x2000 && addr <= 0x20FF && RomLoader.Instance.romInfo.IsMSU1 )
		{
			masterExecutor.msu1.SetMSU1Reg( addr, val );
			return;
		}
		else if( !masterExecutor.IsInVBlank() )
		{
			// Outside vertical blank, writes to these registers are logged with the current render
			// line; both case groups record the same fields.
			switch( addr )
			{
				case 0x2104:
				case 0x210D:
				case 0x210E:
				case 0x210F:
				case 0x2110:
				case 0x2111:
				case 0x2112:
				case 0x2113:
				case 0x2114:
				case 0x211B:
				case 0x211C:
				case 0x211D:
				case 0x211E:
				case 0x211F:
				case 0x2120:
				case 0x2122:
				{
					// Once the buffer is full, further changes are dropped for the rest of the
					// frame.
					if( _curPPUChangeIdx < _ppuLineChanges.Length )
					{
						_ppuLineChanges[_curPPUChangeIdx].val = val;
						_ppuLineChanges[_curPPUChangeIdx].address = addr;
						_ppuLineChanges[_curPPUChangeIdx].lineNo = masterExecutor.GetRenderLineNo();
						_curPPUChangeIdx++;
					}
					break;
				}
				case 0x2100:
				case 0x2101:
				case 0x2102:
				case 0x2103:
				case 0x2105:
				case 0x2106:
				case 0x2107:
				case 0x2108:
				case 0x2109:
				case 0x210A:
				case 0x210B:
				case 0x210C:
				case 0x211A:
				case 0x2121:
				case 0x2123:
				case 0x2124:
				case 0x2125:
				case 0x2126:
				case 0x2127:
				case 0x2128:
				case 0x2129:
				case 0x212A:
				case 0x212B:
				case 0x212C:
				case 0x212D:
				case 0x212E:
				case 0x212F:
				case 0x2130:
				case 0x2131:
				case 0x2132:
				case 0x2133:
				{
					if( _curPPUChangeIdx < _ppuLineChanges.Length )
					{
						_ppuLineChanges[_curPPUChangeIdx].val = val;
						_ppuLineChanges[_curPPUChangeIdx].address = addr;
						_ppuLineChanges[_curPPUChangeIdx].lineNo = masterExecutor.GetRenderLineNo();
						_curPPUChangeIdx++;
					}
					break;
				}
			}
		}

		// The index is taken before the APU-port mirroring below, so a mirrored address is stored
		// at its own index.
		uint ioIdx = ( addr & 0xFFFF ) - 0x2000;
		int lineNo = masterExecutor.GetRenderLineNo();
		if( lineNo < 240 && lineNo > 0 )
		{
			switch (addr)
			{
				case 0x2100:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x8F ) != 0 ) //brightness change OR forced blank
					{
						_dirtyBG0[lineNo] = true;
						_dirtyBG1[lineNo] = true;
						_dirtyBG2[lineNo] = true;
						_dirtyBG3[lineNo] = true;
						_dirtyObj[lineNo] = true;
					}
					break;

				case 0x2105:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x07 ) != 0 ) //change of priority possibly
					{
						_dirtyBG0[lineNo] = true;
						_dirtyBG1[lineNo] = true;
						_dirtyBG2[lineNo] = true;
						_dirtyBG3[lineNo] = true;
					}
					// Bits 4-7 of 0x2105 each map to one background, and a change in bit 3 also
					// dirties background 2.
					CheckBitsDirtyBG( _ioMemory[ioIdx], val, 4, lineNo );
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x08 ) != 0 )
					{
						_dirtyBG2[lineNo] = true;
					}
					break;

				case 0x2106:
					// Bits 0-3 of 0x2106 map to backgrounds 0-3.
					CheckBitsDirtyBG( _ioMemory[ioIdx], val, 0, lineNo );
					break;

				// A change to a layer's tilemap register dirties only that layer.
				case 0x2107:
					if( _ioMemory[ioIdx] != val )
						_dirtyBG0[lineNo] = true;
					break;
				case 0x2108:
					if( _ioMemory[ioIdx] != val )
						_dirtyBG1[lineNo] = true;
					break;
				case 0x2109:
					if( _ioMemory[ioIdx] != val )
						_dirtyBG2[lineNo] = true;
					break;
				case 0x210A:
					if( _ioMemory[ioIdx] != val )
						_dirtyBG3[lineNo] = true;
					break;
					
				// The low nibble belongs to the first layer of the pair and the high nibble to the
				// second, for both the character-base and the window-select registers.
				case 0x210B:
				case 0x2123:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x0F ) != 0 )
						_dirtyBG0[lineNo] = true;
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0xF0 ) != 0 )
						_dirtyBG1[lineNo] = true;
					break;

				case 0x210C:
				case 0x2124:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x0F ) != 0 )
						_dirtyBG2[lineNo] = true;
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0xF0 ) != 0 )
						_dirtyBG3[lineNo] = true;
					break;
					
				// Only bits 0-1 of 0x2125 and 0x212B count as affecting sprites here.
				case 0x2125:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x03 ) != 0 )
						_dirtyObj[lineNo] = true;
					break;

				// Two bits per background, with background 0 in bits 0-1.
				case 0x212A:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x03 ) != 0 )
					{
						_dirtyBG0[lineNo] = true;
					}
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x0C ) != 0 )
					{
						_dirtyBG1[lineNo] = true;
					}
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x30 ) != 0 )
					{
						_dirtyBG2[lineNo] = true;
					}
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0xC0 ) != 0 )
					{
						_dirtyBG3[lineNo] = true;
					}
					break;

				case 0x212B:
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0x03 ) != 0 )
						_dirtyObj[lineNo] = true;
					break;
				// Layer-enable and window-enable registers: bits 0-3 are backgrounds and bit 4 is
				// sprites.
				case 0x212C:
				case 0x212D:
				case 0x212E:
				case 0x212F:
					CheckBitsDirtyBG( _ioMemory[ioIdx], val, 0, lineNo, includeSprite: true );
					break;
				case 0x2130:
					// A change in bit 1 or bits 4-7 affects every layer.
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0xF2 ) != 0 )
					{
						_dirtyBG0[lineNo] = true;
						_dirtyBG1[lineNo] = true;
						_dirtyBG2[lineNo] = true;
						_dirtyBG3[lineNo] = true;
						_dirtyObj[lineNo] = true;
					}
					break;
				case 0x2131:
					CheckBitsDirtyBG( _ioMemory[ioIdx], val, 0, lineNo, includeSprite: true );
					if( ( ( _ioMemory[ioIdx] ^ val ) & 0xE0 ) != 0 ) //backdrop too
					{
						_dirtyBG0[lineNo] = true;
						_dirtyBG1[lineNo] = true;
						_dirtyBG2[lineNo] = true;
						_dirtyBG3[lineNo] = true;
						_dirtyObj[lineNo] = true;
					}
					break;
			}
		}

		//APU or WRAM io addresses turn into mirrors on the memory map
		if( addr >= 0x2140 && addr <= 0x217F )
		{
			// For example 0x2157 becomes 0x2143 and 0x217C becomes 0x2140.
			addr &= 0xFFC3;
		}

		// prevVal feeds the edge detection in Write4200.
		byte prevVal = _ioMemory[ioIdx];
		_ioMemory[ioIdx] = val;

		switch (addr)
		{
			case 0x2102:
			case 0x2103:
			{
				OAMAddrWrite(addr, val);
				break;
			}

			case 0x2104:
			{
				Write2104(val);
				break;
			}
			case 0x2121: Write2121( val ); break;
			case 0x2122: Write2122( val ); break;
			case 0x2118: Write2118( val ); break;
			case 0x2119: Write2119( val ); break;
			// Bits 7, 6 and 5 choose which five-bit field takes the intensity in bits 0-4; 0xE5
			// writes 5 into all three fields, giving 0x14A5.
			case 0x2132:
			{
				uint intensity = ( uint )( val & 0x1F );
				if( ( val & 0x80 ) != 0 )
				{
					ppuData._fixedColor = ( ppuData._fixedColor & 0x3FFu ) | ( intensity << 10 );
				}
				if( ( val & 0x40 ) != 0 )
				{
					ppuData._fixedColor = ( ppuData._fixedColor & 0x7C1Fu ) | ( intensity << 5 );
				}
				if( ( val & 0x20 ) != 0 )
				{
					ppuData._fixedColor = ( ppuData._fixedColor & 0x7FE0u ) | ( intensity );
				}
				break;
			}
			case 0x2116:
			case 0x2117:
			{
				// Writing either half of the VRAM address reloads the read prefetch.
				SetVRAMAddr();
				break;
			}

			case 0x211B:
			{
				SetMode7A( val );
				break;
			}

			case 0x211C:
			{
				SetMode7B( val );
				break;
			}

			case 0x211D:
			{
				SetMode7C( val );
				break;
			}

			case 0x211E:
			{
				SetMode7D( val );
				break;
			}

			case 0x211F:
			{
				SetMode7X( val );
				break;
			}

			case 0x2120:
			{
				SetMode7Y( val );
				break;
			}

			//BG Scrolling
			case 0x210D:
			{
				// Horizontal scroll uses both latches and vertical scroll only the shared one; see
				// HScrollOffset and VScrollOffset.
				ppuData._scroll1X = HScrollOffset( val, ppuData._scroll1X );
				break;
			}

			case 0x210E:
			{
				ppuData._scroll1Y = VScrollOffset( val, ppuData._scroll1Y );
				break;
			}

			case 0x210F:
			{
				ppuData._scroll2X = HScrollOffset( val, ppuData._scroll2X );
				break;
			}

			case 0x2110:
			{
				ppuData._scroll2Y = VScrollOffset( val, ppuData._scroll2Y );
				break;
			}

			case 0x2111:
			{
				ppuData._scroll3X = HScrollOffset( val, ppuData._scroll3X );
				break;
			}

			case 0x2112:
			{
				ppuData._scroll3Y = VScrollOffset( val, ppuData._scroll3Y );
				break;
			}

			case 0x2113:
			{
				ppuData._scroll4X = HScrollOffset( val, ppuData._scroll4X );
				break;
			}

			case 0x2114:
			{
				ppuData._scroll4Y = VScrollOffset( val, ppuData._scroll4Y );
				break;
			}
			
			case 0x4207:
			case 0x4208:
			case 0x4209:
			case 0x420A:
				// Flags that NMI or IRQ settings changed.
				irqNMIChanged = true;
				break;
			case 0x4016:
			{
				// Catches up joypad state under the old strobe level and then under the new one,
				// so a strobe going high reloads the shift registers at once.
				UpdateJoypadTiming();
				ppuData._oldJoyStrb = ( val & 0x01 ) != 0;
				UpdateJoypadTiming();
				break;
			}

			case 0x4200:
			{
				Write4200( val, prevVal );
				irqNMIChanged = true;
				break;
			}

			case 0x4203:
			{
				// Runs after the store, so WriteMult sees the new multiplier byte.
				WriteMult();
				break;
			}

			case 0x4206:
			{
				// Runs after the store, so WriteDiv sees the new divisor.
				WriteDiv();
				break;
			}

			case 0x420B:
			{
				// Only arms the channels; bytes move in UpdateDMA.
				WriteDMA( val );
				break;
			}

			case 0x420C:
			{
				// Only optional logging; HDMA channels are read from the stored byte by StartHDMA
				// and UpdateHDMA.
				WriteHDMA( val );
				break;
			}

			case 0x420D:
			{
				masterExecutor.UpdateROMSpeed();
				break;
			}

			case 0x2180:
			{
				// WRAM port: writes at the 17-bit address and then advances it, wrapping at
				// 0x1FFFF.
				masterExecutor.CoreMemoryMap.GetRam() [ppuData._wramAddress] = val;
				ppuData._wramAddress = ( ppuData._wramAddress + 1 ) & 0x1FFFF;
				break;
			}

			case 0x2181:
			{
				// 0x2181, 0x2182 and 0x2183 replace the low byte, the middle byte and the single
				// top bit of the WRAM address.
				ppuData._wramAddress = (ppuData._wramAddress & 0x1FF00) | val;
				break;
			}

			case 0x2182:
			{
				ppuData._wramAddress = (ppuData._wramAddress & 0x100FF) | (val << 8);
				break;
			}

			case 0x2183:
			{
				ppuData._wramAddress = (ppuData._wramAddress & 0xFFFF) | ((val & 0x1) << 16);
				break;
			}

			case 0x2140:
			case 0x2141:
			case 0x2142:
			case 0x2143:
			{
				// APU ports, including the mirrors folded above, go to the SPC700 side.
				masterExecutor.CoreMemoryMap.WriteSPC700( addr, val );
				break;
			}
		}
	}

	/// <summary>
	/// Builds a horizontal scroll from the new byte as the high part, bits 3-7 of the shared latch
	/// and bits 0-2 of the horizontal latch; writing 0x34 then 0x12 yields 0x1234. Both latches
	/// then take the new byte.
	/// </summary>
	public int HScrollOffset( byte val, int scrollX )
	{
		int res = (val<<8) | (ppuData._bgofs_latch & ~0x07) | (ppuData._bghofs_latch & 0x07);
		ppuData._bghofs_latch = val;
		ppuData._bgofs_latch = val;
		return res;
	}

	/// <summary>
	/// Puts the new byte as the high part over the previous shared byte; writing 0x78 then 0x01
	/// yields 0x0178. Only the shared latch is updated.
	/// </summary>
	public int VScrollOffset( byte val, int scrollY )
	{
		int res = (val<<8) | ppuData._bgofs_latch;
		ppuData._bgofs_latch = val;
		return res;
	}

	/// <summary>
	/// Public read entry: reads through ReadIOInternal, then traces the same address ranges as
	/// WriteIO.
	/// </summary>
	public byte ReadIO (uint addr)
	{
		byte res = ReadIOInternal( addr );

		if( masterExecutor.enablePPUTrace && ( ( addr >= 0x2100 && addr <= 0x213F ) ||
			( addr >= 0x4200 && addr <= 0x421F ) || ( addr & 0x4300 ) == 0x4300 ) )
		{
			PPUTracer.Instance.LogEvent( ( ushort )addr, res, false );
		}

		return res;
	}

	private byte ReadIOInternal( uint addr )
	{
		// Without MSU-1, this range returns the open-bus value.
		if( addr >= 0x2000 && addr <= 0x20FF )
		{
			if( RomLoader.Instance.romInfo.IsMSU1 )
			{
				return masterExecutor.msu1.GetMSU1Reg( addr );
			}
			else
			{
				return masterExecutor.CoreMemoryMap.GetOpenBusValue();
			}
		}

		//APU or WRAM io addresses turn into mirrors on the memory map
		if( addr >= 0x2140 && addr <= 0x217F )
		{
			addr &= 0xFFC3;
		}

		switch( addr )
		{
			// The SPC700 is caught up before each port read, so the CPU sees every value the sound
			// CPU has written up to now.
			case 0x2140:
				masterExecutor.CPUCore65c816.CatchupSPC700();
				return masterExecutor.CPUCore65c816.spcPortf4;

			case 0x2141:
				masterExecutor.CPUCore65c816.CatchupSPC700();
				return masterExecutor.CPUCore65c816.spcPortf5;

			case 0x2142:
				masterExecutor.CPUCore65c816.CatchupSPC700();
				return masterExecutor.CPUCore65c816.spcPortf6;

			case 0x2143:
				masterExecutor.CPUCore65c816.CatchupSPC700();
				return masterExecutor.CPUCore65c816.spcPortf7;
		}

		switch( addr )
		{
			case 0x2138:
			{
				//OAM data Read
				return Read2138();
			}
			case 0x213B:
			{
				//CGRAM data read
				return Read213B();
			}
			case 0x2139:
			{
				//VRAM data read (low)
				return Read2139();
			}
			case 0x213A:
			{
				//VRAM data read (hi)
				return Read213A();
			}
			case 0x4210:
			{
				//NMI flag and version
				return Read4210();
			}
			case 0x4212:
			{
				//Read joypad busy flag and more
				return Read4212();
			}
			case 0x4218:
			case 0x4219:
			case 0x421A:
			case 0x421B:
			case 0x421C:
			case 0x421D:
			case 0x421E:
			case 0x421F:
			{
				// The timing update first shifts in any auto-read bits due by now.
				UpdateJoypadTiming();
				return _ioMemory[addr - 0x2000];
			}

			case 0x4211:
			{
				//IRQ register
				return Read4211();
			}
			case 0x4016:
			{
				//Read controller ports
				UpdateJoypadTiming();
				// Counts manual reads; on reads 17-32 with rumble enabled, bit 6 of the stored
				// 0x4201 byte is sampled into rumbleValuesp0 at index minus 17.
				readControllerIndex[0]++;
                if (readControllerIndex[0] >= 17 && readControllerIndex[0] <= 32 && MainMenuManager.Instance.mainMenuSettings.snesRumble)
                {
					rumbleValuesp0[readControllerIndex[0] - 17] = (byte)(_ioMemory[0x2201] & 0x40);
                    if (readControllerIndex[0] == 32 && 
						rumbleValuesp0[0] == 0 &&
                         rumbleValuesp0[1] != 0 &&
                         rumbleValuesp0[2] != 0 &&
                         rumbleValuesp0[3] != 0 &&
                         rumbleValuesp0[4] == 0 &&
                         rumbleValuesp0[5] == 0 &&
                         rumbleValuesp0[6] != 0 &&
                         rumbleValuesp0[7] == 0)
                    {
						// Reached on the 32nd read if the first eight samples match the fixed
						// on/off pattern; samples 8-11 and 12-15 are read as four-bit numbers,
						// most significant first, so samples 8-11 of on, off, on, on give speed
						// 11.
						int speed = (rumbleValuesp0[8] != 0 ? 8 : 0) + (rumbleValuesp0[9] != 0 ? 4 : 0) + (rumbleValuesp0[10] != 0 ? 2 : 0) + (rumbleValuesp0[11] != 0 ? 1 : 0);
                        int timer = (rumbleValuesp0[12] != 0 ? 8 : 0) + (rumbleValuesp0[13] != 0 ? 4 : 0) + (rumbleValuesp0[14] != 0 ? 2 : 0) + (rumbleValuesp0[15] != 0 ? 1 : 0);
                        ZInputSystem.Instance.SetRumble(0, speed, timer);
					}

                }
				// With auto-read enabled the port returns 1 and no bit is shifted.
				if( ( _ioMemory[kNmiIrqJoyEnable] & 0x01 ) != 0 )
				{
					//Can't use "automatic reading"? Returns 1s
					return 1;
				}
				

				// Bit 0 comes from player 0's shift register and bit 1 from player 2's, each
				// shifting one place per read.
				ulong val1 = readControllerValue[0];
				readControllerValue[0] = ( readControllerValue[0] << 1 ) | 1;
				byte bit1 = (byte)( ( val1 & 0x800000000000 ) != 0 ? 1 : 0 );
				ulong val2 = readControllerValue[2];
				readControllerValue[2] = ( readControllerValue[2] << 1 ) | 1;
				byte bit2 = (byte)( ( val2 & 0x800000000000 ) != 0 ? 2 : 0 );
				return ( byte )( bit1 | bit2 );
			}
			case 0x4017:
			{
				//read controller ports
				UpdateJoypadTiming();
				// Same as 0x4016 for players 1 and 3, sampling bit 7 of the stored 0x4201 byte.
				readControllerIndex[1]++;
                if (readControllerIndex[1] >= 17 && readControllerIndex[1] <= 32 && MainMenuManager.Instance.mainMenuSettings.snesRumble)
                {
                    rumbleValuesp1[readControllerIndex[1] - 17] = (byte)(_ioMemory[0x2201] & 0x80);
                    if (readControllerIndex[1] == 32 && 
						rumbleValuesp1[0] == 0 &&
                         rumbleValuesp1[1] != 0 &&
                         rumbleValuesp1[2] != 0 &&
                         rumbleValuesp1[3] != 0 &&
                         rumbleValuesp1[4] == 0 &&
                         rumbleValuesp1[5] == 0 &&
                         rumbleValuesp1[6] != 0 &&
                         rumbleValuesp1[7] == 0)
                    {
                        int speed = (rumbleValuesp1[8] != 0 ? 8 : 0) + (rumbleValuesp1[9] != 0 ? 4 : 0) + (rumbleValuesp1[10] != 0 ? 2 : 0) + (rumbleValuesp1[11] != 0 ? 1 : 0);
                        int timer = (rumbleValuesp1[12] != 0 ? 8 : 0) + (rumbleValuesp1[13] != 0 ? 4 : 0) + (rumbleValuesp1[14] != 0 ? 2 : 0) + (rumbleValuesp1[15] != 0 ? 1 : 0);
                        ZInputSystem.Instance.SetRumble(1, speed, timer);
                    }

				}
				if( ( _ioMemory[kNmiIrqJoyEnable] & 0x01 ) != 0 )
				{
					//Can't use "automatic reading"? Returns 1s
					return 1;
				}

				ulong val1 = readControllerValue[1];
				readControllerValue[1] = ( readControllerValue[1] << 1 ) | 1;
				byte bit1 = (byte)( ( val1 & 0x800000000000 ) != 0 ? 1 : 0 );
				ulong val2 = readControllerValue[3];
				readControllerValue[3] = ( readControllerValue[3] << 1 ) | 1;
				byte bit2 = (byte)( ( val2 & 0x800000000000 ) != 0 ? 2 : 0 );
				return ( byte )( bit1 | bit2 );
			}
			case 0x2137:
			{
				//OPHCT locations
				ppuData._ophct = masterExecutor.GetPixelNo();
				ppuData._opvct = masterExecutor.GetLineNo();

				// There is no return here, so after the latch the read falls through to the stored
				// 0x2137 byte.
				ppuData._counter_values |= 1;
				break;
			}
			case 0x213C:
			{
				// Alternates low and high byte on successive reads, with a separate toggle for
				// each register.
				if( ( ppuData._counter_values & 0x02 ) == 0 )
				{
					ppuData._counter_values ^= 0x02;
					return ( byte )( ppuData._ophct & 0xFF );
				}
				else
				{
					ppuData._counter_values ^= 0x02;
					return ( byte )( ( ppuData._ophct >> 8 ) & 0xFF );
				}
			}
			case 0x213D:
			{
				if( ( ppuData._counter_values & 0x04 ) == 0 )
				{
					ppuData._counter_values ^= 0x04;
					return ( byte )( ppuData._opvct & 0xFF );
				}
				else
				{
					ppuData._counter_values ^= 0x04;
					return ( byte )( ( ppuData._opvct >> 8 ) & 0xFF );
				}
			}
			case 0x213F:
			{
				// Resets both byte toggles and returns the stored 0x213F byte with bit 4 set only
				// when not NTSC.
				ppuData._counter_values = 0;
				return ( byte )( ( _ioMemory[319] & 0xEF ) | ( masterExecutor.IsNTSC ? 0 : 0x10 ) );
			}
			case 0x2180:
			{
				// Read side of the WRAM port, advancing the address the same way a write does.
				byte val = masterExecutor.CoreMemoryMap.GetRam() [ppuData._wramAddress];
				ppuData._wramAddress = ( ppuData._wramAddress + 1 ) & 0x1FFFF;
				return val;
			}

		}

		// Any other register returns the last byte stored there.
		return _ioMemory[( int )( addr & 0xFFFF ) - 0x2000];
	}

	public void WriteOutput (uint addr, byte val)
	{
	}


	/// <summary>
	/// Turns the stored VRAM word address into the one actually accessed, applying the remap chosen
	/// by bits 2-3 of 0x2115 and keeping 15 bits. Each remap rotates the lowest 8, 9 or 10 bits
	/// left by 3; in mode 0x04, 0x1234 becomes 0x12A1.
	/// </summary>
	private int GetAddress ()
	{
		int addr = _ioMemory[kPPUAddress] | ( _ioMemory[kPPUAddress + 1] << 8 );
		switch( _ioMemory[kPPUIncrMode] & 0x0C )
		{
			case 0x00:
				return addr & 0x7FFF;
			case 0x04:
				return (((addr & 0xFF00) | ((addr & 0x00E0) >> 5) | ((addr & 0x001F) << 3))) & 0x7FFF;
			case 0x08:
				return (((addr & 0xFE00) | ((addr & 0x01C0) >> 6) | ((addr & 0x003F) << 3))) & 0x7FFF;
			case 0x0C:
				return (((addr & 0xFC00) | ((addr & 0x0380) >> 7) | ((addr & 0x007F) << 3))) & 0x7FFF;
			default:
				return addr & 0x7FFF;
		}
	}

	/// <summary>
	/// Builds the 9-bit word address from both stored bytes, whichever one was written, and assigns
	/// the whole latch, which clears any half-written pair; word 0x105 gives byte address 0x20A.
	/// </summary>
	public void OAMAddrWrite (uint addr, byte val)
	{
		int writeVal = ( _ioMemory[0x103] << 8 ) | _ioMemory[0x102];
		int addrWrite = writeVal & 0x1FF;

		//byte-address is word-address shifted left by 1 bit
		ppuData._oamLatch = (uint)( addrWrite << 1 );
	}

	/// <summary>
	/// Writes below 512 go in pairs: the first byte is held in bits 16-23 with bit 31 set, and the
	/// second writes itself at addr and the held byte at addr-1. Bytes 512-543 are written
	/// directly, and higher addresses are ignored. Starting at 0, writing 0xAA then 0xBB stores
	/// 0xAA at 0 and 0xBB at 1.
	/// </summary>
	public void Write2104 (byte val)
	{
		uint addr = ppuData._oamLatch & 0x3FF;

		if( addr < 512 )
		{
			if( ( ppuData._oamLatch & 0x80000000 ) == 0 )
			{
				ppuData._oamLatch &= 0xFF00FFFF;
				ppuData._oamLatch |= ( ( uint )val << 16 );
				ppuData._oamLatch |= 0x80000000;
			}
			else
			{
				_oamMemory[addr] = val;
				_oamMemory[addr - 1] = ( byte )( ( ppuData._oamLatch >> 16 ) & 0xFF );
				ppuData._oamLatch &= 0xFFFF;
			}
		}
		else if( addr < 544 )
		{
			_oamMemory[addr] = val;
		}

		// The held byte and flag survive the address increment.
		ppuData._oamLatch = ( ppuData._oamLatch & 0xFFFF0000 ) | ( ( addr + 1 ) & 0x7FF );
	}

	/// <summary>
	/// Reads and then advances an 11-bit address; addresses 544 and up return 0.
	/// </summary>
	public byte Read2138 ()
	{
		uint addr = ppuData._oamLatch & 0x7FF;
		ppuData._oamLatch = ( ppuData._oamLatch & 0xFFFF0000 ) | ( ( addr + 1 ) & 0x7FF );
		if( addr >= _oamMemory.Length )
			return 0;
		return _oamMemory[addr];
	}

	/// <summary>
	/// Sets the palette index in bits 8-15 and, by assigning the whole latch, clears the held byte
	/// and the toggle, so the next 0x2122 write is treated as a first byte.
	/// </summary>
	public void Write2121 (byte val)
	{
		ppuData._cgLatch = (uint)val << 8;
	}

	/// <summary>
	/// The first write ORs the low byte into the latch, where bits 0-7 are clear at that point. The
	/// second write stores both bytes of the colour, flags the palette caches, logs the change and
	/// advances the index, wrapping 255 to 0.
	/// </summary>
	public void Write2122 (byte val)
	{
		if( ( ppuData._cgLatch & 0x10000 ) == 0 )
		{
			ppuData._cgLatch |= val;
		}
		else
		{
			uint addr = ( ppuData._cgLatch & 0xFF00 ) >> 8;

			// Colour 37, for example, dirties 2bpp group 9 and 4bpp group 2.
			_dirtycg2bpp[addr / 4] = 1;
			_dirtycg4bpp[addr / 16] = 1;
			_dirtycg8bpp = 1;
			_dirtycgmode7 = 1;

			_cgMemory[addr << 1] = ( byte )( ( ppuData._cgLatch & 0xFF ) );
			_cgMemory[( addr << 1 ) + 1] = val;

			int lineNo = masterExecutor.GetLineNo();
			if( lineNo >= 0 && lineNo < masterExecutor.GetNumLines() )
			{
				if( _cgChangeIdx < _cgLineChanges.Length )
				{
					_cgLineChanges[_cgChangeIdx].lineNo = lineNo;
					_cgLineChanges[_cgChangeIdx].colNo = ( byte )( addr );
					_cgLineChanges[_cgChangeIdx].colorLo = ( byte )( ppuData._cgLatch & 0xFF );
					_cgLineChanges[_cgChangeIdx].colorHi = ( byte )( val );
					_cgChangeIdx++;
				}
			}

			addr = ( addr + 1 ) & 0xFF;
			// Keeps only the toggle, still set here, and the new index, so the held byte is
			// cleared; the XOR below then clears the toggle.
			ppuData._cgLatch = ( ppuData._cgLatch & 0xFF0000 ) | ( addr << 8 );
		}
		ppuData._cgLatch ^= 0x10000;
	}

	/// <summary>
	/// The first read returns the low byte of the current colour, and the second returns the high
	/// byte and advances the index; the toggle is shared with Write2122.
	/// </summary>
	public byte Read213B ()
	{
		byte val = 0;

		if( ( ppuData._cgLatch & 0x10000 ) == 0 )
		{
			uint addr = ( ppuData._cgLatch & 0xFF00 ) >> 8;
			val = _cgMemory[addr << 1];
		}
		else
		{
			uint addr = ( ppuData._cgLatch & 0xFF00 ) >> 8;
			val = _cgMemory[( addr << 1 ) + 1];

			addr = ( addr + 1 ) & 0xFF;
			ppuData._cgLatch = ( ppuData._cgLatch & 0xFF0000 ) | ( addr << 8 );
		}

		ppuData._cgLatch ^= 0x10000;

		return val;
	}

	/// <summary>
	/// Prefetches the word at the new address into the read latch when VRAM is accessible
	/// (forced-blank bit 7 of 0x2100, vertical blank, or inaccurate mode); otherwise the latch
	/// stays 0.
	/// </summary>
	public void SetVRAMAddr ()
	{
		//reset vram read latch
		ppuData._vramReadLatch = 0;

		//Let $2139/$213A read the VRAM
		if( ( _ioMemory[kScreenDisplay] & 0x80 ) != 0 || masterExecutor.IsInVBlank() || inaccurateMode )
		{
			// The low byte comes from the even VRAM byte and the high byte from the odd one.
			ppuData._vramReadLatch = (uint)_ppuMemory[GetAddress() * 2 + 1] << 8 | _ppuMemory[GetAddress() * 2];
		}
	}

	/// <summary>
	/// Stores the low byte of the current word when VRAM is accessible, flagging tile caches only
	/// if the byte changes; the address advances whenever bit 7 of 0x2115 is clear, even when the
	/// write itself was blocked.
	/// </summary>
	public void Write2118 (byte val)
	{
		if( ( _ioMemory[kScreenDisplay] & 0x80 ) != 0 || masterExecutor.IsInVBlank() || inaccurateMode )
		{
			int idx = GetAddress() * 2;
			if( _ppuMemory[idx] != val )
			{
				_dirty2bpp[idx / 16] = 1;
				_dirty4bpp[idx / 32] = 1;
				_dirty8bpp[idx / 64] = 1;
				_ppuMemory[idx] = val;
			}
		}

		//auto-increment VRAM address after a write through $2118

		if( ( _ioMemory[kPPUIncrMode] & 0x80 ) == 0 )
		{
			int value = _ioMemory[kPPUAddress] | _ioMemory[kPPUAddress + 1] << 8;
			// Bits 0-1 select a step of 1, 32 or 128 words; storing back only 16 bits makes the
			// address wrap.
			switch( _ioMemory[kPPUIncrMode] & 0x03 )
			{
				case 0x00:
					value++;
					break;
				case 0x01:
					value += 32;
					break;
				case 0x02:
				case 0x03:
					value += 128;
					break;
			}
			_ioMemory[kPPUAddress] = ( byte )( value & 0xFF );
			_ioMemory[kPPUAddress + 1] = ( byte )( ( value >> 8 ) & 0xFF );
		}
	}

	/// <summary>
	/// High-byte counterpart of Write2118; it also flags Mode 7 tile idx/128 for bytes below 32 KB,
	/// and it advances the address when bit 7 of 0x2115 is set.
	/// </summary>
	public void Write2119 (byte val)
	{
		if( ( _ioMemory[kScreenDisplay] & 0x80 ) != 0 || masterExecutor.IsInVBlank() || inaccurateMode )
		{
			int idx = GetAddress() * 2 + 1;
			if (_ppuMemory[idx] != val)
			{
				_dirty2bpp[idx / 16] = 1;
				_dirty4bpp[idx / 32] = 1;
				_dirty8bpp[idx / 64] = 1;
				_ppuMemory[idx] = val;
				int tileNo = idx / 128;
				if (tileNo < 256)
				{
					_dirtyMode7Tiles[tileNo] = 1;
				}
			}
		}

		//auto-increment VRAM address after a write through $2119
		if( ( _ioMemory[kPPUIncrMode] & 0x80 ) == 0x80 )
		{
			int value = _ioMemory[kPPUAddress] | _ioMemory[kPPUAddress + 1] << 8;
			switch( _ioMemory[kPPUIncrMode] & 0x03 )
			{
				case 0x00:
					value++;
					break;
				case 0x01:
					value += 32;
					break;
				case 0x02:
				case 0x03:
					value += 128;
					break;
			}
			_ioMemory[kPPUAddress] = ( byte )( value & 0xFF );
			_ioMemory[kPPUAddress + 1] = ( byte )( ( value >> 8 ) & 0xFF );
		}
	}

	/// <summary>
	/// Returns the prefetched low byte, then refills that half from the current address when VRAM
	/// is accessible, then advances the address if bit 7 of 0x2115 is clear; the value returned
	/// therefore comes from before the refill.
	/// </summary>
	public byte Read2139 ()
	{
		byte val = ( byte )( ppuData._vramReadLatch & 0xFF );

		if( ( _ioMemory[kScreenDisplay] & 0x80 ) != 0 || masterExecutor.IsInVBlank() || inaccurateMode )
		{
			ppuData._vramReadLatch = ( ppuData._vramReadLatch & 0xFF00 ) | _ppuMemory[GetAddress() * 2 + 0];
		}

		//auto-increment VRAM address after a read through $2139
		if( ( _ioMemory[kPPUIncrMode] & 0x80 ) == 0 )
		{
			int value = _ioMemory[kPPUAddress] | _ioMemory[kPPUAddress + 1] << 8;
			switch( _ioMemory[kPPUIncrMode] & 0x03 )
			{
				case 0x00:
					value++;
					break;
				case 0x01:
					value += 32;
					break;
				case 0x02:
				case 0x03:
					value += 128;
					break;
			}
			_ioMemory[kPPUAddress] = ( byte )( value & 0xFF );
			_ioMemory[kPPUAddress + 1] = ( byte )( ( value >> 8 ) & 0xFF );
		}

		return val;
	}

	/// <summary>
	/// High-byte counterpart of Read2139, advancing the address when bit 7 of 0x2115 is set.
	/// </summary>
	public byte Read213A ()
	{
		byte val = ( byte )( ppuData._vramReadLatch >> 8 );

		if( ( _ioMemory[kScreenDisplay] & 0x80 ) != 0 || masterExecutor.IsInVBlank() || inaccurateMode )
		{
			ppuData._vramReadLatch = ( uint )_ppuMemory[GetAddress() * 2 + 1] << 8 | ( ppuData._vramReadLatch & 0xFF );
		}

		//auto-increment VRAM address after a read through $213A
		if( ( _ioMemory[kPPUIncrMode] & 0x80 ) == 0x80 )
		{
			int value = _ioMemory[kPPUAddress] | _ioMemory[kPPUAddress + 1] << 8;
			switch( _ioMemory[kPPUIncrMode] & 0x03 )
			{
				case 0x00:
					value++;
					break;
				case 0x01:
					value += 32;
					break;
				case 0x02:
				case 0x03:
					value += 128;
					break;
			}
			_ioMemory[kPPUAddress] = ( byte )( value & 0xFF );
			_ioMemory[kPPUAddress + 1] = ( byte )( ( value >> 8 ) & 0xFF );
		}

		return val;
	}

	/// <summary>
	/// Clearing both bits 4 and 5 drops any pending IRQ. Clearing bit 7 drops any pending NMI, and
	/// setting it when it was clear raises an NMI if the executor says one can run now.
	/// </summary>
	public void Write4200 (byte val, byte prevVal)
	{

		//disabling H/V IRQ enable?
		if( ( val & 0x30 ) == 0 )
		{
			masterExecutor.CPUCore65c816.ClearIRQPending();
		}

		//enabling/disabling NMI?
		if( ( val & 0x80 ) == 0 )
		{
			masterExecutor.CPUCore65c816.ClearNMIPending();
		}
		else if( masterExecutor.CanExecuteNMI() && ( prevVal & 0x80 ) == 0 )
		{
			masterExecutor.CPUCore65c816.PPUNMIEnable();
		}
	}

	/// <summary>
	/// Bit 7 reports a latched NMI or AlmostVBlank, and the read clears the latch; the low bits are
	/// always 0x02.
	/// </summary>
	public byte Read4210 ()
	{
		bool otherStatus = masterExecutor.CPUCore65c816.GetNMILow() || masterExecutor.AlmostVBlank();
		masterExecutor.CPUCore65c816.ClearNMILow();
		return ( byte )( ( otherStatus ? 0x80 : 0 ) | ( 0x02 ) );
	}

	/// <summary>
	/// Bit 7 reports a latched IRQ, and the read clears it.
	/// </summary>
	public byte Read4211 ()
	{
		bool irq = masterExecutor.CPUCore65c816.GetIRQLow();
		masterExecutor.CPUCore65c816.ClearIRQLow();
		return ( byte )( irq ? 0x80 : 0 );
	}

	/// <summary>
	/// Bit 7 during vertical blank, bit 6 during horizontal blank, and bit 0 while auto-read is
	/// enabled and the executor reports it running.
	/// </summary>
	public byte Read4212 ()
	{
		byte res = 0;
		if( masterExecutor.IsInVBlank() )
		{
			res |= 0x80; //vblank
		}
		if( masterExecutor.IsInHBlank() )
		{
			res |= 0x40;
		}
		if( ppuData._joypadAutoreadActive && masterExecutor.JoypadAutoreadInProgress() )
		{
			res |= 0x01;
		}
		return res;
	}

	/// <summary>
	/// Adds the written channels to the active mask and, for each one, logs it when CPU debugging
	/// is on and announces it to any cartridge chip with source, destination and the bit-7 flag; no
	/// bytes move here.
	/// </summary>
	public void WriteDMA (byte val)
	{
		if( val != 0 )
		{
			ppuData._dmaActive |= val;

			byte channels = val;
			for( int i = 0; i < 8; i++, channels >>= 1 )
			{
				if( ( channels & 0x01 ) != 0 )
				{
					// Each channel's registers sit 16 bytes apart, starting at bus 0x4300.
					int dmaBase = 0x2300 + i * 16;
					byte dmap = _ioMemory[dmaBase + 0x0];
					uint bbad = _ioMemory[dmaBase + 0x1];
					int numBytes = ( _ioMemory[dmaBase + 0x6] << 8 ) | _ioMemory[dmaBase + 0x5];
					int addrlo = ( _ioMemory[dmaBase + 0x3] << 8 ) | _ioMemory[dmaBase + 0x2];
					int addrhi = ( _ioMemory[dmaBase + 0x4] << 16 );

					if( masterExecutor.CPUDebugOn( 0 ) )
					{
						UnityEngine.Debug.Log( "DMA Enable: " + i + " " + masterExecutor.GetLineNo() + " " + dmap.ToString( "X2" ) + " 0x21" + bbad.ToString( "X2" ) + " " + numBytes + " bytes. " + ( addrhi + addrlo ).ToString( "X6" ) + " " + ppuData._oamLatch.ToString( "X8" ) );
					}

					if( masterExecutor.CoreMemoryMap.activeChip != null )
					{
						uint srcAddr = (uint)(addrhi | addrlo);
						uint destAddr = 0x2100 | bbad;
						bool inc = (dmap & 0x80) == 0;
						masterExecutor.CoreMemoryMap.activeChip.OnDMA( i, srcAddr, destAddr, numBytes, inc );
					}
				}
			}

		}
	}

	public bool IsDMAActive ()
	{
		return ppuData._dmaActive != 0;
	}


	/// <summary>
	/// Runs one transfer unit for the lowest-numbered active channel and returns, so channel 0
	/// finishes before channel 1 starts; each byte costs 8 cycles.
	/// </summary>
	public void UpdateDMA (ref int cycles)
	{
		if( ppuData._dmaActive != 0 )
		{
			int activeChan = (int)ppuData._dmaActive;
			for (int idx = 0; idx < 8; idx++)
			{
				if( ( activeChan & ( 1 << idx ) ) != 0 )
				{
					activeDMAChannel = idx;
					TransferDMA( idx, ref cycles );
					activeDMAChannel = -1;
					//one transfer per cycle
					return;
				}
			}
		}
	}

	/// <summary>
	/// Moves one unit of the channel's mode (one to four bytes), then writes the remaining count
	/// and source address back to the channel registers, and retires the channel once the count
	/// reaches 0.
	/// </summary>
	private void TransferDMA (int chan, ref int cycles)
	{
		int dmaBase = 0x2300 + chan * 16;
		byte dmap = _ioMemory[dmaBase + 0x0];
		uint bbad = _ioMemory[dmaBase + 0x1];
		int numBytes = ( _ioMemory[dmaBase + 0x6] << 8 ) | _ioMemory[dmaBase + 0x5];
		if( numBytes == 0 )
		{
			//$00,0000 = $01,0000
			numBytes = 0x10000;
		}
		int addrlo = ( _ioMemory[dmaBase + 0x3] << 8 ) | _ioMemory[dmaBase + 0x2];
		int addrhi = ( _ioMemory[dmaBase + 0x4] << 16 );

		int bytesTransferred = 0;
		// Bits 3-4 of the control byte: 0x00 steps the source address up, 0x10 steps it down, and
		// 0x08 or 0x18 keep it fixed.
		int offset;
		switch( dmap & 0x18 )
		{
			case 0x00:
				offset = 1;
				break;
			case 0x10:
				offset = -1;
				break;
			case 0x08:
			case 0x18:
			default:
				offset = 0;
				break;
		}

		//Different DMAP modes
		if( ( dmap & 0x80 ) == 0 )
		{
			// Bit 7 clear moves memory to registers through TransferDMAMemD0, and set moves
			// registers to memory through TransferDMAMemD1. The offsets give the register pattern:
			// mode 1 is B then B+1, mode 3 is B, B, B+1, B+1, mode 4 is B to B+3, and mode 5 is B,
			// B+1, B, B+1.
			switch( dmap & 0x07 )
			{
				case 0:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 1:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 2:
				case 6:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 3:
				case 7:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 4:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 2, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 3, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 5:
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD0( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
			}
		}
		else
		{
			switch( dmap & 0x07 )
			{
				case 0:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 1:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 2:
				case 6:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 3:
				case 7:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 4:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 2, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 3, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
				case 5:
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 0, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					TransferDMAMemD1( addrhi, bbad, offset, 1, ref addrlo, ref numBytes, ref bytesTransferred, ref cycles );
					break;
			}
		}

		// A count of 0x10000 that has dropped to 0xFFFF shows as 0xFFFF, and a count that reached
		// 0 shows as 0.
		_ioMemory[dmaBase + 0x6] = ( byte )( ( numBytes >> 8 ) & 0xFF );
		_ioMemory[dmaBase + 0x5] = ( byte )( ( numBytes ) & 0xFF );
		_ioMemory[dmaBase + 0x3] = ( byte )( ( addrlo >> 8 ) & 0xFF );
		_ioMemory[dmaBase + 0x2] = ( byte )( ( addrlo ) & 0xFF );
		if( numBytes <= 0 )
		{
			ppuData._dmaActive &= ~( uint )( 1 << chan );
		}
	}

	/// <summary>
	/// Moves one byte from bank addrHi plus addrLo to register 0x2100 + ((addrPPU + addrOfs) &amp;
	/// 0xFF) through WriteIO, so the write gets all of WriteIO's side effects. Once bytesLeft is 0
	/// it does nothing, which ends a unit early when the count runs out mid-pattern.
	/// </summary>
	private void TransferDMAMemD0 (int addrHi, uint addrPPU, int addrInc, int addrOfs, ref int addrLo, ref int bytesLeft, ref int bytesTransferred, ref int cycles, bool debug = false)
	{
		if( bytesLeft > 0 )
		{
			byte val = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
			WriteIO( ( ( uint )( addrPPU + addrOfs ) & 0xFF ) + 0x2100, val );
			masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 8 );
			if( debug )
			{
				UnityEngine.Debug.Log( "DMAD0: " + ( ( ( uint )( addrPPU + addrOfs ) & 0xFF ) + 0x2100 ).ToString( "X4" ) + " " + ( addrHi + addrLo ).ToString( "X6" ) + " " + val.ToString( "X2" ) );
			}
			// The address wraps within its 16 bits, and the bank never changes.
			addrLo = ( addrLo + addrInc ) & 0xFFFF;
			bytesLeft--;
			bytesTransferred++;
		}
	}

	/// <summary>
	/// Reverse direction: reads the register through ReadIO, with side effects such as VRAM address
	/// increments, and stores the byte into memory.
	/// </summary>
	private void TransferDMAMemD1 (int addrHi, uint addrPPU, int addrInc, int addrOfs, ref int addrLo, ref int bytesLeft, ref int bytesTransferred, ref int cycles)
	{
		if( bytesLeft > 0 )
		{
			byte val = ReadIO( ( ( uint )( addrPPU + addrOfs ) & 0xFF ) + 0x2100 );
			masterExecutor.CoreMemoryMap.WriteMem( ( uint )( addrHi + addrLo ), val );
			masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 8 );
			addrLo = ( addrLo + addrInc ) & 0xFFFF;
			bytesLeft--;
			bytesTransferred++;
		}
	}

	/// <summary>
	/// Logs a channel's control byte, register, 24-bit address and count.
	/// </summary>
	private void DebugDMA (int chan)
	{
		int dmaBase = 0x2300 + chan * 16;
		UnityEngine.Debug.Log( "  DMA" + chan + " " + _ioMemory[dmaBase + 0x0].ToString( "X2" ) + " 0x21" + _ioMemory[dmaBase + 0x1].ToString( "X2" )
			+ " " + _ioMemory[dmaBase + 0x4].ToString( "X2" ) + _ioMemory[dmaBase + 0x3].ToString( "X2" ) + _ioMemory[dmaBase + 0x2].ToString( "X2" )
			+ " CT:" + _ioMemory[dmaBase + 0x6].ToString( "X2" ) + _ioMemory[dmaBase + 0x5].ToString( "X2" ) );
	}

	public void WriteHDMA (byte val)
	{
		if( val != 0 && debugHDMA )
		{
			UnityEngine.Debug.Log( "HDMA Enable: " + val.ToString( "X2" ) + " " + GetFrameInfo() );
		}
	}

	/// <summary>
	/// At frame start, every channel enabled in the stored 0x420C byte is set to transfer, loads
	/// its table address, reads the first line counter and, in indirect mode, the indirect address.
	/// The cost is 18 cycles if any channel is enabled, plus 8 per channel and 16 more per indirect
	/// channel.
	/// </summary>
	public void StartHDMA (ref int cycles)
	{
		int activeChannels = _ioMemory[0x220C];
		ppuData._doTransferHDMA = activeChannels;

		ppuData._terminatedHDMA = 0;

		if( activeChannels != 0 )
		{
			//Add 18 cycles whenever doHDMATransfer is not 0
			masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 18 );
		}

		for (int i = 0; i < 8; i++)
		{
			if( ( activeChannels & ( 1 << i ) ) != 0 )
			{
				masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 8 );

				int hdmaBase = 0x2300 + 0x10 * i;
				_ioMemory[hdmaBase + 0x8] = _ioMemory[hdmaBase + 0x2]; //initial addr low
				_ioMemory[hdmaBase + 0x9] = _ioMemory[hdmaBase + 0x3]; //initial addr hi
				int addrHi = _ioMemory[hdmaBase + 0x4] << 16;
				int addrLo = _ioMemory[hdmaBase + 0x2] + ( _ioMemory[hdmaBase + 0x3] << 8 );
				// The first table byte is the line counter, and the table pointer moves past it.
				_ioMemory[hdmaBase + 0xA] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) ); //reset line counter
				addrLo = ( addrLo + 1 ) & 0xFFFF;
                //line counter 0: terminate the given HDMA channel
				if( _ioMemory[hdmaBase + 0xA] == 0 )
				{
					// A zero counter ends the channel for this frame.
					ppuData._terminatedHDMA |= ( 1 << i );
				}
                //else when indirect mode turned on
				else if( ( _ioMemory[hdmaBase + 0x0] & 0x40 ) != 0 )
				{
					//additional latency for these transfers
					_ioMemory[hdmaBase + 0x5] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
					addrLo = ( addrLo + 1 ) & 0xFFFF;
					_ioMemory[hdmaBase + 0x6] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
					addrLo = ( addrLo + 1 ) & 0xFFFF;

					masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 16 );

					if( debugHDMA )
					{
						UnityEngine.Debug.Log( "  IADDR: " + _ioMemory[hdmaBase + 0x7].ToString( "X2" ) + _ioMemory[hdmaBase + 0x6].ToString( "X2" ) + _ioMemory[hdmaBase + 0x5].ToString( "X2" ) );
					}
				}
				// The table pointer ends up past every byte read; the bank for indirect data stays
				// in the byte at offset 7.
				_ioMemory[hdmaBase + 0x8] = ( byte )( addrLo & 0xFF );
				_ioMemory[hdmaBase + 0x9] = ( byte )( addrLo >> 8 );
			}
		}
	}

	/// <summary>
	/// Advances every enabled, unterminated channel by one line: transfer if flagged, decrement the
	/// counter, then reload from the table when its low 7 bits reach 0. With bit 7 clear the data
	/// goes out once and the channel idles for the rest of the count; with bit 7 set it goes out
	/// every line. A counter of 0x03 transfers on one line and reloads after three, while 0x83
	/// transfers on all three.
	/// </summary>
	public void UpdateHDMA (int lineNo, ref int cycles)
	{
		int activeChannels = _ioMemory[0x220C];

		//if hdma transfered, add 18 extra cycles. Only once though.
		bool isHDMATransfered = false;

		for( int i = 0; i < 8; i++ )
		{
			if( ( activeChannels & ( 1 << i ) ) != 0 && ( ppuData._terminatedHDMA & ( 1 << i ) ) == 0 )
			{
				masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 8 );
				isHDMATransfered = true;

				int hdmaBase = 0x2300 + 0x10 * i;
				int mask = 1 << i;

				//if performing a transfer, do some bytes
				if( ( ppuData._doTransferHDMA & mask ) != 0 )
				{
					TransferHDMABytes( hdmaBase, ref cycles );
				}

				//one line done, so decrement line counter
				_ioMemory[hdmaBase + 0xA]--;
				// XOR with 0xFF clears only this channel's bit.
				ppuData._doTransferHDMA &= ( mask ^ 0xFF );
				if( ( _ioMemory[hdmaBase + 0xA] & 0x80 ) != 0 )
				{
					//repeat transfer on the next line
					ppuData._doTransferHDMA |= mask;
				}

				if( ( _ioMemory[hdmaBase + 0xA] & 0x7F ) == 0 )
				{
					int addrHi = _ioMemory[hdmaBase + 0x4] << 16;
					int addrLo = _ioMemory[hdmaBase + 0x8] + ( _ioMemory[hdmaBase + 0x9] << 8 );
					// The next entry's counter, read from where the table pointer stopped.
					_ioMemory[hdmaBase + 0xA] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
					addrLo = ( addrLo + 1 ) & 0xFFFF;
					
					if( ( _ioMemory[hdmaBase + 0x0] & 0x40 ) != 0 )
					{
						//additional latency for these transfers
						_ioMemory[hdmaBase + 0x5] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
						addrLo = ( addrLo + 1 ) & 0xFFFF;
						_ioMemory[hdmaBase + 0x6] = masterExecutor.CoreMemoryMap.ReadMem( ( uint )( addrHi + addrLo ) );
						addrLo = ( addrLo + 1 ) & 0xFFFF;

						masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 16 );
						if( debugHDMA )
						{
							UnityEngine.Debug.Log( "  IADDR: " + _ioMemory[hdmaBase + 0x7].ToString( "X2" ) + _ioMemory[hdmaBase + 0x6].ToString( "X2" ) + _ioMemory[hdmaBase + 0x5].ToString( "X2" ) );
						}
					}

					// A zero next counter ends the channel; doTransfer is still set below, but the
					// terminated check keeps later calls from using it.
					if( _ioMemory[hdmaBase + 0xA] == 0 )
					{
						ppuData._terminatedHDMA |= ( 1 << i );
					}
					ppuData._doTransferHDMA |= mask;

					_ioMemory[hdmaBase + 0x8] = ( byte )( addrLo & 0xFF );
					_ioMemory[hdmaBase + 0x9] = ( byte )( addrLo >> 8 );
				}
			}
		}

		if( isHDMATransfered )
		{
			masterExecutor.CPUCore65c816.ConsumeCycles( ref cycles, 18 );
		}
	}

	/// <summary>
	/// Indirect channels move data through the address at offsets 5-6 with the bank at offset 7;
	/// direct ones use the table pointer at offsets 8-9 with the bank at offset 4. The advanced
	/// address is written back to whichever pair was used.
	/// </summary>
	private void TransferHDMABytes( int hdmaBase, ref int cycles )
	{
		if( ( _ioMemory[hdmaBase] & 0x40 ) != 0 )
		{
			//indirect addr
			int addrLo = _ioMemory[hdmaBase + 0x5] + ( _ioMemory[hdmaBase + 0x6] << 8 );
			int addrHi = _ioMemory[hdmaBase + 0x7] << 16;
			HDMATransfer( _ioMemory[hdmaBase], addrHi, _ioMemory[hdmaBase + 0x1], ref addrLo, ref cycles );
			_ioMemory[hdmaBase + 0x5] = ( byte )( addrLo & 0xFF );
			_ioMemory[hdmaBase + 0x6] = ( byte )( addrLo >> 8 );
		}
		else
		{
			int addrLo = _ioMemory[hdmaBase + 0x8] + ( _ioMemory[hdmaBase + 0x9] << 8 );
			int addrHi = _ioMemory[hdmaBase + 0x4] << 16;
			HDMATransfer( _ioMemory[hdmaBase], addrHi, _ioMemory[hdmaBase + 0x1], ref addrLo, ref cycles );
			_ioMemory[hdmaBase + 0x8] = ( byte )( addrLo & 0xFF );
			_ioMemory[hdmaBase + 0x9] = ( byte )( addrLo >> 8 );
		}
	}

	/// <summary>
	/// Moves one unit in the same register patterns as TransferDMA, always stepping the address up;
	/// bytesLeft starts far above the largest unit of 4 bytes, so no byte is skipped.
	/// </summary>
	private void HDMATransfer (int dmap, int addrHi, uint addrPPU, ref int addrLo, ref  int cycles)
	{
		int addrInc = 1;
		int bytesLeft = 10000;
		int bytesTransferred = 0;
		if( ( dmap & 0x80 ) == 0 )
		{
			switch (dmap & 7)
			{
				case 0:
				default:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
				case 1:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
				case 2:
				case 6:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
				case 3:
				case 7:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
				case 4:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 2, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 3, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
				case 5:
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					TransferDMAMemD0( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles, debugHDMA);
					break;
			}
		}
		else
		{
			switch (dmap & 7)
			{
				case 0:
				default:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
				case 1:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
				case 2:
				case 6:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
				case 3:
				case 7:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
				case 4:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 2, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 3, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
				case 5:
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 0, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					TransferDMAMemD1( addrHi, addrPPU, addrInc, 1, ref addrLo, ref bytesLeft, ref bytesTransferred, ref cycles);
					break;
			}
		}
	}

	/// <summary>
	/// Unsigned 8x8 product of bus 0x4202 and 0x4203, stored at 0x4216/0x4217; 200 × 200 = 40000 =
	/// 0x9C40 stores 0x40 then 0x9C. ResetPPU leaves 0x4202 at 0xFF, so writing only 0x4203
	/// multiplies by 255.
	/// </summary>
	private void WriteMult ()
	{
		int multA = _ioMemory[0x2202];
		int multB = _ioMemory[0x2203];
		int res = multA * multB;

		_ioMemory[0x2216] = ( byte )( res & 0xFF );
		_ioMemory[0x2217] = ( byte )( ( res >> 8 ) & 0xFF );
	}

	/// <summary>
	/// 16-bit dividend at 0x4204/0x4205 over the 8-bit divisor at 0x4206; the quotient goes to
	/// 0x4214/0x4215 and the remainder to 0x4216/0x4217, the same bytes as the product. 1000/7
	/// gives 142 remainder 6, and a zero divisor gives quotient 0xFFFF with the dividend as
	/// remainder.
	/// </summary>
	private void WriteDiv ()
	{
		int dividend = _ioMemory[0x2204] | ( _ioMemory[0x2205] << 8 );
		int divisor = _ioMemory[0x2206];
		int quotient = 0, remainder = 0;
		if( divisor > 0 )
		{
			quotient = dividend / divisor;
			remainder = dividend % divisor;
		}
		else
		{
			quotient = 0xFFFF;
			remainder = dividend;
		}

		_ioMemory[0x2214] = ( byte )( quotient & 0xFF );
		_ioMemory[0x2215] = ( byte )( ( quotient >> 8 ) & 0xFF );

		_ioMemory[0x2216] = ( byte )( remainder & 0xFF );
		_ioMemory[0x2217] = ( byte )( ( remainder >> 8 ) & 0xFF );
	}


	/// <summary>
	/// Each write shifts the previous value down one byte and puts the new byte on top, so two
	/// writes, low then high, form the register; 0x34 then 0x12 gives 0x1234.
	/// </summary>
	private void SetMode7A (byte val)
	{
		ppuData._m7A = ( ( ppuData._m7A >> 8 ) | ( val << 8) ) & 0xFFFF;
	}

	/// <summary>
	/// Besides updating the register, multiplies the just-written byte as signed 8-bit by the
	/// signed 16-bit A value and stores the 24-bit product at bus 0x2134-0x2136; A = 0x0100 with
	/// byte 0xFF gives -256, stored as 0x00, 0xFF, 0xFF.
	/// </summary>
	private void SetMode7B (byte val)
	{
		ppuData._m7B = ( ( ppuData._m7B >> 8 ) | ( val << 8 ) ) & 0xFFFF;

		int product = (((sbyte)val) * (short)(ppuData._m7A));
		_ioMemory[0x134] = ( byte )( product & 0xFF );
		_ioMemory[0x135] = ( byte )( ( product >> 8 ) & 0xFF );
		_ioMemory[0x136] = ( byte )( ( product >> 16 ) & 0xFF );
	}

	/// <summary>
	/// Same byte-shifting assembly as SetMode7A with no side effects, as are D, X and Y below.
	/// </summary>
	private void SetMode7C (byte val)
	{
		ppuData._m7C = ( ( ppuData._m7C >> 8 ) | ( val << 8 ) ) & 0xFFFF;
	}



	private void SetMode7D (byte val)
	{
		ppuData._m7D = ( ( ppuData._m7D >> 8 ) | ( val << 8 ) ) & 0xFFFF;
	}

	private void SetMode7X (byte val)
	{
		ppuData._m7X = ( ( ppuData._m7X >> 8 ) | ( val << 8 ) ) & 0xFFFF;
	}

	private void SetMode7Y (byte val)
	{
		ppuData._m7Y = ( ( ppuData._m7Y >> 8 ) | ( val << 8 ) ) & 0xFFFF;
	}


	/// <summary>
	/// Line, frame and the 0x2100 byte, for debug messages.
	/// </summary>
	private string GetFrameInfo ()
	{
		return "(LN:" + masterExecutor.GetLineNo() + " FR:" + masterExecutor.GetFrameNo() + " FB:" + _ioMemory[kScreenDisplay].ToString("X2") + ")";
	}

	public byte GetNmiIrqValue()
	{
		return _ioMemory[kNmiIrqJoyEnable];
	}

	/// <summary>
	/// 9-bit values from the stored IRQ position register pairs.
	/// </summary>
	public int GetIrqVValue()
	{
		return ( _ioMemory[0x2209] | ( _ioMemory[0x220A] << 8 ) ) & 0x01FF;
	}

	public int GetIrqHValue()
	{
		return ( _ioMemory[0x2207] | ( _ioMemory[0x2208] << 8 ) ) & 0x01FF;
	}

	/// <summary>
	/// Unity calls this every frame, turning HDMA logging off again, so enabling it lasts at most
	/// until the next frame.
	/// </summary>
	private void Update()
	{
		if( debugHDMA )
		{
			debugHDMA = false;
		}
	}
}
