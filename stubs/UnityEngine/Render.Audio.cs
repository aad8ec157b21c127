// Stand-in for the Unity engine: AudioClip (PCM samples kept), AudioSource (play state and position follow the frame clock; nothing is heard), AudioListener.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>The samples are always in memory here, so loading succeeds at once.</summary>
        public bool LoadAudioData() => true;

        /// <summary>A clip of lengthSamples frames of channels interleaved samples, all silent until SetData.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples from frame offsetSamples on, wrapping past the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = (int)((long)offsetSamples * channels % this.data.Length);
            if (start < 0) start += this.data.Length;
            for (int i = 0; i < data.Length; i++) this.data[(start + i) % this.data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            int start = (int)((long)offsetSamples * channels % this.data.Length);
            if (start < 0) start += this.data.Length;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % this.data.Length];
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    /// <summary>
    /// The play head is kept in sample frames and moves with the frame clock (Time.unscaledTime) times the
    /// pitch while playing; a clip that is not looping stops at its end and rewinds, as in Unity.
    /// </summary>
    public class AudioSource : Behaviour
    {
        AudioClip clipRef;
        bool playing, paused;
        double head;           // frames, when the clock was last read
        double stamp;          // Time.unscaledTimeAsDouble at that read
        readonly List<double> oneShotEnds = new List<double>();

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool ignoreListenerVolume { get; set; }

        /// <summary>Setting a clip stops the source, as in Unity.</summary>
        public AudioClip clip
        {
            get => clipRef;
            set { if (value != clipRef) { Stop(); clipRef = value; } }
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                double now = Time.unscaledTimeAsDouble;
                oneShotEnds.RemoveAll(e => e <= now);
                return (playing && !paused) || oneShotEnds.Count > 0;
            }
        }

        public int timeSamples
        {
            get { Advance(); return (int)head; }
            set { Advance(); head = Math.Max(0, value); }
        }

        public float time
        {
            get { Advance(); return clipRef != null ? (float)(head / clipRef.frequency) : 0f; }
            set { Advance(); head = clipRef != null ? Math.Max(0.0, value * (double)clipRef.frequency) : 0.0; }
        }

        void Advance()
        {
            double now = Time.unscaledTimeAsDouble;
            if (playing && !paused && clipRef != null)
            {
                head += (now - stamp) * clipRef.frequency * Math.Abs(pitch);
                if (head >= clipRef.samples)
                {
                    if (loop) head %= clipRef.samples;
                    else { playing = false; head = 0; }
                }
            }
            stamp = now;
        }

        /// <summary>Plays from the play head (rewound by Stop and by the end of the clip); restarts if already playing.</summary>
        public void Play()
        {
            Advance();
            if (clipRef == null) return;
            if (playing && !paused) head = 0;
            playing = true; paused = false;
        }

        public void Stop() { Advance(); playing = false; paused = false; head = 0; oneShotEnds.Clear(); }

        public void Pause() { Advance(); if (playing) paused = true; }

        public void UnPause() { Advance(); paused = false; }

        /// <summary>A one-shot that runs beside the main clip for its length (over the pitch).</summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float p = Math.Abs(pitch) > 1e-4f ? Math.Abs(pitch) : 1e-4f;
            oneShotEnds.Add(Time.unscaledTimeAsDouble + clip.length / p);
        }
    }
}
