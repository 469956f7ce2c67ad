// Stand-in for the host game's audio system: a pool of AudioSources, the clips playing now
// (ClipInfo with their sound type), per-type volumes, StopAllSounds and focus handling; AudioCue
// is a named set of clips with a type, volume and loop flag.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AudioCue : MonoBehaviour
{
    public AudioClip[] m_clips;
    public SystemAudio.eAudioType m_type = SystemAudio.eAudioType.Sfx;
    public float m_volume = 1f;
    public float m_pitch = 1f;
    public bool m_loop;
    public int m_priority = 128;
}

public class SystemAudio : SingletonAuto<SystemAudio>
{
    [Flags]
    public enum eAudioType { Sfx = 1, Music = 2, Ambience = 4, Ui = 8 }

    public class ClipInfo
    {
        public AudioSource source;
        public eAudioType type;
        public AudioCue cue;
        public bool paused;
        public float volume;
    }

    public List<AudioSource> m_audioSources = new List<AudioSource>();
    public List<ClipInfo> m_activeAudio = new List<ClipInfo>();
    public float[] m_typeVolumes = { 1f, 0.8f, 0.9f, 1f };
    public int m_poolSize = 16;
    public bool m_hasFocus = true;
    static readonly List<ClipInfo> s_scratch = new List<ClipInfo>();

    protected override void Awake()
    {
        base.Awake();
        for (int i = 0; i < m_poolSize; i++)
        {
            GameObject go = new GameObject("AudioSource " + i);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            m_audioSources.Add(s);
        }
    }

    public float GetTypeVolume(int typeMask)
    {
        float v = 1f;
        for (int b = 0; b < m_typeVolumes.Length; b++) if ((typeMask >> b & 1) != 0) v *= m_typeVolumes[b];
        return v;
    }

    // Plays one of the cue's clips at the transform; the ClipInfo is added to clipInfos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AudioSource Play(AudioCue cue, Transform parent, float volume, ref List<ClipInfo> clipInfos)
    {
        if (cue == null || cue.m_clips == null || cue.m_clips.Length == 0) return null;
        AudioClip clip = cue.m_clips[UnityEngine.Random.Range(0, cue.m_clips.Length)];
        AudioSource s = Play(clip, (int)cue.m_type, parent, cue.m_loop, cue.m_volume * volume, cue.m_pitch, cue.m_priority);
        if (s == null) return null;
        ClipInfo ci = m_instance.Find(s);
        if (ci != null) ci.cue = cue;
        if (clipInfos == null) clipInfos = new List<ClipInfo>();
        if (ci != null) clipInfos.Add(ci);
        return s;
    }

    public static AudioSource PlayCue(AudioCue cue, Transform parent)
    {
        List<ClipInfo> infos = s_scratch;
        AudioSource s = Play(cue, parent, 1f, ref infos);
        s_scratch.Clear();
        return s;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static AudioSource Play(AudioClip clip, int type, Transform parent, bool loop, float volume, float pitch, int priority)
    {
        SystemAudio sa = Get;
        if (clip == null) return null;
        AudioSource s = sa.FreeSource();
        if (s == null) return null;
        s.transform.position = parent != null ? parent.position : Vector3.zero;
        s.clip = clip;
        s.loop = loop;
        s.volume = Mathf.Clamp01(volume * sa.GetTypeVolume(type));
        s.pitch = pitch;
        s.Play();
        sa.m_activeAudio.Add(new ClipInfo { source = s, type = (eAudioType)type, volume = volume, paused = !sa.m_hasFocus });
        if (!sa.m_hasFocus) s.Pause();
        return s;
    }

    AudioSource FreeSource()
    {
        foreach (AudioSource s in m_audioSources) if (s != null && Find(s) == null) return s;
        return null;
    }

    ClipInfo Find(AudioSource s)
    {
        foreach (ClipInfo ci in m_activeAudio) if (ci.source == s) return ci;
        return null;
    }

    public static void StopAllSounds(float fadeTime)
    {
        SystemAudio sa = m_instance;
        if (sa == null) return;
        foreach (ClipInfo ci in sa.m_activeAudio) if (ci.source != null) ci.source.Stop();
        sa.m_activeAudio.Clear();
    }

    private void Update()
    {
        m_activeAudio.RemoveAll(ci => ci.source == null || (!ci.paused && !ci.source.isPlaying));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationFocus(bool hasFocus)
    {
        m_hasFocus = hasFocus;
        foreach (ClipInfo ci in m_activeAudio)
        {
            if (ci.source == null) continue;
            if (!hasFocus && !ci.paused) { ci.source.Pause(); ci.paused = true; }
            else if (hasFocus && ci.paused) { ci.source.UnPause(); ci.paused = false; }
        }
    }
}
