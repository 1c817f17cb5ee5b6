/*
 * Drives the main menu through a TestHost. Each test starts a host on its own home, sends typed
 * commands (click, set, press, wait) and checks three things: the printed screen, live engine
 * objects, and the JSON save under the home's persistent folder. SaveFile and Saved read that save
 * back with JsonUtility, so a test checking it must first run a command that writes it. Restart
 * gives a second host on the saved data, which lets a test check that a choice outlasts the first
 * host.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VRShooter.Core;
using VRShooter.UI;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>The main menu's jobs, through the host's MainMenu scene and typed commands.</summary>
    public class MainMenuTests
    {
        /// <summary>
        /// The save path under a host's home. HighScoresListsTheSavedTable builds the same path by
        /// hand so it can seed the file before its host starts.
        /// </summary>
        static string SaveFile(TestHost host) => Path.Combine(host.Home, "persistent", "vrshooter_save_demo.json");

        /// <summary>
        /// Reads and parses the whole file on each call, so it reflects the latest write.
        /// File.ReadAllText throws if nothing has saved yet.
        /// </summary>
        static SaveData Saved(TestHost host) => JsonUtility.FromJson<SaveData>(File.ReadAllText(SaveFile(host)));

        [Fact]
        public void MenuShowsTheDemoBadgeMultiplayerAndTheLogosPulsingHalo()
        {
            using var host = new TestHost();
            string screen = host.Screen();
            // The badge is matched together with its line breaks and two-space indent, so DEMO and
            // the build line must each stand on their own line of the dump.
            Assert.Contains("\n  DEMO\n  Build 1\n", screen);
            Assert.Contains("[MULTIPLAYER]", screen);
            // The halo's alpha is sampled, one second of game time runs, and it is sampled again.
            // Any change counts as the pulse.
            var halo = GameObject.Find("Logo Glow").GetComponent<UnityEngine.UI.Image>();
            float alpha = halo.color.a;
            host.Run("wait 1");
            Assert.NotEqual(alpha, halo.color.a);
        }

        [Fact]
        public void DifficultyCyclesAndSurvivesARestart()
        {
            using var host = new TestHost();
            // Buttons are clicked by their current label, which has two spaces after the colon.
            // One click moves MEDIUM to HARD, and the next moves HARD to EASY.
            Assert.Contains("[DIFFICULTY:  HARD]", host.Run("click DIFFICULTY:  MEDIUM", "screen"));
            Assert.Contains("[DIFFICULTY:  EASY]", host.Run("click DIFFICULTY:  HARD", "screen"));
            // The restarted host must still show EASY, so the choice was written to the save, not
            // only held in memory.
            using var again = host.Restart();
            Assert.Contains("[DIFFICULTY:  EASY]", again.Screen());
        }

        [Fact]
        public void OptionsChangeTheSaveFileAndSurviveARestart()
        {
            using var host = new TestHost();
            // Sliders and toggles are set by their labels on the options panel. CONTROLS:  AUTO
            // clicked once moves to the next scheme, which is stored as 1.
            host.Run("click OPTIONS", "set Music 0.2", "set Sensitivity 7", "set INVERT Y on", "set SCREEN SHAKE off", "click CONTROLS:  AUTO");
            SaveData saved = Saved(host);
            // Floats are compared to three decimal places, since the slider value goes through
            // float and JSON.
            Assert.Equal(0.2f, saved.musicVolume, 3);
            Assert.Equal(7f, saved.lookSensitivity, 3);
            Assert.True(saved.invertY);
            Assert.False(saved.screenShakeEnabled);
            Assert.Equal(1, saved.controlScheme);
            // The music volume was set while the menu's music faded in; the track ends its fade there.
            host.Run("wait 2");
            // The menu track is the one playing AudioSource whose name starts with Music_. Single
            // throws if none or several are playing.
            Assert.Equal(0.2f, AudioManager.Instance.GetComponentsInChildren<AudioSource>().Single(s => s.isPlaying && s.name.StartsWith("Music_")).volume, 3);

            using var again = host.Restart();
            // The reopened panel must show every saved value, so loading the save also sets the
            // controls, not only the data.
            string screen = again.Run("click OPTIONS", "screen");
            Assert.Contains("Music = 0.2", screen);
            Assert.Contains("Sensitivity = 7", screen);
            Assert.Contains("INVERT Y [x]", screen);
            Assert.Contains("SCREEN SHAKE [ ]", screen);
            Assert.Contains("[CONTROLS:  KEYBOARD + MOUSE]", screen);
        }

        [Fact]
        public void ResetProgressRestoresTheOptions()
        {
            using var host = new TestHost();
            // Difficulty is moved off MEDIUM and four options are changed, so the reset has
            // something to undo in each.
            host.Run("click DIFFICULTY:  MEDIUM", "click OPTIONS", "set Master 0.3", "set Sensitivity 7", "set GYRO on", "click CONTROLS:  AUTO");
            // RESET PROGRESS is clicked on the options panel, and the dump read afterwards is
            // still that panel.
            string screen = host.Run("click RESET PROGRESS", "screen");
            Assert.Contains("Master = 1", screen);
            Assert.Contains("GYRO [ ]", screen);
            // AUTO is scheme 0 in the save, the value checked below.
            Assert.Contains("[CONTROLS:  AUTO]", screen);
            SaveData saved = Saved(host);
            Assert.Equal(1f, saved.masterVolume, 3);
            Assert.False(saved.gyroEnabled);
            Assert.Equal(0, saved.controlScheme);

            // The live sound and look follow the save, and so does the difficulty of the next run.
            Assert.Equal(1f, AudioListener.volume, 3);
            // Sensitivity is compared with whatever the save holds after the reset, not with a
            // fixed number, so the check holds for any default.
            Assert.Equal(saved.lookSensitivity, VRShooter.InputSystem.InputService.Instance.mouseSensitivity, 3);
            Assert.Contains("[DIFFICULTY:  MEDIUM]", host.Run("click BACK", "screen"));
            // Half a second after START, the state line must report the Medium difficulty that the
            // reset put back.
            Assert.Contains("difficulty=Medium", host.Run("click START", "wait 0.5", "state"));
        }

        [Fact]
        public void LevelSelectShowsStageOneOpenAndTheRestLocked()
        {
            using var host = new TestHost();
            string screen = host.Run("click LEVEL SELECT", "screen");
            Assert.Contains("[1]\n", screen);
            // Stage one shows its number and every other stage shows a locked marker. Splitting on
            // n markers gives n+1 pieces, so 3 pieces means exactly 2 locked stages.
            Assert.Equal(2, screen.Split("[?] (locked)").Length - 1);
        }

        [Fact]
        public void LockedStagePlaysTheBackSoundAndLoadsNothing()
        {
            // The locked button ignores clicks (it is not interactable); StartLevel's own guard is what
            // answers any request for a locked stage.
            using var host = new TestHost();
            // Finds the back sound by its clip name, Fallback_ followed by the AudioEvent name,
            // searching inactive children too. It checks that some voice holds that clip, not that
            // the voice is playing.
            bool BackPlayed() => AudioManager.Instance.GetComponentsInChildren<AudioSource>(true)
                .Any(v => v.clip != null && v.clip.name == "Fallback_" + AudioEvent.UIBack);
            Assert.False(BackPlayed());
            // Calls StartLevel directly for stage 2, which is locked in a fresh save.
            Object.FindObjectOfType<MainMenuUI>().StartLevel(2);
            Assert.True(BackPlayed());
            // Half a second later the scene is still MainMenu, so no load began.
            Assert.Contains("scene=MainMenu", host.Run("wait 0.5", "state"));
        }

        [Fact]
        public void KonamiCodeOnTheKeyboardUnlocksAllStages()
        {
            using var host = new TestHost();
            // Twelve separate presses: up, up, down, down, left, right, left, right, then
            // LeftControl twice and Space twice. The screen is dumped after the last press.
            string screen = host.Run("press UpArrow", "press UpArrow", "press DownArrow", "press DownArrow",
                "press LeftArrow", "press RightArrow", "press LeftArrow", "press RightArrow",
                "press LeftControl", "press LeftControl", "press Space", "press Space", "screen");
            Assert.Contains("ALL STAGES OPEN", screen);
            Assert.Contains("[2]", screen);
            Assert.Contains("[BOSS]", screen);
            Assert.DoesNotContain("(locked)", screen);
            // The unlock is also written to the save, not only shown on the level select.
            Assert.True(Saved(host).cheatLevelsUnlocked);
        }

        [Fact]
        public void KonamiCodeBySwipesAndTapsUnlocksAllStages()
        {
            using var host = new TestHost();
            // A finger down and up, with the left click that Unity simulates for a touch by default.
            void Finger(float x, float y, float dx, float dy)
            {
                // Each touch takes two frames. The first is Began at the start point and the
                // second is Ended at start plus (dx, dy). The simulated left button is down only
                // on the Began frame.
                foreach (var (phase, at) in new[] { (TouchPhase.Began, new Vector2(x, y)), (TouchPhase.Ended, new Vector2(x + dx, y + dy)) })
                {
                    InputDriver.SetTouches(new Touch { fingerId = 1, phase = phase, position = at });
                    InputDriver.SetMousePosition(at);
                    InputDriver.SetMouseButton(0, phase == TouchPhase.Began);
                    EngineLoop.Frame(1f / 60f);
                }
            }
            // Eight swipes of 200 pixels from (300, 300), in screen coordinates where y grows
            // upward: up, up, down, down, left, right, left, right.
            foreach (var (dx, dy) in new[] { (0, 1), (0, 1), (0, -1), (0, -1), (-1, 0), (1, 0), (-1, 0), (1, 0) })
                Finger(300, 300, 200 * dx, 200 * dy);
            // Four taps with no movement: two at x 200 and two at x 1700, one pair on each side of
            // the screen.
            foreach (float x in new[] { 200f, 200f, 1700f, 1700f }) Finger(x, 200, 0, 0);   // left half shoots, right half jumps
            Assert.Contains("ALL STAGES OPEN", host.Screen());
        }

        [Fact]
        public void HighScoresListsTheSavedTable()
        {
            // A fresh temp home is built by hand so the save exists before the host starts and
            // reads it.
            string home = Path.Combine(Path.GetTempPath(), "vrshooter-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "persistent"));
            // The lower score is written first, so the screen must sort by score, not by file
            // order.
            File.WriteAllText(Path.Combine(home, "persistent", "vrshooter_save_demo.json"),
                "{\"highScores\":[{\"name\":\"BOB\",\"score\":4210,\"levelReached\":2,\"difficulty\":0,\"date\":\"2024-01-02\"},"
                + "{\"name\":\"ANN\",\"score\":9000,\"levelReached\":3,\"difficulty\":2,\"date\":\"2024-01-03\"}]}");
            using var host = new TestHost(home);
            string screen = host.Run("click HIGH SCORES", "screen");
            // Each row holds rank, name, score padded to seven digits, level (3 shows as BOSS, 2
            // as LV02), difficulty letter (2 as H, 0 as E) and the saved date text.
            int ann = screen.IndexOf(" 01  ANN  0009000  BOSS   H   2024-01-03");
            Assert.True(ann >= 0, screen);
            // The second row's text must come after the first row's, which checks the sort order.
            Assert.True(screen.IndexOf(" 02  BOB  0004210  LV02   E   2024-01-02") > ann, screen);
        }

        [Fact]
        public void QuitSavesAndStopsTheProgram()
        {
            using var host = new TestHost();
            // A fresh home starts with no save file, so the file seen afterwards was written by
            // QUIT.
            Assert.False(File.Exists(SaveFile(host)));
            host.Run("click QUIT");
            // QUIT sets the engine loop's quit flag and writes the save. The test reads the flag,
            // and the test process keeps running.
            Assert.True(EngineLoop.QuitRequested);
            Assert.True(File.Exists(SaveFile(host)));
        }
    }
}
