/*
 * Keeps the list of placed mushrooms and rebuilds it each level. ClearAndReform scales the level's
 * mushroom count by difficulty, has the server broadcast the layout arguments, then runs Reform.
 * Reform picks the level colour, clears the old field in placement order, builds positions from a
 * seed that depends only on the level number, and spawns them with a stagger and a pop-in scale.
 * Hits from the network find their mushroom through its placement index, so that index must match
 * across machines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;
using VRShooter.Paths;

namespace VRShooter.Mushrooms
{
    /// <summary>Owns the level's mushrooms: clears the field and reforms a level pattern in staged waves.</summary>
    public class MushroomField : MonoBehaviour
    {
        public static MushroomField Instance { get; private set; }

        [Header("Prefab")]
        public GameObject mushroomPrefab;

        [Header("VFX")]
        public GameObject spawnVFX;
        public GameObject clearVFX;

        [Header("Animation")]
        [Tooltip("Delay between each mushroom popping in, in placement order.")]
        public float spawnStagger = 0.025f;
        [Tooltip("Delay between each mushroom vanishing during a clear.")]
        public float clearStagger = 0.015f;
        public float popInDuration = 0.28f;

        [Header("Placement")]
        public float mushroomY = 0f;

        [Header("Level Colour")]
        [Tooltip("Tint each level's mushrooms with that level's colour so the field itself says which level is being played.")]
        public bool tintByLevel = true;

        /// <summary>
        /// Holds every mushroom placed since the last clear, including ones already shot and
        /// deactivated; ClearField is the only place that removes them.
        /// </summary>
        private readonly List<Mushroom> _active = new List<Mushroom>();
        private Transform _parent;
        /// <summary>
        /// At least 1 once Reform has run; both the layout seed and the egg chance read it.
        /// </summary>
        private int levelNumberForSpawn = 1;
        private VRShooter.Enemies.WaveDirector _waveDirector;
        /// <summary>
        /// Set only by RestartReform and never reset, so after the first restart every later one
        /// stops all of this component's coroutines first.
        /// </summary>
        private Coroutine _reformRoutine;
        private Color _levelTint = Color.white;

        public int RemainingCount
        {
            get
            {
                // Counts only active mushrooms; a shot mushroom stays active for its short flash
                // delay before Mushroom deactivates it, so it still counts until then.
                int n = 0;
                foreach (var m in _active)
                    if (m != null && m.gameObject.activeSelf) n++;
                return n;
            }
        }

        public Mushroom RandomStanding()
        {
            var standing = new List<Mushroom>();
            foreach (var m in _active)
                if (m != null && m.gameObject.activeSelf) standing.Add(m);
            return standing.Count == 0 ? null : standing[Random.Range(0, standing.Count)];
        }


        private void Awake()
        {
            // Whichever field awakes last becomes Instance; OnDestroy clears it only if it still
            // points here.
            Instance = this;
            var holder = new GameObject("~Mushrooms");
            _parent = holder.transform;
            // Passing false keeps the holder at the field's local origin rather than preserving
            // its world position.
            _parent.SetParent(transform, false);
            _waveDirector = FindObjectOfType<VRShooter.Enemies.WaveDirector>();
        }


        private void Start()
        {
            var gs = NetworkGameState.Instance;
            if (gs != null) gs.PushMushroomFieldTo(this);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ========== PUBLIC ENTRY POINTS ==========

        public IEnumerator ClearAndReform(LevelDefinition level, DifficultyProfile difficulty, PlayfieldBounds bounds)
        {
            int count = level.mushroomCount;
            // Mathf.RoundToInt rounds halves to even: 40 × 1.25 gives 50, while 10 × 0.25 = 2.5
            // gives 2.
            if (difficulty != null) count = Mathf.RoundToInt(count * difficulty.mushroomDensityMultiplier);
            // A negative multiplier would give a negative count, so it is clamped to zero.
            count = Mathf.Max(0, count);

            int levelNumber = level != null ? level.levelNumber : 1;

            // Ship the arguments the layout runs on, so every client rebuilds the same field.
            var gs = NetworkGameState.Instance;
            if (gs != null && gs.IsServer)
                gs.BroadcastMushroomField(levelNumber, (int)level.mushroomPattern, count, bounds);

            yield return StartCoroutine(Reform(levelNumber, level.mushroomPattern, count, bounds));
        }

        /// <summary>
        /// Seed-driven entry point so every client builds the identical field.
        /// The colour is derived from the level number.
        /// </summary>
        public IEnumerator Reform(int levelNumber, MushroomPatternType pattern, int count, PlayfieldBounds bounds)
        {
            // A level number of 0 or below is treated as level 1, so it gets level 1's colour and
            // seed.
            levelNumberForSpawn = Mathf.Max(1, levelNumber);
            _levelTint = LevelPalette.ForLevel(levelNumberForSpawn);

            yield return StartCoroutine(ClearField());

            // For level 3 the seed is 3 × 7919 = 23757.
            int seed = levelNumberForSpawn * 7919;
            var positions = MushroomPatternGenerator.Generate(pattern, Mathf.Max(0, count), bounds, seed);
            yield return StartCoroutine(SpawnPattern(positions));

            AudioManager.PlaySfx(AudioEvent.MushroomFieldForm);
        }

        /// <summary>Restart a clear/reform, stopping one that is still running.</summary>
        public void RestartReform(int levelNumber, MushroomPatternType pattern, int count, PlayfieldBounds bounds)
        {
            // Stopping the outer routine alone would not stop the nested Clear, Spawn or PopIn
            // coroutines it started, so every routine of the field is stopped.
            if (_reformRoutine != null) StopAllCoroutines();
            // Stopping everything also halts any ClearField, SpawnPattern or PopIn already under
            // way.
            _reformRoutine = StartCoroutine(Reform(levelNumber, pattern, count, bounds));
        }

        public Mushroom At(int placementIndex)
        {
            for (int i = 0; i < _active.Count; i++)
            {
                var m = _active[i];
                // Returns the first match, or null once ClearField has removed the mushroom.
                if (m != null && m.placementIndex == placementIndex) return m;
            }
            return null;
        }

        /// <summary>Apply a replicated hit to the mushroom at the given placement index.</summary>
        public void ApplyReplicatedHit(int placementIndex, int damage)
        {
            var m = At(placementIndex);
            // Calls ApplyDamage rather than Hurt, so a replicated hit is not sent back to the
            // server or broadcast again; a mushroom already destroyed ignores it.
            if (m != null) m.ApplyDamage(damage);
        }

        public IEnumerator ClearField()
        {
            if (_active.Count == 0) yield break;

            // Animate removal in placement order: each mushroom vanishes with a burst.
            for (int i = 0; i < _active.Count; i++)
            {
                var m = _active[i];
                // Mushrooms already shot are skipped so no burst appears where nothing stands.
                if (m == null || !m.gameObject.activeSelf) continue;

                if (clearVFX != null)
                    Instantiate(clearVFX, m.transform.position, Quaternion.identity);
                MobilePixelFirework.SpawnSparkle(m.transform.position + Vector3.up * 0.35f, _levelTint, 0.85f, false);

                m.gameObject.SetActive(false);

                // Uses scaled time, unlike the real-time flash delay inside Mushroom.
                if (clearStagger > 0f)
                    yield return new WaitForSeconds(clearStagger);
            }

            // The second pass destroys all entries, hidden ones too, and empties the list so the
            // next spawn starts placement indices at 0 again.
            foreach (var m in _active)
                if (m != null) Destroy(m.gameObject);
            _active.Clear();
        }

        // ========== SPAWNING ==========

        private IEnumerator SpawnPattern(List<Vector2> positions)
        {
            if (mushroomPrefab == null)
            {
                // The old field is already cleared by now, so the level gets no mushrooms, and
                // Reform still plays the form sound.
                Debug.LogWarning("[MushroomField] No mushroom prefab assigned.");
                yield break;
            }

            for (int i = 0; i < positions.Count; i++)
            {
                var p = positions[i];
                // The pattern's 2D y coordinate becomes world z; height is the fixed mushroomY.
                var pos = new Vector3(p.x, mushroomY, p.y);

                var go = Instantiate(mushroomPrefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), _parent);

                var m = go.GetComponent<Mushroom>();
                if (m == null) m = go.AddComponent<Mushroom>();
                // The index into positions is also the mushroom's index in the freshly cleared
                // _active list.
                m.placementIndex = i;
                _active.Add(m);

                // Hidden worm eggs arrive from level 4 on, and never on a client.
                if (levelNumberForSpawn >= 4
                    && _waveDirector != null
                    && !NetworkGameState.IsSpectatingClient)
                {
                    // Level 4 gives 0.018, level 6 gives 0.034, and level 12 gives 0.082; from
                    // level 13 (0.09) the cap of 0.085 applies.
                    float eggChance = Mathf.Min(0.085f, 0.018f + (levelNumberForSpawn - 4) * 0.008f);
                    if (Random.value < eggChance)
                        VRShooter.Enemies.WormEgg.HideIn(go.transform, _waveDirector, levelNumberForSpawn);
                }

                if (tintByLevel)
                    ApplyLevelTint(go);

                if (spawnVFX != null)
                    Instantiate(spawnVFX, pos, Quaternion.identity);
                MobilePixelFirework.SpawnSparkle(pos + Vector3.up * 0.30f, _levelTint, 0.90f, true);

                // Each pop-in runs on its own; the spawn loop waits only for spawnStagger, not for
                // the animation.
                StartCoroutine(PopIn(go.transform));

                if (spawnStagger > 0f)
                    yield return new WaitForSeconds(spawnStagger);
            }
        }

        // ========== LEVEL COLOUR ==========

        private MaterialPropertyBlock _tintBlock;

        /// <summary>
        /// Tint a placed mushroom with the level's colour. Only the colours go through a
        /// MaterialPropertyBlock; particle and trail renderers are left alone.
        /// </summary>
        private void ApplyLevelTint(GameObject mushroom)
        {
            if (mushroom == null) return;

            var mush = mushroom.GetComponent<Mushroom>();
            if (mush != null)
            {
                // Routes through Mushroom so every renderer gets the same tint and the
                // damage flash restore never silently drops it.
                mush.SetLevelTint(_levelTint);
                return;
            }

            // One block is reused for every renderer and cleared each time so no earlier values
            // carry over; strength is fixed at 1 here instead of a per-mushroom setting.
            if (_tintBlock == null) _tintBlock = new MaterialPropertyBlock();

            foreach (var r in mushroom.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer) continue;

                _tintBlock.Clear();
                _tintBlock.SetColor("_LevelTint", _levelTint);
                _tintBlock.SetFloat("_LevelTintStrength", 1f);
                r.SetPropertyBlock(_tintBlock);
            }
        }

        private IEnumerator PopIn(Transform t)
        {
            if (t == null) yield break;
            // The prefab's spawned scale is the target size the animation grows toward.
            Vector3 full = t.localScale;
            float elapsed = 0f;
            // Stops early if the mushroom is destroyed mid-animation, for example by a clear.
            while (elapsed < popInDuration && t != null)
            {
                elapsed += Time.deltaTime;
                float k = Mathf.Clamp01(elapsed / popInDuration);
                // Ease-out pop with a small overshoot.
                float eased = 1f - Mathf.Pow(1f - k, 3f);
                // The sine bump peaks at k = 0.5, where 0.875 × 1.18 gives about 1.03 times full
                // size, and falls to zero at k = 1.
                float overshoot = 1f + Mathf.Sin(k * Mathf.PI) * 0.18f;
                t.localScale = full * eased * overshoot;
                yield return null;
            }
            // Snaps to the exact target in case the last frame's scale was not exactly full size.
            if (t != null) t.localScale = full;
        }

        public void Register(Mushroom m)
        {
            // Duplicates are ignored; a registered mushroom keeps its own placementIndex, -1
            // unless set elsewhere, so At finds it only by that value.
            if (m != null && !_active.Contains(m)) _active.Add(m);
        }
    }
}
