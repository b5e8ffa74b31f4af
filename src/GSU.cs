/*
 * Emulates the GSU coprocessor for the main CPU, which reaches it only through Read and Write.
 * Each access first calls CatchUp, which turns the main CPU cycles elapsed since the last sync
 * into a GSU cycle budget in StepInternal and spends it one ExecuteNextInstruction at a time.
 * Instructions are decoded from a one-byte prefetch buffer, with prefix state (ALT1, ALT2, B and
 * the to/from register indexes) kept in sfr and fields until a non-prefix instruction clears it.
 * Memory helpers add their cost to pendingGsuCycles, and they set a stall when SCMR does not grant
 * the bus; the instruction is then rolled back and retried. PLOT collects pixels in an eight-slot
 * cache that is flushed as bitplanes into Game Pak RAM, and the whole state can be captured and
 * restored through GSUSaveState.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
    using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// All register and state fields live on this one object and are shared by the CPU-side IO handlers
/// and the instruction interpreter, so a write from either side is seen by the other at once.
/// </summary>
public class GSU : ISpecialChip
{
    private class GsuStallException : Exception
    {
        public GsuStallException()
        {
        }
    }

    /// <summary>
    /// Snapshot produced by GetSaveState and consumed by SetSaveState; array fields hold clones, so
    /// running the GSU after a save never changes a stored snapshot.
    /// </summary>
    [Serializable]
    public class GSUSaveState
    {
        public ushort[] gsuRegs;
        public ushort sfr;
        public byte pbr, rombr, rambr, scbr, clsr, scmr, cfgr;
        public ushort cbr;
        public byte[] codeCache;
        public bool[] cacheLineValid;
        public byte colorRegister, porRegister, romReadBuffer;
        public ushort ramAddress;
        public int gsuCycles;
        public byte toFlag, fromFlag;
        public ushort ioLatch;
        public byte vcrValue;
        public byte[] pixelCacheData;
        public byte pixelCacheValid;
        public ushort pixelCacheOffset;
        public long lastSyncCycles;
        public long accumulatedSnesCycles;
        /// <summary>
        /// Copy of the memory map's Game Pak RAM at save time, or null when there was none; on
        /// restore a null value leaves the current RAM in place.
        /// </summary>
        public byte[] gsuRam;
        public byte pipelineBuffer;
        public ushort nextR15;
        public bool r15LatchPending;
        [System.Runtime.Serialization.OptionalField] public byte stallState;   // GsuStallState; Running (0) in states saved before it was kept
    }

    /// <summary>
    /// Sixteen 16-bit registers. R15 is the fetch address and advances with every opcode and
    /// operand byte fetched, a write to R14 reloads the ROM buffer, LOOP counts in R12 and jumps to
    /// R13, LINK stores into R11, and LMULT stores its low word in R4.
    /// </summary>
    public ushort[] gsuRegs = new ushort[16];
    /// <summary>
    /// Status bits as the accessors below use them: Z 0x0002, C 0x0004, S 0x0008, OV 0x0010, GO
    /// 0x0020, ROM read 0x0040, ALT1 0x0100, ALT2 0x0200, B 0x1000, IRQ 0x8000.
    /// </summary>
    public ushort sfr;
    /// <summary>
    /// pbr is the bank for code fetches and rombr the bank for ROM buffer reads; bit 0 of rambr
    /// picks the 64K half of RAM for loads and stores. scbr gives the screen base in 1K steps, and
    /// clsr bit 0 sets both clock ratio and access penalty. SCMR bits 0-1 give the bit depth, bit 3
    /// grants RAM, bit 4 grants ROM, and bits 2 and 5 pick the screen height. cfgr bit 7 masks the
    /// IRQ raised by STOP.
    /// </summary>
    public byte pbr, rombr, rambr, scbr, clsr, scmr, cfgr;
    /// <summary>
    /// Start address of the 512-byte code cache window, kept on a 16-byte boundary by CACHE and
    /// LJMP, so opcode fetches in cbr..cbr+511 go through codeCache.
    /// </summary>
    public ushort cbr;
    /// <summary>
    /// 512 bytes split into 32 lines of 16 bytes; cacheLineValid[n] says whether line n holds
    /// fetched bytes. Invalidation clears only the flags, never the bytes.
    /// </summary>
    public byte[] codeCache = new byte[512];
    private bool[] cacheLineValid = new bool[32];
    /// <summary>
    /// colorRegister is the PLOT color, porRegister holds the plot option bits set by CMODE, and
    /// romReadBuffer holds the byte most recently read from ROM at rombr:R14.
    /// </summary>
    public byte colorRegister, porRegister, romReadBuffer;
    /// <summary>
    /// Counts down the GSU cycles after a ROM buffer reload; while it is above zero the SFR
    /// ROM-read bit stays set.
    /// </summary>
    public int romReadCyclesRemaining = 0;
    /// <summary>
    /// Set by a ROM buffer reload so the end of that same instruction does not count the new
    /// countdown down.
    /// </summary>
    private bool reloadTriggeredThisInstruction;

    public ushort ramAddress; // Address for LD/ST
    /// <summary>
    /// Scales each grant of GSU cycles in StepInternal; a grant of 10 becomes (int)(10 * 1.21) =
    /// 12.
    /// </summary>
    private float _overclock = 1.21f;
    /// <summary>
    /// Holds the opcode byte already fetched for the next instruction, and pipelinePC holds the
    /// address it came from; ExecuteNextInstruction runs this byte and then refills it.
    /// </summary>
    public byte pipelineBuffer;
    public ushort pipelinePC;
    /// <summary>
    /// A jump target written to R15 through WriteToDest waits here, and the flag marks it pending
    /// until the next ExecuteNextInstruction moves it into R15.
    /// </summary>
    private ushort nextR15;
    private bool r15LatchPending;

    /// <summary>
    /// Set by any memory helper that finds its bus not granted, and cleared only by an SCMR write
    /// that grants that bus, by Reset or by a restored save state. isStalledThisStep marks only the
    /// instruction in progress and is reset before each one.
    /// </summary>
    private GsuStallState stallState; // 0: Running, 1: StalledROM, 2: StalledRAM
    private bool isStalledThisStep;

    /// <summary>
    /// GSU cycle budget for the current catch-up. An instruction may cost more than what is left,
    /// so the value can go negative, and the next grant then pays off that debt first.
    /// </summary>
    public int gsuCycles;
    /// <summary>
    /// Main CPU total cycle count at the last catch-up; CatchUp runs the GSU for the difference
    /// from the current count.
    /// </summary>
    private long lastSyncCycles;
    /// <summary>
    /// SNES cycles left over from dividing by the clock ratio, carried into the next call so no
    /// cycles are lost; with a ratio of 2 it is always 0 or 1.
    /// </summary>
    private long accumulatedSnesCycles;
    /// <summary>
    /// These two are written only while tracing and feed the trace text of LMS, SMS, IBT, LM, SM
    /// and IWT.
    /// </summary>
    private byte lastFetchedOperandLogged;
    private ushort lastFetchedWordLogged;

    private string currentInstr;
    /// <summary>
    /// Static, so every GSU instance in the process writes to the same log file.
    /// </summary>
    private static StreamWriter gsuWriter;

    /// <summary>
    /// Reads the byte at rombr:R14 straight into the buffer, sets the ROM-read bit and starts a
    /// countdown of one memory penalty. If SCMR does not grant ROM, ReadROM returns 0 and raises a
    /// ROM stall instead.
    /// </summary>
    private void TriggerROMDRReload()
    {
        romReadBuffer = ReadROM(gsuRegs[14]);
        romReadCyclesRemaining = GetMemoryPenalty();
        SetROMReadFlag(true);
        reloadTriggeredThisInstruction = true;
    }

    /// <summary>
    /// With clsr 0x00 an access costs 3 GSU cycles, and with clsr 0x01 it costs 5.
    /// </summary>
    private int GetMemoryPenalty()
    {
        // CLSR bit 0 selects the memory access penalty
        return (clsr & 0x01) == 0 ? 3 : 5;
    }

    /// <summary>
    /// Called only while tracing; the stored text becomes the instruction column of the trace line
    /// built at the end of ExecuteNextInstruction.
    /// </summary>
    private void SetCurrentInstr(string instr)
    {
        currentInstr = instr;
    }

    private void WriteToGsuLog(string line)
    {
        if (gsuWriter == null)
        {
            // The log file is opened on first use and kept open for the rest of the run, shared by
            // the GSU objects of later loads. AutoFlush keeps it complete if the process ends abruptly.
            gsuWriter = new StreamWriter("gsu.log");
            gsuWriter.AutoFlush = true;
        }
        gsuWriter.WriteLine(line);
    }

    /// <summary>
    /// A message with debugState goes to gsu.log only when op tracing is on, and one without goes
    /// there only when misc tracing is on. Both kinds also go to the master trace log when it is
    /// on, stamped with an estimated main CPU cycle.
    /// </summary>
    private void LogTrace(string msg, string debugState = null)
    {
        bool hasState = debugState != null;
        bool traceOp = mainCPU != null && mainCPU.masterExecutor != null && mainCPU.masterExecutor.enableGSUTraceOp;
        bool traceMisc = mainCPU != null && mainCPU.masterExecutor != null && mainCPU.masterExecutor.enableGSUTraceMisc;
        bool traceLog = mainCPU != null && mainCPU.masterExecutor != null && mainCPU.masterExecutor.enableTraceLog;
        if (hasState && traceOp)
        {
            WriteToGsuLog("GSU: " + msg + " " + debugState);
        }
        else if (!hasState && traceMisc)
        {
            WriteToGsuLog("GSU: " + msg);
        }
        if (traceLog)
        {
            // GSU cycles used in this step are turned back into CPU cycles: with clsr bit 0 clear
            // each counts as 2, so 100 GSU cycles add 200 to the CPU total.
            int cycMul = (clsr & 1) != 0 ? 1 : 2;
            long cyc = mainCPU.GetTotalCycles() + cyclesSinceStepInternalStart * cycMul;
            mainCPU.masterExecutor.LogTrace(cyc, "GSU: " + msg + " " + (debugState ?? GetDebugOpcodeString()));
        }
    }

    /// <summary>
    /// Builds a fixed-width string with one character per SFR bit, upper case when set and lower
    /// case or '-' when clear, in the order from bit 15 down to bit 1.
    /// </summary>
    private string GetDebugFlagsString(ushort sfrVal)
    {
        return ((sfrVal & 0x8000) != 0 ? "I" : "i")
            + "--"
            + ((sfrVal & 0x1000) != 0 ? "P" : "p")
            + ((sfrVal & 0x0800) != 0 ? "J" : "j")
            + ((sfrVal & 0x0400) != 0 ? "I" : "i")
            + ((sfrVal & 0x0200) != 0 ? "2" : "-")
            + ((sfrVal & 0x0100) != 0 ? "1" : "-")
            + "-"
            + ((sfrVal & 0x0040) != 0 ? "P" : "p")
            + ((sfrVal & 0x0020) != 0 ? "R" : "r")
            + ((sfrVal & 0x0010) != 0 ? "V" : "v")
            + ((sfrVal & 0x0008) != 0 ? "S" : "s")
            + ((sfrVal & 0x0004) != 0 ? "C" : "c")
            + ((sfrVal & 0x0002) != 0 ? "Z" : "z")
            + "-";
    }

    // Pixel Cache (8x8 tile depth)
    private byte[] pixelCacheData = new byte[8];
    /// <summary>
    /// Bit n is set when slot n (the pixel with x &amp; 7 == n) holds a plotted color.
    /// pixelCacheOffset is (y &lt;&lt; 8) | (x &gt;&gt; 3) for the group of eight pixels now held.
    /// </summary>
    private byte pixelCacheValid;
    private ushort pixelCacheOffset;

    /// <summary>
    /// Register indexes chosen by TO, WITH and FROM prefixes, which are read as destination and
    /// source by most instructions and reset to R0 after each non-prefix, non-branch instruction.
    /// </summary>
    private byte toFlag, fromFlag;
    /// <summary>
    /// Holds the low byte of a register written from the CPU until the high byte arrives.
    /// </summary>
    private ushort ioLatch;
    private MainMemoryMap mainMM;
    private CPU65c816 mainCPU;
    private byte vcrValue = 0x04;
    private long gsuStepCounter = 0; // For tracking steps independently of execution paths

    /// <summary>
    /// CatchUp runs first so the CPU sees GSU state that includes every cycle elapsed before this
    /// read. Banks with bit 6 clear (00-3F and 80-BF) expose the IO registers and the RAM window;
    /// other addresses fall through to the bank ranges below.
    /// </summary>
    public byte Read(uint addr)
    {
        CatchUp();
        uint bank = (addr >> 16) & 0xFF;
        uint offset = addr & 0xFFFF;
        
        // IO Registers: $3000-34FF
        if ((bank & 0x40) == 0 && offset >= 0x3000 && offset <= 0x34FF)
        {
            return ReadIO(offset);
        }
        
        // Game Pak RAM window: $6000-7FFF
        if ((bank & 0x40) == 0 && offset >= 0x6000 && offset <= 0x7FFF)
        {
            // The window maps offsets 0x6000-0x7FFF onto the first 8K of RAM, so 0x6123 reads
            // RAM[0x0123]. The index is ANDed with Length-1, which wraps it when the length is a
            // power of two.
            if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0)
            {
                uint addr64k = offset - 0x6000;
                return mainMM.gsuRam[addr64k & (uint)(mainMM.gsuRam.Length - 1)];
            }
            return 0;
        }
        // Game Pak RAM mirrors: $70-77 and $F0-F7
        if ((bank >= 0x70 && bank <= 0x77) || (bank >= 0xF0 && bank <= 0xF7))
        {
            // Bit 0 of the bank picks the 64K half and the other bank bits are ignored: bank 0x71
            // offset 0x1234 reads RAM[0x11234], and bank 0x72 mirrors bank 0x70.
            uint abs = ((bank & 0x01) << 16) | offset;
            if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0)
            {
                return mainMM.gsuRam[abs & (uint)(mainMM.gsuRam.Length - 1)];
            }
            return 0;
        }

        // SRAM: $78-7D and $F8-FF
        if ((bank >= 0x78 && bank <= 0x7D) || (bank >= 0xF8 && bank <= 0xFF))
        {
            byte[] sram = mainMM.GetSram();
            // SRAM uses the same layout, with bank bit 0 as address bit 16, masked by the SRAM
            // length.
            uint abs = ((bank & 0x01) << 16) | offset;
            if (sram != null && sram.Length > 0)
            {
                return sram[abs & (uint)(sram.Length - 1)];
            }
            return 0;
        }
        
        // Every other address, ROM banks included, reads as 0 through this path.
        return 0;
    }

    /// <summary>
    /// Uses the same address decode as Read and also catches up first; writes to addresses that
    /// match no range are dropped.
    /// </summary>
    public void Write(uint addr, byte val)
    {
        CatchUp();
        uint bank = (addr >> 16) & 0xFF;
        uint offset = addr & 0xFFFF;

        // IO Registers: $3000-34FF
        if ((bank & 0x40) == 0 && offset >= 0x3000 && offset <= 0x34FF)
        {
            WriteIO(offset, val);
            return;
        }

        // Game Pak RAM window: $6000-7FFF
        if ((bank & 0x40) == 0 && offset >= 0x6000 && offset <= 0x7FFF)
        {
            if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0)
            {
                uint addr64k = offset - 0x6000;
                mainMM.gsuRam[addr64k & (uint)(mainMM.gsuRam.Length - 1)] = val;
            }
            return;
        }

        // Game Pak RAM mirrors: $70-77 and $F0-F7
        if ((bank >= 0x70 && bank <= 0x77) || (bank >= 0xF0 && bank <= 0xF7))
        {
            uint abs = ((bank & 0x01) << 16) | offset;
            if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0)
            {
                mainMM.gsuRam[abs & (uint)(mainMM.gsuRam.Length - 1)] = val;
            }
            return;
        }

        // SRAM: $78-7D and $F8-FF
        if ((bank >= 0x78 && bank <= 0x7D) || (bank >= 0xF8 && bank <= 0xFF))
        {
            byte[] sram = mainMM.GetSram();
            uint abs = ((bank & 0x01) << 16) | offset;
            if (sram != null && sram.Length > 0)
            {
                sram[abs & (uint)(sram.Length - 1)] = val;
            }
            return;
        }
    }

    /// <summary>
    /// addr arrives as the 16-bit offset, so comparisons against 0x3030 and the like match any bank
    /// in the IO range.
    /// </summary>
    private byte ReadIO(uint addr)
    {
        // Offsets 0x00-0x1F are the sixteen registers, two bytes each: an even offset returns the
        // low byte and an odd one the high byte. For example 0x301D reads the high byte of R14.
        int offset = (int)(addr & 0xFFFF) - 0x3000;
        if (offset < 0x20) {
            int regIdx = offset >> 1;
            byte val = (byte)(gsuRegs[regIdx] >> ((offset & 1) != 0 ? 8 : 0));
            LogTrace($"Read {addr:X4}: {val:X2}");
            return val;
        }

        if (addr == 0x3030)
        {
            byte v = (byte)(sfr & 0xFF);
            LogTrace($"Read 3030: {v:X2}");
            return v;
        }
        if (addr == 0x3031)
        {
            byte v = (byte)(sfr >> 8);
            LogTrace($"Read 3031: {v:X2}");
            // Reading the SFR high byte acknowledges the interrupt: it clears the IRQ bit and
            // releases the main CPU's chip IRQ line.
            ClearIRQFlag();
            return v;
        }
        if (addr == 0x3034) {
            LogTrace($"Read 3034: {pbr:X2}");
            return pbr;
        }
        if (addr == 0x3036) {
            LogTrace($"Read 3036: {rombr:X2}");
            return rombr;
        }
        if (addr == 0x303B) {
            LogTrace($"Read 303B: {vcrValue:X2}");
            return vcrValue;
        }
        if (addr == 0x303C) {
            LogTrace($"Read 303C: {rambr:X2}");
            return rambr;
        }
        if (addr == 0x303E) {
            byte v = (byte)(cbr & 0xFF);
            LogTrace($"Read 303E: {v:X2}");
            return v;
        }
        if (addr == 0x303F) {
            byte v = (byte)(cbr >> 8);
            LogTrace($"Read 303F: {v:X2}");
            return v;
        }

        // Handle Cache RAM: $3100-$32FF
        if (addr >= 0x3100 && addr <= 0x32FF) {
            // The 0x200-byte range matches the cache size, so the index check always passes. The
            // CPU sees cache bytes by raw index and not relative to cbr.
            int cacheIdx = (int)(addr - 0x3100);
            if (cacheIdx >= 0 && cacheIdx < codeCache.Length) {
                byte val = codeCache[cacheIdx];
                LogTrace($"Read {addr:X4}: {val:X2}");
                return val;
            }
        }

        // Registers without a case here read as 0.
        return 0;
    }

    /// <summary>
    /// Register writes are ignored while GO is set. An even offset only latches the low byte; the
    /// odd offset commits both bytes at once, so writing 0x34 to 0x3000 and then 0x12 to 0x3001
    /// sets R0 to 0x1234.
    /// </summary>
    private void WriteIO(uint addr, byte val)
    {
        int offset = (int)(addr & 0xFFFF) - 0x3000;
        if (offset < 0x20 && !GetGOFlag()) {
            int regIdx = offset >> 1;
            if ((offset & 1) == 0) {
                ioLatch = val;
                LogTrace($"Write {addr:X4}: {val:X2} LATCH");
            } else {
                gsuRegs[regIdx] = (ushort)(ioLatch | (val << 8));
                LogTrace($"Write {addr:X4}: {val:X2} R{regIdx} {gsuRegs[regIdx]:X4}");
                
                // Writing R14 triggers a ROM buffer reload
                if (regIdx == 14) {
                    // The reload runs immediately here, so a ROM stall can also begin from a
                    // CPU-side write.
                    TriggerROMDRReload();
                }
                
                // Writing high byte to R15 triggers GSU start
                if (regIdx == 15) {
                    // Setting GO here with the high byte of R15 starts execution at the address
                    // just written.
                    sfr |= 0x20; // G = 1
                    // Starting through R15 primes the pipeline with the first opcode byte. If that
                    // fetch stalls, R15 is latched behind a NOP instead, so once the bus is granted
                    // the NOP's prefetch reads the first opcode again.
                    pipelineBuffer = ReadGSUData(gsuRegs[15], true);
                    if (isStalledThisStep) { pipelineBuffer = 0x01; nextR15 = gsuRegs[15]; r15LatchPending = true; return; }

                    pipelinePC = gsuRegs[15];
                }
            }
            return;
        }

        if (addr == 0x3030)
        {
            // Only bits 1-5 (Z, C, S, OV, GO) can be written from the CPU; 0xFFC1 keeps IRQ, B,
            // ALT and ROM-read as they were.
            bool oldGo = GetGOFlag();
            bool newGo = (val & 0x20) != 0;
            // Bits 1-5 of SFR are writable from the CPU side
            sfr = (ushort)((sfr & 0xFFC1) | (val & 0x3E));
            // When the CPU clears GO, cbr returns to 0 and every cache line is marked invalid, so
            // the next run refills from memory.
            if (oldGo && !newGo) {
                cbr = 0;
                InvalidateCache();
            }
            // A 0-to-1 change of GO starts the GSU the same way as an R15 write, priming the
            // prefetch byte from R15.
            if (!oldGo && newGo) {
                pipelineBuffer = ReadGSUData(gsuRegs[15], true);
                if (isStalledThisStep) { pipelineBuffer = 0x01; nextR15 = gsuRegs[15]; r15LatchPending = true; return; }

                pipelinePC = gsuRegs[15];
                Debug.Log($"GSU start execution: Bank {pbr:X2}, R15 {gsuRegs[15]:X4}");
            }
            LogTrace($"Write 3030: {val:X2} SFR {sfr:X4}");
            return;
        }
        if (addr == 0x3034) {
            LogTrace($"Write 3034: {val:X2} PBR");
            pbr = val;
            // Changing the code bank while stopped drops the cache, because its lines belong to
            // the old bank.
            if (!GetGOFlag()) InvalidateCache();
            return;
        }
        if (addr == 0x3037) {
            LogTrace($"Write 3037: {val:X2} CFGR");
            cfgr = val;
            return;
        }
        if (addr == 0x3038) {
            LogTrace($"Write 3038: {val:X2} SCBR");
            scbr = val;
            return;
        }
        if (addr == 0x3039) {
            LogTrace($"Write 3039: {val:X2} CLSR");
            clsr = val;
            return;
        }
        if (addr == 0x303A) {
            LogTrace($"Write 303A: {val:X2} SCMR");
            scmr = val;

            // Granting the bus that caused the stall resumes execution. The instruction that
            // stalled was rolled back, so it is decoded again from the start at the next catch-up.
            if (stallState == GsuStallState.StalledROM && (scmr & 0x10) != 0) {
                stallState = GsuStallState.Running;
            } else if (stallState == GsuStallState.StalledRAM && (scmr & 0x08) != 0) {
                stallState = GsuStallState.Running;
            }
            return;
        }
        if (addr == 0x303C) {
            LogTrace($"Write 303C: {val:X2} RAMBR");
            rambr = val;
            return;
        }

        // Handle Cache RAM: $3100-$32FF
        if (addr >= 0x3100 && addr <= 0x32FF) {
            int cacheIdx = (int)(addr - 0x3100);
            if (cacheIdx >= 0 && cacheIdx < codeCache.Length) {
                codeCache[cacheIdx] = val;
                LogTrace($"Write {addr:X4}: {val:X2}");
                if ((addr & 0xF) == 0xF) {
                    cacheLineValid[cacheIdx >> 4] = true;
                }
            }
            return;
        }
    }

    /// <summary>
    /// vcrValue is set again here even though the field initializer already sets it.
    /// </summary>
    public GSU(MainMemoryMap mm, CPU65c816 cpu)
    {
        mainMM = mm;
        mainCPU = cpu;
        vcrValue = 0x04; // MC1 value
        sfr = 0;
    }

    public CPU65c816 GetMainCPU() { return mainCPU; }
    /// <summary>
    /// The sync anchor is set only when it is still 0. Otherwise the first CatchUp would see the
    /// CPU's whole cycle count as elapsed time and run the GSU for all of it.
    /// </summary>
    public void SetMainCPU(CPU65c816 cpu) { 
        mainCPU = cpu; 
        if (mainCPU != null && lastSyncCycles == 0) {
            lastSyncCycles = mainCPU.GetTotalCycles();
        }
    }
    /// <summary>
    /// Only the valid flags are cleared; each line is refetched from memory on its next access.
    /// </summary>
    private void InvalidateCache() {
        Array.Clear(cacheLineValid, 0, cacheLineValid.Length);
    }

    /// <summary>
    /// Clears the CPU-visible registers, prefixes, pixel cache, pipeline latch and stall state, and
    /// leaves the GSU stopped.
    /// </summary>
    public void Reset() {
        Array.Clear(gsuRegs, 0, gsuRegs.Length);
        sfr = 0;
        pbr = 0;
        rombr = 0;
        rambr = 0;
        scbr = 0;
        clsr = 0;
        scmr = 0;
        cfgr = 0;
        cbr = 0;
        InvalidateCache();
        colorRegister = 0;
        porRegister = 0;
        romReadBuffer = 0;
        ramAddress = 0;
        SetGOFlag(false);
        gsuCycles = 0;
        SetALT1Flag(false); SetALT2Flag(false);
        toFlag = 0; fromFlag = 0;
        Array.Clear(pixelCacheData, 0, 8);
        pixelCacheValid = 0;
        pixelCacheOffset = 0;
        pipelineBuffer = 0;
        ioLatch = 0;
        nextR15 = 0;
        r15LatchPending = false;
        stallState = GsuStallState.Running;
        isStalledThisStep = false;
        
        // Anchor initialization to current master time
        if (mainCPU != null) {
            lastSyncCycles = mainCPU.GetTotalCycles();
        } else {
            lastSyncCycles = 0;
        }
        accumulatedSnesCycles = 0;
    }

    /// <summary>
    /// A zero or negative delta runs nothing but still moves the anchor to now. The delta is passed
    /// to StepInternal as an int.
    /// </summary>
    private void CatchUp()
    {
        if (mainCPU != null)
        {
            long now = mainCPU.GetTotalCycles();
            long delta = now - lastSyncCycles;
            if (delta > 0) {
                StepInternal((int)delta);
            }
            lastSyncCycles = now;
        }
    }

    public System.Action<string> OnLogTrace;

    /// <summary>
    /// The cycle count argument is ignored, because elapsed time is measured from the CPU's clock.
    /// </summary>
    public void Step(int snesCycles)
    {
        // Execution happens lazily in CatchUp()
        CatchUp();
    }

    /// <summary>
    /// Converts SNES cycles into GSU cycles at 1:1 when clsr bit 0 is set and 2:1 otherwise. With a
    /// ratio of 2 and 5 cycles in hand, 2 GSU cycles are granted and 1 is carried over.
    /// </summary>
    private void StepInternal(int snesCycles)
    {
        // Tracing is decided once per call, so the trace settings take effect at the next
        // catch-up.
        isTracing = mainCPU != null && mainCPU.masterExecutor != null && (mainCPU.masterExecutor.traceWriter != null || mainCPU.masterExecutor.enableGSUTraceOp);
        cyclesSinceStepInternalStart = 0;
        int SNES_PER_GSU = (clsr & 0x01) != 0 ? 1 : 2;
        accumulatedSnesCycles += snesCycles;
        int gsuTimeToAdd = (int)(accumulatedSnesCycles / SNES_PER_GSU);
        accumulatedSnesCycles %= SNES_PER_GSU;

        // While stalled, the granted cycles only advance the trace timestamp and are then dropped;
        // no instructions run until an SCMR write clears the stall.
        if (stallState != GsuStallState.Running)
        {
            // Continue ticking the GSU clock while stalled to catch up with the CPU
            gsuCycles += gsuTimeToAdd;
            
            cyclesSinceStepInternalStart += gsuCycles;
            gsuCycles = 0;
            return; // Stay stalled, don't execute instructions, and don't push cycles
        }

        if (GetGOFlag())
        {
            // The budget grows by the scaled grant: with 10 GSU cycles and the scale factor, 12
            // are added. The loop runs while budget remains and GO is set, so STOP ends it at
            // once.
            gsuCycles += (int)(gsuTimeToAdd * _overclock);
            while (gsuCycles > 0 && GetGOFlag())
            {
                pendingGsuCycles = 0;
                bool instructionWasFullyExecuted = ExecuteNextInstruction();
                
                // Leftover budget is dropped after a mid-instruction stall, and the instruction is
                // retried from its start when the stall clears.
                if (!instructionWasFullyExecuted)
                {
                    // Instruction was interrupted by a stall
                    cyclesSinceStepInternalStart += gsuCycles;
                    gsuCycles = 0; // Clear remaining cycles to simulate halting GSU execution
                    return; 
                }

                // Use dynamically accumulated penalty cycles from bus access
                int instructionCycles = pendingGsuCycles > 0 ? pendingGsuCycles : 1; 
                // Each instruction costs at least 1 cycle. A load that adds a penalty of 3 plus a
                // cache fetch of 1 costs 4, which can leave the budget negative.
                gsuCycles -= instructionCycles;
                cyclesSinceStepInternalStart += instructionCycles;
            }
        }
        else
        {
            // GSU is not running; discard pending cycles
            gsuCycles = 0;
        }
    }

    public void OnDMA(int channel, uint sourceAddr, uint destAddr, int length, bool toPPU)
    {
        // GSU RAM is memory-mapped and SNES CPU can initiate DMA to/from it.
        // Actual transfer is handled by MainMemoryMap bus mapping.
    }

    /// <summary>
    /// GSU cycles used since the current StepInternal call began; used only to timestamp trace
    /// lines.
    /// </summary>
    private int cyclesSinceStepInternalStart;
    /// <summary>
    /// Reset before each instruction and raised by memory helpers as they run, so it ends up
    /// holding the cost of one instruction.
    /// </summary>
    private int pendingGsuCycles;

    private bool isTracing = false;

    /// <summary>
    /// Opcode and operand bytes of the traced instruction, shown as the BC column of its trace
    /// line.
    /// </summary>
    public List<byte> currentOpcodeBytes = new List<byte>();

    /// <summary>
    /// Runs one instruction and returns false when a memory access stalled. In that case R15, the
    /// prefetch byte, its address and the jump latch are restored to their values on entry, so the
    /// same opcode runs again later. Load handlers check isStalledThisStep before writing their
    /// result, so a retried load does not apply it twice.
    /// </summary>
    private bool ExecuteNextInstruction()
    {
        gsuStepCounter++;
        ushort[] preRegs = null;
        ushort preSfr = 0;
        byte prePbr = 0;
        byte preSrc = 0;
        byte preDst = 0;

        if (isTracing) {
            currentOpcodeBytes.Clear();
        }

        isStalledThisStep = false;
        // Snapshot of the fetch state, restored by either rollback below when a stall occurs.
        ushort initialR15 = gsuRegs[15];
        byte initialPipelineBuffer = pipelineBuffer;
        ushort initialPipelinePC = pipelinePC;
        bool initialR15LatchPending = r15LatchPending;
        ushort initialNextR15 = nextR15;

        // For a latched target of 0x8000, R15 becomes 0x7FFF here and 0x8000 after the increment
        // below, and the prefetch reads from 0x8000. The opcode executed now is the byte fetched
        // before the jump, so the instruction after a jump or branch still runs.
        if (r15LatchPending)
        {
            // Roll R15 back by 1 so the new PC is mapped to pipelineBuffer, and gets incremented to the next PC
            gsuRegs[15] = (ushort)(nextR15 - 1);
            r15LatchPending = false;
        }

        // The executing instruction is in pipelineBuffer, but its correct address is pipelinePC.
        byte opcode = pipelineBuffer;

        if (isTracing) {
            preRegs = (ushort[])gsuRegs.Clone();
            preRegs[15] = pipelinePC; // Use physical PC address for visual logging
            preSfr = sfr;
            prePbr = pbr;
            preSrc = fromFlag;
            preDst = toFlag;
            currentOpcodeBytes.Clear();
            currentOpcodeBytes.Add(opcode);
        }

        // R15 moves past the opcode before the handler runs, so during execution it points at the
        // byte after the opcode. Branch targets, LINK and CACHE are computed from that value.
        gsuRegs[15]++; // Step R15 forward
        // Prefetch next instruction into pipelineBuffer
        pipelineBuffer = ReadGSUData(gsuRegs[15], true);
        pipelinePC = gsuRegs[15];
        
        // A stalled prefetch leaves the opcode unexecuted; restoring the snapshot makes the retry
        // fetch the same bytes again.
        if (isStalledThisStep)
        {
            // Restore state and do not advance the instruction
            gsuRegs[15] = initialR15;
            pipelineBuffer = initialPipelineBuffer;
            pipelinePC = initialPipelinePC;
            r15LatchPending = initialR15LatchPending;
            nextR15 = initialNextR15;
            return false;
        }

        // Prefix handlers set this so the cleanup at the end keeps the prefix state they have just
        // set.
        bool flagsWerePreservedAlready = false;

        switch (opcode)
        {
            case 0x00: // STOP
                if (isTracing) SetCurrentInstr("STOP");
                // Stopping invalidates the cache and clears GO. The IRQ bit in SFR is always set,
                // but the main CPU's IRQ line is raised only when cfgr bit 7 is clear.
                InvalidateCache();
                SetGOFlag(false);
                
                // Trigger IRQ if CFGR IRQ bit is clear ($3037 bit 7 == 0)
                SetIRQFlag();
                if ((cfgr & 0x80) == 0 && mainCPU != null) {
                    mainCPU.SetSpecialChipIRQ(true);
                }

                // R15 goes one past the byte already prefetched.
                gsuRegs[15]++; 
                break;

            case 0x01: // NOP
                if (isTracing) SetCurrentInstr("NOP");
                break;

            case 0x02: // CACHE
                if (isTracing) SetCurrentInstr("CACHE");
                // R15 already points past the opcode, so a CACHE at 0x8012 leaves R15 at 0x8013
                // and sets cbr to 0x8010; every line is then marked invalid.
                cbr = (ushort)(gsuRegs[15] & 0xFFF0);
                InvalidateCache();
                break;

            case 0x03: // LSR
                int toReg3 = toFlag;
                int fromReg3 = fromFlag;
                ushort val3 = gsuRegs[fromReg3];
                if (isTracing) SetCurrentInstr($"LSR R{toReg3},R{fromReg3}");
                // The bit shifted out goes to carry: 0x0003 gives 0x0001 with C set.
                bool cy3 = (val3 & 0x0001) != 0;
                ushort res3 = (ushort)(val3 >> 1);
                WriteToDest(toReg3, res3);
                UpdateZSFlags(res3);
                SetCFlag(cy3);
                break;

            case 0x04: // ROL
                int toReg4 = toFlag;
                int fromReg4 = fromFlag;
                ushort val4 = gsuRegs[fromReg4];
                bool inCY4 = GetCFlag();
                if (isTracing) SetCurrentInstr($"ROL R{toReg4},R{fromReg4}");
                bool outCY4 = (val4 & 0x8000) != 0;
                // Carry goes in at bit 0 and bit 15 comes out to carry: 0x8001 with C set gives
                // 0x0003 with C set.
                ushort res4 = (ushort)((val4 << 1) | (inCY4 ? 1 : 0));
                WriteToDest(toReg4, res4);
                UpdateZSFlags(res4);
                SetCFlag(outCY4);
                break;

            case 0x05: // BRA
            case 0x06: // BGE
            case 0x07: // BLT
            case 0x08: // BNE
            case 0x09: // BEQ
            case 0x0A: // BPL
            case 0x0B: // BMI
            case 0x0C: // BCC
            case 0x0D: // BCS
            case 0x0E: // BVC
            case 0x0F: // BVS
                // The offset is a signed byte added to R15 after the operand fetch. For a branch
                // at 0x8000 with operand 0xFE, R15 is 0x8002, and the target is 0x8002 - 2 =
                // 0x8000.
                sbyte rel = (sbyte)FetchOperand();
                ushort target = (ushort)(gsuRegs[15] + rel);
                bool doBranch = false;
                switch (opcode)
                {
                    case 0x05: if (isTracing) SetCurrentInstr($"BRA ${((pbr << 16) | target):X6}"); doBranch = true; break;
                    // Signed tests compare S with OV, as after a CMP: BGE is taken when they
                    // match, BLT when they differ.
                    case 0x06: if (isTracing) SetCurrentInstr($"BGE ${((pbr << 16) | target):X6}"); doBranch = (GetSFlag() == GetOVFlag()); break;
                    case 0x07: if (isTracing) SetCurrentInstr($"BLT ${((pbr << 16) | target):X6}"); doBranch = (GetSFlag() != GetOVFlag()); break;
                    case 0x08: if (isTracing) SetCurrentInstr($"BNE ${((pbr << 16) | target):X6}"); doBranch = !GetZFlag(); break;
                    case 0x09: if (isTracing) SetCurrentInstr($"BEQ ${((pbr << 16) | target):X6}"); doBranch = GetZFlag(); break;
                    case 0x0A: if (isTracing) SetCurrentInstr($"BPL ${((pbr << 16) | target):X6}"); doBranch = !GetSFlag(); break;
                    case 0x0B: if (isTracing) SetCurrentInstr($"BMI ${((pbr << 16) | target):X6}"); doBranch = GetSFlag(); break;
                    case 0x0C: if (isTracing) SetCurrentInstr($"BCC ${((pbr << 16) | target):X6}"); doBranch = !GetCFlag(); break;
                    case 0x0D: if (isTracing) SetCurrentInstr($"BCS ${((pbr << 16) | target):X6}"); doBranch = GetCFlag(); break;
                    case 0x0E: if (isTracing) SetCurrentInstr($"BVC ${((pbr << 16) | target):X6}"); doBranch = !GetOVFlag(); break;
                    case 0x0F: if (isTracing) SetCurrentInstr($"BVS ${((pbr << 16) | target):X6}"); doBranch = GetOVFlag(); break;
                }
                
                // Branch happens independently of prefix state pipeline execution
                if (doBranch)
                {
                    // The target is latched through R15 like any jump, so the byte after the
                    // branch, already prefetched, executes before control moves.
                    WriteToDest(15, target);
                }
                break;

            case 0x10: case 0x11: case 0x12: case 0x13: case 0x14: case 0x15: case 0x16: case 0x17:
            case 0x18: case 0x19: case 0x1A: case 0x1B: case 0x1C: case 0x1D: case 0x1E: case 0x1F:
            {
                int reg = opcode & 0x0F;
                // With B set by a preceding WITH, this opcode becomes MOVE Rn = R(from); otherwise
                // it is TO, which only picks the destination.
                bool isMove = (sfr & 0x1000) != 0; // B flag

                if (isMove)
                {
                    if (isTracing) SetCurrentInstr($"MOVE R{reg}");
                    ushort val16 = gsuRegs[fromFlag];
                    // Use WriteToDest for R15 to write independent of B flag or JMP behavior overrides
                    WriteToDest(reg, val16);
                }
                else
                {
                    if (isTracing) SetCurrentInstr($"TO R{reg}");
                    // Sets the destination register
                    toFlag = (byte)reg;
                    // TO keeps the source register chosen earlier but clears B and the ALT
                    // prefixes.
                    SetBFlag(false); SetALT1Flag(false); SetALT2Flag(false);
                    flagsWerePreservedAlready = true;
                }
                break;
            }

            case 0x20: case 0x21: case 0x22: case 0x23: case 0x24: case 0x25: case 0x26: case 0x27:
            case 0x28: case 0x29: case 0x2A: case 0x2B: case 0x2C: case 0x2D: case 0x2E: case 0x2F:
                // WITH sets both source and destination to Rn and sets B, so a following 0x1n or
                // 0xBn opcode acts as MOVE or MOVES.
                byte withReg = (byte)(opcode & 0x0F);
                if (isTracing) SetCurrentInstr($"WITH R{withReg}");
                fromFlag = withReg;
                toFlag = withReg;
                SetBFlag(true); SetALT1Flag(false); SetALT2Flag(false);
                flagsWerePreservedAlready = true;
                break;

            case 0x30: case 0x31: case 0x32: case 0x33: case 0x34: case 0x35: case 0x36: case 0x37:
            case 0x38: case 0x39: case 0x3A: case 0x3B:
                // Opcodes 0x30-0x3B store R(from) at the address held in Rn; 0x3C-0x3F are handled
                // as LOOP and the ALT prefixes below. The address is kept in ramAddress for a
                // later SBK.
                int reg30 = opcode & 0x0F;
                int src30 = fromFlag;
                ushort val30 = gsuRegs[src30];
                ushort addr30 = gsuRegs[reg30];
                ramAddress = addr30;
                // Only ALT1 without ALT2 selects the byte store; every other prefix combination
                // stores a word.
                if (GetALT1Flag() && !GetALT2Flag()) // STB
                {
                    if (isTracing) SetCurrentInstr(src30 == 0 ? $"STB (R{reg30})" : $"STB (R{reg30}),R{src30}");
                    WriteRAM(addr30, (byte)val30);
                }
                else // STW
                {
                    if (isTracing) SetCurrentInstr(src30 == 0 ? $"STW (R{reg30})" : $"STW (R{reg30}),R{src30}");
                    // The high byte goes to the address with bit 0 flipped, so a store to 0x1001
                    // puts the low byte at 0x1001 and the high byte at 0x1000.
                    WriteRAM(addr30, (byte)val30);
                    // The second byte is skipped when the first write stalled, so the retry does
                    // not leave the two halves split.
                    if (!isStalledThisStep) WriteRAM((ushort)(addr30 ^ 1), (byte)(val30 >> 8));
                }
                break;

            case 0x3C: // LOOP
                if (isTracing) SetCurrentInstr("LOOP");
                // Z and S come from the decremented count. R12 = 1 becomes 0 and falls through,
                // and any other value jumps to R13; R12 = 0 wraps to 0xFFFF and jumps.
                gsuRegs[12]--;
                UpdateZSFlags(gsuRegs[12]);
                if (gsuRegs[12] != 0)
                {
                    WriteToDest(15, gsuRegs[13]);
                }
                break;

            // ALT1 and ALT2 each clear the other and B; ALT3 sets both bits.
            case 0x3D: if (isTracing) SetCurrentInstr("ALT1"); SetALT1Flag(true); SetALT2Flag(false); SetBFlag(false); flagsWerePreservedAlready = true; break;
            case 0x3E: if (isTracing) SetCurrentInstr("ALT2"); SetALT1Flag(false); SetALT2Flag(true); SetBFlag(false); flagsWerePreservedAlready = true; break;
            case 0x3F: if (isTracing) SetCurrentInstr("ALT3"); SetALT1Flag(true); SetALT2Flag(true); SetBFlag(false); flagsWerePreservedAlready = true; break;

            case 0x40: case 0x41: case 0x42: case 0x43: case 0x44: case 0x45: case 0x46: case 0x47:
            case 0x48: case 0x49: case 0x4A: case 0x4B:
                // Opcodes 0x40-0x4B load from the address in Rn into R(to); the address is kept
                // for SBK.
                int reg40 = opcode & 0x0F;
                int toReg40 = toFlag;
                ushort addr40 = gsuRegs[reg40];
                ramAddress = addr40;

                // As with stores, only ALT1 without ALT2 selects a byte load.
                if (GetALT1Flag() && !GetALT2Flag()) // LDB
                {
                    if (isTracing) SetCurrentInstr(toReg40 == 0 ? $"LDB (R{reg40})" : $"LDB R{toReg40},(R{reg40})");
                    ushort v = ReadRAM(addr40);
                    if (!isStalledThisStep) WriteToDest(toReg40, v);
                }
                else // LDW
                {
                    if (isTracing) SetCurrentInstr(toReg40 == 0 ? $"LDW (R{reg40})" : $"LDW R{toReg40},(R{reg40})");
                    // The low byte comes from the address and the high byte from the address with
                    // bit 0 flipped.
                    ushort v = (ushort)(ReadRAM(addr40) | (ReadRAM((ushort)(addr40 ^ 1)) << 8));
                    if (!isStalledThisStep) WriteToDest(toReg40, v);
                }
                break;

            case 0x4C: // PLOT
            case 0x4D: // SWAP
            case 0x4E: // COLOR
            case 0x4F: // NOT
                if (opcode == 0x4C)
                {
                    // Pixel coordinates are the low bytes of R1 (x) and R2 (y), so they wrap at
                    // 256.
                    int px = gsuRegs[1] & 0xFF;
                    int py = gsuRegs[2] & 0xFF;
                    if (GetALT1Flag() && !GetALT2Flag()) // RPIX
                    {
                        int rdReg = toFlag;
                        if (isTracing) SetCurrentInstr($"RPIX R{rdReg}");
                        ushort pixel = ReadPixel(px, py);
                        if (!isStalledThisStep)
                        {
                            WriteToDest(rdReg, pixel);
                            UpdateZSFlags(pixel);
                        }
                    }
                    else // PLOT
                    {
                        if (isTracing) SetCurrentInstr("PLOT");
                        int bpp = scmr & 0x03;
                        byte pcolor = colorRegister;
                        // With POR bit 1 set outside bit depth 3, a checkerboard picks a nibble of
                        // the color: for color 0x5A, an odd (x ^ y) plots 0x05 and an even one
                        // plots 0x0A.
                        if ((porRegister & 0x02) != 0 && bpp != 3)
                        {
                            if (((px ^ py) & 1) != 0) pcolor = (byte)(colorRegister >> 4);
                            else pcolor = (byte)(colorRegister & 0x0F);
                        }

                        bool shouldPlot = true;
                        // With POR bit 0 clear, a zero color (after dithering) in the active bit
                        // depth is transparent and skips the write. In bpp 3 with POR bit 3 set,
                        // only the low nibble is tested.
                        if ((porRegister & 0x01) == 0) // Transparency check
                        {
                            if (bpp == 0) shouldPlot = (pcolor & 0x03) != 0;
                            else if (bpp == 1) shouldPlot = (pcolor & 0x0F) != 0;
                            else shouldPlot = (pcolor != 0);

                            if (bpp == 3 && (porRegister & 0x08) != 0)
                                shouldPlot = (pcolor & 0x0F) != 0;
                        }

                        if (shouldPlot)
                        {
                            // Eight horizontally adjacent pixels share one offset, with y in the
                            // high byte and x / 8 in the low byte. x = 0x13, y = 0x20 gives offset
                            // 0x2002 and slot 3.
                            ushort tileOffset = (ushort)((py << 8) | (px >> 3));
                            // Plotting into a different group flushes the group now held before
                            // the cache is reused. If that flush stalls, the break skips the plot
                            // and the R1 increment for the retry.
                            if (pixelCacheValid != 0 && pixelCacheOffset != tileOffset)
                            {
                                FlushPixelCache();
                                if (isStalledThisStep) break;
                            }

                            pixelCacheOffset = tileOffset;
                            int bitPos = px & 0x07;
                            pixelCacheData[bitPos] = pcolor;
                            pixelCacheValid |= (byte)(1 << bitPos);
                            // A group with all eight slots filled is written out at once, without
                            // waiting for a move to another group.
                            if (pixelCacheValid == 0xFF) FlushPixelCache();
                            if (isStalledThisStep) break;
                        }
                        // x advances after every PLOT, transparent ones included, so successive
                        // PLOTs draw a row.
                        gsuRegs[1]++;
                    }
                }
                else if (opcode == 0x4D) // SWAP
                {
                    int toReg = toFlag;
                    int fromReg = fromFlag;
                    if (isTracing) SetCurrentInstr($"SWAP R{toReg},R{fromReg}");
                    ushort val = gsuRegs[fromReg];
                    // The bytes swap: 0x1234 becomes 0x3412.
                    ushort swapped = (ushort)((val >> 8) | (val << 8));
                    WriteToDest(toReg, swapped);
                    UpdateZSFlags(swapped);
                }
                else if (opcode == 0x4E) // COLOR
                {
                    // With ALT1 the opcode is CMODE, which writes plot options rather than a
                    // color.
                    if (GetALT1Flag() && !GetALT2Flag())
                    {
                        if (isTracing) SetCurrentInstr("CMODE R0");
                        // Only the low five bits of the source go into POR.
                        porRegister = (byte)(gsuRegs[fromFlag] & 0x1F);
                    }
                    else
                    {
                        if (isTracing) SetCurrentInstr("COLOR R0");
                        UpdateColorRegister((byte)(gsuRegs[fromFlag] & 0xFF));
                    }
                }
                else if (opcode == 0x4F) // NOT
                {
                    int toReg = toFlag;
                    int fromReg = fromFlag;
                    if (isTracing) SetCurrentInstr($"NOT R{toReg},R{fromReg}");
                    ushort res = (ushort)(gsuRegs[fromReg] ^ 0xFFFF);
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                break;

            case 0x50: // ADD with R0
            case 0x51: // ADD with R1
            case 0x52: // ADD with R2
            case 0x53: // ADD with R3
            case 0x54: // ADD with R4
            case 0x55: // ADD with R5
            case 0x56: // ADD with R6
            case 0x57: // ADD with R7
            case 0x58: // ADD with R8
            case 0x59: // ADD with R9
            case 0x5A: // ADD with R10
            case 0x5B: // ADD with R11
            case 0x5C: // ADD with R12
            case 0x5D: // ADD with R13
            case 0x5E: // ADD with R14
            case 0x5F: // ADD with R15
            {
                // ALT2 turns the register number into a 4-bit constant, and ALT1 adds the carry;
                // both together give ADC with a constant.
                int regN = opcode & 0x0F;
                int toReg = toFlag;
                int srcReg = fromFlag;
                ushort srcVal = gsuRegs[srcReg];
                if (GetALT1Flag() && GetALT2Flag()) // ADC with $0F
                {
                    if (isTracing) SetCurrentInstr($"ADC #{regN}");
                    // ADC #3 with source 0xFFFF and C set gives 0x10003, which stores 0x0003 and
                    // sets C because the int result exceeds 16 bits.
                    int res = srcVal + regN + (GetCFlag() ? 1 : 0);
                    WriteToDest(toReg, (ushort)res);
                    UpdateADDFlags(srcVal, (ushort)regN, res);
                }
                else if (GetALT2Flag()) // ADD with $0F
                {
                    if (isTracing) SetCurrentInstr($"ADD #{regN}");
                    int res = srcVal + regN;
                    WriteToDest(toReg, (ushort)res);
                    UpdateADDFlags(srcVal, (ushort)regN, res);
                }
                else if (GetALT1Flag()) // ADC
                {
                    if (isTracing) SetCurrentInstr($"ADC R{regN}");
                    ushort v2 = gsuRegs[regN];
                    int res = srcVal + v2 + (GetCFlag() ? 1 : 0);
                    WriteToDest(toReg, (ushort)res);
                    UpdateADDFlags(srcVal, v2, res);
                }
                else // ADD
                {
                    if (isTracing) SetCurrentInstr($"ADD R{regN}");
                    ushort v2 = gsuRegs[regN];
                    int res = srcVal + v2;
                    WriteToDest(toReg, (ushort)res);
                    UpdateADDFlags(srcVal, v2, res);
                }
                break;
            }

            case 0x60: // SUB with R0
            case 0x61: // SUB with R1
            case 0x62: // SUB with R2
            case 0x63: // SUB with R3
            case 0x64: // SUB with R4
            case 0x65: // SUB with R5
            case 0x66: // SUB with R6
            case 0x67: // SUB with R7
            case 0x68: // SUB with R8
            case 0x69: // SUB with R9
            case 0x6A: // SUB with R10
            case 0x6B: // SUB with R11
            case 0x6C: // SUB with R12
            case 0x6D: // SUB with R13
            case 0x6E: // SUB with R14
            case 0x6F: // SUB with R15
            {
                // In this group ALT1 plus ALT2 is CMP, which sets flags only and leaves every
                // register unchanged.
                int regN = opcode & 0x0F;
                int toReg = toFlag;
                int srcReg = fromFlag;
                ushort srcVal = gsuRegs[srcReg];
                if (GetALT1Flag() && GetALT2Flag()) // CMP
                {
                    if (isTracing) SetCurrentInstr($"CMP R{srcReg},R{regN}");
                    ushort v2 = gsuRegs[regN];
                    int res = srcVal - v2;
                    UpdateSUBFlags(srcVal, v2, res);
                }
                else if (GetALT2Flag()) // SUB with $0F
                {
                    if (isTracing) SetCurrentInstr($"SUB #{regN}");
                    int res = srcVal - regN;
                    WriteToDest(toReg, (ushort)res);
                    UpdateSUBFlags(srcVal, (ushort)regN, res);
                }
                else if (GetALT1Flag()) // SBC
                {
                    if (isTracing) SetCurrentInstr($"SBC R{regN}");
                    ushort v2 = gsuRegs[regN];
                    // C set means no borrow, so one extra is subtracted when C is clear: 5 - 3
                    // with C clear gives 1.
                    int res = srcVal - v2 - (GetCFlag() ? 0 : 1);
                    WriteToDest(toReg, (ushort)res);
                    UpdateSUBFlags(srcVal, v2, res);
                }
                else // SUB
                {
                    if (isTracing) SetCurrentInstr($"SUB R{regN}");
                    ushort v2 = gsuRegs[regN];
                    // 0x0005 - 0x0007 gives -2, which stores 0xFFFE, clears C for the borrow and
                    // sets S.
                    int res = srcVal - v2;
                    WriteToDest(toReg, (ushort)res);
                    UpdateSUBFlags(srcVal, v2, res);
                }
                break;
            }

            case 0x70: // MERGE
            case 0x71: // AND with R1 | BIC
            case 0x72: // AND with R2 | BIC
            case 0x73: // AND with R3 | BIC
            case 0x74: // AND with R4 | BIC
            case 0x75: // AND with R5 | BIC
            case 0x76: // AND with R6 | BIC
            case 0x77: // AND with R7 | BIC
            case 0x78: // AND with R8 | BIC
            case 0x79: // AND with R9 | BIC
            case 0x7A: // AND with R10 | BIC
            case 0x7B: // AND with R11 | BIC
            case 0x7C: // AND with R12 | BIC
            case 0x7D: // AND with R13 | BIC
            case 0x7E: // AND with R14 | BIC
            case 0x7F: // AND with R15 | BIC
            {
                // Opcode 0x70 is always MERGE, whatever the prefix; the other fifteen opcodes
                // choose AND or BIC by prefix.
                int regN = opcode & 0x0F;
                int toReg = toFlag;
                int srcReg = fromFlag;
                if (opcode == 0x70) // MERGE
                {
                    if (isTracing) SetCurrentInstr($"MERGE R{toReg}");
                    // Takes the high bytes of R7 and R8: R7 = 0x12FF and R8 = 0x3400 give 0x1234.
                    ushort res = (ushort)((gsuRegs[7] & 0xFF00) | (gsuRegs[8] >> 8));
                    WriteToDest(toReg, res);
                    // Each flag is set from bits of both bytes of the merged value, using masks of
                    // increasing width, instead of the usual Z/S rule.
                    SetSFlag((res & 0x8080) != 0);
                    SetOVFlag((res & 0xC0C0) != 0);
                    SetCFlag((res & 0xE0E0) != 0);
                    SetZFlag((res & 0xF0F0) != 0);
                }
                else if (GetALT1Flag()) // BIC
                {
                    if (GetALT2Flag()) // BIC with $0F
                    {
                        if (isTracing) SetCurrentInstr($"BIC #{regN}");
                        // BIC clears the bits that are set in the operand: 0x00FF with #3 gives
                        // 0x00FC.
                        ushort res = (ushort)(gsuRegs[srcReg] & ~regN);
                        WriteToDest(toReg, res);
                        UpdateZSFlags(res);
                    }
                    else // BIC
                    {
                        if (isTracing) SetCurrentInstr($"BIC R{regN}");
                        ushort res = (ushort)(gsuRegs[srcReg] & ~gsuRegs[regN]);
                        WriteToDest(toReg, res);
                        UpdateZSFlags(res);
                    }
                }
                else if (GetALT2Flag()) // AND with $0F
                {
                    if (isTracing) SetCurrentInstr($"AND #{regN}");
                    ushort res = (ushort)(gsuRegs[srcReg] & regN);
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                else // AND
                {
                    if (isTracing) SetCurrentInstr($"AND R{regN}");
                    ushort res = (ushort)(gsuRegs[srcReg] & gsuRegs[regN]);
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                break;
            }

            case 0x80: case 0x81: case 0x82: case 0x83: case 0x84: case 0x85: case 0x86: case 0x87:
            case 0x88: case 0x89: case 0x8A: case 0x8B: case 0x8C: case 0x8D: case 0x8E: case 0x8F:
            {
                int regN = opcode & 0x0F;
                int toReg = toFlag;
                int srcReg = fromFlag;
                ushort srcVal = gsuRegs[srcReg];
                // Every form multiplies only the low bytes: ALT1 makes it unsigned, and ALT2 uses
                // the register number as the second factor.
                if (GetALT1Flag() && GetALT2Flag()) // UMULT with $0F
                {
                    if (isTracing) SetCurrentInstr($"UMULT #{regN}");
                    // Unsigned: source low byte 0xFF times 2 gives 0x01FE.
                    ushort res = (ushort)(((byte)srcVal) * regN);
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                else if (GetALT2Flag()) // MULT with $0F
                {
                    if (isTracing) SetCurrentInstr($"MULT #{regN}");
                    // Signed: source low byte 0xFF counts as -1, so times 2 gives -2, stored as
                    // 0xFFFE.
                    ushort res = (ushort)(((sbyte)srcVal) * (short)regN);
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                else if (GetALT1Flag()) // UMULT
                {
                    if (isTracing) SetCurrentInstr($"UMULT R{regN}");
                    ushort res = (ushort)(((byte)srcVal) * ((byte)gsuRegs[regN]));
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                else // MULT
                {
                    if (isTracing) SetCurrentInstr($"MULT R{regN}");
                    ushort res = (ushort)(((sbyte)srcVal) * ((sbyte)gsuRegs[regN]));
                    WriteToDest(toReg, res);
                    UpdateZSFlags(res);
                }
                break;
            }

            case 0x90: // SBK
            case 0x91: case 0x92: case 0x93: case 0x94: // LINK
            case 0x95: // SEX
            case 0x96: // ASR / DIV2
            case 0x97: // ROR
            case 0x98: case 0x99: case 0x9A: case 0x9B: case 0x9C: case 0x9D: // JMP / LJMP
            case 0x9E: // LOB
            case 0x9F: // FMULT / LMULT
            {
                // In this group, ALT1 alone changes only 0x96 (to DIV2), 0x98-0x9D (to LJMP) and
                // 0x9F (to LMULT); the other opcodes ignore the prefix.
                int opcodeN = opcode & 0x0F;
                int toRegX = toFlag;
                int fromRegX = fromFlag;
                if (opcode == 0x90) { // SBK
                    if (isTracing) SetCurrentInstr($"SBK");
                    ushort sbkVal = gsuRegs[fromRegX];
                    // Writes back to the address of the last load or store: low byte first, then
                    // the high byte at the address with bit 0 flipped.
                    WriteRAM(ramAddress, (byte)sbkVal);
                    WriteRAM((ushort)(ramAddress ^ 1), (byte)(sbkVal >> 8));
                }
                else if (opcode >= 0x91 && opcode <= 0x94) { // LINK #n
                    // opcode - 0x90 is n. With R15 already past the opcode, LINK #4 at 0x8000
                    // stores 0x8001 + 4 = 0x8005 in R11.
                    int linkN = (opcode - 0x91) + 1;
                    if (isTracing) SetCurrentInstr($"LINK #{linkN}");
                    WriteToDest(11, (ushort)(gsuRegs[15] + (opcode - 0x90)));
                }
                else if (opcode == 0x95) { // SEX
                    if (isTracing) SetCurrentInstr($"SEX R{toRegX},R{fromRegX}");
                    // Sign-extends the low byte: 0x0080 becomes 0xFF80 and 0x007F stays 0x007F.
                    ushort val = (ushort)(sbyte)(gsuRegs[fromRegX] & 0xFF);
                    WriteToDest(toRegX, val);
                    UpdateZSFlags(val);
                }
                else if (opcode == 0x96) { // ASR / DIV2
                    if (GetALT1Flag() && !GetALT2Flag()) // DIV2
                    {
                        if (isTracing) SetCurrentInstr($"DIV2 R{toRegX},R{fromRegX}");
                        short v = (short)gsuRegs[fromRegX];
                        // -1 (0xFFFF) gives 0 rather than staying -1; any other value shifts right
                        // arithmetically, so -4 gives -2. C takes the bit shifted out.
                        ushort res = (v == -1) ? (ushort)0 : (ushort)((v >> 1) | (v & 0x8000));
                        WriteToDest(toRegX, res);
                        UpdateZSFlags(res);
                        SetCFlag((v & 0x0001) != 0);
                    }
                    else // ASR
                    {
                        if (isTracing) SetCurrentInstr($"ASR R{toRegX},R{fromRegX}");
                        short v = (short)gsuRegs[fromRegX];
                        // The shift is done on a short, so the sign is kept: 0xFFFE gives 0xFFFF
                        // and 0x8000 gives 0xC000.
                        ushort res = (ushort)(v >> 1);
                        WriteToDest(toRegX, res);
                        UpdateZSFlags(res);
                        SetCFlag((v & 0x0001) != 0);
                    }
                }
                else if (opcode == 0x97) { // ROR
                    if (isTracing) SetCurrentInstr($"ROR R{toRegX},R{fromRegX}");
                    ushort v = gsuRegs[fromRegX];
                    bool inCY = GetCFlag();
                    bool outCY = (v & 0x0001) != 0;
                    ushort res = (ushort)((v >> 1) | (inCY ? 0x8000 : 0));
                    WriteToDest(toRegX, res);
                    UpdateZSFlags(res);
                    SetCFlag(outCY);
                }
                else if (opcode >= 0x98 && opcode <= 0x9D) {
                    if (GetALT1Flag() && !GetALT2Flag()) { // LJMP
                        if (isTracing) SetCurrentInstr($"LJMP R{fromRegX}");
                        // The new bank is the low byte of Rn. The target comes from R(from), and
                        // the cache is rebased on that target's 16-byte boundary and emptied.
                        pbr = (byte)(gsuRegs[opcodeN] & 0xFF);
                        cbr = (ushort)(gsuRegs[fromRegX] & 0xFFF0);
                        InvalidateCache();
                        WriteToDest(15, gsuRegs[fromRegX]);
                    } else { // JMP
                        if (isTracing) SetCurrentInstr($"JMP R{opcodeN}");
                        // The target comes from Rn, not R(from), and is latched, so the byte after
                        // the jump still executes.
                        WriteToDest(15, gsuRegs[opcodeN]);
                    }
                }
                else if (opcode == 0x9E) { // LOB
                    if (isTracing) SetCurrentInstr($"LOB R{toRegX},R{fromRegX}");
                    ushort res = (ushort)(gsuRegs[fromRegX] & 0xFF);
                    WriteToDest(toRegX, res);
                    // LOB and HIB test the sign at bit 7 of their 8-bit result, not bit 15.
                    SetZFlag(res == 0);
                    SetSFlag((res & 0x80) != 0);
                }
                else if (opcode == 0x9F) {
                    // Both forms multiply R(from) by R6 as signed 16-bit numbers. 0x4000 × 0x4000
                    // = 0x10000000 gives a high word of 0x1000, and C takes bit 15 of the product.
                    long mulRes = (long)(short)gsuRegs[fromRegX] * (long)(short)gsuRegs[6];
                    if (GetALT1Flag() && !GetALT2Flag()) { // LMULT
                        if (isTracing) SetCurrentInstr("LMULT");
                        // LMULT also keeps the low word of the product, in R4.
                        gsuRegs[4] = (ushort)mulRes;
                        ushort res = (ushort)(mulRes >> 16);
                        WriteToDest(toRegX, res);
                        SetCFlag((mulRes & 0x8000) != 0);
                        UpdateZSFlags(res);
                    } else { // FMULT
                        if (isTracing) SetCurrentInstr("FMULT");
                        ushort res = (ushort)(mulRes >> 16);
                        WriteToDest(toRegX, res);
                        SetCFlag((mulRes & 0x8000) != 0);
                        UpdateZSFlags(res);
                    }
                }
                break;
            }

            case 0xA0: case 0xA1: case 0xA2: case 0xA3: case 0xA4: case 0xA5: case 0xA6: case 0xA7:
            case 0xA8: case 0xA9: case 0xAA: case 0xAB: case 0xAC: case 0xAD: case 0xAE: case 0xAF:
            {
                int regN = opcode & 0x0F;
                if (GetALT1Flag() && !GetALT2Flag()) // LMS
                {
                    // The operand byte is doubled into a word address: operand 0x10 reads bytes
                    // 0x20 and 0x21. Unlike LDW, the high byte comes from address + 1.
                    ushort lmsAddr = (ushort)(FetchOperand() << 1);
                    ushort lmsAddrLogged = (ushort)(lastFetchedOperandLogged << 1);
                    ramAddress = lmsAddr;
                    ushort lmsVal = (ushort)(ReadRAM(lmsAddr) | (ReadRAM((ushort)(lmsAddr + 1)) << 8));
                    if (!isStalledThisStep) {
                        if (isTracing) SetCurrentInstr($"LMS R{regN},(${(lmsAddrLogged <= 0xFF ? lmsAddrLogged.ToString("X2") : lmsAddrLogged.ToString("X4"))}) [$70{lmsAddrLogged:X4}] = ${lmsVal:X4}");
                        WriteToDest(regN, lmsVal);
                    }
                }
                else if (GetALT2Flag() && !GetALT1Flag()) // SMS
                {
                    ushort smsAddr = (ushort)(FetchOperand() << 1);
                    ushort smsAddrLogged = (ushort)(lastFetchedOperandLogged << 1);
                    ramAddress = smsAddr;
                    ushort storeVal = gsuRegs[regN];
                    // The old value is read only for the trace text, but those reads still add
                    // penalty cycles and can stall before the store takes place.
                    ushort oldValLogged = (ushort)(ReadRAM(smsAddr) | (ReadRAM((ushort)(smsAddr + 1)) << 8));
                    if (!isStalledThisStep) {
                        if (isTracing) SetCurrentInstr($"SMS R{regN},(${(smsAddrLogged <= 0xFF ? smsAddrLogged.ToString("X2") : smsAddrLogged.ToString("X4"))}) [$70{smsAddrLogged:X4}] = ${oldValLogged:X4}");
                        WriteRAM(smsAddr, (byte)storeVal);
                        WriteRAM((ushort)(smsAddr + 1), (byte)(storeVal >> 8));
                    }
                }
                else // IBT
                {
                    byte imm = FetchOperand();
                    if (isTracing) SetCurrentInstr($"IBT R{regN},#${lastFetchedOperandLogged:X2}");
                    // The byte is sign-extended: 0x80 loads 0xFF80 and 0x7F loads 0x007F.
                    WriteToDest(regN, (ushort)(sbyte)imm); 
                }
                break;
            }

            case 0xB0: case 0xB1: case 0xB2: case 0xB3: case 0xB4: case 0xB5: case 0xB6: case 0xB7:
            case 0xB8: case 0xB9: case 0xBA: case 0xBB: case 0xBC: case 0xBD: case 0xBE: case 0xBF:
            {
                int fromReg8 = opcode & 0x0F;
                // MOVES copies Rn into R(to) when B is set; otherwise the opcode is FROM.
                if ((sfr & 0x1000) != 0) // MOVES
                {
                    int reg = toFlag;
                    if (isTracing) SetCurrentInstr($"MOVES R{reg}");
                    ushort val16 = gsuRegs[fromReg8];
                    WriteToDest(reg, val16);
                    UpdateZSFlags(val16);
                    // OV takes bit 7 of the copied value, alongside the usual Z/S from bit 15.
                    SetOVFlag((val16 & 0x80) != 0);
                }
                else // FROM
                {
                    if (isTracing) SetCurrentInstr($"FROM R{fromReg8}");
                    // Sets the source register
                    fromFlag = (byte)fromReg8;
                    // FROM keeps the destination chosen earlier but clears B and the ALT prefixes.
                    SetBFlag(false); SetALT1Flag(false); SetALT2Flag(false);
                    flagsWerePreservedAlready = true;
                }
                break;
            }

            case 0xC0: // HIB
            case 0xC1: case 0xC2: case 0xC3: case 0xC4: case 0xC5: case 0xC6: case 0xC7:
            case 0xC8: case 0xC9: case 0xCA: case 0xCB: case 0xCC: case 0xCD: case 0xCE: case 0xCF:
            {
                int immN = opcode & 0x0F;
                int toRegN = toFlag;
                int fromRegN = fromFlag;
                ushort srcV = gsuRegs[fromRegN];
                // Opcode 0xC0 is always HIB; for 0xC1-0xCF, ALT1 selects XOR over OR and ALT2 uses
                // the register number as a constant.
                if (opcode == 0xC0) { // HIB
                    if (isTracing) SetCurrentInstr($"HIB R{toRegN},R{fromRegN}");
                    ushort res = (ushort)(srcV >> 8);
                    WriteToDest(toRegN, res);
                    SetZFlag(res == 0);
                    SetSFlag((res & 0x80) != 0);
                }
                else if (GetALT1Flag()) { // XOR
                    // ALT1 plus ALT2 XORs with the 4-bit constant.
                    if (GetALT2Flag()) {
                        if (isTracing) SetCurrentInstr($"XOR #{immN}");
                        ushort res = (ushort)(srcV ^ immN);
                        WriteToDest(toRegN, res);
                        UpdateZSFlags(res);
                    } else {
                        if (isTracing) SetCurrentInstr($"XOR R{immN}");
                        ushort res = (ushort)(srcV ^ gsuRegs[immN]);
                        WriteToDest(toRegN, res);
                        UpdateZSFlags(res);
                    }
                }
                else { // OR
                    // ALT2 alone ORs in the 4-bit constant: 0x1230 OR #5 gives 0x1235.
                    if (GetALT2Flag()) {
                        if (isTracing) SetCurrentInstr($"OR #{immN}");
                        ushort res = (ushort)(srcV | immN);
                        WriteToDest(toRegN, res);
                        UpdateZSFlags(res);
                    } else {
                        if (isTracing) SetCurrentInstr($"OR R{immN}");
                        ushort res = (ushort)(srcV | gsuRegs[immN]);
                        WriteToDest(toRegN, res);
                        UpdateZSFlags(res);
                    }
                }
                break;
            }

            case 0xD0: case 0xD1: case 0xD2: case 0xD3: case 0xD4: case 0xD5: case 0xD6: case 0xD7:
            case 0xD8: case 0xD9: case 0xDA: case 0xDB: case 0xDC: case 0xDD: case 0xDE: 
                {
                    int reg = opcode & 0x0F;
                    if (isTracing) SetCurrentInstr($"INC R{reg}");
                    // INC and DEC wrap at 16 bits: 0xFFFF + 1 gives 0 with Z set. Opcodes 0xDF and
                    // 0xEF have their own cases.
                    ushort val = (ushort)(gsuRegs[reg] + 1);
                    WriteToDest(reg, val);
                    UpdateZSFlags(val);
                    break;
                }
            case 0xDF: // GETC
                // ALT3 writes the low 7 bits of R(from) to rombr, ALT2 writes bit 0 to rambr, and
                // no prefix runs GETC.
                if (GetALT1Flag() && GetALT2Flag()) {
                    if (isTracing) SetCurrentInstr("ROMB");
                    rombr = (byte)(gsuRegs[fromFlag] & 0x7F);
                } else if (GetALT2Flag()) {
                    if (isTracing) SetCurrentInstr("RAMB");
                    rambr = (byte)(gsuRegs[fromFlag] & 0x01);
                } else {
                    if (isTracing) SetCurrentInstr("GETC (R14)");
                    // GETC feeds the buffered ROM byte through the POR rules into the color
                    // register; the countdown is then dropped and the ROM-read bit cleared.
                    UpdateColorRegister(romReadBuffer);
                    romReadCyclesRemaining = 0;
                    SetROMReadFlag(false);
                }
                break;

            case 0xE0: case 0xE1: case 0xE2: case 0xE3: case 0xE4: case 0xE5: case 0xE6: case 0xE7:
            case 0xE8: case 0xE9: case 0xEA: case 0xEB: case 0xEC: case 0xED: case 0xEE:
                {
                    int reg = opcode & 0x0F;
                    if (isTracing) SetCurrentInstr($"DEC R{reg}");
                    ushort val = (ushort)(gsuRegs[reg] - 1);
                    WriteToDest(reg, val);
                    UpdateZSFlags(val);
                    break;
                }
            case 0xEF: // GETB / GETBL / GETBH / GETBS
            {
                // For buffer 0xAB and source 0x1234: GETB gives 0x00AB, GETBS 0xFFAB, GETBH 0xAB34
                // and GETBL 0x12AB.
                int rdReg = GetRdReg();
                int rsReg = fromFlag;
                if (GetALT1Flag() && GetALT2Flag()) { // GETBS
                    if (isTracing) SetCurrentInstr("GETBS");
                    ushort res = (ushort)(sbyte)romReadBuffer;
                    WriteToDest(rdReg, res);
                } else if (GetALT1Flag()) { // GETBH
                    if (isTracing) SetCurrentInstr("GETBH");
                    ushort res = (ushort)((gsuRegs[rsReg] & 0xFF) | (romReadBuffer << 8));
                    WriteToDest(rdReg, res);
                } else if (GetALT2Flag()) { // GETBL
                    if (isTracing) SetCurrentInstr("GETBL");
                    ushort res = (ushort)((gsuRegs[rsReg] & 0xFF00) | romReadBuffer);
                    WriteToDest(rdReg, res);
                } else { // GETB
                    if (isTracing) SetCurrentInstr("GETB");
                    WriteToDest(rdReg, romReadBuffer);
                }
                // Using the buffer ends any pending ROM-read countdown.
                romReadCyclesRemaining = 0;
                SetROMReadFlag(false);
                break;
            }

            case 0xF0: case 0xF1: case 0xF2: case 0xF3: case 0xF4: case 0xF5: case 0xF6: case 0xF7:
            case 0xF8: case 0xF9: case 0xFA: case 0xFB: case 0xFC: case 0xFD: case 0xFE: case 0xFF:
            {
                int regN = opcode & 0x0F;
                if (GetALT1Flag() && !GetALT2Flag()) { // LM
                    // The 16-bit operand follows the opcode low byte first. As with LDW, the high
                    // byte comes from the address with bit 0 flipped.
                    ushort lmAddr = FetchWord();
                    ramAddress = lmAddr;
                    ushort lmVal = (ushort)(ReadRAM(lmAddr) | (ReadRAM((ushort)(lmAddr ^ 1)) << 8));
                    if (!isStalledThisStep)
                    {
                        if (isTracing) SetCurrentInstr($"LM R{regN},(${lastFetchedWordLogged:X4})");
                        WriteToDest(regN, lmVal);
                    }
                }
                else if (GetALT2Flag() && !GetALT1Flag()) { // SM
                    // SM stores with the same byte order, and the second write runs even when the
                    // first one stalled.
                    ushort smAddr = FetchWord();
                    ramAddress = smAddr;
                    if (isTracing) SetCurrentInstr($"SM (${lastFetchedWordLogged:X4}),R{regN}");
                    ushort val = gsuRegs[regN];
                    WriteRAM(smAddr, (byte)val);
                    WriteRAM((ushort)(smAddr ^ 1), (byte)(val >> 8));
                }
                else { // IWT
                    // IWT loads the two operand bytes as a 16-bit value, low byte first.
                    ushort imm = FetchWord();
                    if (isTracing) SetCurrentInstr($"IWT R{regN},#${lastFetchedWordLogged:X4}");
                    WriteToDest(regN, imm);
                }
                break;
            }
        }

        // Clear prefix flags unless the instruction was a prefix or a branch
        if (!isStalledThisStep)
        {
            // Branch opcodes 0x05-0x0F keep ALT, B and the to/from indexes for the next
            // instruction, just as prefixes do; every other instruction resets them and points
            // both indexes back to R0.
            if (!flagsWerePreservedAlready && (opcode < 0x05 || opcode > 0x0F))
            {
                SetALT1Flag(false); SetALT2Flag(false); SetBFlag(false);
                toFlag = 0; fromFlag = 0;
            }

            // The countdown uses this instruction's cost: after a reload with penalty 3, a 1-cycle
            // instruction leaves 2 with the bit still set, and later instructions clear it once
            // the count reaches zero.
            int instCycles = pendingGsuCycles > 0 ? pendingGsuCycles : 1;
            if (reloadTriggeredThisInstruction)
            {
                reloadTriggeredThisInstruction = false;
            }
            else if (romReadCyclesRemaining > 0)
            {
                romReadCyclesRemaining -= instCycles;
                if (romReadCyclesRemaining <= 0)
                {
                    romReadCyclesRemaining = 0;
                    SetROMReadFlag(false);
                }
                else
                {
                    SetROMReadFlag(true);
                }
            }
            else
            {
                // Buffer was already retrieved or timed out, so clear R flag
                SetROMReadFlag(false);
            }
        }

        // The trace line shows the state from before the instruction ran, with the address taken
        // from pipelinePC.
        if (isTracing) {
            string flagStr = GetDebugFlagsString(preSfr);
            string regStr = $"R0:{preRegs[0]:X4} R1:{preRegs[1]:X4} R2:{preRegs[2]:X4} R3:{preRegs[3]:X4} R4:{preRegs[4]:X4} R5:{preRegs[5]:X4} R6:{preRegs[6]:X4} R7:{preRegs[7]:X4} R8:{preRegs[8]:X4} R9:{preRegs[9]:X4} R10:{preRegs[10]:X4} R11:{preRegs[11]:X4} R12:{preRegs[12]:X4} R13:{preRegs[13]:X4} R14:{preRegs[14]:X4} R15:{preRegs[15]:X4}";
            string bcStr = string.Join(" ", currentOpcodeBytes.Select(b => b.ToString("X2")));
            string logLine = $"{prePbr:X2}{preRegs[15]:X4}  {currentInstr,-30} SRC:{preSrc:X2} DST:{preDst:X2} {regStr} SFR:{flagStr} BC:{bcStr}";
            bool enableGSUTraceOp = mainCPU != null && mainCPU.masterExecutor != null && mainCPU.masterExecutor.enableGSUTraceOp;
            bool enableTraceLog = mainCPU != null && mainCPU.masterExecutor != null && mainCPU.masterExecutor.enableTraceLog;
            if (enableGSUTraceOp)
                WriteToGsuLog(logLine);
            if (enableTraceLog)
            {
                int cycMulT = ((clsr & 1) != 0) ? 1 : 2;
                long cycT = mainCPU.GetTotalCycles() + cyclesSinceStepInternalStart * cycMulT;
                mainCPU.masterExecutor.LogTrace(cycT, logLine);
            }
        }

        // This catches stalls raised inside a handler (loads, stores, pixel access, R14 reloads)
        // and rolls back the fetch state, just as the prefetch check does.
        if (isStalledThisStep)
        {
            // Restore state and do not advance the instruction
            gsuRegs[15] = initialR15;
            pipelineBuffer = initialPipelineBuffer;
            pipelinePC = initialPipelinePC;
            r15LatchPending = initialR15LatchPending;
            nextR15 = initialNextR15;
            return false;
        }

        return true;
    }

    /// <summary>
    /// POR bit 2 makes the input's high nibble the new low nibble, and POR bit 3 keeps the old high
    /// nibble. For input 0x5A, POR 0x00 gives 0x5A, POR 0x04 gives 0x55, and POR 0x08 keeps the
    /// high nibble and sets the low one to A.
    /// </summary>
    private void UpdateColorRegister(byte newColor)
    {
        int lowNibble = (porRegister & 0x04) != 0 ? (newColor >> 4) : (newColor & 0x0F);
        colorRegister = (byte)((colorRegister & 0xF0) | lowNibble);
        if ((porRegister & 0x08) == 0)
        {
            colorRegister = (byte)((colorRegister & 0x0F) | (newColor & 0xF0));
        }
    }

    private ushort ReadPixel(int x, int y)
    {
        // Reading a pixel needs the RAM bus, and without it the instruction stalls.
        if ((scmr & 0x08) == 0)
        {
            stallState = GsuStallState.StalledRAM;
            isStalledThisStep = true;
            return 0;
        }

        // Pending plotted pixels are written out first, so RPIX sees them.
        FlushPixelCache();
        if (isStalledThisStep) return 0;

        int screenMode = scmr & 0x03;
        
        // Screen RAM access penalties
        pendingGsuCycles += GetMemoryPenalty();
        // The read cost grows with bit depth: 1 penalty at depth 0, 2 at depths 1 and 2, and 4 at
        // depth 3. With clsr 0 and depth 1 that adds 6 cycles.
        if (screenMode >= 1)
        {
            pendingGsuCycles += GetMemoryPenalty();
        }
        if (screenMode == 3)
        {
            pendingGsuCycles += GetMemoryPenalty() * 2;
        }

        // Tile calculation with Plot Bit Option handling
        bool plotNormalMode = (scmr & 0x24) == 0x24;
        // The alternate tile layout is used when SCMR bits 2 and 5 are both set or POR bit 4 is
        // set.
        bool forcePos = (porRegister & 0x10) != 0;
        bool useOptimized = plotNormalMode || forcePos;
        
        int tileCalc;
        if (useOptimized)
        {
            // Tiles are laid out as 16 by 16 blocks. For x = 0x93 and y = 0x25 this gives 0 +
            // 0x100 + 4 × 0x10 + 2 = 0x142.
            tileCalc = ((y / 128) * 0x200) + ((x / 128) * 0x100) + 
                       (((y & 0x78) / 8) * 0x10) + ((x & 0x78) / 8);
        }
        else
        {
            // Screen height selection (bits 2 and 5 of SCMR)
            int height = ((scmr >> 2) & 1) | ((scmr >> 4) & 2);
            // SCMR bits 2 and 5 give 16, 20, 24 or 32 tiles per column.
            int tilesPerColumn = height == 0 ? 16 :
                                 height == 1 ? 20 :
                                 height == 2 ? 24 : 32;
            // Tiles run down each column first: at height code 0, x = 20 and y = 10 give 2 × 16 +
            // 1 = 33.
            tileCalc = (x / 8) * tilesPerColumn + y / 8;
        }
        
        // A tile takes 16, 32 or 64 bytes for depth 0, depth 1, and depths 2 and 3.
        int bpl = screenMode == 0 ? 16 : (screenMode == 1 ? 32 : 64);
        uint scrBase = scbr * 0x400u;
        // Each pixel row takes two bytes inside a tile. With scbr 1, tile 33, depth 0 and y = 10,
        // the address is 0x400 + 0x210 + 4 = 0x614.
        uint address = scrBase + (uint)(tileCalc * bpl) + (uint)((y & 0x7) * 2);

        // Fetch bytes from Game Pak RAM at the SCBR-mapped address
        byte[] data = mainMM.gsuRam;
        if (data == null || data.Length == 0) return 0;

        int result = 0;
        // The leftmost pixel of a byte is its top bit: x & 7 = 0 tests 0x80 and x & 7 = 7 tests
        // 0x01.
        int bitMask = 1 << (7 - (x & 7));

        // Bitplane pairs sit at +0, +16, +32 and +48. Depths 1 and 2 read two pairs and depth 3
        // reads four, which builds the color bit by bit.
        result |= GetBitplaneBit(data, address, bitMask, 0);
        if (screenMode >= 1)
        {
            result |= GetBitplaneBit(data, address + 16, bitMask, 2);
        }
        if (screenMode == 3)
        {
            result |= GetBitplaneBit(data, address + 32, bitMask, 4);
            result |= GetBitplaneBit(data, address + 48, bitMask, 6);
        }

        return (ushort)result;
    }

    /// <summary>
    /// A pair of adjacent bytes holds two bitplanes; the pixel's bit in each becomes bits bitOffset
    /// and bitOffset + 1 of the color.
    /// </summary>
    private int GetBitplaneBit(byte[] data, uint addr, int bitMask, int bitOffset)
    {
        byte b1 = data[addr & (uint)(data.Length - 1)];
        byte b2 = data[(addr + 1) & (uint)(data.Length - 1)];
        int val = 0;
        if ((b1 & bitMask) != 0) val |= (1 << bitOffset);
        if ((b2 & bitMask) != 0) val |= (1 << (bitOffset + 1));
        return val;
    }

    /// <summary>
    /// Writes the held group of eight pixels into screen RAM with the same address calculation as
    /// ReadPixel, and then empties the cache.
    /// </summary>
    private void FlushPixelCache()
    {
        // Nothing to write when no slot is filled, so no stall can occur either.
        if (pixelCacheValid == 0) return;

        // A flush without the RAM bus stalls and leaves the cached pixels in place for the retry.
        if ((scmr & 0x08) == 0)
        {
            stallState = GsuStallState.StalledRAM;
            isStalledThisStep = true;
            return;
        }

        // py receives the high byte of the offset, which is the y coordinate stored at plot time.
        // px receives the low byte times 8, which is the x of the group's first pixel.
        int py = pixelCacheOffset >> 8;
        // Offset 0x2002 gives py = 0x20 and px = 0x10.
        int px = (pixelCacheOffset & 0xFF) << 3;
        int screenMode = scmr & 0x03;

        bool plotNormalMode = (scmr & 0x24) == 0x24;
        bool forcePos = (porRegister & 0x10) != 0;
        bool useOptimized = plotNormalMode || forcePos;
        
        int tileCalc;
        if (useOptimized)
        {
            tileCalc = ((py / 128) * 0x200) + ((px / 128) * 0x100) + 
                       (((py & 0x78) / 8) * 0x10) + ((px & 0x78) / 8);
        }
        else
        {
            int height = ((scmr >> 2) & 1) | ((scmr >> 4) & 2);
            int tilesPerColumn = height == 0 ? 16 :
                                 height == 1 ? 20 :
                                 height == 2 ? 24 : 32;
            tileCalc = (px / 8) * tilesPerColumn + py / 8;
        }
        
        int bpl = screenMode == 0 ? 16 : (screenMode == 1 ? 32 : 64);
        uint scrBase = scbr * 0x400u;
        uint address = scrBase + (uint)(tileCalc * bpl) + (uint)((py & 0x7) * 2);

        byte[] data = mainMM.gsuRam;
        if (data == null || data.Length == 0) return;

        // Each bitplane pair is updated in turn, covering as many pairs as ReadPixel reads for the
        // current depth.
        UpdateBitplane(data, address, 0);
        if (screenMode >= 1)
        {
            UpdateBitplane(data, address + 16, 2);
        }
        if (screenMode == 3)
        {
            UpdateBitplane(data, address + 32, 4);
            UpdateBitplane(data, address + 48, 6);
        }

        // The cache is emptied only after all planes are written, so a stall earlier in the flush
        // keeps the pixels for the retry.
        pixelCacheValid = 0;
    }

    /// <summary>
    /// Read-modify-write of one bitplane pair: only the bits of filled slots change, and the other
    /// pixels in the two bytes keep their old values.
    /// </summary>
    private void UpdateBitplane(byte[] data, uint addr, int bitOffset)
    {
        // Screen RAM update penalty
        pendingGsuCycles += GetMemoryPenalty() * 4;

        // Indexes wrap by the RAM length mask, like the other RAM accesses.
        uint addr1 = addr & (uint)(data.Length - 1);
        uint addr2 = (addr + 1) & (uint)(data.Length - 1);
        byte b1 = data[addr1];
        byte b2 = data[addr2];

        // Slot i maps to bit 7 - i, so slot 0 is the leftmost pixel of the byte.
        for (int i = 0; i < 8; i++)
        {
            if ((pixelCacheValid & (1 << i)) != 0)
            {
                byte val = pixelCacheData[i];
                int bitMask = 1 << (7 - i);

                if (((val >> bitOffset) & 1) != 0) b1 |= (byte)bitMask;
                else b1 &= (byte)~bitMask;

                if (((val >> (bitOffset + 1)) & 1) != 0) b2 |= (byte)bitMask;
                else b2 &= (byte)~bitMask;
            }
        }

        data[addr1] = b1;
        data[addr2] = b2;
    }

    private void WriteToDest(int dest, ushort val)
    {
        if (dest == 15)
        {
            // Writes to R15 NEVER update PC instantly. 
            // Instead, they latch the target and trigger an immediate reload of the pipeline buffer.
            // The actual control flow change occurs on the NEXT instruction fetch.
            nextR15 = val;
            r15LatchPending = true;
            LogTrace($"JUMP TARGET LATCHED: {val:X4}");
        }
        else
        {
            gsuRegs[dest] = val;
            // Writing R14 here, as when the CPU writes it, refills the ROM buffer from the new
            // address.
            if (dest == 14)
            {
                TriggerROMDRReload();
            }
        }
    }

    /// <summary>
    /// Operands are read from the prefetch buffer, so each operand fetch advances R15 and
    /// prefetches the next byte. A stall in that prefetch is picked up by the handler's
    /// isStalledThisStep checks.
    /// </summary>
    private byte FetchOperand()
    {
        byte val = pipelineBuffer;
        if (isTracing) {
            currentOpcodeBytes.Add(val);
            lastFetchedOperandLogged = val;
        }
        gsuRegs[15]++;
        pipelineBuffer = ReadGSUData(gsuRegs[15], true);
        pipelinePC = gsuRegs[15];
        return val;
    }

    private ushort FetchWord()
    {
        byte lo = FetchOperand();
        byte hi = FetchOperand();
        // The word is stored low byte first: operand bytes 0x34, 0x12 give 0x1234.
        ushort val = (ushort)(lo | (hi << 8));
        if (isTracing) {
            lastFetchedWordLogged = val;
        }
        return val;
    }

    /// <summary>
    /// An opcode fetch inside the cache window is served from codeCache; every other access goes
    /// straight to memory.
    /// </summary>
    private byte ReadGSUData(ushort addr, bool isOpcodeFetch = false)
    {
        if (isOpcodeFetch)
        {
            // Check if PC is within CBR + 512 bytes range
            int cacheOffset = (addr - cbr) & 0xFFFF;
            if (cacheOffset >= 0 && cacheOffset <= 511)
            {
                int idx = cacheOffset;
                int line = idx >> 4;

                if (!cacheLineValid[line])
                {
                    // A miss fills the whole 16-byte line that contains the address.
                    uint base_ = (uint)(addr & 0xFFF0);
                    // The line's slot follows its offset from cbr, and the 0x1FF mask keeps the
                    // index inside the cache.
                    int start = (int)(base_ - cbr) & 0x1FF;
                    for (int i = 0; i < 16; i++)
                    {
                        codeCache[(start + i) & 0x1FF] = ReadGSUDataRaw((ushort)(base_ + i));
                        // A stall partway through leaves the line marked invalid, so the retry
                        // fetches it again.
                        if (isStalledThisStep) return 0;
                    }
                    cacheLineValid[line] = true;
                }

                // A cache hit costs one cycle. A miss pays a memory penalty for each of the 16
                // bytes and then this one cycle too.
                pendingGsuCycles += 1; // Cheap code-cache read
                return codeCache[idx];
            }
        }

        // Fall back to uncached access
        return ReadGSUDataRaw(addr);
    }

    /// <summary>
    /// Banks 0x00-0x5F and 0x80-0xFF count as ROM.
    /// </summary>
    private bool IsRomAddress(byte bank, ushort offset)
    {
        // ROM mapped at banks 00-5F and 80-FF
        if (bank <= 0x5F) return true;
        if (bank >= 0x80) return true;
        return false;
    }

    /// <summary>
    /// Only banks 0x70 and 0x71 count as RAM for code fetches.
    /// </summary>
    private bool IsRamAddress(byte bank, ushort offset)
    {
        // Game Pak RAM window at 70-71:0000-FFFF
        if (bank >= 0x70 && bank <= 0x71) return true;
        return false;
    }

    /// <summary>
    /// Code bank 0x60-0x6F or 0x72-0x7F, or a RAM address past the end of RAM, reads 0 without a
    /// stall.
    /// </summary>
    private byte ReadGSUDataRaw(ushort addr)
    {
        bool romHasPriority = (scmr & 0x10) != 0;
        bool ramHasPriority = (scmr & 0x08) != 0;

        // ROM fetches need SCMR bit 4, and without it the GSU stalls on ROM.
        if (IsRomAddress(pbr, addr))
        {
            if (!romHasPriority)
            {
                stallState = GsuStallState.StalledROM;
                isStalledThisStep = true;
                return 0;
            }

            pendingGsuCycles += GetMemoryPenalty(); // ROM fetch cost

            uint rom_addr;
            // With pbr bit 6 clear, each bank holds 32K and address bit 15 is dropped: pbr 0x01
            // and address 0x8123 give 0x8123. With bit 6 set a bank holds 64K: pbr 0x41 and
            // address 0x1234 give 0x11234.
            if ((pbr & 0x40) == 0)
                rom_addr = unchecked((uint)(((pbr & 0x3f) * 0x8000) + (addr & 0x7fff)));
            else
                rom_addr = unchecked((uint)(((pbr & 0x3f) * 0x10000) + addr));

            return mainMM.ReadROMDirect(rom_addr);
        }

        if (IsRamAddress(pbr, addr))
        {
            if (!ramHasPriority)
            {
                stallState = GsuStallState.StalledRAM;
                isStalledThisStep = true;
                return 0;
            }

            pendingGsuCycles += GetMemoryPenalty(); // RAM fetch cost

            // Bank bit 0 selects the 64K half: pbr 0x71 and address 0x0010 give RAM[0x10010].
            uint ram_addr = unchecked((uint)(((pbr & 1) << 16) + addr));
            byte[] ram = mainMM.gsuRam;
            if (ram != null && ram.Length > 0 && ram_addr < ram.Length)
            {
                return ram[ram_addr];
            }
        }

        return 0;
    }

    private void WriteGSUData(ushort addr, byte val)
    {
        WriteRAM(addr, val);
    }

    /// <summary>
    /// Loads and stores need SCMR bit 3, and without it the GSU stalls on RAM.
    /// </summary>
    private byte ReadRAM(ushort addr)
    {
        if ((scmr & 0x08) == 0) {
            stallState = GsuStallState.StalledRAM;
            isStalledThisStep = true;
            return 0;
        }

        pendingGsuCycles += GetMemoryPenalty(); // Game Pak RAM access penalty
        
        // rambr bit 0 supplies address bit 16: rambr 1 and address 0x0010 give 0x10010, masked by
        // the RAM length.
        uint ramAddr = unchecked((uint)(((rambr & 0x01) * 0x10000) + addr));
        if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0) {
            return mainMM.gsuRam[ramAddr & (uint)(mainMM.gsuRam.Length - 1)];
        }
        // Without RAM the read gives 0xFF, unlike the other paths here, which give 0.
        return 0xFF;
    }

    /// <summary>
    /// Same bus check and address mapping as ReadRAM; a store is dropped when there is no RAM.
    /// </summary>
    private void WriteRAM(ushort addr, byte val)
    {
        if ((scmr & 0x08) == 0) {
            stallState = GsuStallState.StalledRAM;
            isStalledThisStep = true;
            return;
        }

        pendingGsuCycles += GetMemoryPenalty(); // Game Pak RAM access penalty
        
        uint ramAddr = unchecked((uint)(((rambr & 0x01) * 0x10000) + addr));
        if (mainMM.gsuRam != null && mainMM.gsuRam.Length > 0) {
            mainMM.gsuRam[ramAddr & (uint)(mainMM.gsuRam.Length - 1)] = val;
        }
    }

    /// <summary>
    /// Uses rombr with the same 32K/64K mapping as code fetches use with pbr, and needs SCMR bit 4.
    /// </summary>
    private byte ReadROM(ushort addr)
    {
        if ((scmr & 0x10) == 0) {
            stallState = GsuStallState.StalledROM;
            isStalledThisStep = true;
            return 0;
        }

        pendingGsuCycles += GetMemoryPenalty(); // ROM access penalty
        uint rom_addr;
        if ((rombr & 0x40) == 0)
            rom_addr = unchecked((uint)(((rombr & 0x3f) * 0x8000) + (addr & 0x7fff)));
        else
            rom_addr = unchecked((uint)(((rombr & 0x3f) * 0x10000) + addr));
        
        return mainMM.ReadROMDirect(rom_addr);
    }

    // Status Register (SFR) Flags
    private bool GetZFlag() => (sfr & 0x0002) != 0;
    private bool GetCFlag() => (sfr & 0x0004) != 0;
    private bool GetSFlag() => (sfr & 0x0008) != 0;
    private bool GetOVFlag() => (sfr & 0x0010) != 0;
    /// <summary>
    /// Public so that callers outside the class can tell whether the GSU is running.
    /// </summary>
    public bool GetGOFlag() => (sfr & 0x0020) != 0;
    private void SetZFlag(bool z) { sfr = (ushort)((sfr & 0xFFFD) | (z ? 0x0002 : 0)); }
    private void SetCFlag(bool c) { sfr = (ushort)((sfr & 0xFFFB) | (c ? 0x0004 : 0)); }
    private void SetSFlag(bool s) { sfr = (ushort)((sfr & 0xFFF7) | (s ? 0x0008 : 0)); }
    private void SetOVFlag(bool ov) { sfr = (ushort)((sfr & 0xFFEF) | (ov ? 0x0010 : 0)); }
    private void SetGOFlag(bool g) { sfr = (ushort)((sfr & 0xFFDF) | (g ? 0x0020 : 0)); }

    /// <summary>
    /// Z and S come from the full 16-bit result, with S taken from bit 15.
    /// </summary>
    private void UpdateZSFlags(ushort val)
    {
        SetZFlag(val == 0);
        SetSFlag((val & 0x8000) != 0);
    }

    /// <summary>
    /// Carry is set when the int sum exceeds 16 bits. Overflow is set when both operands have the
    /// same sign and the result's sign differs: 0x7FFF + 1 gives 0x8000 with OV and S set and C
    /// clear.
    /// </summary>
    private void UpdateADDFlags(ushort s1, ushort s2, int res)
    {
        SetCFlag(res > 0xFFFF);
        ushort r16 = (ushort)res;
        UpdateZSFlags(r16);
        bool ov = ((~(s1 ^ s2) & (s1 ^ r16) & 0x8000) != 0);
        SetOVFlag(ov);
    }

    /// <summary>
    /// Carry is set when no borrow occurs, that is when the int difference is not negative.
    /// Overflow is set when the operands differ in sign and the result's sign differs from the
    /// first operand: 0x8000 - 1 gives 0x7FFF with OV and C set.
    /// </summary>
    private void UpdateSUBFlags(ushort s1, ushort s2, int res)
    {
        SetCFlag(res >= 0);
        ushort r16 = (ushort)res;
        UpdateZSFlags(r16);
        bool ov = (((s1 ^ s2) & (s1 ^ r16) & 0x8000) != 0);
        SetOVFlag(ov);
    }

    public bool GetALT1Flag() => (sfr & 0x0100) != 0;
    public bool GetALT2Flag() => (sfr & 0x0200) != 0;
    /// <summary>
    /// True only when ALT1 and ALT2 are both set.
    /// </summary>
    public bool GetALT3Flag() => (sfr & 0x0300) == 0x0300;
    private void SetALT1Flag(bool a) { sfr = (ushort)((sfr & 0xFEFF) | (a ? 0x0100 : 0)); }
    private void SetALT2Flag(bool a) { sfr = (ushort)((sfr & 0xFDFF) | (a ? 0x0200 : 0)); }
    private void SetALT3Flag(bool a) { sfr = (ushort)((sfr & 0xFCFF) | (a ? 0x0300 : 0)); }
    private void SetBFlag(bool b) { sfr = (ushort)((sfr & 0xEFFF) | (b ? 0x1000 : 0)); }
    /// <summary>
    /// Bit 6 is set while a ROM buffer read is counting down.
    /// </summary>
    private void SetROMReadFlag(bool r) { sfr = (ushort)((sfr & 0xFFBF) | (r ? 0x0040 : 0)); }
    private bool GetIRQFlag() => (sfr & 0x8000) != 0;
    /// <summary>
    /// Clears the IRQ bit and lowers the main CPU's chip IRQ line, and is called when the CPU reads
    /// the SFR high byte.
    /// </summary>
    private void ClearIRQFlag()
    {
        sfr &= 0x7FFF;
        if (mainCPU != null) {
            mainCPU.SetSpecialChipIRQ(false);
        }
    }
    /// <summary>
    /// Sets only the status bit, and the caller decides whether to raise the CPU line.
    /// </summary>
    private void SetIRQFlag()
    {
        sfr |= 0x8000;
    }

    /// <summary>
    /// The numeric values are stored as a byte in save states, so older states without the field
    /// restore as Running.
    /// </summary>
    private enum GsuStallState
    {
        Running = 0,
        StalledROM = 1,
        StalledRAM = 2
    }

    /// <summary>
    /// Uses live state, unlike the per-instruction trace line, and is used by LogTrace when the
    /// caller passes no debug text.
    /// </summary>
    public string GetDebugOpcodeString()
    {
        string flagStr = GetDebugFlagsString(sfr);
        string regStr = $"R0:{gsuRegs[0]:X4} R1:{gsuRegs[1]:X4} R2:{gsuRegs[2]:X4} R3:{gsuRegs[3]:X4} R4:{gsuRegs[4]:X4} R5:{gsuRegs[5]:X4} R6:{gsuRegs[6]:X4} R7:{gsuRegs[7]:X4} R8:{gsuRegs[8]:X4} R9:{gsuRegs[9]:X4} R10:{gsuRegs[10]:X4} R11:{gsuRegs[11]:X4} R12:{gsuRegs[12]:X4} R13:{gsuRegs[13]:X4} R14:{gsuRegs[14]:X4} R15:{gsuRegs[15]:X4}";
        return $"SRC:{fromFlag:X2} DST:{toFlag:X2} {regStr} SFR:{sfr:X4} PBR:{pbr:X2} ROMBR:{rombr:X2} RAMBR:{rambr:X2} CFGR:{cfgr:X2} CBR:{cbr:X4} SCBR:{scbr:X2} SCMR:{scmr:X2} COLOR:{colorRegister:X2} POR:{porRegister:X2} {flagStr}";
    }

    /// <summary>
    /// Arrays are cloned and RAM is copied from the memory map, so the snapshot stays fixed while
    /// emulation goes on.
    /// </summary>
    public object GetSaveState()
    {
        return new GSUSaveState
        {
            gsuRegs = (ushort[])gsuRegs.Clone(),
            sfr = sfr,
            pbr = pbr,
            rombr = rombr,
            rambr = rambr,
            scbr = scbr,
            clsr = clsr,
            scmr = scmr,
            cfgr = cfgr,
            cbr = cbr,
            colorRegister = colorRegister,
            porRegister = porRegister,
            romReadBuffer = romReadBuffer,
            ramAddress = ramAddress,
            gsuCycles = gsuCycles,
            toFlag = toFlag,
            fromFlag = fromFlag,
            ioLatch = ioLatch,
            vcrValue = vcrValue,
            pixelCacheData = (byte[])pixelCacheData.Clone(),
            pixelCacheValid = pixelCacheValid,
            pixelCacheOffset = pixelCacheOffset,
            lastSyncCycles = lastSyncCycles,
            accumulatedSnesCycles = accumulatedSnesCycles,
            codeCache = (byte[])codeCache.Clone(),
            cacheLineValid = (bool[])cacheLineValid.Clone(),
            gsuRam = mainMM.gsuRam != null ? (byte[])mainMM.gsuRam.Clone() : null,
            pipelineBuffer = pipelineBuffer,
            nextR15 = nextR15,
            r15LatchPending = r15LatchPending,
            stallState = (byte)stallState
        };
    }

    /// <summary>
    /// Restores the live fields from a snapshot; arrays are cloned again so the stored state can be
    /// loaded more than once.
    /// </summary>
    public void SetSaveState(object state)
    {
        GSUSaveState s = (GSUSaveState)state;
        gsuRegs = (ushort[])s.gsuRegs.Clone();
        sfr = s.sfr;
        pbr = s.pbr;
        rombr = s.rombr;
        rambr = s.rambr;
        scbr = s.scbr;
        clsr = s.clsr;
        scmr = s.scmr;
        cfgr = s.cfgr;
        cbr = s.cbr;
        colorRegister = s.colorRegister;
        porRegister = s.porRegister;
        romReadBuffer = s.romReadBuffer;
        ramAddress = s.ramAddress;
        gsuCycles = s.gsuCycles;
        toFlag = s.toFlag;
        fromFlag = s.fromFlag;
        ioLatch = s.ioLatch;
        vcrValue = s.vcrValue;
        pixelCacheData = (byte[])s.pixelCacheData.Clone();
        pixelCacheValid = s.pixelCacheValid;
        pixelCacheOffset = s.pixelCacheOffset;
        pipelineBuffer = s.pipelineBuffer;
        nextR15 = s.nextR15;
        r15LatchPending = s.r15LatchPending;
        stallState = (GsuStallState)s.stallState;
        lastSyncCycles = s.lastSyncCycles;
        accumulatedSnesCycles = s.accumulatedSnesCycles;
        // A snapshot without cache data leaves the current arrays in place.
        if (s.codeCache != null) {
            codeCache = (byte[])s.codeCache.Clone();
        }
        if (s.cacheLineValid != null) {
            cacheLineValid = (bool[])s.cacheLineValid.Clone();
        }
        // The restored RAM replaces the memory map's array with a new copy.
        if (s.gsuRam != null) {
            mainMM.gsuRam = (byte[])s.gsuRam.Clone();
        }
        // All line flags are cleared after the restore, so code is fetched again from memory into
        // the cache.
        InvalidateCache();
    }

    /// <summary>
    /// Destination register index for GETB and its variants, which is the TO/WITH register.
    /// </summary>
    private int GetRdReg() => toFlag;
    private int GetRsReg() => fromFlag;
}
