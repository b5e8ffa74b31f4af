/*
 * Shows and edits the list of audio replacements that the mod data keeps for one sample, keyed by
 * a hash. InitAudioReplace must run first. It binds the mod-side list and the sample's source-side
 * list, which are kept index-aligned. It also fills the hex readouts and draws a waveform texture.
 * RefreshList rebuilds one UI entry per index, and NewEntry and DelEntry add or remove the same
 * index in both lists. Playback toggles the whole-sample preview and stops every entry's own wave
 * audio, while PlayNote turns a key object's name into a note number.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.IO;
using System;
using UnityEngine.UI;
using Unity.Mathematics;

public class AudioReplaceOverlay : MonoBehaviour
{
    /// <summary>
    /// UI entries built by RefreshList; each is a clone of replaceEntry.
    /// </summary>
    List<AudioReplaceEntry> entries = new List<AudioReplaceEntry>();

    //texts
    public TextMeshProUGUI sampleName;
    public TextMeshProUGUI pitchText;
    public TextMeshProUGUI pcText;
    public TextMeshProUGUI spText;
    public TextMeshProUGUI noteOutputText;

    /// <summary>
    /// Hidden template that RefreshList clones; it stays inactive after InitAudioReplace.
    /// </summary>
    public AudioReplaceEntry replaceEntry;

    public ScrollViewControls scrollViewControls;

    public ModAudioManager modAudioManager;

    public RawImage waveImage;

    public GameObject playImage;
    public GameObject stopImage;

    /// <summary>
    /// Bound by InitAudioReplace; every other method that touches it needs that call first.
    /// </summary>
    ModData.AudioReplaceData replaceData;
    AudioSourceData replaceSrc;

    /// <summary>
    /// Drives which of playImage and stopImage is shown, and whether PlayAudio starts or stops.
    /// </summary>
    bool isPlaying;

    void OnEnable()
    {
        // Registers this overlay while it is open; OnDisable removes it again.
        MainMenuManager.Instance.overlays.Add(gameObject);
        isPlaying = false;
        playImage.SetActive(!isPlaying);
        stopImage.SetActive(isPlaying);
    }

    /// <summary>
    /// Creates the mod entry for hash if it is absent, so a new sample gets an empty list to fill.
    /// </summary>
    public void InitAudioReplace(uint2 hash, AudioSourceData dataSrc)
    {
        if (!MainMenuManager.Instance.modData.audioReplaceData.ContainsKey(hash))
        {
            MainMenuManager.Instance.modData.audioReplaceData.Add(hash, new ModData.AudioReplaceData());
        }

        replaceData = MainMenuManager.Instance.modData.audioReplaceData[hash];
        replaceSrc = dataSrc;

        // When the source list is missing, it is seeded with one item, so the list always shows at
        // least one entry.
        if (replaceData.data == null)
        {
            replaceData.data = new List<ModData.AudioReplace>();
        }
        if (dataSrc.audioReplaceData == null)
        {
            dataSrc.audioReplaceData = new List<AudioReplaceDataSrc>();

            AudioReplaceDataSrc replaceDataSrc = new AudioReplaceDataSrc();
            dataSrc.audioReplaceData.Add(replaceDataSrc);
        }
        // The lists are only ever padded, never trimmed, so they are as long as each other after
        // this.
        while (replaceData.data.Count < dataSrc.audioReplaceData.Count)
        {
            ModData.AudioReplace dataReplace = new ModData.AudioReplace();
            replaceData.data.Add(dataReplace);
            dataReplace.InitDefault();
        }
        while (dataSrc.audioReplaceData.Count < replaceData.data.Count)
        {
            dataSrc.audioReplaceData.Add(new AudioReplaceDataSrc());
        }
        replaceEntry.gameObject.SetActive(false);
        RefreshList();

        //set values

        sampleName.text = dataSrc.audioName;

        string adsr1str = "";
        if (dataSrc.adsr1 != null)
        {
            foreach (int i in dataSrc.adsr1)
            {
                // Each value is shown as two hex digits; for example, 10 becomes "0A".
                adsr1str += i.ToString("X2") + " ";
            }
        }
        // The label is dropped entirely when there are no values, rather than showing an empty
        // prefix.
        pitchText.text = string.IsNullOrEmpty(adsr1str) ? "" : "ADSR1: " + adsr1str;

        string pcStr = "";
        if (dataSrc.spcPCValues != null)
        {
            foreach (int i in dataSrc.spcPCValues)
            {
                // PC and SP values use four hex digits; for example, 300 becomes "012C".
                pcStr += i.ToString("X4") + " ";
            }
        }
        pcText.text = string.IsNullOrEmpty(pcStr) ? "" : "PC: " + pcStr;

        string spStr = "";
        if (dataSrc.spcSPValues != null)
        {
            foreach (int i in dataSrc.spcSPValues)
            {
                spStr += i.ToString("X4") + " ";
            }
        }
        spText.text = string.IsNullOrEmpty(spStr) ? "" : "SP: " + spStr;

        //set wave data
        int[] decodedData = ((ZSNESUIInterface)MainMenuManager.Instance.uiInterface).GetBRRDecodedData(dataSrc.brrData, dataSrc.brrLoopData);
        Debug.Log("Decoded Data: " + decodedData.Length);
        // Black 512x128 canvas, one column per sample, so only the first 512 decoded samples are
        // drawn.
        Color[] colors = new Color[512 * 128];
        Array.Fill(colors, Color.black);

        // Both bounds start at 0, so the plotted range always includes zero even if every sample
        // is positive or negative.
        float minValue = 0;
        float maxValue = 0;
        for (int i = 0; i < decodedData.Length && i < 512; i++)
        {
            minValue = Mathf.Min(minValue, decodedData[i]);
            maxValue = Mathf.Max(maxValue, decodedData[i]);
        }
        Debug.Log("Min Max: " + minValue + " " + maxValue);

        for (int i = 0; i < decodedData.Length && i < 512; i++)
        {
            // The value maps to a row from 0 to 127. With min -100 and max 300, a sample of 100
            // gives 0.5 * 127 = 63. If min equals max, InverseLerp gives 0 and every point lands
            // on row 0.
            int height = (int)(Mathf.InverseLerp(minValue, maxValue, decodedData[i]) * 127);
            colors[i + height * 512] = Color.white;
        }

        Texture2D tex = new Texture2D(512, 128);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels(colors);
        tex.Apply();

        // Each call makes a new texture, so the old one is destroyed to free it.
        Destroy(waveImage.texture);
        waveImage.texture = tex;
    }

    void RefreshList()
    {
        foreach (AudioReplaceEntry a in entries)
        {
            if (a != null)
            {
                GameObject.Destroy(a.gameObject);
            }
        }

        // Clears the scroll view's entries before new ones are added below.
        scrollViewControls.Reset();

        for (int i = 0; i < replaceData.data.Count; i++)
        {
            AudioReplaceEntry newEntry = GameObject.Instantiate(replaceEntry, replaceEntry.transform.parent);
            newEntry.gameObject.SetActive(true);
            // Passes the i-th item of both lists, which relies on their being the same length.
            newEntry.Init(replaceData, replaceSrc.audioReplaceData[i], replaceData.data[i], replaceSrc);
            entries.Add(newEntry);
            ScrollViewControlEntry sce = newEntry.GetComponent<ScrollViewControlEntry>();
            // The index given here matches the position in both lists, which DelEntry reads back
            // as _curEntry.
            sce.Init(i);
            scrollViewControls.entries.Add(sce);
        }
        scrollViewControls.UpdateSelectedEntry();
    }

    public void Export()
    {
        int[] decodedData = ((ZSNESUIInterface)MainMenuManager.Instance.uiInterface).GetBRRDecodedData(replaceSrc.brrData, replaceSrc.brrLoopData);
        float[] audioData = new float[decodedData.Length];
        for (int i = 0; i < decodedData.Length; i++)
        {
            // Scales the integer samples by 1/32768 into the -1 to 1 range the clip expects,
            // clamping anything outside.
            audioData[i] = Mathf.Clamp(decodedData[i] / 32768f, -1f, 1f);
        }
        // Mono clip at 32000 Hz, written as a .wav named after the sample into the load path.
        AudioClip clip = AudioClip.Create("Clip", decodedData.Length, 1, 32000, false);
        clip.SetData(audioData, 0);
        byte[] bytes = WavUtility.FromAudioClip(clip);

        File.WriteAllBytes(MainMenuManager.Instance.mainMenuSettings.loadPath + "/" + replaceSrc.audioName + ".wav", bytes);
    }

    void OnDisable()
    {
        MainMenuManager.Instance.overlays.Remove(gameObject);
        // Closing the overlay also stops any preview that is still playing.
        modAudioManager.StopAudio();
    }

    void Update()
    {
        if (ZInputSystem.Instance.EscapePressed(false))
        {
            MainMenuManager.Instance.ContinueGame();
        }
        ZInputSystem.Instance.AcceptPressedUI();
    }

    public void OnClose()
    {
        gameObject.SetActive(false);
    }

    public void NewEntry()
    {
        AudioReplaceDataSrc replaceDataSrc = new AudioReplaceDataSrc();
        // The source and mod lists get one item each, keeping them index-aligned.
        replaceSrc.audioReplaceData.Add(replaceDataSrc);

        ModData.AudioReplace dataReplace = new ModData.AudioReplace();
        replaceData.data.Add(dataReplace);
        dataReplace.InitDefault();

        RefreshList();
    }

    public void DelEntry()
    {
        int pos = scrollViewControls._curEntry;
        // Removes nothing when the selected index is past the end of the list.
        if (replaceSrc.audioReplaceData.Count > pos)
        {
            replaceSrc.audioReplaceData.RemoveAt(pos);
            replaceData.data.RemoveAt(pos);
            RefreshList();
        }
    }

    public void StopAudio()
    {
        modAudioManager.StopAudio();
        isPlaying = false;
        playImage.SetActive(!isPlaying);
        stopImage.SetActive(isPlaying);
    }

    public void PlayAudio()
    {
        if (isPlaying)
        {
            // Acts as a toggle: a second press stops what the first one started.
            modAudioManager.StopAudio();
        }
        else
        {
            modAudioManager.PlayAudio(replaceSrc, replaceData.brrPitchAdj);
        }
        isPlaying = !isPlaying;
        playImage.SetActive(!isPlaying);
        stopImage.SetActive(isPlaying);
        // Per-entry wave audio is stopped on both start and stop, so it never plays over the
        // preview.
        foreach (AudioReplaceEntry a in entries)
        {
            if (a != null)
            {
                a.StopWaveAudio();
            }
        }
    }

    public void PlayNote(GameObject obj)
    {
        // The note number comes from the key's name after its first four characters, and the
        // octave from its parent's name after three. For example, note 5 in octave 4 gives 5 + 48
        // - 36 = 17.
        string note = obj.name.Substring(4);
        string octave = obj.transform.parent.name.Substring(3);
        int n = int.Parse(note) + int.Parse(octave) * 12;
        n -= 36;

        foreach (AudioReplaceEntry a in entries)
        {
            if (a != null)
            {
                // Only the first entry that accepts the note plays it.
                if (a.PlayAudioNote(n, noteOutputText))
                {
                    return;
                }
            }
        }
    }

}
