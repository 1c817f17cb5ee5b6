/*
 * Builds a touch overlay on top of InputService: the root is shown only while the service reports
 * the touch scheme, buttons forward presses and holds to the service's UI_ methods, and the
 * virtual stick is drawn from the stick origin and current point the service tracks. Start caches
 * the service and canvas rect, wires fire and crouch as press-and-release triggers, and wires jump
 * and pause as clicks. Update looks the service up again while it is null, re-checks visibility,
 * then moves the stick visuals. Stick points arrive in screen pixels and are converted into the
 * canvas rect's local space before use.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.InputSystem;

namespace VRShooter.UI
{
    /// <summary>
    /// On-screen controls for Android: left virtual stick (shows itself wherever the thumb lands),
    /// FIRE (right side). Both feed the InputService. Hidden
    /// entirely when the game is not running the touch scheme.
    /// </summary>
    public class TouchControlsUI : MonoBehaviour
    {
        [Header("Roots")]
        public GameObject root;

        [Header("Virtual Stick Visual")]
        public RectTransform stickBase;
        public RectTransform stickKnob;
        public CanvasGroup stickGroup;
        /// <summary>
        /// Furthest the knob may sit from the base centre, in canvas local units; larger finger
        /// offsets are clamped to this length.
        /// </summary>
        public float knobRange = 70f;
        /// <summary>
        /// Alpha units per second that the stick group moves toward 1 (active) or 0.25 (idle); at
        /// 8, going from 0.25 to 1 takes about 0.09 s.
        /// </summary>
        public float fadeSpeed = 8f;

        [Header("Buttons")]
        public Button fireButton;
        public Button jumpButton;
        [Tooltip("Hold to duck under high shots. Cloned from the jump button if left empty.")]
        public Button crouchButton;
        public Button pauseButton;

        [Header("Canvas")]
        public Canvas canvas;

        private InputService _input;
        private RectTransform _canvasRect;

        private void Start()
        {
            _input = InputService.Instance;

            // Without a canvas, _canvasRect stays null and ScreenToCanvas always fails, so touches
            // never move the base or knob; the knob still eases home when idle.
            if (canvas == null)
            {
                canvas = GetComponentInParent<Canvas>();
            }

            if (canvas != null)
            {
                _canvasRect = canvas.transform as RectTransform;
            }

            if (root != null)
            {
                // Starts hidden when no InputService exists yet; Update shows the root later once
                // a service appears and reports the touch scheme.
                root.SetActive(_input != null && _input.IsTouchScheme);
            }

            WireFireButton();

            if (jumpButton != null)
            {
                jumpButton.onClick.AddListener(OnJumpPressed);
            }

            if (pauseButton != null)
            {
                pauseButton.onClick.AddListener(OnPausePressed);
            }

            EnsureCrouchButton();
        }

        private void EnsureCrouchButton()
        {
            if (crouchButton == null && jumpButton != null)
            {
                // The clone goes under the jump button's parent and is shifted left by the jump
                // width plus 24 units; a jump button 160 wide puts it 184 units to the left.
                GameObject clone = Instantiate(jumpButton.gameObject, jumpButton.transform.parent);
                clone.name = "Crouch Button";
                crouchButton = clone.GetComponent<Button>();
                RectTransform cloneRect = clone.transform as RectTransform;
                RectTransform jumpRect = jumpButton.transform as RectTransform;
                if (cloneRect != null && jumpRect != null)
                {
                    cloneRect.anchoredPosition = jumpRect.anchoredPosition
                                                 + new Vector2(-(jumpRect.sizeDelta.x + 24f), 0f);
                }

                // Passing true also relabels Text children that are inactive.
                foreach (Text label in clone.GetComponentsInChildren<Text>(true))
                {
                    label.text = "DUCK";
                }
            }

            // Reached with a null button only when neither a crouch nor a jump button was
            // assigned, so no crouch input is wired.
            if (crouchButton == null)
            {
                return;
            }

            // HOLD, not a tap-toggle: the player ducks for the shot that is actually aimed at
            // their head and comes back up afterwards.
            crouchButton.onClick.RemoveAllListeners();
            // Crouch is driven by pointer down and up through an EventTrigger instead of a click,
            // so it stays held for as long as the finger is down.
            EventTrigger trigger = crouchButton.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = crouchButton.gameObject.AddComponent<EventTrigger>();
            }

            // Clearing removes any entries already on the trigger, including ones copied from the
            // jump button, so only the three entries below fire.
            trigger.triggers.Clear();

            EventTrigger.Entry press = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            press.callback.AddListener(d => { if (_input != null) _input.UI_CrouchDown(); });
            trigger.triggers.Add(press);
            EventTrigger.Entry lift = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            lift.callback.AddListener(d => { if (_input != null) _input.UI_CrouchUp(); });
            trigger.triggers.Add(lift);
            // Exit also releases, so sliding the finger off the button ends the crouch before the
            // finger lifts.
            EventTrigger.Entry exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(d => { if (_input != null) _input.UI_CrouchUp(); });
            trigger.triggers.Add(exit);
        }

        private void WireFireButton()
        {
            if (fireButton == null)
            {
                return;
            }

            EventTrigger trigger = fireButton.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = fireButton.gameObject.AddComponent<EventTrigger>();
            }

            // Same press-and-hold scheme as crouch: fire is held from pointer down until the
            // finger lifts or leaves the button.
            trigger.triggers.Clear();

            EventTrigger.Entry down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
            down.callback.AddListener(d => { if (_input != null) _input.UI_FireDown(); });
            trigger.triggers.Add(down);

            EventTrigger.Entry up = new EventTrigger.Entry { eventID = EventTriggerType.PointerUp };
            up.callback.AddListener(d => { if (_input != null) _input.UI_FireUp(); });
            trigger.triggers.Add(up);

            EventTrigger.Entry exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(d => { if (_input != null) _input.UI_FireUp(); });
            trigger.triggers.Add(exit);
        }

        private void OnPausePressed()
        {
            if (_input != null)
            {
                _input.UI_Pause();
            }
        }

        private void OnJumpPressed()
        {
            if (_input != null)
            {
                _input.UI_Jump();
            }
        }

        private void Update()
        {
            if (_input == null)
            {
                _input = InputService.Instance;
            }

            if (_input == null)
            {
                return;
            }

            bool show = _input.IsTouchScheme;
            // Compares first so SetActive is called only when visibility actually changes, not
            // every frame.
            if (root != null && root.activeSelf != show)
            {
                root.SetActive(show);
            }

            if (!show)
            {
                return;
            }

            UpdateStickVisual();
        }

        private void UpdateStickVisual()
        {
            if (stickBase == null || stickKnob == null)
            {
                return;
            }

            if (stickGroup != null)
            {
                // The idle value of 0.25 keeps the stick faintly visible between touches.
                float targetAlpha = _input.StickActive ? 1f : 0.25f;
                stickGroup.alpha = Mathf.MoveTowards(
                    stickGroup.alpha, targetAlpha, fadeSpeed * Time.unscaledDeltaTime);
            }

            if (!_input.StickActive)
            {
                // Eases the knob back with factor 1 - exp(-12·dt), so the speed does not depend on
                // frame rate; at 60 fps about 18% of the remaining distance is covered each frame.
                stickKnob.anchoredPosition = Vector2.Lerp(
                    stickKnob.anchoredPosition, Vector2.zero,
                    1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
                return;
            }

            // Anchor wherever the finger first landed.
            if (ScreenToCanvas(_input.StickOrigin, out Vector2 originLocal))
            {
                stickBase.anchoredPosition = originLocal;
            }

            // Clamped knob offset reads the current gesture, independent of the clamped move vector.
            if (ScreenToCanvas(_input.StickCurrent, out Vector2 currentLocal))
            {
                // Measured from the base position set just above; a finger 100 units from the base
                // moves the knob only 70 with the default range.
                Vector2 offset = currentLocal - stickBase.anchoredPosition;
                offset = Vector2.ClampMagnitude(offset, knobRange);
                // The knob is the base's child (idle eases it back to zero, the base's centre), so
                // the offset alone places it.
                stickKnob.anchoredPosition = offset;
            }
        }

        private bool ScreenToCanvas(Vector2 screenPoint, out Vector2 local)
        {
            local = Vector2.zero;
            if (_canvasRect == null)
            {
                return false;
            }

            Camera cam = null;
            // A screen-space overlay canvas needs a null camera for the conversion; other render
            // modes use the canvas's world camera.
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                cam = canvas.worldCamera;
            }

            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvasRect, screenPoint, cam, out local);
        }
    }
}
