using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Net;
using VRShooter.UI;

namespace VRShooter.Player
{
    /// <summary>
    /// Player vitality, respawn and hit detection. An active shield absorbs a hit first.
    /// Otherwise the player's seat takes the hit: the player either respawns with a short,
    /// blinking invulnerability window or, once the seat is eliminated, stays down.
    /// </summary>
    public class PlayerHealth : MonoBehaviour
    {
        [Header("Respawn")]
        public float respawnDelay = 1.2f;

        [Header("Presentation")]
        public GameObject deathVFX;
        public GameObject shieldVFX;
        public Renderer[] blinkRenderers;

        int _assignedSeat = -1;
        public const float ShieldDuration = 30f;
        const float BubbleRadius = 1.35f;
        ShieldBubbleVFX _bubble;
        bool _invulnerable;
        bool _dead;
        Coroutine _eliminationRoutine;
        Coroutine _blinkRoutine;

        Renderer[] _renderers;
        Dictionary<Renderer, Material[]> _originalMaterials;
        WeaponController _weapon;
        GameObject _killer;
        string _killCause;

        /// <summary>The seat this player's HP lives in.</summary>
        public int Seat
        {
            get
            {
                // An explicit seat wins; otherwise the local seat is used, and seat 0 when no
                // GameManager exists.
                if (_assignedSeat >= 0) return _assignedSeat;
                GameManager gm = GameManager.Instance;
                return gm != null ? gm.LocalSeat : 0;
            }
        }

        /// <summary>
        /// Binds this player to a fixed seat; without one the local seat is used.
        /// </summary>
        public void AssignSeat(int seat)
        {
            _assignedSeat = seat;
        }

        /// <summary>True once this player is eliminated; cleared by Revive.</summary>
        public bool IsEliminated => _dead;

        public bool IsNetworkProxy { get; private set; }

        public void BecomeNetworkProxy()
        {
            IsNetworkProxy = true;
            // A proxy stays invulnerable locally for good, so its own hit path never applies
            // damage on this machine.
            _invulnerable = true;
        }

        /// <summary>Mirrors the downed state on a network proxy.</summary>
        public void SetProxyDowned(bool downed)
        {
            // Only proxies take their downed state from outside; a local player sets it from its
            // own hit and respawn flow.
            if (!IsNetworkProxy) return;
            IsDowned = downed;
        }

        void Awake()
        {
            // Original materials are captured once here so every later Restore can undo
            // CombatFlash, whichever renderers blink.
            _renderers = blinkRenderers != null && blinkRenderers.Length > 0
                ? blinkRenderers : GetComponentsInChildren<Renderer>(true);
            _originalMaterials = new Dictionary<Renderer, Material[]>();
            foreach (Renderer r in _renderers)
            {
                if (r != null) _originalMaterials[r] = r.sharedMaterials;
            }
            _weapon = GetComponentInChildren<WeaponController>(true);
        }

        public bool IsInvulnerable => _invulnerable;

        /// <summary>Seconds remaining on an active shield; zero when unshielded.</summary>
        public float ShieldTimeLeft { get; private set; }

        public bool HasShield => ShieldTimeLeft > 0f;

        public static bool IsShielded(Transform playerTransform)
        {
            if (playerTransform == null) return false;
            PlayerHealth health = playerTransform.GetComponentInParent<PlayerHealth>();
            if (health == null) health = playerTransform.GetComponentInChildren<PlayerHealth>(true);
            return health != null && health.HasShield;
        }

        public bool IsDowned { get; private set; }

        void OnEnable()
        {
            PlayerRegistry.Register(this);
            _dead = false;
            // A proxy comes back invulnerable; a local player comes back hittable.
            _invulnerable = IsNetworkProxy;
            IsDowned = false;
            // The shield is cleared without the break sound, since re-enabling is not a shield
            // loss.
            ClearShield(false);
            CombatFlash.Restore(_originalMaterials);
            SetRenderers(true);
        }

        void OnDisable()
        {
            PlayerRegistry.Unregister(this);
        }

        // ---- hit detection ----------------------------------------------------------------

        void OnTriggerEnter(Collider other) { TryTakeHit(other.gameObject); }
        void OnCollisionEnter(Collision collision) { TryTakeHit(collision.gameObject); }
        /// <summary>
        /// Stay repeats the check every physics step, so a hazard already overlapping still lands
        /// once the invulnerability window ends.
        /// </summary>
        void OnTriggerStay(Collider other) { TryTakeHit(other.gameObject); }

        /// <summary>Classifies a collider or collision body as a lethal enemy hit before delivery.</summary>
        void TryTakeHit(GameObject source)
        {
            if (source == null) return;
            // Proxies skip this gate because their hits are forwarded rather than applied, and the
            // forward path has its own cooldown.
            if (!IsNetworkProxy && (_dead || _invulnerable)) return;
            Transform root = source.transform.root;
            // The tag check on the root catches child colliders of an enemy whose own objects
            // carry no tag.
            bool enemy = source.CompareTag("Enemy") || root.CompareTag("Enemy") || source.GetComponentInParent<EnemyBase>() != null;
            bool projectile = source.CompareTag("ProjectileE") || root.CompareTag("ProjectileE");
            // Projectile wins over contact when a body matches both, so the kill cause reads as
            // enemy fire.
            if (enemy || projectile) TakeHit(source, projectile ? "ENEMY FIRE" : "CONTACT");
        }

        /// <summary>Called by projectiles / melee hazards hitting the player.</summary>
        public void TakeHit()
        {
            TakeHit(null, null);
        }

        /// <summary>Applies one enemy hit, absorbing it when a live shield is present.</summary>
        public void TakeHit(GameObject killer, string cause)
        {
            if (IsNetworkProxy)
            {
                // A hit on a remote player is passed to its owner instead of being applied here.
                ForwardHitToOwner(cause);
                return;
            }
            // Dead or invulnerable players ignore the hit entirely, shield included, so the shield
            // is not drained during the blink window.
            if (_dead || _invulnerable) return;
            if (HasShield)
            {
                // A shield absorbs every hit while it lasts; it is not consumed, only the timer
                // ends it. A body that stays in contact hits every step, so the absorb feedback
                // plays at most once per ShieldAbsorbCooldown.
                if (Time.unscaledTime < _nextShieldAbsorb) return;
                _nextShieldAbsorb = Time.unscaledTime + ShieldAbsorbCooldown;
                AbsorbWithShield();
                return;
            }
            // Set before any feedback so a second collision in the same frame cannot count as a
            // further hit.
            _invulnerable = true;

            GameManager gm = GameManager.Instance;
            AudioManager.PlaySfx(AudioEvent.PlayerHit);
            CombatFlash.Apply(_renderers);
            MobilePixelFirework.SpawnFirework(transform.position + Vector3.up * 0.4f, 1.25f);
            GameplayFeedback.HitStop(0.11f, 0.025f);
            IsDowned = true;
            _killer = killer; _killCause = cause;

            if (gm != null)
            {
                int seat = Seat;
                // The seat is charged first; elimination is read back from the seat afterwards, so
                // it reflects this hit.
                gm.OnPlayerHit(seat);
                if (gm.Seats.IsEliminated(seat))
                {
                    // The whole player is eliminated. Leave the flash briefly visible before the final KO.
                    _dead = true;
                    AudioManager.PlaySfx(AudioEvent.PlayerDeath);
                    // Kept so WatchForRevival can stop the KO sequence if the seat comes back.
                    _eliminationRoutine = StartCoroutine(HideAfterDeathFlash());
                }
                else
                {
                    // Respawn after a short downtime.
                    StartCoroutine(RespawnRoutine());
                }
            }
            else
            {
                // Without a GameManager there is no seat to eliminate, so the player always
                // respawns.
                StartCoroutine(RespawnRoutine());
            }
        }

        void ForwardHitToOwner(string cause)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Only the server forwards, so one hit produces one notification to the owner.
            if (net == null || !net.IsServer) return;
            if (Time.unscaledTime < _nextProxyHit) return;

            NetworkPlayer player = GetComponent<NetworkPlayer>();
            if (player == null) return;
            // The cooldown starts only once a NetworkPlayer is found; with 0.5 s, overlapping
            // colliders hitting a proxy send at most two notices per second.
            _nextProxyHit = Time.unscaledTime + ProxyHitCooldown;
            player.NotifyOwnerHit(cause);
        }

        /// <summary>Revives the player at their current position.</summary>
        public void Revive()
        {
            // Stops respawn, blink and KO routines together so none of them can hide the player
            // again after the revive.
            StopAllCoroutines();
            _blinkRoutine = null;
            _dead = false;
            _invulnerable = IsNetworkProxy;
            IsDowned = false;
            ClearShield(false);
            CombatFlash.Restore(_originalMaterials);
            SetRenderers(true);
        }

        // ---- shield upgrade ---------------------------------------------------------------

        /// <summary>
        /// Grants the shield, or refreshes it with a flare when one is already active.
        /// </summary>
        public void GrantShield(float duration = ShieldDuration)
        {
            bool refreshed = HasShield;
            // Refreshing replaces the remaining time rather than adding to it; the 0.1 s floor
            // keeps a zero or negative duration from leaving HasShield false.
            ShieldTimeLeft = Mathf.Max(0.1f, duration);
            AudioManager.PlaySfx(AudioEvent.ShieldGained);
            if (shieldVFX != null) shieldVFX.SetActive(true);
            ShieldStatusUI.NoteDuration(ShieldTimeLeft);

            if (_bubble == null) _bubble = ShieldBubbleVFX.Attach(gameObject, BubbleRadius);
            if (_bubble != null)
            {
                _bubble.SetVisible(true);
                if (refreshed) _bubble.Flare();
            }
        }

        /// <summary>Keeps the registry entry, watches for revival and counts the shield down.</summary>
        void Update()
        {
            // Re-register if the registry lost this player.
            if (!PlayerRegistry.Contains(this)) PlayerRegistry.Register(this);
            WatchForRevival();

            if (ShieldTimeLeft <= 0f) return;
            // Unscaled time, so HitStop and other time-scale changes do not stretch the shield.
            ShieldTimeLeft -= Time.unscaledDeltaTime;
            if (_bubble != null) _bubble.Tick(ShieldTimeLeft);
            // Only a natural expiry announces the break; Revive and OnEnable clear silently.
            if (ShieldTimeLeft <= 0f) ClearShield(true);
        }

        /// <summary>
        /// Brings a dead player back once their seat is no longer eliminated and the game is not over.
        /// </summary>
        void WatchForRevival()
        {
            // Proxies are revived by their owner, not by local seat state.
            if (!_dead || IsNetworkProxy) return;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.State == GameState.GameOver) return;
            // Revival waits until the seat is no longer eliminated, after which the player
            // respawns without the kill replay.
            if (gm.Seats.IsEliminated(Seat)) return;

            _dead = false;
            if (_eliminationRoutine != null)
            {
                StopCoroutine(_eliminationRoutine);
                _eliminationRoutine = null;
            }
            StartCoroutine(RespawnRoutine(false));
        }

        void AbsorbWithShield()
        {
            if (_bubble != null) _bubble.Flare();
            AudioManager.PlaySfx(AudioEvent.ShieldBroken);
            GameplayFeedback.HitStop(0.03f, 0.04f);
            MobilePixelFirework.SpawnHit(transform.position + Vector3.up * 0.8f, Vector3.up,
                true, new Color(0.32f, 0.78f, 1f));
        }

        void ClearShield(bool announce)
        {
            ShieldTimeLeft = 0f;
            if (shieldVFX != null) shieldVFX.SetActive(false);
            if (_bubble != null) _bubble.SetVisible(false);
            if (announce) AudioManager.PlaySfx(AudioEvent.ShieldBroken);
        }

        IEnumerator RespawnRoutine()
        {
            return RespawnRoutine(true);
        }

        /// <summary>
        /// Shows the kill flash, optionally replays the killer's attack, then fades into the normal
        /// respawn invulnerability.
        /// </summary>
        IEnumerator RespawnRoutine(bool replayDeath)
        {
            _invulnerable = true;
            // 0.075 s matches HideAfterDeathFlash so the hit flash shows for the same time before
            // the player vanishes; the remaining wait keeps the total at respawnDelay, e.g. 1.2 s
            // gives 0.075 + 1.125.
            yield return new WaitForSecondsRealtime(0.075f);
            CombatFlash.Restore(_originalMaterials);
            SetRenderers(false);
            yield return new WaitForSecondsRealtime(Mathf.Max(0f, respawnDelay - 0.075f));

            if (replayDeath)
                yield return KillCam.PlayAndWait(transform, _killer, _killCause);

            SetRenderers(true);
            IsDowned = false;
            AudioManager.PlaySfx(AudioEvent.PlayerRespawn);

            GameManager gm = GameManager.Instance;
            // Falls back to 2 s of invulnerability when no difficulty settings are available.
            float invuln = gm != null && gm.Difficulty != null ? gm.Difficulty.invulnerabilityTime : 2f;
            yield return StartCoroutine(InvulnerabilityWindow(invuln));
        }

        IEnumerator RestoreFlashAfter(float duration)
        {
            yield return new WaitForSecondsRealtime(duration);
            CombatFlash.Restore(_originalMaterials);
        }

        IEnumerator HideAfterDeathFlash()
        {
            yield return new WaitForSecondsRealtime(0.075f);
            CombatFlash.Restore(_originalMaterials);
            SetRenderers(false);
            yield return KillCam.PlayAndWait(transform, _killer, _killCause);
        }

        IEnumerator InvulnerabilityWindow(float duration)
        {
            _invulnerable = true;
            if (_blinkRoutine != null) StopCoroutine(_blinkRoutine);
            _blinkRoutine = StartCoroutine(Blink(duration));
            // Scaled time here, unlike the realtime waits above, so slow motion lengthens the
            // window; Blink uses the same clock so both end together.
            yield return new WaitForSeconds(duration);
            _invulnerable = false;
            // Renderers are forced visible at the end in case the window ends on a hidden blink
            // frame.
            SetRenderers(true);
            _blinkRoutine = null;
        }

        IEnumerator Blink(float duration)
        {
            float elapsed = 0f;
            bool visible = true;
            while (elapsed < duration)
            {
                visible = !visible;
                SetRenderers(visible);
                // Elapsed counts intervals rather than real time, e.g. 2 s at 0.1 s gives 20
                // toggles.
                elapsed += blinkInterval;
                yield return new WaitForSeconds(blinkInterval);
            }
            SetRenderers(true);
        }

        public float blinkInterval = 0.1f;

        void SetRenderers(bool visible)
        {
            if (_renderers == null) return;
            foreach (Renderer r in _renderers)
            {
                if (r != null) r.enabled = visible;
            }

            if (_weapon == null)
                _weapon = GetComponentInChildren<WeaponController>(true);
            if (_weapon != null)
                _weapon.SetWeaponVisible(visible);
        }

        const float ProxyHitCooldown = 0.5f;
        float _nextProxyHit;
        const float ShieldAbsorbCooldown = 0.5f;
        float _nextShieldAbsorb;
    }
}
