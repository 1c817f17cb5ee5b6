// Stand-in of the Unity engine (plain, no sound device): AudioSource, AudioClip (its length only), AudioListener's
// volume, and UnityEngine.Audio's AudioMixer / AudioMixerGroup as the types the game's fields declare.
//
// AudioSource plays on a clock of unscaled Time (audio is not slowed by Time.timeScale): after Play it is playing
// until the clip's length has passed at its pitch (looping sources until Stop).
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>No parameter is exposed, so this sets nothing (as Unity answers for a name it does not expose).</summary>
        public bool SetFloat(string name, float value) => false;
    }

    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    /// <summary>A clip is its length; its samples are taken and dropped, as nothing plays or reads them.</summary>
    public sealed class AudioClip : Object
    {
        [SerializeField] private float m_Length;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, m_Length = (float)lengthSamples / frequency };

        /// <summary>Length in seconds.</summary>
        public float length => m_Length;

        public bool SetData(float[] data, int offsetSamples) => true;
    }

    [DisallowMultipleComponent]
    public sealed class AudioListener : Behaviour
    {
        static float s_Volume = 1f;

        public static float volume
        {
            get => s_Volume;
            set => s_Volume = Mathf.Clamp01(value);
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private AudioMixerGroup m_Output;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;

        // Runtime playback state: the play head is position + (clock - since) * pitch while running.
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private double m_Since;
        [NonSerialized] private double m_Position;

        static double Clock => Time.unscaledTime;

        void Freeze()
        {
            m_Position = Head();
            m_Since = Clock;
        }

        double Head()
        {
            if (!m_Playing) return m_Position;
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
                if (m_Playing) Freeze();
                m_Pitch = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool loop { get => m_Loop; set { Settle(); m_Loop = value; } }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }

        /// <summary>Playing and not yet past the clip's end.</summary>
        public bool isPlaying
        {
            get
            {
                Settle();
                return m_Playing;
            }
        }

        public void Play() => PlayAt(Clock, 0);

        void PlayAt(double start, double position)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            m_Playing = m_Clip != null;
            m_Position = position;
            m_Since = start;
        }

        public void Stop()
        {
            m_Playing = false;
            m_Position = 0;
        }

        internal override void OnInternalEnable()
        {
            if (m_PlayOnAwake && m_Clip != null && !m_Playing) Play();
        }

        internal override void OnInternalDisable()
        {
            // A disabled source stops (Unity does not resume it on enable unless playOnAwake).
            m_Playing = false;
            m_Position = 0;
        }
    }
}
