// Stand-in for the engine's audio: AudioClip (samples kept in memory), AudioSource (play state timed by Time),
// AudioLowPassFilter, and UnityEngine.Audio's AudioMixer (exposed parameters in a dictionary) and AudioMixerGroup.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : UnityEngine.Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        // The stand-in game exposes a parameter by setting it; GetFloat finds only exposed ones.
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
    }

    public class AudioMixerGroup : UnityEngine.Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // Interleaved samples, starting at a sample frame.
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length) return false;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private bool playing;
        private float startedAt;
        private float startOffset;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        // Seconds into the clip; runs on with Time at the pitch's speed while playing.
        public float time
        {
            get
            {
                if (!playing || clip == null || clip.length <= 0f) return startOffset;
                float t = startOffset + (Time.time - startedAt) * Math.Abs(pitch);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set
            {
                startOffset = value;
                startedAt = Time.time;
            }
        }

        // Playing from Play until Stop or Pause, or until a clip that does not loop has run out.
        public bool isPlaying => playing && clip != null && (loop || startOffset + (Time.time - startedAt) * Math.Abs(pitch) < clip.length);

        // Restarts a playing or finished clip; a paused one, or one given a time, goes on from there.
        public void Play()
        {
            if (playing) startOffset = 0f;
            playing = true;
            startedAt = Time.time;
        }

        public void Pause()
        {
            startOffset = time;
            playing = false;
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }

        // A one-shot mixes over whatever is playing and does not change the source's own state.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }
}
