using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using VRShooter.Player;

namespace VRShooter.Net
{
    /// <summary>
    /// The visible, damageable presence of a player on the network. It follows
    /// the owner's rig pose while that rig is on its feet, and vanishes while
    /// the rig is downed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Ownership.</b> The owner derives the pose for its own entity from
    /// the live rig and writes it, together with the live and downed flags.
    /// The owner's own copy of the body stays hidden and without colliders;
    /// only remote copies are shown.
    /// </para>
    /// <para>
    /// <b>Downed.</b> The proxy hides the moment <see cref="PlayerHealth"/>
    /// reports the rig as downed and shows again once it recovers. Both edges
    /// are observed by polling rather than by event, so a missed hook loses
    /// nothing.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        // The server records who owns what slot so colour stays stable without
        // drifting as players come and go.
        private readonly NetworkVariable<int> _slot = new NetworkVariable<int>(
            0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // Owner-written: cleared while the owner has no rig, so observers hide
        // the avatar and its colliders.
        private readonly NetworkVariable<bool> _live = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        // Owner-written and mirrored separately from _live. Live answers "does
        // this runner have a rig"; downed answers "is this runner's body down".
        private readonly NetworkVariable<bool> _downed = new NetworkVariable<bool>(
            false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        // Owner-written: a player's name is theirs. Fixed bytes, because a
        // NetworkVariable wants a bounded value.
        private readonly NetworkVariable<FixedString32Bytes> _displayName = new NetworkVariable<FixedString32Bytes>(
            default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        // High-contrast body colours, one per slot.
        private static readonly Color[] SlotColours =
        {
            new Color(0.28f, 0.78f, 1f),
            new Color(1f, 0.62f, 0.16f),
            new Color(0.45f, 1f, 0.38f),
            new Color(1f, 0.38f, 0.82f)
        };

        /// <summary>If unset, the first renderer found on the body is used.</summary>
        [Tooltip("Renderer tinted to tell players apart. Left empty, the first one found is used.")]
        public Renderer bodyRenderer;

        private Transform _localRig;
        private PlayerHealth _rigHealth;
        private float _nextRigSearch;
        private const float RigSearchInterval = 0.25f;

        /// <summary>
        /// The owner's own entity. Non-null only on the client that owns it.
        /// </summary>
        public static NetworkPlayer Local { get; private set; }

        /// <summary>Slot index written by the server, <c>0..3</c> — picks the runner's colour and body layer.</summary>
        public int Slot => _slot.Value;

        /// <summary>
        /// The name to present: the player's chosen name, or the fallback
        /// before one has arrived.
        /// </summary>
        public string DisplayName => PlayerIdentity.Display(_displayName.Value.ToString());

        /// <summary>The slot's identity colour — the same colour the avatar is painted with.</summary>
        public Color SlotColour => SlotColours[Mathf.Abs(_slot.Value) % SlotColours.Length];

        private Renderer[] _renderers;
        private Collider[] _colliders;
        private PlayerHealth _proxyHealth;
        private PlayerAvatarAnimator _avatarAnimator;
        private NameBadge _badge;

        public override void OnNetworkSpawn()
        {
            // Inactive children are included so that later show and hide calls reach them too.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _colliders = GetComponentsInChildren<Collider>(true);
            _proxyHealth = GetComponent<PlayerHealth>();
            // The avatar animator sits on a child, not the root.
            _avatarAnimator = GetComponentInChildren<PlayerAvatarAnimator>(true);

            if (IsServer)
            {
                // The slot is assigned before any handler is hooked up, so this write raises no
                // callback on the server.
                _slot.Value = ClaimFreeSlot();
            }

            // Subscribe first, then paint, so a late join cannot leave the two
            // out of step with each other.
            _slot.OnValueChanged += HandleSlotChanged;
            _displayName.OnValueChanged += HandleNameChanged;
            _live.OnValueChanged += HandleLiveChanged;
            _downed.OnValueChanged += HandleDownedChanged;
            // Paints with whatever slot is present now. If the server's value lands after spawn on
            // a client, HandleSlotChanged repaints and re-layers.
            ApplyColour(_slot.Value);
            ApplyBodyLayer(_slot.Value);

            if (IsOwner)
            {
                ConfigureAsOwner();
            }
            else
            {
                ConfigureAsRemote();
            }

            NetworkGameState gameState = NetworkGameState.Instance;
            if (IsServer && gameState != null)
            {
                // The server opens the owner's row at spawn with whatever name is held now;
                // SubmitNameServerRpc brings the owner's chosen name.
                gameState.EnsureRow(OwnerClientId, _displayName.Value.ToString());
            }
        }

        public override void OnNetworkDespawn()
        {
            _slot.OnValueChanged -= HandleSlotChanged;
            _displayName.OnValueChanged -= HandleNameChanged;
            // Cleared only if it still points here, so a newer local entity is not wiped by this
            // one's despawn.
            if (Local == this)
            {
                Local = null;
            }
            _live.OnValueChanged -= HandleLiveChanged;
            _downed.OnValueChanged -= HandleDownedChanged;
        }

        // ------------------------------------------------------------------
        // Ownership roles
        // ------------------------------------------------------------------

        private void ConfigureAsOwner()
        {
            Local = this;

            // Send what the player chose; the fallback keeps nobody nameless
            // mid-handshake.
            _displayName.Value = new FixedString32Bytes(PlayerIdentity.Display(PlayerIdentity.Name));
            // The variable reaches every peer, while the RPC lets the server record the name
            // against the sending client.
            SubmitNameServerRpc(_displayName.Value);

            // The owner plays with its own rig, so its copy of this body is
            // hidden, takes no hits and is not animated.
            SetVisible(false);
            SetCollidersEnabled(false);
            // The hidden owner copy must not take damage; the rig's own health is the one that
            // counts.
            if (_proxyHealth != null) { _proxyHealth.enabled = false; }
            if (_avatarAnimator != null) { _avatarAnimator.enabled = false; }

            TryAdoptLocalRig();
        }

        private void ConfigureAsRemote()
        {
            // A remote proxy must neither listen nor render for this client.
            foreach (AudioListener listener in GetComponentsInChildren<AudioListener>(true))
            {
                // A remote body must not add a second listener or camera on this client.
                listener.enabled = false;
            }
            foreach (Camera view in GetComponentsInChildren<Camera>(true))
            {
                view.enabled = false;
            }

            if (_proxyHealth != null)
            {
                _proxyHealth.BecomeNetworkProxy();
            }

            _badge = NameBadge.Attach(transform, DisplayName, SlotColour);
            if (_badge != null)
            {
                // The badge shares the entity's layer so it is culled and rendered with the body.
                _badge.gameObject.layer = gameObject.layer;
            }

            // Values synced before spawn raise no OnValueChanged, so the current flags are applied
            // once here; later edges arrive through the handlers.
            ApplyLiveState(_live.Value);
            ApplyDownedState(_downed.Value);
        }

        // ------------------------------------------------------------------
        // Names
        // ------------------------------------------------------------------

        private void HandleNameChanged(FixedString32Bytes previous, FixedString32Bytes current)
        {
            if (_badge != null)
            {
                _badge.SetLabel(DisplayName, SlotColour);
            }
        }

        [ServerRpc]
        private void SubmitNameServerRpc(FixedString32Bytes name, ServerRpcParams rpc = default)
        {
            // The server records the sender's name in the game state's table.
            NetworkGameState gameState = NetworkGameState.Instance;
            if (gameState != null)
            {
                // The name is recorded against the sender id that Netcode reports, not an id
                // supplied in the message.
                gameState.EnsureRow(rpc.Receive.SenderClientId, name.ToString());
            }
        }

        /// <summary>
        /// Finds the local rig with a scene search and takes its
        /// <see cref="PlayerHealth"/>, then snaps this entity to the rig's pose.
        /// </summary>
        private bool TryAdoptLocalRig()
        {
            PlayerController rig = FindObjectOfType<PlayerController>();
            if (rig == null)
            {
                return false;
            }

            // Takes the first PlayerController the scene search returns.
            _localRig = rig.transform;
            // Health is looked for below the rig first, then above it.
            _rigHealth = rig.GetComponentInChildren<PlayerHealth>(true);
            if (_rigHealth == null)
            {
                _rigHealth = rig.GetComponentInParent<PlayerHealth>();
            }

            // Snapping at adoption keeps the entity from sliding in from where it spawned.
            transform.SetPositionAndRotation(_localRig.position, _localRig.rotation);
            return true;
        }

        // ------------------------------------------------------------------
        // Pose
        //
        // LateUpdate, not Update: it runs after every Update, so the rig's
        // transform has already been written for this frame.
        // ------------------------------------------------------------------

        private void LateUpdate()
        {
            // Only the owner writes pose and flags; every other peer only reads them.
            if (!IsSpawned || !IsOwner)
            {
                return;
            }

            if (_localRig == null)
            {
                // Nothing to derive a pose from until the rig exists. Retry on
                // a slow clock rather than a FindObjectOfType every frame.
                if (Time.unscaledTime < _nextRigSearch)
                {
                    return;
                }
                _nextRigSearch = Time.unscaledTime + RigSearchInterval;

                if (!TryAdoptLocalRig())
                {
                    // Written only on change, so each failed retry does not rewrite the flag.
                    if (_live.Value)
                    {
                        _live.Value = false;
                    }
                    return;
                }
            }

            transform.SetPositionAndRotation(_localRig.position, _localRig.rotation);

            if (!_live.Value)
            {
                _live.Value = true;
            }

            // A rig without PlayerHealth reads as never downed.
            bool downedNow = _rigHealth != null && _rigHealth.IsDowned;
            if (_downed.Value != downedNow)
            {
                _downed.Value = downedNow;
            }
        }

        // ------------------------------------------------------------------
        // Visibility
        // ------------------------------------------------------------------

        private void HandleLiveChanged(bool previous, bool current)
        {
            // The owner hides its own proxy unconditionally in ConfigureAsOwner,
            // so it ignores the variable rather than re-showing its own body.
            if (!IsOwner)
            {
                ApplyLiveState(current);
            }
        }

        private void ApplyLiveState(bool live)
        {
            // Honouring the downed flag here too keeps a live change from
            // re-showing a body the flag has already hidden.
            SetVisible(live && !_downed.Value);
            // Colliders and health follow the live flag alone.
            SetCollidersEnabled(live);

            // An absent entity takes no damage and answers no shot.
            if (_proxyHealth != null)
            {
                _proxyHealth.enabled = live;
            }
        }

        // ------------------------------------------------------------------
        // Downed
        // ------------------------------------------------------------------

        private void HandleDownedChanged(bool previous, bool current)
        {
            if (!IsOwner)
            {
                ApplyDownedState(current);
            }
        }

        private void ApplyDownedState(bool downed)
        {
            // The proxy's health mirrors the downed state.
            if (_proxyHealth != null)
            {
                _proxyHealth.SetProxyDowned(downed);
            }

            // Visibility rides the same flag.
            SetVisible(_live.Value && !downed);
        }

        // ------------------------------------------------------------------
        // Shooting and being shot
        // ------------------------------------------------------------------

        /// <summary>
        /// Client-side seam the shot bridge calls once per new local shot. The
        /// shot is sent to the server, which relays it to the other peers.
        ///
        /// Static and fire-and-forget: the caller holds the local rig, not the
        /// entity, so the local entity is found here.
        /// </summary>
        public static void ReportLocalShot(Vector3 origin, Vector3 direction, float speed, WeaponType weaponType)
        {
            NetworkPlayer local = Local;
            if (local == null || !local.IsSpawned)
            {
                return;
            }
            // A zero direction cannot be normalized. The limit on the squared length drops
            // anything shorter than 0.001.
            if (direction.sqrMagnitude < 1e-6f)
            {
                return;
            }

            // The enum travels as an int and is cast back on arrival.
            local.SubmitShotServerRpc(origin, direction.normalized, speed, (int)weaponType);
        }

        /// <summary>
        /// Server side of a reported shot: relays it to every client as an
        /// unreliable visual. Losing the flash costs nothing gameplay-wise;
        /// damage travels on its own reliable path.
        /// </summary>
        [ServerRpc]
        private void SubmitShotServerRpc(Vector3 origin, Vector3 direction, float speed, int weaponType)
        {
            // Relay it to everyone else's copy of this player's entity; the
            // owner skips it on arrival, since its own flash already played.
            //
            // No shot budget and no cadence or ballistic test here: the owner's
            // own loop already paced the shots.
            PlayShotClientRpc(origin, direction, speed, weaponType);
        }

        /// <summary>
        /// Unreliable because this carries only the visual; a lost packet just skips one remote
        /// flash.
        /// </summary>
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        private void PlayShotClientRpc(Vector3 origin, Vector3 direction, float speed, int weaponType)
        {
            // The owner's projectile was already played locally;
            // this relayed copy is for the other observers only.
            if (IsOwner)
            {
                return;
            }

            // The weapon type is cast back from the int it was sent as.
            WeaponType type = (WeaponType)weaponType;
            RemoteShotVFX.Spawn(
                origin,
                direction,
                speed,
                type,
                WeaponModelLayout.SignatureColor(type));
        }

        /// <summary>
        /// Sent only to the owning client, from the server. Delivery is
        /// targeted rather than broadcast, and the receiving side still checks
        /// that it owns this object.
        /// </summary>
        public void NotifyOwnerHit(string cause)
        {
            // Client RPCs can only be sent from the server, so callers on any
            // peer are gated here.
            if (!IsSpawned || !IsServer)
            {
                return;
            }

            // Sent to the owner only; other clients never receive this hit.
            ClientRpcParams targeted = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            };
            // A null cause is sent as "HIT".
            ApplyHitClientRpc(new FixedString32Bytes(cause ?? "HIT"), targeted);
        }

        [ClientRpc]
        private void ApplyHitClientRpc(FixedString32Bytes cause, ClientRpcParams rpc = default)
        {
            // Targeting already limits delivery to the owner; this check also covers a call made
            // without the targeted params.
            if (!IsOwner)
            {
                return;
            }

            // The rig may have spawned after this object.
            if (_rigHealth == null)
            {
                // Adoption is retried here so a hit that lands after the rig spawns still reaches
                // it.
                TryAdoptLocalRig();
            }

            if (_rigHealth != null)
            {
                _rigHealth.TakeHit(null, cause.ToString());
            }
        }

        /// <summary>
        /// Sent to the owning client when a shot struck this entity. The height
        /// is the struck point's height above the rig's origin, which the client
        /// re-checks against its own current body span unless told to ignore it.
        /// </summary>
        public void NotifyOwnerShotHit(float heightAboveOrigin, bool ignoreSpan)
        {
            if (!IsSpawned || !IsServer)
            {
                return;
            }

            ClientRpcParams targeted = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            };
            ApplyShotHitClientRpc(heightAboveOrigin, ignoreSpan, targeted);
        }

        [ClientRpc]
        private void ApplyShotHitClientRpc(float heightAboveOrigin, bool ignoreSpan, ClientRpcParams rpc = default)
        {
            // Only the owner applies the hit to its own rig.
            if (!IsOwner)
            {
                return;
            }

            // Without a rig the height cannot be read, so the hit is dropped.
            if (_localRig == null && !TryAdoptLocalRig())
            {
                return;
            }

            if (_rigHealth == null)
            {
                return;
            }

            if (!ignoreSpan)
            {
                // A hit outside the body's current span does not count.
                PlayerController body = _localRig.GetComponent<PlayerController>();
                if (body == null)
                {
                    body = _localRig.GetComponentInChildren<PlayerController>(true);
                }
                if (body != null)
                {
                    body.GetBodySpan(out float floor, out float ceiling);
                    // The server sends a height relative to the rig's origin, so it is rebased on
                    // the rig's current y here. A rig at y = 2 struck 1.1 above origin gives 3.1,
                    // checked against this frame's span.
                    float struckHeight = _localRig.position.y + heightAboveOrigin;
                    // The 0.12 margin trims both ends of the span, so a body spanning 0 to 1.8
                    // counts only strikes from 0.12 to 1.68; a graze at the very feet or crown is
                    // dropped.
                    if (struckHeight < floor + 0.12f || struckHeight > ceiling - 0.12f)
                    {
                        return;
                    }
                }
            }

            _rigHealth.TakeHit(null, "ENEMY FIRE");
        }

        /// <summary>
        /// Sent to the owning client when the server granted a pickup to
        /// <b>this</b> entity; the owner applies it to its own rig.
        /// </summary>
        public void GrantPickup(int kind, int payload)
        {
            if (!IsSpawned || !IsServer)
            {
                return;
            }

            ClientRpcParams targeted = new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            };
            GrantPickupClientRpc(kind, payload, targeted);
        }

        [ClientRpc]
        private void GrantPickupClientRpc(int kind, int payload, ClientRpcParams rpc = default)
        {
            if (!IsOwner)
            {
                return;
            }
            // As with hits, the grant is dropped without a rig or its health.
            if (_localRig == null && !TryAdoptLocalRig())
            {
                return;
            }
            if (_rigHealth == null)
            {
                return;
            }
            PickupSync.ApplyTo(_rigHealth, (PickupKind)kind, payload);
        }

        // ------------------------------------------------------------------
        // Visibility helpers
        // ------------------------------------------------------------------

        private void SetVisible(bool visible)
        {
            if (_badge != null)
            {
                _badge.SetShown(visible);
            }
            // Before spawn the arrays are unset, so there is nothing to toggle.
            if (_renderers == null)
            {
                return;
            }

            foreach (Renderer hull in _renderers)
            {
                // Entries of destroyed children compare equal to null and are skipped.
                if (hull != null)
                {
                    hull.enabled = visible;
                }
            }
        }

        private void SetCollidersEnabled(bool enabled)
        {
            if (_colliders == null)
            {
                return;
            }

            foreach (Collider col in _colliders)
            {
                if (col != null)
                {
                    col.enabled = enabled;
                }
            }
        }

        // ------------------------------------------------------------------
        // Colour
        // ------------------------------------------------------------------

        private int ClaimFreeSlot()
        {
            bool[] taken = new bool[SlotColours.Length];

            foreach (NetworkPlayer other in FindObjectsOfType<NetworkPlayer>())
            {
                // Skips itself, since its own slot is being chosen, and entities not yet spawned,
                // whose slot may not be written yet.
                if (other == this || other == null || !other.IsSpawned)
                {
                    continue;
                }

                int slot = other._slot.Value;
                // Slots outside 0..3 mark nothing, so a stray value cannot index past the table.
                if (slot >= 0 && slot < taken.Length)
                {
                    taken[slot] = true;
                }
            }

            // Returns the lowest free index, so with slots 0 and 2 held the newcomer gets 1.
            for (int i = 0; i < taken.Length; i++)
            {
                if (!taken[i])
                {
                    return i;
                }
            }

            // Full table — wrap rather than leave a body undifferentiated.
            return 0;
        }

        /// <summary>Retints when the slot arrives if the client spawned the object first.</summary>
        private void HandleSlotChanged(int previous, int current)
        {
            ApplyColour(current);
            ApplyBodyLayer(current);
        }

        /// <summary>
        /// Puts this entity's whole hierarchy on its own <c>PlayerBody1..4</c>
        /// layer, chosen by slot. Left unchanged when that layer is not defined.
        /// </summary>
        private void ApplyBodyLayer(int slot)
        {
            // Negative or out-of-range slots still map to a layer: slot 5 gives 5 % 4 + 1 = 2, so
            // "PlayerBody2"; slot -1 gives "PlayerBody2" too, because of Mathf.Abs.
            int layer = LayerMask.NameToLayer(
                "PlayerBody" + (Mathf.Abs(slot) % SlotColours.Length + 1).ToString());
            // NameToLayer returns -1 for an undefined name, which SetLayerRecursively would reject
            // as a layer.
            if (layer < 0)
            {
                return;
            }

            SetLayerRecursively(transform, layer);
        }

        /// <summary>Walks the whole subtree so every object on the entity ends
        /// up on the same layer.</summary>
        private static void SetLayerRecursively(Transform t, int layer)
        {
            if (t == null)
            {
                return;
            }
            t.gameObject.layer = layer;
            // Recursion covers the entire subtree, including children attached after spawn, each
            // time the slot changes.
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayerRecursively(t.GetChild(i), layer);
            }
        }

        private void ApplyColour(int slot)
        {
            // With no renderer assigned, the first renderer in the hierarchy, inactive ones
            // included, is tinted on each call.
            Renderer target = bodyRenderer != null ? bodyRenderer : GetComponentInChildren<Renderer>(true);
            if (target == null)
            {
                return;
            }

            Color colour = SlotColours[Mathf.Abs(slot) % SlotColours.Length];
            // A property block tints this renderer without creating a material instance.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            // Reading the existing block first keeps any other properties already set on the
            // renderer.
            target.GetPropertyBlock(block);
            // URP Lit and the Standard shader disagree on which property name
            // carries the albedo, so set both. They do not fight: whichever
            // shader is bound reads its own name and ignores the other.
            block.SetColor("_BaseColor", colour);
            block.SetColor("_Color", colour);
            target.SetPropertyBlock(block);
        }
    }
}
