// Stand-in for the Unity engine: AudioClip (holds its samples) and AudioSource (keeps its settings,
// plays nothing; the sound the player hears comes from OnAudioFilterRead through EngineLoop).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        // lengthSamples counts sample frames; the clip holds lengthSamples * channels values.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, buffer, 0, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool SetData(float[] buffer, int offsetSamples)
        {
            Array.Copy(buffer, 0, data, offsetSamples * channels, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;

        public void Play() { }
    }

    // Immediate-mode GUI style: nothing is drawn here.
    public class GUIStyle { }
}
