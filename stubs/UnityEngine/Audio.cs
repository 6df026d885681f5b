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
        /// <summary>
        /// Only the last path segment counts, as a case-insensitive substring of group names; Unity
        /// matches the whole path through the group hierarchy.
        /// </summary>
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
    }

    public sealed class AudioSource : Behaviour
    {
        float m_start = -1f;
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool playOnAwake = true;
        public void Play() => m_start = clip != null ? Time.time : -1f;
        public void Stop() => m_start = -1f;
        internal override void UOnActivate() { if (playOnAwake && u_enabled) Play(); }
        internal override void UOnDeactivate() => Stop();
    }
}
