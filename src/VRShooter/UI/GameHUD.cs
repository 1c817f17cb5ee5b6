/*
 * Drives the in-game heads-up display from GameManager events and per-frame polling. Start
 * subscribes to the manager's score, lives, combo, state, level and bonus-stage events and fills
 * in the readouts, and OnDestroy removes the same handlers. Each frame, Update rolls the shown
 * score toward the real one, fades a scale punch set by score events, eases a trailing boss health
 * bar, and rebinds to whatever BossController.Active returns. State changes show title cards
 * through one coroutine at a time, and the public button hooks forward to the manager.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Enemies;

namespace VRShooter.UI
{
    public class GameHUD : MonoBehaviour
    {
        [Header("Readouts")]
        public Text scoreText;
        public Text livesText;
        public Text levelText;
        public Text comboText;
        public Text highScoreText;

        [Header("Cards")]
        public GameObject cardRoot;
        public Text cardTitle;
        public Text cardSubtitle;

        [Header("Pause")]
        public GameObject pausePanel;

        [Header("Boss Meter")]
        public GameObject bossMeterRoot;
        public Image bossFill;
        public Image bossDelayedFill;
        /// <summary>
        /// Fill units per second for the trailing bar, so at 2.5 a drop from full to empty catches
        /// up in 0.4 seconds.
        /// </summary>
        public float bossFillLerpSpeed = 2.5f;
        public Text bossNameText;
        public Text bossPhaseText;

        [Header("Feel")]
        public float scorePunchScale = 1.18f;
        /// <summary>
        /// Punch amount lost per unscaled second, so a punch starting at 1 fades out in about 0.17
        /// seconds.
        /// </summary>
        public float punchDecay = 6f;

        private GameManager _gm;
        /// <summary>
        /// Starts at 0, so after Start the readout counts up to the manager's current score instead
        /// of jumping to it.
        /// </summary>
        private int _displayedScore;
        private float _scorePunch;
        private Coroutine _cardRoutine;
        private BossController _boundBoss;
        /// <summary>
        /// Target for the trailing boss bar only; the main bar is set directly.
        /// </summary>
        private float _bossTargetFill = 1f;

        // ------------------------------------------------------------------

        private void Start()
        {
            _gm = GameManager.Instance;
            if (_gm == null)
            {
                Debug.LogWarning("[GameHUD] No GameManager in scene.");
                // Disabling the component stops Update, which reads _gm without a null check.
                enabled = false;
                return;
            }

            _gm.OnScoreChanged += HandleScore;
            _gm.OnLivesChanged += HandleLives;
            _gm.OnComboChanged += HandleCombo;
            _gm.OnStateChanged += HandleState;
            _gm.OnLevelStarted += HandleLevelStarted;
            _gm.OnBonusStageChanged += HandleBonusStage;

            if (cardRoot != null) cardRoot.SetActive(false);
            if (pausePanel != null) pausePanel.SetActive(false);
            if (bossMeterRoot != null) bossMeterRoot.SetActive(false);

            ApplyScoreStyling();
            // Calling the handlers directly fills the readouts with current values, since the
            // events only report later changes; a combo of 0 leaves the chain text blank.
            HandleScore(_gm.Score);
            HandleLives(_gm.Lives);
            HandleCombo(0);

            if (highScoreText != null)
                highScoreText.text = SaveSystem.GetBestScore().ToString("D6");
        }

        // The live score is plain white; the best-score readout gets the
        // gold sparkle treatment.
        private void ApplyScoreStyling()
        {
            if (scoreText != null)
                scoreText.color = Color.white;

            // The check stops a second GoldSparkleText from being added when the object already
            // has one.
            if (highScoreText != null && highScoreText.GetComponent<GoldSparkleText>() == null)
                highScoreText.gameObject.AddComponent<GoldSparkleText>();
        }

        private void OnDestroy()
        {
            // _gm is null when Start bailed out or never ran; otherwise unsubscribing keeps the
            // manager's events from calling into this destroyed HUD.
            if (_gm == null) return;
            _gm.OnScoreChanged -= HandleScore;
            _gm.OnLivesChanged -= HandleLives;
            _gm.OnComboChanged -= HandleCombo;
            _gm.OnStateChanged -= HandleState;
            _gm.OnLevelStarted -= HandleLevelStarted;
            _gm.OnBonusStageChanged -= HandleBonusStage;
            // Also detaches any boss handlers still attached.
            UnbindBoss();
        }

        private void Update()
        {
            // Roll the displayed score toward the real value.
            if (_displayedScore != _gm.Score)
            {
                // Each frame moves an eighth of the remaining gap, at least 1, and snaps once the
                // rest is smaller than a step: from 0 toward 1000 the step is 125, then 109 on the
                // remaining 875, slowing as it nears.
                int diff = _gm.Score - _displayedScore;
                int step = Mathf.Max(1, Mathf.Abs(diff) / 8);
                _displayedScore += diff > 0 ? step : -step;
                if (Mathf.Abs(_gm.Score - _displayedScore) < step)
                    _displayedScore = _gm.Score;

                if (scoreText != null)
                    scoreText.text = _displayedScore.ToString("D6");
            }

            // Punch the score text scale on gains.
            if (_scorePunch > 0f)
            {
                // Unscaled time keeps the punch fading whatever Time.timeScale is.
                _scorePunch = Mathf.MoveTowards(_scorePunch, 0f, punchDecay * Time.unscaledDeltaTime);
                if (scoreText != null)
                {
                    // Scale runs from scorePunchScale at punch 1 down to 1 at punch 0; with 1.18,
                    // a punch of 0.5 gives 1.09.
                    float s = 1f + (scorePunchScale - 1f) * _scorePunch;
                    scoreText.transform.localScale = new Vector3(s, s, 1f);
                }
            }

            // The boss is found by polling each frame, so a boss that appears or is replaced is
            // bound within one frame.
            TickBossMeter();
            BindBossIfNeeded();
        }

        // ------------------------------------------------------------------
        // Readout events
        // ------------------------------------------------------------------

        private void HandleScore(int score)
        {
            // Only restarts the punch; the score text itself changes as Update rolls
            // _displayedScore.
            _scorePunch = 1f;
        }

        private void HandleLives(int lives)
        {
            if (livesText != null)
                livesText.text = "x" + Mathf.Max(0, lives).ToString();
        }

        private void HandleCombo(int combo)
        {
            if (comboText == null) return;
            // A chain below 2 hides the combo readout.
            if (combo < 2)
            {
                comboText.text = "";
                return;
            }
            comboText.text = combo.ToString() + "x CHAIN";
        }

        private void HandleLevelStarted(LevelDefinition def)
        {
            if (levelText == null) return;
            levelText.text = def.isBossLevel ? "BOSS" : ("LEVEL " + _gm.CurrentLevelNumber.ToString());
        }

        private void HandleBonusStage(BonusStageType type)
        {
            if (levelText == null) return;
            // Leaving a bonus stage (None) restores the normal label by reusing
            // HandleLevelStarted.
            if (type != BonusStageType.None)
                levelText.text = "BONUS";
            else if (_gm.CurrentLevel != null)
                HandleLevelStarted(_gm.CurrentLevel);
        }

        // ------------------------------------------------------------------
        // State cards
        // ------------------------------------------------------------------

        private void HandleState(GameState state)
        {
            switch (state)
            {
                case GameState.LevelIntro:
                    ShowCard("LEVEL " + _gm.CurrentLevelNumber.ToString(),
                        _gm.CurrentLevel != null ? _gm.CurrentLevel.levelName : "", 2f);
                    break;
                case GameState.BossIntro:
                    ShowCard("WARNING", "THE STINGER APPROACHES", 2.4f);
                    break;
                case GameState.LevelClear:
                    ShowCard("STAGE CLEAR", "SCORE  " + _gm.Score.ToString("D6"), 2.4f);
                    break;
                case GameState.GameOver:
                    // A negative duration makes CardRoutine leave the card up.
                    ShowCard("GAME OVER", "FINAL  " + _gm.Score.ToString("D6"), -1f);
                    break;
                case GameState.Victory:
                    if (GameFlavor.IsDemo)
                        ShowCard("DEMO COMPLETE",
                            "FINAL  " + _gm.Score.ToString("D6") + "   -   THE FULL GAME HAS 10 STAGES", -1f);
                    else
                        ShowCard("YOU WIN", "FINAL  " + _gm.Score.ToString("D6"), -1f);
                    break;
                case GameState.Paused:
                    if (pausePanel != null) pausePanel.SetActive(true);
                    break;
                case GameState.Playing:
                    if (pausePanel != null) pausePanel.SetActive(false);
                    break;
            }
        }

        private void ShowCard(string title, string subtitle, float duration)
        {
            if (cardRoot == null) return;
            // Only one card routine runs at a time; stopping the old one leaves cardRoot active,
            // and the new routine overwrites the texts and restarts the pop-in.
            if (_cardRoutine != null) StopCoroutine(_cardRoutine);
            _cardRoutine = StartCoroutine(CardRoutine(title, subtitle, duration));
        }

        private IEnumerator CardRoutine(string title, string subtitle, float duration)
        {
            cardRoot.SetActive(true);
            if (cardTitle != null) cardTitle.text = title;
            if (cardSubtitle != null) cardSubtitle.text = subtitle;

            // Pop-in.
            float t = 0f;
            Transform tr = cardRoot.transform;
            while (t < 0.22f)
            {
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / 0.22f);
                // Ease-out cubic from 0.7 to 1 over 0.22 seconds: at k = 0.5, 1 - 0.125 = 0.875
                // gives a scale of 0.9625.
                float s = Mathf.Lerp(0.7f, 1f, 1f - Mathf.Pow(1f - k, 3f));
                tr.localScale = new Vector3(s, s, 1f);
                yield return null;
            }
            tr.localScale = Vector3.one;

            if (duration < 0f) yield break; // persistent card
            // The realtime wait keeps card timing independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(duration);
            cardRoot.SetActive(false);
            // Cleared so a later ShowCard does not try to stop a routine that has finished.
            _cardRoutine = null;
        }

        // ------------------------------------------------------------------
        // Boss meter
        // ------------------------------------------------------------------

        private void BindBossIfNeeded()
        {
            BossController boss = BossController.Active;
            // ReferenceEquals compares raw references and skips UnityEngine.Object's overloaded
            // equality.
            if (ReferenceEquals(boss, _boundBoss)) return;

            // The old boss's handlers are removed before the field is replaced.
            UnbindBoss();
            _boundBoss = boss;
            if (_boundBoss != null)
            {
                _boundBoss.OnHealthChanged += HandleBossHealth;
                _boundBoss.OnPhaseChanged += HandleBossPhase;
                _boundBoss.OnBossDefeated += HandleBossDefeated;
                if (bossMeterRoot != null) bossMeterRoot.SetActive(true);
                if (bossNameText != null) bossNameText.text = _boundBoss.bossName;
                // Both bars start at the current fraction, so binding shows no trailing animation.
                _bossTargetFill = _boundBoss.HealthFraction;
                if (bossFill != null) bossFill.fillAmount = _bossTargetFill;
                if (bossDelayedFill != null) bossDelayedFill.fillAmount = _bossTargetFill;
            }
            else if (bossMeterRoot != null)
            {
                bossMeterRoot.SetActive(false);
            }
        }

        private void UnbindBoss()
        {
            if (_boundBoss == null) return;
            _boundBoss.OnHealthChanged -= HandleBossHealth;
            _boundBoss.OnPhaseChanged -= HandleBossPhase;
            _boundBoss.OnBossDefeated -= HandleBossDefeated;
            _boundBoss = null;
        }

        private void HandleBossHealth(float fraction)
        {
            _bossTargetFill = fraction;
            // The main bar jumps at once while TickBossMeter trails the delayed bar, so a drop
            // from 1.0 to 0.6 closes in 0.16 seconds at 2.5.
            if (bossFill != null) bossFill.fillAmount = fraction;
        }

        private void HandleBossPhase(int index, BossPhase phase)
        {
            if (bossPhaseText != null)
                bossPhaseText.text = phase != null ? phase.label : ("PHASE " + (index + 1).ToString());
        }

        private void HandleBossDefeated()
        {
            // Hides the meter but keeps the handlers until Active changes and BindBossIfNeeded
            // unbinds.
            if (bossMeterRoot != null) bossMeterRoot.SetActive(false);
        }

        private void TickBossMeter()
        {
            if (bossDelayedFill == null) return;
            // Time.deltaTime is scaled, so this bar stops when timeScale is 0, unlike the score
            // punch and the cards.
            bossDelayedFill.fillAmount = Mathf.MoveTowards(bossDelayedFill.fillAmount, _bossTargetFill,
                bossFillLerpSpeed * Time.deltaTime);
        }

        // ------------------------------------------------------------------
        // Button hooks (wired from the scene)
        // ------------------------------------------------------------------

        public void OnResumePressed()
        {
            if (_gm != null) _gm.Resume();
        }

        public void OnRestartPressed()
        {
            if (_gm != null)
            {
                // Leaves pause through Resume before asking the manager to restart the level.
                _gm.Resume();
                _gm.RestartLevel();
            }
        }

        public void OnMenuPressed()
        {
            if (_gm != null) _gm.ReturnToMenu();
        }

        public void OnQuitPressed()
        {
            if (_gm != null) _gm.QuitGame();
        }
    }
}
