// Stand-in for UnityEngine.Audio: an audio mixer with its groups, found by their path below the
// mixer's master group.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        /// <summary>Every group whose path (such as "Master/SFX") contains subPath, in the mixer's order.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup group in m_Groups)
                if (group && group.Path.IndexOf(subPath ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                    found.Add(group);
            return found.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixerGroup m_Parent;

        /// <summary>A group of mixer, under parent (or directly under the mixer when null).</summary>
        public AudioMixerGroup(AudioMixer mixer, string name, AudioMixerGroup parent = null)
        {
            audioMixer = mixer;
            this.name = name;
            m_Parent = parent;
            mixer?.m_Groups.Add(this);
        }

        public AudioMixer audioMixer { get; }

        internal string Path => m_Parent ? m_Parent.Path + "/" + name : name;
    }
}
