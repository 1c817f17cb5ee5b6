using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.InputSystem;
using VRShooter.Player;

namespace VRShooter.Trailer
{
    /// <summary>
    /// Headless trailer-footage rig. It drives the game only through its
    /// public systems:
    ///
    ///  * input  -> InputService.UI_*  (the API the mobile touch buttons
    ///              use: UI_FireDown/Up, Jump, CrouchDown/Up, SetMove, SetMoveDepth).
    ///  * look   -> the player controller's yaw/pitch fields.
    ///  * life   -> PlayerHealth._invulnerable, held true while godMode is set.
    ///  * time   -> Time.captureFramerate (deterministic frame cadence).
    ///
    /// Auto-installed through a RuntimeInitializeOnLoadMethod reading a tiny
    /// JSON file, so no scene wiring is needed.
    /// </summary>
    // After InputService's Update, whose reset zeroes the stick values the rig sets.
    [DefaultExecutionOrder(100)]
    public sealed class TrailerCapture : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility only overwrites fields present in the file, so any key left out keeps the
        /// default written here.
        /// </summary>
        [Serializable]
        public class Config
        {
            public bool enabled;               // master switch
            public bool captureMenu;           // true = trailer shows the menu itself
            public int  startLevel = 1;
            public int  difficulty = 1;        // Difficulty enum
            public float warmup = 1f;          // settle before recording
            public float seconds = 40f;        // recorded length
            public int  fps = 30;
            public int  jpgQuality = 92;
            public string outDir = "";         // absolute; "" -> next to Assets
            public bool godMode = true;
            public float aimSmooth = 9f;
        }

        private static Config _config;

        private const string ConfigName = "TrailerConfig.json";
        private static string ConfigPath
        {
            get
            {
                // Application.dataPath is the Assets folder, so its parent is the project folder;
                // the config file sits beside Assets.
                string project = Directory.GetParent(Application.dataPath).FullName;
                return Path.Combine(project, ConfigName);
            }
        }

        /// <summary>
        /// Running before the first scene loads lets RunConfig hold the configured level before any
        /// scene reads it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return;
                _config = JsonUtility.FromJson<Config>(File.ReadAllText(ConfigPath));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Trailer] config unreadable: " + e.Message);
                return;
            }
            // A missing file, an unreadable file or enabled=false all leave the game untouched,
            // with no rig created.
            if (_config == null || !_config.enabled) return;

            if (!_config.captureMenu)
            {
                // The run the trailer shows must be the configured level, not a
                // leftover configuration from whatever played before it.
                RunConfig.Set((Difficulty)_config.difficulty, Mathf.Max(1, _config.startLevel));
            }

            var go = new GameObject("~TrailerCapture");
            go.AddComponent<TrailerCapture>();
            DontDestroyOnLoad(go);
            Debug.Log("[Trailer] capture rig installed.");
        }

        // ------------------------------------------------------ finders
        private PlayerController _player;
        private WeaponController _weapon;
        private PlayerHealth _health;
        private InputService _input;
        private Camera _cam;
        private FieldInfo _yawField;
        private FieldInfo _pitchField;
        private FieldInfo _invulnField;

        /// <summary>
        /// Start runs as a coroutine. The order is: output folder, then reflection handles, then
        /// fixed timestep, then a running game, then warmup, then recording.
        /// </summary>
        private IEnumerator Start()
        {
            _dir = string.IsNullOrEmpty(_config.outDir)
                ? Path.Combine(Directory.GetParent(Application.dataPath).FullName, "TrailerFrames")
                : _config.outDir;
            Directory.CreateDirectory(_dir);

            // GetField returns null when a field is renamed or removed; every later use checks for
            // null, so the rig keeps running without that control.
            const BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
            _yawField   = typeof(PlayerController).GetField("_yaw", nonPublic);
            _pitchField = typeof(PlayerController).GetField("_pitch", nonPublic);
            _invulnField = typeof(PlayerHealth).GetField("_invulnerable", nonPublic);

            // With captureFramerate set, Time.deltaTime is fixed at 1/fps no matter how slowly
            // frames are encoded. At fps 30, each frame advances game time by 1/30 s.
            Time.captureFramerate = _config.fps;

            // Wait for the run to exist.
            if (!_config.captureMenu && SceneManager.GetActiveScene().name != "Game") SceneManager.LoadScene("Game");
            float wait = 0f;
            // The 10 s limit counts game time, so at 30 fps it is 300 frames.
            while (GameManager.Instance == null && wait < 10f) { wait += Time.deltaTime; yield return null; }
            GameManager gm = GameManager.Instance;
            if (gm == null) { Debug.LogError("[Trailer] no GameManager - aborting."); yield break; }

            if (!_config.captureMenu)
            {
                // Drive the trailer through the same public flow a normal run
                // uses, so the level is exactly what a player would get.
                if (SceneManager.GetActiveScene().name != "Game")
                {
                    // The run is set again here because the one set in Install may have been
                    // consumed or replaced since.
                    RunConfig.Set((Difficulty)_config.difficulty, Mathf.Max(1, _config.startLevel));
                    SceneManager.LoadScene("Game");
                    // LoadScene takes effect on the next frame; the second yield lets the new
                    // scene's Awake and Start run.
                    yield return null;
                    yield return null;
                }

                // Wait (bounded) for the run to reach its intro or live play,
                // starting it while the state machine is still idle.
                float guard = 0f;
                // StartRun is called on every frame the state stays in Boot or Menu, and the
                // loop exits on its own after 15 s of game time.
                while (guard < 15f)
                {
                    gm = GameManager.Instance;
                    if (gm != null && (gm.State == GameState.LevelIntro || gm.State == GameState.Playing)) break;
                    if (gm != null && (gm.State == GameState.Boot || gm.State == GameState.Menu))
                        gm.StartRun((Difficulty)_config.difficulty, Mathf.Max(1, _config.startLevel));
                    guard += Time.deltaTime;
                    yield return null;
                }
                Debug.Log("[Trailer] run state: " + (GameManager.Instance != null ? GameManager.Instance.State.ToString() : "none"));
            }

            // Let everything settle before the operator picks things up.
            float t = 0f;
            // Resolve runs during warmup so references are found as soon as the objects appear.
            while (t < _config.warmup) { t += Time.deltaTime; Resolve(); yield return null; }

            Resolve();
            if (_player != null)
            {
                // Seeding from the player's current heading keeps the first smoothed frames from
                // swinging in from yaw 0.
                _yaw = _player.transform.eulerAngles.y;
                _pitch = 0f;
            }

            Debug.Log("[Trailer] recording -> " + _dir);
            // Example: 40 s at 30 fps gives 1200 frames, written as f_00000 to f_01199. D5 keeps
            // names sortable up to 99999 frames.
            int total = Mathf.RoundToInt(_config.seconds * _config.fps);
            while (_frame < total)
            {
                // Capturing after the frame has rendered makes the screenshot contain the finished
                // image, including the UI.
                yield return new WaitForEndOfFrame();
                // At capture cadence the frame rate equals the video rate.
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                byte[] jpg = tex.EncodeToJPG(_config.jpgQuality);
                // Each capture allocates a new texture, so it is freed straight away to stop
                // memory growing by one texture per frame.
                Destroy(tex);
                File.WriteAllBytes(Path.Combine(_dir, "f_" + _frame.ToString("D5") + ".jpg"), jpg);
                _frame++;
            }

            // Leave a marker so the assembler knows the pipeline finished.
            File.WriteAllText(Path.Combine(_dir, "DONE.txt"), _frame + " frames @ " + _config.fps + "fps");
            Debug.Log("[Trailer] DONE - " + _frame + " frames.");
        }

        /// <summary>
        /// Each reference is looked up only while it is null. Unity objects read as null once
        /// destroyed, so references are found again after a scene change.
        /// </summary>
        private void Resolve()
        {
            if (_player == null) _player = FindObjectOfType<PlayerController>();
            if (_weapon == null) _weapon = FindObjectOfType<WeaponController>();
            if (_health == null && _player != null) _health = _player.GetComponent<PlayerHealth>();
            if (_input == null) _input = InputService.Instance != null ? InputService.Instance : FindObjectOfType<InputService>();
            if (_cam == null) _cam = (_player != null && _player.playerCamera != null) ? _player.playerCamera : Camera.main;
        }

        // ----------------------------------------------------------- operator AI
        private readonly List<EnemyBase> _enemies = new List<EnemyBase>();
        private readonly List<BossWeakPoint> _weakPoints = new List<BossWeakPoint>();
        private float _nextEnemyScan;
        private EnemyBase _target;
        private float _targetHeldUntil;
        private BossController _boss;
        private Transform _bossTarget;
        private float _yaw, _pitch;
        private float _clock;
        private int _frame;
        private string _dir;

        /// <summary>
        /// Update also runs while Start is still waiting; the null checks keep it idle until
        /// player, input and camera exist.
        /// </summary>
        private void Update()
        {
            Resolve();
            if (_player == null || _input == null || _cam == null) return;

            _clock += Time.deltaTime;

            // Invulnerability is written again every frame, so anything that clears it is
            // overridden within one frame.
            if (_config.godMode && _health != null && _invulnField != null)
                _invulnField.SetValue(_health, true);

            // Hold a neutral input everywhere except Playing.
            GameManager gm = GameManager.Instance;
            // With no GameManager present, the game is treated as playing.
            bool playing = gm == null || gm.State == GameState.Playing;

            PickTarget();
            DriveAim(playing);
            DriveMovement(playing);
            DriveFire(playing);
        }

        /// <summary>Nearest live enemy that is in front of the camera, ranked
        /// the way a player would read the screen: closer, more centred, and
        /// actively attacking wins. The choice is then held briefly so the aim
        /// does not dither between two enemies.</summary>
        private void PickTarget()
        {
            if (Time.time >= _nextEnemyScan)
            {
                // Enemy rosters change with spawn/death only. Refreshing them a
                // few times a second avoids repeated object searches every frame.
                _nextEnemyScan = Time.time + 0.25f;
                _enemies.Clear();
                _enemies.AddRange(FindObjectsOfType<EnemyBase>());
                _boss = FindObjectOfType<BossController>();
                _weakPoints.Clear();
                _weakPoints.AddRange(FindObjectsOfType<BossWeakPoint>());

                // The boss target is rebuilt only on a scan, every 0.25 s.
                _bossTarget = null;
                if (_boss != null)
                {
                    // Prefer the nearest active weak point; the boss itself otherwise.
                    float best2 = float.MaxValue;
                    Vector3 origin = _cam.transform.position;
                    for (int i = 0; i < _weakPoints.Count; i++)
                    {
                        if (_weakPoints[i] == null || !_weakPoints[i].gameObject.activeInHierarchy) continue;
                        float d2 = (_weakPoints[i].transform.position - origin).sqrMagnitude;
                        if (d2 < best2) { best2 = d2; _bossTarget = _weakPoints[i].transform; }
                    }
                    if (_bossTarget == null) _bossTarget = _boss.transform;
                }
            }

            // The current target is kept until its hold time ends, it dies, or it leaves the 80°
            // front cone.
            if (_target != null && _target.IsAlive && Time.time < _targetHeldUntil && InFront(_target.transform.position))
                return;

            EnemyBase best = null;
            float bestScore = float.MaxValue;
            Vector3 cam = _cam.transform.position;
            Vector3 fwd = _cam.transform.forward;
            for (int i = 0; i < _enemies.Count; i++)
            {
                EnemyBase e = _enemies[i];
                if (e == null || !e.IsAlive) continue;
                Vector3 to = e.transform.position - cam;
                float dist = to.magnitude;
                // Enemies closer than 2 m or farther than 90 m are never chosen.
                if (dist < 2f || dist > 90f) continue;
                float off = Vector3.Angle(fwd, to);
                if (off > 100f) continue;            // behind us
                // Lower scores win. Example: at 20 m and 10° off, the score is 10 + 18 = 28;
                // attacking brings it to -17, and being high above the camera lowers it by another
                // 30.
                float score = off + dist * 0.9f;
                if (e.IsAttacking) score -= 45f;     // the one attacking
                if (e.transform.position.y > cam.y + 1.5f) score -= 30f; // high enemies read best
                if (score < bestScore) { bestScore = score; best = e; }
            }

            if (best != null && best != _target)
            {
                _target = best;
                // The random hold of 0.5 to 1.1 s keeps switches between targets from falling into
                // a regular rhythm.
                _targetHeldUntil = Time.time + UnityEngine.Random.Range(0.5f, 1.1f);
            }
            else if (best == null)
            {
                _target = null;
            }
        }

        private Transform CurrentTarget()
        {
            // The boss, while it exists, is the point of the trailer, unless a
            // close enemy is attacking. Otherwise fall back to the enemy target.
            if (_boss != null && _bossTarget != null && !(_target != null && _target.IsAlive && _target.IsAttacking && (_target.transform.position - _cam.transform.position).sqrMagnitude < 625f))
                return _bossTarget;
            if (_target != null && _target.IsAlive) return _target.transform;
            return null;
        }

        private bool InFront(Vector3 p) => Vector3.Angle(_cam.transform.forward, p - _cam.transform.position) < 80f;

        private void DriveAim(bool playing)
        {
            Transform t = CurrentTarget();
            float desiredYaw, desiredPitch;

            if (t != null && playing)
            {
                // Lead the target lightly so bolts read as hitting it rather
                // than trailing through it.
                Vector3 aim = t.position;
                Rigidbody rb = t.GetComponentInParent<Rigidbody>();
                // The aim point leads by 0.12 s of velocity. Example: at 5 m/s, it aims 0.6 m
                // ahead.
                if (rb != null) aim += rb.velocity * 0.12f;

                Vector3 dir = aim - _cam.transform.position;
                // A near-zero direction would give LookRotation no defined rotation, so the aim is
                // left unchanged for this frame.
                if (dir.sqrMagnitude < 0.01f) return;
                Quaternion q = Quaternion.LookRotation(dir);
                desiredYaw = q.eulerAngles.y;
                desiredPitch = q.eulerAngles.x;
                // eulerAngles.x is in the range 0 to 360. For example, 350 becomes -10, so the
                // clamp to minPitch/maxPitch works on signed degrees.
                if (desiredPitch > 180f) desiredPitch -= 360f;
            }
            else
            {
                // No target: a calm pan so the trailer still shows world and
                // horizon instead of a frozen frame.
                desiredYaw = Mathf.Sin(_clock * 0.35f) * 22f;
                desiredPitch = Mathf.Sin(_clock * 0.23f) * 5f - 2f;
            }

            // Frame-rate independent smoothing.
            float lerp = 1f - Mathf.Exp(-_config.aimSmooth * Time.deltaTime);
            // Yaw uses LerpAngle so it turns the short way across 0/360; pitch is already signed,
            // so a plain Lerp is enough.
            _yaw = Mathf.LerpAngle(_yaw, desiredYaw, lerp);
            _pitch = Mathf.Lerp(_pitch, Mathf.Clamp(desiredPitch, _player.minPitch, _player.maxPitch), lerp);

            // Sub-degree handheld wobble so it reads as a person, not a crane.
            float wob = (Mathf.PerlinNoise(_clock * 1.3f, 0f) - 0.5f) * 1.2f;
            if (_yawField != null) _yawField.SetValue(_player, _yaw + wob);
            if (_pitchField != null) _pitchField.SetValue(_player, _pitch + wob * 0.5f);
        }

        private void DriveMovement(bool playing)
        {
            if (!playing)
            {
                _input.UI_SetMove(0f);
                _input.UI_SetMoveDepth(0f);
                return;
            }

            // Two incommensurate sines produce a path that never repeats
            // inside the clip.
            float strafe = Mathf.Sin(_clock * 0.62f) * 0.75f + Mathf.Sin(_clock * 0.27f) * 0.3f;
            _input.UI_SetMove(Mathf.Clamp(strafe, -1f, 1f));

            // Slow forward/back motion on its own cadence.
            _input.UI_SetMoveDepth(Mathf.Sin(_clock * 0.19f) * 0.45f);
            // Repeat wraps every 7.3 s, and the value falls below one frame's time only on the
            // frame just after the wrap, so there is one jump per cycle.
            if (UnityEngine.Mathf.Repeat(_clock, 7.3f) < Time.deltaTime) _input.UI_Jump();
            // The crouch is held for the first 0.55 s of every 9.7 s cycle, offset by 3.1 s from
            // the start.
            if (UnityEngine.Mathf.Repeat(_clock + 3.1f, 9.7f) < 0.55f) _input.UI_CrouchDown();
            else _input.UI_CrouchUp();
        }

        private void DriveFire(bool playing)
        {
            Transform t = CurrentTarget();
            if (!playing || t == null) { _input.UI_FireUp(); return; }

            // Hold fire once roughly on target.
            if (Vector3.Angle(_cam.transform.forward, t.position - _cam.transform.position) < 14f)
                _input.UI_FireDown();
            else
                _input.UI_FireUp();
        }

        private void OnDestroy()
        {
            // Restores normal real-time frame pacing once the rig is gone.
            Time.captureFramerate = 0;
        }
    }
}
