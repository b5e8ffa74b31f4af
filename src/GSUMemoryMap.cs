using UnityEngine;

// GSU (SuperFX/GSU-1) Memory Map
// Maps GSU bus addresses from its perspective into unified physical RAM
//
// === GSU ADDRESS MAP ===
// GSU address = (bank << 16) | offset (24-bit)
//
// Bank 0x00-0x3F:
//   0x0000-0x7FFF : Unmapped for reads (writes below 0x200 go to the code cache)
//   0x8000-0xFFFF : ROM in LoROM format
//
// Bank 0x40-0x5F:
//   0x8000-0xFFFF : ROM data
//
// Bank 0x70-0x71 (GSU RAM):
//   Maps into unified RAM at 0x700000 | (RAMBR << 16) | offset
//
// All other banks read as 0 and ignore writes.


public class GSUMemoryMap : MemoryMap
{
    private GSU gsu;
    private MainMemoryMap mainMM;

    /// <summary>
    /// Wire up GSU and MainMemoryMap references after construction.
    /// </summary>
    public void Initialize(GSU gsu, MainMemoryMap mainMM)
    {
        // Both references must be set before any read or write, since every mapped access
        // dereferences them.
        this.gsu = gsu;
        this.mainMM = mainMM;
    }

    public override byte ReadMem(uint addr)
    {
        // ReadMem receives a full 24-bit GSU bus address
        uint bank = (addr >> 16) & 0xFF;
        uint offset = addr & 0xFFFF;

        return ReadMemAddrWrap(bank, offset);
    }

    public override byte ReadMemAddrWrap(uint bank, uint offset)
    {
        // GSU bank layout:
        // 0x00-0x3F: ROM
        // 0x40-0x5F: ROM
        // 0x70-0x71: GSU RAM (mapped into unified RAM)

        if (bank <= 0x3F)
        {
            if (offset >= 0x8000)
            {
                // ROM in LoROM format
                uint romOffset = ((bank & 0x3F) << 15) | (offset & 0x7FFF);
                // Bank 0x01, offset 0x8000 gives ROM offset 0x8000; each bank adds 32 KB.
                return mainMM.ReadROMDirect(romOffset);
            }
            return 0;
        }

        // Banks 0x40-0x5F: ROM only
        if (bank >= 0x40 && bank <= 0x5F)
        {
            if (offset >= 0x8000)
            {
                // The low five bank bits count, so 0x40-0x5F reach 2 MB. Bank 0x41, offset
                // 0x8000 gives ROM offset 0x18000, using the whole 64 KB bank.
                uint romOffset = ((bank & 0x1F) << 16) | offset;
                return mainMM.ReadROMDirect(romOffset);
            }
            return 0;
        }

        if (bank >= 0x70 && bank <= 0x71)
        {
            // GSU RAM - map into unified RAM
            uint physicalAddr = 0x700000 | ((uint)gsu.rambr << 16) | offset;
            byte[] ram = mainMM.GetRam();
            
            // Addresses past the end of unified RAM read as 0 instead of throwing.
            if (physicalAddr < (uint)ram.Length)
            {
                return ram[(int)physicalAddr];
            }
            return 0;
        }

        return 0;
    }

    public override void WriteMem(uint addr, byte val)
    {
        uint bank = (addr >> 16) & 0xFF;
        uint offset = addr & 0xFFFF;

        // Low addresses of banks 00-3F go to the code cache
        if (bank <= 0x3F && offset < 0x200)
        {
            gsu.codeCache[offset] = val;
            return;
        }

        if (bank >= 0x70 && bank <= 0x71)
        {
            uint physicalAddr = 0x700000 | ((uint)gsu.rambr << 16) | offset;
            byte[] ram = mainMM.GetRam();
            // Writes past the end of unified RAM are dropped.
            if (physicalAddr < (uint)ram.Length)
            {
                ram[physicalAddr] = val;
            }
            return;
        }

        // Attempts to write to ROM or unmapped addresses are silently ignored
    }
}
