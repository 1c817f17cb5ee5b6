/*
 * Builds short mono effect clips and a looping music clip in code at 22050 samples per second; the
 * audio manager uses them where no real clips are assigned. Each effect clip is built on its first
 * request and cached in a static dictionary by event, and the music clip is built on first access
 * to Music; both are kept for the rest of the run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>Small built-in tone and noise clips used where no real clips are assigned.</summary>
    static class ProceduralArcadeAudio
    {
        const int SfxRate = 22050;
        static readonly Dictionary<AudioEvent, AudioClip> Clips = new Dictionary<AudioEvent, AudioClip>();
        static AudioClip _music;

        public static AudioClip Music { get { return _music == null ? _music = CreateMusic() : _music; } }

        /// <summary>
        /// Relies on enum order: every event declared at or after UIHover gets 0.34, and this is
        /// checked before the specific cases.
        /// </summary>
        public static float GetVolume(AudioEvent evt)
        {
            if (evt >= AudioEvent.UIHover) return .34f;
            if (evt == AudioEvent.PlayerShoot) return .28f;
            if (evt == AudioEvent.EnemyHit || evt == AudioEvent.MushroomHit) return .22f;
            return .42f;
        }

        public static AudioClip GetSfx(AudioEvent evt)
        {
            AudioClip cached;
            if (Clips.TryGetValue(evt, out cached)) return cached;
            // Default sweep settings come from the event's integer value. Example: value 4 gives
            // start 180 + 4·47 = 368 Hz, end 368·1.8 = 662.4 Hz (even values rise, odd values fall
            // to 0.42×) and duration 0.08 + 4·0.025 = 0.18 s. The branches below override these
            // for the named events.
            int seed = (int)evt;
            float start = 180f + seed % 11 * 47f;
            float end = start * (seed % 2 == 0 ? 1.8f : .42f);
            float duration = .08f + seed % 5 * .025f;
            float noise = .04f;
            if (evt == AudioEvent.PlayerShoot) { start = 1050f; end = 180f; duration = .105f; noise = .18f; }
            else if (evt == AudioEvent.EnemyDeath || evt == AudioEvent.MushroomDestroy) { start = 360f; end = 70f; duration = .24f; noise = .38f; }
            else if (evt == AudioEvent.PlayerHit || evt == AudioEvent.ShieldBroken) { start = 150f; end = 55f; duration = .27f; noise = .48f; }
            else if (evt == AudioEvent.PlayerDeath || evt == AudioEvent.GameOver) { start = 300f; end = 42f; duration = .62f; noise = .22f; }
            else if (evt == AudioEvent.PowerUpCollect || evt == AudioEvent.ExtraLife || evt == AudioEvent.CoinCollect) { start = 480f; end = 1320f; duration = .3f; noise = .02f; }
            else if (evt == AudioEvent.LevelClear || evt == AudioEvent.Victory) { start = 520f; end = 1560f; duration = .55f; noise = 0f; }
            else if (evt == AudioEvent.RocketLaunch) { start = 260f; end = 620f; duration = .42f; noise = .62f; }
            else if (evt == AudioEvent.RocketExplode) { start = 190f; end = 38f; duration = .78f; noise = .72f; }
            else if (evt == AudioEvent.ThunderShot) { start = 1650f; end = 420f; duration = .16f; noise = .58f; }
            else if (evt == AudioEvent.ThunderChain) { start = 2100f; end = 780f; duration = .1f; noise = .66f; }
            else if (evt == AudioEvent.FireShot) { start = 700f; end = 240f; duration = .2f; noise = .5f; }
            else if (evt == AudioEvent.BossSwing) { start = 620f; end = 90f; duration = .36f; noise = .42f; }
            else if (evt >= AudioEvent.UIHover) { start = 720f; end = evt == AudioEvent.UIError ? 190f : 980f; duration = .065f; noise = 0f; }
            // The waveform is the value mod 3 (0 sine, 1 square, 2 triangle), so even the named
            // events differ in tone by their integer value.
            var clip = CreateTone("Fallback_" + evt, start, end, duration, noise, seed % 3);
            Clips[evt] = clip;
            return clip;
        }

        static AudioClip CreateTone(string name, float startFrequency, float endFrequency, float duration, float noiseAmount, int waveform)
        {
            // At least 64 samples; for example, 0.105 s gives 2315.
            int samples = Mathf.Max(64, Mathf.RoundToInt(duration * SfxRate));
            var data = new float[samples];
            double phase = 0;
            // The noise generator is seeded from the clip name's hash, so noise is repeatable for
            // a name within one run.
            uint state = (uint)(name.GetHashCode() * 747796405 + 2891336453);
            for (int i = 0; i < samples; i++)
            {
                // t runs from 0 to 1 across the clip. Frequency sweeps linearly, and phase is
                // accumulated rather than recomputed, so the sweep has no jumps.
                float t = i / (float)(samples - 1);
                float frequency = Mathf.Lerp(startFrequency, endFrequency, t);
                phase += 2 * System.Math.PI * frequency / SfxRate;
                float tone = waveform == 0 ? Mathf.Sin((float)phase) : waveform == 1 ? (Mathf.Sin((float)phase) >= 0 ? 1f : -1f) : Mathf.Asin(Mathf.Sin((float)phase)) * (2f / Mathf.PI);
                // A linear congruential step; its top 24 bits, scaled to -1..1, give white noise.
                state = state * 1664525u + 1013904223u;
                float noise = ((state >> 8) / 16777215f) * 2f - 1f;
                // The envelope reaches full within the first 1/45 of the clip, then decays as
                // (1−t)² to 0 at the end; the mix is scaled by 0.72 and clamped.
                float envelope = Mathf.Clamp01(t * 45f) * (1f - t) * (1f - t);
                data[i] = Mathf.Clamp((tone * (1f - noiseAmount) + noise * noiseAmount) * envelope * .72f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, samples, 1, SfxRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip CreateMusic()
        {
            // Eight seconds of samples. The note steps every 0.25 s through the eight frequencies,
            // so the pattern repeats every 2 s. Every 0.5 s, a kick sweeps from 72 Hz down toward
            // 38 Hz and decays; a triangle bass at twice the note frequency and a noise burst
            // decay within each note.
            int samples = Mathf.RoundToInt(SfxRate * 8);
            var data = new float[samples];
            var notes = new float[] { 130.81f, 155.56f, 196f, 233.08f, 130.81f, 174.61f, 207.65f, 155.56f };
            // A fixed seed gives the same loop each time it is built.
            uint state = 0xA53C9E21;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)SfxRate;
                int note = Mathf.FloorToInt(t / .25f);
                float within = (t % .25f) / .25f;
                float frequency = notes[note % notes.Length];
                float square = Mathf.Sin(t * frequency * Mathf.PI * 2) >= 0 ? 1f : -1f;
                float bass = Mathf.Asin(Mathf.Sin(t * frequency * 2 * Mathf.PI * 2)) * (2f / Mathf.PI) * (1f - within);
                float cyclePosition = (t % .5f) / .5f;
                float kick = Mathf.Sin(Mathf.PI * 2 * (72f - cyclePosition * 34f) * t) * Mathf.Exp(-cyclePosition * 9f);
                state = state * 1664525u + 1013904223u;
                float decayedNoise = ((state >> 8) / 16777215f * 2f - 1f) * Mathf.Exp(-within * 20f);
                data[i] = Mathf.Clamp((square * .09f + bass * .105f + kick * .13f + decayedNoise * .025f) * .78f, -1f, 1f);
            }
            var clip = AudioClip.Create("VoxelSwarm_ProceduralLoop", samples, 1, SfxRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
