using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds small ROM images in code: a header at $FFC0 of bank 0 (LoROM) or at $FFC0 (HiROM),
/// the vectors, and hand-written code placed at CPU addresses.
/// </summary>
public class RomBuilder
{
    public readonly byte[] data;
    readonly bool hiRom;
    int pc;

    public RomBuilder(bool hiRom = false, int size = 0x20000, string title = "TEST ROM", byte chipset = 0x00, byte ramSizeLog = 0)
    {
        this.hiRom = hiRom;
        data = new byte[size];
        int hdr = HeaderOffset;
        for (int i = 0; i < 21; i++)
        {
            data[hdr + i] = (byte)(i < title.Length ? title[i] : ' ');
        }
        data[hdr + 0x15] = (byte)(hiRom ? 0x21 : 0x20);
        data[hdr + 0x16] = chipset;
        data[hdr + 0x17] = (byte)Math.Log2(size / 1024);
        data[hdr + 0x18] = ramSizeLog;
        data[hdr + 0x19] = 1;
        Org(0x8000);
        Vectors(0x8000, 0x8000);
    }

    public int HeaderOffset => hiRom ? 0xFFC0 : 0x7FC0;

    /// <summary>File offset of a CPU address in bank $00 ($8000-$FFFF) or, for HiROM, $C0-$FF.</summary>
    public int Offset(int cpuAddr)
    {
        int bank = (cpuAddr >> 16) & 0x7F;
        return hiRom ? (((bank & 0x3F) << 16) | (cpuAddr & 0xFFFF)) : ((bank << 15) | (cpuAddr & 0x7FFF));
    }

    public RomBuilder Vectors(int reset, int nmi, int irq = 0x8000)
    {
        Word(Offset(0xFFFC), reset);
        Word(Offset(0xFFEA), nmi);
        Word(Offset(0xFFEE), irq);
        Word(Offset(0xFFFE), irq);
        return this;
    }

    public RomBuilder Org(int cpuAddr)
    {
        pc = Offset(cpuAddr);
        return this;
    }

    /// <summary>Places bytes at the current position and moves on.</summary>
    public RomBuilder Emit(params byte[] bytes)
    {
        Array.Copy(bytes, 0, data, pc, bytes.Length);
        pc += bytes.Length;
        return this;
    }

    public RomBuilder Put(int offset, byte[] bytes)
    {
        Array.Copy(bytes, 0, data, offset, bytes.Length);
        return this;
    }

    void Word(int offset, int value)
    {
        data[offset] = (byte)value;
        data[offset + 1] = (byte)(value >> 8);
    }

    /// <summary>Sets the checksum and its complement and returns the image.</summary>
    public byte[] Build()
    {
        int hdr = HeaderOffset;
        Word(hdr + 0x1C, 0xFFFF);
        Word(hdr + 0x1E, 0);
        int sum = 0;
        foreach (byte b in data)
        {
            sum += b;
        }
        Word(hdr + 0x1C, sum ^ 0xFFFF);
        Word(hdr + 0x1E, sum);
        return data;
    }

    public string Save(string dir, string name, bool copierHeader = false)
    {
        byte[] image = Build();
        if (copierHeader)
        {
            byte[] withHeader = new byte[image.Length + 0x200];
            Array.Copy(image, 0, withHeader, 0x200, image.Length);
            image = withHeader;
        }
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, image);
        return path;
    }
}

/// <summary>
/// A fresh scene for each test, as the player builds it, with its own data folder.
/// </summary>
public static class Harness
{
    public static string NewTempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "snes-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Builds the scene; dataDir keeps settings between two builds when given.</summary>
    public static Scene NewScene(string dataDir = null)
    {
        EngineLoop.Reset();
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", dataDir ?? NewTempDir());
        return Scene.Build();
    }

    /// <summary>Presses the key for one frame and lets it go for one, the given number of times.</summary>
    public static void Press(Key key, int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            Keyboard.current[key].SetPressed(true);
            EngineLoop.RunFrames(1);
            Keyboard.current[key].SetPressed(false);
            EngineLoop.RunFrames(1);
        }
    }

    /// <summary>A mouse click on the component's object, as the event system sends it.</summary>
    public static void Click(Component c)
    {
        ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
    }

    /// <summary>Types into a text field: it takes the focus, gets the text and loses the focus.</summary>
    public static void Type(Component field, string text)
    {
        ExecuteEvents.Execute(field.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.selectHandler);
        field.GetComponent<TMPro.TMP_InputField>().text = text;
        ExecuteEvents.Execute(field.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.deselectHandler);
    }

    /// <summary>Clicks the menu bar button whose dropdown holds the row of that type, then the row, and runs a frame.</summary>
    public static void ClickMenu(Scene scene, MainMenuMenuEntry.EntryType type)
    {
        MainMenuMenuEntry row = Array.Find(scene.menu.menuBase.GetComponentsInChildren<MainMenuMenuEntry>(true), e => e.entryType == type);
        Click(scene.menu.menuButtons.Find(b => b.menuDropdownObject == row.menuMenu.gameObject));
        EngineLoop.RunFrames(15);   // rows ignore Enter for 0.2 s after they show
        Click(row);
        EngineLoop.RunFrames(1);    // what the row opened starts
    }

    /// <summary>Loads the ROM through the menu, as a pick in the file browser does, and runs frames.</summary>
    public static Scene LoadRom(string romPath, int frames = 1, string dataDir = null)
    {
        Scene scene = NewScene(dataDir);
        scene.menu.LoadGame(romPath, false);
        EngineLoop.RunFrames(frames);
        return scene;
    }
}
