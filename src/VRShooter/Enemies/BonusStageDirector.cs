using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Mushrooms;
using VRShooter.Paths;
using VRShooter.Player;
using VRShooter.UI;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Plays one bonus round between levels: the title card, a timed round of harmless
    /// <see cref="BonusFlyer"/> targets laid out for its <see cref="BonusStageType"/>, the
    /// result card with any perfect bonus, then the weapon draft for a player who caught
    /// something. Nothing in a bonus round fights back.
    /// <list type="bullet">
    /// <item><description>GoldFever: ants drift across the field and one gold ant dodges among them. Catch it and every ant left pays fever money.</description></item>
    /// <item><description>ChallengeSwarm: squads fly in along the level paths and peel away again. Hit them all for the perfect bonus.</description></item>
    /// <item><description>HatcheryRaid: clutches of eggs surface and burrow again a few seconds later. Pop them first.</description></item>
    /// <item><description>UapConvoy: fast, valuable craft cross the field nose to tail.</description></item>
    /// <item><description>SporeHarvest: spores puff up out of the mushrooms; each hit in an unbroken chain multiplies, each spore that floats away breaks it.</description></item>
    /// </list>
    /// On a network client the director only presents the host's round (BeginAsGuest /
    /// EndAsGuest); the host runs the round that counts. Bodies come from the WaveDirector's
    /// catalogue, or are built from primitives when the scene has none.
    /// </summary>
    public sealed class BonusStageDirector : MonoBehaviour
    {
        public static BonusStageDirector Instance { get; private set; }

        static readonly Color Gold = new Color(1f, 0.84f, 0.18f);
        static readonly Color Perfect = new Color(0.35f, 1f, 0.55f);

        // Round clocks in seconds. A round also ends early once every target is spawned and
        // resolved.
        const float GoldFeverSeconds = 26f;
        const float ChallengeSeconds = 40f;
        const float HatcherySeconds = 30f;
        const float ConvoySeconds = 30f;
        const float SporeSeconds = 30f;

        const int ChallengeSquads = 5;
        const int ChallengeSquadSize = 8;
        const int ConvoyCount = 6;
        const int ConvoySize = 4;
        const int MaxChain = 8;

        /// <summary>
        /// Bumped by every new round and by Abort. A round whose token is stale stops at its next
        /// frame, which is how Abort ends a Run hosted on GameManager's coroutine.
        /// </summary>
        int _token;
        bool _spawnDone;

        BonusStageType _type;
        int _round;
        int _afterLevel;
        float _pace = 1f;
        PlayfieldBounds _bounds;
        PlayfieldBounds _field;
        Transform _player;
        DifficultyProfile _difficulty;

        int _spawned;
        int _caught;
        int _missed;
        int _chain;
        int _bestChain;
        int _bonusPoints;
        BonusFlyer _goldAnt;
        bool _goldCaught;
        bool _goldLost;

        readonly List<BonusFlyer> _flyers = new List<BonusFlyer>();
        readonly List<BonusFlyer> _decoys = new List<BonusFlyer>();
        readonly Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>();
        readonly List<Material> _materials = new List<Material>();

        BonusStageUI _ui;
        BonusPowerUpChoiceUI _draft;

        public static BonusStageDirector Ensure()
        {
            if (Instance != null) return Instance;
            return new GameObject("~BonusStageDirector").AddComponent<BonusStageDirector>();
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            ClearFlyers();
            DestroyTemplates();
        }

        // ------------------------------------------------------------------ host round

        /// <summary>
        /// The whole bonus round, from title card to draft. GameManager runs this as its own
        /// coroutine and waits on it; Abort ends it at the next frame.
        /// </summary>
        public IEnumerator Run(BonusStageType type, int round, PlayfieldBounds bounds, Transform player,
            DifficultyProfile difficulty, int afterLevel)
        {
            int token = Begin(type, round, bounds, player, difficulty, afterLevel);
            _ui = BonusStageUI.Ensure();

            float intro = _ui.ShowIntro(type, Mathf.Max(1, round), Mathf.Max(1, BonusStageSchedule.Count));
            AudioManager.PlaySfx(AudioEvent.LevelIntro);
            for (float t = 0f; t < intro; t += Time.deltaTime)
            {
                if (token != _token) yield break;
                yield return null;
            }

            StartCoroutine(SpawnRound(type, token));
            float total = RoundSeconds(type);
            float remaining = total;
            while (remaining > 0f && !(_spawnDone && _flyers.Count == 0))
            {
                if (token != _token) yield break;
                remaining -= Time.deltaTime;
                _ui.SetProgress(remaining, total, Tally());
                yield return null;
            }
            if (token != _token) yield break;

            // Time is up: whatever is still flying got away.
            StopAllCoroutines();
            _spawnDone = true;
            _missed += _flyers.Count;
            if (_goldAnt != null && !_goldCaught) _goldLost = true;
            ClearFlyers();

            bool perfect = IsPerfect();
            string headline, detail;
            Verdict(perfect, out headline, out detail);
            float card = _ui.ShowResult(headline, detail, perfect);
            AudioManager.PlaySfx(perfect ? AudioEvent.Victory : AudioEvent.LevelClear);
            for (float t = 0f; t < card; t += Time.deltaTime)
            {
                if (token != _token) yield break;
                yield return null;
            }
            _ui.HideAll();

            // The draft is the reward for a player who was paying attention.
            if (_caught > 0)
            {
                _draft = BonusPowerUpChoiceUI.Ensure();
                bool chosen = false;
                StartCoroutine(Draft(_draft, () => chosen = true));
                while (!chosen)
                {
                    if (token != _token) yield break;
                    yield return null;
                }
                GiveWeapon(_draft.Chosen);
            }

            DestroyTemplates();
        }

        /// <summary>Stops any round in progress, clears its targets and takes its HUD down.</summary>
        public void Abort()
        {
            _token++;
            StopAllCoroutines();
            ClearFlyers();
            DestroyTemplates();
            if (_ui != null) _ui.HideAll();
            if (_draft != null) _draft.Dismiss();
        }

        int Begin(BonusStageType type, int round, PlayfieldBounds bounds, Transform player,
            DifficultyProfile difficulty, int afterLevel)
        {
            Abort();
            _type = type;
            _round = Mathf.Max(1, round);
            _afterLevel = Mathf.Max(1, afterLevel);
            _bounds = bounds;
            _player = player;
            _difficulty = difficulty;
            // Later bonus rounds fly a little faster, as do harder profiles.
            float speed = difficulty != null ? difficulty.enemySpeedMultiplier : 1f;
            _pace = Mathf.Clamp(speed * (1f + 0.03f * (_afterLevel - 1)), 0.6f, 1.6f);
            _field = ResolveField();
            _spawned = _caught = _missed = _chain = _bestChain = _bonusPoints = 0;
            _goldAnt = null;
            _goldCaught = _goldLost = false;
            _spawnDone = false;
            return _token;
        }

        /// <summary>The slice of the field the player is watching, as the wave director measures it.</summary>
        PlayfieldBounds ResolveField()
        {
            WaveDirector waves = WaveDirector.Instance;
            float near = waves != null ? waves.engageNear : 8f;
            float far = waves != null ? waves.engageFar : 25f;
            float halfWidth = waves != null ? waves.engageHalfWidth : 15f;
            float playerZ = _player != null ? _player.position.z : _bounds.nearZ;
            return _bounds.Engagement(playerZ, near, far, halfWidth);
        }

        static float RoundSeconds(BonusStageType type)
        {
            switch (type)
            {
                case BonusStageType.GoldFever: return GoldFeverSeconds;
                case BonusStageType.ChallengeSwarm: return ChallengeSeconds;
                case BonusStageType.HatcheryRaid: return HatcherySeconds;
                case BonusStageType.UapConvoy: return ConvoySeconds;
                default: return SporeSeconds;
            }
        }

        IEnumerator SpawnRound(BonusStageType type, int token)
        {
            switch (type)
            {
                case BonusStageType.GoldFever: yield return StartCoroutine(SpawnGoldFever(token)); break;
                case BonusStageType.ChallengeSwarm: yield return StartCoroutine(SpawnChallenge(token)); break;
                case BonusStageType.HatcheryRaid: yield return StartCoroutine(SpawnHatchery(token)); break;
                case BonusStageType.UapConvoy: yield return StartCoroutine(SpawnConvoys(token)); break;
                default: yield return StartCoroutine(SpawnSpores(token)); break;
            }
            if (token == _token) _spawnDone = true;
        }

        // ------------------------------------------------------------------ the five rounds

        IEnumerator SpawnGoldFever(int token)
        {
            const int decoys = 14;
            int goldAt = Random.Range(2, 6);
            for (int i = 0; i < decoys && token == _token; i++)
            {
                if (i == goldAt) SpawnGoldAnt();
                BonusFlyer ant = SpawnCrossing(Body(EnemyArchetype.AntGrunt, "Bonus Ant", PrimitiveType.Sphere,
                    new Color(0.75f, 0.2f, 0.12f), new Vector3(0.9f, 0.6f, 1.2f)),
                    Random.Range(0.8f, 2.2f), Random.Range(2.6f, 4.4f), Boost(100), Gold);
                if (ant != null)
                {
                    _decoys.Add(ant);
                    // Ants caught after the gold one pay fever money straight away.
                    if (_goldCaught) ant.SetPoints(Boost(500));
                }
                yield return new WaitForSeconds(Random.Range(0.6f, 1.1f));
            }
            // The gold ant keeps dodging while it is loose.
            while (token == _token && _goldAnt != null)
            {
                yield return new WaitForSeconds(Random.Range(2.2f, 3.4f));
                if (_goldAnt != null) _goldAnt.Redirect(Heading(_goldAnt.transform.position, 4.2f), 6f);
            }
        }

        void SpawnGoldAnt()
        {
            Vector3 at = new Vector3(Random.Range(_field.minX + 3f, _field.maxX - 3f), Random.Range(0.9f, 1.8f),
                Random.Range(_field.nearZ + _field.Depth * 0.4f, _field.farZ - 2f));
            GameObject body = Body(EnemyArchetype.AntGold, "Bonus Gold Ant", PrimitiveType.Sphere, Gold, new Vector3(0.9f, 0.6f, 1.2f));
            _goldAnt = Track(BonusFlyer.SpawnDrifting(body, at, Heading(at, 4.2f), Boost(2500), Gold, GoldFeverSeconds));
            if (_goldAnt != null) _goldAnt.SetBob(0.6f);
        }

        /// <summary>A fresh heading that keeps a drifting target inside the watched field.</summary>
        Vector3 Heading(Vector3 from, float speed)
        {
            Vector3 goal = new Vector3(Random.Range(_field.minX + 2f, _field.maxX - 2f), from.y,
                Random.Range(_field.nearZ + 2f, _field.farZ - 2f));
            Vector3 dir = goal - from;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.right;
            return dir.normalized * (speed * _pace);
        }

        IEnumerator SpawnChallenge(int token)
        {
            EnemyArchetype[] squads =
            {
                EnemyArchetype.BlueFly, EnemyArchetype.DragonFly, EnemyArchetype.ShooFly,
                EnemyArchetype.FlySkito, EnemyArchetype.AntGrunt
            };
            Color[] tints =
            {
                new Color(0.25f, 0.55f, 1f), new Color(0.3f, 1f, 0.6f), new Color(1f, 0.45f, 0.9f),
                new Color(1f, 0.6f, 0.2f), new Color(0.9f, 0.25f, 0.2f)
            };
            for (int s = 0; s < ChallengeSquads && token == _token; s++)
            {
                GameObject body = Body(squads[s % squads.Length], "Bonus Swarmer " + s, PrimitiveType.Sphere,
                    tints[s % tints.Length], new Vector3(0.8f, 0.5f, 1f));
                FlightPath path = ChallengePath(s % 2 == 1);
                float height = Random.Range(2f, 3.4f);
                for (int i = 0; i < ChallengeSquadSize && token == _token; i++)
                {
                    Track(BonusFlyer.SpawnOnPath(body, path, height, 15f * _pace, Boost(100), Gold));
                    yield return new WaitForSeconds(0.24f);
                }
                yield return new WaitForSeconds(2.6f);
            }
        }

        /// <summary>
        /// One of the level entrance shapes into the watched field, then a peel-away past the
        /// player and out of the side, so the squad leaves instead of settling.
        /// </summary>
        FlightPath ChallengePath(bool mirrored)
        {
            Vector2 end = new Vector2(Random.Range(_field.minX + 3f, _field.maxX - 3f),
                Random.Range(_field.nearZ + _field.Depth * 0.35f, _field.farZ - 3f));
            FlightPath entry = PathLibrary.Build(PathLibrary.RandomShape(), _bounds, end, mirrored);
            var points = new List<Vector2>();
            const int samples = 14;
            for (int i = 0; i <= samples; i++)
                points.Add(entry.GetPointAtDistance(entry.TotalLength * i / samples));
            float side = end.x < _field.CentreX ? 1f : -1f;
            points.Add(new Vector2(end.x + side * _field.Width * 0.3f, _field.nearZ + _field.Depth * 0.2f));
            points.Add(new Vector2(side > 0f ? _bounds.maxX + 10f : _bounds.minX - 10f, _field.nearZ + _field.Depth * 0.45f));
            return new FlightPath(points, false);
        }

        IEnumerator SpawnHatchery(int token)
        {
            GameObject prefab = Resources.Load<GameObject>("Enemies/WormEgg");
            GameObject body = prefab != null ? prefab
                : Template("Bonus Egg", PrimitiveType.Sphere, new Color(0.92f, 0.95f, 0.78f), new Vector3(0.55f, 0.7f, 0.55f));
            const int clutches = 8;
            for (int c = 0; c < clutches && token == _token; c++)
            {
                // Later clutches burrow sooner.
                float life = Mathf.Lerp(4.4f, 2.8f, c / (float)(clutches - 1)) / _pace;
                Vector3 centre = new Vector3(Random.Range(_field.minX + 3f, _field.maxX - 3f), 0.35f,
                    Random.Range(_field.nearZ + 2f, _field.farZ - 3f));
                int eggs = Random.Range(3, 6);
                for (int e = 0; e < eggs; e++)
                {
                    Vector3 offset = Random.insideUnitSphere * 2.2f;
                    Vector3 at = centre + new Vector3(offset.x, 0f, offset.z);
                    BonusFlyer egg = Track(BonusFlyer.SpawnDrifting(body, at, Vector3.zero, Boost(200),
                        new Color(0.72f, 1f, 0.24f), life));
                    if (egg == null) continue;
                    // The egg's own hatch logic has no place in a bonus round; the flyer is the egg.
                    WormEgg hatch = egg.GetComponent<WormEgg>();
                    if (hatch != null) DestroyImmediate(hatch);
                    MobilePixelFirework.SpawnSurfaceDust(at, Vector3.up);
                }
                yield return new WaitForSeconds(2.6f);
            }
        }

        IEnumerator SpawnConvoys(int token)
        {
            GameObject prefab = WaveDirector.Instance != null ? WaveDirector.Instance.uapPrefab : null;
            GameObject body = prefab != null ? prefab
                : Body(EnemyArchetype.UAP, "Bonus UAP", PrimitiveType.Sphere, new Color(0.3f, 1f, 0.9f), new Vector3(1.6f, 0.35f, 1.6f));
            for (int c = 0; c < ConvoyCount && token == _token; c++)
            {
                FlightPath path = ConvoyPath(c % 2 == 0);
                float height = Random.Range(3f, 5f);
                float speed = Random.Range(26f, 32f) * _pace;
                for (int i = 0; i < ConvoySize && token == _token; i++)
                {
                    BonusFlyer ship = Track(BonusFlyer.SpawnOnPath(body, path, height, speed, Boost(800), new Color(0.3f, 1f, 0.9f)));
                    if (ship != null) ship.SetBob(0.15f);
                    // Nose to tail along the same line.
                    yield return new WaitForSeconds(0.32f);
                }
                yield return new WaitForSeconds(2.6f);
            }
        }

        /// <summary>A shallow S across the watched field, entering and leaving well off its sides.</summary>
        FlightPath ConvoyPath(bool leftToRight)
        {
            float from = leftToRight ? _field.minX - 14f : _field.maxX + 14f;
            float to = leftToRight ? _field.maxX + 14f : _field.minX - 14f;
            float z = Random.Range(_field.nearZ + _field.Depth * 0.3f, _field.farZ - 2f);
            float swing = _field.Depth * 0.15f;
            var points = new List<Vector2>
            {
                new Vector2(from, z),
                new Vector2(Mathf.Lerp(from, to, 0.33f), z + swing),
                new Vector2(Mathf.Lerp(from, to, 0.66f), z - swing),
                new Vector2(to, z)
            };
            return new FlightPath(points, false);
        }

        IEnumerator SpawnSpores(int token)
        {
            GameObject body = Template("Bonus Spore", PrimitiveType.Sphere, new Color(0.78f, 1f, 0.3f), Vector3.one * 0.5f);
            const int puffs = 12;
            for (int p = 0; p < puffs && token == _token; p++)
            {
                Vector3 source = SporeSource();
                int count = Random.Range(2, 4);
                for (int i = 0; i < count; i++)
                {
                    Vector3 velocity = new Vector3(Random.Range(-0.7f, 0.7f), Random.Range(1.2f, 1.8f), Random.Range(-0.5f, 0.5f)) * _pace;
                    Track(BonusFlyer.SpawnDrifting(body, source + Random.insideUnitSphere * 0.4f, velocity, Boost(50),
                        new Color(0.78f, 1f, 0.3f), 3.4f / _pace));
                }
                MobilePixelFirework.SpawnSparkle(source, new Color(0.78f, 1f, 0.3f));
                yield return new WaitForSeconds(Random.Range(1.4f, 2f));
            }
        }

        /// <summary>A standing mushroom in the watched field if there is one, else open ground.</summary>
        Vector3 SporeSource()
        {
            MushroomField field = MushroomField.Instance;
            Mushroom m = field != null ? field.RandomStanding() : null;
            if (m != null) return m.transform.position + Vector3.up * 0.8f;
            return new Vector3(Random.Range(_field.minX + 2f, _field.maxX - 2f), 0.6f,
                Random.Range(_field.nearZ + 2f, _field.farZ - 2f));
        }

        /// <summary>A target drifting straight across the field from one side to the other.</summary>
        BonusFlyer SpawnCrossing(GameObject body, float height, float speed, int points, Color tint)
        {
            bool fromLeft = Random.value < 0.5f;
            float z = Random.Range(_field.nearZ + 2f, _field.farZ - 2f);
            Vector3 at = new Vector3(fromLeft ? _field.minX - 2f : _field.maxX + 2f, height, z);
            Vector3 velocity = new Vector3(fromLeft ? 1f : -1f, 0f, Random.Range(-0.25f, 0.25f)) * (speed * _pace);
            float life = (_field.Width + 4f) / Mathf.Max(0.5f, speed * _pace);
            return Track(BonusFlyer.SpawnDrifting(body, at, velocity, points, tint, life));
        }

        // ------------------------------------------------------------------ targets and scoring

        BonusFlyer Track(BonusFlyer flyer)
        {
            if (flyer == null) return null;
            // A template is inactive so it never shows; its copies start flying at once.
            if (!flyer.gameObject.activeSelf) flyer.gameObject.SetActive(true);
            _spawned++;
            _flyers.Add(flyer);
            flyer.OnClaimed += HandleClaimed;
            flyer.OnEscaped += HandleEscaped;
            return flyer;
        }

        void HandleClaimed(BonusFlyer flyer, int points)
        {
            _flyers.Remove(flyer);
            _decoys.Remove(flyer);
            _caught++;
            Vector3 at = flyer.transform.position + Vector3.up * 0.9f;
            GameManager gm = GameManager.Instance;

            if (flyer == _goldAnt)
            {
                _goldCaught = true;
                _goldAnt = null;
                // Fever: every ant still on the field is suddenly worth far more.
                foreach (BonusFlyer ant in _decoys)
                    if (ant != null) { ant.SetPoints(Boost(500)); ant.SetBob(0.7f); }
                AudioManager.PlaySfx(AudioEvent.ExtendScore);
                ArcadeFeedbackUI.ShowWeapon("GOLD FEVER", "EVERY ANT PAYS " + Scale(Boost(500)), Gold);
            }

            if (_type == BonusStageType.SporeHarvest)
            {
                _chain = Mathf.Min(_chain + 1, MaxChain);
                _bestChain = Mathf.Max(_bestChain, _chain);
                // The flyer has paid once; the chain pays the rest of the multiple on top.
                int extra = points * (_chain - 1);
                if (extra > 0 && gm != null)
                {
                    gm.AddScoreAt(extra, at, Perfect);
                    _bonusPoints += extra;
                }
                if (_chain > 1) AudioManager.PlaySfx(AudioEvent.ComboUp);
            }
        }

        void HandleEscaped(BonusFlyer flyer)
        {
            _flyers.Remove(flyer);
            _decoys.Remove(flyer);
            _missed++;
            if (flyer == _goldAnt)
            {
                _goldAnt = null;
                _goldLost = true;
            }
            if (_type == BonusStageType.HatcheryRaid)
                MobilePixelFirework.SpawnSurfaceDust(flyer.transform.position, Vector3.up);
            if (_type == BonusStageType.SporeHarvest) _chain = 0;
        }

        bool IsPerfect()
        {
            if (_type == BonusStageType.GoldFever) return _goldCaught;
            return _spawned > 0 && _missed == 0 && _caught == _spawned;
        }

        /// <summary>Builds the result card's words and pays any perfect bonus through GameManager.</summary>
        void Verdict(bool perfect, out string headline, out string detail)
        {
            int award = perfect ? Scale(Boost(PerfectBonus(_type))) : 0;
            if (award > 0)
            {
                GameManager gm = GameManager.Instance;
                Vector3 at = _player != null ? _player.position + _player.forward * 6f + Vector3.up * 2f : Vector3.up * 2f;
                if (gm != null) gm.AddScoreAt(award, at, Perfect);
                _bonusPoints += award;
            }
            string bonus = award > 0 ? "   PERFECT BONUS " + award.ToString("N0") : "";

            switch (_type)
            {
                case BonusStageType.GoldFever:
                    headline = _goldCaught ? "GOLD ANT CAUGHT" : "THE GOLD ANT GOT AWAY";
                    detail = "ANTS " + _caught + bonus;
                    break;
                case BonusStageType.ChallengeSwarm:
                    headline = perfect ? "PERFECT!" : "NUMBER OF HITS " + _caught;
                    detail = _caught + " OF " + _spawned + bonus;
                    break;
                case BonusStageType.HatcheryRaid:
                    headline = perfect ? "CLEAN SWEEP" : _missed + (_missed == 1 ? " EGG BURROWED" : " EGGS BURROWED");
                    detail = "EGGS POPPED " + _caught + " OF " + _spawned + bonus;
                    break;
                case BonusStageType.UapConvoy:
                    headline = perfect ? "CONVOY DESTROYED" : "CONVOY ESCAPED";
                    detail = "SHOT DOWN " + _caught + " OF " + _spawned + bonus;
                    break;
                default:
                    headline = perfect ? "PERFECT HARVEST" : "HARVEST OVER";
                    detail = "BEST CHAIN X" + Mathf.Max(1, _bestChain) + "   SPORES " + _caught + bonus;
                    break;
            }
        }

        static int PerfectBonus(BonusStageType type)
        {
            switch (type)
            {
                case BonusStageType.GoldFever: return 3000;
                case BonusStageType.ChallengeSwarm: return 10000;
                case BonusStageType.HatcheryRaid: return 5000;
                case BonusStageType.UapConvoy: return 8000;
                default: return 6000;
            }
        }

        string Tally()
        {
            switch (_type)
            {
                case BonusStageType.GoldFever:
                    return (_goldCaught ? "GOLD ANT CAUGHT" : _goldLost ? "GOLD ANT GONE" : "FIND THE GOLD ANT") + "   ANTS " + _caught;
                case BonusStageType.ChallengeSwarm:
                    return "HITS " + _caught + " / " + (ChallengeSquads * ChallengeSquadSize);
                case BonusStageType.HatcheryRaid:
                    return "POPPED " + _caught + "   BURROWED " + _missed;
                case BonusStageType.UapConvoy:
                    return "SHOT DOWN " + _caught + " / " + (ConvoyCount * ConvoySize);
                default:
                    return "CHAIN X" + Mathf.Max(1, _chain) + "   SPORES " + _caught;
            }
        }

        /// <summary>Later bonus rounds pay more: a quarter more per round.</summary>
        int Boost(int points) => Mathf.RoundToInt(points * (1f + 0.25f * (_round - 1)));

        int Scale(int points) => _difficulty != null ? _difficulty.ScaleScore(points) : points;

        IEnumerator Draft(BonusPowerUpChoiceUI draft, System.Action done)
        {
            yield return StartCoroutine(draft.Choose());
            done();
        }

        void GiveWeapon(WeaponType type)
        {
            WeaponController[] weapons = _player != null
                ? _player.GetComponentsInChildren<WeaponController>(true)
                : new WeaponController[0];
            if (weapons.Length == 0)
            {
                WeaponController any = FindObjectOfType<WeaponController>();
                if (any != null) weapons = new[] { any };
            }
            foreach (WeaponController w in weapons) w.ApplyPowerUp(type);
            ArcadeFeedbackUI.ShowWeapon(BonusPowerUpChoiceUI.DisplayName(type), BonusPowerUpChoiceUI.Blurb(type),
                WeaponModelLayout.SignatureColor(type));
        }

        // ------------------------------------------------------------------ bodies

        /// <summary>The catalogue prefab for an archetype, else a primitive stand-in.</summary>
        GameObject Body(EnemyArchetype archetype, string name, PrimitiveType shape, Color tint, Vector3 scale)
        {
            WaveDirector waves = WaveDirector.Instance;
            EnemyDefinition def = waves != null ? waves.GetDefinition(archetype) : null;
            if (def != null && def.prefab != null) return def.prefab;
            return Template(name, shape, tint, scale);
        }

        /// <summary>
        /// An inactive primitive body to copy from, built once per round and destroyed with it.
        /// It has no collider of its own; BonusFlyer gives each copy a trigger sphere.
        /// </summary>
        GameObject Template(string name, PrimitiveType shape, Color tint, Vector3 scale)
        {
            if (_templates.TryGetValue(name, out GameObject cached) && cached != null) return cached;
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            go.transform.localScale = scale;
            Collider col = go.GetComponent<Collider>();
            if (col != null) DestroyImmediate(col);

            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            Material mat = new Material(shader) { name = name };
            mat.color = tint;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", tint * 2f);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            _materials.Add(mat);
            _templates[name] = go;
            return go;
        }

        void ClearFlyers()
        {
            foreach (BonusFlyer f in _flyers)
            {
                if (f == null) continue;
                f.OnClaimed -= HandleClaimed;
                f.OnEscaped -= HandleEscaped;
                MobilePixelFirework.SpawnSurfaceDust(f.transform.position, Vector3.up);
                Destroy(f.gameObject);
            }
            _flyers.Clear();
            _decoys.Clear();
            _goldAnt = null;
        }

        void DestroyTemplates()
        {
            foreach (GameObject t in _templates.Values)
                if (t != null) Destroy(t);
            _templates.Clear();
            // Copies share these materials, so they go only once the round's copies are gone.
            foreach (Material m in _materials)
                if (m != null) Destroy(m);
            _materials.Clear();
        }

        // ------------------------------------------------------------------ guest presentation

        /// <summary>
        /// A network client watching the host's round: the title card, then the round clock. The
        /// targets arrive from the host; nothing is spawned or scored here.
        /// </summary>
        public void BeginAsGuest(BonusStageType type, int roundNumber)
        {
            Abort();
            _type = type;
            _round = Mathf.Max(1, roundNumber);
            _ui = BonusStageUI.Ensure();
            StartCoroutine(GuestClock(type, _ui.ShowIntro(type, _round, Mathf.Max(1, BonusStageSchedule.Count)), _token));
        }

        IEnumerator GuestClock(BonusStageType type, float intro, int token)
        {
            yield return new WaitForSeconds(intro);
            float total = RoundSeconds(type);
            string brief = BonusStageSchedule.BriefOf(type);
            // Runs until the host's verdict arrives; the clock holds at zero if it is late.
            for (float remaining = total; token == _token; remaining -= Time.deltaTime)
            {
                _ui.SetProgress(Mathf.Max(0f, remaining), total, brief);
                yield return null;
            }
        }

        /// <summary>Shows the host's verdict on a client, then takes the bonus HUD down.</summary>
        public IEnumerator EndAsGuest(string headline, string detail, bool perfect)
        {
            _token++;
            StopAllCoroutines();
            int token = _token;
            if (_ui == null) _ui = BonusStageUI.Ensure();
            float card = _ui.ShowResult(headline, detail, perfect);
            for (float t = 0f; t < card; t += Time.deltaTime)
            {
                if (token != _token) yield break;
                yield return null;
            }
            _ui.HideAll();
        }
    }
}
