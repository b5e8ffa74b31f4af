/*
 * Lists the project's captured audio sources as AudioModLine rows and drives playback through
 * uiInterface. PlayAudio and StopAudio keep the rows' stop state in step with what is playing.
 * PlayWaveAudio starts a source's BRR playback and sets a replacement waveform that
 * OnAudioFilterRead mixes in on the audio thread. Without a replacement the filter passes through
 * whatever uiInterface.PopulateAudio writes. With one, it scales that output by brrVol or silences
 * it, then adds the replacement samples, read at an offset that advances by pitch and sample rate.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Collections;
using TMPro;

public class ModAudioManager : MonoBehaviour
{
    public AudioModLine modLine;
    public TextMeshProUGUI capture, play;
    public AudioReplaceOverlay replaceOverlay;

    List<AudioModLine> modLines = new List<AudioModLine>();

    void OnEnable()
    {
        capture.text = MainMenuManager.Instance.uiInterface.IsInAudioCaptureMode() ? "Stop Capture" : "Capture";
        modLine.gameObject.SetActive(false);
        RefreshAll();
    }

    /// <summary>
    /// Destroys every row and clones the hidden template once per source in the project's
    /// dictionary.
    /// </summary>
    private void RefreshAll()
    {
        foreach (AudioModLine line in modLines)
            Destroy(line.gameObject);

        modLines.Clear();

        ModProjectData modProject = MainMenuManager.Instance.modProject;
        if (modProject != null && modProject.audioSources != null)
        {
            foreach (KeyValuePair<uint2, AudioSourceData> pair in modProject.audioSources)
            {
                AudioModLine newLine = Instantiate(modLine, modLine.transform.parent);
                newLine.Init(pair.Key, pair.Value, this);
                newLine.gameObject.SetActive(true);

                modLines.Add(newLine);
            }
        }
    }

    void OnDisable()
    {
        // Skipped when no MainMenuManager instance exists.
        if (MainMenuManager.Instance != null)
            MainMenuManager.Instance.uiInterface.StopAudio();
    }

    public void PopulateUsed()
    {
    }

    public void PopulateAll()
    {
    }

    public void Capture()
    {
        if (MainMenuManager.Instance.uiInterface.IsInAudioCaptureMode())
        {
            MainMenuManager.Instance.uiInterface.EndAudioCapture();
            capture.text = "Capture";
        }
        else
        {
            MainMenuManager.Instance.uiInterface.StartAudioCapture();
            capture.text = "Stop Capture";
        }
    }

    public void Clear()
    {
        // Play counts are reset to zero, then the rows are rebuilt from the reset data.
        foreach (var pair in MainMenuManager.Instance.modProject.audioSources)
            pair.Value.numPlayed = 0;

        RefreshAll();
    }

    public void Play()
    {
    }

    public void PlayAudio(AudioSourceData data, float pitchAdj)
    {
        foreach (AudioModLine line in modLines)
        {
            // Every row except the one playing this source goes to its stop state.
            if (line.GetAudioSourceData() != data)
                line.SetStopState();
        }

        // Clearing the replacement sends the filter back to plain pass-through.
        _audioReplacePlayback = null;
        // 1.059462 is about 2^(1/12), one equal-tempered semitone, so pitchAdj 12 gives about 2.0
        // and -12 about 0.5.
        float pitch = Mathf.Pow(1.059462f, pitchAdj);
        MainMenuManager.Instance.uiInterface.PlayAudio(data, pitch);
    }

    public void StopAudio()
    {
        foreach (AudioModLine line in modLines)
            line.SetStopState();

        _audioReplacePlayback = null;
        MainMenuManager.Instance.uiInterface.StopAudio();
    }

    /// <summary>
    /// Shared between the main thread, which sets them, and the audio thread, which reads them in
    /// OnAudioFilterRead.
    /// </summary>
    private ModData.AudioReplace _audioReplacePlayback;
    private float _audioReplaceOfs;
    private float _audioBRRPitchAdjust;
    private float _audioPitchAdjust;

    public void PlayWaveAudio(ModData.AudioReplace repData, AudioSourceData data, float brrPitchAdj, float pitch = 1f)
    {
        // Semitone adjustment converted to a ratio, then multiplied by the extra pitch factor.
        float brrPitch = Mathf.Pow(1.059462f, brrPitchAdj) * pitch;
        MainMenuManager.Instance.uiInterface.StopAudio();
        MainMenuManager.Instance.uiInterface.PlayAudio(data, brrPitch);

        _audioReplacePlayback = repData;
        // Each new playback starts reading the replacement from frame 0.
        _audioReplaceOfs = 0;

        _audioBRRPitchAdjust = brrPitchAdj;
        _audioPitchAdjust = pitch;
    }

    public void StopWaveAudio()
    {
        _audioReplacePlayback = null;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        // Read once: the main thread may stop or change playback while this runs.
        ModData.AudioReplace audioReplacePlayback = _audioReplacePlayback;
        if (audioReplacePlayback != null && audioReplacePlayback.audioData != null)
        {
            if (audioReplacePlayback.brrVol > 0)
            {
                MainMenuManager.Instance.uiInterface.PopulateAudio(data, channels);
                for (int i = 0; i < data.Length; i++)
                    data[i] = data[i] * audioReplacePlayback.brrVol;
            }
            else
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = 0f;
            }

            //Replace waveform before adding it to the same mix as BRR
            for (int i = 0; i < data.Length; i += channels)
            {
                // The integer frame to read; the fractional part is dropped and no interpolation
                // is done.
                int pos = (int)_audioReplaceOfs;

                // Nonzero isStereo means audioData holds interleaved left and right samples, so
                // the frame count is Length/2.
                if (audioReplacePlayback.isStereo != 0)
                {
                    if (pos < audioReplacePlayback.audioData.Length / 2)
                    {
                        // Samples are scaled from the ±32768 range, then by volAdj and by half.
                        data[i] += audioReplacePlayback.audioData[(pos * 2)] * audioReplacePlayback.volAdj * 0.5f / 32768f;
                        data[i + 1] += audioReplacePlayback.audioData[(pos * 2) + 1] * audioReplacePlayback.volAdj * 0.5f / 32768f;
                        // The replacement's pitch is taken relative to the BRR adjustment:
                        // pitchAdj 3 against BRR 0 gives about 1.19 times the rate.
                        float pitch = Mathf.Pow(1.059462f, audioReplacePlayback.pitchAdj - _audioBRRPitchAdjust) * _audioPitchAdjust;
                        // The step is relative to a 48 kHz output, e.g. a 24 kHz source at
                        // pitch 1 advances 0.5 frames per output frame, mono or stereo.
                        _audioReplaceOfs += pitch * (float)audioReplacePlayback.sampleRate / 48000f;
                    }

                    // Past the end with a loop point, the offset jumps back by the loop length:
                    // 1000 frames with loopPoint 200 turn 1000.4 into 200.4. With a negative loop
                    // point the offset stays past the end, so nothing more is added.
                    if ((int)_audioReplaceOfs >= audioReplacePlayback.audioData.Length / 2 && audioReplacePlayback.loopPoint >= 0)
                        _audioReplaceOfs -= (audioReplacePlayback.audioData.Length / 2 - audioReplacePlayback.loopPoint);
                }
                else
                {
                    if (pos < audioReplacePlayback.audioData.Length)
                    {
                        data[i] += audioReplacePlayback.audioData[pos] * audioReplacePlayback.volAdj * 0.5f / 32768f;
                        data[i + 1] += audioReplacePlayback.audioData[pos] * audioReplacePlayback.volAdj * 0.5f / 32768f;
                        float pitch = Mathf.Pow(1.059462f, audioReplacePlayback.pitchAdj - _audioBRRPitchAdjust) * _audioPitchAdjust;
                        _audioReplaceOfs += pitch * (float)audioReplacePlayback.sampleRate / 48000f;
                    }

                    if ((int)_audioReplaceOfs >= audioReplacePlayback.audioData.Length && audioReplacePlayback.loopPoint >= 0)
                        _audioReplaceOfs -= (audioReplacePlayback.audioData.Length - audioReplacePlayback.loopPoint);
                }

            }
        }
        else
        {
            // No replacement is set, so the filter's output is just what PopulateAudio writes.
            MainMenuManager.Instance.uiInterface.PopulateAudio(data, channels);
        }
    }
}
