/*
 * Plays game sound effects and music from a table with one entry per event. Awake builds that
 * table from the library asset, a resource clip for the shot event and generated fallback clips.
 * It then creates a fixed pool of effect sources plus two looping music sources and applies saved
 * volumes, and Start begins the scene's default music. Callers use the static wrappers, which go
 * to the single live instance and do nothing when none exists. Effects reuse pooled sources in
 * turn with a cooldown per event, and a music change fades one source out while the other fades
 * in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace VRShooter.Core
{
    /// <summary>
    /// One sound event's settings as edited in the inspector; an entry whose clip array is null or
    /// empty is skipped when the manager builds its lookup.
    /// </summary>
    [Serializable]
    public class AudioEntry
    {
        public AudioEvent evt;
        [Tooltip("Drop your clip here. Multiple clips = one is chosen at random.")]
        public AudioClip[] clips;
        [Range(0f, 1f)] public float volume = 1f;
        [Tooltip("Random pitch range, so repeated sounds don't machine-gun.")]
        public Vector2 pitchRange = new Vector2(0.95f, 1.05f);
        [Tooltip("Minimum seconds between retriggers of this event.")]
        public float minInterval = 0.02f;
    }

    /// <summary>
    /// Asset holding music clips and per-event entries; the manager reads the entries only when its
    /// lookup is built in Awake.
    /// </summary>
    [CreateAssetMenu(fileName = "AudioLibrary", menuName = "VR Shooter/Audio Library")]
    public class AudioLibrary : ScriptableObject
    {
        [Header("Music")]
        public AudioClip menuMusic;
        public AudioClip gameplayMusic;
        public AudioClip bossMusic;
        public AudioClip victoryMusic;

        public List<AudioEntry> entries = new List<AudioEntry>();

        /// <summary>Make sure every enum value has an entry so the inspector lists them all.</summary>
        public void EnsureAllEvents()
        {
            // Collects the events already present, appends an empty entry for each missing event
            // except None, then sorts by the enum's integer value; running it again adds nothing.
            var have = new HashSet<AudioEvent>();
            foreach (var e in entries) if (e != null) have.Add(e.evt);
            foreach (AudioEvent v in Enum.GetValues(typeof(AudioEvent)))
            {
                if (v == AudioEvent.None) continue;
                if (!have.Contains(v)) entries.Add(new AudioEntry { evt = v, clips = new AudioClip[0] });
            }
            entries.Sort((a, b) => ((int)a.evt).CompareTo((int)b.evt));
        }
    }

    /// <summary>
    /// Central audio brain for the game: a pool of SFX voices that can play at a world
    /// position, plus two music sources that cross-fade.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        public static AudioManager Instance { get; private set; }

        [Header("Library")]
        public AudioLibrary library;

        [Header("Mixer (optional)")]
        public AudioMixer mixer;
        public string masterParam = "MasterVolume";
        public string musicParam = "MusicVolume";
        public string sfxParam = "SFXVolume";
        public AudioMixerGroup sfxGroup;
        public AudioMixerGroup musicGroup;

        [Header("Pool")]
        [Min(4)] public int voiceCount = 24;

        [Header("Music")]
        public float musicFadeDuration = 1.2f;

        /// <summary>
        /// Effect sources reused in turn; _nextVoice is the index the next Play takes, wrapping to
        /// 0 after the last.
        /// </summary>
        AudioSource[] _voices;
        int _nextVoice;
        AudioSource _musicA, _musicB;
        /// <summary>
        /// True while _musicA is the current source, meaning the one playing or fading in; it flips
        /// at the start of each crossfade.
        /// </summary>
        bool _usingA = true;
        Coroutine _fadeRoutine;
        /// <summary>
        /// Entries used at play time, and the unscaled time each event last played, which drives
        /// the cooldown.
        /// </summary>
        readonly Dictionary<AudioEvent, AudioEntry> _lookup = new Dictionary<AudioEvent, AudioEntry>();
        readonly Dictionary<AudioEvent, float> _lastPlayed = new Dictionary<AudioEvent, float>();
        /// <summary>
        /// Linear 0..1 levels, applied to sources only when no mixer is assigned; ApplySavedVolumes
        /// replaces these starting values in Awake.
        /// </summary>
        float _musicVolume = 0.7f, _sfxVolume = 1f;

        void Awake()
        {
            // A newer manager takes over: the older component is destroyed and the static
            // reference moves here. The lookup and sources are built before ApplySavedVolumes,
            // which touches the music sources.
            if (Instance != null && Instance != this) Destroy(Instance);
            Instance = this;
            BuildLookup();
            BuildVoices();
            ApplySavedVolumes();
        }

        /// <summary>
        /// Music starts here, after Awake has built every source and applied volumes.
        /// </summary>
        void Start()
        {
            StartDefaultMusic();
        }

        /// <summary>
        /// Clears the reference only if it still points here, so a replacement is not unset.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        void BuildLookup()
        {
            // Library entries with at least one clip are used; a later entry for the same event
            // overwrites an earlier one.
            _lookup.Clear();
            if (library != null && library.entries != null)
                foreach (var e in library.entries)
                    if (e != null && e.clips != null && e.clips.Length > 0) _lookup[e.evt] = e;

            // The resource clip is tried only when the library has no usable shot entry; if it
            // loads, it gets its own volume, pitch and cooldown.
            AudioClip shoot = !_lookup.ContainsKey(AudioEvent.PlayerShoot) ? Resources.Load<AudioClip>("freesound_community-laser-45816") : null;
            if (shoot != null) _lookup[AudioEvent.PlayerShoot] = new AudioEntry { evt = AudioEvent.PlayerShoot, clips = new[] { shoot }, volume = 0.48f, pitchRange = new Vector2(0.98f, 1.02f), minInterval = 0.035f };
            // Every remaining event except None gets one generated clip, so after this each
            // non-None event has an entry.
            foreach (AudioEvent evt in Enum.GetValues(typeof(AudioEvent)))
            {
                if (evt == AudioEvent.None || _lookup.ContainsKey(evt)) continue;
                _lookup[evt] = new AudioEntry { evt = evt, clips = new[] { ProceduralArcadeAudio.GetSfx(evt) }, volume = ProceduralArcadeAudio.GetVolume(evt), pitchRange = new Vector2(0.97f, 1.03f), minInterval = evt == AudioEvent.PlayerShoot ? 0.035f : 0.06f };
            }
        }

        void BuildVoices()
        {
            // Sources are children of this object and start as 2D; Play sets spatialBlend on each
            // call.
            _voices = new AudioSource[voiceCount];
            for (int i = 0; i < voiceCount; i++)
            {
                var g = new GameObject("SFX_Voice_" + i);
                g.transform.SetParent(transform, false);
                var src = g.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                src.outputAudioMixerGroup = sfxGroup;
                _voices[i] = src;
            }

            _musicA = CreateMusicSource("Music_A");
            _musicB = CreateMusicSource("Music_B");
        }

        /// <summary>
        /// Music sources loop and start silent, so the first crossfade raises them from zero.
        /// </summary>
        AudioSource CreateMusicSource(string name)
        {
            var g = new GameObject(name);
            g.transform.SetParent(transform, false);
            var src = g.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;
            src.volume = 0f;
            src.spatialBlend = 0f;
            src.outputAudioMixerGroup = musicGroup;
            return src;
        }

        // ---------------- Public API ----------------

        public static void PlaySfx(AudioEvent evt)
        {
            if (Instance != null) Instance.Play(evt, Vector3.zero, spatial: false);
        }

        public static void PlaySfxAt(AudioEvent evt, Vector3 position)
        {
            if (Instance != null) Instance.Play(evt, position, spatial: true);
        }

        public static void PlayMusic(AudioClip clip)
        {
            if (Instance != null) Instance.CrossfadeTo(clip);
        }

        /// <summary>
        /// The main menu scene gets menu music and any other scene gets gameplay music. A library
        /// clip is tried first, then a named resource clip, then the generated loop, so CrossfadeTo
        /// always receives a clip.
        /// </summary>
        void StartDefaultMusic()
        {
            AudioClip clip = null;
            bool menu = SceneManager.GetActiveScene().name == "MainMenu";
            if (library != null) clip = menu ? library.menuMusic : library.gameplayMusic;
            if (clip == null) clip = Resources.Load<AudioClip>(menu ? "Swarm(Intro)" : "Swarmed_Playing");
            CrossfadeTo(clip != null ? clip : ProceduralArcadeAudio.Music);
        }

        // ---------------- Core logic ----------------

        public void Play(AudioEvent evt, Vector3 position, bool spatial)
        {
            if (evt == AudioEvent.None || _voices == null) return;
            AudioEntry entry;
            if (!_lookup.TryGetValue(evt, out entry)) return;
            if (entry.clips == null || entry.clips.Length == 0) return;

            // The cooldown uses unscaled time, so timeScale changes don't affect it. Example:
            // interval 0.035 and last play at 10.00; a request at 10.02 is dropped, one at 10.04
            // plays. The time is stored before the clip is checked, so a null clip still starts
            // the cooldown.
            float now = Time.unscaledTime;
            float last;
            if (_lastPlayed.TryGetValue(evt, out last) && now - last < entry.minInterval) return;
            _lastPlayed[evt] = now;

            var clip = entry.clips[UnityEngine.Random.Range(0, entry.clips.Length)];
            if (clip == null) return;

            // Round-robin reuse: with 24 voices the 25th call takes voice 0 again and cuts off
            // whatever it was playing.
            var src = _voices[_nextVoice];
            _nextVoice = (_nextVoice + 1) % _voices.Length;

            src.Stop();
            src.clip = clip;
            // With a mixer, the effects volume is applied in dB on the mixer, not again here.
            src.volume = entry.volume * (mixer != null ? 1f : _sfxVolume);
            src.pitch = UnityEngine.Random.Range(entry.pitchRange.x, entry.pitchRange.y);
            src.spatialBlend = spatial ? 1f : 0f;
            src.transform.position = position;
            src.Play();
        }

        /// <summary>
        /// A request for the clip already playing on the current source is ignored. A running fade
        /// is stopped, and the new one starts from the sources' present volumes.
        /// </summary>
        public void CrossfadeTo(AudioClip clip)
        {
            if (clip == null) return;
            var current = _usingA ? _musicA : _musicB;
            if (current != null && current.clip == clip && current.isPlaying) return;
            if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
            _fadeRoutine = StartCoroutine(CrossfadeRoutine(clip));
        }

        IEnumerator CrossfadeRoutine(AudioClip clip)
        {
            // The current source flips immediately, so a CrossfadeTo during this fade compares
            // against the incoming clip.
            var from = _usingA ? _musicA : _musicB;
            var to = _usingA ? _musicB : _musicA;
            _usingA = !_usingA;

            to.clip = clip;
            to.volume = 0f;
            to.Play();

            float t = 0f;
            float fromStart = from != null ? from.volume : 0f;
            // With a mixer, music volume is applied in dB on the mixer, so the source fades to full.
            float Target() => mixer != null ? 1f : _musicVolume;
            // Progress k runs from 0 to 1 over musicFadeDuration of unscaled time. Example:
            // duration 1.2, no mixer, music level 0.7; after 0.6 s, k = 0.5, the incoming source
            // is at 0.35 and the outgoing one at half its start. Target is read every frame, so a
            // level change during the fade takes effect.
            while (t < musicFadeDuration)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / musicFadeDuration);
                to.volume = k * Target();
                if (from != null) from.volume = Mathf.Lerp(fromStart, 0f, k);
                yield return null;
            }
            // Snaps to the exact target and stops the outgoing source, so only one music source
            // keeps playing.
            to.volume = Target();
            if (from != null) { from.Stop(); from.volume = 0f; }
            _fadeRoutine = null;
        }

        // ---------------- Volumes / Settings ----------------

        public void ApplySavedVolumes()
        {
            var d = SaveSystem.Data;
            SetMaster(d.masterVolume);
            SetMusic(d.musicVolume);
            SetSfx(d.sfxVolume);
        }

        public void SetMaster(float v)
        {
            SetMixerLinear(masterParam, v);
            // Without a mixer, the master level is the listener volume; with one, the listener
            // stays at full and the mixer parameter does the work.
            if (mixer == null) AudioListener.volume = v; else AudioListener.volume = 1f;
        }

        public void SetMusic(float v)
        {
            _musicVolume = Mathf.Clamp01(v);
            SetMixerLinear(musicParam, v);
            // Without a mixer, only playing sources are adjusted; a stopped source stays at 0
            // until a fade raises it.
            if (mixer == null)
            {
                if (_musicA != null && _musicA.isPlaying) _musicA.volume = _musicVolume;
                if (_musicB != null && _musicB.isPlaying) _musicB.volume = _musicVolume;
            }
        }

        public void SetSfx(float v)
        {
            // Play reads this level on each call, so the change affects sounds started afterwards,
            // not ones already playing.
            _sfxVolume = Mathf.Clamp01(v);
            SetMixerLinear(sfxParam, v);
        }

        void SetMixerLinear(string param, float linear)
        {
            if (mixer == null || string.IsNullOrEmpty(param)) return;
            // Converts linear gain to decibels: 1 gives 0 dB, 0.5 about -6 dB and 0.1 gives -20
            // dB. Values at or below 0.0001 are set to -80 dB, since log10 of 0 is undefined.
            float db = linear <= 0.0001f ? -80f : Mathf.Log10(Mathf.Clamp01(linear)) * 20f;
            mixer.SetFloat(param, db);
        }
    }
}
