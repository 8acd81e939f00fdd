// Stand-in for Unity's audio (AudioSource, AudioClip, AudioResource, AudioReverbZone) and animation (Animator, Animation,
// RuntimeAnimatorController, AnimatorOverrideController, AnimationClip) components: settings held as data; a
// source's play state follows Play/Stop and its clip's length against Time; a clip sampled onto an object sets
// the transform values its curves describe.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public class AudioResource : Object { }

    public sealed class AudioClip : AudioResource
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; set; }
        public bool preloadAudioData { get; set; } = true;
        public bool ambisonic { get; set; }
        public bool loadInBackground { get; set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Audio clip sizes must be positive.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
        }
    }

    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> Curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        [NotCloned] float StartedAt = -1f;
        [NotCloned] float PausedAt = -1f;

        public AudioResource resource { get; set; }
        public AudioClip clip { get => resource as AudioClip; set => resource = value; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        float Elapsed => (PausedAt >= 0f ? PausedAt : Time.time - StartedAt) * Math.Abs(pitch);
        // Playing from Play until the clip ends (never, while looping).
        public bool isPlaying =>
            StartedAt >= 0f && PausedAt < 0f && isActiveAndEnabled && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get => StartedAt < 0f || clip == null || clip.length <= 0f ? 0f : loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length);
            set { if (StartedAt >= 0f) StartedAt = Time.time - value / Math.Max(0.0001f, Math.Abs(pitch)); }
        }
        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        public void Play() { if (isActiveAndEnabled) { StartedAt = Time.time; PausedAt = -1f; } }
        public void Stop() { StartedAt = -1f; PausedAt = -1f; }
        public void Pause() { if (isPlaying) PausedAt = Time.time - StartedAt; }
        public void UnPause() { if (PausedAt >= 0f) { StartedAt = Time.time - PausedAt; PausedAt = -1f; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// The one-shot overloads play nothing in this stub and ignore volumeScale, unlike Unity,
        /// where the clip is played over the source's output at that volume scale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (Curves.TryGetValue(type, out var curve)) return curve;
            return type switch
            {
                AudioSourceCurveType.CustomRolloff => new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)),
                AudioSourceCurveType.SpatialBlend => new AnimationCurve(new Keyframe(0f, spatialBlend)),
                AudioSourceCurveType.ReverbZoneMix => new AnimationCurve(new Keyframe(0f, reverbZoneMix)),
                _ => new AnimationCurve(new Keyframe(0f, spread / 360f)),
            };
        }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => Curves[type] = curve;
    }

    /// <summary>
    /// Holds no reverb settings in this stub, unlike Unity's AudioReverbZone, which exposes
    /// distances, a reverb preset and room values.
    /// </summary>
    public class AudioReverbZone : Behaviour
    {
    }

    public sealed class AnimationClip : Object
    {
        // One animated value: a path below the sampled object, the component type and the property.
        sealed class Binding
        {
            public string Path;
            public Type Type;
            public string Property;
            public AnimationCurve Curve;
        }
        readonly List<Binding> Bindings = new List<Binding>();
        float LengthValue;

        public float frameRate { get; set; } = 60f;
        public float length => LengthValue;

        // Transform properties: m_LocalPosition.x|y|z, m_LocalScale.x|y|z, localEulerAnglesRaw.x|y|z.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            Bindings.RemoveAll(b => b.Path == relativePath && b.Type == type && b.Property == propertyName);
            if (curve == null) return;
            Bindings.Add(new Binding { Path = relativePath ?? "", Type = type, Property = propertyName, Curve = curve });
            foreach (var key in curve.keys) LengthValue = Math.Max(LengthValue, key.time);
        }

        /// <summary>
        /// Only Transform bindings with the three property names listed above and an axis of x, y
        /// or z are applied in this stub, unlike Unity, which applies every property the clip
        /// animates, including those on other components.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var binding in Bindings)
            {
                var target = binding.Path.Length == 0 ? go.transform : go.transform.Find(binding.Path);
                if (target == null || binding.Type != typeof(Transform)) continue;
                float value = binding.Curve.Evaluate(time);
                int dot = binding.Property.LastIndexOf('.');
                if (dot < 0) continue;
                int axis = binding.Property[dot + 1] - 'x';
                if (axis < 0 || axis > 2) continue;
                switch (binding.Property.Substring(0, dot))
                {
                    case "m_LocalPosition": { var v = target.localPosition; v[axis] = value; target.localPosition = v; break; }
                    case "m_LocalScale": { var v = target.localScale; v[axis] = value; target.localScale = v; break; }
                    case "localEulerAnglesRaw": { var v = target.localEulerAngles; v[axis] = value; target.localEulerAngles = v; break; }
                }
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] clips = Array.Empty<AnimationClip>();
        public virtual AnimationClip[] animationClips => (AnimationClip[])clips.Clone();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController { }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> Parameters = new Dictionary<int, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name)
        {
            // A stable 32-bit FNV-1a hash of the name.
            uint hash = 2166136261;
            foreach (char c in name ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }

        public void SetBool(int id, bool value) => Parameters[id] = value;
        public bool GetBool(int id) => Parameters.TryGetValue(id, out var v) && v is bool b && b;
        public void SetFloat(int id, float value) => Parameters[id] = value;
        /// <summary>
        /// The trigger is stored as a plain true value that nothing clears here, unlike Unity,
        /// where a transition that uses the trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => Parameters[StringToHash(name)] = true;
    }

    // The legacy animation component.
    public class Animation : Behaviour
    {
    }
}
