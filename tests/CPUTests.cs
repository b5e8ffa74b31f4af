using Xunit;

public class CPUTests
{
    [Fact]
    public void EmulationMode_TsxGivesTheLowByteAndNmiWithRtiKeepsTheStack()
    {
        RomBuilder rom = new RomBuilder();
        rom.Emit(0x78, 0x64, 0x01, 0x64, 0x11,                              // WRAM starts as $FF: clear $01 and $11
            0xA2, 0x00, 0x9A, 0xBA, 0xD0, 0x02, 0xE6, 0x11,               // S = $0100; TSX; INC $11 if Z
            0xA9, 0x5A, 0x9D, 0x10, 0x00,                                   // $5A to $0010,X
            0xA2, 0xFF, 0x9A, 0xA9, 0x80, 0x8D, 0x00, 0x42,                 // S = $01FF, NMI on
            0xBA, 0x86, 0x00, 0x80, 0xFB);                                  // S's low byte to $00 until the end
        rom.Org(0x8100).Emit(0xE6, 0x01, 0xAD, 0x10, 0x42, 0x40);           // NMI counts in $01; RTI
        rom.Vectors(0x8000, 0x8100);
        Scene scene = Harness.LoadRom(rom.Save(Harness.NewTempDir(), "emu.sfc"), 5);

        byte[] ram = scene.memory.GetRam();
        Assert.Equal(new byte[] { 1, 0x5A }, new[] { ram[0x11], ram[0x10] });
        Assert.True(ram[1] >= 3);
        Assert.Equal(0xFF, ram[0]);
    }
}
