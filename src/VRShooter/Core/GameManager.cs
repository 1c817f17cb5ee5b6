using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using VRShooter.Enemies;
using VRShooter.Mushrooms;
using VRShooter.Net;
using VRShooter.Player;
using VRShooter.UI;

namespace VRShooter.Core
{
    /// <summary>
    /// Central game authority. Owns score, lives, combo, level flow and game state, and
    /// drives the wave director / mushroom field. Exposes events for every HUD element.
    /// Attach to a scene object and assign references in the inspector.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        public GameState State { get; private set; }
        public int CurrentLevelNumber { get; private set; }
        public Difficulty CurrentDifficulty { get; private set; }
        public DifficultyProfile Difficulty { get; private set; }
        public int Score => _seats.GetScore(LocalSeat);
        public int TeamScore => _seats.TeamScore;
        public PlayerSeats Seats => _seats;
        public int LocalSeat { get; private set; }
        public int Lives => _seats.Get(LocalSeat);
        public bool LocalEliminated => _seats.IsEliminated(LocalSeat);
        public int Combo { get; private set; }
        public int LocalPlayerCount { get; private set; }
        public bool InBonusStage { get; private set; }

        [Header("Levels (index 0 = level 1). Last entry should be the boss level.")]
        public List<LevelDefinition> levels = new List<LevelDefinition>();

        [Header("Difficulty Profiles")]
        public DifficultyProfile easyProfile;
        public DifficultyProfile mediumProfile;
        public DifficultyProfile hardProfile;

        [Header("Playfield")]
        public Paths.PlayfieldBounds bounds = Paths.PlayfieldBounds.Default;

        [Header("Extra Lives")]
        [Tooltip("Score at which the player is awarded their first bonus life. 0 disables.")]
        public int extraLifeFirstScore = 20000;
        [Tooltip("Points between every bonus life after the first. 0 = one award only.")]
        public int extraLifeRepeatScore = 60000;
        [Min(1)]
        [Tooltip("Ceiling on lives held at once, so a long run cannot bank an unlosable stack.")]
        public int maxLives = 9;

        [Header("Scene References")]
        public WaveDirector waveDirector;
        public MushroomField mushroomField;
        public Enemies.EnemyFormation formation;
        public Transform playerTransform;

        [Header("Flow Timing")]
        public float levelIntroDuration = 2.2f;
        public float levelClearDuration = 2.6f;
        public float gameOverDelay = 1.5f;

        // runtime state
        private readonly PlayerSeats _seats = new PlayerSeats();
        private List<LevelDefinition> _campaign;
        private Coroutine _flowRoutine;
        private bool _runFiled;

        /// <summary>
        /// Populates the player registry for this run.
        /// A single player takes the established path unchanged, a group dupes the rig.
        /// </summary>
        private void BuildLocalPlayers()
        {
            PlayerRegistry.Clear();
            PickupSync.Reset();
            PlayerRegistry.RefreshFromScene();

            PlayerController source = playerTransform != null
                ? playerTransform.GetComponentInChildren<PlayerController>(true)
                : FindObjectOfType<PlayerController>();
            if (source == null) return;

            SplitscreenManager split = SplitscreenManager.Instance;
            // Only the case of one player and no split-screen manager keeps the rig unchanged;
            // otherwise a manager is created if none exists.
            if (split == null && LocalPlayerCount <= 1)
            {
                // one player keeps the rig as it is
                PlayerAvatarRig.Attach(source, LocalSeat);
                return;
            }
            if (split == null) split = new GameObject("~Splitscreen").AddComponent<SplitscreenManager>();
            split.Setup(source, LocalPlayerCount);
        }

        // The full game plays every level; the demo is cut down to a short
        // segment - just opening stages into the boss.
        private const int DemoPlayableLevels = 2;

        /// <summary>The ordered list of levels actually played this run.</summary>
        public IList<LevelDefinition> Campaign
        {
            // The campaign is built lazily the first time it is read, and StartRun rebuilds it for
            // each run.
            get { if (_campaign == null) BuildCampaign(); return _campaign; }
        }

        private void BuildCampaign()
        {
            _campaign = new List<LevelDefinition>();
            if (levels == null) return;

            if (!GameFlavor.IsDemo)
            {
                foreach (LevelDefinition l in levels) if (l != null) _campaign.Add(l);
                return;
            }

            // the two openers, then the boss closes it out. The boss does not count
            // against the playable pair.
            LevelDefinition boss = null;
            foreach (LevelDefinition l in levels)
            {
                if (l == null) continue;
                if (l.isBossLevel) { boss = l; continue; }
                // Only the first two non-boss entries in list order are kept. If more than one
                // level is marked as a boss, the last one wins.
                if (_campaign.Count < DemoPlayableLevels) _campaign.Add(l);
            }
            if (boss != null) _campaign.Add(boss);
        }

        public LevelDefinition CurrentLevel
        {
            get
            {
                IList<LevelDefinition> campaign = Campaign;
                int i = CurrentLevelNumber - 1;
                // Level numbers are 1-based. Out of range, this returns null instead of throwing.
                return (i >= 0 && i < campaign.Count) ? campaign[i] : null;
            }
        }
        public bool OnBossLevel => CurrentLevel != null && CurrentLevel.isBossLevel;

        // ---------- events (wire HUD / menus to these) ----------
        public event System.Action<GameState> OnStateChanged;
        public event System.Action<int> OnScoreChanged;
        public event System.Action<int> OnLivesChanged;
        public event System.Action<int> OnComboChanged;
        public event System.Action<LevelDefinition> OnLevelStarted;
        public event System.Action<int> OnExtraLifeAwarded;
        public event System.Action<BonusStageType> OnBonusStageChanged;

        private void Awake()
        {
            // Only the first instance is kept; a duplicate destroys its whole GameObject and skips
            // the Ensure calls.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            State = GameState.Boot;
            ArcadeFeedbackUI.Ensure();
            ThreatVignetteUI.Ensure();
            ShieldStatusUI.Ensure();
            VRShooter.Player.KillCam.Ensure();
            VRShooter.Net.PlayerFormationSync.Ensure();
            GameOverMenuUI.Ensure();
            PauseMenuUI.Ensure();
        }

        private void OnEnable() { EnemyEvents.OnEnemyKilled += HandleEnemyKilled; }
        private void OnDisable() { EnemyEvents.OnEnemyKilled -= HandleEnemyKilled; }

        private void Start()
        {
            // Scene opened while a run is pending = the match has begun, go straight in.
            if (State == GameState.Boot && RunConfig.HasPendingRun)
            {
                // The pending run is consumed once here, so reloading the scene without a new Set
                // goes to the menu.
                StartRun(RunConfig.PendingDifficulty, RunConfig.PendingLevel, RunConfig.PendingLocalPlayers);
                RunConfig.Clear();
            }
            // A spectating client follows the host's run rather than starting its own.
            else if (State == GameState.Boot && NetworkGameState.IsSpectatingClient)
            {
                ApplyRailBounds();
                SetState(GameState.Playing);
            }
            else if (State == GameState.Boot)
            {
                // Opening the play scene with no pending run and no session goes back to the menu.
                SceneManager.LoadScene("MainMenu");
            }
        }

        // ---------- flow ----------
        /// <summary>Starts a fresh run. Pass a level number to resume/replay from that point.</summary>
        public void StartRun(Difficulty difficulty, int startLevel) => StartRun(difficulty, startLevel, 1);

        /// <summary>Starts a run for up to four local players.</summary>
        public void StartRun(Difficulty difficulty, int startLevel, int localPlayers)
        {
            // A player count outside 1 to 4 is clamped, and BuildLocalPlayers reads it, so the
            // count must be set before that call.
            LocalPlayerCount = Mathf.Clamp(localPlayers, 1, 4);
            BuildLocalPlayers();

            CurrentDifficulty = difficulty;
            Difficulty = ResolveProfile(difficulty);
            _runFiled = false;
            Combo = 0;
            ShotCredit.Reset();
            _seats.ResetRun(
                Difficulty != null ? Difficulty.startingLives : 3,
                extraLifeFirstScore, extraLifeRepeatScore);
            _seats.OnSeatEarnedExtend -= HandleSeatExtend;
            // Unsubscribing first keeps repeated runs from stacking handlers on the same seats.
            _seats.OnSeatEarnedExtend += HandleSeatExtend;
            // In a session each client declares only its own seat; offline every
            // local player gets one.
            if (!EnemyNetworkSync.SessionActive)
            {
                for (int s = 0; s < LocalPlayerCount; s++) _seats.EnsureSeat(s);
            }
            else _seats.EnsureSeat(LocalSeat);
            ApplyRailBounds();
            RaiseScore(); RaiseLives(); RaiseCombo();

            BuildCampaign();
            // The start level is clamped to the campaign, and stays at 1 when the campaign is
            // empty.
            CurrentLevelNumber = Mathf.Clamp(startLevel, 1, Mathf.Max(1, Campaign.Count));
            BeginLevel(CurrentLevelNumber);
        }

        /// <summary>
        /// Clamps the player's travel to the playfield, minus a margin of 1.5 on each side.
        /// </summary>
        private void ApplyRailBounds()
        {
            PlayerController pc = playerTransform != null
                ? playerTransform.GetComponent<PlayerController>()
                : FindObjectOfType<PlayerController>();
            // For example, bounds from -10 to 10 let the player travel from -8.5 to 8.5.
            if (pc != null) pc.SetBounds(bounds.minX + 1.5f, bounds.maxX - 1.5f);
        }

        public DifficultyProfile ResolveProfile(Difficulty d)
        {
            switch (d)
            {
                case VRShooter.Core.Difficulty.Easy:   return easyProfile;
                case VRShooter.Core.Difficulty.Hard:   return hardProfile;
                default:                return mediumProfile;
            }
        }

        private void BeginLevel(int levelNumber)
        {
            // A client does not run levels - it copies the host. Driving its own waves would spawn
            // a second set of ships that nothing ever syncs or clears.
            if (NetworkGameState.IsSpectatingClient)
            {
                CurrentLevelNumber = levelNumber;
                SetState(GameState.Playing);
                return;
            }

            CurrentLevelNumber = levelNumber;
            LevelDefinition def = CurrentLevel;
            if (def == null) { Debug.LogError($"[GameManager] No LevelDefinition for level {levelNumber}"); return; }

            // Stops any running flow so a restart does not run two level flows over each other.
            if (_flowRoutine != null) StopCoroutine(_flowRoutine);
            _flowRoutine = StartCoroutine(LevelFlow(def));
        }

        private IEnumerator LevelFlow(LevelDefinition def)
        {
            SetState(def.isBossLevel ? GameState.BossIntro : GameState.LevelIntro);

            if (formation != null) formation.Clear();

            if (mushroomField != null)
                yield return StartCoroutine(mushroomField.ClearAndReform(def, Difficulty, bounds));

            if (OnLevelStarted != null) OnLevelStarted(def);
            yield return new WaitForSeconds(levelIntroDuration);
            SetState(GameState.Playing);

            if (waveDirector != null)
                yield return StartCoroutine(waveDirector.RunLevel(def, Difficulty, bounds, playerTransform));
            else
                Debug.LogWarning("[GameManager] No WaveDirector assigned.");

            if (State == GameState.GameOver) yield break;   // died mid-level

            yield return new WaitForSeconds(def.clearDelay);
            if (State == GameState.GameOver) yield break;   // died during the clear delay
            // LevelClear is set before the unlock and the bonus so the clear sting plays and
            // listeners see the state change before any score moves.
            SetState(GameState.LevelClear);
            // Unlocks the next level number even after the last level; nothing here caps it at the
            // campaign length.
            SaveSystem.UnlockLevel(CurrentLevelNumber + 1, CurrentDifficulty);
            AwardLevelClearBonus();
            var scoreboard = NetworkGameState.Instance;
            // Only the server closes the round; a client reaching this line does nothing to the
            // shared table.
            if (scoreboard != null && scoreboard.IsServer) scoreboard.CloseRound(CurrentLevelNumber);
            // Revival runs after the clear bonus, so a revived seat's bonus is still counted on
            // the zero lives it held at the clear.
            ReviveEliminatedSeats();
            yield return new WaitForSeconds(levelClearDuration);

            if (scoreboard != null)
            {
                // The player needs a beat to read a round's points before the
                // table wipes, then every screen starts the next round together.
                yield return new WaitForSeconds(4.2f);
                if (scoreboard.IsServer) scoreboard.BeginNextRound();
            }

            // A bonus stage may follow the cleared level, as the schedule says.
            BonusStageType bonus = BonusStageSchedule.After(CurrentLevelNumber);
            // The GameOver check guards against a death landing during the clear and scoreboard
            // waits.
            if (bonus != BonusStageType.None && State != GameState.GameOver)
            {
                yield return StartCoroutine(RunBonusStage(bonus, CurrentLevelNumber));
                // A bonus stage can end the run; without this check the flow would go on to the
                // next level after GameOver.
                if (State == GameState.GameOver) yield break;
            }

            // Counts against Campaign rather than levels, so in the demo the boss entry ends the
            // run even when more levels are configured.
            bool finished = CurrentLevelNumber >= Campaign.Count;
            if (finished)
            {
                SetState(GameState.Victory);
                SubmitFinalScore();
            }
            else
            {
                BeginLevel(CurrentLevelNumber + 1);
            }
        }

        // ---------- bonus stages ----------
        private IEnumerator RunBonusStage(BonusStageType type, int afterLevel)
        {
            InBonusStage = true;
            SetState(GameState.Playing);
            OnBonusStageChanged?.Invoke(type);
            int round = BonusStageSchedule.RoundNumber(afterLevel);
            var mirror = NetworkGameState.Instance;
            if (mirror != null && mirror.IsServer) mirror.AnnounceBonusStage(type, round);
            BonusStageDirector director = BonusStageDirector.Ensure();
            yield return StartCoroutine(director.Run(type, round, bounds,
                playerTransform, Difficulty, afterLevel));
            InBonusStage = false;
            OnBonusStageChanged?.Invoke(BonusStageType.None);
            if (mirror != null && mirror.IsServer) mirror.AnnounceBonusStageEnd("BONUS ROUND OVER", string.Empty, false);
        }

        private void AbortBonusStage()
        {
            if (!InBonusStage) return;
            InBonusStage = false;
            if (BonusStageDirector.Instance != null) BonusStageDirector.Instance.Abort();
            OnBonusStageChanged?.Invoke(BonusStageType.None);
            // Tell the clients the bonus stage is over so none stays on its screen.
            var mirror = NetworkGameState.Instance;
            if (mirror != null && mirror.IsServer) mirror.AnnounceBonusStageEnd("BONUS ROUND OVER", string.Empty, false);
        }

        /// <summary>
        /// A client watching the host's bonus stage. The guest only presents the stage;
        /// the host runs the round that counts.
        /// </summary>
        public void BeginGuestBonusStage(BonusStageType type, int roundNumber)
        {
            if (!NetworkGameState.IsSpectatingClient) return;
            InBonusStage = true;
            SetState(GameState.Playing);
            OnBonusStageChanged?.Invoke(type);
            BonusStageDirector.Ensure().BeginAsGuest(type, roundNumber);
        }

        public void EndGuestBonusStage(string headline, string detail, bool perfect)
        {
            if (!InBonusStage) return;
            InBonusStage = false;
            OnBonusStageChanged?.Invoke(BonusStageType.None);
            BonusStageDirector director = BonusStageDirector.Instance;
            if (director != null) StartCoroutine(director.EndAsGuest(headline, detail, perfect));
        }

        // ---------- packet scoring ----------
        private void HandleEnemyKilled(EnemyBase enemy, int score)
        {
            Combo++;
            // The multiplier grows 0.22 per combo step and stops at 32, so it tops out at 8.04.
            // For example, a 100-point kill at combo 5 pays RoundToInt(100 * 2.1) = 210, and from
            // combo 32 on it always pays 804.
            float mult = 1f + Mathf.Min(Combo, 32) * 0.22f;
            int award = Mathf.RoundToInt(score * mult);
            AddScore(award);
            if (enemy != null)
                ArcadeFeedbackUI.ShowPoints(enemy.transform.position + Vector3.up * 0.8f, award,
                    new Color(1f, 0.86f, 0.15f));
            // A sound plays on every fifth kill in an unbroken chain. Combo is already
            // incremented, so the first chime is at 5, not 0.
            if (Combo > 0 && Combo % 5 == 0) AudioManager.PlaySfx(AudioEvent.ComboUp);
            RaiseCombo();
        }

        public void AddScore(int amount) => AddScore(amount, ResolveScoringSeat());

        /// <summary>
        /// Credits points to a specific seat and reports them to the host.
        /// </summary>
        public void AddScore(int amount, int seat)
        {
            if (amount <= 0) return;
            // The seat applies maxLives here because points can cross an extra-life threshold.
            // That is why RaiseLives follows RaiseScore.
            _seats.AddScore(seat, amount, maxLives);
            RaiseScore();
            RaiseLives();
            ReportPointsToHost(amount, seat);
        }

        private int ResolveScoringSeat() =>
            ShotCredit.Active ? ShotCredit.Seat : LocalSeat;

        private void ReportPointsToHost(int amount, int seat)
        {
            var mirror = NetworkGameState.Instance;
            if (mirror == null || amount <= 0) return;
            if (mirror.IsServer)
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                // A server credits the shooter's client when ShotCredit is set; otherwise it
                // credits the client holding another seat's row (a clear bonus), or its own client
                // id, or 0 when no NetworkManager exists.
                ulong who = ShotCredit.Active ? ShotCredit.ClientId
                            : (nm != null ? nm.LocalClientId : 0UL);
                if (!ShotCredit.Active && seat != LocalSeat)
                    foreach (PlayerSlot row in mirror.Standings()) if (row.Seat == seat) who = row.ClientId;
                mirror.CreditPoints(who, amount, null);
            }
            else if (seat == LocalSeat)
            {
                mirror.ReportPointsServerRpc(amount);
            }
        }

        private void HandleSeatExtend(int seat, int awardedAt)
        {
            RaiseLives();
            AudioManager.PlaySfx(AudioEvent.ExtendScore);
            OnExtraLifeAwarded?.Invoke(awardedAt);
            // The player label only appears with more than one occupied seat, and it is shown
            // 1-based.
            string who = _seats.OccupiedCount > 1 ? $"PLAYER {seat + 1}  " : "";
            ArcadeFeedbackUI.ShowWeapon("EXTEND", $"{who}BONUS LIFE AT {awardedAt:N0}",
                new Color(0.28f, 1f, 0.42f));
        }

        /// <summary>Awards points and raises an arcade pop at a world position.</summary>
        public void AddScoreAt(int amount, Vector3 worldPosition, Color color) =>
            AddScoreAt(amount, worldPosition, color, ResolveScoringSeat());

        /// <summary>Seat-aware version, used by remote hit selection.</summary>
        public void AddScoreAt(int amount, Vector3 worldPosition, Color color, int seat)
        {
            int award = Mathf.Max(0, amount);
            AddScore(award, seat);
            ArcadeFeedbackUI.ShowPoints(worldPosition, award, color);
        }

        public void BreakCombo()
        {
            if (Combo == 0) return;
            Combo = 0;
            RaiseCombo();
        }

        private void AwardLevelClearBonus()
        {
            // Each seat banks its own bonus, with more for every life it still holds.
            for (int s = 0; s < PlayerSeats.MaxSeats; s++)
            {
                if (!_seats.IsOccupied(s)) continue;
                // For example, level 3 with 2 lives left gives 500 * 3 + 2 * 250 = 2000 before
                // difficulty scaling. A seat with 0 lives still gets the level part.
                int award = 500 * CurrentLevelNumber + _seats.Get(s) * 250;
                AddScore(Difficulty != null ? Difficulty.ScaleScore(award) : award, s);
            }
        }

        public void OnPlayerHit() => OnPlayerHit(LocalSeat);

        /// <summary>
        /// Seat-aware. A spectating client reports the hit to the server; in a session
        /// the server spends the life from its own pool.
        /// </summary>
        public void OnPlayerHit(int seat)
        {
            if (State != GameState.Playing) return;
            if (NetworkGameState.IsSpectatingClient)
            {
                var mirror = NetworkGameState.Instance;
                if (mirror != null) mirror.ReportPlayerHitServerRpc();
                // The client spends the life locally at once so the HUD reacts. Update then
                // overwrites the seats with the server's copy, so the server's count wins.
                _seats.Spend(seat);
                RaiseLives();
                return;
            }
            // A spectating client returns above without breaking its combo; only the host and
            // offline play reset it on a hit.
            BreakCombo();
            var net = NetworkGameState.Instance;
            if (net != null && net.IsServer)
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                ulong who = nm != null ? nm.LocalClientId : 0UL;
                // In a session the hit is charged to the server's own client id, not to the seat
                // argument.
                bool everyoneOut = net.SpendLife(who);
                // Copies the server's pool back into the local seats so the HUD shows the life
                // just spent.
                net.ApplySeatsTo(_seats);
                RaiseLives();
                if (everyoneOut) StartCoroutine(GameOverRoutine());
                return;
            }
            _seats.Spend(seat);
            RaiseLives();
            if (_seats.AllEliminated) StartCoroutine(GameOverRoutine());
        }

        /// <summary>A shot downed a remote player - mirror their life pool here rather than render a life the server just spent.</summary>
        public void OnRemotePlayerDied(bool everyoneOut)
        {
            if (State != GameState.Playing) return;
            BreakCombo();
            var mirror = NetworkGameState.Instance;
            if (mirror != null) mirror.ApplySeatsTo(_seats);
            RaiseLives();
            if (everyoneOut) StartCoroutine(GameOverRoutine());
        }

        /// <summary>
        /// Moves the local player to another seat.
        /// </summary>
        public void SetLocalSeat(int seat)
        {
            if (seat < 0 || seat >= PlayerSeats.MaxSeats || seat == LocalSeat) return;
            LocalSeat = seat;
            _seats.EnsureSeat(seat);
            RaiseLives();
        }

        public void AddLife() => AddLife(LocalSeat);

        public void AddLife(int seat)
        {
            _seats.Grant(seat, 1, maxLives);
            RaiseLives();
        }

        /// <summary>
        /// Takes a life from another seat and gives it to the local player. Returns false
        /// when the steal fails, and on a client, where the server handles the request.
        /// </summary>
        public bool TryStealLife(int seat)
        {
            if (NetworkGameState.IsSpectatingClient)
            {
                var mirror = NetworkGameState.Instance;
                if (mirror == null) return false;
                mirror.RequestLifeStealServerRpc();
                // Always returns false on a client even if the request later succeeds, because the
                // server applies the steal and the seats arrive through Update.
                return false;
            }
            var net = NetworkGameState.Instance;
            if (net != null && net.IsServer)
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                ulong who = nm != null ? nm.LocalClientId : 0UL;
                // The server ignores the seat argument and steals on behalf of its own client id.
                if (!net.TryStealLife(who)) return false;
                net.ApplySeatsTo(_seats);
                RaiseLives();
                return true;
            }
            if (!_seats.TrySteal(seat, maxLives, out int victim)) return false;
            AudioManager.PlaySfx(AudioEvent.ExtendScore);
            ArcadeFeedbackUI.ShowWeapon("LIFE STOLEN", $"TAKEN FROM PLAYER {victim + 1}",
                new Color(1f, 0.42f, 0.34f));
            RaiseLives();
            return true;
        }

        public bool CanStealLife(int seat) => _seats.CanSteal(seat);

        private void ReviveEliminatedSeats()
        {
            // A spectator does not run the level - rounds belong to the host.
            if (NetworkGameState.IsSpectatingClient) return;
            // In a session the server revives from the pool it owns.
            var net = NetworkGameState.Instance;
            int revived;
            if (net != null && net.IsServer)
            {
                // Each eliminated seat comes back with exactly one life.
                revived = net.ReviveEliminated(1);
                net.ApplySeatsTo(_seats);
            }
            else revived = _seats.ReviveEliminated(1, maxLives);
            if (revived <= 0) return;
            RaiseLives();
            AudioManager.PlaySfx(AudioEvent.ExtendScore);
            ArcadeFeedbackUI.ShowWeapon("BACK IN",
                revived > 1 ? $"{revived} PLAYERS RETURN ON ONE LIFE"
                            : "ONE LIFE, ONE MORE CHANCE",
                new Color(0.28f, 1f, 0.42f));
        }

        private IEnumerator GameOverRoutine()
        {
            SetState(GameState.GameOver);
            AbortBonusStage();
            if (waveDirector != null) waveDirector.Abort();
            yield return new WaitForSeconds(gameOverDelay);
            if (State != GameState.GameOver) yield break;
            SubmitFinalScore();
        }

        private void SubmitFinalScore()
        {
            // This files the run at once only when the score would not place. A placing score is
            // left unfiled, and FileRun is called later.
            if (!SaveSystem.WouldPlace(Score)) FileRun(SaveSystem.LastInitials);
        }

        /// <summary>
        /// Files the run under the given initials, at most once. Returns -1 when the
        /// run was already filed.
        /// </summary>
        public int FileRun(string initials)
        {
            // Keeps a run from being filed twice. RestartLevel, RestartGame and ReturnToMenu all
            // call this, and the end of play may already have called it.
            if (_runFiled) return -1;
            _runFiled = true;
            return SaveSystem.SubmitScore(Score, CurrentLevelNumber, CurrentDifficulty, initials);
        }

        public bool RunFiled => _runFiled;

        // ---------- pause ----------
        public bool LocalPaused { get; private set; }
        /// <summary>True when the game or this client's own view is paused.</summary>
        public bool IsPaused => State == GameState.Paused || LocalPaused;

        /// <summary>
        /// A spectating client pauses its own view only; the host keeps running.
        /// Otherwise the whole game pauses.
        /// </summary>
        public void Pause()
        {
            if (NetworkGameState.IsSpectatingClient)
            {
                // A spectator's pause changes no state and no time scale; it only tells listeners
                // the view is paused.
                if (State != GameState.Playing || LocalPaused) return;
                LocalPaused = true;
                OnStateChanged?.Invoke(GameState.Paused);
                return;
            }
            if (State != GameState.Playing) return;
            SetState(GameState.Paused);
            Time.timeScale = 0f;
        }

        /// <summary>Resumes play. Safe to call from Paused state regardless of whether an instance got there itself.</summary>
        public void Resume()
        {
            // This unfreezes time first, so Resume also recovers a frozen time scale that this
            // instance never paused.
            if (Time.timeScale <= 0.001f) Time.timeScale = 1f;
            if (LocalPaused)
            {
                LocalPaused = false;
                OnStateChanged?.Invoke(State);
                return;
            }
            if (State != GameState.Paused) return;
            Time.timeScale = 1f;
            SetState(GameState.Playing);
        }

        // ---------- restart / exit ----------
        /// <summary>
        /// Retries the current level. If play had reached GameOver/Victory, build a
        /// fresh run from this level first so the player actually gets back in.
        /// </summary>
        public void RestartLevel()
        {
            Time.timeScale = 1f;
            // A finished run is filed before the seats reset, so the score it ended with is the
            // one recorded.
            if (State == GameState.GameOver || State == GameState.Victory) FileRun(SaveSystem.LastInitials);
            AbortBonusStage();
            if (waveDirector != null) waveDirector.Abort();

            // With the run over or no lives left, reset the seats so the level starts
            // again with a full stock of lives.
            if (State == GameState.GameOver || State == GameState.Victory || Lives <= 0)
            {
                // Seats are rebuilt as indices 0 up to the old occupied count, plus the local
                // seat, so a gap in the old seat numbers is closed.
                int seats = Mathf.Max(1, _seats.OccupiedCount);
                _seats.ResetRun(Difficulty != null ? Difficulty.startingLives : 3,
                    extraLifeFirstScore, extraLifeRepeatScore);
                for (int s = 0; s < seats; s++) _seats.EnsureSeat(s);
                _seats.EnsureSeat(LocalSeat);
                _runFiled = false;
                RaiseLives(); BreakCombo();
                RevivePlayer();
            }

            BeginLevel(CurrentLevelNumber);
        }

        /// <summary>Replays from level 1 with the same difficulty as the previous run.</summary>
        public void RestartGame()
        {
            Time.timeScale = 1f;
            FileRun(SaveSystem.LastInitials);
            AbortBonusStage();
            if (waveDirector != null) waveDirector.Abort();
            RevivePlayer();
            // The two-argument StartRun uses one local player, so a local group drops back to a
            // single player here.
            StartRun(CurrentDifficulty, 1);
        }

        private void RevivePlayer()
        {
            if (playerTransform == null) return;
            var ph = playerTransform.GetComponentInChildren<Player.PlayerHealth>(true);
            if (ph != null) ph.Revive();
        }

        /// <summary>Files the run, leaves any network session and returns to the main menu.</summary>
        public void ReturnToMenu()
        {
            Time.timeScale = 1f;
            FileRun(SaveSystem.LastInitials);
            AbortBonusStage();
            if (NetworkGameSession.Instance != null) NetworkGameSession.Instance.Leave();
            SceneManager.LoadScene("MainMenu");
        }

        /// <summary>Saves and quits the application (no-op in editor).</summary>
        public void QuitGame()
        {
            SaveSystem.Save();
            Application.Quit();
        }

        // ---------- plumbing ----------
        private void Update()
        {
            NetworkGameState mirror = NetworkGameState.Instance;
            if (mirror == null) return;

            TrackLocalSeat();

            // In a session the seats are mirrored from the server.
            int before = Score;
            // The seats are overwritten from the server every frame, so local changes to seats in
            // a session last only until the next Update.
            mirror.ApplySeatsTo(_seats);
            if (Score != before) RaiseScore();

            if (!NetworkGameState.IsSpectatingClient)
            {
                // The host and offline play have no view-only pause, so any leftover flag is
                // cleared.
                LocalPaused = false;
                return;
            }

            // A spectator follows the host's level and state.
            CurrentLevelNumber = mirror.Level;
            if (State != mirror.State) SetState(mirror.State);
            if (LocalPaused && State != GameState.Playing) LocalPaused = false;

            // A spectator never stays at a frozen time scale.
            if (Time.timeScale <= 0.001f) Time.timeScale = 1f;
        }

        /// <summary>
        /// In a session the local seat follows LocalClientId, fixed for the match.
        /// </summary>
        private void TrackLocalSeat()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            // The seat comes from the client id as the roster rows' seats do.
            SetLocalSeat(PlayerSlot.SeatOf(nm.LocalClientId));
        }

        private void SetState(GameState s)
        {
            // Setting the same state again does nothing, so sounds and OnStateChanged fire only on
            // a real change.
            if (State == s) return;
            State = s;
            switch (s)
            {
                case GameState.LevelIntro: AudioManager.PlaySfx(AudioEvent.LevelIntro); break;
                case GameState.BossIntro:  AudioManager.PlaySfx(AudioEvent.BossSpawn); break;
                case GameState.LevelClear: AudioManager.PlaySfx(AudioEvent.LevelClear); break;
                case GameState.GameOver:   AudioManager.PlaySfx(AudioEvent.GameOver); break;
                case GameState.Victory:    AudioManager.PlaySfx(AudioEvent.Victory); break;
            }
            OnStateChanged?.Invoke(s);
        }

        private void RaiseScore() { if (OnScoreChanged != null) OnScoreChanged(Score); }
        private void RaiseLives() { if (OnLivesChanged != null) OnLivesChanged(Lives); }
        private void RaiseCombo() { if (OnComboChanged != null) OnComboChanged(Combo); }
    }
}
