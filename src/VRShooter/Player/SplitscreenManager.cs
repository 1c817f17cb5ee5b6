/*
 * Builds a local split-screen session from one existing player rig. Setup clamps the seat count,
 * gives the primary rig a new input child for seat 0, then copies the rig once per extra seat and
 * removes each copy's copied input objects, main-camera tag, audio listeners and overlay canvases.
 * Once the player list is filled, viewports, threat vignettes, avatars and formation seats are
 * applied in that order, each keyed by list position. A static Instance holds the live manager,
 * and Teardown destroys the copies and returns the first camera to full screen.
 */
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Core;
using VRShooter.InputSystem;

namespace VRShooter.Player
{
    /// <summary>
    /// Splitscreen co-op bootstrap. Turns the single-player rail rig into a 1-4 player local setup.
    /// The primary rig is duplicated once per extra seat, and every seat gets its own input service,
    /// viewport, threat vignette, avatar and formation seat.
    /// </summary>
    public sealed class SplitscreenManager : MonoBehaviour
    {
        /// <summary>
        /// The range only limits the inspector; Setup overwrites this field with its own clamped
        /// count.
        /// </summary>
        [Range(1, 4)]
        [Tooltip("How many players share this screen. 1 leaves the scene completely alone.")]
        public int localPlayerCount = 1;

        [Tooltip("World units between player spawn points along the rail.")]
        public float spawnSpacing = PlayerFormation.DefaultSpacing;

        [Tooltip("Viewport arrangement for two players. Three or four always use quadrants.")]
        public SplitLayout twoPlayerLayout = SplitLayout.Horizontal;

        /// <summary>
        /// Seat i reads bindings[i]; BindingFor falls back to KeyboardLeft for a null array or a
        /// missing entry.
        /// </summary>
        public InputBinding[] bindings = new InputBinding[]
        {
            InputBinding.KeyboardLeft,
            InputBinding.Joystick1,
            InputBinding.Joystick2,
            InputBinding.Joystick3
        };

        public static SplitscreenManager Instance { get; private set; }

        public IList<PlayerController> LocalPlayers => _players;
        public bool IsSplit => _players.Count > 1;

        readonly List<PlayerController> _players = new List<PlayerController>();

        void Awake()
        {
            // A second manager removes only its own component, not its GameObject, and leaves
            // Instance pointing at the first one.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            // The check stops a duplicate that is being destroyed from clearing the live manager's
            // reference.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Called once the primary rig exists. Seat 0 keeps the primary rig; every further seat is a
        /// copy of it with its own input. count is clamped to 1..4.
        /// </summary>
        public void Setup(PlayerController primary, int count)
        {
            if (primary == null)
            {
                Debug.LogError("[Splitscreen] No primary player to build from.");
                return;
            }
            // For example, a count of 0 becomes 1 and a count of 7 becomes 4.
            localPlayerCount = Mathf.Clamp(count, 1, 4);
            // Clearing only forgets earlier entries; destroying earlier copies is left to
            // Teardown.
            _players.Clear();

            primary.ownsCursor = true;
            // The input must be assigned before BindWeapon, which copies controller.input into
            // every weapon on the rig.
            primary.input = AttachInput(primary.gameObject, BindingFor(0), "P1 Input");
            BindWeapon(primary);
            AssignSeat(primary, 0);
            _players.Add(primary);

            // Seats start at 1 because seat 0 is the primary; a copy that comes back null is
            // simply left out of the list.
            for (int i = 1; i < localPlayerCount; i++)
            {
                var clone = ClonePlayer(primary, i);
                if (clone != null) _players.Add(clone);
            }

            // These steps run only after the list is complete, since the viewport split depends on
            // the final player count.
            ApplyViewports();
            BuildPerPlayerVignettes();
            BuildAvatars();
            SeatFormation();
        }

        // Seat positions go through the shared static so every player lines up along the rail.
        void SeatFormation()
        {
            for (int i = 0; i < _players.Count; i++)
                PlayerFormation.Seat(_players[i], i, _players.Count, spawnSpacing);
        }

        void BuildAvatars()
        {
            for (int i = 0; i < _players.Count; i++)
                PlayerAvatarRig.Attach(_players[i], i);
        }

        void BuildPerPlayerVignettes()
        {
            for (int i = 0; i < _players.Count; i++)
            {
                var controller = _players[i];
                if (controller == null) continue;
                Camera cam = CameraOf(controller);
                // Seat 0 reuses the shared primary vignette, which is created first if needed;
                // every other seat gets a new one.
                if (i == 0)
                {
                    UI.ThreatVignetteUI.Ensure();
                    UI.ThreatVignetteUI.Primary.Bind(controller.transform, cam);
                }
                else
                {
                    UI.ThreatVignetteUI.CreateFor(controller.transform, cam);
                }
            }
        }

        static void AssignSeat(PlayerController controller, int index)
        {
            if (controller == null) return;
            var health = controller.GetComponentInChildren<PlayerHealth>(true);
            // If no PlayerHealth sits on the rig or its children, the search continues up the
            // parents.
            if (health == null) health = controller.GetComponentInParent<PlayerHealth>();
            if (health != null) health.AssignSeat(index);
        }

        InputBinding BindingFor(int index)
        {
            // With the default four-entry array, seat 2 gets Joystick2; with a two-entry array,
            // seats 2 and 3 would both fall back to the keyboard.
            return (bindings != null && index < bindings.Length)
                ? bindings[index]
                : InputBinding.KeyboardLeft;
        }

        // ---- Cloning ---------------------------------------------------------------------------

        PlayerController ClonePlayer(PlayerController primary, int index)
        {
            // The copy shares the primary's parent, position and rotation, so it starts exactly
            // where the primary stands.
            var root = Object.Instantiate(primary.gameObject, primary.transform.position,
                primary.transform.rotation, primary.transform.parent);
            root.name = "Player " + (index + 1);

            var controller = root.GetComponent<PlayerController>();
            if (controller == null)
            {
                Debug.LogError("[Splitscreen] Cloned rig has no PlayerController.");
                SafeDestroy(root);
                return null;
            }

            // The copied input services are replaced by a fresh one bound to this seat.
            foreach (var input in root.GetComponentsInChildren<InputService>(true))
                SafeDestroy(input.gameObject);

            // Only the primary keeps ownsCursor set.
            controller.ownsCursor = false;
            controller.input = AttachInput(root, BindingFor(index), "P" + (index + 1) + " Input");
            BindWeapon(controller);
            AssignSeat(controller, index);

            var cam = controller.playerCamera != null
                ? controller.playerCamera
                : root.GetComponentInChildren<Camera>(true);
            // Untagging keeps Camera.main resolving to the primary's camera instead of a copy's.
            if (cam != null) cam.tag = "Untagged";

            // Audio is heard only through the primary rig's listener, since the copies' listeners
            // are switched off.
            foreach (var listener in root.GetComponentsInChildren<AudioListener>(true))
                listener.enabled = false;

            // Overlay canvases draw across the whole screen whatever the camera, so a copy's HUD
            // would otherwise sit on top of every viewport.
            foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    SafeDestroy(canvas.gameObject);

            return controller;
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode, so edit-mode calls use DestroyImmediate.
        /// </summary>
        static void SafeDestroy(Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) Destroy(target);
            else DestroyImmediate(target);
        }

        static InputService AttachInput(GameObject host, InputBinding binding, string objectName)
        {
            var child = new GameObject(objectName);
            // With the child inactive, the component's Awake and OnEnable wait until
            // SetActive(true), after the binding is set; scheme and look settings are assigned
            // after activation.
            child.SetActive(false);
            child.transform.SetParent(host.transform, false);
            var service = child.AddComponent<InputService>();
            service.binding = binding;
            child.SetActive(true);
            service.scheme = ControlScheme.Auto;
            // Look sensitivity and Y inversion come from the saved settings and are the same for
            // every seat.
            var save = SaveSystem.Data;
            service.mouseSensitivity = save.lookSensitivity;
            service.invertY = save.invertY;
            return service;
        }

        static void BindWeapon(PlayerController controller)
        {
            if (controller == null) return;
            // Inactive weapons are included, so a weapon switched on later still reads this seat's
            // input.
            foreach (var weapon in controller.GetComponentsInChildren<WeaponController>(true))
                weapon.input = controller.input;
        }

        // ---- Viewports -------------------------------------------------------------------------

        void ApplyViewports()
        {
            int count = _players.Count;
            for (int i = 0; i < count; i++)
            {
                Camera cam = CameraOf(_players[i]);
                if (cam == null) continue;
                cam.rect = ViewportFor(i, count);
            }
        }

        Rect ViewportFor(int index, int count)
        {
            // Rects are normalised from the bottom-left, so with a horizontal split seat 0 takes
            // the top half at y 0.5; with a vertical split seat 0 takes the left half.
            if (count <= 1) return new Rect(0f, 0f, 1f, 1f);
            if (count == 2)
            {
                if (twoPlayerLayout == SplitLayout.Horizontal)
                    return index == 0 ? new Rect(0f, 0.5f, 1f, 0.5f) : new Rect(0f, 0f, 1f, 0.5f);
                return index == 0 ? new Rect(0f, 0f, 0.5f, 1f) : new Rect(0.5f, 0f, 0.5f, 1f);
            }
            // With three players the bottom-right quadrant stays empty, and any index from 3 up
            // maps to it.
            switch (index)
            {
                case 0: return new Rect(0f, 0.5f, 0.5f, 0.5f); // top-left
                case 1: return new Rect(0.5f, 0.5f, 0.5f, 0.5f); // top-right
                case 2: return new Rect(0f, 0f, 0.5f, 0.5f); // bottom-left
                default: return new Rect(0.5f, 0f, 0.5f, 0.5f); // bottom-right
            }
        }

        static Camera CameraOf(PlayerController controller)
        {
            if (controller == null) return null;
            // An assigned playerCamera wins; otherwise the first child Camera is used, inactive
            // ones included.
            if (controller.playerCamera != null) return controller.playerCamera;
            return controller.GetComponentInChildren<Camera>(true);
        }

        /// <summary>Tear-down helper for returning to the title screen: drops the clones and restores
        /// the primary to a full screen so the next session starts from defaults.</summary>
        public void Teardown()
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited, and stopping
            // at 1 keeps the primary.
            for (int i = _players.Count - 1; i >= 1; i--)
            {
                if (_players[i] != null) Destroy(_players[i].gameObject);
                _players.RemoveAt(i);
            }
            // The primary rig stays in place; only its viewport is reset.
            if (_players.Count == 1)
            {
                var cam = CameraOf(_players[0]);
                if (cam != null) cam.rect = new Rect(0f, 0f, 1f, 1f);
            }
        }
    }
}
