/*
 * Builds the game's scenes in code rather than from scene files. Register pairs each scene name
 * with a builder method in EngineLoop, so a later SceneManager.LoadScene by that name runs the
 * builder. BuildMainMenu first adds the camera, audio manager and input service, then an event
 * system and an overlay canvas that carries a MainMenuUI. Under that canvas it creates four panels
 * whose buttons, sliders and toggles call straight into the MainMenuUI. Only after every widget
 * exists does it hand the panels, container and labels to the menu's fields.
 */
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.InputSystem;
using VRShooter.UI;

namespace VRShooter.Host
{
    /// <summary>
    /// The scenes the code loads by name, built in code from the real classes in their plainest
    /// form: what a scene author would have placed and wired in the editor.
    /// </summary>
    public static partial class Scenes
    {
        public const string MainMenu = "MainMenu";
        public const string Game = "Game";

        /// <summary>
        /// Must run before any LoadScene of these names, which is why Program.Start calls it before
        /// loading MainMenu.
        /// </summary>
        public static void Register()
        {
            EngineLoop.RegisterScene(MainMenu, BuildMainMenu);
            EngineLoop.RegisterScene(Game, BuildGame);
        }

        /// <summary>A camera with the audio listener (unless the scene's rig carries one), the sound manager and the input service every scene has.</summary>
        static void Basics(bool withCamera = true)
        {
            if (withCamera)
            {
                var camera = new GameObject("Main Camera");
                // Camera.main finds the camera by this tag.
                camera.tag = "MainCamera";
                camera.AddComponent<Camera>();
                camera.AddComponent<AudioListener>();
            }
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("InputService").AddComponent<InputService>();
        }

        static void BuildMainMenu()
        {
            Basics();
            Ui.EventSystem();
            // Sort order 0 puts this canvas beneath any overlay canvas built with a higher order.
            Canvas canvas = Ui.Canvas("Main Menu", 0);
            MainMenuUI menu = canvas.gameObject.AddComponent<MainMenuUI>();
            Transform root = canvas.transform;
            Ui.Label(root, "Title", GameFlavor.ProductName, 72);
            // The logo and its baked halo are missing art: blank placeholders under the names the code looks for.
            menu.logoImage = Ui.Node(root, "Logo").AddComponent<Image>();
            menu.logoImage.sprite = new Sprite { name = "Logo_Infest" };
            Resources.Register("UI/Logo_Infest_Glow", new Texture2D(4, 4, TextureFormat.RGBA32, false));

            GameObject main = Ui.Node(root, "Main Panel");
            Ui.Button(main.transform, "START", menu.OnStartPressed);
            Ui.Button(main.transform, "CONTINUE", menu.OnContinuePressed);
            Ui.Button(main.transform, "LEVEL SELECT", menu.ShowLevelSelect);
            Ui.Button(main.transform, "HIGH SCORES", menu.ShowHighScores);
            Ui.Button(main.transform, "OPTIONS", menu.ShowOptions);
            // The button is kept so its label Text can be handed to the menu once the panels are
            // built.
            Button difficulty = Ui.Button(main.transform, "DIFFICULTY", menu.OnCycleDifficulty);
            Ui.Button(main.transform, "QUIT", menu.OnQuitPressed);

            GameObject levels = Ui.Node(root, "Level Select Panel");
            Ui.Label(levels.transform, "Heading", "LEVEL SELECT", 48);
            GameObject container = Ui.Node(levels.transform, "Levels");
            // One button per stage, from 1 to TotalStages inclusive, so TotalStages of 3 gives
            // buttons "1", "2" and "3".
            for (int n = 1; n <= GameFlavor.TotalStages; n++)
            {
                // Each lambda needs its own copy of the stage number. The for-loop variable is a
                // single variable for the whole loop, so capturing n would make every button start
                // stage TotalStages + 1.
                int stage = n;
                // The GameObject name is zero-padded, so stage 3 gets the label "3" on a node
                // named "Stage03".
                Ui.Button(container.transform, n.ToString(), () => menu.StartLevel(stage), "Stage" + n.ToString("D2"));
            }
            Ui.Button(levels.transform, "BACK", menu.ShowMain);

            GameObject scores = Ui.Node(root, "High Score Panel");
            Ui.Label(scores.transform, "Heading", "HIGH SCORES", 48);
            Text list = Ui.Label(scores.transform, "List", "", 24);
            Ui.Button(scores.transform, "BACK", menu.ShowMain);

            GameObject options = Ui.Node(root, "Options Panel");
            Ui.Label(options.transform, "Heading", "OPTIONS", 48);
            menu.masterSlider = Ui.Slider(options.transform, "Master", 0f, 1f, menu.OnMasterVolume);
            menu.musicSlider = Ui.Slider(options.transform, "Music", 0f, 1f, menu.OnMusicVolume);
            menu.sfxSlider = Ui.Slider(options.transform, "Sfx", 0f, 1f, menu.OnSfxVolume);
            // Unlike the three 0–1 volume sliders, sensitivity ranges from 0.25 to 10.
            menu.sensitivitySlider = Ui.Slider(options.transform, "Sensitivity", 0.25f, 10f, menu.OnSensitivity);
            menu.invertToggle = Ui.Toggle(options.transform, "INVERT Y", menu.OnInvertY);
            menu.shakeToggle = Ui.Toggle(options.transform, "SCREEN SHAKE", menu.OnScreenShake);
            menu.gyroToggle = Ui.Toggle(options.transform, "GYRO", menu.OnGyro);
            Button scheme = Ui.Button(options.transform, "CONTROLS", menu.OnCycleControlScheme);
            Ui.Button(options.transform, "RESET PROGRESS", menu.OnResetProgress);
            Ui.Button(options.transform, "BACK", menu.ShowMain);

            // These assignments come after all the widgets are built, so each field points at a
            // finished object.
            menu.mainPanel = main;
            menu.levelSelectPanel = levels;
            menu.highScorePanel = scores;
            menu.optionsPanel = options;
            // This finds the "Label" child that Ui.Button creates. The true argument includes
            // inactive children, so the lookup works even while the panel is hidden.
            menu.difficultyLabel = difficulty.GetComponentInChildren<Text>(true);
            menu.levelButtonContainer = container.transform;
            menu.highScoreList = list;
            menu.controlSchemeLabel = scheme.GetComponentInChildren<Text>(true);
        }
    }
}
