/*
 * Turns a ROM file, or the first ROM-named entry of a zip archive, into a prepared byte image plus
 * parsed header info for the emulator. Loading goes through StartLoadRom, which strips a leading
 * 0x200-byte block when present, then runs LoadIPSPatch, ProcessMirroring and ProcessRom in that
 * fixed order. Each of those steps reads and replaces the shared _romData field. ProcessRom
 * rebuilds romInfo, and only after that does the non-zip path set MSU1 flags on it. Load failures
 * return the player to the menu with a message, while patch failures only post a message and keep
 * the unpatched image.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MemoryMapMode = RomLoader.MemoryMapMode;

public class RomLoader : MonoBehaviour
{
    /// <summary>
    /// Replaced with a new instance on every ProcessRom call, so anything set on it before then,
    /// such as IsMSU1, is lost.
    /// </summary>
    public RomLoader.RomInfo romInfo { get; set; }

    /// <summary>
    /// Assigned in Start, so it stays null until Unity has run Start on this component.
    /// </summary>
    public static RomLoader Instance;

    /// <summary>
    /// Supplies the MSU1 loader, the game-state UI used for patch messages, and the return-to-menu
    /// call used on load failure.
    /// </summary>
    public MasterExecutor masterExecutor;

    /// <summary>
    /// Holds the image after header stripping, BPS patching and power-of-two mirroring; each of
    /// those steps swaps in a new array rather than editing in place.
    /// </summary>
    private byte[] _romData;


    private void Start()
    {
        Instance = this;
    }

    /// <summary>
    /// Returns true once the image is prepared and its header parsed; any exception lands in the
    /// catch and yields false. The zip branch returns before the MSU1 lookup, so MSU1 data is only
    /// attached to ROMs loaded directly.
    /// </summary>
    public bool StartLoadRom(string fileName)
    {
        string message = "Unable to load ROM " + fileName;

        try
        {
            if (FileHelper.FileExists(fileName))
            {
                if (fileName.ToLower().EndsWith(".zip"))
                {
                    bool bRomFound = false;
                    byte[] bytes = FileHelper.ReadBytesFromFile(fileName);
                    message = "Unable to load ZIP File. Try decompressing the file.";

                    using (var input = new System.IO.MemoryStream(bytes))
                    {
                        using (var arch = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read))
                        {
                            foreach (var entry in arch.Entries)
                            {
                                Debug.Log("FOUND: " + entry.FullName + " in archive.");
                                // Entries are matched by extension, ignoring case, and the break
                                // below means only the first match is used even if the archive
                                // holds several.
                                if (entry.FullName.ToLower().EndsWith(".smc") || entry.FullName.ToLower().EndsWith(".sfc") || entry.FullName.ToLower().EndsWith(".swc") || entry.FullName.ToLower().EndsWith(".ufo"))
                                {
                                    using (var contentStream = entry.Open())
                                    {
                                        System.IO.MemoryStream mem = new System.IO.MemoryStream();

                                        // Copy data to memory stream
                                        contentStream.CopyTo(mem);

                                        // Move stream pointer to start
                                        mem.Position = 0;

                                        // Read data
                                        byte[] data = mem.ToArray();

                                        // A length whose low 16 bits equal 0x200 marks a leading
                                        // 0x200-byte block to drop. For example, 0x100200 bytes
                                        // become a 0x100000-byte image, while 0x100000 bytes are
                                        // kept as they are.
                                        if ((data.Length & 0xFFFF) == 0x200)
                                        {
                                            _romData = new byte[data.Length - 0x200];
                                            int size = data.Length - 0x200;
                                            for (int i = 0; i < size; i++)
                                            {
                                                _romData[i] = data[i + 0x200];
                                            }
                                        }
                                        else
                                        {
                                            _romData = data;
                                        }
                                        Debug.Log("Loaded: " + _romData.Length);
                                        bRomFound = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Throwing here routes an archive without a matching entry into the catch,
                    // which shows the zip-specific message set above.
                    if (!bRomFound)
                        throw new System.IO.InvalidDataException(message);

                    // The patch must run on the unmirrored image because its source CRC and
                    // offsets refer to the file as read. Mirroring must come before ProcessRom,
                    // whose checksum sum runs over the padded image.
                    LoadIPSPatch(fileName);
                    ProcessMirroring();
                    ProcessRom(fileName);
                    MainMenuManager.Instance.uiInterface.GetSaveDataPathForSave(fileName);
                    return true;
                }

                byte[] newdata = FileHelper.ReadBytesFromFile(fileName);
                // Same 0x200-byte strip as the zip branch, done with Array.Copy.
                if ((newdata.Length & 0xFFFF) == 0x200)
                {
                    byte[] hdrRemove = new byte[newdata.Length - 0x200];
                    Array.Copy(newdata, 0x200, hdrRemove, 0, hdrRemove.Length);
                    newdata = hdrRemove;
                }
                _romData = newdata;
                LoadIPSPatch(fileName);
                ProcessMirroring();
                ProcessRom(fileName);

                MainMenuManager.Instance.uiInterface.GetSaveDataPathForSave(fileName);

                // Check for MSU1 data
                string romMSU1Path = System.IO.Path.ChangeExtension(fileName, ".msu");
                // The .msu file must share the ROM's base name. A BML manifest is tried first,
                // then an XML one, then a manifest-less setup, so whenever the .msu file exists
                // IsMSU1 ends up true by one of the three routes.
                if (FileHelper.FileExists(romMSU1Path))
                {
                    string bmlpath = FileHelper.PathGetDirectoryName(fileName) + FileHelper.PathGetSeparator() + "manifest.bml";
                    if (FileHelper.FileExists(bmlpath))
                    {
                        Debug.Log("Found .bml file for MSU1");
                        if (masterExecutor.msu1.LoadBMLFile(bmlpath, romMSU1Path))
                        {
                            romInfo.IsMSU1 = true;
                        }
                        else
                        {
                            Debug.LogError("Failed to load MSU1 data");
                        }
                    }

                    // Check for .xml file
                    string xmlpath = FileHelper.PathGetDirectoryName(fileName) + FileHelper.PathGetSeparator() + "manifest.xml";
                    // Skipped when the BML manifest already loaded, so the XML manifest is only a
                    // second choice.
                    if (!romInfo.IsMSU1)
                    {
                        if (FileHelper.FileExists(xmlpath))
                        {
                            Debug.Log("Found .xml file for MSU1");
                            if (masterExecutor.msu1.LoadXMLFile(xmlpath, romMSU1Path))
                            {
                                romInfo.IsMSU1 = true;
                            }
                            else
                            {
                                Debug.LogError("Failed to load MSU1 xml data");
                            }
                        }
                    }

                    // Reached when neither manifest exists or both failed to load.
                    if (!romInfo.IsMSU1)
                    {
                        Debug.Log("Loading MSU1 without manifest.");
                        masterExecutor.msu1.InitMSU1NoManifest(fileName, romMSU1Path);
                        romInfo.IsMSU1 = true;
                    }
                }

                return true;
            }
            else
            {
                Debug.LogError("Unable to load rom: " + fileName);
                throw new System.IO.FileNotFoundException(message);
            }
        }
        catch (Exception)
        {
            // Any exception, a missing file or a zip without a ROM included, returns to the menu and
            // shows the message for the last stage reached, which is the zip-specific text once a zip
            // has been read.
            masterExecutor.EscapeBackToMenu(true);
            MainMenuManager.Instance.gameStateUI.SetGameUIString(message);
        }



        return false;
    }

    /// <summary>
    /// Reports only that an image has been stored. A load that stored data and then failed in a
    /// later step still leaves this true while StartLoadRom returned false.
    /// </summary>
    public bool Loaded()
    {
        return _romData != null;
    }

    /// <summary>
    /// Hands out the live array rather than a copy, so callers see and share the prepared image.
    /// </summary>
    public byte[] GetRomData()
    {
        return _romData;
    }

    /// <summary>
    /// Looks for a .bps file beside the ROM with the same base name, or at the location given by
    /// the custom BPS path setting, and does nothing if none exists. _romData is replaced only
    /// after every command has run and the 12-byte trailer lines up, so a parse error or exception
    /// keeps the original image.
    /// </summary>
    private void LoadIPSPatch(string fileName)
    {
        try
        {
            string bpsFile = FileHelper.PathGetDirectoryName(fileName) + FileHelper.PathGetSeparator()
                + FileHelper.PathGetFilenameWithoutExtension(fileName) + ".bps";
            bpsFile = CommonTools.ModifyPathWithCustomPath(bpsFile, MainMenuManager.Instance.mainMenuSettings.bpsPath);
            if (FileHelper.FileExists(bpsFile))
            {
                Debug.Log("Found BPS File: " + bpsFile);
                byte[] bpsFileBytes = FileHelper.ReadBytesFromFile(bpsFile);
                int ptr = 0;

                // Files shorter than four bytes throw here and end in the catch below.
                if (bpsFileBytes[0] != 'B' || bpsFileBytes[1] != 'P' || bpsFileBytes[2] != 'S' || bpsFileBytes[3] != '1')
                {
                    Debug.LogError("Invalid BPS Header.");
                    return;
                }

                ptr += 4;

                long inputSize = GetBPSNo(bpsFileBytes, ref ptr);
                long outputSize = GetBPSNo(bpsFileBytes, ref ptr);
                long quoteSize = GetBPSNo(bpsFileBytes, ref ptr);
                // The quote (metadata) length must fit in the remaining bytes, and the output size
                // is capped at kMaxSize before the output buffer is allocated.
                if (quoteSize < 0 || quoteSize > bpsFileBytes.Length - ptr || outputSize < 0 || outputSize > kMaxSize)
                {
                    Debug.LogError("Invalid BPS sizes.");
                    masterExecutor.gameStateUI.SetGameUIString("Unable to parse .bps file for patching.");
                    return;
                }
                ptr += (int)quoteSize;  // skip quote string

                byte[] output = new byte[outputSize];

                long outputOfs = 0;
                long inputBases = 0;
                long targetOfs = 0;

                // Commands are read until only the 12-byte trailer of three CRC32 values could
                // remain.
                while (ptr < bpsFileBytes.Length - 12)
                {
                    long instr = GetBPSNo(bpsFileBytes, ref ptr);

                    // The low two bits pick the action and the rest give a length minus one; for
                    // example, an instr of 9 means command 1 with a count of 3.
                    long command = instr & 3;
                    long count = (instr >> 2) + 1;
                    switch (command)
                    {
                        case 0:  // SRC: read data from input file
                            // Copies input bytes at the same offset the output has reached, so
                            // this command cannot reorder data.
                            while (count-- != 0)
                            {
                                output[outputOfs] = _romData[outputOfs];
                                outputOfs++;
                            }
                            break;

                        case 1:  // TRG: read data from patch
                            while (count-- != 0)
                            {
                                output[outputOfs] = bpsFileBytes[ptr];
                                outputOfs++;
                                ptr++;
                            }
                            break;

                        case 2:  // RST: read data from input file
                            long offs = GetBPSNo(bpsFileBytes, ref ptr);
                            // The low bit is a sign and the rest is the magnitude. An offs of 7
                            // moves inputBases back by 3, and an offs of 6 moves it forward by 3;
                            // the position carries over between commands.
                            inputBases += (((offs & 1) != 0) ? -1 : 1) * (offs >> 1);
                            while (count-- != 0)
                            {
                                output[outputOfs] = _romData[inputBases];
                                outputOfs++;
                                inputBases++;
                            }
                            break;

                        case 3: // READ data from output file
                            long targetDelta = GetBPSNo(bpsFileBytes, ref ptr);
                            // Uses the same sign rule as above, but relative to the output already
                            // produced.
                            targetOfs += ((targetDelta & 1) != 0 ? -1 : 1) * (targetDelta >> 1);
                            while (count-- != 0)
                            {
                                // Reads may reach bytes written earlier in this same loop, so a
                                // targetOfs one behind outputOfs repeats one byte count times.
                                output[outputOfs] = output[targetOfs];
                                outputOfs++;
                                targetOfs++;
                            }
                            break;
                    }
                }

                Crc32 crc = new Crc32();

                // Exactly 12 bytes left means the commands ended cleanly at the trailer; any other
                // remainder is treated as a failed parse.
                if (bpsFileBytes.Length - ptr == 12)
                {
                    // The patch CRC covers every byte except its own four-byte field at the end of
                    // the file.
                    byte[] bytes = new byte[bpsFileBytes.Length - 4];    // bpsFile minus bpsCheck
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = bpsFileBytes[i];
                    }

                    bool bInCheck = VerifyCRC(crc, bpsFileBytes, ptr, _romData, "Source");
                    bool bOutCheck = VerifyCRC(crc, bpsFileBytes, ptr + 4, output, "Target");
                    bool bBPSCheck = VerifyCRC(crc, bpsFileBytes, ptr + 8, bytes, "Patch");

                    // The patched image is kept even when a CRC check fails; the mismatch is only
                    // reported.
                    _romData = output;
                    Debug.Log("BPS Patching Success!");

                    // Only one message is shown: a source mismatch wins over a patch mismatch,
                    // which wins over an output mismatch.
                    if (!bInCheck)
                    {
                        masterExecutor.gameStateUI.SetGameUIString(".bps patching error: ROM file CRC mismatch.");
                    }
                    else if (!bBPSCheck)
                    {
                        masterExecutor.gameStateUI.SetGameUIString(".bps patching error: .bps file CRC mismatch.");
                    }
                    else if (!bOutCheck)
                    {
                        masterExecutor.gameStateUI.SetGameUIString(".bps patching error: Generated file CRC mismatch.");
                    }
                    else
                    {
                        masterExecutor.gameStateUI.SetGameUIString("Applied .bps patch.");
                    }
                }
                else
                {
                    Debug.LogError("BPS Patching Failed!");
                    masterExecutor.gameStateUI.SetGameUIString("Unable to parse .bps file for patching.");
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e.Message);
            masterExecutor.gameStateUI.SetGameUIString("Unable to parse .bps file for patching.");
        }
    }

    /// <summary>
    /// Builds a little-endian 32-bit value from four bytes at ofs and compares it with the CRC32 of
    /// buffer. For example, bytes 78 56 34 12 give 0x12345678; both sides are compared as int so
    /// the top bit matches either way.
    /// </summary>
    private bool VerifyCRC(Crc32 crc32, byte[] bytes, int ofs, byte[] buffer, string name)
    {
        int check = (bytes[ofs] + (bytes[ofs + 1] << 8) + (bytes[ofs + 2] << 16) + (bytes[ofs + 3] << 24));
        uint crc = crc32.ComputeChecksum(buffer);
        if (check == (int)crc)
        {
            Debug.Log(name + " Checksum Passed!");
            return true;
        }
        else
        {
            Debug.Log(name + " Checksum Failed!");
            return false;
        }
    }

    /// <summary>
    /// Decodes a BPS variable-length number and advances ptr past it. Each byte adds its low 7 bits
    /// times the current weight, and a set high bit ends the number. Otherwise the weight grows by
    /// 7 bits and is also added once, so every value has one encoding. Example: bytes 05 81 give 5,
    /// then 5+128=133, then 133+1*128=261. Running out of bytes logs an error and returns the
    /// partial value.
    /// </summary>
    private long GetBPSNo(byte[] bytes, ref int ptr)
    {
        long num = 0;
        long bits = 1;
        for (;;)
        {
            if (ptr >= bytes.Length)
            {
                Debug.LogError("Out of bytes");
                break;
            }
            byte x = bytes[ptr++];

            num += ((x & 0x7F) * bits);
            if ((x & 0x80) != 0) break;
            bits <<= 7;
            num += bits;
        }
        return num;
    }

    /// <summary>
    /// Pads the image to the next power of two. The first half is kept, and the upper half is
    /// filled with repeats of the bytes past that half, each repeat padded with zeros to a power of
    /// two. Example: a 3 MiB image becomes 4 MiB, with bytes 2–3 MiB appearing twice in the upper 2
    /// MiB. Because newMirrorBytes is a power of two no larger than size/2, the repeats fill the
    /// upper half exactly.
    /// </summary>
    private void ProcessMirroring()
    {
        int size = 1;
        int targetSize = _romData.Length;
        while (size < targetSize)
        {
            size *= 2;
        }

        // Images that are already a power of two in length are left untouched.
        if (size == _romData.Length)
            return;

        Debug.Log("Processing Mirroring:" + targetSize);
        byte[] newRomData = new byte[size];

        for (int i = 0; i < size / 2; i++)
        {
            newRomData[i] = _romData[i];
        }

        int mirrorBytes = targetSize - size / 2;
        int newMirrorBytes = 1;
        while (newMirrorBytes < mirrorBytes)
        {
            newMirrorBytes *= 2;
        }

        int j = size / 2;
        while (j < size)
        {
            int start = size / 2;
            Debug.Log("SET: " + j + " " + start);
            for (int i = 0; i < mirrorBytes; i++)
            {
                newRomData[j] = _romData[start];
                j++;
                start++;
            }
            for (int i = mirrorBytes; i < newMirrorBytes; i++)
            {
                newRomData[j] = 0;
                j++;
            }
        }

        _romData = newRomData;
    }

    /// <summary>
    /// Decides whether the header sits at 0xFFC0 rather than 0x7FC0. A pair is consistent when
    /// checksum XOR complement is 0xFFFF. Only the high pair being consistent means HiROM. Only the
    /// low pair being consistent means LoROM. If both or neither are consistent, the 21-byte title
    /// with more letters and digits wins, and a tie counts as LoROM.
    /// </summary>
    public bool IsHiROM(byte[] data)
    {
        // Below 64 KiB the high header offsets would fall outside the array.
        if (data.Length < 0x10000)
            return false;

        int loCheckComp = GetShort(data, 0x7fdc);
        int loCheck = GetShort(data, 0x7fde);
        int hiCheckComp = GetShort(data, 0xffdc);
        int hiCheck = GetShort(data, 0xffde);

        if ((loCheckComp ^ loCheck) != 0xFFFF && (hiCheckComp ^ hiCheck) == 0xFFFF)
        {
            return true;
        }

        if ((loCheckComp ^ loCheck) != 0xFFFF || ((loCheckComp ^ loCheck) == 0xFFFF && (hiCheckComp ^ hiCheck) == 0xFFFF))
        {
            int loTitleChars = 0;
            int hiTitleChars = 0;

            for (int i = 0; i < 21; i++)
            {
                loTitleChars += IsCharacter((char)data[0x7fc0 + i]) ? 1 : 0;
                hiTitleChars += IsCharacter((char)data[0xffc0 + i]) ? 1 : 0;
            }

            return hiTitleChars > loTitleChars;
        }

        return false;
    }

    /// <summary>
    /// Counts only ASCII letters and digits, so spaces and punctuation in a title add nothing to
    /// its score.
    /// </summary>
    private bool IsCharacter(char ch)
    {
        if (ch >= 'A' && ch <= 'Z')
            return true;
        if (ch >= 'a' && ch <= 'z')
            return true;
        return ch >= '0' && ch <= '9';
    }

    /// <summary>
    /// Rebuilds romInfo from the header chosen by IsHiROM. A HiROM image adds 0x8000 to every
    /// offset, so the header is read from 0xFFC0 onward.
    /// </summary>
    private void ProcessRom(string fileName)
    {
        romInfo = new RomInfo();
        romInfo.filename = fileName;

        int ofs = 0;

        if (IsHiROM(_romData))
        {
            ofs = 0x8000;
        }

        string cartridgeName = "";
        for (int i = 0; i < 21; i++)
        {
            // Each byte is widened straight to a char, so the title keeps any trailing spaces or
            // non-ASCII bytes.
            char ch = (char)_romData[ofs + 0x7fc0 + i];
            cartridgeName += ch;
        }
        romInfo.cartridgeTitle = cartridgeName;

        byte mapMode = _romData[ofs + 0x7fd5];

        if ((mapMode & 0x10) != 0) romInfo.isFastRom = true;
        else
        {
            romInfo.isFastRom = false;
        }
        // Only the low nibble picks the map. A value of 1 means HiROM and 5 means ExHiROM, and
        // every other value falls back to LoROM. Bit 0x10 above sets fast ROM on its own.
        switch (mapMode & 0xF)
        {
            default:
                romInfo.memMapMode = MemoryMapMode.LoROM;
                break;

            case 1:
                romInfo.memMapMode = MemoryMapMode.HiROM;
                break;

            case 5:
                romInfo.memMapMode = MemoryMapMode.ExHiROM;
                break;
        }


        var result = GetROMType(_romData, ofs);
        romInfo.romType = result.Item1;
        romInfo.coprocessorType = result.Item2;
        // Stored as a power of two of the header byte; for example, a byte of 0x0A gives 1024.
        romInfo.romSize = 1 << _romData[ofs + 0x7fd7];
        romInfo.ramSize = 1 << _romData[ofs + 0x7fd8];
        // A zero RAM byte yields 1 << 0 = 1, which is turned into 0 so the value reads as no RAM.
        if (romInfo.ramSize == 1)
        {
            romInfo.ramSize = 0;
        }
        romInfo.country = _romData[ofs + 0x7fd9];
        romInfo.devID = _romData[ofs + 0x7fda];
        romInfo.romVer = _romData[ofs + 0x7fdb];
        romInfo.checksumComp = GetShort(ofs + 0x7fdc);
        romInfo.checksum = GetShort(ofs + 0x7fde);
        romInfo.COPVec = GetShort(ofs + 0x7fe4);
        romInfo.BRKVec = GetShort(ofs + 0x7fe6);
        romInfo.NMIVec = GetShort(ofs + 0x7fea);
        romInfo.IRQVec = GetShort(ofs + 0x7fee);
        romInfo.ResetVec = GetShort(ofs + 0x7ffc);

        Debug.Log("TITLE: " + romInfo.cartridgeTitle);
        Debug.Log("FAST ROM: " + romInfo.isFastRom + "  MEM MAP: " + romInfo.memMapMode);
        Debug.Log("ROMTYPE: " + romInfo.romType + "  CoProc: " + romInfo.coprocessorType + "  ROMSize: " + romInfo.romSize + "KB  RAMSize: " + romInfo.ramSize + "KB");
        Debug.Log("Country: " + romInfo.country + "  Developer ID: " + romInfo.devID + "  ROM Version: " + romInfo.romVer);
        Debug.Log("Checksum: " + romInfo.checksum.ToString("x") + " (" + romInfo.checksumComp.ToString("x") + ")");
        Debug.Log("Vectors: COP:" + romInfo.COPVec.ToString("x") + " BRK:" + romInfo.BRKVec.ToString("x")
                    + " NMI:" + romInfo.NMIVec.ToString("x") + " IRQ:" + romInfo.IRQVec.ToString("x")
                    + "  Reset:" + romInfo.ResetVec.ToString("x"));

        // The header checksum must match the low 16 bits of the byte sum and must add up with its
        // complement to 0xFFFF. The outcome is only logged and does not stop the load.
        int newChecksum = 0;
        for (int i = 0; i < _romData.Length; i++)
        {
            newChecksum += _romData[i];
        }

        if ((romInfo.checksum + romInfo.checksumComp == 0xFFFF) && ((newChecksum & 0xFFFF) == romInfo.checksum))
        {
            Debug.Log("Checkum valid!");
        }
        else
        {
            Debug.Log("Invalid Checksum! Calculated Checksum: " + (newChecksum & 0xFFFF).ToString("x"));
        }
    }

    /// <summary>
    /// The low nibble of the chipset byte gives the cartridge kind. Values 3–6 mean a coprocessor
    /// is present, and the high nibble then names it; 0xF0 defers to the byte at 0x7FBF. Example:
    /// chipset 0x35 gives COPROCESSORRAMBATTERY with SA1. A low nibble above 6 gives Invalid, and
    /// high nibbles not listed leave None.
    /// </summary>
    public (ROMType, COProcessorType) GetROMType(byte[] data, int ofs)
    {
        byte chipset = data[ofs + 0x7fd6];
        bool cop = false;

        RomLoader.ROMType romType = ROMType.ROM;
        switch (chipset & 0xf)
        {
            case 0:
                romType = RomLoader.ROMType.ROM;
                break;

            case 1:
                romType = RomLoader.ROMType.RAM;
                break;

            case 2:
                romType = RomLoader.ROMType.RAMBATTERY;
                break;

            case 3:
                romType = RomLoader.ROMType.COPROCESSOR;
                cop = true;
                break;

            case 4:
                romType = RomLoader.ROMType.COPROCESSORRAM;
                cop = true;
                break;

            case 5:
                romType = RomLoader.ROMType.COPROCESSORRAMBATTERY;
                cop = true;
                break;

            case 6:
                romType = RomLoader.ROMType.COPROCESSORBATTERY;
                cop = true;
                break;

            default:
                romType = ROMType.Invalid;
                break;
        }

        RomLoader.COProcessorType coprocessor = COProcessorType.None;
        if (cop)
        {
            switch (chipset & 0xF0)
            {
                case 0x00: coprocessor = COProcessorType.DSP; break;
                case 0x10: coprocessor = COProcessorType.GSU; break;
                case 0x20: coprocessor = COProcessorType.OBC1; break;
                case 0x30: coprocessor = COProcessorType.SA1; break;
                case 0x40: coprocessor = COProcessorType.SDD1; break;
                case 0x50: coprocessor = COProcessorType.SRTC; break;
                case 0xe0: coprocessor = COProcessorType.SGBSV; break;
                case 0xf0:
                    switch (data[ofs + 0x7fbf])
                    {
                        case 0x00: coprocessor = COProcessorType.SPC7110; break;
                        case 0x01: coprocessor = COProcessorType.DSP; break;
                        case 0x02: coprocessor = COProcessorType.ST018; break;
                        case 0x10: coprocessor = COProcessorType.CX4; break;
                        default: coprocessor = COProcessorType.None; break;
                    }
                    break;
            }
        }

        return (romType, coprocessor);
    }

    /// <summary>
    /// Reads a little-endian 16-bit value from _romData; bytes 34 12 give 0x1234.
    /// </summary>
    private ushort GetShort(int addr)
    {
        return ((ushort)((_romData[addr + 1] << 8) + _romData[addr]));
    }

    /// <summary>
    /// Same little-endian read, but from any array, which lets IsHiROM test data before it is
    /// stored.
    /// </summary>
    private ushort GetShort(byte[] data, int addr)
    {
        return ((ushort)((data[addr + 1] << 8) + data[addr]));
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Filled field by field in ProcessRom, except IsMSU1, which StartLoadRom sets afterwards.
    /// </summary>
    public class RomInfo
    {
        public string filename;
        public string cartridgeTitle;
        public bool isFastRom;
        public MemoryMapMode memMapMode;
        public ROMType romType;
        public COProcessorType coprocessorType;
        public int romSize;
        public int ramSize;
        public byte country;
        public byte devID;
        public byte romVer;
        public ushort checksumComp;
        public ushort checksum;
        public ushort COPVec;
        public ushort BRKVec;
        public ushort ABORTVec;
        public ushort NMIVec;
        public ushort IRQVec;
        public ushort ResetVec;
        public bool IsMSU1;
    }


    /// <summary>
    /// Invalid comes first, so it is also the default value of a new ROMType field.
    /// </summary>
    public enum ROMType
    {
        Invalid,
        ROM,
        RAM,
        RAMBATTERY,
        COPROCESSOR,
        COPROCESSORRAM,
        COPROCESSORRAMBATTERY,
        COPROCESSORBATTERY
    };

    public enum COProcessorType
    {
        None,
        DSP,
        GSU,
        OBC1,
        SA1,
        SDD1,
        SRTC,
        SGBSV,
        SPC7110,
        ST01x,
        ST018,
        CX4
    };

    public enum MemoryMapMode
    {
        LoROM,
        HiROM,
        ExHiROM
    };

    /// <summary>
    /// Caps the BPS output allocation at 33,554,432 bytes.
    /// </summary>
    private int kMaxSize = 32 * 1024 * 1024;

}
