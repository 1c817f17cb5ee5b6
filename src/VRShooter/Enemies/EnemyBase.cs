/*
 * Drives one pooled enemy through a per-frame state machine: Update calls Tick, which picks a
 * handler by state for path flight (entrance or dive), formation settling and holding, wandering,
 * chasing, circling, shooting runs or waiting for an attack slot. Initialise must run on each
 * spawn before BeginEntrance, because it sets the definition, difficulty, bounds and level that
 * every later step reads, and it resets leftovers from the object's previous life. Static counters
 * and lists are shared by all instances, so acquiring and releasing attack, circle and diver
 * counts must stay paired across every exit path. Hurt leads to Die, which snapshots the shot
 * credit and spawns effects, and then a coroutine raises the kill event and deactivates the
 * object. Escape and Despawn are the other two exits, and OnDisable returns anything still held.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;
using VRShooter.Player;

namespace VRShooter.Enemies
{
    /// <summary>
    /// An enemy that follows a vector path. Path movement only governs the craft's global
    /// position; rotation is smoothed separately toward the travel direction, so enemies
    /// bank into their turns instead of sliding sideways.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyBase : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Tuning data for this enemy. Initialise assigns it, and almost every movement, shooting
        /// and death step reads it without a null check, so it must be set before the first Tick.
        /// </summary>
        [Header("Definition")]
        public EnemyDefinition definition;

        [Header("Runtime (read-only)")]
        [SerializeField] private EnemyState _state;
        /// <summary>
        /// Filled from the definition in Initialise and reduced by Hurt. IsAlive needs it above
        /// zero as well as a state other than Dying.
        /// </summary>
        [SerializeField] private int _health;
        /// <summary>
        /// -1 means no formation slot. TickSettling falls back to Wandering when it sees a negative
        /// slot.
        /// </summary>
        [SerializeField] private int _formationSlot = -1;

        // ---- Player targeting ----
        public static readonly List<EnemyBase> AttackingEnemies = new List<EnemyBase>();
        /// <summary>
        /// Both lists are static and shared by every enemy. OnEnable and OnDisable maintain
        /// LiveEnemies, and SetMenacing maintains AttackingEnemies. Each method checks Contains
        /// before adding, so an enemy appears in each list at most once.
        /// </summary>
        public static readonly List<EnemyBase> LiveEnemies = new List<EnemyBase>();
        /// <summary>
        /// Multiplies entrance, move, chase and circle speeds. Initialise passes it in and
        /// GetMoveSpeed receives it.
        /// </summary>
        private float _levelSpeedMultiplier = 1f;
        /// <summary>
        /// Clamped to at least 1. It gates shooting (above 3), egg carrying (5 and up) and the
        /// third attack slot (8 and up), and it feeds the dive and chase speed ramps.
        /// </summary>
        private int _levelNumber = 1;

        // ---- Flight state machine ----
        // Entering and Diving move along a FlightPath. Settling rejoins the formation
        // after a dive. Circling orbits the player at attack height. Wandering and Chasing
        // move freely over the field.
        private FlightPath _path;
        /// <summary>
        /// Arc length travelled along _path. TickPath advances it by speed times dt, and the path
        /// ends once it reaches TotalLength.
        /// </summary>
        private float _pathDistance;
        /// <summary>
        /// Base speed along the current path. BeginEntrance sets it from entranceSpeed and
        /// StartCharge sets it from the move speed.
        /// </summary>
        private float _pathSpeed;
        /// <summary>
        /// Added to the path point's x, so several enemies can share one path while flying side by
        /// side.
        /// </summary>
        private float _lateralOffset;
        /// <summary>
        /// The transform being chased, circled and shot at. With two or more players,
        /// RetargetNearestPlayer swaps it to the nearest one.
        /// </summary>
        private Transform _player;
        private Animator _animator;

        // ---- Cached components ----
        private Collider _body;
        /// <summary>
        /// Includes inactive children, so the flash, damage tint and voxel bounds also reach parts
        /// that are switched off at spawn.
        /// </summary>
        private Renderer[] _renderers;
        /// <summary>
        /// Shared material arrays captured once in Awake. CombatFlash.Restore uses them to put
        /// materials back after a hit flash.
        /// </summary>
        private Dictionary<Renderer, Material[]> _originalMaterials;

        // ---- Shared state ----
        private DifficultyProfile _difficulty;
        /// <summary>
        /// Playfield limits. Movement is clamped to them, and wander, dive and firing targets are
        /// picked inside them.
        /// </summary>
        private PlayfieldBounds _bounds;

        /// <summary>
        /// Randomised in Initialise so that identical fliers bob out of step. MoveInDirection,
        /// TickFormation and TickCircle advance it, while ToWorld only adds time to it.
        /// </summary>
        private float _bobPhase;
        /// <summary>
        /// Phase of the sideways sway in x that TickFormation adds around a formation slot.
        /// </summary>
        private float _weavePhase;
        /// <summary>
        /// Roll in degrees. ApplyBank eases it toward a target, and FaceDirection applies it as a
        /// z-axis roll on top of the yaw.
        /// </summary>
        private float _currentBank;
        /// <summary>
        /// Smoothed world velocity from TrackVelocity. Die passes it on so that death debris
        /// carries the enemy's momentum.
        /// </summary>
        private Vector3 _velocity;
        /// <summary>
        /// Gold-ant hop timing. A hop starts when Time.time passes this value, and it is
        /// rescheduled 3.1–9.2 s ahead each time.
        /// </summary>
        private float _goldNextHopTime;
        private float _goldHopStarted;
        private float _goldHopDuration;
        private float _goldHopHeight;
        private float _goldHopSpeed;
        /// <summary>
        /// True during a hop. While it is set, TickGoldHop takes over the whole wander tick.
        /// </summary>
        private bool _goldHopping;

        // ---- Egg carrying ----
        // From level 5 a wandering carrier picks up a loose egg, holds it for a while,
        // then drops it on the floor wherever it happens to be.
        private float _nextEggDropTime;
        /// <summary>
        /// The egg held at EggAttachPoint. It is non-null only between a successful GiveEgg and a
        /// drop, release or destroy.
        /// </summary>
        private WormEgg _carriedEgg;
        /// <summary>
        /// The loose egg this carrier is heading for. It is cleared once the egg stops being loose.
        /// </summary>
        private WormEgg _targetEgg;
        /// <summary>
        /// Created lazily by the EggAttachPoint property as a child of this enemy.
        /// </summary>
        private Transform _eggAttachPoint;
        /// <summary>
        /// Throttle for FindNearestLooseEgg, so the search runs at most every 0.5–1.2 s, or 1.6–3.4
        /// s right after a drop.
        /// </summary>
        private float _nextEggSearchTime;
        /// <summary>
        /// True during a worm lunge, when TickWormChase moves the body along a scripted arc instead
        /// of steering.
        /// </summary>
        private bool _wormLeaping;
        private float _wormLeapStarted;
        private float _wormLeapDuration;
        /// <summary>
        /// Seconds until the next lunge is allowed. It counts down only while TickWormChase runs.
        /// </summary>
        private float _wormLeapCooldown;
        private Vector3 _wormLeapFrom;
        private Vector3 _wormLeapTo;

        // ---- Fire ant (blue) transform at 1 HP ----
        private bool _fireAntBlue;
        /// <summary>
        /// The blue material found by TransformFireAntToBlue. RestoreMaterials reapplies it after
        /// every flash instead of the original materials.
        /// </summary>
        private Material _fireAntBlueMaterial;

        // ---- Pack attack: a small crowd of three at most ever come at you at once ----
        private bool _ownsAttackSlot;
        /// <summary>
        /// Added to the GameObject the first time the enemy turns menacing, then reused and toggled
        /// on and off.
        /// </summary>
        private AttackHighlight _attackHighlight;
        /// <summary>
        /// Chosen in StartCharge and read when the dive path ends, to decide whether the enemy
        /// escapes or re-enters (PassThrough) or falls through to the normal follow-up.
        /// </summary>
        private ChargeStyle _chargeStyle;
        /// <summary>
        /// Set by TryAcquireCircleSlot. ReleaseCircleSlot clears it, and SetState calls that
        /// release whenever the enemy leaves Circling.
        /// </summary>
        private bool _ownsCircleSlot;
        /// <summary>
        /// Next time a waiting enemy may poll for an attack slot. The random offsets stop all
        /// waiters from polling on the same frame.
        /// </summary>
        private float _nextAttackSlotCheck;

        // ---- Charge patterns ----
        private float _circleAngle;
        /// <summary>
        /// Orbit radius, clamped to 8–14 units in StartCircle.
        /// </summary>
        private float _circleRadius;
        /// <summary>
        /// +1 or -1, picked at random per orbit. It sets the sweep direction and the sign of the
        /// bank.
        /// </summary>
        private float _circleDirection = 1f;
        private float _circleSpeed;
        private float _circleHeight;
        /// <summary>
        /// Seconds of orbit left. The enemy returns to wandering when this reaches zero.
        /// </summary>
        private float _circleTimeLeft;
        /// <summary>
        /// Incremented in StartCharge. It is decremented when a dive path ends, or on Die, Escape,
        /// Despawn or OnDisable while still Diving, and it is clamped at zero each time.
        /// </summary>
        public static int ActiveDiverCount { get; private set; }
        /// <summary>
        /// Number of enemies holding an attack slot, compared against AttackLimit.
        /// TryAcquireAttackSlot and ReleaseAttackSlot are the only methods that change it.
        /// </summary>
        public static int ActiveAttackerCount { get; private set; }
        /// <summary>
        /// Counts current orbiters. Nothing in this class caps it.
        /// </summary>
        public static int ActiveCirclerCount { get; private set; }
        /// <summary>
        /// Upper bound on turning in degrees per second. At 60 fps it allows 9 degrees per frame,
        /// however high turnSpeed is set.
        /// </summary>
        private const float MaxAngularSpeed = 540f;
        /// <summary>
        /// Scales move speed for orbiting. With a move speed of 6, the circle speed is 12.6, times
        /// a random factor of 0.85–1.15.
        /// </summary>
        private const float CircleSpeedMultiplier = 2.1f;

        // ---- Shooting ----
        // Level 1-3 enemies are unarmed: collisions are the only threat. From level 4
        // an archetype may be armed, with a chance to fire unshootable shots. Shot
        // timing and cadence ease in over levels 4-11 rather than starting at full speed.
        private bool _canShoot;
        /// <summary>
        /// Earliest Time.time for the next opportunistic shot in TickShooting. It moves forward
        /// only when a shot is actually fired.
        /// </summary>
        private float _nextShotTime;
        /// <summary>
        /// Multiplies the fire interval. It runs from 1.75 at the first armed level down to 0.72 at
        /// full ramp.
        /// </summary>
        private float _shotIntervalScale = 1f;
        /// <summary>
        /// Probability that a shot is spawned as not shootable. It runs from 0.14 to 0.50 across
        /// the ramp.
        /// </summary>
        private float _unshootableChance;

        // ---- Durability presentation ----
        private float _escapeChance = 0.28f;
        /// <summary>
        /// The running hit-flash coroutine, kept so that a new hit can stop it and start a fresh
        /// one.
        /// </summary>
        private Coroutine _flashRoutine;
        /// <summary>
        /// Seconds of stun left. While it is above zero, Tick only jitters the body and skips
        /// movement, shooting and contact.
        /// </summary>
        private float _stunTimeLeft;
        /// <summary>
        /// At least 1. ApplyDamagePalette divides by maxHealth - 1 only when this is above 1.
        /// </summary>
        private int _maxHealth = 1;
        /// <summary>
        /// Colour added to emission. Black (no component above 0.001) counts as no glow in
        /// PushMaterialBlock.
        /// </summary>
        private Color _threatGlow = Color.black;
        /// <summary>
        /// Created lazily and reused for every renderer. It is cleared before each renderer is
        /// filled.
        /// </summary>
        private MaterialPropertyBlock _damageBlock;

        // ---- Charge-and-return weapon ----
        // An armed, wandering enemy may break off into a short shooting run to a point
        // on its own side of the player, fire one to three shots, then go back to
        // wandering.
        private Transform _muzzle;
        /// <summary>
        /// Damage progress from 0 (full health) to 1 (one hit left). It drives the orange tint and
        /// the emission in PushMaterialBlock.
        /// </summary>
        private float _damageWear;
        /// <summary>
        /// World point where a shooting run stops to fire, fixed when the run starts.
        /// </summary>
        private Vector3 _firingSpot;
        /// <summary>
        /// Hard time limit of 6 s on a shooting run. The run ends when this expires, even if the
        /// spot was never reached.
        /// </summary>
        private float _runTimeLeft;
        /// <summary>
        /// Shots still to fire this run, 1 to 3, because the int Random.Range excludes its upper
        /// bound.
        /// </summary>
        private int _shotsLeftInRun;
        /// <summary>
        /// Countdown between run shots. It starts at 0, so the first shot fires on the first frame
        /// at the spot.
        /// </summary>
        private float _nextRunShotDelay;

        // ---- Wanderers ----
        private Vector3 _wanderTarget;
        /// <summary>
        /// Forces a new wander target every 4–8 s even if the current one is never reached.
        /// </summary>
        private float _repathTimer;
        /// <summary>
        /// Short idle after a ground unit reaches its target. TickWander returns early while it
        /// runs.
        /// </summary>
        private float _wanderPauseTimer;
        /// <summary>
        /// Horizontal pickup radius. It is compared squared, so the check is distance squared
        /// against 3.61.
        /// </summary>
        private const float EggPickupRange = 1.9f;

        /// <summary>
        /// Countdown between nearest-player lookups. Single-player games never touch it.
        /// </summary>
        private float _retargetTimer;
        /// <summary>
        /// Radius a shielded-target kamikaze orbits at. StartCircle also uses it as the lower bound
        /// of a random orbit duration.
        /// </summary>
        private const float KamikazeStandoff = 4.5f;
        /// <summary>
        /// Sideways weight in the kamikaze standoff steering. TickSettling also uses it as a
        /// multiplier on settling speed.
        /// </summary>
        private const float KamikazeOrbitBias = 2.2f;

        /// <summary>
        /// -1 means not yet looked up. The MushroomLayerMask property fills it once for all
        /// instances.
        /// </summary>
        private static int _mushroomMask = -1;

        // ---- VFX ----
        private static MaterialPropertyBlock _vfxBlock;
        /// <summary>
        /// Position from the previous TrackVelocity call. _hasLastPosition stops the first frame
        /// from producing a velocity spike.
        /// </summary>
        private Vector3 _lastPosition;
        private bool _hasLastPosition;
        /// <summary>
        /// Snapshot of who fired the killing shot, taken in Die. FinishDeathAfterFlash pushes it
        /// back around the kill event.
        /// </summary>
        private bool _creditKnown;
        private int _creditSeat;
        private ulong _creditClient;

        public EnemyState State => _state;

        /// <summary>
        /// Diving and Chasing count as attacking. Circling, ShootingRun and WaitingToAttack do not.
        /// </summary>
        public bool IsAttacking => _state == EnemyState.Diving || _state == EnemyState.Chasing;
        /// <summary>
        /// Being settled here means wandering, not holding a formation slot.
        /// </summary>
        public bool IsSettled => _state == EnemyState.Wandering;
        /// <summary>
        /// False from the moment Die, Escape or Despawn sets Dying, even while the death flash
        /// still plays.
        /// </summary>
        public bool IsAlive => _state != EnemyState.Dying && _health > 0;
        public int FormationSlot => _formationSlot;

        /// <summary>
        /// Runs once per GameObject, not once per reuse, so components, the muzzle and original
        /// materials are cached a single time and survive pooling.
        /// </summary>
        private void Awake()
        {
            _animator = GetComponentInChildren<Animator>();
            _renderers = GetComponentsInChildren<Renderer>(true);
            _muzzle = FindMuzzle();
            CacheMaterials();
        }

        /// <summary>
        /// Tries the candidate names in priority order, and within each one takes the first child
        /// whose lower-cased name contains it. For example, a child named Gun_Muzzle_L matches
        /// "muzzle" only if nothing matched "bulletspawn" or "nozzletip" first.
        /// </summary>
        private Transform FindMuzzle()
        {
            string[] candidates = { "bulletspawn", "nozzletip", "muzzle", "nozzle", "mouth" };
            foreach (string candidate in candidates)
            {
                Transform[] all = GetComponentsInChildren<Transform>(true);
                foreach (Transform t in all)
                {
                    if (t.name.ToLowerInvariant().Contains(candidate))
                    {
                        return t;
                    }
                }
            }

            // Fallback when no weapon-like child exists: any child whose name contains "head".
            Transform[] transforms = GetComponentsInChildren<Transform>(true);
            foreach (Transform t in transforms)
            {
                if (t.name.ToLowerInvariant().Contains("head"))
                {
                    return t;
                }
            }
            // With no match at all, Shoot spawns projectiles 0.4 units above the pivot instead.
            return null;
        }
        /// <summary>
        /// Records each renderer's current shared materials. Because Awake calls this before any
        /// flash or blue swap, the recorded set is the prefab's own.
        /// </summary>
        private void CacheMaterials()
        {
            _originalMaterials = new Dictionary<Renderer, Material[]>();
            foreach (Renderer renderer in _renderers)
            {
                if (renderer != null)
                {
                    _originalMaterials[renderer] = renderer.sharedMaterials;
                }
            }
        }

        /// <summary>Applies the wave's enemy definition, difficulty and pooled-spawn state.</summary>
        public void Initialise(EnemyDefinition def, DifficultyProfile difficulty, PlayfieldBounds bounds, float levelSpeedMultiplier, Transform player, int levelNumber = 1)
        {
            // Every pooled reuse passes through here, so each field that a previous life could
            // have left dirty is reset below.
            definition = def;
            _difficulty = difficulty;
            _bounds = bounds;
            _levelSpeedMultiplier = levelSpeedMultiplier;
            _player = player;
            // A level of 0 or below is treated as level 1.
            _levelNumber = Mathf.Max(1, levelNumber);

            if (def != null)
            {
                // The same sampler call that Die makes, keyed by the definition's instance id.
                // Here it runs at spawn and its result is not used.
                VoxelShatterSampler.Get(transform, def.GetInstanceID());
            }

            if (_animator != null)
            {
                // Re-enables the animator in case the previous life left it disabled.
                _animator.enabled = true;
                if (_animator.runtimeAnimatorController != null)
                {
                    // Desynchronise otherwise-identical enemies so they don't all
                    // animate in lockstep.
                    _animator.Play(0, 0, Random.value);
                }
            }

            // Derived from the definition and difficulty.
            _health = def.GetHealth(difficulty);
            // At least 1, so a definition that yields 0 health still gets a sane damage-wear
            // range.
            _maxHealth = Mathf.Max(1, _health);
            _stunTimeLeft = 0f;

            // A respawned enemy holds no formation slot until BeginEntrance gives it one.
            _formationSlot = -1;
            _pathDistance = 0f;
            _bobPhase = Random.value * Mathf.PI * 2f;
            _weavePhase = Random.value * Mathf.PI * 2f;
            _currentBank = 0f;
            _goldHopping = false;
            // The first gold hop comes 2.3–7.8 s after spawning, so freshly spawned gold ants do
            // not hop together.
            _goldNextHopTime = Time.time + Random.Range(2.3f, 7.8f);
            _nextEggDropTime = Time.time + Random.Range(5f, 10f);
            _targetEgg = null;
            _nextEggSearchTime = 0f;
            // An egg still attached from a previous life is destroyed rather than dropped.
            if (_carriedEgg != null)
            {
                Destroy(_carriedEgg.gameObject);
                _carriedEgg = null;
            }
            _wormLeaping = false;
            _wormLeapCooldown = 0f;

            _fireAntBlue = false;
            _fireAntBlueMaterial = null;
            // Returns any attack or circle count the object still held, so the shared counters
            // cannot leak across reuse.
            ReleaseAttackSlot();
            ReleaseCircleSlot();
            // Staggers the first slot poll by 0.1–0.65 s.
            _nextAttackSlotCheck = Time.time + Random.Range(0.1f, 0.65f);

            // Example: level 4 gives ramp 0, level 8 gives 4/7 ≈ 0.57 and level 11 or above gives
            // 1.
            float ramp = ShootingRamp(_levelNumber);
            // Armed only if the definition allows it, the level is above 3, and a roll passes
            // shooterChance scaled by 0.45 at ramp 0 up to 1.15 at ramp 1. For example,
            // shooterChance 0.5 at level 4 arms about 22.5% of spawns.
            _canShoot = def.canShoot && ShootingUnlocked(_levelNumber)
                     && Random.value < def.shooterChance * Mathf.Lerp(0.45f, 1.15f, ramp);
            // Gentler cadence and a heftier share of sure-to-miss shots while level 4 is
            // still a learning wave, easing to the full barrage by level 11.
            _shotIntervalScale = Mathf.Lerp(1.75f, 0.72f, ramp);
            // At ramp 0.57 (level 8), about 35% of shots are unshootable.
            _unshootableChance = Mathf.Lerp(0.14f, 0.50f, ramp);
            // Example: a fire interval of 2 s at level 4 gives 2 × 1.75 = 3.5 s plus 1.5–3 s, so
            // the first shot comes 5–6.5 s after spawn.
            _nextShotTime = Time.time + Random.Range(1.5f, 3.0f) + def.GetFireInterval(difficulty) * _shotIntervalScale;

            // Clear the hit-flash and any damage tint, otherwise a recycled enemy starts
            // its next life stuck in the damage visual.
            ClearDamagePalette();
            // Runs after _fireAntBlue was cleared above, so it restores the original materials
            // rather than the blue one.
            RestoreMaterials();

            // Entering until BeginEntrance supplies a path. If Tick runs first with no path,
            // TickPath ends the entrance at once.
            SetState(EnemyState.Entering);
        }

        /// <summary>Starts following a flight path (used for both entrances and re-entries).</summary>
        public void BeginEntrance(FlightPath path, int formationSlot, float lateralOffset, float speedMultiplier)
        {
            // Reads definition and difficulty, so Initialise must run first.
            _path = path;
            _formationSlot = formationSlot;
            _lateralOffset = lateralOffset;
            _pathDistance = 0f;
            // Example: entranceSpeed 6, speedMultiplier 1, difficulty 1.2 and level 1.1 give 7.92
            // units per second along the path.
            _pathSpeed = definition.entranceSpeed * speedMultiplier * (_difficulty != null ? _difficulty.enemySpeedMultiplier : 1f) * _levelSpeedMultiplier;

            // Snaps to the path start so a reused enemy never slides in from where it last died.
            if (_path != null && _path.PointCount > 0)
            {
                Vector2 start = _path.GetPointAtDistance(0f);
                transform.position = ToWorld(start);

                Vector2 dir = _path.GetDirectionAtDistance(0f);
                Vector3 flat = new Vector3(dir.x, 0f, dir.y);
                // A near-zero start direction would give an invalid LookRotation, so the old
                // facing is kept instead.
                if (flat.sqrMagnitude > 0.001f)
                {
                    transform.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
                }
            }

            // Sets the state again even though Initialise already did, so ReEnterField, which
            // skips Initialise, also lands in Entering.
            SetState(EnemyState.Entering);
            AudioManager.PlaySfxAt(AudioEvent.EnemySpawn, transform.position);
        }

        private void Update()
        {
            // Tick is public and takes dt, so it can also be driven from outside with a custom
            // step.
            Tick(Time.deltaTime);
        }

        /// <summary>
        /// Order matters. Retargeting and velocity tracking run even while stunned, but the state
        /// handler, shooting and flyer contact all wait until the stun ends.
        /// </summary>
        public void Tick(float dt)
        {
            // Nothing moves during the death-flash delay, so the body stays where it was hit.
            if (_state == EnemyState.Dying)
            {
                return;
            }

            RetargetNearestPlayer(dt);

            // Measured before this frame's move, so it reflects how far the enemy moved last
            // frame.
            TrackVelocity(dt);

            if (_stunTimeLeft > 0f)
            {
                _stunTimeLeft -= dt;
                TickStunJitter();
                // A stunned enemy neither shoots nor deals contact damage until the timer runs
                // out.
                return;
            }

            switch (_state)
            {
                case EnemyState.Entering:
                    TickPath(dt, true);
                    break;
                case EnemyState.Diving:
                    TickPath(dt, false);
                    break;
                case EnemyState.Settling:
                    TickSettling(dt);
                    break;
                case EnemyState.Formation:
                    TickFormation(dt);
                    break;
                case EnemyState.Circling:
                    TickCircle(dt);
                    break;
                case EnemyState.ShootingRun:
                    TickShootingRun(dt);
                    break;
                case EnemyState.Wandering:
                    TickWander(dt);
                    break;
                case EnemyState.Chasing:
                    TickChase(dt);
                    break;
                case EnemyState.WaitingToAttack:
                    TickWaitingToAttack(dt);
                    break;
            }

            // Runs after movement, so shots leave from this frame's position.
            TickShooting();
            TickFlyerContact();
        }

        /// <summary>Flying enemies hit any vulnerable player whose collider their own
        /// collider overlaps, in every state.</summary>
        private void TickFlyerContact()
        {
            // Only fliers deal contact damage here. Ground units hurt the player through kamikaze
            // detonation and the fire-ant blast instead.
            if (definition == null || !definition.isFlying)
            {
                return;
            }

            // The collider is fetched lazily the first time a flier needs it.
            if (_body == null)
            {
                _body = GetComponent<Collider>();
            }
            if (_body == null || !_body.enabled)
            {
                return;
            }

            var players = PlayerRegistry.Players;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                // Downed players are skipped. The invulnerability flag is consulted only for
                // players that are not network proxies.
                if (p == null || p.IsDowned || (!p.IsNetworkProxy && p.IsInvulnerable))
                {
                    continue;
                }
                var pc = p.GetComponent<Collider>();
                if (pc == null || !pc.enabled)
                {
                    continue;
                }
                // ComputePenetration reports whether the two colliders overlap at their current
                // poses. The separation direction and distance are not needed here.
                if (!Physics.ComputePenetration(_body, _body.transform.position, _body.transform.rotation,
                        pc, pc.transform.position, pc.transform.rotation,
                        out _, out _))
                {
                    continue;
                }
                // Called on every frame of overlap with every qualifying player, and the contact
                // does not remove the enemy.
                p.TakeHit(gameObject, "CONTACT");
            }
        }

        private void TickPath(float dt, bool isEntrance)
        {
            // A missing path ends the entrance or dive at once, so the follow-up state still runs.
            if (_path == null)
            {
                OnPathFinished(isEntrance);
                return;
            }

            // Dives are slowed by difficulty and level. Example: chaseSpeedMultiplier 0.72 gives
            // Lerp(0.48, 0.86, 0.72) ≈ 0.754. At level 1 that is scaled by 0.62 to ≈ 0.467, and
            // from level 10 it stays at ≈ 0.754, before diveSpeedMultiplier is applied.
            float levelDiveMultiplier = 1f;
            if (!isEntrance)
            {
                float profileChase = _difficulty != null ? _difficulty.chaseSpeedMultiplier : 0.72f;
                float levelProfile = Mathf.Lerp(0.62f, 1f, Mathf.InverseLerp(1f, 10f, _levelNumber));
                levelDiveMultiplier = Mathf.Lerp(0.48f, 0.86f, profileChase) * levelProfile;
            }
            float speed = _pathSpeed * (isEntrance ? 1f : definition.diveSpeedMultiplier * levelDiveMultiplier);
            _pathDistance += speed * dt;

            Vector2 pointOnCurve = _path.GetPointAtDistance(_pathDistance);
            Vector2 travelDir = _path.GetDirectionAtDistance(_pathDistance);

            // The path is planar, with its y becoming world z, so the lateral offset shifts along
            // world x only.
            Vector2 planarPos = new Vector2(pointOnCurve.x + _lateralOffset, pointOnCurve.y);
            Vector3 worldPos = ToWorld(planarPos);
            // Diving fliers descend toward the target's height plus 0.25 as they close within 12
            // units horizontally. The blend is smoothstep, so at 6 units closeness is 0.5 and the
            // height sits halfway between the path height and the target height.
            if (!isEntrance && definition.isFlying && _player != null)
            {
                float targetDistance = Vector2.Distance(
                    new Vector2(worldPos.x, worldPos.z),
                    new Vector2(_player.position.x, _player.position.z));
                float closeness = 1f - Mathf.Clamp01(targetDistance / 12f);
                closeness = closeness * closeness * (3f - 2f * closeness);
                worldPos.y = Mathf.Lerp(worldPos.y, _player.position.y + 0.25f, closeness);
            }
            transform.position = worldPos;

            // Tighter curves bank harder and the sign flips to lean into the turn. For example,
            // curvature 0.2 asks for -18 degrees, clamped to the definition's bankAngle.
            float curvature = _path.GetCurvatureAtDistance(_pathDistance);
            float bank = Mathf.Clamp(-curvature * 90f, -definition.bankAngle, definition.bankAngle);
            ApplyBank(bank, dt);

            FaceDirection(new Vector3(travelDir.x, 0f, travelDir.y), dt);

            // The path is finished only after this frame's pose is applied, so the last frame
            // still lands on the path end.
            if (_pathDistance >= _path.TotalLength)
            {
                OnPathFinished(isEntrance);
            }
        }

        /// <summary>
        /// Shared end of entrance and dive paths.
        /// </summary>
        private void OnPathFinished(bool wasEntrance)
        {
            _path = null;
            // Bank snaps to zero here rather than easing.
            _currentBank = 0f;

            // Entrances fall through to the behaviour's own follow-up state.
            if (!wasEntrance)
            {
                // The dive ends here, so its diver count and attack slot are returned before the
                // enemy chooses a new state.
                ActiveDiverCount = Mathf.Max(0, ActiveDiverCount - 1);
                ReleaseAttackSlot();
                // Pass-through dives leave the field, escaping with _escapeChance (0.28) or
                // otherwise flying back in through ReEnterField. SwoopReturn dives fall through to
                // the same follow-up as entrances.
                if (_chargeStyle == ChargeStyle.PassThrough)
                {
                    if (Random.value < _escapeChance)
                    {
                        Escape();
                        return;
                    }

                    ReEnterField();
                    return;
                }
            }

            // Chasers and kamikazes try to attack at once and queue in WaitingToAttack when the
            // cap is full. All other behaviours start wandering.
            EnemyBehaviour behaviour = definition.behaviour;

            if (behaviour == EnemyBehaviour.Chaser || behaviour == EnemyBehaviour.Kamikaze)
            {
                if (TryAcquireAttackSlot())
                {
                    SetState(EnemyState.Chasing);
                }
                else
                {
                    SetState(EnemyState.WaitingToAttack);
                }
            }
            else
            {
                SetState(EnemyState.Wandering);
                PickWanderTarget();
            }
        }

        // ---- Hovering behaviour ------------------------------------------------

        /// <summary>Eases the enemy from its dive into its formation slot.</summary>
        private void TickSettling(float dt)
        {
            // Without a slot or a formation object there is nothing to settle into, so the enemy
            // wanders.
            if (_formationSlot < 0 || EnemyFormation.Instance == null)
            {
                SetState(EnemyState.Wandering);
                return;
            }

            Vector3 target = EnemyFormation.Instance.GetSlotPosition(_formationSlot);
            target.y = FormationHeight(target.y);
            // Settles at 2.2 times move speed, because KamikazeOrbitBias is reused as the
            // multiplier here.
            transform.position = Vector3.MoveTowards(
                transform.position,
                target,
                definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier) * KamikazeOrbitBias * dt);

            // Vector3.back faces world -z, the same facing used while holding the slot.
            FaceDirection(Vector3.back, dt);
            ApplyBank(0f, dt);

            // Arrives once within about 0.22 units, the square root of 0.05.
            if ((transform.position - target).sqrMagnitude < 0.05f)
            {
                SetState(EnemyState.Formation);
            }
        }

        private void TickFormation(float dt)
        {
            // If the formation disappears, slot holders revert to wandering.
            if (EnemyFormation.Instance == null)
            {
                SetState(EnemyState.Wandering);
                return;
            }

            Vector3 slot = EnemyFormation.Instance.GetSlotPosition(_formationSlot);
            slot.y = FormationHeight(slot.y);

            // Both phases advance here rather than in ToWorld, so formation sway continues
            // smoothly from wherever it was.
            _bobPhase += dt * definition.bobFrequency;
            _weavePhase += dt * definition.weaveFrequency;

            slot.y += Mathf.Sin(_bobPhase) * definition.bobAmplitude;
            slot.x += Mathf.Sin(_weavePhase) * definition.weaveAmplitude;

            // Exponential easing that is frame-rate independent. At 60 fps it closes 1 - e^(-8/60)
            // ≈ 12.5% of the gap each frame.
            transform.position = Vector3.Lerp(transform.position, slot, 1f - Mathf.Exp(-8f * dt));

            // Resting craft face the player and ease toward level.
            FaceDirection(Vector3.back, dt);
            ApplyBank(0f, dt);
        }

        // ---- Ground behaviour (ants) -------------------------------------------

        private void PickWanderTarget()
        {
            // Starting from the current position means that if every roll fails, the enemy stays
            // put, which only happens with NaN scores.
            Vector3 best = transform.position;
            float bestScore = -1f;
            // Samples six random points and keeps the best.
            for (int i = 0; i < 6; i++)
            {
                // Bias toward the near edge of the field.
                float t = Random.value;
                // Squaring biases the depth toward nearZ. A roll of 0.5 becomes 0.25, a quarter of
                // the way from the near edge to the far edge.
                t *= t;
                Vector3 candidate = new Vector3(
                    Random.Range(_bounds.minX + 1.5f, _bounds.maxX - 1.5f),
                    transform.position.y,
                    Mathf.Lerp(_bounds.nearZ + 1.5f, _bounds.farZ - 1.5f, t));

                float dist = Vector3.Distance(candidate, transform.position);
                // Points more than 6 units away score their full distance. Nearer points score
                // only 20% of it, so any far point beats any near one, and the farthest near point
                // wins only if all six are near.
                float score = dist > 6f ? dist : dist * 0.2f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            // Keeps the enemy's current y, so the arrival check in TickWander compares at the same
            // height.
            _wanderTarget = best;
            // Clears any idle, so a caller that wants a pause must set one after this call, as
            // TickWander does.
            _wanderPauseTimer = 0f;
        }

        // ---- Carrying and cargo behaviour ------------------------------------

        public bool IsCarryingEgg => _carriedEgg != null;

        /// <summary>
        /// Created on first use as a child placed below and slightly ahead of the body, so the egg
        /// moves with the carrier.
        /// </summary>
        private Transform EggAttachPoint
        {
            get
            {
                if (_eggAttachPoint == null)
                {
                    var go = new GameObject("~EggHold");
                    go.transform.SetParent(transform, false);
                    go.transform.localPosition = new Vector3(0f, -0.55f, 0.18f);
                    go.transform.localRotation = Quaternion.identity;
                    _eggAttachPoint = go.transform;
                }
                return _eggAttachPoint;
            }
        }

        /// <summary>Hands a loose egg to this enemy to carry.</summary>
        public bool GiveEgg(WormEgg egg)
        {
            // Rejects a null egg and refuses a second one while already carrying.
            if (egg == null || _carriedEgg != null)
            {
                return false;
            }
            // TryClaim can still fail, for example if another carrier claimed the egg first, and
            // then nothing changes here.
            if (!egg.TryClaim(this, EggAttachPoint))
            {
                return false;
            }
            _carriedEgg = egg;
            // Holds the egg for 6–13 s before TickEggCarry drops it.
            _nextEggDropTime = Time.time + Random.Range(6f, 13f);
            return true;
        }

        /// <summary>
        /// Egg layer for carriers. Holding an egg, they drop it where they are once the
        /// hold time runs out. Otherwise they head for the nearest loose egg and pick it
        /// up. Only from level 5.
        /// </summary>
        private void TickEggCarry(float dt)
        {
            // Called only for FlySkito enemies while wandering, so carrying happens only in that
            // state.
            if (_levelNumber < 5)
            {
                return;
            }

            if (_carriedEgg != null)
            {
                // Keeps carrying until the hold time expires.
                if (Time.time < _nextEggDropTime)
                {
                    return;
                }

                // The drop point keeps the carrier's x and z and uses a fixed y of -0.2.
                var drop = new Vector3(transform.position.x, -0.2f, transform.position.z);
                _carriedEgg.DropAt(drop);
                _carriedEgg = null;
                // The next drop time set here is overwritten by GiveEgg on the next pickup. The
                // search delay is what actually paces the carrier.
                _nextEggDropTime = Time.time + Random.Range(8f, 15f);
                _nextEggSearchTime = Time.time + Random.Range(1.6f, 3.4f);
                MobilePixelFirework.SpawnSurfaceDust(drop, Vector3.up);
                return;
            }

            // Head for the egg they went and claimed last time.
            if (_targetEgg != null && !_targetEgg.IsLoose)
            {
                _targetEgg = null;
            }

            if (_targetEgg == null)
            {
                if (Time.time < _nextEggSearchTime)
                {
                    return;
                }
                // Searches are throttled to once every 0.5–1.2 s.
                _nextEggSearchTime = Time.time + Random.Range(0.5f, 1.2f);
                _targetEgg = FindNearestLooseEgg();
                if (_targetEgg == null)
                {
                    return;
                }
            }

            // Redirect the wander target so the carrier actually heads over to the egg.
            _wanderTarget = new Vector3(_targetEgg.transform.position.x, transform.position.y, _targetEgg.transform.position.z);
            _wanderPauseTimer = 0f;

            Vector3 flatDelta = _targetEgg.transform.position - transform.position;
            flatDelta.y = 0f;
            // The carrier must be within 1.9 units horizontally of the egg; height is ignored.
            if (flatDelta.sqrMagnitude > EggPickupRange * EggPickupRange)
            {
                return;
            }

            // On success the carrier sparkles and picks a fresh wander target. Success or not, the
            // target is cleared, and the next search happens once the throttle allows.
            if (GiveEgg(_targetEgg))
            {
                MobilePixelFirework.SpawnSparkle(_targetEgg.transform.position, new Color(0.7f, 1f, 0.5f), 0.6f);
                PickWanderTarget();
            }
            _targetEgg = null;
        }

        private WormEgg FindNearestLooseEgg()
        {
            // A shared static list, pruned here as it is scanned.
            var eggs = WormEgg.LooseEggs;
            WormEgg best = null;
            float bestSq = float.MaxValue;
            // Walks backward so RemoveAt does not shift entries that are still to be visited.
            for (int i = eggs.Count - 1; i >= 0; i--)
            {
                var e = eggs[i];
                // Destroyed eggs compare equal to null under Unity's equality and are removed.
                if (e == null)
                {
                    eggs.RemoveAt(i);
                    continue;
                }
                if (!e.IsLoose)
                {
                    continue;
                }
                float sq = (e.transform.position - transform.position).sqrMagnitude;
                // Strict less-than means ties keep the first egg found, which is the one nearer
                // the end of the list.
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = e;
                }
            }
            return best;
        }

        /// <summary>Lets go of a carried egg: either drops it where the carrier is or
        /// destroys it.</summary>
        private void ReleaseCarriedEgg(bool hatchWhereItFell)
        {
            // Clears the field before dropping or destroying, so the carrier no longer counts as
            // carrying either way.
            if (_carriedEgg == null)
            {
                return;
            }
            var egg = _carriedEgg;
            _carriedEgg = null;
            // Die and Escape drop the egg where the carrier is. Despawn destroys it.
            if (hatchWhereItFell)
            {
                egg.DropAt(new Vector3(transform.position.x, -0.2f, transform.position.z));
            }
            else
            {
                Destroy(egg.gameObject);
            }
        }

        private void TickWander(float dt)
        {
            // While a gold hop runs, it replaces the whole wander step.
            if (definition.archetype == EnemyArchetype.AntGold && TickGoldHop(dt))
            {
                return;
            }

            // Egg carrying runs before movement, so a redirected wander target applies on the same
            // frame.
            if (definition.archetype == EnemyArchetype.FlySkito)
            {
                TickEggCarry(dt);
            }

            if (_wanderPauseTimer > 0f)
            {
                _wanderPauseTimer -= dt;
                return;
            }

            _repathTimer -= dt;
            // Reached means within about 1.41 units, the square root of 2, measured in 3D.
            bool reached = (transform.position - _wanderTarget).sqrMagnitude < 2f;
            if (reached || _repathTimer <= 0f)
            {
                PickWanderTarget();
                _repathTimer = Random.Range(4f, 8f);
                // After reaching a target, ground units idle 0.25–0.8 s with 45% chance. Fliers
                // keep moving.
                if (reached && !definition.isFlying && Random.value < 0.45f)
                {
                    _wanderPauseTimer = Random.Range(0.25f, 0.8f);
                }
                // No movement on a repick frame. Motion toward the new target starts next frame.
                return;
            }

            Vector3 dir = SteerAroundMushrooms(_wanderTarget - transform.position);
            float speed = definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier);
            if (_fireAntBlue)
            {
                // A fire ant turned blue runs 55% faster.
                speed *= 1.55f;
            }
            MoveInDirection(dir, speed, dt);
            // Wanderers ease their bank back toward level.
            ApplyBank(0f, dt);
        }

        /// <summary>
        /// Returns true while hopping, which tells TickWander to skip its normal step.
        /// </summary>
        private bool TickGoldHop(float dt)
        {
            if (!_goldHopping && Time.time >= _goldNextHopTime)
            {
                _goldHopping = true;
                _goldHopStarted = Time.time;
                _goldHopDuration = Random.Range(0.52f, 0.92f);
                _goldHopHeight = Random.Range(1.5f, 2.35f);
                _goldHopSpeed = Random.Range(1.25f, 1.5f);
                _goldNextHopTime = Time.time + Random.Range(3.1f, 9.2f);
                // Each hop heads for a fresh wander target.
                PickWanderTarget();
                SetAnimatorTrigger("Jump");
            }

            if (!_goldHopping)
            {
                return false;
            }

            // Normalised hop time. For example, a 0.7 s hop is at t = 0.5 after 0.35 s, the top of
            // its arc.
            float t = Mathf.Clamp01((Time.time - _goldHopStarted) / _goldHopDuration);
            Vector3 dir = SteerAroundMushrooms(_wanderTarget - transform.position);
            // Hops move at 1.25–1.5 times normal speed, with steering and bounds clamping still
            // applied.
            MoveInDirection(dir, definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier) * _goldHopSpeed, dt);

            Vector3 p = transform.position;
            // Works because MoveInDirection leaves y alone for ground units, so this arc is not
            // overwritten.
            p.y = definition.groundHeight + Mathf.Sin(t * Mathf.PI) * _goldHopHeight;
            transform.position = p;

            if (t >= 1f)
            {
                // Lands exactly on the ground height so no hop remainder is left behind.
                _goldHopping = false;
                p.y = definition.groundHeight;
                transform.position = p;
            }
            return true;
        }

        private void RetargetNearestPlayer(float dt)
        {
            // With one player, the transform set in Initialise stays the target.
            if (PlayerRegistry.Count < 2) return;
            _retargetTimer -= dt;
            if (_retargetTimer > 0f) return;
            // Re-checks the nearest player every 0.35–0.7 s.
            _retargetTimer = Random.Range(0.35f, 0.7f);
            Transform target = PlayerRegistry.NearestTo(transform.position);
            if (target != null) _player = target;
        }

        private void TickChase(float dt)
        {
            // With no target, the chaser gives up its slot and wanders.
            if (_player == null)
            {
                ReleaseAttackSlot();
                SetState(EnemyState.Wandering);
                return;
            }

            // Worms chase with lunges instead of the steering below.
            if (definition.archetype == EnemyArchetype.Wormy || definition.archetype == EnemyArchetype.SteelWorm)
            {
                TickWormChase(dt);
                return;
            }

            // A kamikaze targeting a shielded player keeps its distance: it orbits at the
            // standoff radius instead of flying in and detonating.
            bool standOff = definition.behaviour == EnemyBehaviour.Kamikaze
                         && PlayerHealth.IsShielded(_player);

            // Points from the enemy to the player.
            Vector3 toTarget = _player.position - transform.position;
            Vector3 dir;
            if (standOff)
            {
                Vector3 flat = toTarget;
                flat.y = 0f;
                float dist = flat.magnitude;
                Vector3 outward = dist > 0.01f ? flat / dist : Vector3.forward;
                // Curve around rather than run straight: head for a point on a ring at
                // the standoff radius, offset to one side of the player.
                Vector3 tangent = Vector3.Cross(Vector3.up, outward);
                // Positive when outside the standoff radius, so the enemy closes in, and negative
                // inside it, so it backs off. The sideways term keeps it circling. Example: at 10
                // units the step mixes 5.5 toward the player with 2.2 sideways, and at 3 units it
                // mixes 1.5 away with 2.2 sideways.
                float closing = dist - KamikazeStandoff;
                dir = SteerAroundMushrooms(outward * closing + tangent * KamikazeOrbitBias);
            }
            else
            {
                dir = SteerAroundMushrooms(toTarget);
            }
            // Example: a 0.72 chase multiplier at level 1 scales by 0.68, for about 0.49 of move
            // speed. From level 8 the scale is 1, so about 0.72 of move speed.
            float profileChase = _difficulty != null ? _difficulty.chaseSpeedMultiplier : 0.72f;
            float levelProfile = Mathf.Lerp(0.68f, 1f, Mathf.InverseLerp(1f, 8f, _levelNumber));
            float speed = definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier)
                        * profileChase
                        * levelProfile;
            MoveInDirection(dir, speed, dt);

            // Detonates within 1.6 units, measured in 3D, unless it is holding off a shielded
            // target.
            if (definition.behaviour == EnemyBehaviour.Kamikaze && !standOff
                && Vector3.Distance(transform.position, _player.position) < 1.6f)
            {
                Detonate();
            }
        }

        private void TickWormChase(float dt)
        {
            // The cooldown counts down only while chasing, so time spent in other states does not
            // shorten it.
            _wormLeapCooldown -= dt;

            if (!_wormLeaping)
            {
                Vector3 delta = _player.position - transform.position;
                delta.y = 0f;
                // Lunges once within 5.5 units horizontally and the cooldown has expired.
                if (delta.magnitude < 5.5f && _wormLeapCooldown <= 0f)
                {
                    _wormLeaping = true;
                    _wormLeapStarted = Time.time;
                    // Commit to a short lunge. Stagger the timing slightly to avoid
                    // arrivals syncing.
                    _wormLeapDuration = Random.Range(0.58f, 0.82f);
                    _wormLeapFrom = transform.position;
                    // Aims at the player's position shifted along world z by -0.2 to 0.45, at
                    // ground height.
                    _wormLeapTo = _player.position + Vector3.forward * Random.Range(-0.2f, 0.45f);
                    _wormLeapTo.y = definition.groundHeight;
                    SetAnimatorTrigger("Jump");
                    return;
                }

                // Between lunges, worms steer like other chasers at the same speed ramp.
                float profileChase = _difficulty != null ? _difficulty.chaseSpeedMultiplier : 0.72f;
                float levelProfile = Mathf.Lerp(0.68f, 1f, Mathf.InverseLerp(1f, 8f, _levelNumber));
                MoveInDirection(SteerAroundMushrooms(delta), definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier) * profileChase * levelProfile, dt);
                return;
            }

            // During the lunge the position is set directly from a lerp plus a sine arc, so bounds
            // clamping and mushroom steering do not apply. Steel worms arc to 1.25 units and other
            // worms to 1.65.
            float t = Mathf.Clamp01((Time.time - _wormLeapStarted) / _wormLeapDuration);
            Vector3 pos = Vector3.Lerp(_wormLeapFrom, _wormLeapTo, t);
            pos.y = definition.groundHeight + Mathf.Sin(t * Mathf.PI) * (definition.archetype == EnemyArchetype.SteelWorm ? 1.25f : 1.65f);
            transform.position = pos;
            FaceDirection(_wormLeapTo - _wormLeapFrom, dt);
            if (t >= 1f)
            {
                // After landing, the worm must wait 1.2–2.4 s before it can lunge again.
                _wormLeaping = false;
                _wormLeapCooldown = Random.Range(1.2f, 2.4f);
            }
        }

        /// <summary>
        /// Waiters stand still and turn toward the target while polling for a slot.
        /// </summary>
        private void TickWaitingToAttack(float dt)
        {
            if (_player == null)
            {
                return;
            }

            FaceDirection(_player.position - transform.position, dt);

            if (Time.time < _nextAttackSlotCheck)
            {
                return;
            }

            // Polls every 0.18–0.48 s.
            _nextAttackSlotCheck = Time.time + Random.Range(0.18f, 0.48f);
            if (TryAcquireAttackSlot())
            {
                SetState(EnemyState.Chasing);
            }
        }

        /// <summary>
        /// Each enemy evaluates the cap with its own level and difficulty, against the shared
        /// ActiveAttackerCount.
        /// </summary>
        private int AttackLimit
        {
            get
            {
                // Easy is strictly one attacker at a time. Every other difficulty allows
                // two, and three from level 8.
                int normalCap = _levelNumber >= 8 ? 3 : 2;
                if (_difficulty != null && _difficulty.difficulty == Difficulty.Easy)
                {
                    return 1;
                }

                return normalCap;
            }
        }

        /// <summary>
        /// Idempotent: an enemy that already holds a slot gets true without being counted again.
        /// </summary>
        private bool TryAcquireAttackSlot()
        {
            if (_ownsAttackSlot)
            {
                return true;
            }
            if (ActiveAttackerCount >= AttackLimit)
            {
                return false;
            }
            _ownsAttackSlot = true;
            ActiveAttackerCount++;
            // Holding a slot is what adds the enemy to AttackingEnemies and turns on its
            // highlight.
            SetMenacing(true);
            return true;
        }

        /// <summary>
        /// Idempotent, so the many exit paths can call it freely without the counter dropping twice
        /// for one enemy.
        /// </summary>
        private void ReleaseAttackSlot()
        {
            if (!_ownsAttackSlot)
            {
                return;
            }
            _ownsAttackSlot = false;
            ActiveAttackerCount = Mathf.Max(0, ActiveAttackerCount - 1);

            // The highlight stays on while the enemy still owns a circle slot.
            if (!_ownsCircleSlot)
            {
                SetMenacing(false);
            }
        }

        /// <summary>
        /// Only counts orbiters and cannot fail. StartCircle's failure branch is there for symmetry
        /// with the attack slot.
        /// </summary>
        private bool TryAcquireCircleSlot()
        {
            if (_ownsCircleSlot)
            {
                return true;
            }
            _ownsCircleSlot = true;
            ActiveCirclerCount++;
            return true;
        }

        private void ReleaseCircleSlot()
        {
            if (!_ownsCircleSlot)
            {
                return;
            }
            _ownsCircleSlot = false;
            ActiveCirclerCount = Mathf.Max(0, ActiveCirclerCount - 1);
        }

        /// <summary>
        /// Adding to the static list checks for duplicates first. The highlight component is added
        /// once and only toggled afterwards.
        /// </summary>
        private void SetMenacing(bool on)
        {
            if (on)
            {
                if (!AttackingEnemies.Contains(this))
                {
                    AttackingEnemies.Add(this);
                }
                if (_attackHighlight == null)
                {
                    _attackHighlight = gameObject.AddComponent<AttackHighlight>();
                }
                _attackHighlight.SetHighlighted(true);
            }
            else
            {
                AttackingEnemies.Remove(this);
                if (_attackHighlight != null)
                {
                    _attackHighlight.SetHighlighted(false);
                }
            }
        }

        /// <summary>Teleports the enemy to a ground position and starts it chasing or waiting for a slot.</summary>
        public void BeginImmediateChase(Vector3 position)
        {
            // Drops any current path and places the enemy on the ground at the given x and z
            // before claiming a slot.
            _path = null;
            transform.position = new Vector3(position.x, definition.groundHeight, position.z);
            if (TryAcquireAttackSlot())
            {
                SetState(EnemyState.Chasing);
            }
            else
            {
                SetState(EnemyState.WaitingToAttack);
            }
        }

        // ---- Mushroom pathing -------------------------------------------------

        private Vector3 SteerAroundMushrooms(Vector3 desired)
        {
            // Flattens the direction, and returns world forward when it is near zero so callers
            // always get a usable heading.
            desired.y = 0f;
            if (desired.sqrMagnitude < 0.001f)
            {
                return Vector3.forward;
            }
            desired.Normalize();

            // Fliers pass over mushrooms, so their direction is returned unchanged.
            if (definition.isFlying)
            {
                return desired;
            }

            int layerMask = MushroomLayerMask;
            // Probes 3.2 units ahead from 0.4 above the pivot. With a mask of 0, when the layer
            // does not exist, Raycast hits nothing.
            if (!Physics.Raycast(transform.position + Vector3.up * 0.4f, desired, 3.2f, layerMask))
            {
                return desired;
            }

            // Fans out alternately, left first, at 22, 44, 66, 88 and 110 degrees. Example:
            // blocked ahead but clear at 22 degrees left, so that heading is returned.
            for (int step = 1; step <= 5; step++)
            {
                float angle = step * 22f;
                Vector3 left = Quaternion.Euler(0f, -angle, 0f) * desired;
                if (!Physics.Raycast(transform.position + Vector3.up * 0.4f, left, 3.2f, layerMask))
                {
                    return left;
                }

                Vector3 right = Quaternion.Euler(0f, angle, 0f) * desired;
                if (!Physics.Raycast(transform.position + Vector3.up * 0.4f, right, 3.2f, layerMask))
                {
                    return right;
                }
            }

            // With every probe blocked, the enemy backs straight away.
            return -desired;
        }

        /// <summary>
        /// Looked up once for all instances. A missing layer is cached as 0, not -1, so the lookup
        /// is not repeated.
        /// </summary>
        private static int MushroomLayerMask
        {
            get
            {
                if (_mushroomMask < 0)
                {
                    int layer = LayerMask.NameToLayer("Mushroom");
                    _mushroomMask = layer >= 0 ? 1 << layer : 0;
                }
                return _mushroomMask;
            }
        }

        /// <summary>
        /// A zero direction stays zero, so the enemy does not move that frame, though it is still
        /// clamped to the bounds.
        /// </summary>
        private void MoveInDirection(Vector3 dir, float speed, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.001f)
            {
                dir.Normalize();
            }

            Vector3 next = transform.position + dir * speed * dt;
            // Keeps free movement inside the playfield in x and z. Path flight and circling are
            // not clamped here.
            next.x = Mathf.Clamp(next.x, _bounds.minX, _bounds.maxX);
            next.z = Mathf.Clamp(next.z, _bounds.nearZ, _bounds.farZ);

            // Fliers get a fixed flight height plus bob. Ground units keep their current y, which
            // lets hop arcs survive.
            if (definition.isFlying)
            {
                _bobPhase += dt * definition.bobFrequency;
                next.y = definition.flightHeight + Mathf.Sin(_bobPhase) * definition.bobAmplitude;
            }

            transform.position = next;
            FaceDirection(dir, dt);
        }

        // ---- Facing: smoothly rotate, banking into turns ----------------------

        private void FaceDirection(Vector3 dir, float dt)
        {
            // Yaw only. A near-zero direction leaves the rotation unchanged.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
            {
                return;
            }

            Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // Adds the current bank as a roll, so every caller that faces a direction also shows
            // the bank.
            Quaternion desired = Mathf.Abs(_currentBank) > 0.01f
                ? target * Quaternion.Euler(0f, 0f, _currentBank)
                : target;

            // Eases by turnSpeed and then caps by MaxAngularSpeed. Example: turnSpeed 8 at 60 fps
            // closes about 12.5% of the gap per frame, but never more than 9 degrees.
            Quaternion smoothed = Quaternion.Slerp(transform.rotation, desired, 1f - Mathf.Exp(-definition.turnSpeed * dt));
            transform.rotation = Quaternion.RotateTowards(transform.rotation, smoothed, MaxAngularSpeed * dt);
        }

        /// <summary>
        /// Only updates _currentBank. The roll becomes visible the next time FaceDirection runs.
        /// </summary>
        private void ApplyBank(float targetBank, float dt)
        {
            targetBank = Mathf.Clamp(targetBank, -definition.bankAngle, definition.bankAngle);
            // At 60 fps this closes about 9.5% of the gap per frame.
            _currentBank = Mathf.Lerp(_currentBank, targetBank, 1f - Mathf.Exp(-6f * dt));
        }

        /// <summary>
        /// Ground units ignore the slot's height and sit at their ground height.
        /// </summary>
        private float FormationHeight(float slotY)
        {
            if (!definition.isFlying)
            {
                return definition.groundHeight;
            }
            return slotY;
        }

        /// <summary>Lifts a planar path point into world space, with flight bob for fliers.</summary>
        private Vector3 ToWorld(Vector2 planar)
        {
            // The bob here adds elapsed time to _bobPhase without advancing it, so path flight
            // bobs on the clock.
            float height = definition.isFlying ? definition.flightHeight : definition.groundHeight;
            if (definition.isFlying)
            {
                height += Mathf.Sin(_bobPhase + Time.time * definition.bobFrequency) * definition.bobAmplitude;
            }
            return new Vector3(planar.x, height, planar.y);
        }

        // ---- Charge-and-return weapon -----------------------------------------

        public bool CanCharge =>
            _state == EnemyState.Wandering
            && _player != null
            && definition.behaviour != EnemyBehaviour.Chaser
            && definition.behaviour != EnemyBehaviour.Kamikaze;

        /// <summary>Starts a dive at the player. Pass-throughs fly past, then re-enter the field or escape.</summary>
        public bool StartCharge(ChargeStyle style = ChargeStyle.SwoopReturn)
        {
            // CanCharge requires a wandering enemy with a target that is neither a Chaser nor a
            // Kamikaze.
            if (!CanCharge)
            {
                return false;
            }

            // A charge needs an attack slot. The slot is released when the dive path ends.
            if (!TryAcquireAttackSlot())
            {
                return false;
            }

            // The same mapping as ToWorld: world x and z become the path plane's x and y.
            Vector2 start = new Vector2(transform.position.x, transform.position.z);
            Vector2 target = new Vector2(_player.position.x, _player.position.z);

            _chargeStyle = style;
            if (style == ChargeStyle.PassThrough)
            {
                _path = PathLibrary.BuildPassThrough(_bounds, start, target, 26f);
            }
            else
            {
                // The swoop turns around somewhere in the back 55% of the field's depth, then the
                // path returns the enemy.
                Vector2 turnaround = new Vector2(
                    Random.Range(_bounds.minX + 2f, _bounds.maxX - 2f),
                    Random.Range(_bounds.nearZ + _bounds.Depth * 0.45f, _bounds.farZ - 2f));
                _path = PathLibrary.BuildDive(_bounds, start, target, turnaround);
            }
            _pathDistance = 0f;
            _lateralOffset = 0f;
            // Dives start from move speed, not entranceSpeed. TickPath then applies the dive
            // multipliers.
            _pathSpeed = definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier);
            // Counted here and given back in OnPathFinished or by any exit taken while still
            // Diving.
            ActiveDiverCount++;

            SetState(EnemyState.Diving);
            AudioManager.PlaySfxAt(AudioEvent.EnemyDive, transform.position);
            return true;
        }

        /// <summary>Starts an orbit around the player — the ring awaiting their attention.</summary>
        public bool StartCircle(float duration = -1f)
        {
            // Orbiting does not take an attack slot, so it is not limited by AttackLimit.
            if (!CanCharge)
            {
                return false;
            }

            if (!TryAcquireCircleSlot())
            {
                return false;
            }

            Vector3 offset = transform.position - _player.position;
            offset.y = 0f;
            // An enemy exactly on the player starts on the +z side.
            if (offset.sqrMagnitude < 0.01f)
            {
                offset = Vector3.forward;
            }

            _circleAngle = Mathf.Atan2(offset.z, offset.x);
            // Example: an enemy 20 units away gets radius 14, and the smoothing in TickCircle
            // pulls it inward over the first frames.
            _circleRadius = Mathf.Clamp(offset.magnitude, 8f, 14f);
            _circleDirection = Random.value < 0.5f ? -1f : 1f;
            _circleSpeed = definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier)
                         * CircleSpeedMultiplier
                         * Random.Range(0.85f, 1.15f);
            _circleHeight = definition.isFlying
                ? definition.flightHeight + Random.Range(-0.4f, 1.4f)
                : definition.groundHeight;
            // Without an explicit duration, the orbit lasts 4.5–8.5 s.
            _circleTimeLeft = duration > 0f ? duration : Random.Range(KamikazeStandoff, 8.5f);

            SetState(EnemyState.Circling);
            return true;
        }

        private void TickCircle(float dt)
        {
            if (_player == null)
            {
                SetState(EnemyState.Wandering);
                PickWanderTarget();
                return;
            }

            // Expiry leaves Circling, and SetState releases the circle slot on the way out.
            _circleTimeLeft -= dt;
            if (_circleTimeLeft <= 0f)
            {
                SetState(EnemyState.Wandering);
                PickWanderTarget();
                return;
            }

            // Converts linear speed into radians per second. Example: 12.6 units/s on a 10-unit
            // ring is 1.26 rad/s. The divisor is floored at 1.
            float angularSpeed = _circleSpeed / Mathf.Max(1f, _circleRadius);
            _circleAngle += angularSpeed * _circleDirection * dt;

            // Centred on the player's current position every frame, so the ring follows a moving
            // player.
            Vector3 center = _player.position;
            Vector3 target = new Vector3(
                center.x + Mathf.Cos(_circleAngle) * _circleRadius,
                _circleHeight,
                center.z + Mathf.Sin(_circleAngle) * _circleRadius);

            if (definition.isFlying)
            {
                _bobPhase += dt * definition.bobFrequency;
                target.y += Mathf.Sin(_bobPhase) * definition.bobAmplitude;
            }

            // Only x is clamped, and it may overshoot the bounds by 4 units. z is left free.
            target.x = Mathf.Clamp(target.x, _bounds.minX - 4f, _bounds.maxX + 4f);
            // Eased rather than snapped, so a change of radius or centre is absorbed smoothly.
            Vector3 next = Vector3.Lerp(transform.position, target, 1f - Mathf.Exp(-6f * dt));

            Vector3 travelled = next - transform.position;
            transform.position = next;

            // Lean toward the swing direction while circling.
            ApplyBank(-_circleDirection * definition.bankAngle * 0.55f, dt);
            // Faces the actual frame movement, so the nose follows the arc.
            FaceDirection(travelled, dt);
        }

        // ---- Shooting run ------------------------------------------------------

        public bool CanShootingRun => CanCharge && _canShoot && definition.projectileSpeed > 0f;

        /// <summary>
        /// Sends the enemy on a short run to a firing spot near the player, from which it
        /// fires a few shots before going back to wandering.
        /// </summary>
        public bool StartShootingRun()
        {
            // Also needs CanCharge, an armed enemy and a positive projectile speed. A run does not
            // take an attack slot.
            if (!CanShootingRun)
            {
                return false;
            }

            float radius = Random.Range(11f, 16f);

            // On whatever side of the player the enemy is already on, within 32 degrees,
            // so the run is a pass-by rather than a full turn-around.
            Vector3 toSelf = transform.position - _player.position;
            toSelf.y = 0f;
            if (toSelf.sqrMagnitude < 0.01f)
            {
                toSelf = Vector3.forward;
            }
            // Keeps the firing spot on the enemy's current side of the player, rotated by up to 32
            // degrees either way.
            Vector3 direction = Quaternion.Euler(0f, Random.Range(-32f, 32f), 0f) * toSelf.normalized;

            _firingSpot = _player.position + direction * radius;
            // x stays one unit inside the bounds and z stays within them, so the spot can be
            // nearer than the chosen radius.
            _firingSpot.x = Mathf.Clamp(_firingSpot.x, _bounds.minX + 1f, _bounds.maxX - 1f);
            _firingSpot.y = definition.isFlying ? definition.flightHeight : definition.groundHeight;
            _firingSpot.z = Mathf.Clamp(_firingSpot.z, _bounds.nearZ, _bounds.farZ);

            _runTimeLeft = 6f;
            _shotsLeftInRun = Random.Range(1, 4);
            _nextRunShotDelay = 0f;

            // TickShooting ignores ShootingRun, so the run's own shots are the only ones fired.
            SetState(EnemyState.ShootingRun);
            return true;
        }

        private void TickShootingRun(float dt)
        {
            if (_player == null)
            {
                SetState(EnemyState.Wandering);
                PickWanderTarget();
                return;
            }

            _runTimeLeft -= dt;
            // The run ends on timeout or once all shots are spent. Example: three shots need at
            // least 1.1 s at the spot after the first one.
            if (_runTimeLeft <= 0f || _shotsLeftInRun <= 0)
            {
                SetState(EnemyState.Wandering);
                PickWanderTarget();
                return;
            }

            Vector3 toSpot = _firingSpot - transform.position;
            toSpot.y = 0f;

            // Travels at 1.35 times move speed until within 1.2 units horizontally.
            if (toSpot.magnitude > 1.2f)
            {
                MoveInDirection(SteerAroundMushrooms(toSpot), definition.GetMoveSpeed(_difficulty, _levelSpeedMultiplier) * 1.35f, dt);
                ApplyBank(0f, dt);
                return;
            }

            FaceDirection(_player.position - transform.position, dt);

            _nextRunShotDelay -= dt;
            if (_nextRunShotDelay > 0f)
            {
                return;
            }

            // Spaces run shots 0.55–0.95 s apart.
            _nextRunShotDelay = Random.Range(0.55f, 0.95f);
            _shotsLeftInRun--;
            Shoot();
        }

        /// <summary>Re-enters at a random point behind the playfield.</summary>
        private void ReEnterField()
        {
            // A copy of the bounds extended 22 units past the far edge, so the path can start
            // behind the field.
            PlayfieldBounds deep = _bounds;
            deep.farZ = _bounds.farZ + 22f;

            // The turnaround lies in the back 65% of the field's depth.
            Vector2 turnaround = new Vector2(
                Random.Range(_bounds.minX + 2f, _bounds.maxX - 2f),
                Random.Range(_bounds.nearZ + _bounds.Depth * 0.35f, _bounds.farZ - 2f));

            FlightPath path = PathLibrary.Build(PathShape.Random, deep, turnaround, Random.value < 0.5f);
            // Re-enters with no slot and no offset. When this entrance ends, the behaviour
            // follow-up runs, and the enemy's charge style from its earlier dive is still set.
            BeginEntrance(path, -1, 0f, 1f);
        }

        // ---- Shooting ----------------------------------------------------------

        public static bool ShootingUnlocked(int levelNumber) => levelNumber > 3;

        /// <summary>0 at level 4 → 1 at level 11.</summary>
        public static float ShootingRamp(int levelNumber)
        {
            // Example: level 7 gives 3/7 ≈ 0.43. Every level of 11 or more gives 1.
            return Mathf.Clamp01(Mathf.InverseLerp(4f, 11f, levelNumber));
        }

        private void TickShooting()
        {
            if (!_canShoot || _player == null)
            {
                return;
            }
            // Opportunistic fire happens only while wandering or circling.
            if (_state != EnemyState.Wandering && _state != EnemyState.Circling)
            {
                return;
            }
            if (Time.time < _nextShotTime)
            {
                return;
            }

            Vector3 toPlayer = _player.position - transform.position;
            float dist = toPlayer.magnitude;
            // Holds fire outside 3–46 units. The timer is not reset then, so the shot fires as
            // soon as the target comes into range.
            if (dist > 46f || dist < 3f)
            {
                return;
            }

            // Each next shot waits the fire interval times the level scale times 0.75–1.35.
            _nextShotTime = Time.time + definition.GetFireInterval(_difficulty) * _shotIntervalScale
                          * Random.Range(0.75f, 1.35f);
            Shoot();
        }

        /// <summary>
        /// Fliers: 45% high, 30% body, 25% low. Ground units: the reverse, with 45% low.
        /// </summary>
        private ShotAim PickAim()
        {
            float r = Random.value;
            if (definition.isFlying)
            {
                // Fliers favour the high shot; the low shot is the rarer one.
                if (r < 0.45f)
                {
                    return ShotAim.High;
                }
                if (r < 0.75f)
                {
                    return ShotAim.Body;
                }
                return ShotAim.Low;
            }

            if (r < 0.45f)
            {
                return ShotAim.Low;
            }
            if (r < 0.75f)
            {
                return ShotAim.Body;
            }
            return ShotAim.High;
        }

        private void Shoot()
        {
            // Without a muzzle, shots spawn 0.4 units above the pivot.
            Vector3 spawn = _muzzle != null
                ? _muzzle.position
                : transform.position + Vector3.up * 0.4f;

            ShotAim aim = PickAim();

            // A share of shots cannot be shot down.
            bool shootable = Random.value >= _unshootableChance;

            // Aim within the player's standing span: low near the feet, high near the
            // head, otherwise the middle of the body.
            PlayerController pc = _player.GetComponentInParent<PlayerController>();
            // Aim heights come from the player's standing span, or a span of -1.75 to +1.7 around
            // the pivot when no PlayerController is found.
            float lo, hi;
            if (pc != null)
            {
                pc.GetStandingSpan(out lo, out hi);
            }
            else
            {
                lo = _player.position.y - 1.75f;
                hi = _player.position.y + 1.7f;
            }

            // Example: a span of 0 to 1.8 puts low at 0.216, body at 0.9 and high at 1.548.
            float aimY;
            switch (aim)
            {
                case ShotAim.Low: aimY = Mathf.Lerp(lo, hi, 0.12f); break;
                case ShotAim.High: aimY = Mathf.Lerp(lo, hi, 0.86f); break;
                default: aimY = Mathf.Lerp(lo, hi, 0.5f); break;
            }

            Vector3 direction = (new Vector3(_player.position.x, aimY, _player.position.z) - spawn).normalized;
            // Difficulty scales projectile speed, or it stays at 1 without a profile.
            float speed = definition.projectileSpeed * (_difficulty != null ? _difficulty.enemyProjectileSpeedMultiplier : 1f);
            EnemyProjectile.Spawn(definition.projectilePrefab, spawn, direction, speed, shootable, aim, _player);

            SetAnimatorTrigger("Shoot");
            // The muzzle burst colour differs for shootable and unshootable shots.
            MobilePixelFirework.SpawnHit(spawn, direction, false,
                shootable ? new Color(0.2f, 1f, 0.95f) : new Color(1f, 0.12f, 0.62f));
            AudioManager.PlaySfxAt(AudioEvent.EnemyShoot, spawn);
        }

        public bool IsStunned => _stunTimeLeft > 0f;

        /// <summary>Holds the enemy in place for the given duration, with its animation
        /// slowed almost to a stop.</summary>
        public void ApplyStun(float duration)
        {
            // Ignored once dead.
            if (!IsAlive)
            {
                return;
            }
            // Takes the longer of the remaining and new stun, so a short stun cannot cut a long
            // one short.
            _stunTimeLeft = Mathf.Max(_stunTimeLeft, duration);
            SetAnimatorBool("Stunned", true);
            if (_animator != null)
            {
                _animator.speed = 0.08f;
            }
        }

        private void TickStunJitter()
        {
            // Jitter shrinks over the last 0.24 s. Example: with 0.1 s left, each axis moves by up
            // to ±0.0125.
            float jitter = Mathf.Min(0.06f, _stunTimeLeft * 0.25f);
            transform.position += new Vector3(
                Random.value - 0.5f,
                Random.value - 0.5f,
                Random.value - 0.5f) * jitter;

            // Tick has already decremented the timer, so reaching zero here ends the stun on this
            // frame.
            if (_stunTimeLeft > 0f)
            {
                return;
            }

            _stunTimeLeft = 0f;
            SetAnimatorBool("Stunned", false);
            if (_animator != null)
            {
                _animator.speed = 1f;
            }
        }

        // ---- Damage & death -----------------------------------------------------

        /// <summary>Applies damage, updates the damage visuals and dies at zero health.</summary>
        public void Hurt(int damage)
        {
            // Hits on a dying or zero-health enemy are ignored, so a kill is processed once.
            if (!IsAlive)
            {
                return;
            }

            _health -= damage;
            AudioManager.PlaySfxAt(AudioEvent.EnemyHit, transform.position);
            // A fire ant turns blue only when a hit leaves it at exactly 1 health. A hit that
            // skips from 2 to 0 goes straight to death.
            if (definition.archetype == EnemyArchetype.FireAnt && _health == 1 && !_fireAntBlue)
            {
                TransformFireAntToBlue();
            }
            // The palette is pushed before the flash starts. RestoreMaterials pushes it again
            // after the flash.
            ApplyDamagePalette();
            Flash();
            // A killing hit gets a longer hit-stop than a normal hit.
            GameplayFeedback.HitStop(_health <= 0 ? 0.065f : 0.025f);

            if (definition.hitVFX != null)
            {
                Instantiate(definition.hitVFX, transform.position, transform.rotation);
            }

            if (_health <= 0)
            {
                Die();
            }
        }

        private void ApplyDamagePalette()
        {
            // One-hit enemies show no damage tint.
            if (_maxHealth <= 1)
            {
                _damageWear = 0f; // single-shot chassis keep the "at-rest" colour.
                return;
            }

            // Example: with 5 max health, health 5 gives 0, health 3 gives 1 - 2/4 = 0.5 and
            // health 1 gives 1. Values at or below 0 clamp to 1.
            _damageWear = 1f - Mathf.Clamp01((_health - 1) / (float)Mathf.Max(1, _maxHealth - 1));
            PushMaterialBlock();
        }

        /// <summary>
        /// Set from outside. Pushed immediately and kept across flashes because RestoreMaterials
        /// pushes the block again.
        /// </summary>
        public void SetThreatGlow(Color glow)
        {
            _threatGlow = glow;
            PushMaterialBlock();
        }

        public void PushMaterialBlock()
        {
            if (_renderers == null)
            {
                return;
            }

            bool damageTint = _damageWear > 0.001f;
            bool glow = _threatGlow.maxColorComponent > 0.001f;
            // With no tint and no glow, every property block is removed so the materials render as
            // authored.
            if (!damageTint && !glow)
            {
                foreach (Renderer r in _renderers)
                {
                    if (r != null)
                    {
                        r.SetPropertyBlock(null);
                    }
                }
                return;
            }

            if (_damageBlock == null)
            {
                _damageBlock = new MaterialPropertyBlock();
            }

            // Example: wear 0.5 moves the base colour 42.5% from white toward orange and sets glow
            // intensity to 6.8.
            Color burntBase = Color.Lerp(Color.white, new Color(1f, 0.52f, 0.16f), _damageWear * 0.85f);
            Color emission = _threatGlow + new Color(1f, 0.45f, 0.05f) * (_damageWear * 2.4f);
            foreach (Renderer r in _renderers)
            {
                // Particle and trail renderers keep their own colours.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer)
                {
                    continue;
                }

                _damageBlock.Clear();
                // Both the _BaseColor and _Color names are written, so shaders using either name
                // pick up the tint.
                _damageBlock.SetColor("_BaseColor", burntBase);
                _damageBlock.SetColor("_Color", burntBase);
                _damageBlock.SetFloat("_DamageAmount", _damageWear * 0.9f);
                _damageBlock.SetColor("_DamageColor", new Color(1f, 0.42f, 0.04f));
                _damageBlock.SetFloat("_GlowIntensity", Mathf.Lerp(5.6f, 8f, _damageWear));
                _damageBlock.SetColor("_EmissionColor", emission);
                r.SetPropertyBlock(_damageBlock);
            }
        }

        /// <summary>Tints a death effect's particles and renderers in the victim's colour.</summary>
        private static void TintDeathVFX(GameObject vfx, Color colour)
        {
            // Tints an instantiated death effect by colouring particle start colours and every
            // renderer's property block.
            if (vfx == null)
            {
                return;
            }

            foreach (ParticleSystem particle in vfx.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle == null)
                {
                    continue;
                }
                var main = particle.main;
                Color bright = Color.Lerp(colour, Color.white, 0.45f);
                // Each particle starts at a random colour between the victim colour and a version
                // blended 45% toward white.
                main.startColor = new ParticleSystem.MinMaxGradient(colour, bright);
            }

            // One static block is shared by all enemies and cleared before each renderer.
            if (_vfxBlock == null)
            {
                _vfxBlock = new MaterialPropertyBlock();
            }

            foreach (Renderer renderer in vfx.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                _vfxBlock.Clear();
                _vfxBlock.SetColor("_BaseColor", colour);
                _vfxBlock.SetColor("_Color", colour);
                _vfxBlock.SetColor("_EmissionColor", colour * 1.6f);
                renderer.SetPropertyBlock(_vfxBlock);
            }
        }

        /// <summary>
        /// Die skips instantiating death prefabs whose names start with these prefixes and relies
        /// on the voxel shatter instead.
        /// </summary>
        private static bool IsSharedPixelExplosion(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            string name = prefab.name;
            return name.StartsWith("PixelHit") || name.StartsWith("PixelSplosion");
        }

        private void TrackVelocity(float dt)
        {
            // A zero or negative dt, such as when paused, would divide badly, so it is skipped.
            if (dt <= 0f)
            {
                return;
            }

            Vector3 current = transform.position;
            if (_hasLastPosition)
            {
                // Blends 40% toward the instant velocity each frame to damp frame-to-frame noise.
                Vector3 instant = (current - _lastPosition) / dt;
                _velocity = Vector3.Lerp(_velocity, instant, 0.4f);
            }
            _lastPosition = current;
            _hasLastPosition = true;
        }

        private Bounds VisualBounds()
        {
            // Defaults to a 0.6-unit cube at the pivot when no usable renderer is enabled.
            Bounds bounds = new Bounds(transform.position, Vector3.one * 0.6f);
            bool initialized = false;

            if (_renderers != null)
            {
                foreach (Renderer r in _renderers)
                {
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || !r.enabled)
                    {
                        continue;
                    }

                    if (!initialized)
                    {
                        // The first valid renderer seeds the bounds, so the default cube is not
                        // merged into the result.
                        bounds = r.bounds;
                        initialized = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
            }
            return bounds;
        }

        private void ClearDamagePalette()
        {
            // Resets both the wear and the glow, then removes every property block.
            _damageWear = 0f;
            _threatGlow = Color.black;
            if (_renderers == null)
            {
                return;
            }

            foreach (Renderer r in _renderers)
            {
                if (r != null)
                {
                    r.SetPropertyBlock(null);
                }
            }
        }

        private void TransformFireAntToBlue()
        {
            // Set before the material lookup, so the 55% wander speed boost applies even if no
            // blue material is found.
            _fireAntBlue = true;

            WaveDirector director = WaveDirector.Instance;
            EnemyDefinition blueDef = director != null ? director.GetDefinition(EnemyArchetype.AntBlue) : null;
            if (blueDef == null || blueDef.prefab == null)
            {
                return;
            }

            Material blueMaterial = null;
            // Keeps the last non-null material it sees, but stops early at the first one whose
            // name contains "blue".
            foreach (Renderer r in blueDef.prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r.sharedMaterial == null)
                {
                    continue;
                }
                blueMaterial = r.sharedMaterial;
                if (blueMaterial.name.ToLowerInvariant().Contains("blue"))
                {
                    break;
                }
            }
            if (blueMaterial == null)
            {
                return;
            }

            _fireAntBlueMaterial = blueMaterial;
            // Every material slot on every non-particle renderer becomes the blue material. Trail
            // renderers are included.
            foreach (Renderer r in _renderers)
            {
                if (r == null || r is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    mats[i] = blueMaterial;
                }
                r.sharedMaterials = mats;
            }

            MobilePixelFirework.SpawnHit(transform.position + Vector3.up * 0.35f, Vector3.up, true,
                new Color(0.05f, 0.65f, 1f));
        }

        /// <summary>
        /// A new hit stops any running flash and starts a fresh one, so flashes never overlap.
        /// </summary>
        private void Flash()
        {
            if (_flashRoutine != null)
            {
                StopCoroutine(_flashRoutine);
            }
            _flashRoutine = StartCoroutine(FlashRoutine());
        }

        private IEnumerator FlashRoutine()
        {
            CombatFlash.Apply(_renderers);
            // Waits in real time, so a changed Time.timeScale does not stretch it. The wait is at
            // least 0.035 s.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.035f, definition.flashDuration));
            RestoreMaterials();
            _flashRoutine = null;
        }

        private void RestoreMaterials()
        {
            // A blue fire ant restores its blue look rather than the originals cached in Awake.
            if (_fireAntBlue && _fireAntBlueMaterial != null)
            {
                foreach (Renderer r in _renderers)
                {
                    if (r == null || r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = _fireAntBlueMaterial;
                    }
                    r.sharedMaterials = mats;
                }
                PushMaterialBlock();
                return;
            }

            CombatFlash.Restore(_originalMaterials);
            // Both branches push the property block again, so damage tint and threat glow survive
            // each flash.
            PushMaterialBlock();
        }

        /// <summary>
        /// Hits only the current target, through the PlayerHealth found in its parents, and then
        /// dies.
        /// </summary>
        private void Detonate()
        {
            if (_player != null)
            {
                PlayerHealth playerHealth = _player.GetComponentInParent<PlayerHealth>();
                if (playerHealth != null)
                {
                    playerHealth.TakeHit(gameObject, "KAMIKAZE");
                }
            }
            Die();
        }

        private void Die()
        {
            // Guards against a second death, for example a detonation and a hit on the same frame.
            if (_state == EnemyState.Dying)
            {
                return;
            }

            // Score credit: snapshot the current shooter so the kill raised after the
            // death flash is credited to them.
            _creditKnown = ShotCredit.Active;
            if (_creditKnown)
            {
                _creditSeat = ShotCredit.Seat;
                _creditClient = ShotCredit.ClientId;
            }

            ReleaseCarriedEgg(true);

            if (definition.archetype == EnemyArchetype.FireAnt)
            {
                MobilePixelFirework.SpawnFireBlast(transform.position + Vector3.up * 0.3f, 1.05f);
                const float fireRadius = 4.25f;
                // The blast reaches only the current target, and only within 4.25 units measured
                // in 3D.
                if (_player != null && Vector3.Distance(transform.position, _player.position) <= fireRadius)
                {
                    PlayerHealth playerHealth = _player.GetComponentInParent<PlayerHealth>();
                    if (playerHealth != null)
                    {
                        playerHealth.TakeHit(gameObject, "FIRE ANT BLAST");
                    }
                }
            }

            _stunTimeLeft = 0f;
            if (_animator != null)
            {
                _animator.speed = 1f; // Stunned parks the clock at 0.08; never freeze the death read.
            }

            // The diver count must be returned before SetState, because afterwards the state is
            // Dying and OnDisable would no longer see Diving.
            if (_state == EnemyState.Diving)
            {
                ActiveDiverCount = Mathf.Max(0, ActiveDiverCount - 1);
            }

            ReleaseAttackSlot();
            ReleaseCircleSlot();
            SetState(EnemyState.Dying);

            AudioManager.PlaySfxAt(AudioEvent.EnemyDeath, transform.position);

            Color deathColor = EnemyPalette.ForArchetype(definition.archetype);
            VoxelShatterSampler.VoxelModel body =
                VoxelShatterSampler.Get(transform, definition.GetInstanceID());
            // With a voxel model, the body itself breaks apart. Otherwise a generic shatter is
            // sized from the renderer bounds.
            if (body != null)
            {
                // The destroyed body itself disassembles — every voxel flies from its
                // skinned position — instead of a generic box rubble puff.
                MobilePixelFirework.SpawnVoxelDisintegration(body, transform.localToWorldMatrix,
                    deathColor, _velocity);
            }
            else
            {
                Bounds visual = VisualBounds();
                // Example: bounds whose size vector has magnitude 2 give InverseLerp 0.43, which
                // yields 27 voxels at scale ≈ 1.01.
                float span = Mathf.Clamp(visual.size.magnitude, 0.5f, 6f);
                MobilePixelFirework.SpawnVoxelShatter(visual, deathColor, _velocity,
                    Mathf.RoundToInt(Mathf.Lerp(18f, 40f, Mathf.InverseLerp(0.5f, 4f, span))),
                    Mathf.Lerp(0.75f, 1.35f, Mathf.InverseLerp(0.5f, 4f, span)));
            }
            if (definition.deathVFX != null && !IsSharedPixelExplosion(definition.deathVFX))
            {
                GameObject vfx = Instantiate(definition.deathVFX, transform.position, transform.rotation);
                TintDeathVFX(vfx, deathColor);
            }

            // Frees the formation slot at once, even though the object stays active through the
            // flash.
            if (EnemyFormation.Instance != null)
            {
                EnemyFormation.Instance.ReleaseSlot(_formationSlot);
            }

            // Not stored, and it stops if the object is deactivated first.
            StartCoroutine(FinishDeathAfterFlash());
        }

        private IEnumerator FinishDeathAfterFlash()
        {
            // Allow a few rendered frames of impact before pool-safe deactivation.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.045f, definition.flashDuration));
            // Clears the flash so a pooled body is not reused while still flashing.
            RestoreMaterials();

            // The drop rolls here rather than after the event: event subscribers may
            // remove the body, and the coroutine would then never reach code placed
            // after the raise.
            GameManager gm = GameManager.Instance;
            if (gm != null && gm.Difficulty != null)
            {
                WeaponPowerUpPickup.TrySpawn(transform.position + Vector3.up * 0.65f,
                    gm.Difficulty.powerUpDropChance);
            }

            // Attribute the kill to whoever fired the killing shot while it is raised.
            if (_creditKnown)
            {
                ShotCredit.Push(_creditSeat, _creditClient);
            }
            try
            {
                EnemyEvents.RaiseEnemyKilled(this, definition.GetScore(_difficulty));
            }
            finally
            {
                if (_creditKnown)
                {
                    ShotCredit.Pop();
                }
                _creditKnown = false;
            }

            // Deactivation triggers OnDisable, which removes the enemy from LiveEnemies and
            // returns anything it still holds.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Leaves without score, effects or a kill event, and raises the escaped event instead.
        /// </summary>
        private void Escape()
        {
            if (_state == EnemyState.Dying)
            {
                return;
            }

            ReleaseCarriedEgg(true);

            _stunTimeLeft = 0f;
            if (_animator != null)
            {
                _animator.speed = 1f;
            }

            // Returned before the state becomes Dying, for the same reason as in Die.
            if (_state == EnemyState.Diving)
            {
                ActiveDiverCount = Mathf.Max(0, ActiveDiverCount - 1);
            }
            ReleaseAttackSlot();
            ReleaseCircleSlot();
            SetState(EnemyState.Dying);
            ClearDamagePalette();
            EnemyEvents.RaiseEnemyEscaped(this);
            gameObject.SetActive(false);
        }

        /// <summary>Returns the enemy to its pool without raising any events.</summary>
        public void Despawn()
        {
            // Destroys a carried egg and raises no event, for clearing enemies silently.
            ReleaseCarriedEgg(false);
            if (_state == EnemyState.Diving)
            {
                ActiveDiverCount = Mathf.Max(0, ActiveDiverCount - 1);
            }
            ReleaseAttackSlot();
            ReleaseCircleSlot();
            if (EnemyFormation.Instance != null)
            {
                EnemyFormation.Instance.ReleaseSlot(_formationSlot);
            }
            SetState(EnemyState.Dying);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// The single state setter. Leaving Circling by any route returns the circle slot here.
        /// </summary>
        private void SetState(EnemyState s)
        {
            if (_state == EnemyState.Circling && s != EnemyState.Circling)
            {
                ReleaseCircleSlot();
            }
            _state = s;
            if (_animator == null)
            {
                return;
            }

            // Only Formation holds position; every other state means the craft is
            // moving through the field and should animate accordingly.
            SetAnimatorBool("Moving", s != EnemyState.Formation);
            // The Moving flag is off only in Formation. The Diving flag tracks the Diving state.
            SetAnimatorBool("Diving", s == EnemyState.Diving);
        }

        /// <summary>
        /// The animator controllers differ in which parameters they declare, and an
        /// unsupported SetBool on a running controller is a hard error. Only apply
        /// parameters the controller actually has.
        /// </summary>
        private void SetAnimatorBool(string parameter, bool value)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return;
            }
            // Scans the parameters on each call, and sets the value only when a parameter of the
            // same name and type exists.
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Bool && p.name == parameter)
                {
                    _animator.SetBool(parameter, value);
                    return;
                }
            }
        }

        private void SetAnimatorTrigger(string parameter)
        {
            if (_animator == null || _animator.runtimeAnimatorController == null)
            {
                return;
            }
            // Same check as SetAnimatorBool, but for trigger parameters.
            foreach (AnimatorControllerParameter p in _animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == parameter)
                {
                    _animator.SetTrigger(parameter);
                    return;
                }
            }
        }

        private void OnEnable()
        {
            // The Contains check keeps repeated enables from adding duplicates.
            if (!LiveEnemies.Contains(this))
            {
                LiveEnemies.Add(this);
            }
        }

        private void OnDisable()
        {
            // Catches deactivation from any source, including outside code, so shared lists and
            // counters stay consistent.
            LiveEnemies.Remove(this);
            ReleaseAttackSlot();
            ReleaseCircleSlot();
            // A diver gives back its count the same way.
            if (_state == EnemyState.Diving) ActiveDiverCount = Mathf.Max(0, ActiveDiverCount - 1);
            // Stops the flash so it cannot restore materials on an inactive, pooled body.
            if (_flashRoutine != null)
            {
                StopCoroutine(_flashRoutine);
                _flashRoutine = null;
            }
        }
    }
}
