using System.Collections;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Net;

namespace VRShooter.Mushrooms
{
    /// <summary>
    /// A destructible mushroom on the field.
    /// </summary>
    [DisallowMultipleComponent]
    public class Mushroom : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Health, score and drop values are read fresh on every enable, so editing them in the
        /// prefab affects each reformed field.
        /// </summary>
        [Header("Stats")]
        public int maxHealth = 3;
        public int scoreValue = 25;

        /// <summary>
        /// Also the key a networked hit is sent under, so it has to match on every machine for hits
        /// to land on the same mushroom.
        /// </summary>
        [Header("Order")]
        [Tooltip("Set by MushroomField; drives the clear/reform animation order.")]
        public int placementIndex = -1;

        [Header("Presentation")]
        public Material flashMaterial;
        public GameObject destroyVFX;
        public GameObject hitVFX;
        public float flashDuration = 0.06f;

        [Header("Drops")]
        [Range(0f, 1f)] public float dropChance = 0.12f;
        public GameObject[] dropPrefabs;

        // The colour every level gives its field mushrooms. Driven by the MushroomField
        // with a material property block, so all mushrooms share one material.
        private int _health;
        /// <summary>
        /// Collected once in Awake, including inactive children, and reused by the flash, restore
        /// and tint paths.
        /// </summary>
        private Renderer[] _renderers;
        private Color _levelTint = Color.white;

        [Range(0f, 1f), Tooltip("How completely the level colour replaces the mushroom's own hue.")]
        public float tintStrength = 1f;

        /// <summary>
        /// Shared materials captured in Awake, before any flash swaps them, so a restore always
        /// returns to the prefab's own look.
        /// </summary>
        private System.Collections.Generic.Dictionary<Renderer, Material[]> _originalMaterials;
        private Coroutine _flashRoutine;
        private bool _destroyed;

        // Tint is re-pushed onto the renderers after the flash restore, so restore never
        // silently clears the level colour.
        private bool _tinted;
        private MaterialPropertyBlock _tintBlock;

        public void SetLevelTint(Color tint)
        {
            _levelTint = tint;
            _tinted    = true;
            PushTint();
        }

        /// <summary>
        /// Does nothing until SetLevelTint has been called at least once, so untinted mushrooms
        /// keep their plain material colour.
        /// </summary>
        private void PushTint()
        {
            if (!_tinted || _renderers == null) return;
            if (_tintBlock == null) _tintBlock = new MaterialPropertyBlock();

            foreach (var r in _renderers)
            {
                // Particle and trail renderers keep their own material.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer) continue;

                // Cleared for each renderer because one block is reused; a stale property from an
                // earlier renderer would otherwise carry over.
                _tintBlock.Clear();
                _tintBlock.SetColor("_LevelTint", _levelTint);
                _tintBlock.SetFloat("_LevelTintStrength", tintStrength);
                r.SetPropertyBlock(_tintBlock);
            }
        }

        /// <summary>
        /// Zero means no renderer carried a mesh, and shattering then falls back to a sparkle.
        /// </summary>
        private int _voxelCacheKey;

        private void Awake()
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
            _originalMaterials = new System.Collections.Generic.Dictionary<Renderer, Material[]>();
            foreach (var r in _renderers)
            {
                if (r != null) _originalMaterials[r] = r.sharedMaterials;
            }

            // Warm the health-independent voxel sample now, not on the first hit.
            _voxelCacheKey = 0;
            foreach (var r in _renderers)
            {
                var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                if (mf != null && mf.sharedMesh != null)
                {
                    _voxelCacheKey = mf.sharedMesh.GetInstanceID();
                    break;
                }
            }
            // Sampling here moves the cost to spawn time, so the first kill does not stall during
            // a hit stop.
            if (_voxelCacheKey != 0) VoxelShatterSampler.Get(transform, _voxelCacheKey);
        }

        private void OnEnable()
        {
            // Resets state on every activation, which is what lets a deactivated mushroom come
            // back whole when reused.
            _health    = maxHealth;
            _destroyed = false;
            RestoreMaterials();
            PushTint();
        }

        // ========== RANGED DAMAGE ==========

        public void Hurt(int damage)
        {
            // A second hit arriving after death, local or replicated, must not re-run destruction,
            // score or drops.
            if (_destroyed) return;

            var gs = NetworkGameState.Instance;

            // The client only reports the hit; the server applies it and broadcasts it back, which
            // then arrives through ApplyDamage.
            if (NetworkGameState.IsSpectatingClient)
            {
                // Mushrooms are server-authoritative too: a client that hit one must not
                // destroy it locally and fork the shared field.
                if (gs != null) gs.ReportMushroomHitServerRpc(placementIndex, damage);
                return;
            }

            // Server or offline play applies the damage at once, and the server then replicates it
            // to everyone else.
            ApplyDamage(damage);

            if (gs != null && gs.IsServer)
                gs.BroadcastMushroomHit(placementIndex, damage);
        }

        /// <summary>
        /// Entry point for replicated hits; it does not broadcast again, so a broadcast never
        /// bounces back and forth.
        /// </summary>
        public void ApplyDamage(int damage)
        {
            if (_destroyed) return;

            _health -= damage;

            AudioManager.PlaySfxAt(AudioEvent.MushroomHit, transform.position);
            Flash();
            // A killing hit holds twice as long, 0.07 against 0.035 seconds, so kills read heavier
            // than chip damage.
            GameplayFeedback.HitStop(_health <= 0 ? 0.07f : 0.035f, 0.025f);

            if (hitVFX != null)
                Instantiate(hitVFX, transform.position + Vector3.up * 0.4f, Quaternion.identity);

            // Damage larger than the remaining health still ends up here once, because the
            // _destroyed flag blocks any repeat.
            if (_health <= 0) DestroyMushroom();
        }

        // ========== FEEDBACK ==========

        private void Flash()
        {
            // A new hit restarts the flash, so rapid hits never leave two routines fighting over
            // the materials.
            if (_flashRoutine != null) StopCoroutine(_flashRoutine);
            _flashRoutine = StartCoroutine(FlashRoutine());
        }

        private IEnumerator FlashRoutine()
        {
            CombatFlash.Apply(_renderers);
            // Unscaled, so the flash still ends during a hit stop.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.045f, flashDuration));
            RestoreMaterials();
            _flashRoutine = null;
        }

        private void RestoreMaterials()
        {
            CombatFlash.Restore(_originalMaterials);
            // CombatFlash restores the raw materials; re-impose the level tint on top so a
            // flash never snaps a mushroom back to its un-tinted colour.
            PushTint();
        }

        // ========== DESTRUCTION ==========

        private void DestroyMushroom()
        {
            _destroyed = true;
            AudioManager.PlaySfxAt(AudioEvent.MushroomDestroy, transform.position);

            // Searched with inactive children included, so an egg hidden in a disabled child is
            // still released.
            var egg = GetComponentInChildren<WormEgg>(true);
            if (egg != null) egg.Release();

            if (destroyVFX != null)
                Instantiate(destroyVFX, transform.position, transform.rotation);

            SpawnShatter();

            // Pickups roll their drop chance only where Random is authoritative; clients would
            // roll different results.
            if (!NetworkGameState.IsSpectatingClient) TryDrop();

            // A client request is accepted by the server; crediting it here would double count.
            var gm = GameManager.Instance;
            if (!NetworkGameState.IsSpectatingClient && gm != null) gm.AddScore(scoreValue);

            // Keep the object inactive rather than Destroy()-ing it for real, so
            // OnEnable can restore it cleanly when the field reforms next level.
            StartCoroutine(DeactivateAfterFlash());
        }

        private IEnumerator DeactivateAfterFlash()
        {
            // The same minimum delay as the flash, so the white hit frame shows before the object
            // disappears.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.045f, flashDuration));
            // Materials and tint are reset before deactivating, so a reused object never
            // re-enables still flashing.
            RestoreMaterials();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Shatter the mushroom into tumbling voxel chunks, falling back to a sparkle when
        /// no voxel model is available.
        /// </summary>
        private void SpawnShatter()
        {
            var model = _voxelCacheKey != 0 ? VoxelShatterSampler.Get(transform, _voxelCacheKey) : null;
            if (model == null)
            {
                MobilePixelFirework.SpawnSparkle(transform.position + Vector3.up * 0.4f, _levelTint, 0.7f, true);
                return;
            }

            Color[] tintedColours = null;
            if (_tinted && model.Colours != null)
            {
                tintedColours = new Color[model.Colours.Length];
                // The 0.08 floor stops the division from exploding on a near-black tint. For
                // example a tint of luminance 0.5 and a voxel of luminance 0.25 gives half the
                // tint colour, keeping the model's light and shade.
                float targetLum = Mathf.Max(0.08f, Luminance(_levelTint));
                for (int i = 0; i < model.Colours.Length; i++)
                {
                    float lum = Luminance(model.Colours[i]);
                    var tinted = _levelTint * (lum / targetLum);
                    tinted.a = 1f;
                    // At strength 0 the original voxel colours are kept; at 1 they are fully
                    // replaced by the shaded tint.
                    tintedColours[i] = Color.Lerp(model.Colours[i], tinted, tintStrength);
                }
            }

            var fallback = _tinted ? _levelTint : Color.white;
            MobilePixelFirework.SpawnVoxelDisintegration(
                model, transform.localToWorldMatrix, fallback, Vector3.zero, 0.85f, tintedColours);
        }

        private static float Luminance(Color c) => c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;

        private void TryDrop()
        {
            if (dropPrefabs == null || dropPrefabs.Length == 0) return;
            // Random.value can return 1, so a dropChance of 1 drops every time and 0 drops almost
            // never.
            if (Random.value > dropChance) return;
            var prefab = dropPrefabs[Random.Range(0, dropPrefabs.Length)];
            if (prefab != null) Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }

        private void OnDisable()
        {
            if (_flashRoutine != null)
            {
                StopCoroutine(_flashRoutine);
                _flashRoutine = null;
            }
        }
    }
}
