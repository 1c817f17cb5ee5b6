/*
 * Feeds an Animator each frame with planar speed, local move direction, crouch, grounded state and
 * jump phase. These values come from a PlayerController when one is assigned; otherwise they are
 * estimated from how the transform moved since the previous Update. Awake fills in any missing
 * references and picks a random starting idle variant and first swap time. Update writes the
 * parameters and then calls UpdateIdleVariation, which changes the idle clip only after the player
 * has rested long enough.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;
using VRShooter.UI;

namespace VRShooter.Player
{
    /// <summary>
    /// Drives the avatar body's Animator from the player's movement.
    ///
    /// Remote players have no controller, so their motion is inferred from how
    /// far the avatar travelled since the last frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerAvatarAnimator : MonoBehaviour
    {
        [Header("Rig")]
        [Tooltip("Left empty, the first Animator in the children is used.")]
        public Animator animator;

        [Tooltip("The controller driving this body. Empty on a remote player, whose motion is inferred from its transform instead.")]
        public PlayerController controller;

        /// <summary>
        /// Used as an exclusive upper bound for Random.Range, so the variants are 0 to 3.
        /// </summary>
        public const int IdleVariantCount = 4;

        [Header("Idle Variation")]
        [Tooltip("Seconds of standing still before the idle may change to another one.")]
        public float idleSwapInterval = 9f;

        [Tooltip("Random spread on the swap interval so several players never change together.")]
        public float idleSwapJitter = 4f;

        [Header("Smoothing")]
        [Tooltip("How quickly the locomotion blend follows the real speed.")]
        public float speedDamping = 0.12f;

        /// <summary>
        /// Hashed once for the whole class. These names must match the parameters in the Animator
        /// controller.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int MoveXId = Animator.StringToHash("MoveX");
        private static readonly int MoveYId = Animator.StringToHash("MoveY");
        private static readonly int CrouchId = Animator.StringToHash("Crouch");
        private static readonly int GroundedId = Animator.StringToHash("Grounded");
        private static readonly int JumpPhaseId = Animator.StringToHash("JumpPhase");
        private static readonly int LandId = Animator.StringToHash("Land");
        private static readonly int IdleVariantId = Animator.StringToHash("IdleVariant");

        /// <summary>
        /// The Time.time from which an idle swap is allowed.
        /// </summary>
        private float _nextIdleSwap;
        private int _idleVariant;
        private Vector3 _lastPosition;
        private float _inferredSpeed;
        /// <summary>
        /// Lets the first inferred frame seed _lastPosition, so its delta is zero rather than the
        /// distance from the origin.
        /// </summary>
        private bool _hasLastPosition;

        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>(true);
            }

            if (controller == null)
            {
                controller = GetComponentInParent<PlayerController>();
            }

            _idleVariant = Random.Range(0, IdleVariantCount);
            // The first swap falls somewhere between 0 seconds and a full interval after spawning,
            // so players created together start out of step.
            _nextIdleSwap = Time.time + Random.Range(0f, idleSwapInterval);
            if (animator != null)
            {
                animator.SetFloat(IdleVariantId, _idleVariant);
            }
        }

        private void Update()
        {
            // Returns early when there is no Animator or no controller asset, so there is nothing
            // to drive.
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return;
            }

            float speed;
            Vector2 local;
            bool grounded;
            float crouch;
            JumpPhase jumpPhase;
            if (controller != null)
            {
                speed = controller.PlanarSpeed;
                local = controller.LocalMoveDirection;
                grounded = !controller.IsAirborne;
                crouch = controller.CrouchAmount;
                jumpPhase = controller.CurrentJumpPhase;
                // The Land trigger is fired only on the controller path. Inferred motion never
                // sets it.
                if (controller.ConsumeLanded())
                {
                    animator.SetTrigger(LandId);
                }
            }
            else
            {
                InferFromTransform(out speed, out local, out grounded);
                crouch = 0f;
                // Without a controller, crouch is always 0 and the jump phase can only be Grounded
                // or Falling.
                jumpPhase = grounded ? JumpPhase.Grounded : JumpPhase.Falling;
            }

            // Speed and direction are damped over speedDamping seconds. Crouch, grounded and jump
            // phase are set directly.
            animator.SetFloat(SpeedId, speed, speedDamping, Time.deltaTime);
            animator.SetFloat(MoveXId, local.x, speedDamping, Time.deltaTime);
            animator.SetFloat(MoveYId, local.y, speedDamping, Time.deltaTime);
            animator.SetFloat(CrouchId, crouch);
            animator.SetBool(GroundedId, grounded);
            animator.SetInteger(JumpPhaseId, (int)jumpPhase);
            UpdateIdleVariation(speed, grounded);
        }

        /// <summary>
        /// Swaps between the four standing clips while the player is at rest, so the
        /// idle does not read as a single looping pose. A swap always picks a
        /// different variant and only happens while standing still.
        /// </summary>
        private void UpdateIdleVariation(float speed, bool grounded)
        {
            // Moving faster than 0.15 or being airborne pushes the swap a full interval ahead, so
            // a swap needs that long a stretch of continuous rest.
            if (speed > 0.15f || !grounded)
            {
                _nextIdleSwap = Time.time + idleSwapInterval;
                return;
            }

            if (Time.time < _nextIdleSwap)
            {
                return;
            }

            // With the defaults of 9 and 4, the next swap comes 5 to 13 seconds later.
            _nextIdleSwap = Time.time + idleSwapInterval
                + Random.Range(-idleSwapJitter, idleSwapJitter);
            // Draws from 0 to 2 and shifts any value at or above the current variant up by one.
            // For example, with a current variant of 1, a draw of 0 stays 0, 1 becomes 2 and 2
            // becomes 3, so the result always differs from the current variant.
            int next = Random.Range(0, IdleVariantCount - 1);
            if (next >= _idleVariant)
            {
                next++;
            }

            _idleVariant = next;
            animator.SetFloat(IdleVariantId, _idleVariant);
        }

        private void InferFromTransform(out float speed, out Vector2 local, out bool grounded)
        {
            Vector3 position = transform.position;
            if (!_hasLastPosition)
            {
                _lastPosition = position;
                _hasLastPosition = true;
            }

            Vector3 delta = position - _lastPosition;
            _lastPosition = position;

            Vector3 planar = new Vector3(delta.x, 0f, delta.z);
            // Floors dt so a zero deltaTime cannot divide by zero.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            float rawSpeed = planar.magnitude / dt;
            // Exponential smoothing that does not depend on frame rate. At 60 fps (dt about
            // 0.0167) each frame moves about 12.5% of the way toward the raw speed.
            _inferredSpeed = Mathf.Lerp(_inferredSpeed, rawSpeed, 1f - Mathf.Exp(-8f * dt));

            speed = _inferredSpeed;

            // The normalized zero vector is zero, so a stationary avatar reports a zero direction.
            Vector3 direction = transform.InverseTransformDirection(planar.normalized);
            // Scales the direction by speed over 6, clamped to 1. A speed of 3 units per second
            // gives half length.
            local = new Vector2(direction.x, direction.z) * Mathf.Clamp01(_inferredSpeed / 6f);

            // Counts as grounded while vertical speed stays under 0.6. Rising 0.02 in 0.0167
            // seconds is about 1.2, which reads as airborne.
            grounded = Mathf.Abs(delta.y / dt) < 0.6f;
        }
    }
}
