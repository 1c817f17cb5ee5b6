// Stand-in of the Unity engine (plain, no sound device): AudioSource, AudioClip (real sample storage), AudioListener,
// and UnityEngine.Audio's AudioMixer / AudioMixerGroup (kept parameter values).
//
// AudioSource plays on a clock of unscaled Time (audio is not slowed by Time.timeScale): after Play it is playing
// until the clip's length has passed at its pitch (looping sources until Stop). Paused time does not count;
// AudioListener.pause pauses every source except those with ignoreListenerPause.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        [SerializeField] private Dictionary<string, float> m_Values = new Dictionary<string, float>();
        [SerializeField] private List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        public AudioMixer() { }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }

        /// <summary>Stand-in only: the exposed parameters the host declares (SetFloat on others fails, as in Unity).</summary>
        public HashSet<string> exposedParameters = new HashSet<string>();

        bool Exposed(string name) => exposedParameters.Count == 0 || exposedParameters.Contains(name);

        public bool SetFloat(string name, float value)
        {
            if (name == null || !Exposed(name)) return false;
            m_Values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            value = 0f;
            if (name == null || !Exposed(name)) return false;
            if (m_Values.TryGetValue(name, out value)) return true;
            // An exposed parameter that was never set reads back its default (0 dB).
            value = 0f;
            return true;
        }

        public bool ClearFloat(string name) => name != null && m_Values.Remove(name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var list = new List<AudioMixerGroup>();
            foreach (var g in m_Groups)
                if (g != null && (string.IsNullOrEmpty(subPath) || g.name.Contains(subPath))) list.Add(g);
            return list.ToArray();
        }

        /// <summary>Stand-in only: adds a group to this mixer.</summary>
        public AudioMixerGroup AddGroup(string name)
        {
            var g = new AudioMixerGroup { name = name };
            g.m_Mixer = this;
            m_Groups.Add(g);
            return g;
        }

        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach) { }
        public AudioMixerSnapshot FindSnapshot(string name) => new AudioMixerSnapshot { name = name, m_Mixer = this };
    }

    public enum AudioMixerUpdateMode
    {
        Normal = 0,
        UnscaledTime = 1
    }

    public class AudioMixerGroup : Object
    {
        [SerializeField] internal AudioMixer m_Mixer;

        public AudioMixerGroup() { }

        public AudioMixer audioMixer => m_Mixer;
    }

    public class AudioMixerSnapshot : Object
    {
        [SerializeField] internal AudioMixer m_Mixer;

        public AudioMixer audioMixer => m_Mixer;
        public void TransitionTo(float timeToReach) { }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioVelocityUpdateMode
    {
        Auto = 0,
        Fixed = 1,
        Dynamic = 2
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public enum AudioClipLoadType
    {
        DecompressOnLoad = 0,
        CompressedInMemory = 1,
        Streaming = 2
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        [SerializeField] private float[] m_Data = new float[0];
        [SerializeField] private int m_Samples;
        [SerializeField] private int m_Channels = 1;
        [SerializeField] private int m_Frequency = 44100;
        [SerializeField] private bool m_Stream;

        [NonSerialized] private PCMReaderCallback m_Reader;
        [NonSerialized] private PCMSetPositionCallback m_SetPosition;

        public AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Stream = stream,
                m_Data = new float[(long)lengthSamples * channels],
                m_Reader = pcmreadercallback,
                m_SetPosition = pcmsetpositioncallback
            };
            if (pcmreadercallback != null && !stream)
            {
                // Non-streamed clips with a reader are filled once, up front.
                pcmsetpositioncallback?.Invoke(0);
                pcmreadercallback(clip.m_Data);
            }
            return clip;
        }

        /// <summary>Length in seconds.</summary>
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public bool ambisonic => false;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioClipLoadType loadType => m_Stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        /// <summary>Writes interleaved samples starting at a sample frame; data past the end wraps to the start, as in Unity.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            if (m_Data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples starting at a sample frame, wrapping at the end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException();
            if (m_Data.Length == 0) return false;
            if (offsetSamples < 0 || offsetSamples >= m_Samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            long start = (long)offsetSamples * m_Channels;
            for (long i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }

    [DisallowMultipleComponent]
    public sealed class AudioListener : Behaviour
    {
        static float s_Volume = 1f;
        static bool s_Pause;

        public static float volume
        {
            get => s_Volume;
            set => s_Volume = Mathf.Clamp01(value);
        }

        public static bool pause
        {
            get => s_Pause;
            set
            {
                if (s_Pause == value) return;
                // Sources account for the listener pause on their own clocks.
                foreach (var src in Object.LiveComponents<AudioSource>())
                    if (src != null) src.ListenerPauseChanging(value);
                s_Pause = value;
            }
        }

        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        public static void GetOutputData(float[] samples, int channel)
        {
            if (samples != null) Array.Clear(samples, 0, samples.Length);
        }

        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            if (samples != null) Array.Clear(samples, 0, samples.Length);
        }

        internal static void ResetState()
        {
            s_Volume = 1f;
            s_Pause = false;
        }
    }

    public enum FFTWindow
    {
        Rectangular = 0,
        Triangle = 1,
        Hamming = 2,
        Hanning = 3,
        Blackman = 4,
        BlackmanHarris = 5
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private AudioMixerGroup m_Output;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private bool m_Mute;
        [SerializeField] private int m_Priority = 128;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private float m_PanStereo;
        [SerializeField] private float m_ReverbZoneMix = 1f;
        [SerializeField] private float m_DopplerLevel = 1f;
        [SerializeField] private float m_Spread;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] private bool m_BypassEffects;
        [SerializeField] private bool m_BypassListenerEffects;
        [SerializeField] private bool m_BypassReverbZones;
        [SerializeField] private bool m_IgnoreListenerVolume;
        [SerializeField] private bool m_IgnoreListenerPause;
        [SerializeField] private bool m_Spatialize;

        // Runtime playback state: the play head is position + (clock - since) * pitch while running.
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private bool m_Paused;
        [NonSerialized] private double m_Since;
        [NonSerialized] private double m_Position;
        [NonSerialized] private double m_ScheduledStart;
        [NonSerialized] private double m_OneShotEnd = double.NegativeInfinity;

        static double Clock => Time.unscaledTime;

        bool ListenerPaused => AudioListener.pause && !m_IgnoreListenerPause;
        bool Running => m_Playing && !m_Paused && !ListenerPaused;

        internal void ListenerPauseChanging(bool pausing)
        {
            if (m_IgnoreListenerPause || !m_Playing || m_Paused) return;
            if (pausing) Freeze();
            else m_Since = Clock;
        }

        void Freeze()
        {
            m_Position = Head();
            m_Since = Clock;
        }

        double Head()
        {
            if (!Running) return m_Position;
            double elapsed = Clock - m_Since;
            if (elapsed < 0) return m_Position;
            return m_Position + elapsed * Math.Abs(m_Pitch);
        }

        /// <summary>Ends a non-looping play once the head passes the clip's end.</summary>
        void Settle()
        {
            if (!m_Playing) return;
            if (m_Clip == null) { m_Playing = false; return; }
            double len = m_Clip.length;
            if (m_Loop || len <= 0) return;
            if (Clock < m_Since) return;
            if (Head() >= len)
            {
                m_Playing = false;
                m_Paused = false;
                m_Position = 0;
            }
        }

        public AudioClip clip
        {
            get => m_Clip;
            set
            {
                if (ReferenceEquals(m_Clip, value)) return;
                m_Clip = value;
                m_Position = 0;
                m_Since = Clock;
            }
        }

        public AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }

        public float pitch
        {
            get => m_Pitch;
            set
            {
                if (Running) Freeze();
                m_Pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool loop { get => m_Loop; set { Settle(); m_Loop = value; } }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public int priority { get => m_Priority; set => m_Priority = Mathf.Clamp(value, 0, 256); }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float panStereo { get => m_PanStereo; set => m_PanStereo = Mathf.Clamp(value, -1f, 1f); }
        public float reverbZoneMix { get => m_ReverbZoneMix; set => m_ReverbZoneMix = Mathf.Clamp(value, 0f, 1.1f); }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        public float spread { get => m_Spread; set => m_Spread = Mathf.Clamp(value, 0f, 360f); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = Mathf.Max(0f, value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(0f, value); }
        public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }
        public bool bypassEffects { get => m_BypassEffects; set => m_BypassEffects = value; }
        public bool bypassListenerEffects { get => m_BypassListenerEffects; set => m_BypassListenerEffects = value; }
        public bool bypassReverbZones { get => m_BypassReverbZones; set => m_BypassReverbZones = value; }
        public bool ignoreListenerVolume { get => m_IgnoreListenerVolume; set => m_IgnoreListenerVolume = value; }
        public bool ignoreListenerPause { get => m_IgnoreListenerPause; set => m_IgnoreListenerPause = value; }
        public bool spatialize { get => m_Spatialize; set => m_Spatialize = value; }
        public bool spatializePostEffects { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        /// <summary>Playing (not paused) and not yet past the clip's end; PlayOneShot sounds count too.</summary>
        public bool isPlaying
        {
            get
            {
                Settle();
                if (Running) return true;
                return !m_Paused && !ListenerPaused && Clock < m_OneShotEnd;
            }
        }

        public bool isVirtual => false;

        /// <summary>The play head in seconds.</summary>
        public float time
        {
            get
            {
                Settle();
                if (m_Clip == null) return 0f;
                double h = Head();
                double len = m_Clip.length;
                if (len > 0 && m_Loop) h %= len;
                return (float)Math.Min(h, len);
            }
            set
            {
                if (m_Clip == null) return;
                m_Position = Math.Clamp(value, 0f, m_Clip.length);
                m_Since = Math.Max(Clock, m_Since);
            }
        }

        public int timeSamples
        {
            get => m_Clip != null ? (int)(time * m_Clip.frequency) : 0;
            set { if (m_Clip != null) time = (float)value / m_Clip.frequency; }
        }

        public void Play() => PlayAt(Clock, 0);

        public void Play(ulong delay) => PlayAt(Clock + delay / 44100.0, 0);

        public void PlayDelayed(float delay) => PlayAt(Clock + Math.Max(0f, delay), 0);

        public void PlayScheduled(double time) => PlayAt(Math.Max(Clock, time - AudioSettings.dspTime + Clock), 0);

        void PlayAt(double start, double position)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            m_Playing = m_Clip != null;
            m_Paused = false;
            m_Position = position;
            m_Since = start;
            m_ScheduledStart = start;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_Position = 0;
            m_OneShotEnd = double.NegativeInfinity;
        }

        public void Stop(bool stopOneShots)
        {
            m_Playing = false;
            m_Paused = false;
            m_Position = 0;
            if (stopOneShots) m_OneShotEnd = double.NegativeInfinity;
        }

        public void Pause()
        {
            if (!m_Playing && Clock >= m_OneShotEnd) return;
            if (Running) Freeze();
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_Since = Clock;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            double end = Clock + clip.length / Math.Max(0.01, Math.Abs(m_Pitch));
            if (end > m_OneShotEnd) m_OneShotEnd = end;
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        /// <summary>Creates a "One shot audio" object that plays the clip and is destroyed when it ends, as Unity does.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.Play();
            Object.Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        public void GetOutputData(float[] samples, int channel)
        {
            if (samples != null) Array.Clear(samples, 0, samples.Length);
        }

        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            if (samples != null) Array.Clear(samples, 0, samples.Length);
        }

        public void SetScheduledStartTime(double time) => m_Since = m_ScheduledStart = Math.Max(Clock, time - AudioSettings.dspTime + Clock);
        public void SetScheduledEndTime(double time) { }

        internal override void OnInternalEnable()
        {
            if (m_PlayOnAwake && m_Clip != null && !m_Playing) Play();
            else if (m_Playing && !m_Paused) m_Since = Math.Max(m_Since, Clock);
        }

        internal override void OnInternalDisable()
        {
            // A disabled source stops (Unity does not resume it on enable unless playOnAwake).
            m_Playing = false;
            m_Paused = false;
            m_Position = 0;
            m_OneShotEnd = double.NegativeInfinity;
        }
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.unscaledTime;
        public static int outputSampleRate { get; set; } = 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }
    }

    public enum AudioSpeakerMode
    {
        Mono = 1,
        Stereo = 2,
        Quad = 3,
        Surround = 4,
        Mode5point1 = 5,
        Mode7point1 = 6,
        Prologic = 7
    }
}
