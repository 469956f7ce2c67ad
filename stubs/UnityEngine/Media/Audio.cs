// Stand-in for the Unity engine's audio: AudioClip (sample data in memory), AudioSource (play
// state and a play position that advances with the frame clock, stopping at the clip's end unless
// looping), AudioListener (global pause) and the audio filters' settings. No sound is
// produced.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioReverbPreset
    {
        Off = 0, Generic = 1, PaddedCell = 2, Room = 3, Bathroom = 4, Livingroom = 5, Stoneroom = 6, Auditorium = 7,
        Concerthall = 8, Cave = 9, Arena = 10, Hangar = 11, CarpetedHallway = 12, Hallway = 13, StoneCorridor = 14,
        Alley = 15, Forest = 16, City = 17, Mountains = 18, Quarry = 19, Plain = 20, ParkingLot = 21, SewerPipe = 22,
        Underwater = 23, Drugged = 24, Dizzy = 25, Psychotic = 26, User = 27
    }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // This stub does not reject a lengthSamples below 1. A count of 0 makes an empty clip,
            // and a negative count fails only when the sample array is allocated. Unity throws an
            // ArgumentException for a length that is not positive.
            if (channels < 1) throw new ArgumentException("Number of channels passed must be at least 1");
            if (frequency < 1) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            c.name = name;
            c.m_data = new float[lengthSamples * channels];
            return c;
        }

        /// <summary>
        /// This stub drops samples that would run past the clip's end, whereas Unity wraps them
        /// round and writes them at the start of the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start > m_data.Length) return false;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }

    }

    public sealed class AudioSource : Behaviour
    {
        // Sources that were started and may need their clock advanced.
        static readonly List<AudioSource> s_active = new List<AudioSource>();

        bool m_playing, m_paused;
        float m_time;
        float m_volume = 1f, m_pan;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get { return m_volume; } set { m_volume = Mathf.Clamp01(value); } }
        public float panStereo { get { return m_pan; } set { m_pan = Mathf.Clamp(value, -1f, 1f); } }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        public bool isPlaying { get { return m_playing && !m_paused; } }

        public float time
        {
            get { return m_time; }
            set { float len = clip != null ? clip.length : 0f; m_time = Mathf.Clamp(value, 0f, len); }
        }

        // Play starts from the current position (set `time` first to start elsewhere); playing again
        // while already playing restarts from the beginning.
        public void Play()
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_playing && !m_paused) m_time = 0f;
            m_playing = true; m_paused = false;
            Track();
        }
        public void Stop() { m_playing = false; m_paused = false; m_time = 0f; }
        public void Pause() { if (m_playing) m_paused = true; }
        public void UnPause() { m_paused = false; }

        void Track() { if (!s_active.Contains(this)) s_active.Add(this); }
        protected internal override void OnCloned(Object original) { if (m_playing) Track(); }

        // Called by the frame driver once a frame with the unscaled frame time.
        internal static void __Tick(float dt)
        {
            for (int i = s_active.Count - 1; i >= 0; i--)
            {
                AudioSource s = s_active[i];
                if (s == null || !s.enabled || !s.gameObject.activeInHierarchy) { if ((object)s != null) s.Stop(); s_active.RemoveAt(i); continue; }
                if (AudioListener.pause && !s.ignoreListenerPause) continue;
                s.Advance(dt);
                if (!s.m_playing) s_active.RemoveAt(i);
            }
        }

        void Advance(float dt)
        {
            // Because the step uses the pitch's absolute value, a negative pitch still moves the
            // play position forward in this stub, whereas Unity plays the clip backwards.
            float step = dt * Mathf.Abs(pitch);
            if (!m_playing || m_paused) return;
            float len = clip != null ? clip.length : 0f;
            m_time += step;
            if (m_time < len) return;
            if (loop && len > 0f) m_time %= len;
            else { m_playing = false; m_time = 0f; }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    public sealed class AudioChorusFilter : Behaviour
    {
        public float dryMix { get; set; } = 0.5f;
        public float wetMix1 { get; set; } = 0.5f;
        public float wetMix2 { get; set; } = 0.5f;
        public float wetMix3 { get; set; } = 0.5f;
        public float delay { get; set; } = 40f;
        public float rate { get; set; } = 0.8f;
        public float depth { get; set; } = 0.03f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
    }
}
