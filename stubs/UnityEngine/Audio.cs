// Stands in for Unity's audio (UnityEngine: AudioClip, AudioSource, AudioListener, AudioLowPassFilter,
// AudioSettings): plain. A clip keeps its samples; a source keeps what is set and plays nothing (it reports
// playing from Play until Stop, or until a clip that does not loop has run its length).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public int timeSamples { get; set; }

        /// <summary>
        /// This counts unscaled seconds since Play and ignores pitch. A clip of 44100 samples at
        /// 44100 Hz reads as stopped after one second at any pitch, unlike in Unity.
        /// </summary>
        public bool isPlaying => _playing && (loop || clip == null || Time.unscaledTime - _startedAt < clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() => _playing = false;
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// This is the real time since startup, not the audio system's own clock as in Unity.
        /// </summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
