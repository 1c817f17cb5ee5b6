using System;
using UnityEngine;
using VRShooter.Core;
using VRShooter.InputSystem;

namespace VRShooter.Player
{
    // Classic on-rails arcade FPS ship.
    // Strafes left/right along a horizontal rail, a small fixed distance.
    // Rotation is frozen on the Rigidbody and gravity is off; the arcade jump is
    // integrated by hand above the start height. The look stays free so you can aim.
    //
    // Set Up:
    //   - Add this to the Player (needs a Rigidbody + an InputService in scene).
    //   - Assign playerCamera.
    [RequireComponent(typeof(Rigidbody))]
    public class PlayerController : MonoBehaviour
    {
        [Header("Local Player")]
        [Tooltip("This player's own input source. Left empty it falls back to the global InputService, which is exactly the single-player behaviour. Split-screen assigns one bound service per player here.")]
        public InputService input;

        [Header("Movement")]
        public float moveSpeed = 12f;
        public float acceleration = 60f;
        public float minX = -10f;
        public float maxX = 10f;
        [Tooltip("How far forward and back the player may leave the rail line. Small on purpose: enough to close on a target or back off, not free roam.")]
        public float depthRange = 7f;
        [Tooltip("Forward/back speed as a fraction of strafe speed.")]
        [Range(0.3f, 1f)] public float depthSpeedFraction = 0.8f;
        [Tooltip("Upward launch speed for the arcade jump.")]
        public float jumpSpeed = 7.25f;
        public float jumpGravity = 19f;

        [Header("Crouch")]
        [Tooltip("Fraction of standing height kept while ducking. The head drops below high shots.")]
        [Range(0.35f, 0.9f)] public float crouchHeightFraction = 0.55f;
        [Tooltip("How fast the duck eases in and out.")]
        public float crouchSpeed = 12f;
        [Tooltip("Strafe speed multiplier while ducked.")]
        [Range(0.2f, 1f)] public float crouchMoveMultiplier = 0.6f;

        [Header("Look")]
        public Camera playerCamera;
        [Tooltip("Only the player who owns the mouse may lock the cursor. With two local players, both calling for a lock fights over one cursor every frame.")]
        public bool ownsCursor = true;
        public float minPitch = -55f;
        public float maxPitch = 60f;
        [Tooltip("Degrees the ship rolls into a strafe, for arcade feel.")]
        public float strafeTilt = 7f;

        [Header("Feel")]
        [Tooltip("Camera bob amplitude while strafing.")]
        public float bobAmount = 0.035f;
        public float bobFrequency = 9f;

        // Rail/look state.
        Rigidbody _rb;
        float _yaw;
        float _pitch;
        float _currentRoll;
        Vector2 _velocity;
        float _startY;
        float _startZ;

        // Arcade jump: the ground is the start height; a jump is a short hop above it.
        float _verticalSpeed;
        bool _grounded = true;
        bool _landedThisFrame;

        float _bobPhase;
        Vector3 _cameraBaseLocalPos;

        // Crouch: the capsule shrinks towards its feet while ducking, so shots
        // connect against the current span below.
        CapsuleCollider _capsule;
        float _standHeight;
        Vector3 _standCentre;
        float _crouch;

        PlayerHealth _health;
        bool _healthResolved;

        // Pause state is observed once per change, not polled — Cursor.lockState is
        // global, so a frame-by-frame assignment lets players fight over it.
        GameState _lastCursorState;
        bool _lastLocalPause;

        /// <summary>
        /// How long the jump-start pose holds. Long enough for the Animator to blend
        /// into it and show it for a frame or two at the top of a hop, short enough
        /// that a player holding Jump never stalls in the crouch.
        /// </summary>
        public const float JumpStartWindow = 0.1f;
        float _jumpStartedAt = -1f;

        void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            _rb.useGravity = false;

            if (playerCamera == null)
            {
                playerCamera = GetComponentInChildren<Camera>();
            }
            if (playerCamera != null)
            {
                _cameraBaseLocalPos = playerCamera.transform.localPosition;
            }

            _capsule = GetComponent<CapsuleCollider>();
            if (_capsule != null)
            {
                _standHeight = _capsule.height;
                _standCentre = _capsule.center;
            }

            _startY = transform.position.y;
            _startZ = transform.position.z;
            // Record the design lane now, before anything can displace this ship.
            HomeX = transform.position.x;
            _yaw = transform.eulerAngles.y;

            HidePlaceholderBody(this);
        }

        /// <summary>The lateral lane this ship opened the mission on.</summary>
        public float HomeX { get; private set; }

        /// <summary>
        /// Place this ship on its lane. Once the ship is displaced, the boundary box
        /// has to reseat with it or its walls sit on the lane the ship left.
        /// </summary>
        public void SetRailPosition(float x)
        {
            Vector3 p = new Vector3(x, transform.position.y, transform.position.z);
            transform.position = p;
            if (_rb != null)
            {
                _rb.position = p;
                // Clears Rigidbody velocity and the internal planar velocity, so a teleport
                // carries no leftover momentum into the next step.
                _rb.velocity = Vector3.zero;
            }
            _velocity = Vector2.zero;

            if (_boundaryField != null)
            {
                _boundaryField.Rebuild();
            }
        }

        /// <summary>
        /// Hides the ship's own placeholder body and every renderer under its
        /// "LifeData" child. The objects stay enabled, just not drawn.
        /// </summary>
        public static void HidePlaceholderBody(PlayerController player)
        {
            if (player == null)
            {
                return;
            }

            MeshRenderer ownBodyRenderer = player.GetComponent<MeshRenderer>();
            if (ownBodyRenderer != null)
            {
                ownBodyRenderer.enabled = false;
            }

            Transform lifeData = player.transform.Find("LifeData");
            if (lifeData == null)
            {
                return;
            }

            foreach (Renderer r in lifeData.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
        }

        void Start()
        {
            GameManager gm = GameManager.Instance;
            if (gm != null)
            {
                // Unsubscribing before subscribing avoids a double handler when OnEnable already
                // subscribed, for example when GameManager existed at enable time.
                gm.OnStateChanged -= HandleStateChanged;
                gm.OnStateChanged += HandleStateChanged;
            }
            ApplyCursorLock();

            // The boundary field exists only from Start on. Calls to SetBounds or SetRailPosition
            // made earlier skip the rebuild.
            _boundaryField = PlayerBoundaryField.Ensure(this);
        }

        InputService Input { get { return input != null ? input : InputService.Instance; } }

        PlayerHealth Health
        {
            get
            {
                if (!_healthResolved)
                {
                    _healthResolved = true;
                    // The lookup runs once. A PlayerHealth added later is never found, and the
                    // cached value stays null.
                    _health = GetComponent<PlayerHealth>();
                    if (_health == null)
                    {
                        _health = GetComponentInParent<PlayerHealth>();
                    }
                    if (_health == null)
                    {
                        _health = GetComponentInChildren<PlayerHealth>(true);
                    }
                }
                return _health;
            }
        }

        bool Downed { get { return Health != null && Health.IsDowned; } }

        /// <summary>
        /// Steal ONE life from the team for this eliminated pilot. Returns true
        /// whenever the pilot is eliminated, so the pause shortcut never opens then.
        /// </summary>
        bool TryStealLife(GameManager gm)
        {
            // This looks PlayerHealth up directly, not through the cached Health property, so it
            // searches only this object and its children.
            PlayerHealth self = GetComponentInChildren<PlayerHealth>(true);
            if (self == null || !self.IsEliminated)
            {
                return false;
            }

            int seat = self.Seat;
            // The warning appears only when the steal failed, this is not a spectating client, and
            // the team truly cannot spare a life. Any other failure stays silent.
            if (!gm.TryStealLife(seat) && !Net.NetworkGameState.IsSpectatingClient
                && !gm.CanStealLife(seat))
            {
                // Say WHY instead of a shortcut that silently does nothing.
                UI.ArcadeFeedbackUI.ShowWeapon("NO LIVES TO TAKE", "YOUR TEAM CANNOT SPARE ONE", new Color(1f, 0.38f, 0.3f));
            }
            // Returns true for every eliminated pilot, even when the steal failed. This keeps
            // Escape from ever opening the pause while eliminated.
            return true;
        }

        void Update()
        {
            InputService input = Input;
            if (input == null)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            // A paused game counts as not playing, here and in FixedUpdate, also while a local
            // pause leaves the state at Playing.
            bool playing = (gm == null || (gm.State == GameState.Playing && !gm.IsPaused)) && !Downed;

            if (input.PausePressed && gm != null)
            {
                // Holding fire + Escape: the life-steal shortcut never opens a pause.
                if (!(input.FireHeld && TryStealLife(gm)))
                {
                    if (gm.IsPaused)
                    {
                        gm.Resume();
                    }
                    else if (gm.State == GameState.Playing)
                    {
                        gm.Pause();
                    }
                }
            }

            // Observe, never poll: Cursor.lockState is one global value.
            if (gm != null)
            {
                // The cursor is reapplied only when the state or the local pause changes.
                // Assigning it every frame would let two local players overwrite the single global
                // cursor.
                if (gm.State != _lastCursorState || gm.LocalPaused != _lastLocalPause)
                {
                    _lastCursorState = gm.State;
                    _lastLocalPause = gm.LocalPaused;
                    ApplyCursorLock();
                }
            }

            if (!playing)
            {
                // Un-ducks while not playing, so a paused or downed ship rises back to standing.
                UpdateCrouch(false);
                return;
            }

            // Duck
            UpdateCrouch(input.CrouchHeld && _grounded);

            // Jump
            if (input.JumpPressed && _grounded && _crouch < 0.5f)
            {
                _verticalSpeed = jumpSpeed;
                _grounded = false;
                _jumpStartedAt = Time.time;
            }

            // Look
            Vector2 look = input.AimDelta;
            _yaw += look.x;
            // Pitch is subtracted so that moving the mouse up tilts the view up, and it is clamped
            // to minPitch..maxPitch. Yaw is left unclamped.
            _pitch = Mathf.Clamp(_pitch - look.y, minPitch, maxPitch);

            // The body takes only yaw. Pitch and roll go to the camera, so the Rigidbody's frozen
            // rotation stays upright.
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Strafe roll
            if (playerCamera != null)
            {
                float targetRoll = -input.Move * strafeTilt;
                // The blend factor 1 - exp(-8·dt) makes the easing independent of frame rate.
                _currentRoll = Mathf.Lerp(_currentRoll, targetRoll, 1f - Mathf.Exp(-8f * Time.deltaTime));
                playerCamera.transform.localRotation = Quaternion.Euler(_pitch, 0f, _currentRoll);

                // Head bob
                _bobPhase += Time.deltaTime * bobFrequency * Mathf.Abs(input.Move);
                float bob = Mathf.Sin(_bobPhase) * bobAmount * Mathf.Abs(input.Move);
                // The camera drops by half the height lost. For example, 1 × 2 × (1 - 0.55) × 0.5
                // gives 0.45 at full crouch with a 2 m capsule.
                float drop = _crouch * _standHeight * (1f - crouchHeightFraction) * 0.5f;
                playerCamera.transform.localPosition = _cameraBaseLocalPos + new Vector3(0f, bob - drop, 0f);
            }
        }

        void UpdateCrouch(bool wantCrouch)
        {
            float target = wantCrouch ? 1f : 0f;
            _crouch = Mathf.MoveTowards(_crouch, target, crouchSpeed * Time.deltaTime);

            if (_capsule == null)
            {
                return;
            }

            // At the defaults, a 2 m capsule shrinks to 2 × 0.55 = 1.1 m.
            float height = Mathf.Lerp(_standHeight, _standHeight * crouchHeightFraction, _crouch);
            _capsule.height = height;
            _capsule.center = new Vector3(
                _standCentre.x,
                _standCentre.y - (_standHeight - height) * 0.5f,
                _standCentre.z);
        }

        void FixedUpdate()
        {
            InputService input = Input;
            GameManager gm = GameManager.Instance;
            bool playing = input != null && (gm == null || (gm.State == GameState.Playing && !gm.IsPaused)) && !Downed;

            // A downed ship stops drifting.
            if (!playing && Downed)
            {
                _velocity = Vector2.zero;
                _verticalSpeed = 0f;
            }

            float crouchMul = Mathf.Lerp(1f, crouchMoveMultiplier, _crouch);

            // Move intent on the rail: left/right plus a small forward/back.
            Vector3 fwd = transform.forward; fwd.y = 0f;
            Vector3 right = transform.right; right.y = 0f;
            if (fwd.sqrMagnitude > 0.0001f) fwd.Normalize();
            if (right.sqrMagnitude > 0.0001f) right.Normalize();

            Vector3 intent = Vector3.zero;
            if (playing)
            {
                // Depth is scaled before normalizing. With full strafe and full depth at fraction
                // 0.8, the intent is (1, 0.8), normalized to about (0.78, 0.62).
                intent = right * input.Move + fwd * (input.MoveDepth * depthSpeedFraction);
                // Normalizes only when the magnitude exceeds 1. Diagonal strafe plus depth can't
                // exceed full speed, while partial stick input keeps its smaller magnitude.
                if (intent.sqrMagnitude > 1f) intent.Normalize();
            }

            // The world-space intent is packed as (x, z), so _velocity.y holds Z motion, not
            // height.
            Vector2 target = new Vector2(intent.x, intent.z) * moveSpeed * crouchMul;
            _velocity = Vector2.MoveTowards(_velocity, target, acceleration * Time.fixedDeltaTime);

            Vector3 p = _rb.position;
            // Clamping happens here, after integration, so the ship can never step outside the
            // corridor even at high speed.
            p.x = Mathf.Clamp(p.x + _velocity.x * Time.fixedDeltaTime, minX, maxX);
            p.z = Mathf.Clamp(p.z + _velocity.y * Time.fixedDeltaTime, _startZ - depthRange, _startZ + depthRange);

            // Jump arc above the start height; landing is a one-frame pulse.
            if (!_grounded)
            {
                _verticalSpeed -= jumpGravity * Time.fixedDeltaTime;
                p.y += _verticalSpeed * Time.fixedDeltaTime;
                // Landing snaps to exactly _startY and sets the landed pulse. ConsumeLanded clears
                // the pulse, so it is seen only once.
                if (p.y <= _startY)
                {
                    p.y = _startY;
                    _verticalSpeed = 0f;
                    _grounded = true;
                    _landedThisFrame = true;
                    _jumpStartedAt = -1f;
                }
            }
            else
            {
                // While grounded, height is pinned every step, so nothing can lift or sink the
                // ship off the start height.
                p.y = _startY;
            }

            _rb.MovePosition(p);

            // Zero velocity along an axis that hit its bound.
            if (p.x <= minX + 0.001f || p.x >= maxX - 0.001f) _velocity.x = 0f;
            if (p.z <= _startZ - depthRange + 0.001f || p.z >= _startZ + depthRange - 0.001f) _velocity.y = 0f;
        }

        /// <summary>
        /// Apply the cursor discipline when the game state changes, plus once at startup.
        /// Only the player that owns the cursor touches it.
        /// </summary>
        void ApplyCursorLock()
        {
            // Non-owners never touch the global cursor, which avoids two local players contending
            // over it.
            if (!ownsCursor)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            bool playable = gm == null || (gm.State == GameState.Playing && !gm.IsPaused);

            InputService input = Input;
            // Touch schemes always leave the cursor unlocked and hidden, whatever the game state.
            if (input != null && input.IsTouchScheme)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
                return;
            }

            // The cursor is locked and hidden only while actually playing and unpaused. Otherwise
            // it is freed and shown for menus.
            Cursor.lockState = playable ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !playable;
        }

        void OnEnable()
        {
            GameManager gm = GameManager.Instance;
            if (gm != null)
            {
                gm.OnStateChanged += HandleStateChanged;
            }
        }

        void OnDisable()
        {
            GameManager gm = GameManager.Instance;
            if (gm != null)
            {
                gm.OnStateChanged -= HandleStateChanged;
            }
        }

        void HandleStateChanged(GameState s)
        {
            ApplyCursorLock();
        }

        // Animator input (read-only; all owned by this script).
        public float CrouchAmount { get { return _crouch; } }
        public bool IsAirborne { get { return !_grounded; } }

        public JumpPhase CurrentJumpPhase
        {
            get
            {
                if (_grounded) return JumpPhase.Grounded;
                // "Start" lasts JumpStartWindow seconds after takeoff. After that the phase
                // follows the sign of the vertical speed.
                if (_jumpStartedAt >= 0f && Time.time - _jumpStartedAt < JumpStartWindow) return JumpPhase.Start;
                return _verticalSpeed > 0f ? JumpPhase.Rising : JumpPhase.Falling;
            }
        }

        public float VerticalSpeed { get { return _verticalSpeed; } }

        /// <summary>Pulse: true once, on the frame of landing. Read by the animator driver.</summary>
        public bool ConsumeLanded()
        {
            if (!_landedThisFrame)
            {
                return false;
            }
            _landedThisFrame = false;
            return true;
        }

        /// <summary>Planar world-space speed.</summary>
        public float PlanarSpeed { get { return _velocity.magnitude; } }

        /// <summary>
        /// Normalized rail-local movement intent. X is strafe, Z is depth.
        /// </summary>
        public Vector2 LocalMoveDirection
        {
            get
            {
                Vector3 world = new Vector3(_velocity.x, 0f, _velocity.y);
                if (world.sqrMagnitude < 0.0001f)
                {
                    return Vector2.zero;
                }
                Vector3 local = transform.InverseTransformDirection(world);
                // Divides by moveSpeed, floored at 0.01 so zero or negative speeds never divide by
                // zero. The result is about 1 at full speed, or less while ducked.
                return new Vector2(local.x, local.z) / Mathf.Max(0.01f, moveSpeed);
            }
        }

        /// <summary>
        /// World-space (feet, head) span of the CURRENT body — standing or ducked.
        /// </summary>
        public void GetBodySpan(out float feetY, out float headY)
        {
            if (_capsule != null)
            {
                float centreY = transform.position.y + _capsule.center.y;
                feetY = centreY - _capsule.height * 0.5f;
                headY = centreY + _capsule.height * 0.5f;
                return;
            }
            // With no capsule, a fixed span of 1.7 either side of the pivot is used.
            feetY = transform.position.y - 1.7f;
            headY = transform.position.y + 1.7f;
        }

        /// <summary>
        /// The STANDING span (feet, head) at the start height.
        /// </summary>
        public void GetStandingSpan(out float feetY, out float headY)
        {
            if (_capsule != null)
            {
                // This uses the start height and the stored standing size, so it ignores any
                // current jump or crouch.
                float centreY = _startY + _standCentre.y;
                feetY = centreY - _standHeight * 0.5f;
                headY = centreY + _standHeight * 0.5f;
                return;
            }
            feetY = _startY - 1.7f;
            headY = _startY + 1.7f;
        }

        PlayerBoundaryField _boundaryField;

        /// <summary>
        /// Set the strafe corridor AND keep the boundary field in step.
        /// </summary>
        public void SetBounds(float min, float max)
        {
            minX = min;
            maxX = max;
            if (_boundaryField != null)
            {
                _boundaryField.Rebuild();
            }
        }

        /// <summary>The strafe corridor and the forward–back corridor (world X and Z).</summary>
        public void GetWalkBounds(out float xMin, out float xMax, out float zMin, out float zMax)
        {
            xMin = minX;
            xMax = maxX;
            zMin = _startZ - depthRange;
            zMax = _startZ + depthRange;
        }

        /// <summary>
        /// World-space height of the surface the player stands on (the start height).
        /// </summary>
        public float GroundY { get { return _startY; } }
    }

    /// <summary>
    /// Lateral spacing for co-op players on the rail.
    /// </summary>
    public static class PlayerFormation
    {
        /// <summary>
        /// Default lane step between co-op players.
        /// </summary>
        public const float DefaultSpacing = 4f;

        public static float LateralOffset(int index, int playerCount)
        {
            return LateralOffset(index, playerCount, DefaultSpacing);
        }

        public static float LateralOffset(int index, int playerCount, float spacing)
        {
            // Counts are clamped to 1..4 and the index to 0..n-1. A zero or negative count acts as
            // one player, and an out-of-range index takes the nearest end seat.
            int n = Mathf.Clamp(playerCount, 1, 4);
            int i = Mathf.Clamp(index, 0, n - 1);
            // Centres the formation on zero. With spacing 4 and four players, seats 0..3 get -6,
            // -2, 2 and 6. Three players get -4, 0 and 4. A single player sits at 0.
            return (i - (n - 1) * 0.5f) * spacing;
        }

        public static void Seat(PlayerController controller, int index, int playerCount)
        {
            Seat(controller, index, playerCount, DefaultSpacing);
        }

        public static void Seat(PlayerController controller, int index, int playerCount, float spacing)
        {
            if (controller == null) return;

            // Read the design lane ONLY, never the ship's current X.
            controller.SetRailPosition(controller.HomeX + LateralOffset(index, playerCount, spacing));
        }
    }
}
