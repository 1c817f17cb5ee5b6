using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Runs the waves of a level, then leaves the attacks to chance.
    /// Throughout the level, <see cref="ChargeLoop"/> hands turns round the live enemies.
    /// Each turn picks one of <see cref="TakeTurn"/>'s styles at random, subject to the
    /// active attacker and circler limits.
    /// </summary>
    public class WaveDirector : MonoBehaviour
    {
        public static WaveDirector Instance { get; private set; }

        [Header("Enemy Catalogue")]
        [Tooltip("One EnemyDefinition per archetype used by the levels.")]
        public List<EnemyDefinition> enemyCatalogue = new List<EnemyDefinition>();

        [Header("Boss")]
        public GameObject bossPrefab;

        [Header("Secret / Egg Encounters")]
        public GameObject uapPrefab;
        public GameObject coinBonusPrefab;
        public GameObject cherryBonusPrefab;
        [Range(0f, 0.05f)] public float uapChancePerLevel = 0.006f;

        [Header("Worm Eggs")]
        [Tooltip("Loose eggs seeded on the floor at the start of a level, from level 5. " +
                 "This is the level's ENTIRE worm budget - Flyskitos ferry these around and " +
                 "never create new ones, so clearing the floor stops the worms.")]
        [Min(0)] public int looseEggsPerLevel = 4;

        [Tooltip("Extra loose eggs per level number past 5.")]
        [Min(0)] public int looseEggsPerLevelStep = 1;

        [Tooltip("Hardest ceiling on eggs seeded in one level.")]
        [Min(1)] public int maxLooseEggs = 10;

        private readonly Dictionary<EnemyArchetype, EnemyDefinition> _byArchetype =
            new Dictionary<EnemyArchetype, EnemyDefinition>();
        private readonly Dictionary<EnemyArchetype, Queue<EnemyBase>> _pool =
            new Dictionary<EnemyArchetype, Queue<EnemyBase>>();
        private readonly List<EnemyBase> _live = new List<EnemyBase>();

        [Header("Engagement Range")]
        [Tooltip("Closest an enemy roams to the player, in world units straight ahead.")]
        public float engageNear = 8f;
        [Tooltip("Farthest an enemy roams from the player. The old value was the whole " +
                 "74-unit arena, which is what made enemies look distant and tiny. An ant " +
                 "is about 1.4 units across, so past roughly 25 units it stops reading.")]
        public float engageFar = 25f;
        [Tooltip("Half-width of the roaming band either side of the arena centre.")]
        public float engageHalfWidth = 15f;

        [Header("Attack Pacing")]
        [Tooltip("Seconds between enemies taking their turn to attack the player.")]
        public float chargeInterval = 2f;
        [Tooltip("Grace period after the first wave lands before attacks begin.")]
        public float chargeWarmup = 2f;
        [Tooltip("Seconds of roaming between waves.")]
        public float waveGap = 1.2f;
        [Header("Attack Mix")]
        [Tooltip("Chance a turn is spent orbiting the player instead of charging.")]
        [Range(0f, 1f)] public float circleChance = 0.34f;
        [Tooltip("Chance a charge flies straight past the player and off behind them, " +
                 "Galaga style, instead of swooping back into the field.")]
        [Range(0f, 1f)] public float passThroughChance = 0.38f;
        [Tooltip("How many enemies may orbit the player at once.")]
        [Min(1)] public int maxCirclers = 3;
        [Tooltip("Chance a shooter spends its turn moving up for a clean shot instead of " +
                 "charging. Only enemies that actually have shooting rights can roll this.")]
        [Range(0f, 1f)] public float shootingRunChance = 0.45f;

        /// <summary>
        /// First level at which green ants are fielded. Before it, squads asking for a green
        /// ant get a grunt instead.
        /// </summary>
        public const int GreenAntFirstLevel = 3;

        private Transform _enemyParent;
        private bool _aborted;
        private DifficultyProfile _difficulty;
        private PlayfieldBounds _bounds;
        private PlayfieldBounds _combat;
        private Transform _player;
        private float _levelSpeed = 1f;
        private int _levelNumber = 1;
        private int _pendingEggs;
        private int _flyskitoSpawnCount;
        private Coroutine _bonusRoutine;

        /// <summary>Every enemy the director is currently tracking as live.</summary>
        public int LiveEnemyCount => _live.Count;

        /// <summary>
        /// How many enemies are genuinely still fighting right now - alive, and not a worm.
        /// The level ends when this reaches zero.
        /// </summary>
        public int BlockingEnemyCount
        {
            get
            {
                int count = 0;
                foreach (EnemyBase e in _live)
                {
                    if (e == null || !e.IsAlive || e.definition == null) continue;
                    if (IsWorm(e.definition.archetype)) continue;
                    count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Worms do not hold up the end of a level. The worms are not the threat - their
        /// eggs are.
        /// </summary>
        public static bool IsWorm(EnemyArchetype archetype)
        {
            return archetype == EnemyArchetype.Wormy || archetype == EnemyArchetype.SteelWorm;
        }

        /// <summary>
        /// Wipes eggs and anything still alive when a level ends, so nothing left behind can
        /// surface or score after the level is over.
        /// </summary>
        private void SweepSurvivors()
        {
            // Eggs first, so none can surface while the rest is being cleared.
            foreach (WormEgg egg in FindObjectsOfType<WormEgg>(true))
            {
                if (egg != null) Destroy(egg.gameObject);
            }

            // The sweep iterates a copy because Recycle and Despawn can raise events that remove
            // from _live while the loop runs.
            var remaining = new List<EnemyBase>(_live);
            foreach (EnemyBase enemy in remaining)
            {
                if (enemy == null) continue;

                // A little dust kick-up so the enemy is not seen to simply vanish.
                MobilePixelFirework.SpawnSurfaceDust(
                    enemy.transform.position + Vector3.up * 0.3f, Vector3.up);

                enemy.Despawn();
                Recycle(enemy);
            }

            // Cleared after the loop so nothing recycled above is still counted as live;
            // BlockingEnemyCount reads _live directly.
            _live.Clear();
            DespawnBoss();
            // Eggs were destroyed above, so any still counted as pending can never resolve;
            // zeroing stops the count carrying into the next level.
            _pendingEggs = 0;
        }

        private void Awake()
        {
            Instance = this;
            BuildCatalogue();

            _enemyParent = new GameObject("~Enemies").transform;
            _enemyParent.SetParent(transform, false);
        }

        /// <summary>
        /// The list is authoritative: each definition is keyed by its own archetype.
        /// </summary>
        private void BuildCatalogue()
        {
            _byArchetype.Clear();
            foreach (EnemyDefinition def in enemyCatalogue)
            {
                if (def == null) continue;
                // A later entry with the same archetype replaces an earlier one, so the last
                // duplicate in the list wins.
                _byArchetype[def.archetype] = def;
            }
        }

        private void OnEnable()
        {
            EnemyEvents.OnEnemyKilled += HandleKilled;
            EnemyEvents.OnEnemyEscaped += HandleEscaped;
        }

        private void OnDisable()
        {
            EnemyEvents.OnEnemyKilled -= HandleKilled;
            EnemyEvents.OnEnemyEscaped -= HandleEscaped;
            // Only clears the singleton if it still points here, so a newer director that has
            // already taken over is left in place.
            if (Instance == this) Instance = null;
        }

        private void HandleKilled(EnemyBase e, int score)
        {
            if (e != null)
            {
                VRShooter.Net.EnemyNetworkSync netSync =
                    e.GetComponent<VRShooter.Net.EnemyNetworkSync>();
                if (netSync != null) netSync.AnnounceDeath();
            }

            // Remove runs even when e is null; List.Remove on an absent item returns false and
            // leaves the list untouched.
            _live.Remove(e);
            // Recycle ignores a null enemy or one with no definition, so such an enemy never
            // reaches the pool.
            Recycle(e);
        }

        private void HandleEscaped(EnemyBase e)
        {
            _live.Remove(e);
            Recycle(e);
        }

        /// <summary>Look up a catalogue entry. Null if that archetype is not used in this scene.</summary>
        public EnemyDefinition GetDefinition(EnemyArchetype archetype)
        {
            return _byArchetype.TryGetValue(archetype, out EnemyDefinition def) ? def : null;
        }

        // ------------------------------------------------------------------ level run

        public IEnumerator RunLevel(LevelDefinition level, DifficultyProfile difficulty, PlayfieldBounds bounds, Transform player)
        {
            _aborted = false;
            _difficulty = difficulty;
            _bounds = bounds;       // transit band: where things ENTER and EXIT
            _player = player;
            // Speed and level number are read once here and handed to every enemy spawned in this
            // level.
            _levelSpeed = level.levelSpeedMultiplier;
            _levelNumber = level.levelNumber;
            // Reset at the start so a count left by an aborted level does not carry over.
            _pendingEggs = 0;

            // The roaming band is NOT the transit band. Transit runs the whole far z-span,
            // which was what made roaming look like enemies had strayed far away. Keep the
            // transit band above only for spawning and leaving.
            _combat = ResolveCombatBounds();

            // Restarting at zero means the first Flyskito of each level always carries an egg from
            // level 5 on.
            _flyskitoSpawnCount = 0;

            SeedLooseEggs();

            if (uapPrefab != null && Random.value < uapChancePerLevel)
            {
                StartCoroutine(SecretUapPass());
            }

            // The bonus loop is stopped once the level's waves or its boss are done, or by Abort.
            _bonusRoutine = StartCoroutine(BonusLoop());

            if (level.isBossLevel)
            {
                // The attack cadence runs underneath the whole boss level too.
                _chargeCursor = 0;
                _chargeRoutine = StartCoroutine(ChargeLoop());

                yield return StartCoroutine(RunBossLevel(level));

                if (_chargeRoutine != null)
                {
                    StopCoroutine(_chargeRoutine);
                    _chargeRoutine = null;
                }
                if (_bonusRoutine != null) { StopCoroutine(_bonusRoutine); _bonusRoutine = null; }
            }
            else
            {
                // Attacks run through the whole level, not just the opening waves.
                _chargeCursor = 0;
                _chargeRoutine = StartCoroutine(ChargeLoop());

                foreach (WaveDefinition wave in level.waves)
                {
                    // Checked before each wave's delay, so an abort during a delay still waits
                    // that delay out before the loop ends.
                    if (_aborted) break;

                    yield return new WaitForSeconds(wave.delayBefore);

                    // Squads inside a wave run in PARALLEL, so they are all in view together
                    // instead of queueing end-to-end.
                    yield return StartCoroutine(SpawnWave(wave));

                    // Back to back with the next wave when the designer marks it overlapped.
                    if (!wave.overlapWithNext)
                    {
                        // Hold the line until the squad has actually settled, otherwise the
                        // next one arrives while the last is still trickling in.
                        while (!_aborted && AnyStillEntering()) yield return null;
                        yield return new WaitForSeconds(waveGap);
                    }
                }

                // The level ends when the last real enemy is dealt with; worms do not count.
                while (!_aborted && BlockingEnemyCount > 0) yield return null;

                // The charge loop stops before the sweep so no turn is handed to an enemy that is
                // being recycled.
                if (_chargeRoutine != null)
                {
                    StopCoroutine(_chargeRoutine);
                    _chargeRoutine = null;
                }

                if (_bonusRoutine != null)
                {
                    StopCoroutine(_bonusRoutine);
                    _bonusRoutine = null;
                }

                // Anything still alive - an egg, a worm - must not be left behind once the
                // level is cleared.
                if (!_aborted) SweepSurvivors();
            }
        }

        private PlayfieldBounds ResolveCombatBounds()
        {
            // Without a player the roaming band is measured from the near edge of the transit
            // band.
            float playerZ = _player != null ? _player.position.z : _bounds.nearZ;
            return _bounds.Engagement(playerZ, engageNear, engageFar, engageHalfWidth);
        }

        /// <summary>Where on-screen enemy life actually happens. Exposed for the HUD and path builders.</summary>
        public PlayfieldBounds CombatBounds => _combat;

        private IEnumerator BonusLoop()
        {
            // A first delay of 5 to 9 seconds keeps bonuses out of the opening moments of the
            // level.
            yield return new WaitForSeconds(Random.Range(5f, 9f));

            while (!_aborted)
            {
                // Cherries only appear from level 3; after that about 28 percent of bonuses are
                // cherries worth 500, the rest coins worth 200.
                bool cherry = _levelNumber >= 3 && Random.value < 0.28f;
                GameObject prefab = cherry ? cherryBonusPrefab : coinBonusPrefab;

                // A missing prefab just skips this spawn and the loop keeps its timing.
                if (prefab != null)
                {
                    // Positions keep 3 units in from each side, 8 from the near edge and 9 from
                    // the far edge of the transit band, at a height between 1.1 and 3.8.
                    Vector3 pos = new Vector3(
                        Random.Range(_bounds.minX + 3f, _bounds.maxX - 3f),
                        Random.Range(1.1f, 3.8f),
                        Random.Range(_bounds.nearZ + 8f, _bounds.farZ - 9f));
                    BonusTarget.Spawn(prefab, pos,
                        cherry ? 500 : 200,
                        cherry ? "CHERRY" : "COIN",
                        cherry ? new Color(1f, 0.12f, 0.28f) : new Color(1f, 0.85f, 0.08f));
                }

                yield return new WaitForSeconds(Random.Range(9f, 15f));
            }
        }

        private IEnumerator SecretUapPass()
        {
            yield return new WaitForSeconds(Random.Range(5f, 18f));
            // The delay can outlast the level, so the abort flag is checked again before spawning.
            if (_aborted) yield break;

            UapBonusFlyby.Spawn(uapPrefab, _bounds, 1500);
        }

        private IEnumerator SpawnWave(WaveDefinition wave)
        {
            // Launch every squad first, THEN wait on them all. Starting a coroutine only
            // begins its spawning; yielding on each one in turn is what serialised them.
            var running = new List<Coroutine>();

            foreach (SquadDefinition squad in wave.squads)
            {
                if (squad == null) continue;
                running.Add(StartCoroutine(SpawnSquad(squad)));
            }

            foreach (Coroutine c in running)
            {
                // Yielding on each coroutine in turn ends only once the slowest squad has finished
                // spawning.
                yield return c;
            }
        }

        private IEnumerator SpawnSquad(SquadDefinition squad)
        {
            // Gating comes before the lookup, so an early-level green ant squad uses the grunt
            // definition.
            EnemyArchetype arch = GateArchetype(squad.archetype);
            if (!_byArchetype.TryGetValue(arch, out EnemyDefinition def) || def == null || def.prefab == null)
            {
                Debug.LogWarning("[WaveDirector] No definition/prefab for " + arch);
                yield break;
            }

            PathShape shape = squad.pathShape == PathShape.Random
                ? PathLibrary.RandomShape() : squad.pathShape;

            // Difficulty can change the squad size; without a profile the authored count stands.
            int count = _difficulty != null
                ? _difficulty.ScaleSquadCount(squad.count) : squad.count;

            for (int i = 0; i < count && !_aborted; i++)
            {
                // A pair needs two slots left; with an odd count the last member spawns alone on
                // the centre line. For a count of 5 that gives two pairs and then one single.
                if (squad.doubleRow && i + 1 < count)
                {
                    // Mirrored pair side by side.
                    SpawnOne(def, squad, shape, squad.doubleRowSpacing * 0.5f);
                    SpawnOne(def, squad, shape, -squad.doubleRowSpacing * 0.5f);
                    // Skips the slot the second member of the pair used, so count is total
                    // enemies, not pairs.
                    i++;
                }
                else
                {
                    SpawnOne(def, squad, shape, 0f);
                }

                // The interval is waited after every pair or single, so a doubled squad takes
                // about half as long to spawn.
                yield return new WaitForSeconds(squad.spawnInterval);
            }
        }

        private void SpawnOne(EnemyDefinition def, SquadDefinition squad, PathShape shape, float lateral)
        {
            EnemyBase enemy = Rent(def);
            // Rent always returns an enemy from the pool or a new instance, so this guard is only
            // a precaution.
            if (enemy == null) return;

            // The enemy performs in the ROAMING band, not the transit band. The flight path
            // that carries it in is built against the transit band, so the archetype
            // approaches from the normal direction and then settles into the band the player
            // is actually watching.
            enemy.gameObject.SetActive(true);
            // Initialise runs after SetActive so any setup done on activation comes before the
            // definition is applied.
            enemy.Initialise(def, _difficulty, _combat, _levelSpeed, _player, _levelNumber);

            // The path end is kept 2 units inside each side and the far edge, and falls in the back
            // three quarters of the roaming band's depth.
            var end = new Vector2(
                Random.Range(_combat.minX + 2f, _combat.maxX - 2f),
                Random.Range(_combat.nearZ + _combat.Depth * 0.25f, _combat.farZ - 2f));

            FlightPath path = PathLibrary.Build(shape, _bounds, end, squad.mirrored);

            // The lateral offset keeps each member of a pair on its own line into the field.
            enemy.BeginEntrance(path, -1, lateral, squad.speedMultiplier);
            PublishSpawn(enemy);

            // Flyskitos ferry eggs from level 5 onwards. Only every other Flyskito spawned in
            // the level carries one - a level had far too many eggs coming in otherwise.
            if (def.archetype == EnemyArchetype.FlySkito && _levelNumber >= 5)
            {
                // The post-increment tests the count before it rises, so the 1st, 3rd, 5th
                // Flyskito of a level carry eggs.
                if (_flyskitoSpawnCount++ % 2 == 0)
                {
                    WormEgg egg = WormEgg.SpawnLoose(enemy.transform.position, this, _levelNumber);
                    if (egg != null) enemy.GiveEgg(egg);
                }
            }

            // Added to _live last, so an enemy is counted only once it is fully set up and
            // published.
            _live.Add(enemy);
        }

        /// <summary>
        /// True while anything is still flying in. The wave does not end until this clears,
        /// so a squad can never be left trickling in behind the next wave's clock.
        /// </summary>
        private bool AnyStillEntering()
        {
            foreach (EnemyBase e in _live)
            {
                if (e != null && e.State == EnemyState.Entering) return true;
            }

            return false;
        }

        private Coroutine _chargeRoutine;
        private int _chargeCursor;
        private BossController _boss;

        // ----------------------------------------------------------------- attack directing

        /// <summary>
        /// The attack cadence. Each tick tops the active attackers up to the difficulty's cap,
        /// handing turns round the live enemies in order so the attacks come from different
        /// parts of the field rather than the same ship repeatedly.
        /// </summary>
        private IEnumerator ChargeLoop()
        {
            yield return new WaitForSeconds(chargeWarmup);

            while (!_aborted)
            {
                yield return new WaitForSeconds(chargeInterval);
                if (_live.Count == 0) continue;

                // A profile asking for zero divers still gets one; without a profile the cap is 2.
                int maxActive = _difficulty != null ? Mathf.Max(1, _difficulty.maxSimultaneousDivers) : 2;

                // Top the active-attacker count up to the cap, trying each live enemy at most
                // once per tick.
                int needed = Mathf.Max(0, maxActive - EnemyBase.ActiveDiverCount);
                // Attempts are limited to one pass over the list, so a tick ends even when every
                // enemy declines its turn.
                int attempts = _live.Count;

                while (needed > 0 && attempts-- > 0 && _live.Count > 0)
                {
                    // The cursor wraps here because _live can shrink between ticks and leave it
                    // past the end.
                    if (_chargeCursor >= _live.Count) _chargeCursor = 0;
                    EnemyBase enemy = _live[_chargeCursor++];

                    if (enemy == null) continue;
                    // Only a turn that was actually started counts toward the cap; refused turns
                    // move on to the next enemy.
                    if (TakeTurn(enemy)) needed--;
                }
            }
        }

        /// <summary>
        /// Picks one of the attack styles at random. Each is subject to its own limit, so a
        /// formation sweeps in every variant naturally instead of only charging.
        /// </summary>
        private bool TakeTurn(EnemyBase enemy)
        {
            // A shooter's first thought is getting a clean line. It only rolls for it when
            // EnemyBase.CanShootingRun allows.
            if (enemy.CanShootingRun && Random.value < shootingRunChance)
            {
                // If the shooting run is refused, the enemy goes on to roll for a circle or a
                // charge in the same turn.
                if (enemy.StartShootingRun()) return true;
            }

            // Scales with the difficulty profile's maxSimultaneousDivers, so harder profiles
            // field more circlers.
            int maxRunners = _difficulty != null ? _difficulty.maxSimultaneousDivers : 2;
            // Each 2 divers above 2 add one circler slot; with 6 divers and maxCirclers 3 the cap
            // is 3 + 2 = 5.
            int circlerCap = maxCirclers + Mathf.Max(0, (maxRunners - 2) / 2);
            bool canCircle = EnemyBase.ActiveCirclerCount < circlerCap;

            if (canCircle && Random.value < circleChance)
            {
                if (enemy.StartCircle()) return true;
            }

            // The charge is the fallback when the other styles are not rolled or are refused, so
            // its result decides the turn.
            ChargeStyle style = Random.value < passThroughChance
                ? ChargeStyle.PassThrough
                : ChargeStyle.SwoopReturn;

            return enemy.StartCharge(style);
        }

        /// <summary>The boss is spawned, then fought to death.</summary>
        private IEnumerator RunBossLevel(LevelDefinition level)
        {
            if (bossPrefab == null)
            {
                Debug.LogError("[WaveDirector] Boss level but no boss prefab assigned.");
                yield break;
            }

            // Any boss left from an earlier level is removed before a new one is spawned, so only
            // one is ever live.
            DespawnBoss();

            // Spawns raised above the floor, just inside the far edge of the roaming band.
            float spawnZ = _combat.farZ - 2f;
            // Spawned 6 units up on the centre line, 2 units inside the far edge of the roaming
            // band.
            Vector3 offscreen = new Vector3(0f, 6f, spawnZ);
            GameObject bossGo = Instantiate(bossPrefab, offscreen, Quaternion.identity, _enemyParent);
            var boss = bossGo.GetComponent<BossController>();
            if (boss == null)
            {
                Debug.LogError("[WaveDirector] Boss prefab has no BossController.");
                Destroy(bossGo);
                yield break;
            }

            _boss = boss;
            // The boss is given the roaming band, not the transit band, so it fights where the
            // player is looking.
            boss.Initialise(_difficulty, _combat, _player, this);

            // The host spawns the boss on the network so clients see it too.
            var bossNet = bossGo.GetComponent<Unity.Netcode.NetworkObject>();
            // Only a listening server spawns network objects; offline or on a client the boss
            // stays local.
            if (bossNet != null && Unity.Netcode.NetworkManager.Singleton != null
                && Unity.Netcode.NetworkManager.Singleton.IsListening
                && Unity.Netcode.NetworkManager.Singleton.IsServer
                && !bossNet.IsSpawned)
            {
                bossNet.Spawn(true);
            }

            while (!_aborted && boss != null && boss.IsAlive) yield return null;
        }

        public BossController Boss => _boss;

        private void DespawnBoss()
        {
            // The reference is cleared first so Boss never returns one that is being removed.
            _boss = null;
            foreach (BossController old in FindObjectsOfType<BossController>(true))
            {
                if (old == null) continue;

                var net = old.GetComponent<Unity.Netcode.NetworkObject>();
                // A spawned network object is despawned through the network on the server, which
                // also removes it on clients.
                if (net != null && net.IsSpawned
                    && Unity.Netcode.NetworkManager.Singleton != null
                    && Unity.Netcode.NetworkManager.Singleton.IsServer)
                {
                    net.Despawn();
                }
                else
                {
                    Destroy(old.gameObject);
                }
            }
        }

        // ------------------------------------------------------------------ streaming helpers

        /// <summary>
        /// Green ants are not fielded before <see cref="GreenAntFirstLevel"/>; earlier levels
        /// get a grunt in their place.
        /// </summary>
        private EnemyArchetype GateArchetype(EnemyArchetype archetype)
        {
            if (archetype == EnemyArchetype.AntGreen && _levelNumber < GreenAntFirstLevel)
                return EnemyArchetype.AntGrunt;
            return archetype;
        }

        /// <summary>
        /// Spawns a single enemy at a given position mid-level. Worms go straight into their
        /// chase; anything else flies a straight rush path in to that position.
        /// </summary>
        public EnemyBase SpawnMinion(EnemyArchetype archetype, Vector3 position)
        {
            // The same green ant gate applies to minions, so early levels never field one this way
            // either.
            archetype = GateArchetype(archetype);

            if (!_byArchetype.TryGetValue(archetype, out EnemyDefinition def) || def == null || def.prefab == null)
            {
                return null;
            }

            EnemyBase enemy = Rent(def);
            if (enemy == null) return null;

            enemy.gameObject.SetActive(true);
            enemy.transform.position = position;
            enemy.Initialise(def, _difficulty, _combat, _levelSpeed, _player, _levelNumber);

            // Worms skip the entrance flight and start chasing from where they appeared.
            if (archetype == EnemyArchetype.Wormy || archetype == EnemyArchetype.SteelWorm)
            {
                enemy.BeginImmediateChase(position);
            }
            else
            {
                Vector2 end = new Vector2(position.x, position.z);
                // The rush path ends at the spawn's x and z and is built against the transit
                // band.
                enemy.BeginEntrance(PathLibrary.Build(PathShape.StraightRush, _bounds, end, false), -1, 0f, 1f);
            }

            PublishSpawn(enemy);
            _live.Add(enemy);
            return enemy;
        }

        // ------------------------------------------------------------- egg + worm direction

        /// <summary>
        /// Seeds the floor with eggs at the start of the level, from level 5.
        ///
        /// Seeded per level (<see cref="looseEggsPerLevel"/>, plus
        /// <see cref="looseEggsPerLevelStep"/> for each number past 5), so a later level has
        /// more eggs - not a flat handful every level. Clamped by <see cref="maxLooseEggs"/>.
        /// </summary>
        private void SeedLooseEggs()
        {
            if (_levelNumber < 5) return;

            // From level 5 the count grows by the step each level and is capped. With the
            // defaults, level 5 seeds 4, level 8 seeds 7, and level 11 onward seeds 10.
            int count = Mathf.Clamp(
                looseEggsPerLevel + (_levelNumber - 5) * looseEggsPerLevelStep,
                0, maxLooseEggs);

            for (int i = 0; i < count; i++)
            {
                Vector3 p = new Vector3(
                    Random.Range(_bounds.minX + 4f, _bounds.maxX - 4f),
                    -0.2f,
                    // From the near edge of the roaming band, so the eggs sit where the
                    // player is looking.
                    Random.Range(_combat.nearZ + 3f, _bounds.farZ - 6f));

                WormEgg.SpawnLoose(p, this, _levelNumber);
            }
        }

        public void DropWormEgg(Vector3 position)
        {
            // Dropped eggs start at level 4, one level before loose eggs are seeded.
            if (_levelNumber < 4) return;

            WormEgg.Spawn(new Vector3(position.x, -0.2f, position.z), this, _levelNumber, false);
        }

        /// <summary>Counts eggs that are on their way but have not yet been resolved.</summary>
        public void RegisterPendingEgg() => _pendingEggs++;
        /// <summary>
        /// Never goes below zero, so an extra resolve cannot leave the count negative.
        /// </summary>
        public void ResolvePendingEgg() => _pendingEggs = Mathf.Max(0, _pendingEggs - 1);

        // ---------------------------------------------------------------- pooling

        private EnemyBase Rent(EnemyDefinition def)
        {
            if (_pool.TryGetValue(def.archetype, out Queue<EnemyBase> q))
            {
                // Destroyed pool entries compare equal to null in Unity and are thrown away until
                // a live one turns up.
                while (q.Count > 0)
                {
                    EnemyBase e = q.Dequeue();
                    if (e != null) return e;
                }
            }

            GameObject go = Instantiate(def.prefab, _enemyParent);
            EnemyBase enemy = go.GetComponent<EnemyBase>();
            // A prefab without an EnemyBase gets a plain one added, so Rent never returns null.
            if (enemy == null) enemy = go.AddComponent<EnemyBase>();
            return enemy;
        }

        /// <summary>
        /// Spawns this enemy's network object on the host, if it is not spawned already.
        /// </summary>
        private void PublishSpawn(EnemyBase enemy)
        {
            if (enemy == null) return;

            Unity.Netcode.NetworkManager net = Unity.Netcode.NetworkManager.Singleton;
            // Only a listening server publishes spawns; clients and offline play skip this.
            if (net == null || !net.IsListening || !net.IsServer) return;

            Unity.Netcode.NetworkObject netObject =
                enemy.GetComponent<Unity.Netcode.NetworkObject>();
            if (netObject == null) return;

            if (!netObject.IsSpawned) netObject.Spawn();
        }

        /// <summary>
        /// Every enemy the host lets go of hands its network object back before it is
        /// deactivated and returned to the pool.
        /// </summary>
        private void Recycle(EnemyBase e)
        {
            if (e == null || e.definition == null) return;

            Unity.Netcode.NetworkManager net = Unity.Netcode.NetworkManager.Singleton;
            if (net != null && net.IsListening && net.IsServer)
            {
                Unity.Netcode.NetworkObject netObject = e.GetComponent<Unity.Netcode.NetworkObject>();
                // Despawn(false) keeps the object on the host so it can go back into the pool.
                if (netObject != null && netObject.IsSpawned) netObject.Despawn(false);
            }

            e.gameObject.SetActive(false);

            // Queues are made when first needed, keyed by the definition's archetype, so gated
            // enemies return to the grunt queue.
            if (!_pool.TryGetValue(e.definition.archetype, out Queue<EnemyBase> q))
            {
                q = new Queue<EnemyBase>();
                _pool[e.definition.archetype] = q;
            }
            q.Enqueue(e);
        }

        public void Abort()
        {
            _aborted = true;
            if (_chargeRoutine != null) { StopCoroutine(_chargeRoutine); _chargeRoutine = null; }
            if (_bonusRoutine != null) { StopCoroutine(_bonusRoutine); _bonusRoutine = null; }
            // StopAllCoroutines also ends RunLevel, the squads and the bonus and secret passes;
            // the flag stops any loop that checks it.
            StopAllCoroutines();

            // A copy again, because despawning can remove enemies from _live during the loop.
            var remaining = new List<EnemyBase>(_live);
            foreach (EnemyBase e in remaining)
            {
                if (e != null)
                {
                    e.Despawn();
                    Recycle(e);
                }
            }

            _live.Clear();
            DespawnBoss();

            foreach (WormEgg egg in FindObjectsOfType<WormEgg>(true))
            {
                if (egg != null) Destroy(egg.gameObject);
            }

            _pendingEggs = 0;

            if (EnemyFormation.Instance != null)
                EnemyFormation.Instance.Clear();
        }
    }
}
