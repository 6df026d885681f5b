// Stand-in for UnityEngine audio: AudioClip, AudioSource, UnityEngine.Audio.AudioMixer and AudioMixerGroup; nothing is heard.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();
        // For the host: a group of the mixer, as the game's mixer asset has them.
        public AudioMixerGroup AddGroup(string name) { var g = new AudioMixerGroup { name = name, audioMixer = this }; m_groups.Add(g); return g; }
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            string last = (subPath ?? "").Split('/').Last();
            return m_groups.Where(g => g != null && g.name.IndexOf(last, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; internal set; } }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        float m_start = -1f;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f;
        public bool loop, mute, playOnAwake = true;
        public bool isPlaying => m_start >= 0f && clip != null && (loop || Time.time - m_start < clip.length / Math.Max(Math.Abs(pitch), 0.01f));
        public void Play() => m_start = clip != null ? Time.time : -1f;
        public void Stop() => m_start = -1f;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { }
        internal override void UOnActivate() { if (playOnAwake && u_enabled) Play(); }
        internal override void UOnDeactivate() => Stop();
    }
}
