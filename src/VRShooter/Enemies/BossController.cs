using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;
using VRShooter.Player;
using VRShooter.UI;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Multi-phase boss: hovers, weaves, and cycles through attack patterns based on
    /// its current health phase. Awards score and raises a defeat event when it dies.
    /// </summary>
    [DisallowMultipleComponent]
    public class BossController : NetworkBehaviour, IDamageable
    {
        [Header("Stats")]
        public int maxHealth = 260;
        public string bossName = "THE STINGER";

        [Header("Phases (ordered high threshold -> low)")]
        public List<BossPhase> phases = new List<BossPhase>();

        [Header("Movement")]
        public float hoverHeight = 6f;
        public float moveSpeed = 5f;
        [Tooltip("How far across the arena the boss patrols.")]
        public float patrolWidth = 8f;
        public float bobAmplitude = 0.6f;
        public float bobFrequency = 1.2f;
        [Tooltip("How far in front of the player the boss hovers between attacks. It used to sit at" +
                 " the back of the arena, which is what made the fight feel remote.")]
        public float standoffDistance = 14f;
        [Tooltip("Scales how quickly the boss tracks the player while patrolling. Below 1 it drifts" +
                 " rather than snapping across the arena to stay in front of you.")]
        [Header("Pacing")]
        [Range(0.2f, 1.5f)] public float patrolSpeedScale = 0.62f;
        [Tooltip("Stretches the strafe run. Above 1 the sweep is slower and readable.")]
        [Range(0.5f, 3f)] public float strafeDurationScale = 1.6f;
        [Tooltip("Stretches the slam dive and its retreat, so the drop can be dodged.")]
        [Range(0.5f, 3f)] public float slamDurationScale = 1.5f;
        [Tooltip("Scales the melee approach. Below 1 the boss closes at a speed the player can back" +
                 " away from.")]
        [Range(0.3f, 1.5f)] public float meleeApproachScale = 0.72f;
        [Tooltip("Quiet seconds owed after a ring or fan attack before the next one may start." +
                 " Stops swirl patterns chaining into a wall of projectiles.")]
        [Min(0f)] public float swirlCooldown = 1.35f;

        [Header("Pincer Spikes")]
        [Tooltip("How many lanes the pincers fire down.")]
        [Min(1)] public int spikeLanes = 3;
        [Tooltip("Total spread of the lane fan, in degrees.")]
        public float spikeSpread = 34f;
        [Tooltip("Seconds the lanes are drawn on the ground before the spikes fire. This is the" +
                 " whole point of the move - it is dodgeable because you saw it.")]
        public float spikeIndicatorTime = 0.95f;
        [Tooltip("Spikes travel faster than ordinary boss fire; the tell is what balances it.")]
        public float spikeSpeedMultiplier = 1.8f;
        const float LungeSpeed = 6f;

        [Header("Swarm Retreat")]
        [Tooltip("Health regained per second while the boss is hanging back behind a swarm.")]
        public float swarmRegenPerSecond = 6f;
        [Tooltip("Ceiling on regen, as a fraction of max health. The boss cannot heal past this" +
                 " no matter how long the swarm survives.")]
        [Range(0f, 1f)] public float swarmRegenCeiling = 0.85f;
        [Tooltip("Hard cap on the retreat, in seconds. A swarm the player ignores must not park" +
                 " the boss out of reach forever.")]
        public float swarmRetreatTimeout = 18f;

        // A lane is only this long - past that the spike is off the screen and stops being a threat.
        const float SpikeLaneLength = 34f;
        [Header("Melee Timing")]
        [Tooltip("Quiet seconds owed between firing and closing for a swing. Without it the boss" +
                 " went from a volley straight into a strike with no beat to read.")]
        [Min(0f)] public float meleeLeadIn = 1.25f;

        [Tooltip("Damage that has to land during the wind-up hold to break the swing. Weak point" +
                 " hits are multiplied before they reach this, so hitting the raised arm breaks it" +
                 " far faster than body fire.")]
        [Min(1)] public int swingBreakDamage = 14;
        [Tooltip("Seconds the boss is stunned and open after its swing is broken.")]
        public float swingBreakStagger = 2.2f;
        [Header("Melee")]
        [Tooltip("Distance from the player the boss closes to before winding up.")]
        public float strikeRange = 5.2f;
        [Tooltip("How fast the boss closes the gap for a strike.")]
        public float approachSpeed = 15f;
        [Tooltip("Height the boss drops to so the swing passes through the player.")]
        public float strikeHeight = 3.4f;

        [Tooltip("Seconds the wind-up is held at the top of the arc, arms straining. Scaled down in" +
                 " later phases so the tell gets tighter.")]
        public float holdDuration = 1.15f;
        [Tooltip("Point in the wind-up clip where the arm is fully cocked and the hold begins.")]
        [Range(0.3f, 1f)] public float holdAtClipTime = 0.82f;
        [Tooltip("Seconds after the swing is released during which contact hurts.")]
        public float strikeActiveWindow = 0.28f;
        [Tooltip("Horizontal reach of the swing. Anything within this on the ground plane when" +
                 " the arm comes down is hit.")]
        public float strikeRadius = 4.6f;

        [Tooltip("How far ABOVE the player's head the swinging hand may still be and count as a" +
                 " connection. The arm comes down from above, so the contact point is legitimately" +
                 " over their head for most of the arc.")]
        public float strikeVerticalReach = 3.6f;
        [Tooltip("Seconds the boss stays low and open after a swing. This is the punish window.")]
        public float recoverDuration = 1.1f;

        [Header("Melee IK")]
        [Tooltip("Left arm chain: shoulder, forearm, hand. Auto-found on the Stinger rig.")]
        public Transform leftShoulder, leftArm, leftHand;
        public Transform rightShoulder, rightArm, rightHand;

        [Header("Combat")]
        public GameObject projectilePrefab;
        public float projectileSpeed = 13f;
        public Transform[] muzzles;
        public Material telegraphMaterial;
        [Tooltip("Seconds the boss flashes/winds up before an attack lands.")]
        [Header("Telegraph")]
        public float telegraphDuration = 0.55f;

        [Header("Presentation")]
        public GameObject deathVFX;
        public GameObject hitVFX;
        public GameObject phaseChangeVFX;
        public Material flashMaterial;
        public float flashDuration = 0.05f;

        [Header("Weak Points")]
        [Tooltip("Optional child colliders that take bonus damage.")]
        public BossWeakPoint[] weakPoints;

        int _health;
        int _scaledMaxHealth;
        int _phaseIndex = -1;
        BossAttack _lastAttack = BossAttack.MeleeStrike;

        // Network mirrors of the two gauges a joining client needs. The client never runs the
        // combat logic, so without these its bars sat frozen at the values Initialise() set.
        readonly NetworkVariable<int> _netHealth = new NetworkVariable<int>();
        readonly NetworkVariable<int> _netMaxHealth = new NetworkVariable<int>();
        DifficultyProfile _difficulty;
        PlayfieldBounds _bounds;
        Transform _player;
        WaveDirector _director;
        Renderer[] _renderers;
        Dictionary<Renderer, Material[]> _originalMaterials;
        Coroutine _flashRoutine;
        Coroutine _behaviourRoutine;
        Animator _animator;
        float _patrolPhase;
        bool _busy;
        Vector3 _homePos;

        // Melee IK: one chain per arm; only the arm doing the swing is driven.
        BossArmIK _leftIK, _rightIK;
        // Whether the chosen arm is in its swing right now. Set by the strike routine and decided by
        // the melee approach rather than by where the boss happens to be, because the two no longer
        // coincide - the boss closes to arm's reach before it will swing.
        bool _swingActive;
        bool _swingConnected;
        // The melee routine owns the boss's position while it runs, so patrol movement and
        // retargeting stand aside.
        bool _meleeControlsPosition;

        // Set while the wind-up is held; damage taken in that time counts toward breaking the swing.
        bool _armCharging;
        int _armChargeDamage;
        bool _hasAttacked;
        Transform _swingHand;

        // Client side: the boss runs no combat and no movement, and mirrors health instead.
        bool _clientMirror;

        // Countdown to re-picking which player to follow when more than one is present.
        float _retargetTimer;

        // Fired whenever health changes (0..1).
        public event Action<float> OnHealthChanged;
        // Fired on phase transition with the new phase index and configuration.
        public event Action<int, BossPhase> OnPhaseChanged;
        // Fired when the boss dies.
        public event Action OnBossDefeated;
        // Fired once the boss is set up, so observers can subscribe regardless of order.
        public event Action<BossController> OnBossSpawned;

        // Expose for UI binding & attack manager hookup.
        public bool IsAlive => _health > 0;
        public float HealthFraction => _scaledMaxHealth <= 0 ? 0f : (float)_health / _scaledMaxHealth;
        public BossPhase CurrentPhase => _phaseIndex < 0 || _phaseIndex >= phases.Count ? null : phases[_phaseIndex];

        public static BossController Active { get; private set; }

        // Health and max health become network state the moment the boss exists, so a client
        // joining during the fight reads the same gauges the host does instead of a frozen copy.
        // Positioning is still the host's - only these two values are mirrored.
        public override void OnNetworkSpawn()
        {
            // The host pushes whatever Initialise already computed; if Initialise runs after
            // spawn, RaiseHealth pushes the values again.
            if (IsServer)
            {
                _netMaxHealth.Value = _scaledMaxHealth;
                _netHealth.Value = _health;
                return;
            }

            _clientMirror = true;
            // A client only mirrors: it subscribes to the replicated gauges and never starts
            // BehaviourLoop, since Initialise is not what drives it.
            _netHealth.OnValueChanged += HandleNetHealthChanged;
            _netMaxHealth.OnValueChanged += HandleNetMaxHealthChanged;
            // Seed from the replicated values at spawn; OnValueChanged only fires on later
            // changes, so without this a late joiner would show stale gauges until the next hit.
            _scaledMaxHealth = _netMaxHealth.Value;
            _health = _netHealth.Value;

            Active = this;
            OnBossSpawned?.Invoke(this);
            RaiseHealth();
            // Forced so the phase event fires once for the joining client even if the index
            // matches the default; force also suppresses the phase-change VFX.
            EvaluatePhase(force: true);
        }

        public override void OnNetworkDespawn()
        {
            if (!IsServer)
            {
                _netHealth.OnValueChanged -= HandleNetHealthChanged;
                _netMaxHealth.OnValueChanged -= HandleNetMaxHealthChanged;
            }
            if (Active == this) Active = null;
        }

        void HandleNetHealthChanged(int previous, int current)
        {
            _health = current;
            RaiseHealth();

            if (current <= 0)
            {
                // Only the transition from alive to dead plays the death, so a repeated zero or a
                // join after death does not run Die again.
                if (previous > 0) Die();
                return;
            }
            EvaluatePhase(force: false);
        }

        void HandleNetMaxHealthChanged(int previous, int current)
        {
            _scaledMaxHealth = current;
            RaiseHealth();
        }

        void Awake()
        {
            _animator = GetComponentInChildren<Animator>();
            _renderers = GetComponentsInChildren<Renderer>(true);
            _originalMaterials = new Dictionary<Renderer, Material[]>();
            // Shared materials are cached once so flashes and telegraphs can always be undone to
            // this exact state.
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                _originalMaterials[r] = r.sharedMaterials;
            }
            if (weakPoints != null)
            {
                foreach (var wp in weakPoints)
                {
                    if (wp == null) continue;
                    // Each weak point reports to this boss; null entries are skipped.
                    wp.Owner = this;
                }
            }

            SetupArmIK();
        }

        /// <summary>
        /// Resolves the two swing chains from the Stinger rig and wires an IK on each. The hand is
        /// the effector and is pinned where the arm held it during the wind-up, so the clip's own
        /// strike motion - the down-and-forward swing - is cancelled while the arm is held cocked.
        /// </summary>
        void SetupArmIK()
        {
            if (leftShoulder == null) leftShoulder = FindBone("LShoulder");
            if (leftArm == null) leftArm = FindBone("LArm");
            if (leftHand == null) leftHand = FindBone("LHand");
            if (rightShoulder == null) rightShoulder = FindBone("RShoulder");
            if (rightArm == null) rightArm = FindBone("RArm");
            if (rightHand == null) rightHand = FindBone("RHand");

            // Both elbows use an upward pole hint.
            _leftIK = CreateArmIK("L", leftShoulder, leftArm, leftHand, Vector3.up);
            _rightIK = CreateArmIK("R", rightShoulder, rightArm, rightHand, Vector3.up);
        }

        BossArmIK CreateArmIK(string label, Transform upper, Transform mid, Transform tip, Vector3 pole)
        {
            // A rig missing any bone of a chain gets no IK for that arm; every user checks for
            // null.
            if (upper == null || mid == null || tip == null) return null;
            var go = new GameObject("~ArmIK_" + label);
            go.transform.SetParent(transform, false);
            var ik = go.AddComponent<BossArmIK>();
            ik.root = transform;
            ik.upper = upper;
            ik.mid = mid;
            ik.tip = tip;
            ik.poleHint = pole;
            // Weight starts at zero so the chain leaves the animation untouched until a strike
            // takes it over.
            ik.weight = 0f;
            return ik;
        }

        Transform FindBone(string boneName)
        {
            // Searches inactive children too; returns the first transform with that exact name.
            var all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i].name == boneName) return all[i];
            return null;
        }

        public void Initialise(DifficultyProfile difficulty, PlayfieldBounds bounds, Transform player, WaveDirector director)
        {
            _difficulty = difficulty;
            _bounds = bounds;
            _player = player;
            _director = director;
            float healthMul = difficulty != null ? difficulty.bossHealthMultiplier : 1f;
            // Floored at 1 so a zero or tiny multiplier still leaves a boss that can be killed.
            // Example: 260 x 1.5 gives 390.
            _scaledMaxHealth = Mathf.Max(1, Mathf.RoundToInt(maxHealth * healthMul));
            _health = _scaledMaxHealth;

            // Without a player, standoff is measured from the near edge of the bounds instead.
            _homePos = new Vector3(0, hoverHeight, player != null ? player.position.z + standoffDistance : bounds.nearZ + standoffDistance);
            // Starts 8 units further along +Z than home so patrol movement carries it in.
            transform.position = _homePos + Vector3.forward * 8f;  // Arrive from the back.

            Active = this;
            OnBossSpawned?.Invoke(this);

            RaiseHealth();
            EvaluatePhase(force: true);
            // Only the host calls Initialise, so only the host runs the attack loop.
            _behaviourRoutine = StartCoroutine(BehaviourLoop());
        }

        void Update()
        {
            // The host owns positioning and replicates it through NetworkTransform. A client
            // running its own copy of this logic would show two bosses disagreeing every frame.
            if (_clientMirror) return;
            if (!IsAlive)
            {
                return;
            }

            // Alone, the player is the only target and the boss keeps them centred. With two or more
            // players the boss follows whoever is nearest to it. Kept rare, because chasing a target
            // every frame would walk the boss around.
            if (PlayerRegistry.Count >= 2 && !_meleeControlsPosition)
            {
                _retargetTimer -= Time.deltaTime;
                if (_retargetTimer <= 0f)
                {
                    // Re-picked every 0.8 seconds.
                    _retargetTimer = 0.8f;
                    var focus = PlayerRegistry.NearestTo(transform.position);
                    if (focus != null) _player = focus;
                }
            }

            // With no player, patrol and facing both stop but the patrol clock does not advance.
            if (_player == null) return;
            _patrolPhase += Time.deltaTime;
            if (!_busy && !_meleeControlsPosition)
            {
                var phase = CurrentPhase;
                float speedMul = phase != null ? phase.speedMultiplier : 1f;
                // Softened: the boss used to snap almost straight at the player's X every few frames.
                float lateral = Mathf.Sin(_patrolPhase * 0.5f * speedMul * patrolSpeedScale) * patrolWidth;
                // Pulled a quarter of the way toward the player's X, then kept 2 units inside the
                // arena.
                lateral = Mathf.Lerp(lateral, _player.position.x, 0.25f);
                lateral = Mathf.Clamp(lateral, _bounds.minX + 2f, _bounds.maxX - 2f);

                float bob = hoverHeight + Mathf.Sin(_patrolPhase * bobFrequency) * bobAmplitude;
                var target = new Vector3(lateral, bob, _player.position.z + standoffDistance);
                // Exponential smoothing so the follow rate does not depend on frame rate. Example:
                // at 5 x 0.62 x 0.35, about 1.09 per second, each second closes roughly two thirds
                // of the gap.
                transform.position = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-moveSpeed * speedMul * patrolSpeedScale * 0.35f * Time.deltaTime));
            }

            // Face the player.
            var look = _player.position - transform.position;
            look.y = 0;
            if (look.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look, Vector3.up), 1f - Mathf.Exp(-4f * Time.deltaTime));
            }
        }

        /// <summary>
        /// Fires an animator trigger only when it exists, so a rig with only partial motion still
        /// plays its clips rather than warning about missing parameters.
        /// </summary>
        void SafeTrigger(string param)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null) return;
            // Scans the controller's parameters so only a trigger with this exact name and type is
            // set.
            foreach (var p in _animator.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == param)
                {
                    _animator.SetTrigger(param);
                    return;
                }
        }

        void SafeBool(string param, bool value)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null) return;
            foreach (var p in _animator.parameters)
                if (p.type == AnimatorControllerParameterType.Bool && p.name == param)
                {
                    _animator.SetBool(param, value);
                    return;
                }
        }

        void EvaluatePhase(bool force = false)
        {
            if (phases == null || phases.Count == 0) return;
            float frac = HealthFraction;
            int newIndex = 0;
            for (int i = 0; i < phases.Count; i++)
            {
                // Phases are ordered from high threshold to low, so the last phase whose threshold
                // the fraction is at or under wins. Example: thresholds 1, 0.6, 0.3 at 50% health
                // gives index 1. If none match, phase 0 is used.
                if (frac <= phases[i].healthThreshold) newIndex = i;
            }
            // Health only ever moves the index through this check, so repeated hits inside one
            // phase raise no event.
            if (newIndex == _phaseIndex && !force) return;
            _phaseIndex = newIndex;
            var phase = CurrentPhase;
            if (phaseChangeVFX != null && !force)
                Instantiate(phaseChangeVFX, transform.position, Quaternion.identity);
            OnPhaseChanged?.Invoke(_phaseIndex, phase);
        }

        IEnumerator BehaviourLoop()
        {
            // Brief grace period before the opening act.
            yield return new WaitForSeconds(1.6f);

            while (IsAlive)
            {
                var phase = CurrentPhase;
                // A phase with no attacks just idles and re-checks each second.
                if (phase == null || phase.attacks.Count == 0)
                {
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                float rateMul = _difficulty != null ? _difficulty.bossAttackRateMultiplier : 1f;
                // A higher attack rate multiplier shortens the wait; floored at 0.05 so zero or
                // negative cannot divide badly. Example: 3s at 1.5x waits 2s.
                float interval = phase.attackInterval / Mathf.Max(0.05f, rateMul);
                yield return new WaitForSeconds(interval);
                if (!IsAlive) yield break;

                var picked = phase.attacks[UnityEngine.Random.Range(0, phase.attacks.Count)];

                // A melee swing no longer goes straight after the volley that preceded it. If the
                // previous action fired and the next is the close, spend a beat first.
                if (picked == BossAttack.MeleeStrike && _hasAttacked && _lastAttack != BossAttack.MeleeStrike && meleeLeadIn > 0f)
                {
                    yield return new WaitForSeconds(meleeLeadIn);
                    if (!IsAlive) yield break;
                }
                _lastAttack = picked;
                _hasAttacked = true;

                yield return StartCoroutine(PerformAttack(picked, phase));
            }
        }

        IEnumerator PerformAttack(BossAttack attack, BossPhase phase)
        {
            // _busy halts patrol movement for the whole attack, including the telegraph and any
            // swirl cooldown.
            _busy = true;
            yield return StartCoroutine(Telegraph());
            switch (attack)
            {
                case BossAttack.SpreadVolley:
                    yield return StartCoroutine(SpreadVolley(phase));
                    break;
                case BossAttack.AimedBurst:
                    yield return StartCoroutine(AimedBurst(phase));
                    break;
                case BossAttack.StrafeRun:
                    yield return StartCoroutine(StrafeRun(phase));
                    break;
                case BossAttack.SummonMinions:
                    yield return StartCoroutine(SummonMinions(phase));
                    break;
                case BossAttack.SlamDive:
                    yield return StartCoroutine(SlamDive(phase));
                    break;
                case BossAttack.RadialBurst:
                    yield return StartCoroutine(RadialBurst(phase));
                    break;
                case BossAttack.MeleeStrike:
                    yield return StartCoroutine(MeleeStrike(phase));
                    break;
                case BossAttack.PincerSpikes:
                    yield return StartCoroutine(PincerSpikes(phase));
                    break;
            }

            // The cooldown is served while still busy, so the boss also holds still through the
            // gap.
            if (IsSwirlAttack(attack) && swirlCooldown > 0f)
                yield return new WaitForSeconds(swirlCooldown);

            _busy = false;
        }

        /// <summary>
        /// The patterns that fire a ring or a fan of projectiles around the boss. Only these chain
        /// into one another badly enough to clutter the field, so only these owe the dodge beat.
        /// </summary>
        static bool IsSwirlAttack(BossAttack attack)
        {
            // SlamDive counts because it ends in a ring of shots.
            return attack == BossAttack.RadialBurst
                || attack == BossAttack.SpreadVolley
                || attack == BossAttack.SlamDive;
        }

        /// <summary>
        /// Melee strike. The boss closes to arm's reach, plays the wind-up and holds it with the
        /// swinging arm driven by IK, then releases the swing. Enough damage during the hold breaks
        /// the swing and staggers the boss; otherwise the swing is tested for contact and the boss
        /// eases back out to its standoff, open to punishment on the way.
        /// </summary>
        IEnumerator MeleeStrike(BossPhase phase)
        {
            if (_player == null) yield break;

            bool leftArmSwing = UnityEngine.Random.value < 0.5f;
            var ik = leftArmSwing ? _leftIK : _rightIK;
            _swingHand = leftArmSwing ? leftHand : rightHand;
            // Floored at 0.4 before the approach scale, so the hold and recovery divisors can
            // never reach zero: the smallest product is 0.4 x 0.3 = 0.12.
            float speedMul = phase != null ? Mathf.Max(0.4f, phase.speedMultiplier) : 1f;
            speedMul *= meleeApproachScale;

            _meleeControlsPosition = true;
            SafeBool("inAir", true);

            // Close to arm's reach first. The approach times out rather than chasing forever.
            float approachTimeout = 2.6f;
            float elapsed = 0f;
            while (elapsed < approachTimeout && IsAlive && _player != null)
            {
                elapsed += Time.deltaTime;
                Vector3 stand = StrikeStandPosition();
                transform.position = Vector3.MoveTowards(transform.position, stand, approachSpeed * speedMul * Time.deltaTime);
                FacePlayer(10f);
                // 0.35 is a squared distance, about 0.59 units.
                if ((transform.position - stand).sqrMagnitude < 0.35f) break;
                yield return null;
            }
            // Every early exit goes through EndMelee so position control, animator speed and both
            // IK chains are handed back.
            if (!IsAlive) { EndMelee(ik); yield break; }

            SafeBool("inAir", false);

            SafeTrigger(leftArmSwing ? "StrikeLeft" : "StrikeRight");
            AudioManager.PlaySfxAt(AudioEvent.BossAttackTelegraph, transform.position);

            string windup = leftArmSwing ? "StrikeL_Start" : "StrikeR_Start";
            yield return StartCoroutine(PlayUntil(windup, holdAtClipTime));
            if (!IsAlive) { EndMelee(ik); yield break; }

            // Freeze the clip mid-cock and take the chain over. Without this the animator would
            // snap the arm straight into the swing during a visible pause, which is a fidget.
            if (_animator != null) _animator.speed = 0f;
            if (ik != null)
            {
                // Anchor before raising the weight, so the chain takes over from the pose the clip
                // reached rather than jumping.
                ik.AnchorHere();
                ik.weight = 1f;
            }

            // Divided by the scaled speed, so a lower meleeApproachScale lengthens the hold.
            // Example: 1.15s at speed 1 and scale 0.72 holds for about 1.6s.
            float hold = holdDuration / speedMul;
            float held = 0f;
            _armCharging = true;
            _armChargeDamage = 0;
            bool broken = false;
            while (held < hold && IsAlive)
            {
                held += Time.deltaTime;
                float strain = Mathf.Clamp01(held / hold);
                if (ik != null) ik.strain = strain;
                FacePlayer(3.5f);
                DriftTowardStrikePosition(2.2f);

                // Checked each frame of the hold, so a break takes effect on the frame after the
                // damage lands, not the instant it lands.
                if (_armChargeDamage >= swingBreakDamage)
                {
                    broken = true;
                    break;
                }
                yield return null;
            }
            _armCharging = false;
            if (!IsAlive) { EndMelee(ik); yield break; }

            if (broken)
            {
                yield return StartCoroutine(BreakSwing(ik));
                yield break;
            }

            if (_animator != null) _animator.speed = 1f;
            if (ik != null) ik.Release();

            SafeTrigger("Release");
            AudioManager.PlaySfxAt(AudioEvent.BossSwing, transform.position);
            _swingActive = true;
            _swingConnected = false;

            float window = 0f;
            while (window < strikeActiveWindow && IsAlive)
            {
                window += Time.deltaTime;
                TestSwingContact();
                // Carry through on the swing so the down-stroke has a line to follow.
                transform.position += transform.forward * 6f * speedMul * Time.deltaTime;
                yield return null;
            }
            _swingActive = false;

            // Recovery: ease back out to the standoff position.
            float recover = recoverDuration / speedMul;
            float t = 0f;
            Vector3 from = transform.position;
            // Taken once at the start of recovery; if the player moves meanwhile, the boss still
            // eases to the old point and patrol takes over after EndMelee.
            Vector3 back = StandoffPosition();
            while (t < 1f && IsAlive)
            {
                // The 0.1s floor keeps a zero recoverDuration from dividing by zero and makes the
                // return take at least a few frames.
                t += Time.deltaTime / Mathf.Max(0.1f, recover);
                transform.position = Vector3.Lerp(from, back, Mathf.SmoothStep(0f, 1f, t));
                yield return null;
            }

            EndMelee(ik);
        }

        /// <summary>
        /// Answer to winding up a blow while being hit hard enough: the boss drops its arm and
        /// stays open for the length of a stagger.
        /// </summary>
        IEnumerator BreakSwing(BossArmIK ik)
        {
            if (_animator != null) _animator.speed = 1f;
            if (ik != null) ik.Release();
            _swingActive = false;

            AudioManager.PlaySfxAt(AudioEvent.BossHit, transform.position);
            ArcadeFeedbackUI.ShowWeapon("SWING BROKEN", "THE ARM DROPS - PUNISH IT", new Color(1f, 0.86f, 0.22f));
            Flash();

            float elapsed = 0f;
            float stagger = Mathf.Max(0.4f, swingBreakStagger);
            while (elapsed < stagger && IsAlive)
            {
                elapsed += Time.deltaTime;
                // Sink just below strike height and hold, so the stagger is felt.
                var p = transform.position;
                p.y = Mathf.Lerp(p.y, strikeHeight - 0.6f, 1f - Mathf.Exp(-3f * Time.deltaTime));
                transform.position = p;
                yield return null;
            }

            EndMelee(ik);
        }

        void EndMelee(BossArmIK ik)
        {
            _swingHand = null;
            if (_animator != null) _animator.speed = 1f;
            if (ik != null) ik.Release();
            // Both chains stand down, not just the one: an ended strike must not leave the other arm
            // still snapped to where it was a moment ago.
            if (_leftIK != null) _leftIK.Release();
            if (_rightIK != null) _rightIK.Release();
            _swingActive = false;
            _meleeControlsPosition = false;
            SafeBool("inAir", true);
        }

        /// <summary>
        /// Where the boss returns after a strike: in front of the player at hover height, clamped
        /// to the arena's width.
        /// </summary>
        Vector3 StandoffPosition()
        {
            if (_player == null) return _homePos;
            return new Vector3(
                Mathf.Clamp(_player.position.x, _bounds.minX, _bounds.maxX),
                hoverHeight,
                _player.position.z + standoffDistance);
        }

        /// <summary>
        /// Where the boss closes in before a strike: just short of the player, at strike height.
        /// </summary>
        Vector3 StrikeStandPosition()
        {
            if (_player == null) return _homePos;
            return new Vector3(_player.position.x, strikeHeight, _player.position.z + strikeRange);
        }

        /// Eases the boss onto its close-in point while a strike charges, so it stays where it can
        /// reach the player instead of backing away as the hold runs.
        void DriftTowardStrikePosition(float speed)
        {
            transform.position = Vector3.MoveTowards(transform.position, StrikeStandPosition(), speed * Time.deltaTime);
        }

        void FacePlayer(float sharpness)
        {
            if (_player == null) return;
            var look = _player.position - transform.position;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look, Vector3.up), 1f - Mathf.Exp(-sharpness * Time.deltaTime));
        }

        /// <summary>
        /// Waits until the named state reaches the given normalized time, so the IK can take the
        /// arm over at that point. Times out rather than hanging if the clip is missing or never
        /// reaches the point.
        /// </summary>
        IEnumerator PlayUntil(string stateName, float normalizedTime)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                // No animator running: stand in for the clip with a comparable beat so the IK hold
                // still has something to drive.
                yield return new WaitForSeconds(0.55f);
                yield break;
            }

            int hash = Animator.StringToHash(stateName);
            float timeout = 2.5f;
            float elapsed = 0f;
            while (elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                var info = _animator.GetCurrentAnimatorStateInfo(0);
                if (info.shortNameHash == hash && info.normalizedTime >= normalizedTime)
                    yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Where the swing's damage is tested from. Follows the swinging hand when there is one,
        /// and falls back to a point in front of the body otherwise.
        /// </summary>
        Vector3 SwingContactPoint()
        {
            if (_swingHand != null) return _swingHand.position;
            return transform.position + transform.forward * (strikeRadius * 0.55f);
        }

        /// <summary>
        /// Resolves a swing against the player's body, once. Contact is decided by where the
        /// strike is rather than by where the boss is standing.
        /// </summary>
        void TestSwingContact()
        {
            // _swingConnected makes each swing hit at most once however many frames of the active
            // window overlap the player.
            if (!_swingActive || _swingConnected || _player == null) return;

            Vector3 tip = SwingContactPoint();
            var toPlayer = tip - _player.position;
            toPlayer.y = 0;
            // Reach is measured on the ground plane only; height is checked separately below.
            if (toPlayer.magnitude > strikeRadius) return;

            float footY, topY;
            var playerController = _player.GetComponentInParent<Player.PlayerController>();
            if (playerController != null) playerController.GetBodySpan(out footY, out topY);
            else
            {
                // Without a PlayerController the body is taken as 1.7 units either side of the
                // player's origin.
                footY = _player.position.y - 1.7f;
                topY = _player.position.y + 1.7f;
            }
            // The hand arcs down from above, so contact counts from just below the feet up to
            // strikeVerticalReach above the head.
            if (tip.y < footY - 1f) return;
            if (tip.y > topY + strikeVerticalReach) return;

            var health = _player.GetComponentInParent<Player.PlayerHealth>();
            // Without a PlayerHealth the swing is not marked as connected, so it is tested again
            // on later frames.
            if (health == null) return;

            _swingConnected = true;
            health.TakeHit(gameObject, "BOSS STRIKE");
            GameplayFeedback.HitStop(0.09f, 0.03f);
            MobilePixelFirework.SpawnHit(_player.position + Vector3.up * 0.8f, Vector3.up, true, new Color(1f, 0.22f, 0.05f));
        }

        IEnumerator Telegraph()
        {
            SafeTrigger("Windup");

            // Flash the body before any free-firing pattern. Without this the volleys landed with
            // nothing to read, unlike the strike and charge, which both announce themselves.
            if (telegraphMaterial != null)
            {
                float elapsed = 0f;
                // Several short pulses inside one window, not a single flash. A lone flick over ~0.55s
                // was too quick to register before the volley left the boss.
                bool on = false;
                while (elapsed < telegraphDuration)
                {
                    on = !on;
                    SetMaterials(on ? telegraphMaterial : null);
                    // Pulses shorten from 0.12s to 0.04s across the window, alternating telegraph
                    // and original materials.
                    float interval = Mathf.Lerp(0.12f, 0.04f, elapsed / telegraphDuration);
                    elapsed += interval;
                    yield return new WaitForSeconds(interval);
                }
                // Always ends on the originals, whichever pulse was last.
                SetMaterials(null);
            }
            else
            {
                yield return new WaitForSeconds(telegraphDuration);
            }
        }

        IEnumerator SpreadVolley(BossPhase phase)
        {
            int count = phase.projectilesPerVolley;
            float spreadAngle = 60f;
            Vector3 origin = GetMuzzle();
            Vector3 baseDir = AimAtPlayer(origin);
            for (int i = 0; i < count; i++)
            {
                // count == 1 fires straight down the centreline instead of dividing by zero.
                float t = count == 1 ? 0.5f : (float)i / (count - 1);
                float ang = Mathf.Lerp(-spreadAngle * 0.5f, spreadAngle * 0.5f, t);
                Vector3 dir = Quaternion.Euler(0, ang, 0) * baseDir;
                FireProjectile(origin, dir);
            }
            SafeTrigger("Attack");
            yield return new WaitForSeconds(0.35f);
        }

        IEnumerator AimedBurst(BossPhase phase)
        {
            int count = phase.projectilesPerVolley;
            for (int i = 0; i < count; i++)
            {
                Vector3 origin = GetMuzzle();
                FireProjectile(origin, AimAtPlayer(origin));
                yield return new WaitForSeconds(0.12f);
            }
        }

        IEnumerator RadialBurst(BossPhase phase)
        {
            // At least 8 shots, evenly spaced round a full circle and not aimed at the player.
            int count = Mathf.Max(8, phase.projectilesPerVolley * 2);
            Vector3 origin = GetMuzzle();
            for (int i = 0; i < count; i++)
            {
                float ang = (float)i / count * 360f;
                Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                FireProjectile(origin, dir);
            }
            yield return new WaitForSeconds(0.4f);
        }

        IEnumerator StrafeRun(BossPhase phase)
        {
            float fromX = _bounds.minX + 2f;
            float toX = _bounds.maxX - 2f;
            // Half the runs go right to left.
            if (UnityEngine.Random.value < 0.5f) (fromX, toX) = (toX, fromX);
            // Floored phase speed of 0.2 keeps the duration finite. Example: 2s x 1.6 at speed 1
            // runs 3.2s, firing every 0.18s.
            float duration = 2.0f * strafeDurationScale / Mathf.Max(0.2f, phase.speedMultiplier);
            float elapsed = 0f;
            float shotTimer = 0f;
            while (elapsed < duration && IsAlive)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                var pos = transform.position;
                pos.x = Mathf.Lerp(fromX, toX, t);
                // Swings in toward the 45% depth line at mid-run, then back out to the home depth.
                pos.z = Mathf.Lerp(_homePos.z, _bounds.nearZ + _bounds.Depth * 0.45f, Mathf.Sin(t * Mathf.PI));
                pos.y = hoverHeight;
                transform.position = pos;

                shotTimer -= Time.deltaTime;
                if (shotTimer <= 0f)
                {
                    shotTimer = 0.18f;
                    Vector3 origin = GetMuzzle();
                    FireProjectile(origin, AimAtPlayer(origin));
                }
                yield return null;
            }
        }

        IEnumerator SlamDive(BossPhase phase)
        {
            if (_player == null) yield break;
            Vector3 start = transform.position;
            Vector3 target = new Vector3(_player.position.x, hoverHeight * 0.45f, _bounds.nearZ + _bounds.Depth * 0.25f);
            float t = 0f;
            // Example: 0.55s x 1.5 at speed 1 gives a dive of about 0.83s.
            float dur = 0.55f * slamDurationScale / Mathf.Max(0.2f, phase.speedMultiplier);
            SafeTrigger("Slam");
            while (t < 1f && IsAlive)
            {
                t += Time.deltaTime / dur;
                float eased = Mathf.SmoothStep(0f, 1f, t);
                transform.position = Vector3.Lerp(start, target, eased);
                yield return null;
            }
            // Ground slam — fires omni-directional shockwave.
            Vector3 origin = transform.position;
            // At least 6 shockwave shots even when the phase volley is smaller.
            int spread = Mathf.Max(6, phase.projectilesPerVolley);
            for (int i = 0; i < spread; i++)
            {
                float ang = (float)i / spread * 360f;
                Vector3 dir = Quaternion.Euler(0, ang, 0) * Vector3.forward;
                FireProjectile(origin, dir);
            }
            yield return new WaitForSeconds(0.4f);
            // Return to home plane.
            t = 0f;
            Vector3 retreatFrom = transform.position;
            while (t < 1f && IsAlive)
            {
                // The retreat is not scaled by phase speed, only by slamDurationScale.
                t += Time.deltaTime / (0.7f * slamDurationScale);
                float eased = Mathf.SmoothStep(0f, 1f, t);
                transform.position = Vector3.Lerp(retreatFrom, _homePos, eased);
                yield return null;
            }
        }

        IEnumerator SummonMinions(BossPhase phase)
        {
            // Skips with no director or no minion list; the minion count itself is not checked, so
            // zero spawns nothing.
            if (_director == null || phase.minions == null || phase.minions.Count == 0) yield break;
            var swarm = new List<EnemyBase>();
            for (int i = 0; i < phase.minionCount; i++)
            {
                var archetype = phase.minions[UnityEngine.Random.Range(0, phase.minions.Count)];
                Vector3 pos = transform.position + new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, -2f);
                var spawned = _director.SpawnMinion(archetype, pos);
                if (spawned != null) swarm.Add(spawned);
                yield return new WaitForSeconds(0.22f);
            }

            // If nothing spawned the boss does not retreat or regenerate.
            if (swarm.Count == 0) yield break;
            yield return StartCoroutine(RetreatBehindSwarm(swarm));
        }

        /// <summary>
        /// Withdraws to the far end of the arena while the swarm is alive and regenerates up to a
        /// ceiling, until the swarm is cleared or the retreat times out.
        /// </summary>
        IEnumerator RetreatBehindSwarm(List<EnemyBase> swarm)
        {
            Vector3 from = transform.position;
            Vector3 refuge = new Vector3(
                Mathf.Clamp(transform.position.x, _bounds.minX + 3f, _bounds.maxX - 3f),
                hoverHeight + 2.5f,
                _bounds.farZ - 3f);

            // The ceiling is at least 1 and at most full health. Example: 390 max at 0.85 gives
            // 332.
            int ceiling = Mathf.Clamp(Mathf.RoundToInt(_scaledMaxHealth * swarmRegenCeiling), 1, _scaledMaxHealth);
            float elapsed = 0f;
            float healed = 0f;
            bool announced = false;

            // Ends on death, on the timeout, or when the swarm is cleared.
            while (IsAlive && elapsed < swarmRetreatTimeout)
            {
                elapsed += Time.deltaTime;

                // Ease back over the first 1.2 seconds, then hold with a gentle bob.
                float retreat = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 1.2f));
                Vector3 hold = refuge;
                hold.y += Mathf.Sin(elapsed * bobFrequency) * bobAmplitude;
                transform.position = Vector3.Lerp(from, hold, retreat);

                if (!announced && retreat >= 1f)
                {
                    announced = true;
                    ArcadeFeedbackUI.ShowWeapon("REGENERATING", "CLEAR THE SWARM", new Color(0.35f, 1f, 0.55f));
                }

                // Checked before any regen this frame, so a cleared swarm heals nothing more.
                if (SwarmCleared(swarm)) break;

                // Regeneration stops at the ceiling. Healing past that would let the boss outwait
                // the whole swarm.
                if (_health < ceiling)
                {
                    healed += swarmRegenPerSecond * Time.deltaTime;
                    // Fractional healing builds up and is applied as whole points. Example: 6 per
                    // second at 60 fps adds one point every ten frames.
                    int whole = Mathf.FloorToInt(healed);
                    if (whole > 0)
                    {
                        healed -= whole;
                        // Regen raises health without re-evaluating phase, so the phase index does
                        // not move back up while healing.
                        _health = Mathf.Min(ceiling, _health + whole);
                        RaiseHealth();
                    }
                }

                yield return null;
            }

            // Return to the home position before the next pattern.
            Vector3 retreatFrom = transform.position;
            float t = 0f;
            while (t < 1f && IsAlive)
            {
                t += Time.deltaTime / 1.1f;
                transform.position = Vector3.Lerp(retreatFrom, _homePos, Mathf.SmoothStep(0f, 1f, t));
                yield return null;
            }
        }

        static bool SwarmCleared(List<EnemyBase> swarm)
        {
            for (int i = 0; i < swarm.Count; i++)
            {
                var minion = swarm[i];
                // A destroyed, disabled or dead minion counts as cleared.
                if (minion != null && minion.isActiveAndEnabled && minion.IsAlive)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Draws the lanes on the ground first, then fires one shot down each lane.
        ///
        /// Lanes, not a cone: the only safety is a gap between two strips, and the marker makes
        /// that gap something you can look at - it is a route, not a hope.
        /// </summary>
        IEnumerator PincerSpikes(BossPhase phase)
        {
            if (_player == null) yield break;

            int lanes = Mathf.Max(1, spikeLanes);
            Vector3 origin = GetMuzzle();
            Vector3 aimed = AimAtPlayer(origin);

            // Lane directions are fanned across the spread, centred on the player. Fixed for the
            // whole telegraph: the lanes must not re-aim at a player who is busy dodging the lanes.
            var directions = new Vector3[lanes];
            for (int i = 0; i < lanes; i++)
            {
                float t = lanes == 1 ? 0.5f : (float)i / (lanes - 1);
                float ang = Mathf.Lerp(-spikeSpread * 0.5f, spikeSpread * 0.5f, t);
                directions[i] = Quaternion.Euler(0f, ang, 0f) * aimed;
            }

            var markers = new List<LineRenderer>(lanes);
            for (int i = 0; i < lanes; i++) markers.Add(CreateLaneMarker(origin, directions[i]));

            // Warms up and pulses faster. The escalation is what tells you how much time is left -
            // a flat marker would make the indicator window a guess.
            float elapsed = 0f;
            while (elapsed < spikeIndicatorTime && IsAlive)
            {
                elapsed += Time.deltaTime;
                // The 0.01 floor keeps a zero indicator time from dividing by zero.
                float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, spikeIndicatorTime));
                float pulseRate = Mathf.Lerp(6f, 22f, t);
                float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(elapsed * pulseRate));

                var color = Color.Lerp(new Color(1f, 0.78f, 0.12f), new Color(1f, 0.16f, 0.16f), t);
                color.a = pulse;

                for (int i = 0; i < markers.Count; i++)
                {
                    if (markers[i] == null) continue;
                    markers[i].startColor = color;
                    markers[i].endColor = new Color(color.r, color.g, color.b, color.a * 0.25f);
                }
                yield return null;
            }

            // Markers are removed even if the boss died during the tell, before the early return.
            for (int i = 0; i < markers.Count; i++)
                if (markers[i] != null) { Destroy(markers[i].sharedMaterial); Destroy(markers[i].gameObject); }

            if (!IsAlive) yield break;

            SafeTrigger("Attack");
            // Spikes fire from the muzzle position taken at the start, matching the drawn lanes.
            for (int i = 0; i < lanes; i++)
                FireProjectile(origin, directions[i], spikeSpeedMultiplier);

            yield return new WaitForSeconds(0.45f);
        }

        /// <summary>
        /// A ground strip along one lane, drawn as a LineRenderer just above the floor plane so it
        /// does not Z-fight with the playfield.
        /// </summary>
        LineRenderer CreateLaneMarker(Vector3 origin, Vector3 direction)
        {
            var go = new GameObject("Spike Lane");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = 0.55f;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // A new material per marker; it is destroyed with the marker after the tell.
            line.material = new Material(Shader.Find("Sprites/Default"));

            Vector3 flat = direction;
            flat.y = 0f;
            // Falls back to the boss's facing when the lane points straight up or down.
            if (flat.sqrMagnitude < 0.0001f) flat = transform.forward;
            flat.Normalize();

            // Drawn at 0.06 height under the muzzle and run SpikeLaneLength along the ground.
            Vector3 start = new Vector3(origin.x, 0.06f, origin.z);
            line.SetPosition(0, start);
            line.SetPosition(1, start + flat * SpikeLaneLength);
            return line;
        }

        Vector3 GetMuzzle()
        {
            if (muzzles != null && muzzles.Length > 0)
            {
                // A random muzzle per call; a null entry falls back to just under the body.
                var m = muzzles[UnityEngine.Random.Range(0, muzzles.Length)];
                if (m != null) return m.position;
            }
            return transform.position + Vector3.down * 0.5f;
        }

        Vector3 AimAtPlayer(Vector3 origin)
        {
            if (_player == null) return transform.forward;
            // Aims 0.8 units above the player's origin; a near-zero direction falls back to
            // facing.
            var target = _player.position + Vector3.up * 0.8f;
            var dir = target - origin;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
        }

        void FireProjectile(Vector3 origin, Vector3 dir)
        {
            FireProjectile(origin, dir, 1f);
        }

        void FireProjectile(Vector3 origin, Vector3 dir, float speedScale)
        {
            float mul = (_difficulty != null ? _difficulty.enemyProjectileSpeedMultiplier : 1f) * speedScale;
            EnemyProjectile.Spawn(projectilePrefab, origin, dir, projectileSpeed * mul, shootable: true, aim: ShotAim.Wide, player: _player);
        }

        // ---- Damage ----

        public void Hurt(int damage) => HurtInternal(damage, 1f);
        /// <summary>
        /// The multiplier is applied and rounded here. Example: 5 damage at 2.5x rounds to 12
        /// (banker's rounding of 12.5), and the 12 is what counts toward swingBreakDamage.
        /// </summary>
        public void HurtFromWeakPoint(int damage, float multiplier) => HurtInternal(Mathf.RoundToInt(damage * multiplier), multiplier);

        void HurtInternal(int damage, float multiplier)
        {
            // Only the host applies damage; a client mirror just follows the replicated health.
            if (_clientMirror) return;
            if (!IsAlive) return;

            // Every accepted hit costs at least 1 health, even when a weak point multiplier rounds
            // it to zero.
            int amount = Mathf.Max(1, damage);
            // Health never drops below zero, so HealthFraction stays within 0..1.
            _health = Mathf.Max(0, _health - amount);
            RaiseHealth();

            // Counted after the weak point multiplier and the minimum of 1, so every hit during
            // the hold moves the break total by at least 1.
            if (_armCharging) _armChargeDamage += amount;

            if (hitVFX != null) Instantiate(hitVFX, transform.position, Quaternion.identity);
            Flash();

            if (_health <= 0) Die();
            else EvaluatePhase();
        }

        void Flash()
        {
            if (flashMaterial == null) return;
            // A new hit restarts the flash rather than stacking routines.
            if (_flashRoutine != null) StopCoroutine(_flashRoutine);
            _flashRoutine = StartCoroutine(FlashRoutine());
        }

        IEnumerator FlashRoutine()
        {
            SetMaterials(flashMaterial);
            yield return new WaitForSeconds(flashDuration);
            SetMaterials(null);
            _flashRoutine = null;
        }

        /// <summary>
        /// Null means restore the originals captured in Awake; any other material replaces every
        /// slot on every renderer.
        /// </summary>
        void SetMaterials(Material replacement)
        {
            if (_renderers == null || _originalMaterials == null) return;
            if (replacement == null)
            {
                foreach (var kv in _originalMaterials) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
                return;
            }
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                // A fresh array per renderer keeps the slot count, so restoring later lines up
                // with the cached originals.
                var arr = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < arr.Length; i++) arr[i] = replacement;
                r.sharedMaterials = arr;
            }
        }

        void Die()
        {
            // Die is reached on the host from HurtInternal and on a client from the replicated
            // health; StopAllCoroutines also ends any melee or retreat mid-step, so DeathSequence
            // is started after it.
            if (_behaviourRoutine != null) StopCoroutine(_behaviourRoutine);
            StopAllCoroutines();
            // Restores the original materials in case a flash or telegraph pulse was stopped while
            // swapped in.
            SetMaterials(null);
            if (deathVFX != null) Instantiate(deathVFX, transform.position, Quaternion.identity);
            OnBossDefeated?.Invoke();
            // Reward only on the host; the client mirror only plays the death.
            if (!_clientMirror)
            {
                var gm = GameManager.Instance;
                if (gm != null) gm.AddScore(gm.Difficulty != null ? gm.Difficulty.ScaleScore(10000) : 10000);
            }
            // Cleared before the death sequence so nothing treats a dying boss as the active one.
            if (Active == this) Active = null;
            StartCoroutine(DeathSequence());
        }

        IEnumerator DeathSequence()
        {
            // Cascade of explosions before the object goes away.
            for (int i = 0; i < 8; i++)
            {
                if (deathVFX != null)
                {
                    var jitter = UnityEngine.Random.insideUnitSphere * 2.5f;
                    Instantiate(deathVFX, transform.position + jitter, Quaternion.identity);
                }
                yield return new WaitForSeconds(0.12f);
            }
            // Deactivated rather than destroyed.
            gameObject.SetActive(false);
        }

        void RaiseHealth()
        {
            // Deliberately not gated on OnValueChanged subscribers: the host always pushes its
            // current values to the network state.
            if (IsSpawned && IsServer)
            {
                _netMaxHealth.Value = _scaledMaxHealth;
                _netHealth.Value = _health;
            }
            OnHealthChanged?.Invoke(HealthFraction);
        }

        public override void OnDestroy()
        {
            if (Active == this) Active = null;
            base.OnDestroy();
        }
    }
}
