using System.Collections.Generic;
using UnityEngine;

public class CPU65c816 : MonoBehaviour
{
    // memory map
    MemoryMap mm;
	private bool prevEn;
	
	// the cycle count at which the current instruction
	// started
    public int instructionStartCycles;
	

    // registers
	private int regA;
	/// <summary>
	/// Index registers hold 0 to 0xFFFF; whenever flagX becomes or is set, SEP, PLP, XCE, MVN, MVP
	/// and SetState clear their high bytes, and 8-bit loads store only one byte.
	/// </summary>
	private int regX;
	private int regY;
	/// <summary>
	/// Stack pointer; while flagE is set, every update keeps the low byte and forces bit 8,
	/// confining it to 0x100..0x1FF.
	/// </summary>
	private uint regS;
	/// <summary>
	/// Data bank kept already shifted into bits 16..23, so addressing helpers add it straight to a
	/// 16-bit offset; bank 0x7E is stored as 0x7E0000.
	/// </summary>
	private uint regDB;
	/// <summary>
	/// Direct page base, a 16-bit value added to one-byte direct operands; when its low byte is not
	/// zero, direct modes charge one extra internal cycle.
	/// </summary>
	private uint regD;
	/// <summary>
	/// Program bank, pre-shifted like regDB, so regPB + regPC is the 24-bit fetch address.
	/// </summary>
	private uint regPB;
	/// <summary>
	/// Kept within 0..0xFFFF by masking after every increment, so sequential fetches wrap inside
	/// the program bank instead of carrying into regPB.
	/// </summary>
	private uint regPC;

	// flags
	private bool flagN; // sign
	private bool flagC; // carry
	private bool flagV; // overflow
	/// <summary>
	/// When set, accumulator operations use only the low byte of regA and leave its high byte
	/// unchanged.
	/// </summary>
	private bool flagM; // accumulator register size
	/// <summary>
	/// When set, X and Y are treated as 8-bit and their high bytes are cleared wherever the mode is
	/// entered.
	/// </summary>
	private bool flagX; // index register size
	private bool flagD; // decimal mode
	private bool flagI; // interrupt disable flag
	private bool flagZ; // zero
	/// <summary>
	/// While set, SetState, PLP, RTI, REP, SEP and XCE keep flagM and flagX true, and stack updates
	/// stay in page one; XCE swaps this flag with flagC.
	/// </summary>
	private bool flagE; // emulation mode

	/// <summary>
	/// Combined IRQ level, true while the PPU source or the special-chip source is active; only
	/// UpdateIRQLine recomputes it, and the main loop takes an IRQ from it only when flagI is
	/// clear.
	/// </summary>
	private bool irqLow;
	/// <summary>
	/// Marks the NMI as asserted; NMIPending queues an NMI only while this is false, which makes
	/// NMI edge-triggered, and WAI keeps repeating while neither this nor irqLow is set.
	/// </summary>
	private bool nmiLow;
	/// <summary>
	/// Always mirrors irqLow after UpdateIRQLine runs; it is saved and restored with the state.
	/// </summary>
	private bool irqPending;
	/// <summary>
	/// Checked by the main loop ahead of IRQ, so NMI wins when both are waiting; cleared after
	/// PerformNMI and by ClearNMILow or ClearNMIPending.
	/// </summary>
	private bool nmiPending;
	private bool delayInterrupts;

	/// <summary>
	/// PPU H/V timer source of the IRQ line, raised by IRQPending and dropped by ClearIRQLow or
	/// ClearIRQPending.
	/// </summary>
	private bool ppuIrqActive;
	/// <summary>
	/// Second IRQ source driven only by SetSpecialChipIRQ; it keeps irqLow raised even after the
	/// PPU source is cleared.
	/// </summary>
	private bool specialChipIrqActive;
	/// <summary>
	/// True only while ExecuteWRAMRefreshInternal runs, so the due check in ConsumeCycles cannot
	/// start the same refresh a second time while it is in progress.
	/// </summary>
	bool wramRefreshActive;
	/// <summary>
	/// Ensures the "WRAM Refresh Requested" trace line is written once per request even though
	/// ConsumeCycles checks for it twice on every call.
	/// </summary>
	bool wramRefreshLoggedRequest;
	/// <summary>
	/// Whether the current line can raise an H/V IRQ, set by CheckIRQActivethisLine; while it is
	/// false and irqNMIChanged is clear, the per-pixel IRQ scan is skipped entirely.
	/// </summary>
	private bool irqActive;

    // cycle-related
    private byte[] curMemorySpeed;
    /// <summary>
    /// Cycle-cost tables with 0x8000 entries, one per 512-byte block of the 24-bit space;
    /// Initialize fills both and SetROMSpeed picks which one curMemorySpeed refers to.
    /// </summary>
    private byte[] slowROMMemorySpeed;
    private byte[] fastROMMemorySpeed;
    /// <summary>
    /// Cost charged for each internal operation that does not touch the bus; it equals the cheapest
    /// entry in the speed tables.
    /// </summary>
    private const int kNonMemoryCycle = 6;
    private const int kDMACycle = 8;
	private const int kCyclesPerScanline = 1364;
	/// <summary>
	/// Supplies the reset, NMI and IRQ vectors and the native-mode COP vector that the interrupt
	/// entry code jumps to.
	/// </summary>
	private RomLoader.RomInfo romInfo;

    /// <summary>
    /// Supplies the current line and pixel, the trace writer and the debug switches that the core
    /// reads on every step.
    /// </summary>
    public MasterExecutor masterExecutor;
    CPUSPC700 spc700cpu;
    SNESPPU snesppu;

    /// <summary>
    /// Cycle count inside the current call, copied from the caller's ref argument at entry and
    /// written back at exit; every ConsumeCycles call from the instruction helpers advances it.
    /// </summary>
    public int numCycles;

	/// <summary>
	/// SPC700 progress counter handed to SPC700NextInstruction and ExecuteInstructionsSPC700 and
	/// copied back to the caller after each run.
	/// </summary>
	public int numSPCCycles;
	
	/// <summary>
	/// Next horizontal position not yet tested for an IRQ match; ProcessIRQLineExecution walks it
	/// forward to the current pixel, so each position is tested once.
	/// </summary>
	private int hIRQPos;
	private System.Collections.Generic.List<int> startEI = new System.Collections.Generic.List<int>();
private System.Collections.Generic.List<int> endEI = new System.Collections.Generic.List<int>();

	/// <summary>
	/// Cycles since ResetCPU, never reset per call; port visibility times, WRAM refresh requests
	/// and trace stamps are all expressed in this count.
	/// </summary>
	private long totalCycles;
	/// <summary>
	/// -1 means no refresh is requested; any other value is the totalCycles time at which the
	/// requested refresh becomes due.
	/// </summary>
	public long wramRefreshRequestTotalCycle = -1;
	/// <summary>
	/// Idle cycles the main loop burns after ResetCPU before it fetches the first opcode.
	/// </summary>
	private int startupDelayCycles;

	// SPC700 related ports 
    // I don't want to touch the SPC700 since it's finally working and setting these
	// correctly is pretty damn difficult, so I've just made additional ones to 
	// communicate between the 65816 and the code in GetSPCPort and SetSPCPort. 
	public byte spcPort2140;
    public byte spcPort2141;
    public byte spcPort2142;
    public byte spcPort2143;
	public byte spcPort2140_old;
    public byte spcPort2141_old;
    public byte spcPort2142_old;
    public byte spcPort2143_old;
    /// <summary>
    /// A read on the SPC700 side sees the current byte once its adjusted time reaches this value
    /// and the _old byte before that; ResetCPU sets -1 so the first value is seen at once.
    /// </summary>
    public long spcPort2140_visible;
    public long spcPort2141_visible;
    public long spcPort2142_visible;
    public long spcPort2143_visible;
	
    /// <summary>
    /// Bytes written by the SPC700 for the 65816 to read, using the same current, old and
    /// visible-time scheme as the 2140 group.
    /// </summary>
    public byte spcPortf4;
    public byte spcPortf5;
    public byte spcPortf6;
    public byte spcPortf7;
    public byte spcPortf4_old;
    public byte spcPortf5_old;
    public byte spcPortf6_old;
    public byte spcPortf7_old;
    /// <summary>
    /// GetSPCPortf4 and its siblings compare this with totalCycles; the SPC700 writer sets it a
    /// little in the future.
    /// </summary>
    public long spcPortf4_visible;
    public long spcPortf5_visible;
    public long spcPortf6_visible;
    public long spcPortf7_visible;
	
	/// <summary>
	/// Running total since reset, unlike numCycles, which only counts within one call.
	/// </summary>
	public long GetTotalCycles()
	{
		return totalCycles;	
	}

	/// <summary>
	/// With totalCycles 10000 and numCycles 400 the base is 9600, the total at which this call's
	/// counter stood at zero.
	/// </summary>
	public long GetBaseCycles()
	{	
		// Base cycles is so that normal DMA or WRAM
		// Refresh can catch up state and skip or subtract
		// da cycles, but normal execution has to execute
		// 1 by 1
		return totalCycles - numCycles;
	}
	
	public long GetTotalSPCCycles()
	{
		// Some games rely on single-cycle stuff for SPC sync
		// like KI2/KI3. So we need an independent total
		// SPC cycle counter that basically resets only
		// at the beginning of each opcode. Hopefully this
		// fits every game...
		long spcCycles = (spc700cpu != null) ? 
		    spc700cpu.GetNumCycles() : numSPCCycles;
		// The SPC count is divided by 100 with integer division before it is added to the base;
		// base 9600 with 2500 SPC cycles gives 9625. When no SPC700 core is attached, the
		// numSPCCycles field is used instead.
		return totalCycles - numCycles + spcCycles / 100;
	}
	
	
	// Get ports from SPC700, takes timing into account to simulate
	// race conditions
    public byte GetSPCPort2140()
	{
		// Read from the SPC700 side: the current SPC-adjusted time decides whether the 65816's
		// last write to this port is already visible.
		long totalSPCCycles = GetTotalSPCCycles();

        byte retval;
		// Before the visible time the previous byte is returned, which reproduces a read that
		// races a write.
		if (totalSPCCycles >= spcPort2140_visible)
			retval = spcPort2140;
		else
			retval = spcPort2140_old;
		
		// The trace line records the value returned and the time the write became visible, which
		// is enough to rebuild the race afterwards.
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 READ F4: " + 
		        retval.ToString("X2") + " (65816 write visible at " +
		         spcPort2140_visible.ToString() + ")");
		return retval;
	}

    public byte GetSPCPort2141()
	{
		// Same timing rule as port 2140, for the second port.
		long totalSPCCycles = GetTotalSPCCycles();

        byte retval;
		if (totalSPCCycles >= spcPort2141_visible)
			retval = spcPort2141;
		else
			retval = spcPort2141_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 READ F5: " + 
		        retval.ToString("X2") + " (65816 write visible at " +
		         spcPort2141_visible.ToString() + ")");
		return retval;
	}

    public byte GetSPCPort2142()
	{
		// Same timing rule as port 2140, for the third port.
		long totalSPCCycles = GetTotalSPCCycles();

        byte retval;
		if (totalSPCCycles >= spcPort2142_visible)
			retval = spcPort2142;
		else
			retval = spcPort2142_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 READ F6: " + 
		        retval.ToString("X2") + " (65816 write visible at " +
		         spcPort2142_visible.ToString() + ")");
		return retval;
	}

    public byte GetSPCPort2143()
	{
		// Same timing rule as port 2140, for the fourth port.
		long totalSPCCycles = GetTotalSPCCycles();

        byte retval;
		if (totalSPCCycles >= spcPort2143_visible)
			retval = spcPort2143;
		else
			retval = spcPort2143_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 READ F7: " + 
		        retval.ToString("X2") + " (65816 write visible at " +
		         spcPort2143_visible.ToString() + ")");
		return retval;
	}
    /// <summary>
    /// Read from the 65816 side: the byte the SPC700 last wrote is returned only once totalCycles
    /// has reached the time SetSPCPortf4 stamped; before that the previous byte is returned.
    /// </summary>
    public byte GetSPCPortf4() 
	{
		byte retval;
		if (totalCycles >= spcPortf4_visible)
			retval = spcPortf4;
		else
			retval = spcPortf4_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 READ 2140: " + 
		        retval.ToString("X2") + " (SPC700 write visible at " + 
		        spcPortf4_visible.ToString() + ")");
		return retval;
	}

    /// <summary>
    /// Same rule as GetSPCPortf4, for the second port in this direction.
    /// </summary>
    public byte GetSPCPortf5() 
	{
		byte retval;
		if (totalCycles >= spcPortf5_visible)
			retval = spcPortf5;
		else
			retval = spcPortf5_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 READ 2141: " + 
		        retval.ToString("X2") + " (SPC700 write visible at " + 
		        spcPortf5_visible.ToString() + ")");
		return retval;
	}

    /// <summary>
    /// Same rule as GetSPCPortf4, for the third port in this direction.
    /// </summary>
    public byte GetSPCPortf6() 
	{
		byte retval;
		if (totalCycles >= spcPortf6_visible)
			retval = spcPortf6;
		else
			retval = spcPortf6_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 READ 2142: " + 
		        retval.ToString("X2") + " (SPC700 write visible at " + 
		        spcPortf6_visible.ToString() + ")");
		return retval;
	}

    /// <summary>
    /// Same rule as GetSPCPortf4, for the fourth port in this direction.
    /// </summary>
    public byte GetSPCPortf7() 
	{
		byte retval;
		if (totalCycles >= spcPortf7_visible)
			retval = spcPortf7;
		else
			retval = spcPortf7_old;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 READ 2143: " + 
		        retval.ToString("X2") + " (SPC700 write visible at " + 
		        spcPortf7_visible.ToString() + ")");
		return retval;
	}

    /// <summary>
    /// A 65816 write to port 2140: the prior byte is kept for readers that are still behind, and
    /// visibility starts at the current totalCycles with no added delay.
    /// </summary>
    public void SetSPCPort2140(byte val)
	{
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 WRITE 2140: " + val.ToString("X2"));
		// The current byte must be copied to _old before it is overwritten, or a lagging reader
		// would get the new value early.
		spcPort2140_old = spcPort2140;
		spcPort2140 = val;
		spcPort2140_visible = totalCycles;
	}

    /// <summary>
    /// Same three-step update as SetSPCPort2140, for the second port.
    /// </summary>
    public void SetSPCPort2141(byte val) 
	{
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 WRITE 2141: " + val.ToString("X2"));
		spcPort2141_old = spcPort2141;
		spcPort2141 = val;
		spcPort2141_visible = totalCycles;
	}
	
    /// <summary>
    /// Same three-step update as SetSPCPort2140, for the third port.
    /// </summary>
    public void SetSPCPort2142(byte val)
	{
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 WRITE 2142: " + val.ToString("X2"));
		spcPort2142_old = spcPort2142;
		spcPort2142 = val;
		spcPort2142_visible = totalCycles;
	}

    /// <summary>
    /// Same three-step update as SetSPCPort2140, for the fourth port.
    /// </summary>
    public void SetSPCPort2143(byte val)
	{
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalCycles, "65816 WRITE 2143: " + val.ToString("X2"));
		spcPort2143_old = spcPort2143;
		spcPort2143 = val;
		spcPort2143_visible = totalCycles;
	}
	
	// Main CPU-APU communication sync stuff
	// Only kind of hacky. The only two games I know that REALLY 
	// depends on sync for SPC700 communications are KI2/KI3.
	// They haven't worked really at all. Now both work perfect.
	// Other games appreciate this too, though not nearly as
	// sensitive. Let's just give them all the same treatment.
    public void SetSPCPortf4(byte val, int cycles)
	{ // just targeting much more aggressive sync for KI2/KI3
	  // which need sync so bad, and well nothing else seems to be affected
		long totalSPCCycles = GetTotalSPCCycles();
		// The write becomes visible cycles * 21 units later on the SPC-adjusted clock; at time
		// 9625 with cycles 2 the 65816 keeps reading the old byte until 9667.
		long visibleSPCCycles = totalSPCCycles + cycles * 21;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 WRITE F4: " + 
		        val.ToString("X2") + " (visible at " + visibleSPCCycles.ToString() + ")");
		// The old byte is saved first, so reads before the visible time still return it.
		spcPortf4_old = spcPortf4;
		spcPortf4 = val;
		spcPortf4_visible = visibleSPCCycles;
	}

    public void SetSPCPortf5(byte val, int cycles) 
	{ // just targeting much more aggressive sync for KI2/KI3
	  // which need sync so bad, and well nothing else seems to be affected
		long totalSPCCycles = GetTotalSPCCycles();
		// Same delayed visibility as SetSPCPortf4; at time 500 with cycles 3 the byte appears at
		// 563.
		long visibleSPCCycles = totalSPCCycles + cycles * 21;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 WRITE F5: " + 
		        val.ToString("X2") + " (visible at " + visibleSPCCycles.ToString() + ")");
		spcPortf5_old = spcPortf5;
		spcPortf5 = val;
		spcPortf5_visible = visibleSPCCycles;
	}

    public void SetSPCPortf6(byte val, int cycles) 
	{ // just targeting much more aggressive sync for KI2/KI3
	  // which need sync so bad, and well nothing else seems to be affected
		long totalSPCCycles = GetTotalSPCCycles();
		// Same delayed visibility as SetSPCPortf4, for the third port.
		long visibleSPCCycles = totalSPCCycles + cycles * 21;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 WRITE F6: " + 
		        val.ToString("X2") + " (visible at " + visibleSPCCycles.ToString() + ")");
		spcPortf6_old = spcPortf6;
		spcPortf6 = val;
		spcPortf6_visible = visibleSPCCycles;
	}

    public void SetSPCPortf7(byte val, int cycles)
	{ // just targeting much more aggressive sync for KI2/KI3
	  // which need sync so bad, and well nothing else seems to be affected
		long totalSPCCycles = GetTotalSPCCycles();
		// Same delayed visibility as SetSPCPortf4, for the fourth port.
		long visibleSPCCycles = totalSPCCycles + cycles * 21;
		
		if (masterExecutor.enableSPCTrace)
		    masterExecutor.LogSPCTrace(totalSPCCycles, "SPC700 WRITE F7: " + 
		        val.ToString("X2") + " (visible at " + visibleSPCCycles.ToString() + ")");
		spcPortf7_old = spcPortf7;
		spcPortf7 = val;
		spcPortf7_visible = visibleSPCCycles;
	}

    /// <summary>
    /// Builds a new snapshot with the same field set that StoreState and SetState use; a field
    /// added to any one of them must be added to all three and to SaveState65816.
    /// </summary>
    public SaveState65816 GetSaveState()
    {
        SaveState65816 saveState = new SaveState65816();

        saveState.regA = this.regA;
        saveState.regX = this.regX;
        saveState.regY = this.regY;
        saveState.regS = this.regS;
        saveState.regDB = this.regDB;
        saveState.regD = this.regD;
        saveState.regPB = this.regPB;
        saveState.regPC = this.regPC;

        saveState.flagN = this.flagN;
        saveState.flagC = this.flagC;
        saveState.flagV = this.flagV;
        saveState.flagM = this.flagM;
        saveState.flagX = this.flagX;
        saveState.flagD = this.flagD;
        saveState.flagI = this.flagI;
        saveState.flagZ = this.flagZ;
        saveState.flagE = this.flagE;
		
		// Only the current port bytes are copied here; their _old and _visible partners are copied
		// further down.
		saveState.spcPort2140 = this.spcPort2140;
		saveState.spcPort2141 = this.spcPort2141;
		saveState.spcPort2142 = this.spcPort2142;
		saveState.spcPort2143 = this.spcPort2143;
		saveState.spcPortf4 = this.spcPortf4;
		saveState.spcPortf5 = this.spcPortf5;
		saveState.spcPortf6 = this.spcPortf6;
		saveState.spcPortf7 = this.spcPortf7;
		
		saveState.irqLow = this.irqLow;
        saveState.nmiLow = this.nmiLow;
        saveState.irqPending = this.irqPending;
        saveState.nmiPending = this.nmiPending;
		saveState.ppuIrqActive = this.ppuIrqActive;
		saveState.specialChipIrqActive = this.specialChipIrqActive;
		saveState.delayInterrupts = this.delayInterrupts;
        saveState.hIRQPos = this.hIRQPos;

		// Cycle counters are saved because port visibility times and a pending refresh request are
		// measured against totalCycles.
		saveState.totalCycles = this.totalCycles;
		saveState.numCycles = this.numCycles;
		saveState.startupDelayCycles = this.startupDelayCycles;

		saveState.spcPort2140_old = this.spcPort2140_old;
        saveState.spcPort2141_old = this.spcPort2141_old;
        saveState.spcPort2142_old = this.spcPort2142_old;
        saveState.spcPort2143_old = this.spcPort2143_old;
        saveState.spcPort2140_visible = this.spcPort2140_visible;
        saveState.spcPort2141_visible = this.spcPort2141_visible;
        saveState.spcPort2142_visible = this.spcPort2142_visible;
        saveState.spcPort2143_visible = this.spcPort2143_visible;
		
        saveState.spcPortf4_old = this.spcPortf4_old;
        saveState.spcPortf5_old = this.spcPortf5_old;
        saveState.spcPortf6_old = this.spcPortf6_old;
        saveState.spcPortf7_old = this.spcPortf7_old;
        saveState.spcPortf4_visible = this.spcPortf4_visible;
        saveState.spcPortf5_visible = this.spcPortf5_visible;
        saveState.spcPortf6_visible = this.spcPortf6_visible;
        saveState.spcPortf7_visible = this.spcPortf7_visible;
        // A pending WRAM refresh is saved together with its active and logged flags, so a restore
        // resumes the same request.
        saveState.wramRefreshRequestTotalCycle = this.wramRefreshRequestTotalCycle;
        saveState.wramRefreshActive = this.wramRefreshActive;
        saveState.wramRefreshLoggedRequest = this.wramRefreshLoggedRequest;

        return saveState;
    }

    /// <summary>
    /// Fills a snapshot supplied by the caller instead of allocating one; it copies the same fields
    /// as GetSaveState.
    /// </summary>
    public void StoreState(SaveState65816 state)
    {
        state.regA = this.regA;
        state.regX = this.regX;
        state.regY = this.regY;
        state.regS = this.regS;
        state.regDB = this.regDB;
        state.regD = this.regD;
        state.regPB = this.regPB;
        state.regPC = this.regPC;

        state.flagN = this.flagN;
        state.flagC = this.flagC;
        state.flagV = this.flagV;
        state.flagM = this.flagM;
        state.flagX = this.flagX;
        state.flagD = this.flagD;
        state.flagI = this.flagI;
        state.flagZ = this.flagZ;
        state.flagE = this.flagE;
		
		state.spcPort2140 = this.spcPort2140;
		state.spcPort2141 = this.spcPort2141;
		state.spcPort2142 = this.spcPort2142;
		state.spcPort2143 = this.spcPort2143;
		state.spcPortf4 = this.spcPortf4;
		state.spcPortf5 = this.spcPortf5;
		state.spcPortf6 = this.spcPortf6;
		state.spcPortf7 = this.spcPortf7;
		
		state.irqLow = this.irqLow;
        state.nmiLow = this.nmiLow;
        state.irqPending = this.irqPending;
        state.nmiPending = this.nmiPending;
		state.ppuIrqActive = this.ppuIrqActive;
		state.specialChipIrqActive = this.specialChipIrqActive;
		state.delayInterrupts = this.delayInterrupts;
        state.hIRQPos = this.hIRQPos;

		state.totalCycles = this.totalCycles;
		state.numCycles = this.numCycles;
		state.startupDelayCycles = this.startupDelayCycles;

		state.spcPort2140_old = this.spcPort2140_old;
        state.spcPort2141_old = this.spcPort2141_old;
        state.spcPort2142_old = this.spcPort2142_old;
        state.spcPort2143_old = this.spcPort2143_old;
        state.spcPort2140_visible = this.spcPort2140_visible;
        state.spcPort2141_visible = this.spcPort2141_visible;
        state.spcPort2142_visible = this.spcPort2142_visible;
        state.spcPort2143_visible = this.spcPort2143_visible;
		
        state.spcPortf4_old = this.spcPortf4_old;
        state.spcPortf5_old = this.spcPortf5_old;
        state.spcPortf6_old = this.spcPortf6_old;
        state.spcPortf7_old = this.spcPortf7_old;
        state.spcPortf4_visible = this.spcPortf4_visible;
        state.spcPortf5_visible = this.spcPortf5_visible;
        state.spcPortf6_visible = this.spcPortf6_visible;
        state.spcPortf7_visible = this.spcPortf7_visible;
        state.wramRefreshRequestTotalCycle = this.wramRefreshRequestTotalCycle;
        state.wramRefreshActive = this.wramRefreshActive;
        state.wramRefreshLoggedRequest = this.wramRefreshLoggedRequest;
    }

    /// <summary>
    /// Loads every field that GetSaveState writes; curMemorySpeed, irqActive, usedPC and the
    /// attached cores are not in the snapshot and keep their current values.
    /// </summary>
    public void SetState(SaveState65816 state)
    {
        this.regA = state.regA;
        this.regX = state.regX;
        this.regY = state.regY;
        this.regS = state.regS;
        this.regDB = state.regDB;
        this.regD = state.regD;
        this.regPB = state.regPB;
        this.regPC = state.regPC;

        this.flagN = state.flagN;
        this.flagC = state.flagC;
        this.flagV = state.flagV;
        this.flagM = state.flagM;
        this.flagX = state.flagX;
        this.flagD = state.flagD;
        this.flagI = state.flagI;
        this.flagZ = state.flagZ;
        this.flagE = state.flagE;

        // Re-applies the emulation-mode rules after loading, so a snapshot with flagE set cannot
        // leave 16-bit index registers or a stack outside page one; regS 0x1F3A becomes 0x013A.
        if (flagE) {
            flagM = true;
            flagX = true;
            regX &= 0xFF;
            regY &= 0xFF;
            regS = (regS & 0xFF) | 0x100;
        }

		// Port bytes are restored before their _old and _visible partners; the order does not
		// matter, since nothing reads them in between.
		this.spcPort2140 = state.spcPort2140;
		this.spcPort2141 = state.spcPort2141;
		this.spcPort2142 = state.spcPort2142;
		this.spcPort2143 = state.spcPort2143;
		this.spcPortf4 = state.spcPortf4;
		this.spcPortf5 = state.spcPortf5;
		this.spcPortf6 = state.spcPortf6;
		this.spcPortf7 = state.spcPortf7;
		
		this.irqLow = state.irqLow;
        this.nmiLow = state.nmiLow;
        this.irqPending = state.irqPending;
        this.nmiPending = state.nmiPending;
		this.ppuIrqActive = state.ppuIrqActive;
		this.specialChipIrqActive = state.specialChipIrqActive;
		this.delayInterrupts = state.delayInterrupts;
        this.hIRQPos = state.hIRQPos;

		// Restoring totalCycles keeps the saved visibility times and refresh request consistent
		// with the restored clock.
		this.totalCycles = state.totalCycles;
		this.numCycles = state.numCycles;
		this.startupDelayCycles = state.startupDelayCycles;

		this.spcPort2140_old = state.spcPort2140_old;
        this.spcPort2141_old = state.spcPort2141_old;
        this.spcPort2142_old = state.spcPort2142_old;
        this.spcPort2143_old = state.spcPort2143_old;
        this.spcPort2140_visible = state.spcPort2140_visible;
        this.spcPort2141_visible = state.spcPort2141_visible;
        this.spcPort2142_visible = state.spcPort2142_visible;
        this.spcPort2143_visible = state.spcPort2143_visible;
		
        this.spcPortf4_old = state.spcPortf4_old;
        this.spcPortf5_old = state.spcPortf5_old;
        this.spcPortf6_old = state.spcPortf6_old;
        this.spcPortf7_old = state.spcPortf7_old;
        this.spcPortf4_visible = state.spcPortf4_visible;
        this.spcPortf5_visible = state.spcPortf5_visible;
        this.spcPortf6_visible = state.spcPortf6_visible;
        this.spcPortf7_visible = state.spcPortf7_visible;
        this.wramRefreshRequestTotalCycle = state.wramRefreshRequestTotalCycle;
        this.wramRefreshActive = state.wramRefreshActive;
        this.wramRefreshLoggedRequest = state.wramRefreshLoggedRequest;
    }

	/// <summary>
	/// Drops only the PPU source; irqLow stays raised while the special chip is still asserting its
	/// line.
	/// </summary>
	public void ClearIRQLow()
	{
		ppuIrqActive = false;
		UpdateIRQLine();
	}

	/// <summary>
	/// Clearing nmiLow re-arms the edge check in NMIPending and also cancels an NMI that has not
	/// yet been taken.
	/// </summary>
	public void ClearNMILow()
	{
		nmiLow = false;
		nmiPending = false;
	}
	/// <summary>
	/// Cancels a waiting NMI but leaves nmiLow set, so NMIPending ignores further calls until
	/// ClearNMILow.
	/// </summary>
	public void ClearNMIPending()
	{
		nmiPending = false;
	}
	/// <summary>
	/// Has the same effect as ClearIRQLow: only the PPU source is dropped before the line is
	/// recomputed.
	/// </summary>
	public void ClearIRQPending()
	{
		ppuIrqActive = false;
		UpdateIRQLine();
	}
	public bool GetNMILow() { return nmiLow; }
	/// <summary>
	/// Returns the PPU source only, not the combined line that includes the special chip.
	/// </summary>
	public bool GetIRQLow() { return ppuIrqActive; }

    // called from master thread on emulator shutdown
    public void DeInit()
    {
    }

	// called by master thread when CPU core is initialized
	public void Initialize(MasterExecutor masterExe, CPUSPC700 spc700cpu, 
	    SNESPPU ppu)
	{
		// These references must be set before any execution, because ConsumeCycles, the IRQ scan
		// and tracing call them on every step.
		masterExecutor = masterExe;
		this.spc700cpu = spc700cpu;
		this.snesppu = ppu;

		// what are the access times for ROMs?
        int kMaxROMAddrNoSpeed = 0x8000;

        // 0x8000 entries cover the 16 MB space in 512-byte blocks, matching GetMemCycles, which
        // indexes by address >> 9.
        slowROMMemorySpeed = new byte[kMaxROMAddrNoSpeed];
        fastROMMemorySpeed = new byte[kMaxROMAddrNoSpeed];
        
        // just hard code this shit since we're not emulating the real
        // circuitry
        for (int i = 0; i < 0x100; i++)
        {
            // A 64 KB bank spans 0x80 blocks, so bank i starts at table index i << 7; bank 0x80
            // starts at 0x4000.
            int bank = i << 7; // bank $8000 chunks
            for (int j = 0; j < 0x80; j++)
            {
                // ramAddr is the table slot and realAddr the in-bank offset of the block; j = 0x20
                // gives offset 0x4000, which the third range below charges 12 for the whole
                // 0x4000..0x41FF block.
                int ramAddr = bank + j;
                int realAddr = j << 9;

                // first set some defaults
                byte slowMemCycles = 8;
                // Both costs start at 8 and each branch below overwrites them for its region.
                byte fastMemCycles = 8;

                // System area banks 00-3F and 80-BF

                if (i < 0x40 || i >= 0x80 && i < 0xc0)
                {
                    // In banks 00-3F and 80-BF the cost depends on the in-bank offset; the ranges
                    // are tested in ascending order, so each block takes the first range it falls
                    // below.
                    if (realAddr < 0x2000)
                    {
                        slowMemCycles = 8;
                        fastMemCycles = 8;
                    }
                    else if (realAddr < 0x4000)
                    {
                        slowMemCycles = 6;
                        fastMemCycles = 6;
                    }
                    else if (realAddr < 0x4200)
                    {
                        slowMemCycles = 12;
                        fastMemCycles = 12;
                    }
                    else if (realAddr < 0x6000)
                    {
                        slowMemCycles = 6;
                        fastMemCycles = 6;
                    }
                    else if (realAddr < 0x8000)
                    {
                        slowMemCycles = 8;
                        fastMemCycles = 8;
                    }
                    else
                    {
                        // access ROM
                        slowMemCycles = 8;
                        // Fast ROM lowers the cost only in the upper mirror banks 80-BF; banks
                        // 00-3F keep 8 in both tables.
                        if (i >= 0x80)
                            fastMemCycles = 6;
                        else
                            fastMemCycles = 8;
                    }
                }

                // banks 40-7D

                else if (i >= 0x40 && i < 0x7e)
                {
                    // Banks 40-7D cost 8 whatever the ROM speed.
                    slowMemCycles = 8;
                    fastMemCycles = 8;
                }
                // more wram
                else if (i >= 0x7e && i <= 0x7f)
                {
                    slowMemCycles = 8;
                    fastMemCycles = 8;
                }

                // banks C0-FF

                else if (i >= 0xc0)
                {
                    // Banks C0-FF are the other region where fast ROM lowers the cost to 6.
                    fastMemCycles = 6;
                    slowMemCycles = 8;
                }

                // The two tables differ only for ROM in banks 80-BF and for banks C0-FF, so
                // SetROMSpeed affects no other region.
                slowROMMemorySpeed[ramAddr] = slowMemCycles;
                fastROMMemorySpeed[ramAddr] = fastMemCycles;
            }
        }
    }

	// property: get the number of cpu cycles that have passed
	// this frame
	public int GetCurCycles()
	{
		return numCycles;
	}

	// number of cpu cycles executed in the current instruction
	public int GetStepCycles()
	{
		// Valid only during a run; numCycles 412 with instructionStartCycles 400 gives 12 cycles
		// spent so far in this step.
		return numCycles - instructionStartCycles;
	}

	// property: get the PC address
	public uint GetPCAddress()
	{
		// regPB is pre-shifted, so the sum is the 24-bit address; bank 0x80 (0x800000) plus PC
		// 0x8123 gives 0x808123.
		return regPB + regPC;
	}

	// called from master thread to initialize the CPU state when the cart is booted
	public void ResetCPU(RomLoader.RomInfo romInfo, MemoryMap memoryMap)
	{
		// Must follow Initialize: the speed table selected at the end of this method is allocated
		// there.
		this.mm = memoryMap;
		this.romInfo = romInfo;
		totalCycles = 0;
		// The first 199 cycles after reset pass idle in the main loop before any opcode is
		// fetched.
		startupDelayCycles = 199;

		regPB = 0;
		// Execution starts in bank 0 at the cartridge reset vector.
		regPC = romInfo.ResetVec;
		
		regA = 0;
		regX = 0;
		regY = 0;
		// 0x1FD lies in page one, which matches the emulation-mode stack range that flagE sets
		// below.
		regS = 0x1FD;
		regDB = 0;
		regD = 0;

		irqLow = false;
		nmiLow = false;
		irqPending = false;
		ppuIrqActive = false;
		specialChipIrqActive = false;
		
		nmiPending = false;
		delayInterrupts = false;

		
		hIRQPos = 0;
		
        spcPort2140 = 0x00;
        spcPort2141 = 0x00;
        spcPort2142 = 0x00;
        spcPort2143 = 0x00;
		spcPort2140_old = 0x00;
        spcPort2141_old = 0x00;
        spcPort2142_old = 0x00;
        spcPort2143_old = 0x00;
        // A visible time of -1 makes the zero bytes readable at once on both sides.
        spcPort2140_visible = -1;
        spcPort2141_visible = -1;
        spcPort2142_visible = -1;
        spcPort2143_visible = -1;
		
        spcPortf4 = 0x00;
        spcPortf5 = 0x00;
        spcPortf6 = 0x00;
        spcPortf7 = 0x00;
        spcPortf4_old = 0x00;
        spcPortf5_old = 0x00;
        spcPortf6_old = 0x00;
        spcPortf7_old = 0x00;
        spcPortf4_visible = -1;
        spcPortf5_visible = -1;
        spcPortf6_visible = -1;
        spcPortf7_visible = -1;


		flagN = false;
		flagC = false;
		flagV = false;
		// Reset leaves the processor in emulation mode with 8-bit registers and IRQs masked.
		flagM = true;
		flagX = true;
		flagD = false;
		flagI = true;
		flagZ = false;
		flagE = true;
		 // Clears any refresh request left over from an earlier run.
		 wramRefreshRequestTotalCycle = -1;
		wramRefreshActive = false;
		wramRefreshLoggedRequest = false;
		// Slow ROM timing stays in effect until SetROMSpeed selects the fast table.
		curMemorySpeed = slowROMMemorySpeed;
	}


	// deduct a specified amount of cycles, catching up the
	// SPC700, IRQ state and pending WRAM refreshes
	public void ConsumeCycles(ref int cycles, int amount, bool nextIsBus = false)
	{
		// instructions can use up 0 cycles, in which case well just
		// ignore them
		if (amount > 0) {
		
		    // Fast path with no refresh requested: all but the last cycle are added, the SPC700
		    // catches up to that time, then the final cycle is added and IRQ timing is sampled. An
		    // 8-cycle access from 100 lets the SPC run to 107 and ends at 108.
		    if (wramRefreshRequestTotalCycle == -1) {

				cycles += amount - 1;
				totalCycles += amount - 1;
			
			    // do any catchup now
			    if (spc700cpu.SPC700NextInstruction(numSPCCycles, numCycles))
				    CatchupSPC700();

				// The last cycle is added only after the catch-up, so the SPC700 runs up to the
				// moment just before the access completes.
				cycles += 1;
				totalCycles += 1;

				// The per-pixel IRQ scan runs only when this line can fire or $4200 changed,
				// because it tests every position from hIRQPos to the current pixel.
				if (irqActive || snesppu.irqNMIChanged)
                	ProcessIRQLineExecution(masterExecutor.GetLineNo(), ref hIRQPos, masterExecutor.GetPixelNo());

				// Returning here skips the refresh check at the end, which is safe because no
				// refresh is requested.
				return;
			}

			{
				// Slow path with a refresh requested: the same two-part split, but the request
				// time is checked after each part so the trace marks the first cycle at which it
				// was reached.
				cycles += amount - 1;
				totalCycles += amount - 1;
				
				// Logged once per request; the logged flag stays set until the refresh runs or
				// ExecuteWRAMRefresh makes a new request.
				if (wramRefreshRequestTotalCycle != -1 && !wramRefreshActive && !wramRefreshLoggedRequest && totalCycles >= wramRefreshRequestTotalCycle) {
					if (masterExecutor.traceWriter != null)
						masterExecutor.LogTrace(totalCycles, totalCycles + ": WRAM Refresh Requested");
					wramRefreshLoggedRequest = true;
				}
			
			    // do any catchup now
			    if (spc700cpu.SPC700NextInstruction(numSPCCycles, numCycles))
				    CatchupSPC700();

				cycles += 1;
				totalCycles += 1;

				if (irqActive || snesppu.irqNMIChanged)
                	ProcessIRQLineExecution(masterExecutor.GetLineNo(), ref hIRQPos, masterExecutor.GetPixelNo());

				// The second check catches a request time that is reached only by the final cycle.
				if (wramRefreshRequestTotalCycle != -1 && !wramRefreshActive && !wramRefreshLoggedRequest && totalCycles >= wramRefreshRequestTotalCycle) {
					if (masterExecutor.traceWriter != null)
						masterExecutor.LogTrace(totalCycles, totalCycles + ": WRAM Refresh Requested");
					wramRefreshLoggedRequest = true;
				}
			}
		}
			
		// Also runs when amount is 0. The refresh starts once at least 5 cycles have passed since
		// the request time, except at exactly 5 when the next step is a bus access; with a request
		// at 1000 and nextIsBus set, 1005 waits and 1006 runs it.
		if (wramRefreshRequestTotalCycle != -1 && !wramRefreshActive) {
			long delayedCycles = totalCycles - wramRefreshRequestTotalCycle;
			if (delayedCycles >= 5 && !(nextIsBus && delayedCycles == 5)) {
				ExecuteWRAMRefreshInternal(ref cycles);
			}
		}
	}
	
	
	/// <summary>
	/// Charges the refresh pause: it adds 40 cycles, lets the SPC700 catch up, adds one more cycle
	/// and clears the request; unlike ConsumeCycles, it does not sample IRQ timing.
	/// </summary>
	void ExecuteWRAMRefreshInternal(ref int cycles) {
		// Set before any cycles are added, so the due check in ConsumeCycles cannot start this
		// refresh again while it runs.
		wramRefreshActive = true;
		if (masterExecutor.traceWriter != null)
			masterExecutor.LogTrace(totalCycles, totalCycles + ": WRAM Refresh Executed at PC=" + (regPB+regPC).ToString("X6") + " H=" + masterExecutor.GetPixelNo().ToString("X3") + " V=" + masterExecutor.GetLineNo().ToString("X3"));
		cycles += 40;
		totalCycles += 40;
		
		// do any catchup now
		if (spc700cpu.SPC700NextInstruction(numSPCCycles, numCycles))
			CatchupSPC700();
	
		cycles += 1;
		totalCycles += 1;
		
		if (masterExecutor.traceWriter != null)
			masterExecutor.LogTrace(totalCycles, totalCycles + ": WRAM Refresh Ended. Duration: 40 cycles (until " + totalCycles + ")");
		
		// All three fields are reset, so the next ExecuteWRAMRefresh starts a fresh request.
		wramRefreshRequestTotalCycle = -1;
		wramRefreshActive = false;
		wramRefreshLoggedRequest = false;
	}
	
	
	
	/// <summary>
	/// The due time converts an H-position cycle into totalCycles by removing the cycles already
	/// counted this call: totalCycles 50000, cycles 300 and requestHCycle 536 give 50236. If that
	/// time has already passed, the next ConsumeCycles call that sees enough delay runs it.
	/// </summary>
	public void ExecuteWRAMRefresh(ref int cycles, int lineNo, int requestHCycle)
	{
		// the refresh is only requested here; ConsumeCycles executes it
		wramRefreshRequestTotalCycle = totalCycles - cycles + requestHCycle;
		wramRefreshLoggedRequest = false;
	}

	/// <summary>
	/// Only the table reference changes, so the new speed applies from the next GetMemCycles
	/// lookup, even within the current instruction.
	/// </summary>
	public void SetROMSpeed(bool fast)
	{
		curMemorySpeed = fast ? fastROMMemorySpeed : slowROMMemorySpeed;
	}
	
	// Some code that allows tracing the CPU core...
	private void LogTrace(int lineNo, int hPos)
	{
		// Writes one line per step with the full register state; nothing is built when no trace
		// writer is attached.
		if (masterExecutor.traceWriter != null)
		{
			// Bit 8 is added in emulation mode, so flags 0x34 print as 134 in emulation and as 34
			// in native mode.
			string Pstr = ((flagE ? 0x100 : 0x0) | GetP()).ToString("X2");
			
			// Reads the opcode at PC without charging cycles or moving PC.
			byte op = mm.ReadMem(regPB + regPC);
			string opString = "";
			if (masterExecutor.enableCPUTraceDisasm) 
				opString = " " + DisasmInstruction(op, regPC, regPB);
 			
			string tmpstr = totalCycles + ": 65816 PC=" + (regPB + regPC).ToString("X6") + " IR="
				+ op.ToString("X2") + opString + " A="
				+ regA.ToString("X4") + " X="
				+ regX.ToString("X4") + " Y="
				+ regY.ToString("X4") + " S="
				+ regS.ToString("X4") + " P="
				+ Pstr + " H=" + hPos.ToString("X3") + " V=" + lineNo.ToString("X3");
			masterExecutor.LogTrace(totalCycles, tmpstr);
		}
    }
    
    /// <summary>
    /// Fills a mnemonic template for op with the operand bytes that follow the opcode; only the
    /// first placeholder that matches, in the order tested below, is replaced.
    /// </summary>
    public string DisasmInstruction(byte op, uint pc, uint bank)
    {
        string dbgOpcode = OpcodeDebugSourceStringDirect(op);
        // Operands start one byte after the opcode.
        uint curMemLoc = bank + pc + 1;
        
        // addr is tested first, so a template containing addr never reaches the later branches;
        // templates with no placeholder, such as BRL label or the block moves, come back
        // unchanged.
        if (dbgOpcode.Contains("addr")) {
			byte low = mm.ReadMem(curMemLoc );
			byte high = mm.ReadMem(curMemLoc + 1);
			dbgOpcode = dbgOpcode.Replace("addr", "$" + high.ToString("X2") + low.ToString("X2"));
		} else if (dbgOpcode.Contains("long")) {
			byte low = mm.ReadMem(curMemLoc );
			byte high = mm.ReadMem(curMemLoc + 1);
			byte bank_val = mm.ReadMem(curMemLoc + 2);
			dbgOpcode = dbgOpcode.Replace("long", "$" + bank_val.ToString("X2") + high.ToString("X2") + low.ToString("X2"));
		} else if (dbgOpcode.Contains("dp")) {
			byte immVal = mm.ReadMem(curMemLoc );
			dbgOpcode = dbgOpcode.Replace("dp", "$" + immVal.ToString("X2"));
		} else if (dbgOpcode.Contains("nearlabel")) {
			// The branch operand is signed: 0xFE becomes -2, so a branch at 0x8000 targets 0x8000
			// + 2 - 2 = 0x8000.
			int immVal = (int)mm.ReadMem(curMemLoc );
			if (immVal > 127) immVal -= 256;
			int setPC = (int)((pc + 2) + immVal) & 0xFFFF;
			dbgOpcode = dbgOpcode.Replace("nearlabel", "$" + setPC.ToString("X4"));
		} else if (dbgOpcode.Contains("constm")) {
			// In this method the immediate templates always show a single byte, whatever flagM or
			// flagX say; GetOpcodeString follows the flags instead.
			byte immVal = mm.ReadMem(curMemLoc );
			dbgOpcode = dbgOpcode.Replace("constm", "$" + immVal.ToString("X2"));
		} else if (dbgOpcode.Contains("constx")) {
			byte immVal = mm.ReadMem(curMemLoc );
			dbgOpcode = dbgOpcode.Replace("constx", "$" + immVal.ToString("X2"));
		} else if (dbgOpcode.Contains("const")) {
			byte immVal = mm.ReadMem(curMemLoc );
			dbgOpcode = dbgOpcode.Replace("const", "$" + immVal.ToString("X2"));
		} else if (dbgOpcode.Contains("sr, S")) {
			// Stack-relative forms show their one-byte offset in place of the sr, S text.
			byte val = mm.ReadMem(curMemLoc );
			dbgOpcode = dbgOpcode.Replace("sr, S", "$" + val.ToString("X2"));
		}
        
        return dbgOpcode;
    }


	// Computes the current PSW register based on our internal state
	private int GetP()
	{
		return (flagC ? 1 : 0) + ((flagZ) ? 0x2 : 0) + ((flagI) ? 0x4 : 0) +
			((flagD) ? 0x8 : 0) + ((flagX) ? 0x10 : 0) + ((flagM) ? 0x20 : 0) +
			((flagV) ? 0x40 : 0) + ((flagN) ? 0x80 : 0);
	}

	// Execute 65c816 instructions
	public void ExecuteInstructionsMainCPU(ref int cycles, ref int hIRQPosParam,
	     ref int numSPCCycles, int stopPoint, int frameNo, int lineNo)
	{
		// The caller's counters are copied into fields so that every helper can advance them
		// through ConsumeCycles; they are written back only when the loop ends.
		numCycles = cycles;
		
		// hIRQPos is carried between calls, so the IRQ scan resumes where the previous slice
		// stopped.
		hIRQPos = hIRQPosParam;
		this.numSPCCycles = numSPCCycles;
		
		instructionStartCycles = numCycles;
		// Main CPU Execution loop
		if (masterExecutor.CPUDebugOn((int)(regPB + regPC)))
		{
			// We want to make sure we don't skip IRQs at specific H-Pos
			// these are updated on writes to 4200
			CheckIRQActivethisLine();
			if (irqActive || snesppu.irqNMIChanged)
				ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());

			// Whole steps run until the counter reaches stopPoint; a step can pass it, and the
			// overshoot goes back to the caller through cycles.
			while (numCycles < stopPoint)
			{
				// Marks the step start, which GetStepCycles measures from.
				instructionStartCycles = numCycles;
				if (startupDelayCycles > 0)
				{
					// In this debug branch the delay is burned in slices of at most 6 cycles, so
					// IRQ timing is sampled between slices; 199 cycles take 34 slices, the last
					// one 1 cycle.
					int startupDelay = System.Math.Min(kNonMemoryCycle, System.Math.Min(stopPoint - numCycles, startupDelayCycles));
					ConsumeCycles(ref numCycles, startupDelay);
					startupDelayCycles -= startupDelay;
					
		            // do we need to process IRQL in this loop?
					if (irqActive || snesppu.irqNMIChanged)
						ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());

					// continue skips the interrupt checks, the opcode fetch and the trailing IRQ
					// scan until the delay is used up.
					continue;
				}
				else if (snesppu.IsDMAActive())
				{
					// While DMA runs no opcode executes; UpdateDMA receives the counter by
					// reference to charge the transfer time.
					snesppu.UpdateDMA(ref numCycles);
				} 
				else 
				{
					// NMI is checked before IRQ, and taking it also cancels any IRQ delay that
					// CLI, REP, PLP or RTI armed.
					if (nmiPending)
					{
						PerformNMI(ref numCycles);
						nmiPending = false;
						delayInterrupts = false;
					} 
					else if (irqLow && !flagI)
					{
				    	// An armed delay lets exactly one more instruction run; the IRQ is taken
				    	// on the next step if it is still asserted.
				    	if (delayInterrupts)
					    	delayInterrupts = false;
            		    else
                            PerformIRQ(ref numCycles);
					}
					else
					{
						// With no interrupt to take, any armed delay expires, so it never affects
						// a later IRQ.
						delayInterrupts = false;
					}
						
					// In debug mode each PC is printed on its first visit, and later visits are
					// printed only when full debug output is on.
					if (!usedPC.Contains(regPB+regPC)) { 
						masterExecutor.OutputDebug(
						    GetDebugOpcodeString() + " FR:" + frameNo +
						    " LN:" + lineNo + " H:" + masterExecutor.GetPixelNo()
						    + " " + GetSPCString());
						usedPC.Add(regPB+regPC);
					} else 
					if (masterExecutor.DisplayFullDebug())
						masterExecutor.OutputDebug(
						    GetDebugOpcodeString() + " FR:" + frameNo +
						    " LN:" + lineNo + " H:" + masterExecutor.GetPixelNo()
						    + " " + GetSPCString());
					
					if (masterExecutor.traceWriter != null)
					    LogTrace(lineNo, masterExecutor.GetPixelNo());
					// The SPC700 catches up before the fetch, so port reads inside this
					// instruction see its writes up to now.
					if (spc700cpu.SPC700NextInstruction(numSPCCycles, numCycles))
						CatchupSPC700();
					// Runs even after an interrupt was entered above, so the first handler opcode
					// executes in the same step.
					ExecuteNextInstruction();
				}

	            // do we need to process IRQL yet?
				if (irqActive || snesppu.irqNMIChanged)
					ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());
			}
		}
		else
		{
			// Same sequence as the debug branch, without the per-PC debug output.
			CheckIRQActivethisLine();
			if (irqActive || snesppu.irqNMIChanged)
				ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());
				
			while (numCycles < stopPoint)
			{
				instructionStartCycles = numCycles;
				if (startupDelayCycles > 0) 
				{
					// Outside debug mode the whole remaining delay is taken in one call, limited
					// only by stopPoint.
					int startupDelay = System.Math.Min(stopPoint - numCycles, startupDelayCycles);
					ConsumeCycles(ref numCycles, startupDelay);
					startupDelayCycles -= startupDelay;
					
		            // do we need to process IRQL in this loop?
					if (irqActive || snesppu.irqNMIChanged)
						ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());

					continue;
				}
				else if (snesppu.IsDMAActive()) 
				{
					snesppu.UpdateDMA(ref numCycles);
				} 
				else {

					if (nmiPending)
					{
						PerformNMI(ref numCycles);
						nmiPending = false;
						delayInterrupts = false;
					} 
					else if (irqLow && !flagI) 
					{
		            	if (delayInterrupts)
					    	delayInterrupts = false;
					    else
                            PerformIRQ(ref numCycles);
					} 
					else
					{
						delayInterrupts = false;
					}
		            if (masterExecutor.traceWriter != null)
		                LogTrace(lineNo, masterExecutor.GetPixelNo());
					if (spc700cpu.SPC700NextInstruction(numSPCCycles, numCycles))
						CatchupSPC700();
					ExecuteNextInstruction();
				}
				
				// do we need to process IRQL yet?
				if (irqActive || snesppu.irqNMIChanged)
					ProcessIRQLineExecution(lineNo, ref hIRQPos, masterExecutor.GetPixelNo());
			}
		}

		// synchronize the number of cycles the core used
		cycles = numCycles;
		// The scan position and SPC counter go back to the caller together with the cycle count.
		hIRQPosParam = hIRQPos;
		numSPCCycles = this.numSPCCycles;
	}
	
	/// <summary>
	/// Decides from the $4200 value whether an H/V IRQ can fire on this line: bit 0x20 needs irqV
	/// to equal the line, and bit 0x10 without 0x20 fires on every line. Value 0x30 is active only
	/// on the irqV line, while 0x10 is active on all lines.
	/// </summary>
	public void CheckIRQActivethisLine()
	{
	    // The change flag is cleared here, so a later scan does not re-evaluate the line again for
	    // the same write.
	    masterExecutor.CorePPU.irqNMIChanged = false;
		int lineNo = masterExecutor.GetLineNo();
		int nmiIrqValue = masterExecutor.CorePPU.GetNmiIrqValue();
		int irqV = masterExecutor.CorePPU.GetIrqVValue();
		int irqH = masterExecutor.CorePPU.GetIrqHValue();

        if (((nmiIrqValue & 0x20) != 0) && irqV == lineNo) {
			irqActive = true;
		} else if (((nmiIrqValue & 0x10) != 0) && ((nmiIrqValue & 0x20) == 0)) {
			irqActive = true;
		} else {
			irqActive = false;
		}
	}
	public void ProcessIRQLineExecution (int lineNo, ref int hval, int curhval)
	{
		// the core executor had its irqNMIChanged flag set
		// on a write to $4200
		if (masterExecutor.CorePPU.irqNMIChanged)
		{
			// IRQ not enable/disable IRQ pending. That will happen once
			// we hit the correct scanline
			CheckIRQActivethisLine();
	        // After a $4200 change the line is re-evaluated first; if no IRQ can occur, the scan
	        // returns without moving hval.
	        masterExecutor.CorePPU.irqNMIChanged = false;
	        if (!irqActive)
	            return;
		}
		
		// The PPU values are read once, so a change during the scan is only seen on a later call.
		int nmiIrqValue = masterExecutor.CorePPU.GetNmiIrqValue();
		int irqV = masterExecutor.CorePPU.GetIrqVValue();
		int irqH = masterExecutor.CorePPU.GetIrqHValue();

		// Tests every position from hval up to curhval inclusive and leaves hval one past it; hval
		// 10 and curhval 13 test 10..13 and leave 14.
		while (hval <= curhval)
		{
		    // as far as we can tell, NMI actually happens one
		    // pixel early
			if (hval == 0 && ((nmiIrqValue & 0x20) != 0) && ((nmiIrqValue & 0x10) == 0) && irqV == lineNo)
			{
				// V-only mode (0x20 without 0x10) fires at position 0 of the matching line.
				IRQPending();
			}
			
			// With 0x10 set, firing happens at irqH: only on the matching line when 0x20 is also
			// set, on every line otherwise.
			if (hval == irqH && ((nmiIrqValue & 0x10) != 0))
			{
				if ((nmiIrqValue & 0x20) != 0 && irqV == lineNo)
				{
					IRQPending();
				}
				else if ((nmiIrqValue & 0x20) == 0)
				{
					IRQPending();
				}
			}
            // Each position advances by one, so no H value between calls is skipped.
            hval++;
        }
	}
	
	
	// Called by core executor when a 4200 write happens -
	// we want to make sure we catch IRQs that would otherwise
	// have been skipped, but also want to catch them as soon
	// as they're enabled.
	public void ProcessIRQ (int lineNo, ref int hval, int curhval)
	{
		// Same position walk as ProcessIRQLineExecution, but without the $4200 re-evaluation or
		// the irqActive gate, so positions are tested even when the line cannot fire.
		int nmiIrqValue = masterExecutor.CorePPU.GetNmiIrqValue();
		int irqV = masterExecutor.CorePPU.GetIrqVValue();
		int irqH = masterExecutor.CorePPU.GetIrqHValue();

		while (hval <= curhval)
		{
		    // as far as we can tell, NMI actually happens one
		    // pixel early
			if (hval == 0 && ((nmiIrqValue & 0x20) != 0) && ((nmiIrqValue & 0x10) == 0) && irqV == lineNo)
			{
				IRQPending();
			}
			
			if (hval == irqH && ((nmiIrqValue & 0x10) != 0))
			{
				if ((nmiIrqValue & 0x20) != 0 && irqV == lineNo)
				{
					IRQPending();
				}
				else if ((nmiIrqValue & 0x20) == 0)
				{
					IRQPending();
				}
			}
            hval++;
        }
	}



    // 65816 Implementation
    private byte FetchNextDeductCycle(bool nextIsBus = true)
    {
        // Fetches one program byte and charges its bus cost; nextIsBus defaults to true, which
        // holds a refresh that is exactly 5 cycles late until a later access.
        byte ret = mm.ReadMem(regPB+regPC);
        // The cost is looked up before PC advances, so it belongs to the address just read.
        int amount = GetMemCycles(regPB + regPC);
        regPC = (regPC + 1) & 0xFFFF;
        ConsumeCycles(ref numCycles, amount, nextIsBus);
        return ret;
    }
    /// <summary>
    /// Absolute mode: two little-endian operand bytes plus the pre-shifted data bank; bytes 0x34,
    /// 0x12 with DB 0x7E give 0x7E1234.
    /// </summary>
    private uint GetBytesDC_addr()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

     
        byte val2 = mm.ReadMem(regPB+regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB+regPC));
        regPC = (regPC + 1) & 0xFFFF;

        return regDB + (uint)val + ((uint)val2 << 8);
    }

    /// <summary>
    /// Absolute,X: the result is not masked to 16 bits, so indexing carries into the next bank; DB
    /// 0x7E, base 0xFFF0 and X 0x20 give 0x7F0010.
    /// </summary>
    private uint GetBytesDC_addr_x(bool forceIndexCycle = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;
        
        uint baseAddr = ((uint)val + ((uint)val2 << 8));
        
        // The extra cycle is charged whenever index registers are 16-bit, when adding X crosses a
        // 256-byte page, or when forceIndexCycle is set. Example: base 0x12F0 with X 0x20 gives
        // 0x1310, which crosses the page and costs 6 more.
        if (!flagX || ((baseAddr & 0xFF00) != (baseAddr+regX & 0xFF00)) || forceIndexCycle )
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
            
        return regDB + baseAddr + (uint)regX;
    }

    /// <summary>
    /// Absolute,Y: same carry into the next bank and the same extra-cycle rule as the X form,
    /// without a way to force the cycle.
    /// </summary>
    private uint GetBytesDC_addr_y()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;
        
        uint baseAddr = ((uint)val + ((uint)val2 << 8));
        
        if (!flagX || ((baseAddr & 0xFF00) != (baseAddr+regY & 0xFF00)) )
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

        return regDB + baseAddr + (uint)regY;
    }

    /// <summary>
    /// Three operand bytes form a full 24-bit address and the data bank is not used; 0x00, 0x80,
    /// 0x7F give 0x7F8000.
    /// </summary>
    private uint GetBytesDC_longaddr()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val3 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        return (uint)val + ((uint)val2 << 8) + ((uint)val3 << 16);
    }

    /// <summary>
    /// X is added to the 24-bit address and the sum wraps at 16 MB; 0xFFFFF0 plus X 0x20 gives
    /// 0x000010.
    /// </summary>
    private uint GetBytesDC_longaddr_x()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val3 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        return ((uint)val + ((uint)val2 << 8) + ((uint)val3 << 16) + (uint)regX) & 0xFFFFFF;
    }

    /// <summary>
    /// Stack-relative: S plus an unsigned one-byte offset, wrapped to bank 0; S 0x1FF0 with offset
    /// 0x12 gives 0x2002.
    /// </summary>
    private uint GetBytesDC_S_SR(bool newInstr = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        return (regS + (uint)val) & 0xFFFF;
    }

    /// <summary>
    /// Stack-relative indirect indexed: a 16-bit pointer is taken from S plus offset in bank 0,
    /// then the data bank and Y are added.
    /// </summary>
    private uint GetBytesDC_B_S_SR_B_Y(bool newInstr = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = (regS + (uint)val) & 0xFFFF;
        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem((newaddr + 1) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((newaddr + 1) & 0xFFFF));

        // Addition binds tighter than &, so the 24-bit mask covers the whole sum.
        return (uint)val2 + ((uint)val3 << 8) + regDB + (uint)regY  & 0xFFFFFF; 
    }
    
    /// <summary>
    /// Direct page: D plus the operand byte in bank 0. In emulation mode with page-aligned D the
    /// sum cannot leave the page, because the operand is at most 0xFF; a D whose low byte is not
    /// zero costs one extra internal cycle.
    /// </summary>
    private uint GetBytesDC_direct(bool newInstr = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        // emulation mode direct page wraps within the page
        if (flagE && (regD & 0xFF) == 0x0 && !newInstr)
            return regD + (uint)val;

        // Reached in native mode, in emulation mode when D is not page-aligned, or when newInstr
        // is set; D 0x0110 with operand 0xF8 gives 0x0208 plus the extra cycle.
        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        return (regD + (uint)val) & 0xFFFF;
    }
    /// <summary>
    /// (dp) indirect: a 16-bit pointer is read from the direct page and the data bank is added. In
    /// emulation mode with page-aligned D the second pointer byte wraps inside the page, so D 0 and
    /// operand 0xFF take bytes from 0x00FF and 0x0000.
    /// </summary>
    private uint GetBytesDC_B_direct_B()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = 0;
        uint newaddr2 = 0;
        if (flagE && (regD & 0xFF) == 0x0)
        {
            newaddr = regD + (uint)val;
            newaddr2 = regD + (uint)((val+1) & 0xFF);
        }
        else
        {
            newaddr = (regD + (uint)val) & 0xFFFF;
            // In the native path the second pointer byte stays in bank 0.
            newaddr2 = regD + (uint)val + 1 & 0xFFFF;
        }

        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem(newaddr2);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr2));

        if ((regD & 0xFF) != 0x0) 
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        // The result is the pointer plus the data bank, with the same extra cycle for an unaligned
        // D.
        return regDB + (uint)val2 + ((uint)val3 << 8);
    }

    /// <summary>
    /// [dp] long indirect: a 24-bit pointer is read from three direct-page bytes and the data bank
    /// is not used.
    /// </summary>
    private uint GetBytesDC_S_direct_S()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = 0;
        newaddr = regD + (uint)val;

        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem((newaddr + 1) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((newaddr + 1) & 0xFFFF));
        byte val4 = mm.ReadMem((newaddr + 2) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((newaddr + 2) & 0xFFFF));

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        return (uint)val2 + ((uint)val3 << 8) + ((uint)val4 << 16);
    }
    
    /// <summary>
    /// dp,X: in emulation mode with page-aligned D the index wraps inside the page, so operand 0xF0
    /// with X 0x20 gives D + 0x10; otherwise D + operand + X wraps in bank 0.
    /// </summary>
    private uint GetBytesDC_direct_x()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        if (flagE && (regD & 0xFF) == 0x0)
            return regD + (uint)((val + regX) & 0xFF);
        return (regD + (uint)val + (uint)regX) & 0xFFFF;
    }

    /// <summary>
    /// (dp,X): the index is applied before the pointer is read; in emulation mode the second
    /// pointer byte stays in the page of the first, so 0x01FF pairs with 0x0100.
    /// </summary>
    private uint GetBytesDC_B_direct_X_B()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = 0;
        uint newaddr2 = 0;
        if (flagE && (regD & 0xFF) == 0x0)
        {
            newaddr = regD + (uint)((val + regX) & 0xFF);
        }
        else
        {
            newaddr = (regD + (uint)val + (uint)regX) & 0xFFFF;

        }
        if (flagE) 
        	newaddr2 = (newaddr & 0xFF00) | ((newaddr + 1) & 0xFF);
        else
        	newaddr2 = (newaddr + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem(newaddr2);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr2));

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        return regDB + (uint)val2 + ((uint)val3 << 8);
    }

    /// <summary>
    /// (dp),Y: pointer from the direct page plus data bank plus Y, wrapped to 24 bits. With
    /// boundaryCheck false, as the store uses, the index cycle is always charged; with true, only
    /// for a 16-bit index or a page cross, such as pointer 0x12F0 plus Y 0x20.
    /// </summary>
    private uint GetBytesDC_B_direct_B_Y(bool boundaryCheck = true)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = 0;
        uint newaddr2 = 0;
        if (flagE && (regD & 0xFF) == 0x0)
        {
            newaddr = regD + (uint)val;
            newaddr2 = regD + (uint)((val+1) & 0xFF);
        }
        else
        {
            newaddr = (regD + (uint)val) & 0xFFFF;
            newaddr2 = (regD + (uint)val + 1) & 0xFFFF;
        }

        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem(newaddr2);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr2));

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

        uint baseAddr = ((uint)val2 + ((uint)val3 << 8));

        if (!flagX || ((baseAddr & 0xFF00) != (baseAddr+regY & 0xFF00)) || !boundaryCheck)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

        return regDB + (uint)val2 + ((uint)val3 << 8) + (uint)regY  & 0xFFFFFF; 
    }

    /// <summary>
    /// [dp],Y: the 24-bit pointer from the direct page plus Y, wrapped at 16 MB; the data bank is
    /// not used.
    /// </summary>
    private uint GetBytesDC_S_direct_S_Y(bool boundaryCheck = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        uint newaddr = 0;
        newaddr = regD + (uint)val;

        byte val2 = mm.ReadMem(newaddr);
        ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
        byte val3 = mm.ReadMem((newaddr + 1) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((newaddr + 1) & 0xFFFF));
        byte val4 = mm.ReadMem((newaddr + 2) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((newaddr + 2) & 0xFFFF));

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

        return (uint)val2 + ((uint)val3 << 8) + ((uint)val4 << 16) +
            (uint)regY  & 0xFFFFFF;
    }

    /// <summary>
    /// dp,Y for LDX and STX: same wrap rules as dp,X but indexed by Y; newInstr true takes the
    /// 16-bit bank-0 wrap even in emulation mode.
    /// </summary>
    private uint GetBytesDC_direct_y(bool newInstr = false)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        if ((regD & 0xFF) != 0x0)
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        // emulation mode direct page wraps within the page
        // the new conditions are for stx/sty direct y
        if (flagE && (regD & 0xFF) == 0x0 && !newInstr)
            return regD + (uint)((val+regY) & 0xFF);
        return (regD + (uint)val + (uint)regY) & 0xFFFF;
    }

    /// <summary>
    /// With an 8-bit accumulator only the low byte changes and the high byte is kept; the 16-bit
    /// form takes addr and addr + 1, with N from the high byte and Z from the whole value.
    /// </summary>
    private void LDA(uint addr)
    {
        if (flagM)
        {
            // Cycles are charged before the read, so SPC catch-up and any due refresh happen
            // before the value is taken.
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            byte bval = mm.ReadMem(addr);
            regA = regA & 0xFF00 | bval;
            flagN = ((regA & 0x80) != 0);
            flagZ = ((regA & 0xFF) == 0);
        }
        else
        { 
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            
            byte bval1 = mm.ReadMem(addr);
            byte bval2 = mm.ReadMem(addr+1);
            
            regA = (bval2 << 8) | bval1;
            
            flagN = ((bval2 & 0x80) != 0);
            flagZ = (regA == 0);
        }
    }

    /// <summary>
    /// In 8-bit index mode the whole register becomes the loaded byte, so its high byte is cleared;
    /// LDA instead keeps the accumulator's high byte.
    /// </summary>
    private void LDX(uint addr)
    {
        if (flagX)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            byte val = mm.ReadMem(addr);
            regX = val;
            flagN = ((regX & 0x80) != 0);
            flagZ = ((regX & 0xFF) == 0);
        }
        else
        { 
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            
            byte bval1 = mm.ReadMem(addr);
            byte bval2 = mm.ReadMem(addr+1);
            regX = (bval2 << 8) | bval1;
            flagN = ((bval2 & 0x80) != 0);
            flagZ = (regX == 0);
        }
    }

    /// <summary>
    /// Same widths and flags as LDX, applied to Y.
    /// </summary>
    private void LDY(uint addr)
    {
        if (flagX)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            byte val = mm.ReadMem(addr);
            regY = val;
            flagN = ((regY & 0x80) != 0);
            flagZ = ((regY & 0xFF) == 0);
        }
        else
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));

            byte bval1 = mm.ReadMem(addr);
            byte bval2 = mm.ReadMem(addr+1);
            regY = (bval2 << 8) | bval1;
            flagN = ((bval2 & 0x80) != 0);
            flagZ = (regY == 0);
        }
    }

    /// <summary>
    /// Stores the low byte, or in 16-bit mode the low byte at addr and the high byte at addr + 1;
    /// the cycles for both are charged before either write.
    /// </summary>
    private void STA(uint addr)
    {
        if (flagM)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));      
            mm.WriteMem(addr, (byte)(regA & 0xFF));
        }
        else
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            mm.WriteMem(addr, (byte)(regA & 0xFF));
            mm.WriteMem(addr + 1, (byte)(regA >> 8));
        }
    }

    /// <summary>
    /// Same width rule and cycle order as STA, writing zero; flags are untouched.
    /// </summary>
    private void STZ(uint addr)
    {
        if (flagM)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));      
            mm.WriteMem(addr, 0);
        }
        else
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            mm.WriteMem(addr, 0);
            mm.WriteMem(addr + 1, 0);
        }
    }

    /// <summary>
    /// Width follows flagX, not flagM.
    /// </summary>
    private void STX(uint addr)
    {
        if (flagX)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));      
            mm.WriteMem(addr, (byte)(regX & 0xFF));
        }
        else
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));      
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));     
            mm.WriteMem(addr, (byte)(regX & 0xFF));
            mm.WriteMem(addr + 1, (byte)(regX >> 8));
        }
    }

    /// <summary>
    /// Width follows flagX; the 16-bit form writes low then high.
    /// </summary>
    private void STY(uint addr)
    {
        if (flagX)
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));      
            mm.WriteMem(addr, (byte)regY);
        }
        else
        {
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));     
            mm.WriteMem(addr, (byte)(regY & 0xFF));
            mm.WriteMem(addr + 1, (byte)(regY >> 8));
        }
    }

    /// <summary>
    /// High byte first, so the low byte ends at the lower address; 0x1234 with S 0x1FF puts 0x12 at
    /// 0x1FF and 0x34 at 0x1FE, leaving S 0x1FD.
    /// </summary>
    private void PushStack16(int val)
    {
        PushStack((byte)((val & 0xFF00) >> 8));
        PushStack((byte)(val & 0xFF));
    }
    /// <summary>
    /// Low byte first, the reverse of PushStack16, so a pushed value comes back unchanged.
    /// </summary>
    private int PopStack16()
    {
        byte secVal = PopStack();
        byte firstVal = PopStack();
        return secVal + (firstVal << 8);
    }

    /// <summary>
    /// Writes at S and then decrements it; in emulation mode S wraps inside page one, so 0x100
    /// becomes 0x1FF.
    /// </summary>
    private void PushStack(byte val)
    {
        // The write happens before its cycles are charged, the reverse of the load helpers.
        mm.WriteMem(regS, val);
        ConsumeCycles(ref numCycles, GetMemCycles(regS));
        regS = (regS - 1) & 0xFFFF;
        if (flagE) 
            regS = 0x100 | (regS & 0xFF);
    }

    /// <summary>
    /// Increments S before the read; in emulation mode 0x1FF becomes 0x100.
    /// </summary>
    private byte PopStack()
    {
        regS = (regS + 1) & 0xFFFF;
        if (flagE)
            regS = 0x100 | (regS & 0xFF);
        byte retval = mm.ReadMem(regS); 
        ConsumeCycles(ref numCycles, GetMemCycles(regS));
        return retval;
    }

    /// <summary>
    /// A signed one-byte displacement counts from the address after the operand; PC 0x8002 with
    /// 0xFB (-5) goes to 0x7FFD. A taken branch costs one internal cycle, plus one more in
    /// emulation mode when the target lies in another page, as here.
    /// </summary>
    private void Branch(bool takeBranch)
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        int offset = val;
        if (offset > 127)
            offset -= 256;

        if (takeBranch)
        {
            uint oldpc = regPC;
            // A negative offset cast to uint wraps modulo 2^32, and the mask that follows reduces
            // it to the 16-bit target.
            regPC = (regPC+(uint)offset);

            regPC &= 0xFFFF;

            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
			if (flagE && (regPC & 0xFF00) != (oldpc & 0xFF00))
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        }
    }

    /// <summary>
    /// Always taken, with a signed 16-bit displacement that wraps inside the program bank; PC
    /// 0x8003 plus 0xFFFD (-3) gives 0x8000.
    /// </summary>
    private void BranchLong()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        int offset = val + (val2 << 8);
        if (offset > 32767)
            offset -= 65536;

        regPC = (regPC+(uint)offset);
        regPC &= 0xFFFF;
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
    }

    
    /// <summary>
    /// Only PC is replaced, so the jump stays in the current program bank.
    /// </summary>
    private void Jump()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        regPC = ((uint)val + ((uint)val2 << 8));
    }

    /// <summary>
    /// The target is read from addr and addr + 1 with the second address wrapped in bank 0; no bank
    /// is added, so the callers pass a bank-0 address.
    /// </summary>
    private void JumpAddr(uint addr)
    {
        byte val = mm.ReadMem(addr);
        ConsumeCycles(ref numCycles, GetMemCycles(addr));
        byte val2 = mm.ReadMem((addr + 1) & 0xFFFF);
        ConsumeCycles(ref numCycles, GetMemCycles((addr + 1) & 0xFFFF));

        regPC =  ((uint)val + ((uint)val2 << 8));
    }

    /// <summary>
    /// X is added to the pointer address within 16 bits and the pointer is read from the program
    /// bank; pointer 0xFFFE plus X 4 reads 0x0002 and 0x0003.
    /// </summary>
    private void JumpAddr_x(uint addr)
    {
        addr = (addr + (uint)regX) & 0xFFFF;
        byte val = mm.ReadMem(regPB + addr);
        ConsumeCycles(ref numCycles, GetMemCycles(addr));
        byte val2 = mm.ReadMem(regPB + ((addr + 1) & 0xFFFF));
        ConsumeCycles(ref numCycles, GetMemCycles((addr + 1) & 0xFFFF));

        regPC =  (((uint)val + ((uint)val2 << 8))) & 0xFFFF;
    }

    /// <summary>
    /// Reads a 24-bit target and replaces both the program bank and PC.
    /// </summary>
    private void JumpAddrLong(uint addr)
    {
        byte val = mm.ReadMem(addr);
        ConsumeCycles(ref numCycles, GetMemCycles(addr));
        byte val2 = mm.ReadMem(addr + 1);
        ConsumeCycles(ref numCycles, GetMemCycles(addr + 1));
        byte val3 = mm.ReadMem(addr + 2);
        ConsumeCycles(ref numCycles, GetMemCycles(addr + 2));

        regPB = ((uint)val3 << 16);
        regPC = ((uint)val + ((uint)val2 << 8));
    }

    /// <summary>
    /// Three operand bytes give the new bank and PC; regPB is replaced last, after all operand
    /// fetches used the old bank.
    /// </summary>
    private void JumpLong()
    {
        byte val = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val2 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        byte val3 = mm.ReadMem(regPB + regPC);
        ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
        regPC = (regPC + 1) & 0xFFFF;

        regPB = ((uint)val3 << 16);
        regPC = ((uint)val + ((uint)val2 << 8));
    }

    private void RTS()
    {
        byte val = PopStack();
        byte val2 = PopStack();
        regPC = ((uint)val + ((uint)val2 << 8));
        regPC = regPC + 1 & 0xFFFF;
    }
    
    private void RTL()
    {
        byte val = PopStack();
        byte val2 = PopStack();
        byte val3 = PopStack();
        regPC = ((uint)val + ((uint)val2 << 8) + ((uint)val3 << 16));
        regPC = regPC + 1 & 0xFFFF;
    }

    /// <summary>
    /// One or two immediate bytes depending on flagM; the first of two passes nextIsBus true, so a
    /// refresh exactly 5 cycles late waits until after the second.
    /// </summary>
    private int GetImmVal()
    {
        if (flagM)
        {
            byte val = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
            regPC = (regPC + 1) & 0xFFFF;
            return val;
        }
        else
        {
            byte val = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC), true);
            regPC = (regPC + 1) & 0xFFFF;
            byte val2 = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
            regPC = (regPC + 1) & 0xFFFF;

            return val + (val2 << 8);
        }

    }

    /// <summary>
    /// Same as GetImmVal but sized by flagX, for CPX and CPY.
    /// </summary>
    private int GetImmValX()
    {
        if (flagX)
        {
            byte val = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
            regPC = (regPC + 1) & 0xFFFF;
            return val;
        }
        else
        {
            byte val = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC), true);
            regPC = (regPC + 1) & 0xFFFF;
            byte val2 = mm.ReadMem(regPB + regPC);
            ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
            regPC = (regPC + 1) & 0xFFFF;

            return val + (val2 << 8);
        }

    }

    /// <summary>
    /// Read-modify-write: charges the read, shifts with ASLImm, writes back and charges the write,
    /// for both bytes in 16-bit mode.
    /// </summary>
    private void ASL(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = ASLImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = ASLImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// The top bit of the current width goes to carry and a zero enters at bit 0; 8-bit 0x81 gives
    /// 0x02 with C set.
    /// </summary>
    private int ASLImm(int val)
    {
        if (flagM)
        {
            flagC = ((val & 0x80) != 0);
            int newval = (val << 1) & 0xFF;
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            flagC = ((val & 0x8000) != 0);
            int newval = (val << 1) & 0xFFFF;
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }

    /// <summary>
    /// Same read-modify-write sequence as ASL, using LSRImm.
    /// </summary>
    private void LSR(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = LSRImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = LSRImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// Works at the width set by flagM; 8-bit 0x01 gives 0 with C and Z set.
    /// </summary>
    private int LSRImm(int val)
    {
        if (flagM)
        {
            flagC = ((val & 1) != 0);
            // A logical shift right: bit 0 goes to carry and 0 enters at the top, so N always ends
            // clear.
            int newval = (((val & 0xFF) >> 1) & 0xFF);
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            flagC = ((val & 1) != 0);
            int newval = ((val >> 1) & 0xFFFF);
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }

    /// <summary>
    /// Same read-modify-write sequence as ASL, using ROLImm.
    /// </summary>
    private void ROL(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = ROLImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = ROLImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// The result uses the old carry before carry is overwritten; 8-bit 0x80 with C set gives 0x01
    /// with C set.
    /// </summary>
    private int ROLImm(int val)
    {
        if (flagM)
        {
            int newval = ((val << 1) & 0xFF) | ((flagC) ? 1 : 0);
            flagC = ((val & 0x80) != 0);
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            int newval = ((val << 1) & 0xFFFF) | ((flagC) ? 1 : 0);
            flagC = ((val & 0x8000) != 0);
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }

    /// <summary>
    /// Same read-modify-write sequence as ASL, using RORImm.
    /// </summary>
    private void ROR(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = RORImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = RORImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// The old carry enters the top bit; 8-bit 0x01 with C clear gives 0 with C and Z set.
    /// </summary>
    private int RORImm(int val)
    {
        if (flagM)
        {
            int newval = (((val & 0xFF) >> 1) & 0xFF) | (flagC ? 0x80 : 0);
            flagC = ((val & 1) != 0);
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            int newval = ((val >> 1) & 0xFFFF) | (flagC ? 0x8000 : 0);
            flagC = ((val & 1) != 0);
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }


    /// <summary>
    /// Same read-modify-write sequence as ASL, using DECImm; only N and Z change.
    /// </summary>
    private void DEC(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = DECImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = DECImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// Wraps within the width; 8-bit 0x00 becomes 0xFF with N set, and carry is left alone.
    /// </summary>
    private int DECImm(int val)
    {
        if (flagM)
        {
            int newval = (val - 1) & 0xFF;
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            int newval = (val - 1) & 0xFFFF;
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }

    /// <summary>
    /// Same read-modify-write sequence as ASL, using INCImm.
    /// </summary>
    private void INC(uint addr)
    {
        if (flagM)
        {
            byte oldVal = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));

            int newVal = INCImm(oldVal);
            mm.WriteMem(addr, (byte)newVal);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int oldVal = (val2 << 8) | val1;
            
            int newVal = INCImm(oldVal);
            mm.WriteMem(addr, (byte)(newVal));
            mm.WriteMem(addr + 1, (byte)(newVal >> 8));
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// Wraps within the width; 16-bit 0xFFFF becomes 0 with Z set.
    /// </summary>
    private int INCImm(int val)
    {
        if (flagM)
        {
            int newval = (val + 1) & 0xFF;
            flagN = (newval & 0x80) != 0;
            flagZ = (newval & 0xFF) == 0;
            return newval;
        }
        else
        {
            int newval = (val + 1) & 0xFFFF;
            flagN = (newval & 0x8000) != 0;
            flagZ = (newval & 0xFFFF) == 0;
            return newval;
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM and leaves the arithmetic to ANDImm.
    /// </summary>
    private void AND(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            ANDImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
                
            ANDImm(val);
        }
    }

    /// <summary>
    /// In 8-bit mode the high byte of A is kept unchanged.
    /// </summary>
    private void ANDImm(int val)
    {
        if (flagM)
        {
            regA = (regA & 0xFF00) | ((regA & 0xFF) & val);
            flagN = ((regA & 0x80) != 0);
            flagZ = ((regA & 0xFF) == 0);
        }
        else
        {
            regA = (regA & val);
            flagN = ((regA & 0x8000) != 0);
            flagZ = ((regA & 0xFFFF) == 0);
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM for BITImm; the accumulator is never changed.
    /// </summary>
    private void BIT(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            BITImm(val1);        
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            BITImm(val);
        }
    }

    /// <summary>
    /// N and V come from the operand itself and Z from the AND with A; A 0x0F with operand 0xC0
    /// sets N, V and Z.
    /// </summary>
    private void BITImm(int val)
    {
        if (flagM)
        {
            int tmp = (regA & 0xFF) & val;
            
            flagN = ((val & 0x80) != 0);
            flagV = ((val & 0x40) != 0);
            flagZ = ((tmp & 0xFF) == 0);
        }
        else
        {
            int tmp = (regA & val);
            
            flagN = ((val & 0x8000) != 0);
            flagV = ((val & 0x4000) != 0);
            flagZ = ((tmp & 0xFFFF) == 0);
        }
    }

    /// <summary>
    /// Fetches the operand for TRBImm, which also does the write-back.
    /// </summary>
    private void TRB(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            TRBImm(val1, addr);        
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            TRBImm(val, addr);
        }
    }

    /// <summary>
    /// Z comes from A AND memory, then memory with A's bits cleared is written back; memory 0xFF
    /// with A 0x0F stores 0xF0.
    /// </summary>
    private void TRBImm(int val, uint addr)
    {
        if (flagM)
        {
            int tmp = (regA & 0xFF) & val;            
            flagZ = ((tmp & 0xFF) == 0);
            
            val &= (regA ^ 0xFF);
    
            mm.WriteMem(addr, (byte)val);    
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            int tmp = (regA & val);
            flagZ = ((tmp & 0xFFFF) == 0);

            val &= (regA ^ 0xFFFF);

            mm.WriteMem(addr, (byte)val);            
            mm.WriteMem(addr+1, (byte)(val >> 8));            
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }

    /// <summary>
    /// Fetches the operand for TSBImm, which also does the write-back.
    /// </summary>
    private void TSB(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            TSBImm(val1, addr);        
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            TSBImm(val, addr);
        }
    }

    /// <summary>
    /// Z comes from A AND memory, then memory OR A is written back; memory 0xF0 with A 0x0F stores
    /// 0xFF.
    /// </summary>
    private void TSBImm(int val, uint addr)
    {
        if (flagM)
        {
            int tmp = (regA & 0xFF) & val;            
            flagZ = ((tmp & 0xFF) == 0);
            
            val |= regA;
    
            mm.WriteMem(addr, (byte)val);    
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        }
        else
        {
            int tmp = (regA & val);
            flagZ = ((tmp & 0xFFFF) == 0);

            val |= regA;

            mm.WriteMem(addr, (byte)val);            
            mm.WriteMem(addr+1, (byte)(val >> 8));            
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
        }
    }
    
    /// <summary>
    /// Fetches one or two bytes by flagM for EORImm.
    /// </summary>
    private void EOR(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            EORImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            EORImm(val);
        }
    }

    /// <summary>
    /// In 8-bit mode only the low byte is combined and the high byte is kept.
    /// </summary>
    private void EORImm(int val)
    {
        if (flagM)
        {
            regA = (regA & 0xFF00) | ((regA & 0xFF) ^ val);
            flagN = ((regA & 0x80) != 0);
            flagZ = ((regA & 0xFF) == 0);
        }
        else
        {
            regA = (regA) ^ val;
            flagN = ((regA & 0x8000) != 0);
            flagZ = ((regA & 0xFFFF) == 0);
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM for ORAImm.
    /// </summary>
    private void ORA(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            ORAImm(val1);        
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            ORAImm(val);
        }
    }

    /// <summary>
    /// In 8-bit mode only the low byte is combined and the high byte is kept.
    /// </summary>
    private void ORAImm(int val)
    {
        if (flagM)
        {
            regA = (regA & 0xFF00) | ((regA & 0xFF) | val);
            flagN = ((regA & 0x80) != 0);
            flagZ = ((regA & 0xFF) == 0);
        }
        else
        {
            regA = (regA) | val;
            flagN = ((regA & 0x8000) != 0);
            flagZ = ((regA & 0xFFFF) == 0);
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM; the addition itself, binary or decimal, is in ADCImm.
    /// </summary>
    private void ADC(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            ADCImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            ADCImm(val);
        }


    }

    private void ADCImm(int val)
    {
        if (flagM)
        {
            // Decimal mode adds one BCD digit at a time, adding 6 to any digit above 9, while V
            // comes from the plain binary sum. 0x19 + 0x28 with C clear: 9 + 8 = 17 becomes digit
            // 7 with a carry, then 1 + 2 + 1 = 4, giving 0x47.
            if (flagD)
            {
            	// kind of ripped off from wikibooks
                var A = regA & 0xFF;
                var B = val & 0xFF;
                
                var r = A + B + (flagC ? 1 : 0);
                flagV = (~(A ^ B) & (A ^ r) & 0x80) != 0;
                
                int lower = (val & 0x0F) + (regA & 0x0F) + (flagC ? 1 : 0);
                bool carry = lower > 9;
                if (carry) lower += 6;
                
                int byt = (val & 0xF0) +
                    (regA & 0xF0) +
                    ((carry)? 0x10 : 0) +
                    (lower & 0x0F);

           		// A high digit above 9 (sum above 0x9F) adds 0x60 and sets carry; 0x90 + 0x20
           		// gives 0xB0, then 0x110, stored as 0x10 with C set.
           		carry = byt > 0x9F;
            	if (carry) byt += 0x60;
            	regA = (regA & 0xFF00) | (byt & 0xFF);
            	
            	flagC = (byt >= 0x100);
            	
				flagN = ((regA & 0x80) != 0);
            	flagZ = ((regA & 0xFF) == 0);
            }
            else
            {
                // Binary 8-bit add; 0x7F + 0x01 gives 0x80 with V set, because two positive values
                // produced a negative result.
                int tmp1 = (val + (regA & 0xFF) + ((flagC) ? 1 : 0));
                int tmp2 = regA;

                regA = (regA & 0xFF00) | (tmp1 & 0xFF);
                flagC = ((tmp1 & 0x100) != 0);
                flagN = ((regA & 0x80) != 0);
                flagZ = ((regA & 0xFF) == 0);
                flagV = (~(val ^ tmp2) & ((val) ^ (regA)) & 0x80) != 0;
            }
        }
        else   // 16-bit memory...
        {
            // The 16-bit decimal form repeats the digit correction for all four digits, passing
            // each carry upward.
            if (flagD)
            {
				// wikibooks again
				var A = regA & 65535;
                var B = val & 65535;
                var r = A + B + (flagC ? 1 : 0);
                flagV = (~(A ^ B) & (A ^ r) & 0x8000) != 0;
                
                int lower = (val & 0x0F) + (regA & 0x0F) + (flagC ? 1 : 0);
                bool carry = lower > 9;
                if (carry) lower += 6;
                
                int lowbyte = (val & 0xF0) +
                    (regA & 0xF0) +
                    ((carry)? 0x10 : 0) +
                    (lower & 0x0F);

           		carry = lowbyte > 0x9F;
            	if (carry) lowbyte += 0x60;
            	// Each higher digit is compared against 9 at its own position plus everything
            	// below it, so the hundreds test is upper > 0x9FF and the top test is byt >
            	// 0x9FFF.
            	int upper = (val & 0x0F00) + (regA & 0x0F00) + (carry ? 256 : 0) + (lowbyte & 0xFF);
            	carry = upper > (9 << 8) + 255;
            	if (carry) upper += 0x600;
            	int byt = (val & 0xF000) + (regA & 0xF000) + (carry ? 0x1000 : 0) + (upper & 0xFFF);
            	carry = byt > (9 << 12) + (15 << 8) + 255;
            	if (carry) byt += 0x6000;
            	regA = byt & 65535;
            	
            	flagC = (byt >= 65536);
				flagN = ((regA & 0x8000) != 0);
            	flagZ = ((regA & 0xFFFF) == 0);
            
            	// V is also set when the binary sum had bit 15 clear but the decimal result has it
            	// set.
            	flagV = flagV || ((~r & regA & 0x8000) != 0);
            }
            else
            {
                // Binary 16-bit add; 0xFFFF + 1 gives 0 with C and Z set and V clear.
                int tmp = val + regA + ((flagC) ? 1 : 0);
                int tmp2 = regA;

                regA = (tmp) & 0xFFFF;
            
                flagC = ((tmp & 65536) != 0);
                flagN = ((regA & 0x8000) != 0);
                flagZ = ((regA & 0xFFFF) == 0);
                flagV = (~(val ^ tmp2) & (val ^ regA) & 0x8000) != 0;
            }
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM; the subtraction is in SBCImm.
    /// </summary>
    private void SBC(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            SBCImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            SBCImm(val);
        }
    }

    private void SBCImm(int val)
    {
        if (flagM)
        {
            // Decimal mode subtracts digit by digit with borrow, taking 6 off any digit that goes
            // negative; C ends set when the top digit needs no borrow. 0x42 - 0x15 with C set: 2 -
            // 5 gives 7 with a borrow, 4 - 1 - 1 gives 2, result 0x27 with C set.
            if (flagD)
            {
            	// kind of ripped off from wikibooks
                var A = regA & 0xFF;
                var B = val & 0xFF;
                
                var r = A - B - (flagC ? 0 : 1);
                flagV = ((A ^ B) & (A ^ r) & 0x80) != 0;
                
                int lower = (regA & 0x0F) - (val & 0x0F) - ((flagC) ? 0 : 1);

                int byt = 0;
                int carry = ((flagC) ? 0 : 1);

                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                byt |= lower;
                lower = ((regA >> 4) & 0x0F) - ((val >> 4) & 0x0F) - carry;
                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                byt |= (lower << 4);
                regA = (regA & 0xFF00) | byt;
                
		       	flagC = (carry == 0);
				flagN = ((byt & 0x80) != 0);
            	flagZ = (byt == 0);
            }
            else
            {
                // Subtraction is done by adding the complement: with C set, 0x10 - 0x01 adds 256 -
                // 1 = 255, giving 0x10F, so A is 0x0F and C stays set, meaning no borrow.
                val = 256 - (val + (flagC ? 0 : 1));
                int tmp = (regA & 0xFF) + val;
                int tmp2 = regA;

                regA = (regA & 0xFF00) | (tmp & 0xFF);
                flagC = (tmp & 256) != 0;
                flagN = (regA & 0x80) != 0;
                flagZ = ((regA & 0xFF) == 0);
                // V is computed from the complemented operand, exactly as an addition of that
                // value.
                flagV = (~((val) ^ (tmp2)) & ((val) ^ (regA)) & 0x80) != 0;
            }
        }
        else
        {
            int tmp;
            // The 16-bit decimal form runs the same digit loop over four digits, passing the
            // borrow upward.
            if (flagD)
            {
            	// kind of ripped off from wikibooks
				var A = regA & 0xffff;
                var B = val & 0xffff;
                
                var r = A - B - (flagC ? 0 : 1);
                flagV = ((A ^ B) & (A ^ r) & 0x8000) != 0;
                int tmp_result = 0;

                int lower = (regA & 0x0F) - (val & 0x0F) - ((flagC) ? 0 : 1);

                int carry = ((flagC) ? 0 : 1);

                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                tmp_result |= lower;
                lower = ((regA >> 4) & 0x0F) - ((val >> 4) & 0x0F) - carry;
                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                tmp_result |= (lower << 4);
                lower = ((regA >> 8) & 0x0F) - ((val >> 8) & 0x0F) - carry;
                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                tmp_result |= (lower << 8);
                lower = ((regA >> 12) & 0x0F) - ((val >> 12) & 0x0F) - carry;
                if (lower < 0) {
                    lower = ((lower - 6) & 0x0F);
                    carry = 1;
                } else {
                    carry = 0;
                }
                tmp_result |= (lower << 12);
                regA = tmp_result;
                
		       	flagC = (carry == 0);
				flagN = ((regA & 0x8000) != 0);
            	flagZ = ((regA & 0xFFFF) == 0);
            }
            else
            {
                // 0x0000 - 0x0001 with C set adds 0xFFFF, giving 0xFFFF with C clear, which
                // signals a borrow.
                val = 65536 - (val + (flagC ? 0 : 1));
                tmp = (regA + val);
                int tmp2 = regA;
                regA = ((tmp) & 0xFFFF);
				
		       	flagC = (tmp & 0x10000) != 0;
				flagN = ((regA & 0x8000) != 0);
            	flagZ = ((regA & 0xFFFF) == 0);
                flagV = ((~((val) ^ (tmp2)) & ((val) ^ (regA)) & 0x8000) != 0);
            }
        }
    }

    /// <summary>
    /// Fetches one or two bytes by flagM for CMPImm.
    /// </summary>
    private void CMP(uint addr)
    {
        if (flagM)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            CMPImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            CMPImm(val);
        }
    }

    /// <summary>
    /// Compares by adding the two's complement without storing; C set means A &gt;= operand. 8-bit
    /// A 0x10 against 0x10 gives 0x10 + 0xF0 = 0x100, so C and Z are set; operand 0 adds 256, so C
    /// is always set.
    /// </summary>
    private void CMPImm(int val)
    {
        if (flagM)
        {
            val = (256 - val);
            int tmp = (regA & 0xFF) + val;
            flagC = ((tmp & 256) != 0);
            flagN = ((tmp & 0x80) != 0);
            flagZ = ((tmp & 0xFF) == 0);
        }
        else
        {
            val = (65536 - val);
            int tmp = regA + val;

            flagC = ((tmp & 65536) != 0);
            flagN = ((tmp & 0x8000) != 0);
            flagZ = ((tmp & 0xFFFF) == 0);
        }
    }

    /// <summary>
    /// Width follows flagX, because it compares the X register.
    /// </summary>
    private void CPX(uint addr)
    {
        if (flagX)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            CPXImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            CPXImm(val);
        }
    }

    /// <summary>
    /// Same complement method as CMPImm, applied to X.
    /// </summary>
    private void CPXImm(int val)
    {
        if (flagX)
        {
            val = (256 - val);
            int tmp = (regX & 0xFF) + val;
            flagC = ((tmp & 256) != 0);
            flagN = ((tmp & 0x80) != 0);
            flagZ = ((tmp & 0xFF) == 0);
        }
        else
        {
            val = (65536 - val);
            int tmp = regX + val;

            flagC = ((tmp & 65536) != 0);
            flagN = ((tmp & 0x8000) != 0);
            flagZ = ((tmp & 0xFFFF) == 0);
        }
    }


    /// <summary>
    /// Width follows flagX, because it compares the Y register.
    /// </summary>
    private void CPY(uint addr)
    {
        if (flagX)
        {
            byte val1 = mm.ReadMem(addr);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
        
            CPYImm(val1);
        }
        else
        {
            byte val1 = mm.ReadMem(addr);
            byte val2 = mm.ReadMem(addr+1);
            ConsumeCycles(ref numCycles, GetMemCycles(addr));
            ConsumeCycles(ref numCycles, GetMemCycles(addr+1));
            int val = (val2 << 8) | val1;
            
            CPYImm(val);
        }
    }

    /// <summary>
    /// Same complement method as CMPImm, applied to Y.
    /// </summary>
    private void CPYImm(int val)
    {
        if (flagX)
        {
            val = (256 - val);
            int tmp = (regY & 0xFF) + val;
            flagC = ((tmp & 256) != 0);
            flagN = ((tmp & 0x80) != 0);
            flagZ = ((tmp & 0xFF) == 0);
        }
        else
        {
            val = (65536 - val);
            int tmp = regY + val;

            flagC = ((tmp & 65536) != 0);
            flagN = ((tmp & 0x8000) != 0);
            flagZ = ((tmp & 0xFFFF) == 0);
        }
    }


    /// <summary>
    /// Packs the flags in the same bit order as GetP and pushes one byte, then charges one internal
    /// cycle; E is never pushed.
    /// </summary>
    private void PHP()
    {
        int p = (flagC ? 1 : 0) + ((flagZ) ? 0x2 : 0) + ((flagI) ? 0x4 : 0) +
            ((flagD) ? 0x8 : 0) + ((flagX) ? 0x10 : 0) + ((flagM) ? 0x20 : 0) +
            ((flagV) ? 0x40 : 0) + ((flagN) ? 0x80 : 0);
        PushStack((byte)(p));
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
    }

/// <summary>
/// Debug text with the four 65816-side bytes and then the four SPC-side bytes, highest port first.
/// </summary>
private string GetSPCString()
	{
		return "[65816:" + spcPort2143.ToString("X2") + spcPort2142.ToString("X2") + spcPort2141.ToString("X2") + spcPort2140.ToString("X2") + " SPC:" + spcPortf7.ToString("X2") + spcPortf6.ToString("X2") + spcPortf5.ToString("X2") + spcPortf4.ToString("X2") + "]";
	}

    /// <summary>
    /// Fetches one opcode, charges its bus cycle and dispatches it; each case gets its address from
    /// a GetBytesDC_ helper, runs the operation, then charges its internal cycles with
    /// kNonMemoryCycle. The nextIsBus argument on those charges decides whether a refresh exactly 5
    /// cycles late may wait for the next access.
    /// </summary>
    private void ExecuteNextInstruction()
    {
        byte opcode = mm.ReadMem(regPB + regPC);
        int amount = GetMemCycles(regPB + regPC);
        regPC = (regPC + 1) & 0xFFFF;

        // The opcode fetch passes nextIsBus true, because an operand fetch or internal cycle
        // always follows.
        ConsumeCycles(ref numCycles, amount, true);

        switch (opcode)
        {
            // ADC (dp, X)
            case 0x61:
                // Indexed indirect forms take one internal cycle beyond their bus accesses.
                ADC(GetBytesDC_B_direct_X_B());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;


            // ADC sr, S
            case 0x63:
                // Stack-relative forms add one internal cycle after the access.
                ADC(GetBytesDC_S_SR());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ADC dp
            case 0x65:
                ADC(GetBytesDC_direct());
                break;

            // ADC[dp]
            case 0x67:
                ADC(GetBytesDC_S_direct_S());
                break;

            // ADC #constm
            case 0x69:
                // Immediate forms take the operand from the instruction stream, sized by flagM.
                ADCImm(GetImmVal());
                break;

            // ADC addr
            case 0x6d:
                ADC(GetBytesDC_addr());
                break;

            // ADC long
            case 0x6f:
                ADC(GetBytesDC_longaddr());
                break;

            // ADC (dp),Y
            case 0x71:
                ADC(GetBytesDC_B_direct_B_Y());
                break;
                
            // ADC (dp)
            case 0x72:
                ADC(GetBytesDC_B_direct_B());
                break;

            // ADC (sr, S),Y
            case 0x73:
                ADC(GetBytesDC_B_S_SR_B_Y());
                // The first of the two internal cycles passes nextIsBus false, so a refresh
                // exactly 5 cycles late can run between them.
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ADC dp, X
            case 0x75:
                ADC(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ADC[dp],Y
            case 0x77:
                ADC(GetBytesDC_S_direct_S_Y());
                break;

            // ADC addr, Y
            case 0x79:
                ADC(GetBytesDC_addr_y());
                break;

            // ADC addr, X
            case 0x7D:
                ADC(GetBytesDC_addr_x());
                break;

            // ADC long, X
            case 0x7f:
                ADC(GetBytesDC_longaddr_x());
                break;

            // AND (dp, X)
            case 0x21:
                AND(GetBytesDC_B_direct_X_B());
                break;

            // AND sr, S
            case 0x23:
                AND(GetBytesDC_S_SR());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // AND dp
            case 0x25:
                AND(GetBytesDC_direct());
                break;

            // AND[dp]
            case 0x27:
                AND(GetBytesDC_S_direct_S());
                break;

            // AND #constm
            case 0x29:
                ANDImm(GetImmVal());
                break;

            // AND addr
            case 0x2d:
                AND(GetBytesDC_addr());
                break;

            // AND long
            case 0x2f:
                AND(GetBytesDC_longaddr());
                break;

            // AND (dp),Y
            case 0x31:
                AND(GetBytesDC_B_direct_B_Y());
                break;

            // AND (dp)
            case 0x32:
                AND(GetBytesDC_B_direct_B());
                break;

            // AND (sr, S),Y
            case 0x33:
                AND(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // AND dp, X
            case 0x35:
                AND(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // AND[dp],Y
            case 0x37:
                AND(GetBytesDC_S_direct_S_Y());
                break;

            // AND addr, Y
            case 0x39:
                AND(GetBytesDC_addr_y());
                break;

            // AND addr, X
            case 0x3d:
                AND(GetBytesDC_addr_x());
                break;

            // AND long, X
            case 0x3f:
                AND(GetBytesDC_longaddr_x());
                break;

            // ASL dp
            case 0x06:
            	ASL(GetBytesDC_direct());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ASL A
            case 0x0a:
                // In 8-bit mode the high byte of A is added back after the shift, because ASLImm
                // returns only the low byte.
                if (flagM) {
                    int oldR = regA;
                    regA = (ASLImm(regA) | (oldR & 0xFF00));
                }
                else
                    regA = ASLImm(regA);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ASL addr
            case 0x0e:
                ASL(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ASL dp, X
            case 0x16:
            	ASL(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ASL addr, X
            case 0x1e:
                // Read-modify-write with absolute,X always charges the index cycle, whether or not
                // a page is crossed.
                ASL(GetBytesDC_addr_x(true));
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // BCC $nearlabel
            case 0x90:
                Branch(!flagC);
                break;
            // BCS $nearlabel
            case 0xb0:
                Branch(flagC);
                break;

            // BEQ $nearlabel
            case 0xf0:
                Branch(flagZ);
                break;

            // BIT dp
            case 0x24:
                BIT(GetBytesDC_direct());
                break;

            // BIT addr
            case 0x2C:
                BIT(GetBytesDC_addr());
                break;

            // BIT dp, X
            case 0x34:
            	BIT(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // BIT addr, X
            case 0x3c:
                BIT(GetBytesDC_addr_x());
                break;

            // BIT #constm
            case 0x89:
            {
                // The immediate BIT form updates only Z; N and V are left as they were.
                int val = GetImmVal();

                if (flagM)
                {
                    int tmp = (regA & 0xFF) & val;

                    flagZ = ((tmp & 0xFF) == 0);
                }
                else
                {
                    int tmp = (regA & val);

                    flagZ = ((tmp & 0xFFFF) == 0);
                }
                break;
            }

            // BMI $nearlabel
            case 0x30:
                Branch(flagN);
                break;

            // BNE $nearlabel
            case 0xd0:
                Branch(!flagZ);
                break;

            // BPL $nearlabel
            case 0x10:
                Branch(!flagN);
                break;

            // BRA $nearlabel
            case 0x80:
                Branch(true);
                break;

            // BRK
            case 0x00:
                // BRK: native mode takes an extra cycle and pushes the program bank first;
                // emulation mode pushes only PC and P.
                if (!flagE) {
                    ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                    PushStack((byte)(regPB >> 16));
                }
                // PC + 1 is pushed, so the return skips the byte after the BRK opcode.
                PushStack16((int)regPC + 1);
                PHP();
                regPB = 0;
                uint vector;
                if (flagE) {
                
                    // The BRK vector is read from bank 0, at a different address in each mode.
                    vector = 0xFFFE;
                    byte val = mm.ReadMem(vector);
                    int val2 = mm.ReadMem(vector + 1) << 8 | val;
                    regPC = (uint)val2;
                } else {
                
                    vector = 0xFFE6;
                    byte val = mm.ReadMem(vector);
                    int val2 = mm.ReadMem(vector + 1) << 8 | val;
                    regPC = (uint)val2;
                }
                // Entering the handler masks IRQs and leaves decimal mode.
                flagI = true;
                flagD = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // BRL $label
            case 0x82:
                BranchLong();
                break;

            // BVC $nearlabel
            case 0x50:
                Branch(!flagV);
                break;

            // BVS $nearlabel
            case 0x70:
                Branch(flagV);
                break;

            // CLC
            case 0x18:
                flagC = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CLD
            case 0xd8:
                flagD = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CLI
            case 0x58:
                if (flagI)
                    delayInterrupts = true;
                flagI = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CLV
            case 0xb8:
                flagV = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CMP (dp, X)
            case 0xc1:
                CMP(GetBytesDC_B_direct_X_B());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CMP sr, S
            case 0xc3:
                CMP(GetBytesDC_S_SR());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CMP dp
            case 0xc5:
                CMP(GetBytesDC_direct());
                break;

            // CMP[dp]
            case 0xc7:
                CMP(GetBytesDC_S_direct_S());
                break;

            // CMP #constm
            case 0xc9:
                CMPImm(GetImmVal());
                break;

            // CMP addr
            case 0xcd:
                CMP(GetBytesDC_addr());
                break;

            // CMP long
            case 0xcf:
                CMP(GetBytesDC_longaddr());
                break;

            // CMP (dp),Y
            case 0xd1:
                CMP(GetBytesDC_B_direct_B_Y());
                break;

            // CMP (dp)
            case 0xd2:
                CMP(GetBytesDC_B_direct_B());
                break;

            // CMP (sr, S),Y
            case 0xd3:
                CMP(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // CMP dp, X
            case 0xd5:
                CMP(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;
                
            // CMP[dp],Y
            case 0xd7:
                CMP(GetBytesDC_S_direct_S_Y());
                break;

            // CMP addr, Y
            case 0xd9:
                CMP(GetBytesDC_addr_y());
                break;

            // CMP addr, X
            case 0xdd:
                CMP(GetBytesDC_addr_x());
                break;

            // CMP long, X
            case 0xdf:
                CMP(GetBytesDC_longaddr_x());
                break;

            // COP
            case 0x02:
                // COP: same entry sequence as BRK, but the native vector comes from romInfo
                // instead of being read from memory.
                if (!flagE)
                    PushStack((byte)(regPB >> 16));
                // The signature byte is skipped before PC is pushed, so the return continues after
                // it.
                regPC = (regPC + 1) & 0xFFFF;
                PushStack16((int)regPC);
                PHP();
                
                regPB = 0;
                
                if (flagE) {
                    vector = 0xFFF4;
                    byte val = mm.ReadMem(vector);
                    int val2 = mm.ReadMem(vector + 1) << 8 | val;
                    regPC = (uint)val2;
                } else {
                    // vector is declared in the BRK case; the two cases share the switch scope.
                    vector = romInfo.COPVec;
                    regPC = vector;
                }
                flagI = true;
                flagD = false;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;
            // CPX #constx
            case 0xe0:
                CPXImm(GetImmValX());
                break;

            // CPX dp
            case 0xe4:
                CPX(GetBytesDC_direct());
                break;

            // CPX addr
            case 0xec:
                CPX(GetBytesDC_addr());
                break;

            // CPY #constx
            case 0xc0:
                CPYImm(GetImmValX());
                break;

            // CPY dp
            case 0xc4:
                CPY(GetBytesDC_direct());
                break;

            // CPY addr
            case 0xcc:
                CPY(GetBytesDC_addr());
                break;

            // DEC A
            case 0x3a:
                // 8-bit mode decrements only the low byte and keeps the high byte; 0x1200 becomes
                // 0x12FF with N set.
                if (flagM)
                {
                    regA = (regA & 0xFF00) | ((((regA & 0xFF) - 1) & 0xFF));
                    flagZ = (regA & 0xFF) == 0;
                    flagN = (regA & 0x80) != 0;
                }
                else
                {
                    regA = ((regA - 1) & 0xFFFF);
                    flagZ = ((regA & 0xFFFF) == 0);
                    flagN = (regA & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEC dp
            case 0xc6:
                DEC(GetBytesDC_direct());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEC addr
            case 0xce:
                DEC(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEC dp, X
            case 0xd6:
            	DEC(GetBytesDC_direct_x());
				// The first internal cycle passes nextIsBus false, so a due refresh can run
				// between the two.
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEC addr, X
            case 0xde:
                DEC(GetBytesDC_addr_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEX
            case 0xca:
                // 8-bit mode wraps X inside 0..0xFF, so 0x00 becomes 0xFF.
                if (flagX)
                {
                    regX = (((regX & 0xFF) - 1) & 0xFF);
                    flagZ = (regX & 0xFF) == 0;
                    flagN = (regX & 0x80) != 0;
                }
                else
                {
                    regX = ((regX - 1) & 0xFFFF);
                    flagZ = (regX & 0xFFFF) == 0;
                    flagN = (regX & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // DEY
            case 0x88:
                if (flagX)
                {
                    regY = (((regY & 0xFF) - 1) & 0xFF);
                    flagZ = (regY & 0xFF) == 0;
                    flagN = (regY & 0x80) != 0;
                }
                else
                {
                    regY = ((regY - 1) & 0xFFFF);
                    flagZ = (regY & 0xFFFF) == 0;
                    flagN = (regY & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // EOR (dp, X)
            case 0x41:
                EOR(GetBytesDC_B_direct_X_B());
                break;

            // EOR sr, S
            case 0x43:
                EOR(GetBytesDC_S_SR());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // EOR dp
            case 0x45:
                EOR(GetBytesDC_direct());
                break;

            // EOR[dp]
            case 0x47:
                EOR(GetBytesDC_S_direct_S());
                break;

            // EOR #constm
            case 0x49:
                EORImm(GetImmVal());
                break;

            // EOR addr
            case 0x4d:
                EOR(GetBytesDC_addr());
                break;

            // EOR long
            case 0x4f:
                EOR(GetBytesDC_longaddr());
                break;

            // EOR (dp),Y
            case 0x51:
                EOR(GetBytesDC_B_direct_B_Y());
                break;

            // EOR (dp)
            case 0x52:
                EOR(GetBytesDC_B_direct_B());
                break;

            // EOR (sr, S),Y
            case 0x53:
                EOR(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // EOR dp, X
            case 0x55:
                EOR(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // EOR[dp],Y
            case 0x57:
                EOR(GetBytesDC_S_direct_S_Y());
                break;

            // EOR addr, Y
            case 0x59:
                EOR(GetBytesDC_addr_y());
                break;

            // EOR addr, X
            case 0x5d:
                EOR(GetBytesDC_addr_x());
                break;

            // EOR long, X
            case 0x5f:
                EOR(GetBytesDC_longaddr_x());
                break;

            // INC A
            case 0x1a:
                if (flagM)
                {
                    regA = (((regA & 0xFF) + 1) & 0xFF) | (regA & 0xFF00);
                    flagZ = (regA & 0xFF) == 0;
                    flagN = (regA & 0x80) != 0;
                }
                else
                {
                    regA = (regA + 1) & 0xFFFF;
                    flagZ = (regA & 0xFFFF) == 0;
                    flagN = (regA & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // INC dp
            case 0xe6:
                INC(GetBytesDC_direct());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // INC addr
            case 0xee:
                INC(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // INC dp, X
            case 0xf6:
            	INC(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // INC addr, X
            case 0xfe:
                INC(GetBytesDC_addr_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // INX
            case 0xe8:
                if (flagX)
                {
                    regX = ((((regX & 0xFF)) + 1) & 0xFF);
                    flagZ = (regX & 0xFF) == 0;
                    flagN = (regX & 0x80) != 0;
                }
                else
                {
                    regX = ((regX + 1) & 0xFFFF);
                    flagZ = (regX & 0xFFFF) == 0;
                    flagN = (regX & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;
            
            // INY
            case 0xc8:
                if (flagX)
                {
                    regY = ((((regY & 0xFF)) + 1) & 0xFF);
                    flagZ = (regY & 0xFF) == 0;
                    flagN = (regY & 0x80) != 0;
                }
                else
                {
                    regY = ((regY + 1) & 0xFFFF);
                    flagZ = (regY & 0xFFFF) == 0;
                    flagN = (regY & 0x8000) != 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // JMP addr
            case 0x4c:
                Jump();
                break;

            // JMP long
            case 0x5c:
                JumpLong();
                break;

            // JMP (addr)
            case 0x6c:
                // The 16-bit pointer is read in bank 0; the data bank that GetBytesDC_addr adds is
                // masked off first.
                uint addrp = GetBytesDC_addr();
                JumpAddr(addrp & 0xffff);
                break;

            // JMP (addr, X)
            case 0x7c:
                // The data bank is masked off here, and JumpAddr_x adds X and reads the pointer
                // from the program bank instead.
                uint addrp2 = GetBytesDC_addr();
                JumpAddr_x(addrp2 & 0xffff);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // JMP [addr]
            case 0xdc:
                // JMP [addr] reads a 24-bit pointer from bank 0 and changes the program bank too.
                uint addrp3 = GetBytesDC_addr();
                JumpAddrLong(addrp3 & 0xffff);
                break;

            // JSR addr
            case 0x20:
                // PC + 1 is the address of the last operand byte; RTS adds 1 on return, landing on
                // the next instruction.
                PushStack16((int)regPC + 1);
                Jump();
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // JSL long
            case 0x22:
                // In emulation mode the three bytes are written at S, S - 1 and S - 2 without
                // page-one wrapping between them, and only the final S is forced back into page
                // one.
                if (flagE) {
                    // PC + 2 is the last byte of the three-byte operand; RTL adds 1 on return.
                    int returnAddr = (int)(regPC + 2);
                    mm.WriteMem(regS, (byte)((regPB >> 16)));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)((returnAddr & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    uint newaddrb = (newaddr - 1) & 0xFFFF;
                    mm.WriteMem(newaddrb, (byte)(returnAddr & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddrb));
                    regS = (newaddrb - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                    JumpLong();
                } else {
                    PushStack((byte)((regPB >> 16)));
                    PushStack16((int)regPC + 2);
                    JumpLong();
                }
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // JSR(addr, X)
            case 0xfc:
                // The return address is pushed before the operand is fetched; PC + 1 is the
                // operand's last byte.
                if (flagE) {
                    int returnAddr = (int)(regPC + 1);
                    mm.WriteMem(regS, (byte)((returnAddr & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)(returnAddr & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    regS = (newaddr - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    PushStack16((int)regPC + 1);
                }
                uint addrp1 = GetBytesDC_addr();
                JumpAddr_x(addrp1 & 0xFFFF);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDA (dp, X)
            case 0xa1:
                LDA(GetBytesDC_B_direct_X_B());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDA sr, S
            case 0xa3:
                LDA(GetBytesDC_S_SR());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDA dp
            case 0xa5:
                LDA(GetBytesDC_direct());
                break;

            // LDA[dp]
            case 0xa7:
                LDA(GetBytesDC_S_direct_S());
                break;

            // LDA #constm
            case 0xa9:
				// Inline immediate load via FetchNextDeductCycle: each fetch is charged before the
				// value is used.
				if (flagM)
				{
					byte val = FetchNextDeductCycle();
					regA = (regA & 0xFF00) | val;
					flagN = ((regA & 0x80) != 0);
					flagZ = ((regA & 0xFF) == 0);
				}
				else
				{
					byte val1 = FetchNextDeductCycle();
					byte val2 = FetchNextDeductCycle();

					regA = (val2 << 8) | val1;

					flagN = ((val2 & 0x80) != 0);
					flagZ = (regA == 0);
				}
                break;

            // LDA addr
            case 0xad:
                LDA(GetBytesDC_addr());
                break;

            // LDA long
            case 0xaf:
                LDA(GetBytesDC_longaddr());
                break;

            // LDA (dp),Y
            case 0xb1:
                LDA(GetBytesDC_B_direct_B_Y());
                break;

            // LDA (dp)
            case 0xb2:
                LDA(GetBytesDC_B_direct_B());
                break;

            // LDA (sr, S),Y
            case 0xb3:
                LDA(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDA dp, X
            case 0xb5:
                LDA(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDA[dp],Y
            case 0xb7:
                LDA(GetBytesDC_S_direct_S_Y());
                break;

            // LDA addr, Y
            case 0xb9:
                LDA(GetBytesDC_addr_y());
                break;

            // LDA addr, X
            case 0xbd:
                LDA(GetBytesDC_addr_x());
                break;

            // LDA long, X
            case 0xbf:
                LDA(GetBytesDC_longaddr_x());
                break;

            // LDX #constx
            case 0xa2:
				// Immediate X load sized by flagX; the 8-bit form clears the high byte.
				if (flagX)
				{
					byte val = FetchNextDeductCycle();
					regX = val;
					flagN = ((regX & 0x80) != 0);
					flagZ = ((regX & 0xFF) == 0);
				}
				else
				{
					byte val1 = FetchNextDeductCycle();
					byte val2 = FetchNextDeductCycle();

					regX = (val2 << 8) | val1;

					flagN = ((val2 & 0x80) != 0);
					flagZ = (regX == 0);
				}
                break;

            // LDX dp
            case 0xa6:
                LDX(GetBytesDC_direct());
                break;

            // LDX addr
            case 0xae:
                LDX(GetBytesDC_addr());
                break;

            // LDX dp, Y
            case 0xb6:
                LDX(GetBytesDC_direct_y());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDX addr, Y
            case 0xbe:
                LDX(GetBytesDC_addr_y());
                break;

            // LDY #constx
            case 0xa0:
				if (flagX)
				{
					byte val = FetchNextDeductCycle();
					regY = val;
					flagN = ((regY & 0x80) != 0);
					flagZ = ((regY & 0xFF) == 0);
				}
				else
				{
					byte val1 = FetchNextDeductCycle();
					byte val2 = FetchNextDeductCycle();

					regY = (val2 << 8) | val1;

					flagN = ((val2 & 0x80) != 0);
					flagZ = (regY == 0);
				}
                break;

            // LDY dp
            case 0xa4:
                LDY(GetBytesDC_direct());
                break;

            // LDY addr
            case 0xac:
                LDY(GetBytesDC_addr());
                break;

            // LDY dp, X
            case 0xb4:
                LDY(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LDY addr, X
            case 0xbc:
                LDY(GetBytesDC_addr_x());
                break;

            // LSR dp
            case 0x46:
            	LSR(GetBytesDC_direct());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LSR A
            case 0x4a:
                if (flagM) {
                    int oldR = regA;
                    regA = (LSRImm(regA) | (oldR & 0xFF00));
                }
                else
                    regA = LSRImm(regA);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LSR addr
            case 0x4e:
                LSR(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LSR dp, X
            case 0x56:
            	LSR(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // LSR addr, X
            case 0x5E:
                LSR(GetBytesDC_addr_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // MVN destbk, srcbk
            // X = from address, Y = dest address, A = A-1
            // 0 => stop
            case 0x54:
                // MVN moves one byte per step and rewinds PC to its own opcode until A wraps from
                // 0 to 0xFFFF, so A = 2 copies three bytes, and interrupts can be taken between
                // bytes.
                byte destbk = mm.ReadMem(regPB + regPC);
                ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
                regPC = (regPC + 1) & 0xFFFF;

                byte srcbk = mm.ReadMem(regPB + regPC);
                ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
                regPC = (regPC + 1) & 0xFFFF;


                // X and Y are offsets within the source and destination banks; this form
                // increments both.
                uint addr1 = (((uint)srcbk << 16) + (uint)regX);
                uint addr2 = (((uint)destbk << 16) + (uint)regY);

                byte moveVal = mm.ReadMem(addr1);
                ConsumeCycles(ref numCycles, GetMemCycles(addr1));
                mm.WriteMem(addr2, moveVal);
                ConsumeCycles(ref numCycles, GetMemCycles(addr2));

                // Each move leaves the data bank set to the destination bank.
                regDB = ((uint)destbk << 16);

                regA = (regA - 1) & 0xFFFF;
                regX = ((regX + 1) & 0xFFFF);
				regY = ((regY + 1) & 0xFFFF);
				
				// With 8-bit index registers the offsets wrap inside 0..0xFF.
				if (flagX) {
					regX &= 0xFF;
					regY &= 0xFF;
				}

				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

                // PC - 3 points back at the opcode, past the opcode and both bank bytes.
                if (regA != 0xFFFF)
                    regPC = (regPC - 3) & 0xFFFF;
                break;

            // MVP destbk, srcbk
            case 0x44:
                // MVP: same step and repeat rule as MVN, but X and Y move downward.
                byte destbk1 = mm.ReadMem(regPB + regPC);
                ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
                regPC = (regPC + 1) & 0xFFFF;

                byte srcbk1 = mm.ReadMem(regPB + regPC);
                ConsumeCycles(ref numCycles, GetMemCycles(regPB + regPC));
                regPC = (regPC + 1) & 0xFFFF;


                uint addr3 = (((uint)srcbk1 << 16) + (uint)regX);
                uint addr4 = (((uint)destbk1 << 16) + (uint)regY);

                byte moveVal2 = mm.ReadMem(addr3);
                ConsumeCycles(ref numCycles, GetMemCycles(addr3));
                mm.WriteMem(addr4, moveVal2);
                ConsumeCycles(ref numCycles, GetMemCycles(addr4));

                regDB = ((uint)destbk1 << 16);

                regA = (regA - 1) & 0xFFFF;
                regX = ((regX - 1) & 0xFFFF);
				regY = ((regY - 1) & 0xFFFF);
				
				if (flagX) {
					regX &= 0xFF;
					regY &= 0xFF;
				}
    
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

                if (regA != 0xFFFF)
                    regPC = (regPC - 3) & 0xFFFF;
                break;

            // NOP
            case 0xea:
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ORA (dp, X)
            case 0x01:
                ORA(GetBytesDC_B_direct_X_B());
                break;

            // ORA sr, S
            case 0x03:
                ORA(GetBytesDC_S_SR());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ORA dp
            case 0x05:
                ORA(GetBytesDC_direct());
                break;

            // ORA[dp]
            case 0x07:
                ORA(GetBytesDC_S_direct_S());
                break;

            // ORA #constm
            case 0x09:
                ORAImm(GetImmVal());
                break;

            // ORA addr
            case 0x0d:
                ORA(GetBytesDC_addr());
                break;

            // ORA long
            case 0x0f:
                ORA(GetBytesDC_longaddr());
                break;

            // ORA (dp),Y
            case 0x11:
                ORA(GetBytesDC_B_direct_B_Y());
                break;

            // ORA (dp)
            case 0x12:
                ORA(GetBytesDC_B_direct_B());
                break;

            // ORA (sr, S),Y
            case 0x13:
                ORA(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ORA dp, X
            case 0x15:
                ORA(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ORA[dp],Y
            case 0x17:
                ORA(GetBytesDC_S_direct_S_Y());
                break;

            // ORA addr, Y
            case 0x19:
                ORA(GetBytesDC_addr_y());
                break;

            // ORA addr, X
            case 0x1d:
                ORA(GetBytesDC_addr_x());
                break;

            // ORA long, X
            case 0x1f:
                ORA(GetBytesDC_longaddr_x());
                break;

            // PEA $addr
            case 0xf4:
                // The pushed value is the operand plus the data bank, but the byte casts keep only
                // the operand's two bytes, so the data bank never reaches the stack.
                uint addrd = GetBytesDC_addr();  
                if (flagE) {
                    mm.WriteMem(regS, (byte)((addrd & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)(addrd & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    regS = (newaddr - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    PushStack((byte)((addrd & 0xFF00) >> 8));
                    PushStack((byte)(addrd & 0xFF));
                }
                break;

            // PEI ($dp)
            // computes a double word at dp
            // pushes it to stack
            // S is decremented
            // stack stored in same way as p16
            case 0xd4:
                // Pushes the 16-bit pointer read from the direct page; the byte masks drop the
                // data bank that GetBytesDC_B_direct_B adds.
                int addrd1 = (int)GetBytesDC_B_direct_B();
                if (flagE) {
                    mm.WriteMem(regS, (byte)((addrd1 & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)(addrd1 & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    regS = (newaddr - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    PushStack16(addrd1);
                }
                break;

            // PER $label
            // computes a kind of displacement based on bank zero + PC + val
            // pushes it to stack
            case 0x62:
                // GetBytesDC_addr runs before regPC is read, so the sum uses the PC after the
                // operand; the mask also removes the data bank. PC 0x8003 plus 0x0010 gives
                // 0x8013.
                int addrd2 = (int)(GetBytesDC_addr() + regPC) & 0xFFFF;
                if (flagE) {
                    mm.WriteMem(regS, (byte)((addrd2 & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)(addrd2 & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    regS = (newaddr - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    PushStack16(addrd2);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHA
            case 0x48:
                // Push size follows flagM: one byte in 8-bit mode, two bytes high first otherwise.
                if (flagM) 
                {
                    PushStack((byte)(regA & 0xFF));
                }
                else 
                {
                    PushStack16(regA);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHB
            case 0x8b:
                // Pushes the bank number itself, taken from the pre-shifted field.
                PushStack((byte)(regDB >> 16));
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHD
            case 0x0b:
                // PHD always pushes 16 bits; in emulation mode the two writes are not wrapped into
                // page one until the final S.
                if (flagE) {
                    mm.WriteMem(regS, (byte)((regD & 0xFF00) >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    uint newaddr = (regS - 1) & 0xFFFF;
                    mm.WriteMem(newaddr, (byte)(regD & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(newaddr));
                    regS = (newaddr - 1) & 0xFFFF;
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    PushStack16((int)regD);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHK
            case 0x4b:
                PushStack((byte)(regPB >> 16));
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHP
            case 0x08:
                PHP();
                break;

            // PHX
            case 0xda:
                if (flagX) 
                {
                    PushStack((byte)(regX & 0xFF));
                }
                else 
                {
                    PushStack16(regX);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PHY
            case 0x5a:
                if (flagX) 
                {
                    PushStack((byte)(regY & 0xFF));
                }
                else 
                {
                    PushStack16(regY);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PLA
            case 0x68:
                // 8-bit pull keeps the high byte of A; flags follow the pulled width.
                if (flagM) 
                {
                    byte val = PopStack();
                    regA = (regA & 0xFF00) | val;
                    flagZ = (val == 0);
                    flagN = ((val & 0x80) != 0);
                }
                else 
                {
                    int val = PopStack16();
                    regA = val;
                    flagZ = (val == 0);
                    flagN = ((val & 0x8000) != 0);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PLB
            case 0xab:
                byte pulledBank;
                // PLB sets N and Z from the pulled bank and stores it pre-shifted.
                if (flagE) {
                    regS = (regS + 1) & 0xFFFF;
                    pulledBank = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    pulledBank = PopStack();
                }
                flagZ = (pulledBank == 0);
                flagN = ((pulledBank & 0x80) != 0);
                regDB = (uint)pulledBank << 16;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PLD
            case 0x2b:
                int pulledD;
                byte highByte;
                // PLD pulls 16 bits and sets N and Z from the full value.
                if (flagE) {
                    regS = (regS + 1) & 0xFFFF;
                    byte lowByte = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    regS = (regS + 1) & 0xFFFF;
                    highByte = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    pulledD = lowByte | (highByte << 8);
                    regS = 0x100 | (regS & 0xFF);
                } else 
                    pulledD =  PopStack16();
                
                regD = (uint)pulledD;
                flagZ = (pulledD == 0);
                flagN = ((pulledD & 0x8000) != 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PLP
            case 0x28:
                // The internal cycle is charged before the pull, with nextIsBus false.
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                byte pulledP = PopStack();

                bool tmpi = flagI;
                flagC = ((pulledP & 1) != 0);
                flagZ = ((pulledP & 0x2) != 0);
                flagI = ((pulledP & 0x4) != 0);
                flagD = ((pulledP & 0x8) != 0);
                flagX = ((pulledP & 0x10) != 0);
                flagM = ((pulledP & 0x20) != 0);
                flagV = ((pulledP & 0x40) != 0);
                flagN = ((pulledP & 0x80) != 0);

		       	if (tmpi && !flagI)
		    	   delayInterrupts = true;

                // flagE doesn't get affected

                if (flagE)
                {
                    // Emulation mode overrides the pulled M and X bits, as the comment above says
                    // of flagE.
                    flagX = true;
                    flagM = true;
                }

                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);

                // Entering 8-bit index mode clears the high bytes; pulling 0x10 in native mode
                // makes X and Y 8-bit.
                if (flagX)
                {
                    regX &= 0xFF;
                    regY &= 0xFF;
                }
                break;

            // PLX
            case 0xfa:
                if (flagX) 
                {
                    byte val = PopStack();
                    regX = val;
                    flagZ = (val == 0);
                    flagN = ((val & 0x80) != 0);
                }
                else 
                {
                    int val = PopStack16();
                    regX = val;
                    flagZ = (val == 0);
                    flagN = ((val & 0x8000) != 0);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // PLY
            case 0x7a:
                if (flagX)
                {
					byte val = PopStack();
					regY = val;
					flagZ = (val == 0);
					flagN = ((val & 0x80) != 0);
                }
                else
                {
					int val = PopStack16();
					regY = val;
					flagZ = (val == 0);
					flagN = ((val & 0x8000) != 0);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // REP #const
            case 0xc2:
                // REP clears the selected flags; the operand fetch passes nextIsBus false.
                byte repBits = FetchNextDeductCycle(false);

                if ((repBits & 0x1) != 0)
                    flagC = false;

                if ((repBits & 0x2) != 0)
                    flagZ = false;

                if ((repBits & 0x4) != 0) 
                {
			       	if (flagI)
		    		   delayInterrupts = true;
                    flagI = false;
        		}

                if ((repBits & 0x8) != 0)
                    flagD = false;


                if ((repBits & 0x40) != 0)
                    flagV = false;


                if ((repBits & 0x80) != 0)
                    flagN = false;

                // M and X can only be cleared in native mode.
                if (!flagE)
                {
                    if ((repBits & 0x20) != 0)
                        flagM = false;


                    if ((repBits & 0x10) != 0)
                        flagX = false;
                }
                                                    
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROL dp
            case 0x26:
            	ROL(GetBytesDC_direct());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROL A
            case 0x2a:
                if (flagM) {
                    int oldR = regA;
                    regA = (ROLImm(regA) | (oldR & 0xFF00));
                }
                else
                    regA = ROLImm(regA);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROL addr
            case 0x2E:
                ROL(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROL dp, X
            case 0x36:
            	ROL(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROL addr, X
            case 0x3e:
                ROL(GetBytesDC_addr_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROR dp
            case 0x66:
            	ROR(GetBytesDC_direct());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROR A
            case 0x6a:
                if (flagM) {
                    int oldR = regA;
                    regA = (RORImm(regA) | (oldR & 0xFF00));
                }
                else
                    regA = RORImm(regA);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROR addr
            case 0x6e:
                ROR(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROR dp, X
            case 0x76:
            	ROR(GetBytesDC_direct_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // ROR addr, X
            case 0x7e:
                ROR(GetBytesDC_addr_x());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // RTI
            case 0x40:
                // Pulls P, then PC, then PB only in native mode, the reverse of the order
                // PerformIRQ and PerformNMI push in.
                byte pulledFlags = PopStack();
                bool tmpi1 = flagI;

                flagC = ((pulledFlags & 0x1) != 0);
                flagZ = ((pulledFlags & 0x2) != 0);
                flagI = ((pulledFlags & 0x4) != 0);
                flagD = ((pulledFlags & 0x8) != 0);
                flagX = ((pulledFlags & 0x10) != 0);
                flagM = ((pulledFlags & 0x20) != 0);
                flagV = ((pulledFlags & 0x40) != 0);
                flagN = ((pulledFlags & 0x80) != 0);

		       	if (tmpi1 && !flagI)
		    	   delayInterrupts = true;

                if (flagE)
                {
                    flagX = true;
                    flagM = true;
                }
                regPC = (uint)PopStack16();
                if (!flagE)
                    regPB = (uint)PopStack() << 16;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // RTL
            case 0x6b:
                // In emulation mode the three bytes are read above S without page-one wrapping
                // between them, and only the final S is forced back into page one.
                if (flagE) {
                    regS = (regS + 1) & 0xFFFF;
                    byte pcLow = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    regS = (regS + 1) & 0xFFFF;
                    byte pcHigh = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    regS = (regS + 1) & 0xFFFF;
                    byte pcBank = mm.ReadMem(regS);
                    ConsumeCycles(ref numCycles, GetMemCycles(regS));
                    regPC = (((uint)pcLow) | (((uint)pcHigh) << 8));
                    regPC = (regPC + 1) & 0xFFFF;
                    regPB = ((uint)pcBank << 16);
                    regS = 0x100 | (regS & 0xFF);
                } else {
                    // The return address on the stack is the last operand byte of the JSL, so 1 is
                    // added.
                    regPC = (uint)((PopStack16() + 1) & 0xFFFF);
                    regPB = (uint)PopStack() << 16;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // RTS
            case 0x60:
                // PopStack16 returns the address pushed by JSR, and the 1 added moves to the
                // following instruction.
                regPC = (uint)((PopStack16() + 1) & 0xFFFF);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SBC (dp,X)
            case 0xe1:
                SBC(GetBytesDC_B_direct_X_B());
                break;

            // SBC sr, S
            case 0xe3:
                SBC(GetBytesDC_S_SR());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SBC dp
            case 0xe5:
                SBC(GetBytesDC_direct());
                break;

            // SBC[dp]
            case 0xe7:
                SBC(GetBytesDC_S_direct_S());
                break;

            // SBC #constm
            case 0xe9:
                SBCImm(GetImmVal());
                break;

            // SBC addr
            case 0xed:
                SBC(GetBytesDC_addr());
                break;

            // SBC long
            case 0xef:
                SBC(GetBytesDC_longaddr());
                break;

            // SBC (dp),Y
            case 0xf1:
                SBC(GetBytesDC_B_direct_B_Y());
                break;

            // SBC (dp)
            case 0xf2:
                SBC(GetBytesDC_B_direct_B());
                break;

            // SBC (sr, S),Y
            case 0xf3:
                SBC(GetBytesDC_B_S_SR_B_Y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SBC dp, X
            case 0xf5:
                SBC(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;
                
            // SBC[dp],Y
            case 0xf7:
                SBC(GetBytesDC_S_direct_S_Y());
                break;

            // SBC addr, Y
            case 0xf9:
                SBC(GetBytesDC_addr_y());
                break;

            // SBC addr, X
            case 0xfd:
                SBC(GetBytesDC_addr_x());
                break;

            // SBC long, X
            case 0xff:
                SBC(GetBytesDC_longaddr_x());
                break;

            // SEC
            case 0x38:
                flagC = true;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SED
            case 0xf8:
                flagD = true;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SEI
            case 0x78:
                flagI = true;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // SEP
            case 0xe2:
                // SEP sets the selected flags; the operand fetch passes nextIsBus false.
                byte sepBits = FetchNextDeductCycle(false);

                if ((sepBits & 0x1) != 0)
                    flagC = true;
                if ((sepBits & 0x2) != 0)
                    flagZ = true;
                if ((sepBits & 0x4) != 0)
                    flagI = true;
                if ((sepBits & 0x8) != 0)
                    flagD = true;
                if ((sepBits & 0x40) != 0)
                    flagV = true;
                if ((sepBits & 0x80) != 0) 
                    flagN = true;
                if (!flagE)
                {
                    // Entering 8-bit index mode clears the high bytes of X and Y.
                    if ((sepBits & 0x10) != 0)
                    {
                        flagX = true;
                        regX &= 0xFF;
                        regY &= 0xFF;
                    }

                    if ((sepBits & 0x20) != 0) 
                        flagM = true;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA (dp, X)
            case 0x81:
                STA(GetBytesDC_B_direct_X_B());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA sr, S
            case 0x83:
                STA(GetBytesDC_S_SR());
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA dp
            case 0x85:
                STA(GetBytesDC_direct());
                break;

            // STA[dp]
            case 0x87:
                STA(GetBytesDC_S_direct_S());
                break;

            // STA addr
            case 0x8d:
                STA(GetBytesDC_addr());
                break;

            // STA long
            case 0x8f:
                STA(GetBytesDC_longaddr());
                break;

            // STA (dp),Y
            case 0x91:
                STA(GetBytesDC_B_direct_B_Y(false));
                break;
                
            // STA (dp)
            case 0x92:
                STA(GetBytesDC_B_direct_B());
                break;

            // STA (sr, S),Y
            case 0x93:
                STA(GetBytesDC_B_S_SR_B_Y(false));
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
				ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA dp, X
            case 0x95:
                STA(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA[dp],Y
            case 0x97:
                STA(GetBytesDC_S_direct_S_Y());
                break;

            // STA addr, Y
            case 0x99:
                // Done inline instead of through STA: it writes before charging and always adds
                // the index cycle, with no 16-bit wrap on the address.
                uint addr = GetBytesDC_addr();
                if (flagM)
                {
                    mm.WriteMem(addr + (uint)regY, (byte)(regA & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(addr + (uint)regY));
                }
                else
                {
                    mm.WriteMem(addr + (uint)regY, (byte)(regA & 0xFF));
                    mm.WriteMem(addr + (uint)regY + 1, (byte)(regA >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(addr + (uint)regY));
                    ConsumeCycles(ref numCycles, GetMemCycles(addr + (uint)regY + 1));
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA addr, X
            case 0x9D:
                uint addrx = GetBytesDC_addr();
                if (flagM)
                {
                    mm.WriteMem(addrx + (uint)regX, (byte)(regA & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(addrx + (uint)regX));
                }
                else
                {
                    mm.WriteMem(addrx + (uint)regX, (byte)(regA & 0xFF));
                    mm.WriteMem(addrx + (uint)regX + 1, (byte)(regA >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(addrx + (uint)regX));
                    ConsumeCycles(ref numCycles, GetMemCycles(addrx + (uint)regX + 1));
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // STA long, X
            case 0x9F:
                STA(GetBytesDC_longaddr_x());
                break;


            // STP
            case 0xdb:
                // STP rewinds PC to its own opcode, so it runs again on every step; the main loop
                // still checks interrupts between repeats.
                ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                regPC--;
                break;

            // STX dp
            case 0x86:
                STX(GetBytesDC_direct());
                break;

            // STX addr
            case 0x8e:
                STX(GetBytesDC_addr());
                break;

            // STX dp, Y
            case 0x96:
            	STX(GetBytesDC_direct_y());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
				break;

            // STY dp
            case 0x84:
                STY(GetBytesDC_direct());
                break;

            // STY addr
            case 0x8c:
                // Done inline: writes first, then charges the cycles; width follows flagX.
                uint addry = GetBytesDC_addr();
                if (flagX)
                {
                    mm.WriteMem(addry, (byte)(regY & 0xFF));
                    ConsumeCycles(ref numCycles, GetMemCycles(addry));
                }
                else
                {
                    mm.WriteMem(addry, (byte)(regY & 0xFF));
                    mm.WriteMem(addry + 1, (byte)(regY >> 8));
                    ConsumeCycles(ref numCycles, GetMemCycles(addry));
                    ConsumeCycles(ref numCycles, GetMemCycles(addry + 1));
                }
                break;

            // STY dp, X
            case 0x94:
            	STY(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
			    break;

            // STZ dp
            case 0x64:
                STZ(GetBytesDC_direct());
                break;

            // STZ dp, X
            case 0x74:
            	STZ(GetBytesDC_direct_x());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
			    break;

            // STZ addr
            case 0x9C:
                // Same inline write-then-charge pattern for zero stores, with no index cycle.
                uint addrq = GetBytesDC_addr();
                if (flagM)
                {
                    mm.WriteMem(addrq, 0);
                    ConsumeCycles(ref numCycles, GetMemCycles(addrq));
                }
                else
                {
                    mm.WriteMem(addrq, 0);
                    mm.WriteMem(addrq + 1, 0);
                    ConsumeCycles(ref numCycles, GetMemCycles(addrq));
                    ConsumeCycles(ref numCycles, GetMemCycles(addrq + 1));
                }
                break;

            // STZ addr, X
            case 0x9e:
                // Like STA addr,X, this always adds the index cycle after the writes.
                uint addrz = GetBytesDC_addr();
                if (flagM)
                {
                    mm.WriteMem(addrz + (uint)regX, 0);
                    ConsumeCycles(ref numCycles, GetMemCycles(addrz + (uint)regX));
                }
                else
                {
                    mm.WriteMem(addrz + (uint)regX, 0);
                    mm.WriteMem(addrz + (uint)regX + 1, 0);
                    ConsumeCycles(ref numCycles, GetMemCycles(addrz + (uint)regX));
                    ConsumeCycles(ref numCycles, GetMemCycles(addrz + (uint)regX + 1));
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TAX
            case 0xaa:
                // In 8-bit index mode only the low byte of A is copied; Z is tested on the whole
                // register, which then holds just that byte.
                if (flagX)
                {
                    regX = (regA & 0xFF);
                    flagN = ((regX & 0x80) != 0);
                }
                else
                {
                    regX = (regA);
                    flagN = ((regX & 0x8000) != 0);
                }
                flagZ = (regX == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TAY
            case 0xa8:
                if (flagX)
                {
                    regY = (regA & 0xFF);
                    flagN = ((regY & 0x80) != 0);
                }
                else
                {
                    regY = (regA);
                    flagN = ((regY & 0x8000) != 0);
                }
                flagZ = (regY == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TCD
            case 0x5b:
                // TCD copies all 16 bits of A whatever flagM says.
                regD = ((uint)regA);
                flagN = ((regD & 0x8000) != 0);
                flagZ = (regD == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TCS
            case 0x1b:
                // In emulation mode S is forced back into page one after the copy.
                regS = ((uint)regA);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                if (flagE)
                    regS = 0x100 | (regS & 0xFF);
                break;

            // TDC
            case 0x7b:
                // TDC copies all 16 bits into A whatever flagM says.
                regA = (int)regD;
                flagN = ((regA & 0x8000) != 0);
                flagZ = (regA == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TRB dp
            case 0x14:
                TRB(GetBytesDC_direct());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
               break;

            // TRB addr
            case 0x1C:
                TRB(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
            break;

            // TSB dp
            case 0x04:
                TSB(GetBytesDC_direct());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TSB addr
            case 0x0C:
                TSB(GetBytesDC_addr());
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TSC
            case 0x3b:
                // TSC copies all 16 bits of S into A.
                regA = (int)regS;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                flagN = ((regA & 0x8000) != 0);
                flagZ = (regA == 0);
                break;

            // TSX
            case 0xba:
                // In 8-bit index mode only the low byte of S reaches X.
                if (flagX)
                {
                    regX = ((int)regS & 0xFF);
                    flagN = ((regX & 0x80) != 0);
                }
                else
                {
                    regX = (int)(regS);
                    flagN = ((regX & 0x8000) != 0);
                }
                flagZ = (regX == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TXA
            case 0x8a:
                // In 8-bit mode only the low byte changes and the high byte of A is kept.
                if (flagM) {
                    regA = (regX & 0xFF) +  (regA & 0xFF00);
                    flagN = (regA & 0x80) != 0;
                    flagZ = (regA & 0xFF) == 0;
                }
                else {
                    regA = regX;
                    flagN = (regA & 0x8000) != 0;
                    flagZ = regA == 0;
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TXS
            case 0x9a:
                // In emulation mode the copied value is forced into page one.
                regS = (uint)regX;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                if (flagE)
                    regS = 0x100 | (regS & 0xFF);
                break;

            // TXY
            case 0x9b:
                if (flagX)
                {
                    regY = (regX);
                    flagN = ((regY & 0x80) != 0);
                }
                else
                {
                    regY = (regX);
                    flagN = ((regY & 0x8000) != 0);
                }
                flagZ = (regY == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TYA
            case 0x98:
                // In 8-bit mode only the low byte changes and the high byte of A is kept.
                if (flagM)
                {
                    regA = (regY & 0xFF) + (regA & 0xFF00);
                    flagN = ((regA & 0x80) != 0);
                    flagZ = ((regA & 0xFF) == 0);
                }
                else
                {
                    regA = (regY);
                    flagN = ((regA & 0x8000) != 0);
                    flagZ = (regA == 0);
                }
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // TYX
            case 0xbb:
                if (flagX)
                {
                    regX = (regY);
                    flagN = ((regX & 0x80) != 0);
                }
                else
                {
                    regX = (regY);
                    flagN = ((regX & 0x8000) != 0);
                }
                flagZ = (regX == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // WAI
            case 0xcb:
                {
					// our new Wait for Interrupt logic seems to work great...
                    ConsumeCycles(ref numCycles, kNonMemoryCycle, false);
                    ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                    // While no interrupt line is asserted, PC goes back to the WAI opcode and it
                    // repeats every step; CheckForWAI moves past it when an interrupt is taken.
                    if (!irqLow && !nmiLow)
        						regPC--;
                    break;
                }

            // WDM
            case 0x42:
                // WDM skips its one operand byte and does nothing else.
                regPC = (regPC + 1) & 0xFFFF;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // XBA
            case 0xeb:
                // N and Z follow the new low byte, the old high byte; 0x12AB becomes 0xAB12 with N
                // and Z clear.
                int oldVal = regA;
                regA =  (((oldVal & 0xFF00) >> 8) |
                    ((oldVal & 0xFF) << 8));
                flagN = ((regA & 0x80) != 0);
                flagZ = ((regA & 0xFF) == 0);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                break;

            // XCE
            default:
                // The default branch handles XCE: carry and the emulation flag swap places.
                bool oldCarry = flagC;
                flagC = flagE;
                flagE = oldCarry;
                ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
                // Entering emulation mode forces 8-bit registers and moves S into page one; S
                // 0x1F3A becomes 0x013A.
                if (flagE)
                {
                    regX &= 0xFF;
                    regY &= 0xFF;
                    flagM = true;
                    flagX = true;
                    regS = (regS & 0xFF) + 0x100;
                }
                break;
        }
    }
    
    /// <summary>
    /// Same mnemonic table as OpcodeDebugSourceStringDirect, but taking the opcode at the current
    /// PC; both must change together for their output to match.
    /// </summary>
    private string OpcodeDebugSourceString()
    {
        byte opcode = mm.ReadMem(regPB + regPC);
        // Templates hold the words addr, long, dp, nearlabel, constm, constx, const or sr, S,
        // which GetOpcodeString or DisasmInstruction replace with operand values.
        switch (opcode)
        {
            // ADC (dp, X)
            case 0x61:
                return "ADC (dp,X)";

            // ADC sr, S
            case 0x63:
                return "ADC sr, S";

            // ADC dp
            case 0x65:
                return "ADC dp";

            // ADC[dp]
            case 0x67:
                return "ADC[dp]";

            // ADC #constm
            case 0x69:
                return "ADC #constm";

            // ADC addr
            case 0x6d:
                return "ADC addr";

            // ADC long
            case 0x6f:
                return "ADC long";

            // ADC (dp),Y
            case 0x71:
                return "ADC(dp),Y";

            // ADC (dp)
            case 0x72:
                return "ADC(dp)";

            // ADC (sr, S),Y
            case 0x73:
                return "ADC(sr, S),Y";

            // ADC dp, X
            case 0x75:
                return "ADC dp, X";

            // ADC[dp],Y
            case 0x77:
                return "ADC[dp],Y";

            // ADC addr, Y
            case 0x79:
                return "ADC addr, Y";

            // ADC addr, X
            case 0x7D:
                return "ADC addr, X";

            // ADC long, X
            case 0x7f:
                return "ADC long, X";

            // AND (dp, X)
            case 0x21:
                return "AND(dp, X)";

            // AND sr, S
            case 0x23:
                return "AND sr, S";

            // AND dp
            case 0x25:
                return "AND dp";

            // AND[dp]
            case 0x27:
                return "AND[dp]";

            // AND #constm
            case 0x29:
                return "AND #constm";


            // AND addr
            case 0x2d:
                return "AND addr";

            // AND long
            case 0x2f:
                return "AND long";

            // AND (dp),Y
            case 0x31:
                return "AND(dp),Y";

            // AND (dp)
            case 0x32:
                return "AND(dp)";

            // AND (sr, S),Y
            case 0x33:
                return "AND(sr, S),Y";

            // AND dp, X
            case 0x35:
                return "AND dp, X";

            // AND[dp],Y
            case 0x37:
                return "AND[dp],Y";

            // AND addr, Y
            case 0x39:
                return "AND addr, Y";

            // AND addr, X
            case 0x3d:
                return "AND addr, X";

            // AND long, X
            case 0x3f:
                return "AND long, X";

            // ASL dp
            case 0x06:
                return "ASL dp";

            // ASL A
            case 0x0a:
                return "ASL A";

            // ASL addr
            case 0x0e:
                return "ASL addr";

            // ASL dp, X
            case 0x16:
                return "ASL dp, X";


            // ASL addr, X
            case 0x1e:
                return "ASL addr, X";

            // BCC $nearlabel
            case 0x90:
                return "BCC nearlabel";

            // BCS $nearlabel
            case 0xb0:
               return "BCS nearlabel";

            // BEQ $nearlabel
            case 0xf0:
                return "BEQ nearlabel";

            // BIT dp
            case 0x24:
                return "BIT dp";

            // BIT addr
            case 0x2C:
                return "BIT addr";

            // BIT dp, X
            case 0x34:
                return "BIT dp, X";

            // BIT addr, X
            case 0x3c:
                return "BIT addr, X";

            // BIT #constm
            case 0x89:
               return "BIT #constm";

            // BMI $nearlabel
            case 0x30:
                return "BMI nearlabel";

            // BNE $nearlabel
            case 0xd0:
                return "BNE nearlabel";

            // BPL $nearlabel
            case 0x10:
                return "BPL nearlabel";
            // BRA $nearlabel
            case 0x80:
                return "BRA nearlabel";

            // BRK
            case 0x00:
                return "BRK";

            // BRL $label
            case 0x82:
                return "BRL label";

            // BVC $nearlabel
            case 0x50:
                return "BVC nearlabel";

            // BVS $nearlabel
            case 0x70:
                return "BVS nearlabel";

            // CLC
            case 0x18:
               return "CLC";

            // CLD
            case 0xd8:
                return "CLD";

            // CLI
            case 0x58:
                return "CLI";

            // CLV
            case 0xb8:
                return "CLV";

            // CMP (dp, X)
            case 0xc1:
                return "CMP(dp, X)";

            // CMP sr, S
            case 0xc3:
                return "CMP sr, S";

            // CMP dp
            case 0xc5:
                return "CMP dp";

            // CMP[dp]
            case 0xc7:
                return "CMP[dp]";

            // CMP #constm
            case 0xc9:
                return "CMP #constm";

            // CMP addr
            case 0xcd:
                return "CMP addr";

            // CMP long
            case 0xcf:
                return "CMP long";

            // CMP (dp),Y
            case 0xd1:
                return "CMP(dp),Y";

            // CMP (dp)
            case 0xd2:
                return "CMP(dp)";

            // CMP (sr, S),Y
            case 0xd3:
                return "CMP(sr, S),Y";

            // CMP dp, X
            case 0xd5:
                return "CMP dp, X";

            // CMP[dp],Y
            case 0xd7:
                return "CMP[dp],Y";

            // CMP addr, Y
            case 0xd9:
                return "CMP addr, Y";

            // CMP addr, X
            case 0xdd:
                return "CMP addr, X";

            // CMP long, X
            case 0xdf:
                return "CMP long, X";

            // COP
            case 0x02:
                return "COP #const";

			// CPX #constx
            case 0xe0:
                return "CPX #constx";

            // CPX dp
            case 0xe4:
                return "CPX dp";

            // CPX addr
            case 0xec:
                return "CPX addr";

            // CPY #constx
            case 0xc0:
                return "CPY #constx";

			// CPY dp
            case 0xc4:
                return "CPY dp";

            // CPY addr
            case 0xcc:
                return "CPY addr";

            // DEC A
            case 0x3a:
                return "DEC A";

            // DEC dp
            case 0xc6:
                return "DEC dp";

            // DEC addr
            case 0xce:
                return "DEC addr";

            // DEC dp, X
            case 0xd6:
                return "DEC dp, X";

            // DEC addr, X
            case 0xde:
                return "DEC addr, X";

            // DEX
            case 0xca:
                return "DEX";

            // DEY
            case 0x88:
                return "DEY";

            // EOR (dp, X)
            case 0x41:
                return "EOR(dp, X)";

            // EOR sr, S
            case 0x43:
                return "EOR sr, S";

            // EOR dp
            case 0x45:
                return "EOR dp";

            // EOR[dp]
            case 0x47:
                return "EOR[dp]";

            // EOR #constm
            case 0x49:
                return "EOR #constm";

            // EOR addr
            case 0x4d:
                return "EOR addr";

            // EOR long
            case 0x4f:
                return "EOR long";

            // EOR (dp),Y
            case 0x51:
                return "EOR(dp),Y";

            // EOR (dp)
            case 0x52:
                return "EOR(dp)";

            // EOR (sr, S),Y
            case 0x53:
                return "EOR(sr, S),Y";

            // EOR dp, X
            case 0x55:
                return "EOR dp, X";

            // EOR[dp],Y
            case 0x57:
                return "EOR[dp],Y";

            // EOR addr, Y
            case 0x59:
                return "EOR addr, Y";

            // EOR addr, X
            case 0x5d:
                return "EOR addr, X";

            // EOR long, X
            case 0x5f:
                return "EOR long, X";

            // INC A
            case 0x1a:
                return "INC A";

            // INC dp
            case 0xe6:
                return "INC dp";

            // INC addr
            case 0xee:
                return "INC addr";

            // INC dp, X
            case 0xf6:
                return "INC dp, X";

            // INC addr, X
            case 0xfe:
                return "INC addr, X";

            // INX
            case 0xe8:
                return "INX";

            // INY
            case 0xc8:
                return "INY";

            // JMP addr
            case 0x4c:
                return "JMP addr";

            // JMP long
            case 0x5c:
                return "JMP long";

            // JMP (addr)
            case 0x6c:
                return "JMP(addr)";

            // JMP (addr, X)
            case 0x7c:
                return "JMP(addr, X)";

            // JMP [addr]
            case 0xdc:
                return "JMP[addr]";

            // JSR addr
            case 0x20:
                return "JSR addr";

            // JSL long
            case 0x22:
                return "JSL long";

            // JSR(addr, X)
            case 0xfc:
                return "JSR(addr, X)";

            // LDA (dp, X)
            case 0xa1:
                return "LDA(dp, X)";

            // LDA sr, S
            case 0xa3:
                return "LDA sr, S";

            // LDA dp
            case 0xa5:
                return "LDA dp";

            // LDA[dp]
            case 0xa7:
                return "LDA[dp]";

            // LDA #constm
            case 0xa9:
                return "LDA #constm";

            // LDA addr
            case 0xad:
                return "LDA addr";

            // LDA long
            case 0xaf:
                return "LDA long";

            // LDA (dp),Y
            case 0xb1:
                return "LDA(dp),Y";

            // LDA (dp)
            case 0xb2:
                return "LDA(dp)";

            // LDA (sr, S),Y
            case 0xb3:
                return "LDA(sr, S),Y";

            // LDA dp, X
            case 0xb5:
                return "LDA dp, X";

            // LDA[dp],Y
            case 0xb7:
                return "LDA[dp],Y";

            // LDA addr, Y
            case 0xb9:
                return "LDA addr, Y";

            // LDA addr, X
            case 0xbd:
                return "LDA addr, X";

            // LDA long, X
            case 0xbf:
                return "LDA long, X";

            // LDX #constx
            case 0xa2:
                return "LDX #constx";

            // LDX dp
            case 0xa6:
                return "LDX dp";

            // LDX addr
            case 0xae:
                return "LDX addr";

            // LDX dp, Y
            case 0xb6:
                return "LDX dp, Y";

            // LDX addr, Y
            case 0xbe:
                return "LDX addr, Y";

            // LDY #constx
            case 0xa0:
                return "LDY #constx";

            // LDY dp
            case 0xa4:
                return "LDY dp";

            // LDY addr
            case 0xac:
                return "LDY addr";

            // LDY dp, X
            case 0xb4:
                return "LDY dp, X";

            // LDY addr, X
            case 0xbc:
                return "LDY addr, X";

            // LSR dp
            case 0x46:
                return "LSR dp";

            // LSR A
            case 0x4a:
                return "LSR A";

            // LSR addr
            case 0x4e:
                return "LSR addr";

            // LSR dp, X
            case 0x56:
                return "LSR dp, X";

            // LSR addr, X
            case 0x5E:
                return "LSR addr, X";

            // MVN srcbk, destbk
            case 0x54:
                return "MVN srcbk, destbk";

            // MVP srcbk, destbk
            case 0x44:
                return "MVP srcbk, destbk";

            // NOP
            case 0xea:
                return "NOP";

            // ORA (dp, X)
            case 0x01:
                return "ORA(dp, X)";

            // ORA sr, S
            case 0x03:
                return "ORA sr, S";

            // ORA dp
            case 0x05:
                return "ORA dp";

            // ORA[dp]
            case 0x07:
                return "ORA[dp]";

            // ORA #constm
            case 0x09:
                return "ORA #constm";

            // ORA addr
            case 0x0d:
                return "ORA addr";

            // ORA long
            case 0x0f:
                return "ORA long";

            // ORA (dp),Y
            case 0x11:
                return "ORA(dp),Y";

            // ORA (dp)
            case 0x12:
                return "ORA(dp)";

            // ORA (sr, S),Y
            case 0x13:
                return "ORA(sr, S),Y";

            // ORA dp, X
            case 0x15:
                return "ORA dp, X";

            // ORA[dp],Y
            case 0x17:
                return "ORA[dp],Y";

            // ORA addr, Y
            case 0x19:
                return "ORA addr, Y";

            // ORA addr, X
            case 0x1d:
                return "ORA addr, X";

            // ORA long, X
            case 0x1f:
                return "ORA long, X";

            // PEA addr
            case 0xf4:
                return "PEA addr";

            // PEI (dp)
            case 0xd4:
                return "PEI(dp)";

            // PER
            case 0x62:
                return "PER label";

            // PHA
            case 0x48:
                return "PHA";

            // PHB
            case 0x8b:
                return "PHB";

            // PHD
            case 0x0b:
                return "PHD";

            // PHK
            case 0x4b:
                return "PHK";

            // PHP
            case 0x08:
                return "PHP";

            // PHX
            case 0xda:
                return "PHX";

            // PHY
            case 0x5a:
                return "PHY";

            // PLA
            case 0x68:
                return "PLA";

            // PLB
            case 0xab:
                return "PLB";

            // PLD
            case 0x2b:
                return "PLD";

            // PLP
            case 0x28:
                return "PLP";

            // PLX
            case 0xfa:
                return "PLX";

            // PLY
            case 0x7a:
                return "PLY";

            // REP #const
            case 0xc2:
                return "REP #const";

            // ROL dp
            case 0x26:
                return "ROL dp";

            // ROL A
            case 0x2a:
                return "ROL A";

            // ROL addr
            case 0x2E:
                return "ROL addr";

            // ROL dp, X
            case 0x36:
                return "ROL dp, X";
 
            // ROL addr, X
            case 0x3e:
                return "ROL addr, X";

            // ROR dp
            case 0x66:
                return "ROR dp";

            // ROR A
            case 0x6a:
                return "ROR A";

            // ROR addr
            case 0x6e:
                return "ROR addr";

            // ROR dp, X
            case 0x76:
                return "ROR dp, X";

            // ROR addr, X
            case 0x7e:
                return "ROR addr, X";

            // RTI
            case 0x40:
                return "RTI";

            // RTL
            case 0x6b:
                return "RTL";

            // RTS
            case 0x60:
                return "RTS";

            // SBC (dp,X)
            case 0xe1:
                return "SBC(dp, X)";

            // SBC sr, S
            case 0xe3:
                return "SBC sr, S";

            // SBC dp
            case 0xe5:
                return "SBC dp";

            // SBC[dp]
            case 0xe7:
                return "SBC[dp]";

            // SBC #constm
            case 0xe9:
                return "SBC #constm";

            // SBC addr
            case 0xed:
                return "SBC addr";

            // SBC long
            case 0xef:
                return "SBC long";

            // SBC (dp),Y
            case 0xf1:
                return "SBC(dp),Y";

            // SBC (dp)
            case 0xf2:
                return "SBC(dp)";

            // SBC (sr, S),Y
            case 0xf3:
                return "SBC(sr, S),Y";

            // SBC dp, X
            case 0xf5:
                return "SBC dp, X";

            // SBC[dp],Y
            case 0xf7:
                return "SBC[dp],Y";

            // SBC addr, Y
            case 0xf9:
                return "SBC addr, Y";

            // SBC addr, X
            case 0xfd:
                return "SBC addr, X";

            // SBC long, X
            case 0xff:
                return "SBC long, X";

            // SEC
            case 0x38:
                return "SEC";

            // SED
            case 0xf8:
                return "SED";

            // SEI
            case 0x78:
                return "SEI";

            // SEP
            case 0xe2:
                return "SEP #const";

            // STA (dp, X)
            case 0x81:
                return "STA(dp, X)";

            // STA sr, S
            case 0x83:
                return "STA sr, S";

            // STA dp
            case 0x85:
                return "STA dp";

            // STA[dp]
            case 0x87:
                return "STA[dp]";

            // STA addr
            case 0x8d:
                return "STA addr";

            // STA long
            case 0x8f:
                return "STA long";

            // STA (dp),Y
            case 0x91:
                return "STA(dp),Y";

            // STA (dp)
            case 0x92:
                return "STA(dp)";

            // STA (sr, S),Y
            case 0x93:
                return "STA(sr, S),Y";

            // STA dp, X
            case 0x95:
                return "STA _dp_X";

            // STA[dp],Y
            case 0x97:
                return "STA[dp],Y";

            // STA addr, Y
            case 0x99:
                return "STA addr, Y";

            // STA addr, X
            case 0x9D:
                return "STA addr, X";

            // STA long, X
            case 0x9F:
                return "STA long, X";

            // STP
            case 0xdb:
                return "STP";

            // STX dp
            case 0x86:
                return "STX dp";

            // STX addr
            case 0x8e:
                return "STX addr";

            // STX dp, Y
            case 0x96:
                return "STX dp, Y";

            // STY dp
            case 0x84:
                return "STY dp";

            // STY addr
            case 0x8c:
                return "STY addr";

            // STY dp, X
            case 0x94:
                return "STY dp, X";

            // STZ dp
            case 0x64:
                return "STZ dp";

            // STZ dp, X
            case 0x74:
                return "STZ dp, X";

            // STZ addr
            case 0x9C:
                return "STZ addr";

            // STZ addr, X
            case 0x9e:
                return "STZ addr, X";

            // TAX
            case 0xaa:
                return "TAX";

            // TAY
            case 0xa8:
                return "TAY";

            // TCD
            case 0x5b:
                return "TCD";

            // TCS
            case 0x1b:
                return "TCS";

            // TDC
            case 0x7b:
                return "TDC";

            // TRB dp
            case 0x14:
                return "TRB dp";

            // TRB addr
            case 0x1C:
                return "TRB addr";

            // TSB dp
            case 0x04:
                return "TSB dp";

            // TSB addr
            case 0x0C:
                return "TSB addr";

            // TSC
            case 0x3b:
                return "TSC";

            // TSX
            case 0xba:
                return "TSX";

            // TXA
            case 0x8a:
                return "TXA";

            // TXS
            case 0x9a:
                return "TXS";

            // TXY
            case 0x9b:
                return "TXY";

            // TYA
            case 0x98:
                return "TYA";

            // TYX
            case 0xbb:
                return "TYX";

            // WAI
            case 0xcb:
                return "WAI";

			// WDM
            case 0x42:
                return "WDM";

            // XBA
            case 0xeb:
                return "XBA";

            // XCE
            default:
                // The default label returns XCE, matching the default branch of
                // ExecuteNextInstruction.
                return "XCE";
        }
    }

    /// <summary>
    /// Static, so DisasmInstruction can name any opcode byte without reading at the current PC.
    /// </summary>
    public static string OpcodeDebugSourceStringDirect(byte op)
    {
        switch (op)
        {
            // ADC (dp, X)
            case 0x61:
                return "ADC (dp,X)";

            // ADC sr, S
            case 0x63:
                return "ADC sr, S";

            // ADC dp
            case 0x65:
                return "ADC dp";

            // ADC[dp]
            case 0x67:
                return "ADC[dp]";

            // ADC #constm
            case 0x69:
                return "ADC #constm";

            // ADC addr
            case 0x6d:
                return "ADC addr";

            // ADC long
            case 0x6f:
                return "ADC long";

            // ADC (dp),Y
            case 0x71:
                return "ADC(dp),Y";

            // ADC (dp)
            case 0x72:
                return "ADC(dp)";

            // ADC (sr, S),Y
            case 0x73:
                return "ADC(sr, S),Y";

            // ADC dp, X
            case 0x75:
                return "ADC dp, X";

            // ADC[dp],Y
            case 0x77:
                return "ADC[dp],Y";

            // ADC addr, Y
            case 0x79:
                return "ADC addr, Y";

            // ADC addr, X
            case 0x7D:
                return "ADC addr, X";

            // ADC long, X
            case 0x7f:
                return "ADC long, X";

            // AND (dp, X)
            case 0x21:
                return "AND(dp, X)";

            // AND sr, S
            case 0x23:
                return "AND sr, S";

            // AND dp
            case 0x25:
                return "AND dp";

            // AND[dp]
            case 0x27:
                return "AND[dp]";

            // AND #constm
            case 0x29:
                return "AND #constm";


            // AND addr
            case 0x2d:
                return "AND addr";

            // AND long
            case 0x2f:
                return "AND long";

            // AND (dp),Y
            case 0x31:
                return "AND(dp),Y";

            // AND (dp)
            case 0x32:
                return "AND(dp)";

            // AND (sr, S),Y
            case 0x33:
                return "AND(sr, S),Y";

            // AND dp, X
            case 0x35:
                return "AND dp, X";

            // AND[dp],Y
            case 0x37:
                return "AND[dp],Y";

            // AND addr, Y
            case 0x39:
                return "AND addr, Y";

            // AND addr, X
            case 0x3d:
                return "AND addr, X";

            // AND long, X
            case 0x3f:
                return "AND long, X";

            // ASL dp
            case 0x06:
                return "ASL dp";

            // ASL A
            case 0x0a:
                return "ASL A";

            // ASL addr
            case 0x0e:
                return "ASL addr";

            // ASL dp, X
            case 0x16:
                return "ASL dp, X";


            // ASL addr, X
            case 0x1e:
                return "ASL addr, X";

            // BCC $nearlabel
            case 0x90:
                return "BCC nearlabel";

            // BCS $nearlabel
            case 0xb0:
               return "BCS nearlabel";

            // BEQ $nearlabel
            case 0xf0:
                return "BEQ nearlabel";

            // BIT dp
            case 0x24:
                return "BIT dp";

            // BIT addr
            case 0x2C:
                return "BIT addr";

            // BIT dp, X
            case 0x34:
                return "BIT dp, X";

            // BIT addr, X
            case 0x3c:
                return "BIT addr, X";

            // BIT #constm
            case 0x89:
               return "BIT #constm";

            // BMI $nearlabel
            case 0x30:
                return "BMI nearlabel";

            // BNE $nearlabel
            case 0xd0:
                return "BNE nearlabel";

            // BPL $nearlabel
            case 0x10:
                return "BPL nearlabel";
            // BRA $nearlabel
            case 0x80:
                return "BRA nearlabel";

            // BRK
            case 0x00:
                return "BRK";

            // BRL $label
            case 0x82:
                return "BRL label";

            // BVC $nearlabel
            case 0x50:
                return "BVC nearlabel";

            // BVS $nearlabel
            case 0x70:
                return "BVS nearlabel";

            // CLC
            case 0x18:
               return "CLC";

            // CLD
            case 0xd8:
                return "CLD";

            // CLI
            case 0x58:
                return "CLI";

            // CLV
            case 0xb8:
                return "CLV";

            // CMP (dp, X)
            case 0xc1:
                return "CMP(dp, X)";

            // CMP sr, S
            case 0xc3:
                return "CMP sr, S";

            // CMP dp
            case 0xc5:
                return "CMP dp";

            // CMP[dp]
            case 0xc7:
                return "CMP[dp]";

            // CMP #constm
            case 0xc9:
                return "CMP #constm";

            // CMP addr
            case 0xcd:
                return "CMP addr";

            // CMP long
            case 0xcf:
                return "CMP long";

            // CMP (dp),Y
            case 0xd1:
                return "CMP(dp),Y";

            // CMP (dp)
            case 0xd2:
                return "CMP(dp)";

            // CMP (sr, S),Y
            case 0xd3:
                return "CMP(sr, S),Y";

            // CMP dp, X
            case 0xd5:
                return "CMP dp, X";

            // CMP[dp],Y
            case 0xd7:
                return "CMP[dp],Y";

            // CMP addr, Y
            case 0xd9:
                return "CMP addr, Y";

            // CMP addr, X
            case 0xdd:
                return "CMP addr, X";

            // CMP long, X
            case 0xdf:
                return "CMP long, X";

            // COP
            case 0x02:
                return "COP #const";

			// CPX #constx
            case 0xe0:
                return "CPX #constx";

            // CPX dp
            case 0xe4:
                return "CPX dp";

            // CPX addr
            case 0xec:
                return "CPX addr";

            // CPY #constx
            case 0xc0:
                return "CPY #constx";

			// CPY dp
            case 0xc4:
                return "CPY dp";

            // CPY addr
            case 0xcc:
                return "CPY addr";

            // DEC A
            case 0x3a:
                return "DEC A";

            // DEC dp
            case 0xc6:
                return "DEC dp";

            // DEC addr
            case 0xce:
                return "DEC addr";

            // DEC dp, X
            case 0xd6:
                return "DEC dp, X";

            // DEC addr, X
            case 0xde:
                return "DEC addr, X";

            // DEX
            case 0xca:
                return "DEX";

            // DEY
            case 0x88:
                return "DEY";

            // EOR (dp, X)
            case 0x41:
                return "EOR(dp, X)";

            // EOR sr, S
            case 0x43:
                return "EOR sr, S";

            // EOR dp
            case 0x45:
                return "EOR dp";

            // EOR[dp]
            case 0x47:
                return "EOR[dp]";

            // EOR #constm
            case 0x49:
                return "EOR #constm";

            // EOR addr
            case 0x4d:
                return "EOR addr";

            // EOR long
            case 0x4f:
                return "EOR long";

            // EOR (dp),Y
            case 0x51:
                return "EOR(dp),Y";

            // EOR (dp)
            case 0x52:
                return "EOR(dp)";

            // EOR (sr, S),Y
            case 0x53:
                return "EOR(sr, S),Y";

            // EOR dp, X
            case 0x55:
                return "EOR dp, X";

            // EOR[dp],Y
            case 0x57:
                return "EOR[dp],Y";

            // EOR addr, Y
            case 0x59:
                return "EOR addr, Y";

            // EOR addr, X
            case 0x5d:
                return "EOR addr, X";

            // EOR long, X
            case 0x5f:
                return "EOR long, X";

            // INC A
            case 0x1a:
                return "INC A";

            // INC dp
            case 0xe6:
                return "INC dp";

            // INC addr
            case 0xee:
                return "INC addr";

            // INC dp, X
            case 0xf6:
                return "INC dp, X";

            // INC addr, X
            case 0xfe:
                return "INC addr, X";

            // INX
            case 0xe8:
                return "INX";

            // INY
            case 0xc8:
                return "INY";

            // JMP addr
            case 0x4c:
                return "JMP addr";

            // JMP long
            case 0x5c:
                return "JMP long";

            // JMP (addr)
            case 0x6c:
                return "JMP(addr)";

            // JMP (addr, X)
            case 0x7c:
                return "JMP(addr, X)";

            // JMP [addr]
            case 0xdc:
                return "JMP[addr]";

            // JSR addr
            case 0x20:
                return "JSR addr";

            // JSL long
            case 0x22:
                return "JSL long";

            // JSR(addr, X)
            case 0xfc:
                return "JSR(addr, X)";

            // LDA (dp, X)
            case 0xa1:
                return "LDA(dp, X)";

            // LDA sr, S
            case 0xa3:
                return "LDA sr, S";

            // LDA dp
            case 0xa5:
                return "LDA dp";

            // LDA[dp]
            case 0xa7:
                return "LDA[dp]";

            // LDA #constm
            case 0xa9:
                return "LDA #constm";

            // LDA addr
            case 0xad:
                return "LDA addr";

            // LDA long
            case 0xaf:
                return "LDA long";

            // LDA (dp),Y
            case 0xb1:
                return "LDA(dp),Y";

            // LDA (dp)
            case 0xb2:
                return "LDA(dp)";

            // LDA (sr, S),Y
            case 0xb3:
                return "LDA(sr, S),Y";

            // LDA dp, X
            case 0xb5:
                return "LDA dp, X";

            // LDA[dp],Y
            case 0xb7:
                return "LDA[dp],Y";

            // LDA addr, Y
            case 0xb9:
                return "LDA addr, Y";

            // LDA addr, X
            case 0xbd:
                return "LDA addr, X";

            // LDA long, X
            case 0xbf:
                return "LDA long, X";

            // LDX #constx
            case 0xa2:
                return "LDX #constx";

            // LDX dp
            case 0xa6:
                return "LDX dp";

            // LDX addr
            case 0xae:
                return "LDX addr";

            // LDX dp, Y
            case 0xb6:
                return "LDX dp, Y";

            // LDX addr, Y
            case 0xbe:
                return "LDX addr, Y";

            // LDY #constx
            case 0xa0:
                return "LDY #constx";

            // LDY dp
            case 0xa4:
                return "LDY dp";

            // LDY addr
            case 0xac:
                return "LDY addr";

            // LDY dp, X
            case 0xb4:
                return "LDY dp, X";

            // LDY addr, X
            case 0xbc:
                return "LDY addr, X";

            // LSR dp
            case 0x46:
                return "LSR dp";

            // LSR A
            case 0x4a:
                return "LSR A";

            // LSR addr
            case 0x4e:
                return "LSR addr";

            // LSR dp, X
            case 0x56:
                return "LSR dp, X";

            // LSR addr, X
            case 0x5E:
                return "LSR addr, X";

            // MVN srcbk, destbk
            case 0x54:
                return "MVN srcbk, destbk";

            // MVP srcbk, destbk
            case 0x44:
                return "MVP srcbk, destbk";

            // NOP
            case 0xea:
                return "NOP";

            // ORA (dp, X)
            case 0x01:
                return "ORA(dp, X)";

            // ORA sr, S
            case 0x03:
                return "ORA sr, S";

            // ORA dp
            case 0x05:
                return "ORA dp";

            // ORA[dp]
            case 0x07:
                return "ORA[dp]";

            // ORA #constm
            case 0x09:
                return "ORA #constm";

            // ORA addr
            case 0x0d:
                return "ORA addr";

            // ORA long
            case 0x0f:
                return "ORA long";

            // ORA (dp),Y
            case 0x11:
                return "ORA(dp),Y";

            // ORA (dp)
            case 0x12:
                return "ORA(dp)";

            // ORA (sr, S),Y
            case 0x13:
                return "ORA(sr, S),Y";

            // ORA dp, X
            case 0x15:
                return "ORA dp, X";

            // ORA[dp],Y
            case 0x17:
                return "ORA[dp],Y";

            // ORA addr, Y
            case 0x19:
                return "ORA addr, Y";

            // ORA addr, X
            case 0x1d:
                return "ORA addr, X";

            // ORA long, X
            case 0x1f:
                return "ORA long, X";

            // PEA addr
            case 0xf4:
                return "PEA addr";

            // PEI (dp)
            case 0xd4:
                return "PEI(dp)";

            // PER
            case 0x62:
                return "PER label";

            // PHA
            case 0x48:
                return "PHA";

            // PHB
            case 0x8b:
                return "PHB";

            // PHD
            case 0x0b:
                return "PHD";

            // PHK
            case 0x4b:
                return "PHK";

            // PHP
            case 0x08:
                return "PHP";

            // PHX
            case 0xda:
                return "PHX";

            // PHY
            case 0x5a:
                return "PHY";

            // PLA
            case 0x68:
                return "PLA";

            // PLB
            case 0xab:
                return "PLB";

            // PLD
            case 0x2b:
                return "PLD";

            // PLP
            case 0x28:
                return "PLP";

            // PLX
            case 0xfa:
                return "PLX";

            // PLY
            case 0x7a:
                return "PLY";

            // REP #const
            case 0xc2:
                return "REP #const";

            // ROL dp
            case 0x26:
                return "ROL dp";

            // ROL A
            case 0x2a:
                return "ROL A";

            // ROL addr
            case 0x2E:
                return "ROL addr";

            // ROL dp, X
            case 0x36:
                return "ROL dp, X";
 
            // ROL addr, X
            case 0x3e:
                return "ROL addr, X";

            // ROR dp
            case 0x66:
                return "ROR dp";

            // ROR A
            case 0x6a:
                return "ROR A";

            // ROR addr
            case 0x6e:
                return "ROR addr";

            // ROR dp, X
            case 0x76:
                return "ROR dp, X";

            // ROR addr, X
            case 0x7e:
                return "ROR addr, X";

            // RTI
            case 0x40:
                return "RTI";

            // RTL
            case 0x6b:
                return "RTL";

            // RTS
            case 0x60:
                return "RTS";

            // SBC (dp,X)
            case 0xe1:
                return "SBC(dp, X)";

            // SBC sr, S
            case 0xe3:
                return "SBC sr, S";

            // SBC dp
            case 0xe5:
                return "SBC dp";

            // SBC[dp]
            case 0xe7:
                return "SBC[dp]";

            // SBC #constm
            case 0xe9:
                return "SBC #constm";

            // SBC addr
            case 0xed:
                return "SBC addr";

            // SBC long
            case 0xef:
                return "SBC long";

            // SBC (dp),Y
            case 0xf1:
                return "SBC(dp),Y";

            // SBC (dp)
            case 0xf2:
                return "SBC(dp)";

            // SBC (sr, S),Y
            case 0xf3:
                return "SBC(sr, S),Y";

            // SBC dp, X
            case 0xf5:
                return "SBC dp, X";

            // SBC[dp],Y
            case 0xf7:
                return "SBC[dp],Y";

            // SBC addr, Y
            case 0xf9:
                return "SBC addr, Y";

            // SBC addr, X
            case 0xfd:
                return "SBC addr, X";

            // SBC long, X
            case 0xff:
                return "SBC long, X";

            // SEC
            case 0x38:
                return "SEC";

            // SED
            case 0xf8:
                return "SED";

            // SEI
            case 0x78:
                return "SEI";

            // SEP
            case 0xe2:
                return "SEP #const";

            // STA (dp, X)
            case 0x81:
                return "STA(dp, X)";

            // STA sr, S
            case 0x83:
                return "STA sr, S";

            // STA dp
            case 0x85:
                return "STA dp";

            // STA[dp]
            case 0x87:
                return "STA[dp]";

            // STA addr
            case 0x8d:
                return "STA addr";

            // STA long
            case 0x8f:
                return "STA long";

            // STA (dp),Y
            case 0x91:
                return "STA(dp),Y";

            // STA (dp)
            case 0x92:
                return "STA(dp)";

            // STA (sr, S),Y
            case 0x93:
                return "STA(sr, S),Y";

            // STA dp, X
            case 0x95:
                return "STA _dp_X";

            // STA[dp],Y
            case 0x97:
                return "STA[dp],Y";

            // STA addr, Y
            case 0x99:
                return "STA addr, Y";

            // STA addr, X
            case 0x9D:
                return "STA addr, X";

            // STA long, X
            case 0x9F:
                return "STA long, X";

            // STP
            case 0xdb:
                return "STP";

            // STX dp
            case 0x86:
                return "STX dp";

            // STX addr
            case 0x8e:
                return "STX addr";

            // STX dp, Y
            case 0x96:
                return "STX dp, Y";

            // STY dp
            case 0x84:
                return "STY dp";

            // STY addr
            case 0x8c:
                return "STY addr";

            // STY dp, X
            case 0x94:
                return "STY dp, X";

            // STZ dp
            case 0x64:
                return "STZ dp";

            // STZ dp, X
            case 0x74:
                return "STZ dp, X";

            // STZ addr
            case 0x9C:
                return "STZ addr";

            // STZ addr, X
            case 0x9e:
                return "STZ addr, X";

            // TAX
            case 0xaa:
                return "TAX";

            // TAY
            case 0xa8:
                return "TAY";

            // TCD
            case 0x5b:
                return "TCD";

            // TCS
            case 0x1b:
                return "TCS";

            // TDC
            case 0x7b:
                return "TDC";

            // TRB dp
            case 0x14:
                return "TRB dp";

            // TRB addr
            case 0x1C:
                return "TRB addr";

            // TSB dp
            case 0x04:
                return "TSB dp";

            // TSB addr
            case 0x0C:
                return "TSB addr";

            // TSC
            case 0x3b:
                return "TSC";

            // TSX
            case 0xba:
                return "TSX";

            // TXA
            case 0x8a:
                return "TXA";

            // TXS
            case 0x9a:
                return "TXS";

            // TXY
            case 0x9b:
                return "TXY";

            // TYA
            case 0x98:
                return "TYA";

            // TYX
            case 0xbb:
                return "TYX";

            // WAI
            case 0xcb:
                return "WAI";

			// WDM
            case 0x42:
                return "WDM";

            // XBA
            case 0xeb:
                return "XBA";

            // XCE
            default:
                // The default label returns XCE, as in OpcodeDebugSourceString.
                return "XCE";
        }
    }

	/// <summary>
	/// Every PC the debug branch has already printed, so each address is printed once unless full
	/// debug output is on; it is not saved in snapshots.
	/// </summary>
	private List<uint> usedPC = new List<uint>();

    // Execute next instruction on SPC700 and update SPC700 registers
    // as well as 65c816 port registers
    public void ExecuteInstructionsSPC700(ref int cycles, ref int numSPCCycles)
    {
        // instructions shouldn't span 2 lines, so we can safely do this here
        numCycles = cycles;
        // Runs only the SPC700 up to the caller's main-CPU time, without executing any 65816 code,
        // then writes both counters back.
        this.numSPCCycles = numSPCCycles;
        instructionStartCycles = numCycles;
        CatchupSPC700();
        
		numSPCCycles = this.numSPCCycles;
        cycles = numCycles;
    }

    /// <summary>
    /// Asks the SPC700 whether its next instruction is due at the current numCycles and, if so,
    /// runs it with numSPCCycles by reference so the advanced count stays in this field; nothing
    /// happens when no SPC700 core is attached.
    /// </summary>
    public void CatchupSPC700()
    {
        if (spc700cpu != null && spc700cpu.SPC700NextInstruction(numSPCCycles, 
            numCycles))
        {
            spc700cpu.ExecuteInstructionsSPC700(ref numSPCCycles, numCycles);
        }
    }

    /// <summary>
    /// Operand bytes after PC for the debug strings, read with the program bank; ofs 1 is the first
    /// operand byte.
    /// </summary>
    private int GetNext16BitValue(uint ofs = 1)
    {
        byte b1 = mm.ReadMemAddrWrap(regPB, regPC + ofs);
        byte b2 = mm.ReadMemAddrWrap(regPB, regPC + ofs + 1);
        return (b1) + (b2 << 8);
    }
    /// <summary>
    /// One operand byte for the debug strings; ofs 3 is the bank byte of a long operand.
    /// </summary>
    private int GetNext8BitValue(uint ofs = 1)
    {
        return mm.ReadMemAddrWrap(regPB, regPC + ofs);
    }

    public string GetDebugOpcodeString()
    {
        // The line starts with the 24-bit PC and the opcode byte, then the filled mnemonic.
        string retval = "[" + (regPB+regPC).ToString("X6") + "|" + mm.ReadMem(regPB+regPC).ToString("X2") + "] " + GetOpcodeString();
        retval += "    A:" + regA.ToString("x") + " X:" + regX.ToString("x");
        // D: shows the data bank and direct page added together as six digits, so DB 0x7E with D
        // 0x0100 prints 7e0100.
        retval += " Y:" + regY.ToString("x") + " D:" + (regDB+regD).ToString("x6") + " S:" + regS.ToString("x") + " ";
        // Each flag prints uppercase when set and lowercase when clear.
        retval += (flagN ? "N" : "n");
        retval += (flagV ? "V" : "v");
        retval += (flagM ? "M" : "m");
        retval += (flagX ? "X" : "x");
        retval += (flagD ? "D" : "d");
        retval += (flagI ? "I" : "i");
        retval += (flagZ ? "Z" : "z");
        retval += (flagC ? "C" : "c");
        retval += (flagE ? "E" : "e");
        retval += " CYC:" + numCycles.ToString();
        return retval;
    }

    /// <summary>
    /// Unlike DisasmInstruction, immediate widths follow the current flagM and flagX; LDA #constm
    /// with flagM clear prints four hex digits.
    /// </summary>
    public string GetOpcodeString()
    {
        string origString = OpcodeDebugSourceString();
        
        if (origString.Contains("addr")) {
            origString = origString.Replace("addr", "$" + 
                GetNext16BitValue().ToString("X4"));
        } else if (origString.Contains("long")) {
            // A long operand prints its bank byte, the third operand byte, before the 16-bit part.
            origString = origString.Replace("long", "$" + 
                GetNext8BitValue(3).ToString("X2") + 
                GetNext16BitValue().ToString("X4"));
        } else if (origString.Contains("dp")) {
            origString = origString.Replace("dp", "$" + 
                GetNext8BitValue().ToString("X2"));
        } else if (origString.Contains("nearlabel")) {
            int val = GetNext8BitValue();
            if (val > 127) val -= 256;
            // The target counts from PC + 2, the address after the branch and its operand, wrapped
            // to 16 bits.
            int usePC = ((int)regPC + val + 2) & 0xFFFF;
            origString = origString.Replace("nearlabel", "$" + usePC.ToString("X4"));
        } else if (origString.Contains("constm")) {
            if (flagM)
                origString = origString.Replace("constm", "$" + 
                    GetNext8BitValue().ToString("X2"));
            else
                origString = origString.Replace("constm", "$" + 
                    GetNext16BitValue().ToString("X4"));
        } else if (origString.Contains("constx")) {
            if (flagX)
                origString = origString.Replace("constx", "$" + 
                    GetNext8BitValue().ToString("X2"));
            else
                origString = origString.Replace("constx", "$" + 
                    GetNext16BitValue().ToString("X4"));
        } else if (origString.Contains("const")) {
            origString = origString.Replace("const", "$" + 
                GetNext8BitValue().ToString("X2"));
        }
        return origString;
    }


    // The speed of ROM at each physical address.
    // This emulates real CPU cycle memory access speeds
    public byte GetMemCycles(uint bankaddr)
    {
        // The index is the address shifted right by 9, one entry per 512 bytes; 0x808000 gives
        // 0x4040, the ROM half of bank 0x80. The & 32767 keeps the index inside the table.
        return curMemorySpeed[(int)(bankaddr >> 9) & 32767];
    }
    // Speed accounting for memory wrap-around
    public byte GetMemCyclesMemWrap(uint bank, uint addr)
    {
        // The offset wraps to 16 bits before the pre-shifted bank is added, so bank 0x7E0000 with
        // offset 0x10005 is costed as 0x7E0005.
        addr = (bank + (addr & 65535));
        return curMemorySpeed[(int)(addr >> 9) & 32767];
    }

    // Called from system thread to signal to this thread that
    // the NMI should fire - we do this so NMI only gets processed at very
    // specific times during execution
    // NMI call on SNES is edge triggered
    public void NMIPending()
    {
        // Queues an NMI only on the first call after ClearNMILow; later calls while nmiLow is set
        // do nothing.
        if (!nmiLow)
        {
            nmiPending = true;
            nmiLow = true;
        }
        
    }

	/// <summary>
	/// Marks the line asserted without queuing an NMI, so later NMIPending calls are ignored until
	/// ClearNMILow.
	/// </summary>
	public void NMILow()
	{
        nmiLow = true;
	}

    /// <summary>
    /// Unlike NMIPending this has no edge check, so each call while nmiLow is set queues an NMI.
    /// </summary>
    public void PPUNMIEnable()
    {
        if (nmiLow)
        { // we can still turn it back on if we turn blanking off just
          // in time to turn NMI on
            nmiPending = true;
        }
    }
    // Call interrupt handler for NMI, as set by the system emulator thread
    public void PerformNMI(ref int numCycles)
    {
        if (masterExecutor.traceWriter != null)
        {
            masterExecutor.LogTrace(totalCycles, totalCycles + ": 65816 Interrupt: NMI");
            LogTrace(masterExecutor.GetLineNo(), masterExecutor.GetPixelNo());
        }
    
		// A WAI at PC is stepped over first, so the pushed return address continues after it.
		CheckForWAI();
        // As for IRQ, only native mode takes the extra cycle and pushes the program bank; RTI
        // in emulation mode pulls none.
        if (!flagE)
        {
		    ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
            PushStack((byte)(regPB >> 16));
        }
        // PC is pushed without adjustment because it already points at the next instruction to
        // run.
        PushStack16((int)regPC);
        PHP();
        
        regPB = 0;

        // The NMI vector comes from romInfo, not from a memory read.
        regPC = romInfo.NMIVec;
        flagI = true;
        flagD = false;
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
    }


	// Called by system emulator to signal to this thread that
	// an (H/V) IRQ should fire
	// This happens on the beginning of the line and doesn't
	// appear to be edge-triggered
	public void IRQPending()
	{
		// Raises the PPU source; the combined line follows at once through UpdateIRQLine.
		ppuIrqActive = true;
		UpdateIRQLine();
	}

	/// <summary>
	/// Level input: the line stays asserted for as long as active remains true.
	/// </summary>
	public void SetSpecialChipIRQ(bool active)
	{
		specialChipIrqActive = active;
		UpdateIRQLine();
	}

	private void UpdateIRQLine()
	{
		// Works as a level: the line is up while either source is up, and irqPending always
		// matches it.
		irqLow = ppuIrqActive || specialChipIrqActive;
		if (irqLow)
			irqPending = true;
		else
			irqPending = false;
	}

	// Call interrupt handler for IRQ, as set by the system emulator thread
	public void PerformIRQ(ref int numCycles)
	{
        if (masterExecutor.traceWriter != null)
        {
            masterExecutor.LogTrace(totalCycles, totalCycles + ": 65816 Interrupt: IRQ");
            LogTrace(masterExecutor.GetLineNo(), masterExecutor.GetPixelNo());
        }
        // A WAI at PC is stepped over first, so RTI resumes after it.
        CheckForWAI();

        if (!flagE)
        {
		    ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
            PushStack((byte)(regPB >> 16));
        }
        PushStack16((int)regPC);
        PHP();
        
        regPB = 0;
        regPC = romInfo.IRQVec;
            
        flagI = true;
        flagD = false;
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
	}

    private void CheckForWAI() // silly, but it's more accurate
    {
        // Moves PC past a WAI opcode and charges one internal cycle, so the return address pushed
        // next points after it.
        if (mm.ReadMem(regPB + regPC) == 0xCB)
        {
            regPC = (regPC + 1) & 0xFFFF;
            ConsumeCycles(ref numCycles, kNonMemoryCycle, true);
        }
    }

    /// <summary>
    /// Serializable copy of the register, flag, interrupt, port, cycle and refresh fields listed in
    /// GetSaveState; the speed table, irqActive and the attached cores are not part of it.
    /// </summary>
    [System.Serializable]
    public class SaveState65816
    {
        public int regA;
        public int regX;
        public int regY;
        public uint regS;
        public uint regDB;
        public uint regD;
        public uint regPB;
        public uint regPC;
        public  bool flagN;
        public bool flagC;
        public bool flagV;
        public bool flagM;
        public bool flagX;
        public bool flagD;
        public bool flagI;
        public bool flagZ;
        public bool flagE;
        public byte spcPort2140;
        public byte spcPort2141;
        public byte spcPort2142;
        public byte spcPort2143;
        public byte spcPortf4;
        public byte spcPortf5;
        public byte spcPortf6;
        public byte spcPortf7;
        public bool irqLow;
        public bool nmiLow;
        public bool irqPending;
        public bool nmiPending;
        public bool delayInterrupts;
        public bool ppuIrqActive;
        public bool specialChipIrqActive;
        public int hIRQPos;
        /// <summary>
        /// Saved with numCycles, so port visibility times and a pending refresh stay aligned after
        /// SetState.
        /// </summary>
        public long totalCycles;
        public int numCycles;
        public int startupDelayCycles;
        public byte spcPort2140_old;
        public byte spcPort2141_old;
        public byte spcPort2142_old;
        public byte spcPort2143_old;
        public long spcPort2140_visible;
        public long spcPort2141_visible;
        public long spcPort2142_visible;
        public long spcPort2143_visible;
        public byte spcPortf4_old;
        public byte spcPortf5_old;
        public byte spcPortf6_old;
        public byte spcPortf7_old;
        public long spcPortf4_visible;
        public long spcPortf5_visible;
        public long spcPortf6_visible;
        public long spcPortf7_visible;
        /// <summary>
        /// -1 means no refresh is pending, as in the live field.
        /// </summary>
        public long wramRefreshRequestTotalCycle;
        public bool wramRefreshActive;
        public bool wramRefreshLoggedRequest;
    }
}
