/*
 * Tests for the tile editor and the enhancement editor, all driven by one generated test ROM that
 * puts a known tile twice on BG1. TileRom builds and saves that ROM. OpenTiles loads it and opens
 * the tiles panel, and Paint and the pixel readers act on the edit view. Most tests click through
 * the mod UI and inspect the mod data, the preview tiles or the composed frame. The persistence
 * tests save a project into a temp directory, then reload the same ROM from that directory to
 * check what survived.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

public class TileEditTests
{
    /// <summary>
    /// Mode 0, BG1: tile 1 at map cell (2,2) with palette 0, its top row colour 3 (blue), below it the
    /// leftmost pixel colour 2 (green) and the rest colour 1 (red); the same tile at (3,2) with
    /// palette 1, colour 1 white. VRAM and CGRAM are filled by DMA from $9000 and $A000.
    /// </summary>
    static string TileRom(string dir)
    {
        RomBuilder rom = new RomBuilder();
        rom.Emit(0x78, 0x18, 0xFB, 0xC2, 0x10, 0xE2, 0x20, 0xA9, 0x80, 0x8D, 0x00, 0x21,     // native, X 16-bit, blank
            0x9C, 0x05, 0x21, 0xA9, 0x04, 0x8D, 0x07, 0x21, 0x9C, 0x0B, 0x21,                     // mode 0, map $0400, chr 0
            0xA9, 0x80, 0x8D, 0x15, 0x21, 0xA2, 0x00, 0x00, 0x8E, 0x16, 0x21,                     // VRAM address 0
            0xA9, 0x01, 0x8D, 0x00, 0x43, 0xA9, 0x18, 0x8D, 0x01, 0x43, 0xA2, 0x00, 0x90, 0x8E, 0x02, 0x43,
            0x9C, 0x04, 0x43, 0xA2, 0x00, 0x10, 0x8E, 0x05, 0x43, 0xA9, 0x01, 0x8D, 0x0B, 0x42,   // DMA $1000 bytes
            0x9C, 0x21, 0x21, 0x9C, 0x00, 0x43, 0xA9, 0x22, 0x8D, 0x01, 0x43, 0xA2, 0x00, 0xA0, 0x8E, 0x02, 0x43,
            0xA2, 0x10, 0x00, 0x8E, 0x05, 0x43, 0xA9, 0x01, 0x8D, 0x0B, 0x42,                     // DMA 16 bytes to CGRAM
            0xA9, 0x01, 0x8D, 0x2C, 0x21, 0xA9, 0x0F, 0x8D, 0x00, 0x21, 0x80, 0xFE);              // BG1 on, screen on
        // One 8×8 tile at 2 bits per pixel takes 16 bytes. Row y is the byte pair 2y (low
        // bitplane) and 2y+1 (high bitplane).
        byte[] tile = new byte[16];
        // Both planes are set across row 0, so all eight pixels there read index 3.
        tile[0] = tile[1] = 0xFF;
        for (int y = 1; y < 8; y++)
        {
            // The low plane is 0x7F and the high plane is 0x80, so bit 7 (the leftmost pixel) gets
            // index 2 and the other seven pixels get index 1.
            tile[y * 2] = 0x7F;
            tile[y * 2 + 1] = 0x80;
        }
        // Tile 1 starts 16 bytes into the VRAM data, so the tile is written to $9010. Tile 0 is
        // left untouched.
        rom.Put(rom.Offset(0x9010), tile);
        // Map entries are 2 bytes each, 32 to a row, so cell (2,2) is entry 66. The two words are
        // 0x0001 (tile 1, palette 0) and 0x0401 (tile 1, palette bits 10–12 = 1), for cells (2,2)
        // and (3,2).
        rom.Put(rom.Offset(0x9800 + (2 * 32 + 2) * 2), new byte[] { 0x01, 0x00, 0x01, 0x04 });
        // In mode 0 each BG palette holds four 2-byte colours, so palette 1 starts at byte 8 and
        // its colour 1 sits at byte 10.
        rom.Put(rom.Offset(0xA000), new byte[] { 0x00, 0x00, 0x1F, 0x00, 0xE0, 0x03, 0x00, 0x7C, 0x00, 0x00, 0xFF, 0x7F });
        return rom.Save(dir, "tiles.sfc");
    }

    /// <summary>
    /// Loads the tile ROM, opens (or starts) the project, opens the tiles panel and shows BG1 in the
    /// preview.
    /// </summary>
    static Scene OpenTiles(string dir, string project, int layer = 0)
    {
        Scene scene = Harness.LoadRom(TileRom(dir), 3, dir);
        ModUIManager mod = scene.modUIManager;
        mod.gameObject.SetActive(true);
        mod.projectName.text = project;
        // Setting text does not raise onSubmit, so the test invokes it directly to open or create
        // the project.
        mod.projectName.onSubmit.Invoke(project);
        Harness.Click(mod.mainButtons[1]);
        scene.previewWidget.SetLayer(layer);
        return scene;
    }

    /// <summary>
    /// Paints with the colour of swatch col at x of the edit view; y 1.1 and x 3.2 left of a tile's
    /// centre hit HD texel x 26 (counted from the right), y 12 of an unflipped tile: a red pixel.
    /// </summary>
    static void Paint(Scene scene, Color col, float x)
    {
        // Only active swatches are searched. If no active swatch has this colour, Find returns
        // null and the click gets nothing to select.
        Harness.Click(scene.tileEditor.colorWidgets.Find(w => w.gameObject.activeSelf && w.colorImage.color == col));
        scene.tileEditor.OnLeftMouseDown(new Vector3(x, 1.1f, 0));
        scene.tileEditor.OnLeftMouseUp(new Vector3(x, 1.1f, 0));
    }

    /// <summary>
    /// Reads the single texel that Paint targets from the edit view.
    /// </summary>
    static Color32 EditTexel(Scene scene)
    {
        // Pixels are row-major in a 32-wide array, so texel (26, 12) is at index 26 + 12 × 32 =
        // 410.
        return EditPixels(scene)[26 + 12 * 32];
    }

    /// <summary>
    /// Copies the edit view's 32×32 render texture back to the CPU.
    /// </summary>
    static Color32[] EditPixels(Scene scene)
    {
        // ReadPixels copies from whichever RenderTexture is active, so the edit view's texture is
        // made active first.
        RenderTexture.active = (RenderTexture)scene.tileEditor.GetComponentInChildren<PreviewCameraTile>().ren.material.mainTexture;
        Texture2D pixels = new Texture2D(32, 32);
        pixels.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
        return pixels.GetPixels32();
    }

    [Fact]
    public void PaintedTile_IsAppliedSavedReloadedAndDrawnAtFourTimesTheSize()
    {
        string dir = Harness.NewTempDir();
        Scene scene = OpenTiles(dir, "hd");
        PreviewCameraTile tile = scene.tilePreviewCamera.tiles[0];
        // Passing the same tile as both bounds puts only that tile in the edit view.
        scene.tileEditor.SetEditBounds(tile.transform.position, tile.transform.position, true);
        Paint(scene, new Color(0, 0, 1), -3.2f);
        // The CRC is taken from the tile's data and later serves as the key into the mod data
        // after the reload.
        uint crc = tile.tileData.crcValue;
        Harness.Click(scene.tileApply);
        Assert.True(scene.modUIManager.saveProject.activeSelf);
        Harness.Click(scene.modUIManager.saveProject.GetComponent<MainMenuEntry>());

        // Loading the ROM again gives a fresh scene, so anything found afterwards must come from
        // the saved project.
        scene = Harness.LoadRom(TileRom(dir), 1, dir);
        scene.modUIManager.gameObject.SetActive(true);
        scene.modUIManager.LoadProject("hd");
        Assert.Equal(0, scene.menu.modData.tileUVModData[crc].ofsData[26 + 12 * 32]);    // texel 0, blue
        Assert.True(scene.menu.modProject.tileEditSourceData.ContainsKey(crc));

        EngineLoop.RunFrames(2);
        Texture2D pic = scene.renderer.GetFinalComposedTexture();
        // The frame is four times the 256×224 screen.
        Assert.Equal((1024, 896), (pic.width, pic.height));
        // GetPixel counts rows from the bottom, so y is flipped to count from the top.
        Color32 At(int x, int y) => pic.GetPixel(x, pic.height - 1 - y);
        Assert.Equal(new Color32(0, 0, 255, 255), At(69, 72));                  // tile at column 16, row 15
        Assert.Equal(new Color32(255, 0, 0, 255), At(68, 72));
        Assert.Equal(new Color32(0, 255, 0, 255), At(64, 72));
        Assert.Equal(new Color32(0, 0, 255, 255), At(70, 60));
    }


    [Fact]
    public void Painting_KeepsToTheTilesPalettesUndoesByStrokeAndRevertRemovesTheTile()
    {
        Scene scene = OpenTiles(Harness.NewTempDir(), "rules");
        PreviewCameraTile left = scene.tilePreviewCamera.tiles[0], right = scene.tilePreviewCamera.tiles[1];
        // The two tiles' centres land at x -5 and 5, so Paint's offset of -3.2 becomes -8.2 for
        // the left tile and 1.8 for the right one.
        scene.tileEditor.SetEditBounds(left.transform.position, right.transform.position, true);   // edit view x -5 and 5
        Color white = new Color(1, 1, 1);
        Paint(scene, white, -8.2f);                               // not in palette 0: refused
        Assert.Equal(new Color32(255, 0, 0, 255), EditTexel(scene));
        Paint(scene, white, 1.8f);                                // the palette 1 copy takes it
        Assert.Equal(new Color32(255, 255, 255, 255), EditTexel(scene));
        // This stroke is the one undone next.
        Paint(scene, new Color(0, 0, 1), 1.8f);
        Harness.Click(scene.tileUndo);
        // Undo restores only the last stroke, so the earlier white stroke stays.
        Assert.Equal(new Color32(255, 255, 255, 255), EditTexel(scene));

        Harness.Click(scene.tileApply);
        // Both copies use tile 1, and the applied edit is stored under the left copy's CRC.
        Assert.True(scene.menu.modData.tileUVModData.ContainsKey(left.tileData.crcValue));
        Harness.Click(scene.tileRevert);
        Assert.False(scene.menu.modData.tileUVModData.ContainsKey(left.tileData.crcValue));
        // After revert, the edit view shows the unedited red texel again.
        Assert.Equal(new Color32(255, 0, 0, 255), EditTexel(scene));
    }

    [Fact]
    public void EditView_AReleaseWhosePointIsNotFoundStillEndsTheStroke()
    {
        Scene scene = OpenTiles(Harness.NewTempDir(), "release");
        PreviewCameraTile tile = scene.tilePreviewCamera.tiles[0];
        scene.tileEditor.SetEditBounds(tile.transform.position, tile.transform.position, true);
        Harness.Click(scene.tileEditor.colorWidgets.Find(w => w.gameObject.activeSelf && w.colorImage.color == new Color(0, 0, 1)));
        Color32[] before = EditPixels(scene);
        TileEditMonitor monitor = scene.tileEditMonitor;
        // The pointer sits at the monitor image's centre, which maps to the tile's centre.
        PointerEventData pointer = new PointerEventData(EventSystem.current) { position = monitor.image.rectTransform.position };
        monitor.OnPointerDown(pointer);                           // paints the centre of the tile
        Color32[] painted = EditPixels(scene);
        Assert.NotEqual(before, painted);

        Camera cam = scene.tileEditor.tileEditCam;
        float size = cam.orthographicSize;
        // With a zero orthographic size, the release point cannot be mapped onto the tile.
        cam.orthographicSize = 0;                                 // the view sized down to nothing
        monitor.OnPointerUp(pointer);
        cam.orthographicSize = size;
        pointer.position += new Vector2(20, 0);                   // a red texel right of the centre
        // If the stroke were still open, this move would paint the red texel. Equal pixels show
        // that the release ended it.
        monitor.OnPointerMove(pointer);
        Assert.Equal(painted, EditPixels(scene));
    }

    /// <summary>
    /// A 2×2 tile of hues (r) at full saturation (g) and half lightness (b).
    /// </summary>
    [Fact]
    public void Upscalers_BlendHuesAcrossTheWrapAndCopyEachPixelToA2x2Block()
    {
        Upscalers upscalers = new Upscalers();
        // Each Color carries hue in r, saturation in g and lightness in b.
        Color[] Hues(params float[] h) => Array.ConvertAll(h, v => new Color(v, 1, 0.5f, 1));
        int res = 2;
        // The 2×2 input becomes 4×4, and res is doubled through ref.
        Color[] hsv = upscalers.ProcessEnhanceHSV2x(Hues(0.8f, 0.6f, 0.05f, 0.9f), ref res);
        Assert.Equal(4, res);
        // Index 5 is row 1, column 1 of the 4×4 result.
        Assert.Equal(0.8125, hsv[5].r, 4);       // 0.6 and 0.05 meet at 0.825, then halfway to 0.8
        Assert.Equal(0.95, hsv[9].r, 4);         // 0.9 and 0.8 give 0.85, then halfway to 0.05 over 0

        res = 2;
        Color[] copy = upscalers.CopyColors(Hues(0.1f, 0.2f, 0.3f, 0.4f), ref res);
        Assert.Equal(4, res);
        // Row-major copy: input pixel (0,0) fills indices 0, 1, 4 and 5, and pixel (1,0) fills 2,
        // 3, 6 and 7.
        Assert.Equal(Hues(0.1f, 0.1f, 0.2f, 0.2f, 0.1f, 0.1f, 0.2f, 0.2f, 0.3f, 0.3f, 0.4f, 0.4f, 0.3f, 0.3f, 0.4f, 0.4f), copy);
    }

    [Fact]
    public void SpriteAccumulator_CollectsWhileThePreviewRuns()
    {
        // The preview is opened on layer 4, the layer used here for the sprite accumulator test.
        Scene scene = OpenTiles(Harness.NewTempDir(), "sprites", 4);
        scene.previewWidget.objectAccToggle.isOn = true;          // OAM is all zero: sprites of tile 0
        scene.previewWidget.SetObjectAccumulator();
        // Nothing is collected until frames run.
        Assert.Empty(scene.tilePreviewCamera.tiles);
        EngineLoop.RunFrames(2);
        scene.previewWidget.RefreshTiles();
        // Every sprite uses tile 0, so the accumulated sprites give a single tile.
        Assert.Single(scene.tilePreviewCamera.tiles);
    }

    [Fact]
    public void Mode7Tile_ColourIndicesLieOnTheirPixels()
    {
        // Read as Mode 7 (pixels in the odd bytes), the ROM's VRAM colours only row 1 of tile 0.
        Scene scene = OpenTiles(Harness.NewTempDir(), "mode7", 5);
        // Layer 5 reads VRAM as Mode 7, where each odd byte is one pixel's colour index.
        EmuUIInterface.TileData tile = scene.tilePreviewCamera.tiles[0].tileData;
        for (int i = 0; i < 64; i++)
        {
            // The tile was written at byte 0x10, so its odd bytes 0x11–0x1F are Mode 7 pixels
            // 8–15, which is row 1 of tile 0. Every one of those bytes is nonzero, and all other
            // pixels are zero.
            Assert.Equal(i / 8 == 1, tile.colIdx[i] != 0);
        }
    }

    [Fact]
    public void Enhancement_OpensTheModEditor_SceneValueAndMaterialMapSurviveSaveAndReopen()
    {
        string dir = Harness.NewTempDir();
        Scene scene = Harness.LoadRom(TileRom(dir), 3, dir);
        Harness.Press(Key.Escape);
        Harness.ClickMenu(scene, MainMenuMenuEntry.EntryType.Misc_Enhancement);
        ModUIManager mod = scene.modUIManager;
        Assert.True(mod.gameObject.activeSelf);
        mod.projectName.text = "look";
        // As in OpenTiles, submit is invoked directly to create the project.
        mod.projectName.onSubmit.Invoke("look");
        Harness.Click(mod.mainButtons[0]);
        SceneConfig config = mod.SceneConfig.GetComponent<SceneConfig>();
        Harness.Type(config.cpuOverclock, "1.5");
        // One length per widescreen widget, in widget order. They are checked unchanged after the
        // reopen.
        string[] lengths = { "2", "2", "7", "0" };
        for (int i = 0; i < 4; i++)
        {
            Harness.Type(config.wideScreenWidgets[i].inputField, lengths[i]);
        }
        Harness.Click(mod.mainButtons[3]);
        MaterialEditor materials = mod.EditMaterialsBase.GetComponent<MaterialEditor>();
        Harness.Click(mod.EditMaterialsBase.transform.Find("ZPositions"));
        Assert.True(materials.zPositionOverlay.gameObject.activeSelf);
        Harness.Click(materials.zPositionOverlay.transform.Find("Close"));
        Assert.False(materials.zPositionOverlay.gameObject.activeSelf);
        Harness.Click(mod.EditMaterialsBase.transform.Find("AddMaterial"));
        Harness.Click(materials.colorDispTexture);
        // The third texture is picked, which is the one the reopen later expects to be named
        // TextureMap2.
        Harness.Click(materials.pickerOverlay.GetComponentsInChildren<TexturePickerWidget>()[2]);
        Harness.Click(mod.saveProject.GetComponent<MainMenuEntry>());

        scene = Harness.LoadRom(TileRom(dir), 3, dir);
        Harness.Press(Key.Escape);
        Harness.ClickMenu(scene, MainMenuMenuEntry.EntryType.Misc_Enhancement);
        mod = scene.modUIManager;
        // Only the project saved above exists in this directory, so the list has exactly one
        // entry.
        Harness.Click(Assert.Single(mod.projectScrollViewContent.GetComponentsInChildren<ScrollViewEntry>()));
        Harness.Click(mod.mainButtons[0]);
        config = mod.SceneConfig.GetComponent<SceneConfig>();
        Assert.Equal("1.5", config.cpuOverclock.text);
        Assert.Equal(lengths, Array.ConvertAll(config.wideScreenWidgets, w => w.inputField.text));
        // Plus raises the first length from 2 to 3, and the edit scene's list follows the widget.
        Harness.Click(config.wideScreenWidgets[0].transform.Find("Plus"));
        Assert.Equal(new List<int>() { 3, 2, 7, 0 }, mod.GetEditScene().wideScreenLengths);
        Harness.Click(mod.mainButtons[3]);
        materials = mod.EditMaterialsBase.GetComponent<MaterialEditor>();
        Harness.Click(Assert.Single(materials.scrollEntry.transform.parent.GetComponentsInChildren<ScrollViewEntry>()));
        Assert.Equal("TextureMap2", materials.colorDispTexture.texture.name);
        // No errors may have been logged during the whole flow.
        Assert.Empty(EngineLoop.Errors);
    }
}
