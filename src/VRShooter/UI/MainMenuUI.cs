/*
 * Drives the main menu. Start reads the saved difficulty, loads the option widgets, shows the main
 * panel, finds and registers the level buttons by the number in their names, and attaches the logo
 * glow, demo badge, cheat-code detector and multiplayer menu. Every panel switch goes through
 * SetPanel. Difficulty, option and control-scheme handlers edit SaveSystem.Data in place and save
 * it, and the level buttons and labels are rebuilt from that data after each change.
 * _suppressCallbacks stops widget callbacks from writing back while BindOptionWidgets loads saved
 * values into them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using VRShooter.Core;
using VRShooter.InputSystem;

namespace VRShooter.UI
{
    /// <summary>
    /// Main-menu controller: panels, level select, high scores and options.
    /// </summary>
    public class MainMenuUI : MonoBehaviour
    {
        [Header("Panels")]
        public GameObject mainPanel;
        public GameObject levelSelectPanel;
        public GameObject highScorePanel;
        public GameObject optionsPanel;

        [Header("Game Scene")]
        public string gameSceneName = "Game";

        [Header("Difficulty")]
        public Text difficultyLabel;

        [Header("Level Select")]
        public Transform levelButtonContainer;
        public GameObject levelButtonPrefab;
        /// <summary>
        /// RefreshLevelButtons treats the button at index i as stage i+1, so the order of
        /// registration decides which stage each button shows.
        /// </summary>
        private readonly List<Button> _levelButtons = new List<Button>();

        [Header("High Scores")]
        public Text highScoreList;

        [Header("Branding")]
        [Tooltip("The INFEST logo Image. Left empty it is found by sprite name at startup.")]
        public Image logoImage;

        [Header("Options Widgets")]
        public Slider masterSlider;
        public Slider musicSlider;
        public Slider sfxSlider;
        public Slider sensitivitySlider;
        public Toggle invertToggle;
        public Toggle shakeToggle;
        public Toggle gyroToggle;
        public Text controlSchemeLabel;

        private Difficulty _difficulty;
        /// <summary>
        /// Setting a Slider value or Toggle isOn raises its change event, so without this flag
        /// every value being loaded would be written back and saved again.
        /// </summary>
        private bool _suppressCallbacks;

        void Start()
        {
            SaveData data = SaveSystem.Data;
            // The clamp keeps a bad saved value within the three difficulties that
            // OnCycleDifficulty steps through; a stored 5 becomes 2 and a stored -1 becomes 0.
            _difficulty = (Difficulty)Mathf.Clamp(data.difficulty, 0, 2);

            BindOptionWidgets();
            // ShowMain goes through SetPanel, so the menu also plays a UI click when it opens.
            ShowMain();
            RefreshDifficultyLabel();
            RefreshControlSchemeLabel();
            AttachLogoGlow();
            DiscoverLevelButtons();
            // Discovery has to come first, because RefreshLevelButtons only walks buttons that are
            // already registered.
            RefreshLevelButtons();

            // The true argument lets an inactive child Canvas be found as well.
            DemoBadgeUI.Attach(GetComponentInChildren<Canvas>(true));

            // The code for "open every stage", attached at runtime rather than baked into the scene.
            KonamiCodeUnlock.Attach(this);

            MultiplayerMenuUI.Ensure(this);

            // PC players need a way out of the VR-centric default pose.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Gives the INFEST logo a <see cref="MenuLogoGlow"/>. When no logo is wired, it is found by sprite name.
        /// </summary>
        private void AttachLogoGlow()
        {
            Image logo = logoImage;
            if (logo == null)
            {
                // A sprite name starting with "Logo_" marks the product logo.
                Image[] images = GetComponentsInChildren<Image>(true);
                for (int i = 0; i < images.Length; i++)
                {
                    if (images[i] == null || images[i].sprite == null) continue;
                    // The first matching image in hierarchy order wins, and inactive images are
                    // included.
                    if (images[i].sprite.name.StartsWith("Logo_")) { logo = images[i]; break; }
                }
            }
            if (logo == null) return;
            // The check means repeated calls add at most one glow component.
            if (logo.GetComponent<MenuLogoGlow>() == null) logo.gameObject.AddComponent<MenuLogoGlow>();
        }

        // ------------------------------------------------------------------
        // PANEL NAVIGATION
        // ------------------------------------------------------------------
        private void SetPanel(GameObject active)
        {
            // An assigned panel is active only if it is the one passed in. Unassigned panels are
            // skipped, and passing null hides every assigned panel.
            if (mainPanel != null) mainPanel.SetActive(active == mainPanel);
            if (levelSelectPanel != null) levelSelectPanel.SetActive(active == levelSelectPanel);
            if (highScorePanel != null) highScorePanel.SetActive(active == highScorePanel);
            if (optionsPanel != null) optionsPanel.SetActive(active == optionsPanel);
            AudioManager.PlaySfx(AudioEvent.UIClick);
        }

        public void ShowMain() { SetPanel(mainPanel); }
        /// <summary>
        /// The buttons are refreshed on every visit, so stages unlocked since the last visit, by
        /// play or by the cheat, appear here.
        /// </summary>
        public void ShowLevelSelect() { SetPanel(levelSelectPanel); RefreshLevelButtons(); }
        public void ShowHighScores() { SetPanel(highScorePanel); RefreshHighScores(); }
        public void ShowOptions() { SetPanel(optionsPanel); }

        // ------------------------------------------------------------------
        // GAME START
        // ------------------------------------------------------------------
        public void OnStartPressed()
        {
            StartLevel(1);
        }

        public void OnContinuePressed()
        {
            // This jumps to the highest unlocked stage for the current difficulty, and StartLevel
            // still clamps that into range.
            StartLevel(SaveSystem.GetUnlockedLevel(_difficulty));
        }

        public void StartLevel(int level)
        {
            // Out-of-range requests are pulled into 1..TotalStages, so 0 becomes 1. A locked stage
            // then plays the back sound and returns without loading anything.
            int clamped = Mathf.Clamp(level, 1, GameFlavor.TotalStages);
            if (!SaveSystem.IsLevelUnlocked(clamped, _difficulty)) { AudioManager.PlaySfx(AudioEvent.UIBack); return; }
            // RunConfig receives the difficulty and stage before the scene load that starts the
            // run.
            RunConfig.Set(_difficulty, clamped);
            AudioManager.PlaySfx(AudioEvent.UIClick);
            SceneManager.LoadScene(gameSceneName);
        }

        public void OnCycleDifficulty()
        {
            // Cycles 0→1→2→0. The result is saved at once, and the buttons are refreshed because
            // the unlocked level is looked up per difficulty.
            _difficulty = (Difficulty)(((int)_difficulty + 1) % 3);
            SaveSystem.Data.difficulty = (int)_difficulty;
            SaveSystem.Save();
            RefreshDifficultyLabel();
            RefreshLevelButtons();
            AudioManager.PlaySfx(AudioEvent.UIClick);
        }

        private void RefreshDifficultyLabel()
        {
            if (difficultyLabel == null) return;
            string name;
            switch (_difficulty)
            {
                case Difficulty.Easy: name = "EASY"; break;
                case Difficulty.Hard: name = "HARD"; break;
                // Any value other than Easy or Hard is shown as MEDIUM, so the label is never left
                // blank.
                default: name = "MEDIUM"; break;
            }
            difficultyLabel.text = "DIFFICULTY:  " + name;
        }

        public void OnQuitPressed()
        {
            SaveSystem.Save();
            Application.Quit();
        }

        // ------------------------------------------------------------------
        // LEVEL SELECT
        // ------------------------------------------------------------------
        /// <summary>
        /// Level buttons are found by the stage number in their name ("StageNN") and registered
        /// at startup instead of requiring serialized scene references.
        /// </summary>
        public void RegisterLevelButton(Button b)
        {
            // Null and duplicate buttons are ignored, so registering twice does not shift later
            // buttons to a higher stage.
            if (b != null && !_levelButtons.Contains(b)) _levelButtons.Add(b);
        }

        private void DiscoverLevelButtons()
        {
            if (levelButtonContainer == null) return;
            // Order by the stage number carried in the name, not hierarchy order.
            List<KeyValuePair<int, Button>> found = new List<KeyValuePair<int, Button>>();
            foreach (Button b in levelButtonContainer.GetComponentsInChildren<Button>(true))
            {
                if (b == null) continue;
                // Buttons whose names carry no number get 0 and are dropped; inactive buttons
                // under the container are included.
                int stage = StageNumberFromName(b.name);
                if (stage > 0) found.Add(new KeyValuePair<int, Button>(stage, b));
            }
            // Only the order counts, not the numbers themselves. If only Stage02 and Stage05
            // exist, they are shown as stages 1 and 2.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<int, Button> entry in found) RegisterLevelButton(entry.Value);
        }

        private static int StageNumberFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            // Trailing digits ("Stage03", "Map07"); a name with no number yields 0 and is skipped.
            int end = name.Length;
            while (end > 0 && !char.IsDigit(name[end - 1])) end--;
            // end now sits just after the last digit anywhere in the name, so "Stage12_btn" still
            // yields 12. start then walks back over that run of digits.
            int start = end;
            while (start > 0 && char.IsDigit(name[start - 1])) start--;
            if (start == end) return 0;
            int number;
            // TryParse fails on a run of digits too long for an int, which also yields 0 and drops
            // the button.
            return int.TryParse(name.Substring(start, end - start), out number) ? number : 0;
        }

        public void RefreshLevelButtons()
        {
            // Progress and the cheat flag are read once and used for every button.
            int unlocked = SaveSystem.GetUnlockedLevel(_difficulty);
            bool allOpen = SaveSystem.AllLevelsUnlocked;
            for (int i = 0; i < _levelButtons.Count; i++)
            {
                Button b = _levelButtons[i];
                if (b == null) continue;
                int level = i + 1;
                // Buttons past the configured stage count are hidden instead of being shown as
                // locked.
                if (level > GameFlavor.TotalStages) { b.gameObject.SetActive(false); continue; }
                b.gameObject.SetActive(true);

                // The all-unlocked flag overrides per-difficulty progress.
                bool isUnlocked = allOpen || level <= unlocked;
                b.interactable = isUnlocked;
                Text label = b.GetComponentInChildren<Text>();
                if (label == null) continue;

                bool isBoss = level == GameFlavor.BossStageNumber;
                label.text = isUnlocked ? (isBoss ? "BOSS" : level.ToString()) : "?";
                // With progress at stage 3 and all stages open, stage 5 is gold (cheat only) and
                // stage 2 is pale blue. With the flag off, stage 5 is grey and shows "?".
                label.color = !isUnlocked
                    ? new Color(0.35f, 0.35f, 0.45f)
                    : allOpen && level > unlocked
                        ? new Color(1f, 0.84f, 0.18f)   // unlocked by the cheat, not by progress
                        : isBoss
                            ? new Color(1f, 0.4f, 0.4f)  // boss stage
                            : new Color(0.7f, 0.95f, 1f);
            }
        }

        // ------------------------------------------------------------------
        // HIGH SCORES
        // ------------------------------------------------------------------
        public void RefreshHighScores()
        {
            if (highScoreList == null) return;
            List<HighScoreEntry> scores = SaveSystem.GetHighScores();

            // A null list is treated like an empty one.
            if (scores == null || scores.Count == 0)
            {
                highScoreList.text = "NO SCORES YET\n\nPLAY A GAME";
                return;
            }

            highScoreList.supportRichText = true;
            // Highlight the first row that matches the last filed score and initials.
            string ownInitials = SaveSystem.LastInitials;
            // -1 means no row is highlighted. The loop stops at the first match, so identical
            // duplicate entries light up only one row.
            int justFiledIndex = -1;
            for (int i = 0; i < scores.Count; i++)
                if (scores[i] != null && scores[i].score == SaveSystem.LastFiledScore && scores[i].name == ownInitials)
                    { justFiledIndex = i; break; }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<color=#5D6BA0>RANK NAME   SCORE   STAGE  DIF   DATE</color>\n");
            for (int i = 0; i < scores.Count; i++)
            {
                HighScoreEntry e = scores[i];
                string diff;
                // An unknown stored difficulty is shown as M.
                switch ((Difficulty)e.difficulty)
                {
                    case Difficulty.Easy: diff = "E"; break;
                    case Difficulty.Hard: diff = "H"; break;
                    default: diff = "M"; break;
                }
                // Any level past the standard levels is shown as BOSS; other levels get two
                // digits, so 7 becomes "LV07".
                string stage = e.levelReached > GameFlavor.StandardLevels
                    ? "BOSS" : "LV" + e.levelReached.ToString("D2");
                string date = string.IsNullOrEmpty(e.date) ? "--------" : e.date;
                bool justFiled = i == justFiledIndex;
                // D7 zero-pads the score, so 1234 becomes 0001234; longer scores keep all their
                // digits.
                string row = " " + (i + 1).ToString("D2") + "  " + SaveSystem.Sanitise(e.name) + "  " + e.score.ToString("D7")
                    + "  " + stage.PadRight(5) + "  " + diff + "   " + date;
                sb.Append(justFiled ? "<color=#FFD62E>" : "");
                sb.Append(row);
                sb.Append(justFiled ? "</color>\n" : "\n");
            }
            highScoreList.text = sb.ToString();
        }

        public void OnResetProgress()
        {
            SaveSystem.ResetProgress();
            // The difficulty is read again from the reset data, and then every view that depends
            // on saved data is rebuilt.
            _difficulty = (Difficulty)Mathf.Clamp(SaveSystem.Data.difficulty, 0, 2);
            RefreshDifficultyLabel();
            RefreshHighScores();
            RefreshLevelButtons();
            // The widgets are loaded before ApplyAudio and ApplyInput, which push the reset values
            // to the audio and input services and save them.
            BindOptionWidgets();
            ApplyAudio();
            ApplyInput();
            RefreshControlSchemeLabel();
            AudioManager.PlaySfx(AudioEvent.UIBack);
        }

        // ------------------------------------------------------------------
        // OPTIONS
        // ------------------------------------------------------------------
        private void BindOptionWidgets()
        {
            SaveData data = SaveSystem.Data;
            _suppressCallbacks = true;
            if (masterSlider != null) masterSlider.value = data.masterVolume;
            if (musicSlider != null) musicSlider.value = data.musicVolume;
            if (sfxSlider != null) sfxSlider.value = data.sfxVolume;
            if (sensitivitySlider != null) sensitivitySlider.value = data.lookSensitivity;
            if (invertToggle != null) invertToggle.isOn = data.invertY;
            if (shakeToggle != null) shakeToggle.isOn = data.screenShakeEnabled;
            if (gyroToggle != null) gyroToggle.isOn = data.gyroEnabled;
            _suppressCallbacks = false;
        }

        /// <summary>
        /// Each handler writes one field and then applies and saves it. Screen shake is only saved,
        /// since nothing on this menu applies it live.
        /// </summary>
        public void OnMasterVolume(float v) { if (_suppressCallbacks) return; SaveSystem.Data.masterVolume = v; ApplyAudio(); }
        public void OnMusicVolume(float v) { if (_suppressCallbacks) return; SaveSystem.Data.musicVolume = v; ApplyAudio(); }
        public void OnSfxVolume(float v) { if (_suppressCallbacks) return; SaveSystem.Data.sfxVolume = v; ApplyAudio(); }
        public void OnSensitivity(float v) { if (_suppressCallbacks) return; SaveSystem.Data.lookSensitivity = v; ApplyInput(); }
        public void OnInvertY(bool v) { if (_suppressCallbacks) return; SaveSystem.Data.invertY = v; ApplyInput(); }
        public void OnScreenShake(bool v) { if (_suppressCallbacks) return; SaveSystem.Data.screenShakeEnabled = v; SaveSystem.Save(); }
        public void OnGyro(bool v) { if (_suppressCallbacks) return; SaveSystem.Data.gyroEnabled = v; ApplyInput(); RefreshControlSchemeLabel(); }

        public void OnCycleControlScheme()
        {
            SaveData data = SaveSystem.Data;
            // Schemes cycle 0..3 to match the label cases. An out-of-range stored value wraps on
            // the next press, so 5 becomes 2.
            data.controlScheme = (data.controlScheme + 1) % 4;
            ApplyInput();
            RefreshControlSchemeLabel();
            AudioManager.PlaySfx(AudioEvent.UIClick);
        }

        private void RefreshControlSchemeLabel()
        {
            if (controlSchemeLabel == null) return;
            string name;
            switch (SaveSystem.Data.controlScheme)
            {
                case 1: name = "KEYBOARD + MOUSE"; break;
                case 2: name = "GAMEPAD"; break;
                // The touch label depends on the gyro setting, which is why OnGyro also refreshes
                // this label.
                case 3: name = SaveSystem.Data.gyroEnabled ? "TOUCH + GYRO" : "TOUCH"; break;
                default: name = "AUTO"; break;
            }
            controlSchemeLabel.text = "CONTROLS:  " + name;
        }

        private void ApplyAudio()
        {
            AudioManager audio = AudioManager.Instance;
            // The save still happens when no AudioManager instance exists.
            if (audio != null) audio.ApplySavedVolumes();
            SaveSystem.Save();
        }

        private void ApplyInput()
        {
            SaveData data = SaveSystem.Data;
            InputService input = InputService.Instance;
            // Settings are pushed only when an InputService exists, but they are saved either way.
            if (input != null)
                input.ApplySettings(data.lookSensitivity, data.invertY, (ControlScheme)data.controlScheme, data.gyroEnabled);
            SaveSystem.Save();
        }
    }
}
