using UnityEngine;
using VRShooter.Net;
using VRShooter.UI;

namespace VRShooter.Player
{
    /// <summary>
    /// Gives a player body the shared animated avatar, loaded from Resources at
    /// runtime. The placeholder primitive body is hidden once the avatar is attached.
    /// </summary>
    public static class PlayerAvatarRig
    {
        /// <summary>First body layer; players use layers 20-23.</summary>
        public const int FirstBodyLayer = 20;

        /// <summary>
        /// Calling this again on a player that already has an avatar only reapplies the layer, so
        /// no duplicate avatar is created.
        /// </summary>
        public static GameObject Attach(PlayerController player, int bodyIndex)
        {
            if (player == null)
            {
                return null;
            }

            var existing = player.GetComponentInChildren<PlayerAvatarAnimator>(true);
            if (existing != null)
            {
                ApplyLayer(player, existing.gameObject, bodyIndex);
                return existing.gameObject;
            }

            var prefab = Resources.Load<GameObject>("AstroDude/PlayerAvatar");
            if (prefab == null)
            {
                Debug.LogWarning("[PlayerAvatarRig] Resources/AstroDude/PlayerAvatar"
                    + " is missing; players will be invisible to each other and in the kill cam.");
                return null;
            }

            // The placeholder body is hidden only after the prefab loads, so a missing prefab
            // leaves it visible.
            PlayerController.HidePlaceholderBody(player);

            var instance = Object.Instantiate(prefab, player.transform, false);
            instance.name = "Avatar (P" + (bodyIndex + 1) + ")";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;

            var animator = instance.GetComponent<PlayerAvatarAnimator>();
            if (animator != null)
            {
                animator.controller = player;
            }

            ApplyLayer(player, instance, bodyIndex);
            return instance;
        }

        /// <summary>
        /// Each player's body gets its own layer (20-23), and that player's camera
        /// stops rendering it, so a player never sees their own avatar.
        /// </summary>
        private static void ApplyLayer(PlayerController player, GameObject body, int bodyIndex)
        {
            if (body == null)
            {
                return;
            }

            // Body indices outside 0 to 3 are clamped, so players 5 and up share layer 23 with
            // player 4.
            int layer = FirstBodyLayer + Mathf.Clamp(bodyIndex, 0, 3);
            if (body.layer == layer)
            {
                return;
            }

            // The camera is found again on each call. Without one, the avatar still gets its layer
            // but is not hidden from its owner.
            var camera = player.playerCamera != null
                ? player.playerCamera
                : player.GetComponentInChildren<Camera>(true);

            // Give the camera back the body layer the avatar is leaving.
            if (camera != null && body.layer >= FirstBodyLayer
                && body.layer <= FirstBodyLayer + 3)
            {
                // The previous body layer is only given back if it was one of the four player
                // layers, so unrelated layers in the mask are never touched.
                camera.cullingMask |= 1 << body.layer;
            }

            SetLayerRecursive(body, layer);

            if (camera != null)
            {
                camera.cullingMask &= ~(1 << layer);
            }
        }

        /// <summary>
        /// Recursively assigns <paramref name="layer"/> to the object and all its children.
        /// </summary>
        public static void SetLayerRecursive(GameObject go, int layer)
        {
            if (go == null)
            {
                return;
            }

            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }
    }
}
