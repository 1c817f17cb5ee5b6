/*
 * Builds the Game scene in a fixed order: base objects and an event system, the WaveDirector with
 * its enemy catalogue and bonus prefabs, the mushroom field and formation, the player rig, the
 * HUD, then the GameManager with its level and difficulty assets and references to the pieces
 * built before it, and last the touch controls. Data assets are JSON files under Data next to the
 * executable, read into fresh ScriptableObjects by Asset. Prefabs come from the Prefabs class,
 * which keeps one template per name, so repeated calls hand back the same objects.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Mushrooms;
using VRShooter.Player;
using VRShooter.UI;

namespace VRShooter.Host
{
    /// <summary>
    /// The "Game" scene: GameManager with its level, difficulty and enemy assets, WaveDirector,
    /// MushroomField, EnemyFormation, the player rig, GameHUD, TouchControlsUI and AudioManager,
    /// wired as the scene author would. Models are blank primitives: the art is missing.
    /// </summary>
    public static partial class Scenes
    {
        /// <summary>
        /// Data is looked up beside the running program, not in the working folder.
        /// </summary>
        internal static string DataFolder => Path.Combine(System.AppContext.BaseDirectory, "Data");

        /// <summary>A data asset of the game's own design, read as the editor would load it.</summary>
        public static T Asset<T>(string relativePath) where T : ScriptableObject
        {
            // FromJsonOverwrite fills the fields whose names match JSON keys; a field the file
            // leaves out keeps the value CreateInstance gave it. A missing file throws.
            T asset = ScriptableObject.CreateInstance<T>();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(DataFolder, relativePath)), asset);
            // Example: "Levels/Level01.json" names the asset "Level01".
            asset.name = Path.GetFileNameWithoutExtension(relativePath);
            return asset;
        }

        /// <summary>The enemy catalogue: one definition a file in Data/Enemies, each with its prefab.</summary>
        public static IEnumerable<EnemyDefinition> Enemies()
        {
            // Lazy: the folder is read while the caller enumerates, and again on every call; each
            // call reaches Prefabs.Enemy, which hands back the prefab already made for that
            // display name.
            foreach (string file in Directory.GetFiles(Path.Combine(DataFolder, "Enemies"), "*.json"))
            {
                var def = Asset<EnemyDefinition>(Path.Combine("Enemies", Path.GetFileName(file)));
                def.prefab = Prefabs.Enemy(def);
                yield return def;
            }
        }

        static void BuildGame()
        {
            Basics(withCamera: false);
            Ui.EventSystem();

            var director = new GameObject("WaveDirector").AddComponent<WaveDirector>();
            director.enemyCatalogue.AddRange(Enemies());
            director.bossPrefab = Prefabs.Boss();
            // Bonuses returns coin, cherry and UAP in that order, which these indices rely on.
            GameObject[] bonuses = Prefabs.Bonuses();
            director.coinBonusPrefab = bonuses[0];
            director.cherryBonusPrefab = bonuses[1];
            director.uapPrefab = bonuses[2];
            // Must come before Mushroom(), which loads the 1UP and skull from Resources for its
            // drop list; before this call they are not registered.
            Prefabs.PowerUps();

            var field = new GameObject("MushroomField").AddComponent<MushroomField>();
            field.mushroomPrefab = Prefabs.Mushroom();
            var formation = new GameObject("EnemyFormation").AddComponent<EnemyFormation>();

            GameObject player = BuildPlayerRig();
            // The HUD stands above the GameManager, so it has subscribed when the run's first state (the intro card) comes.
            BuildHud();

            var gm = new GameObject("GameManager").AddComponent<GameManager>();
            gm.levels.Add(Asset<LevelDefinition>("Levels/Level01.json"));
            gm.levels.Add(Asset<LevelDefinition>("Levels/Level02.json"));
            gm.levels.Add(Asset<LevelDefinition>("Levels/Level03Boss.json"));
            gm.easyProfile = Asset<DifficultyProfile>("Difficulty/Easy.json");
            gm.mediumProfile = Asset<DifficultyProfile>("Difficulty/Medium.json");
            gm.hardProfile = Asset<DifficultyProfile>("Difficulty/Hard.json");
            gm.waveDirector = director;
            gm.mushroomField = field;
            gm.formation = formation;
            gm.playerTransform = player.transform;

            BuildTouchControls();
        }

        static GameObject BuildPlayerRig()
        {
            var player = new GameObject("Player");
            // The pivot stands 1 above the origin, with the capsule below reaching the floor.
            player.transform.position = new Vector3(0f, 1f, 0f);
            var body = player.AddComponent<Rigidbody>();
            body.isKinematic = true;
            // The body spans 1.7 either side of the pivot, down to the floor the boundary field marks
            // (PlayerBoundaryField, GroundY - 1.7), as PlayerController's own span without a capsule.
            var capsule = player.AddComponent<CapsuleCollider>();
            capsule.height = 3.4f;
            capsule.radius = 0.4f;
            var controller = player.AddComponent<PlayerController>();
            player.AddComponent<PlayerHealth>();

            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            // SetParent with false keeps the local offset, so the camera sits 0.7 above the body's
            // pivot and moves with it.
            cameraObject.transform.SetParent(player.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 0.7f, 0f);
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            controller.playerCamera = camera;

            var gun = new GameObject("Weapon");
            // Under the camera, so the weapon turns with the view; the muzzle sits 0.4 ahead of
            // it.
            gun.transform.SetParent(cameraObject.transform, false);
            gun.transform.localPosition = new Vector3(0.3f, -0.25f, 0.5f);
            var muzzle = new GameObject("Muzzle");
            muzzle.transform.SetParent(gun.transform, false);
            muzzle.transform.localPosition = new Vector3(0f, 0f, 0.4f);
            var weapon = gun.AddComponent<WeaponController>();
            weapon.muzzles = new[] { muzzle.transform };
            weapon.aimCamera = camera;
            return player;
        }

        static void BuildHud()
        {
            // Sorting order 100 against the touch controls' 150 puts the HUD behind them, so Click
            // prefers a touch button when both match.
            Canvas canvas = Ui.Canvas("HUD", 100);
            var hud = canvas.gameObject.AddComponent<GameHUD>();
            Transform root = canvas.transform;
            hud.scoreText = Ui.Label(root, "Score", "", 36);
            hud.livesText = Ui.Label(root, "Lives", "", 36);
            hud.levelText = Ui.Label(root, "Level", "", 36);
            hud.comboText = Ui.Label(root, "Combo", "", 30);
            hud.highScoreText = Ui.Label(root, "Best", "", 30);

            hud.cardRoot = Ui.Node(root, "Card");
            hud.cardTitle = Ui.Label(hud.cardRoot.transform, "Title", "", 64);
            hud.cardSubtitle = Ui.Label(hud.cardRoot.transform, "Subtitle", "", 32);

            hud.bossMeterRoot = Ui.Node(root, "Boss Meter");
            hud.bossNameText = Ui.Label(hud.bossMeterRoot.transform, "Name", "", 30);
            hud.bossPhaseText = Ui.Label(hud.bossMeterRoot.transform, "Phase", "", 24);
            // Delayed is created before Fill, so as the later sibling Fill draws over it.
            hud.bossDelayedFill = Ui.Node(hud.bossMeterRoot.transform, "Delayed").AddComponent<Image>();
            hud.bossFill = Ui.Node(hud.bossMeterRoot.transform, "Fill").AddComponent<Image>();
            foreach (Image fill in new[] { hud.bossDelayedFill, hud.bossFill })
            {
                // Both bars are horizontal filled images, sized by fillAmount.
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
            }

            hud.pausePanel = Ui.Node(root, "Pause Panel");
            Ui.Label(hud.pausePanel.transform, "Title", "PAUSED", 64);
            Ui.Button(hud.pausePanel.transform, "RESUME", hud.OnResumePressed);
            Ui.Button(hud.pausePanel.transform, "RESTART", hud.OnRestartPressed);
            Ui.Button(hud.pausePanel.transform, "MENU", hud.OnMenuPressed);
            Ui.Button(hud.pausePanel.transform, "QUIT", hud.OnQuitPressed);
        }

        static void BuildTouchControls()
        {
            Canvas canvas = Ui.Canvas("Touch Controls", 150);
            var touch = canvas.gameObject.AddComponent<TouchControlsUI>();
            touch.canvas = canvas;
            touch.root = Ui.Node(canvas.transform, "Touch Root");
            GameObject stick = Ui.Node(touch.root.transform, "Stick");
            touch.stickGroup = stick.AddComponent<CanvasGroup>();
            touch.stickBase = (RectTransform)Ui.Node(stick.transform, "Stick Base").transform;
            touch.stickKnob = (RectTransform)Ui.Node(touch.stickBase, "Stick Knob").transform;
            touch.fireButton = Ui.Button(touch.root.transform, "FIRE", null);
            touch.jumpButton = Ui.Button(touch.root.transform, "JUMP", null);
            touch.crouchButton = Ui.Button(touch.root.transform, "CROUCH", null);
            touch.pauseButton = Ui.Button(touch.root.transform, "II", null, "PAUSE");
            // Thumb buttons at the bottom right, pause at the top right; the left side is the stick's.
            ((RectTransform)touch.fireButton.transform).anchoredPosition = new Vector2(800f, -380f);
            ((RectTransform)touch.jumpButton.transform).anchoredPosition = new Vector2(600f, -380f);
            ((RectTransform)touch.crouchButton.transform).anchoredPosition = new Vector2(400f, -380f);
            ((RectTransform)touch.pauseButton.transform).anchoredPosition = new Vector2(850f, 450f);
        }
    }
}
