using UnityEngine;
using Xunit;

public class CoprocessorTests
{
    [Fact]
    public void Gsu_RunsProgramFromRomPlotsAndCpuReadsResult()
    {
        RomBuilder rom = new RomBuilder(chipset: 0x13);
        // GSU code at $00:8100: plot 8 pixels of color 2 from (8,9) while R3 sums R12 = 8..1.
        rom.Put(0x100, new byte[] { 0xA0, 0x02, 0x4E, 0xA1, 0x08, 0xA2, 0x09, 0xAC, 0x08,  // IBT R0,#2; COLOR; IBT R1/R2/R12
            0x2F, 0x1D,                                                                   // MOVE R13,R15
            0x4C, 0x23, 0x5C, 0x3C, 0x01,                                                 // PLOT; WITH R3; ADD R12; LOOP; NOP
            0x3E, 0xF3, 0x00, 0x01, 0x00, 0x01 });                                        // SM ($0100),R3; STOP; NOP
        rom.Emit(0x78, 0xA9, 0x18, 0x8D, 0x3A, 0x30, 0xA9, 0x01, 0x8D, 0x38, 0x30,       // SCMR: ROM+RAM, 2bpp; SCBR $0400
            0x9C, 0x34, 0x30, 0x9C, 0x1E, 0x30, 0xA9, 0x81, 0x8D, 0x1F, 0x30,             // PBR 0, R15 = $8100 starts it
            0xAD, 0x30, 0x30, 0x29, 0x20, 0xD0, 0xF9,                                     // wait until GO clears
            0xAD, 0x00, 0x61, 0x85, 0x00, 0xAD, 0x06, 0x30, 0x85, 0x01,                   // RAM $0100, R3 low
            0xAD, 0x13, 0x65, 0x85, 0x02, 0xAD, 0x12, 0x65, 0x85, 0x03, 0x80, 0xFE);     // plane bytes of row 9 in tile 17
        Scene scene = Harness.LoadRom(rom.Save(Harness.NewTempDir(), "gsu.sfc"), 2);

        Assert.IsType<GSU>(scene.memory.activeChip);
        byte[] ram = scene.memory.GetRam();
        Assert.Equal(new byte[] { 36, 36, 0xFF, 0x00 }, new[] { ram[0], ram[1], ram[2], ram[3] });
    }

    [Fact]
    public void Gsu_StartedBeforeTheBusIsGranted_DithersTransparency_MapsRomPast1MB()
    {
        RomBuilder rom = new RomBuilder(chipset: 0x13, size: 0x200000);
        // COLOR $10 with dithering and transparency: (0,0) takes the low nibble 0 and is skipped,
        // (1,0) takes the high nibble 1; RPIX writes the plots out.
        rom.Put(0x100, new byte[] { 0xA0, 0x10, 0x4E, 0xA0, 0x02, 0x3D, 0x4E, 0xA1, 0x00, 0xA2, 0x00,   // COLOR; CMODE #2
            0x4C, 0x4C, 0x3D, 0x4C, 0x00, 0x01 });                                                     // PLOT x2; RPIX; STOP
        rom.Put(0x108000, new byte[] { 0xA5 });
        rom.Emit(0x78, 0x9C, 0x34, 0x30, 0xA9, 0x01, 0x8D, 0x38, 0x30,                                 // PBR 0, SCBR $0400
            0x9C, 0x1E, 0x30, 0xA9, 0x81, 0x8D, 0x1F, 0x30, 0xA9, 0x19, 0x8D, 0x3A, 0x30,             // R15 = $8100, then SCMR: ROM+RAM, 4bpp
            0xAD, 0x30, 0x30, 0x29, 0x20, 0xD0, 0xF9, 0xAD, 0x00, 0x64, 0x85, 0x00, 0x80, 0xFE);     // wait for STOP; plane 0 of row 0
        Scene scene = Harness.LoadRom(rom.Save(Harness.NewTempDir(), "gsu2.sfc"), 2);

        Assert.Equal(0x40, scene.memory.GetRam()[0]);
        GSUMemoryMap gsuMap = new GameObject("GSU bus").AddComponent<GSUMemoryMap>();
        gsuMap.Initialize((GSU)scene.memory.activeChip, scene.memory);
        Assert.Equal(0xA5, gsuMap.ReadMem(0x508000));
    }

    [Fact]
    public void Dsp1_MissingProgramRomShowsDialogAndGameRuns()
    {
        RomBuilder rom = new RomBuilder(chipset: 0x03);
        rom.Emit(0x78, 0xAF, 0x00, 0xC0, 0x30, 0x85, 0x00, 0xA9, 0x5A, 0x85, 0x01, 0x80, 0xFE);   // SR ($30:C000) to $00, $5A to $01
        Scene scene = Harness.LoadRom(rom.Save(Harness.NewTempDir(), "dsp.sfc"), 2);

        Assert.IsType<DSP1>(scene.memory.activeChip);
        Assert.True(scene.menu.basicDialog.gameObject.activeSelf);
        Assert.Equal("Need DSP ROM", scene.menu.basicDialog.title.text);
        Assert.Equal(0x5A, scene.memory.GetRam()[1]);
    }
}
