using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Player;
using VRShooter.UI;

namespace VRShooter.Net
{
    /// <summary>
    /// Gives a pickup to whoever collected it instead of to everyone.
    ///
    /// Pickups are tracked by an id. <see cref="Register"/> tags a pickup on the
    /// host and broadcasts it; <see cref="RegisterReplica"/> tags a replica without
    /// broadcasting. A client asks the host for the exact pickup it touched, and the
    /// host resolves the claim once.
    /// </summary>
    public static class PickupSync
    {
        /// <summary>
        /// Id to pickup root; an entry leaves when the pickup is consumed or forgotten.
        /// </summary>
        static readonly Dictionary<int, GameObject> _live = new Dictionary<int, GameObject>();
        static readonly HashSet<int> _replicas = new HashSet<int>();
        /// <summary>
        /// Reverse map so a trigger can find its id from the root it belongs to.
        /// </summary>
        static readonly Dictionary<GameObject, int> _ids = new Dictionary<GameObject, int>();
        /// <summary>
        /// Ids already claimed. Reset is the only thing that empties it, so a spent id stays
        /// refused for the rest of the game.
        /// </summary>
        static readonly HashSet<int> _spent = new HashSet<int>();
        /// <summary>
        /// Starts at 1 so that 0 can mean "untagged"; Reset does not rewind it, so ids are not
        /// reused between games.
        /// </summary>
        static int _nextId = 1;

        static bool SessionActive
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening; }
        }
        static bool IsHost
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; }
        }

        /// <summary>Clears state between games.</summary>
        public static void Reset()
        {
            _live.Clear();
            _replicas.Clear();
            _ids.Clear();
            _spent.Clear();
        }

        // HOST: tag a pickup that already exists and tell the clients which kind of
        // trigger it carries. Returns 0 as "untagged".
        public static int Register(GameObject root, PickupKind kind, int payload, Vector3 position)
        {
            // Only the host hands out ids; on a client or with no session the pickup stays
            // untagged.
            if (root == null || !IsHost) return 0;
            int id = _nextId++;
            _live[id] = root;
            _ids[root] = id;
            NetworkGameState.BroadcastPickupSpawn(id, (int)kind, payload, position);
            return id;
        }

        /// <summary>
        /// HOST and CLIENTS: tag, without broadcasting, a pickup that exists only as
        /// a replica.
        /// </summary>
        public static void RegisterReplica(GameObject root, int id)
        {
            // Id 0 is the untagged marker and is never stored.
            if (root == null || id == 0) return;
            _live[id] = root;
            _ids[root] = id;
            _replicas.Add(id);
        }

        // A pickup's own trigger calls this before it runs. Returning true means
        // this side must not collect. With no session, or for an untagged pickup,
        // it returns false and the pickup behaves as in single player.
        public static bool InterceptClaim(GameObject root)
        {
            if (root == null || !SessionActive) return false;
            int id;
            if (!_ids.TryGetValue(root, out id) || id == 0) return false;

            // A replica is only a copy, so consuming it locally would let two players collect the
            // same pickup.
            if (_replicas.Contains(id))
            {
                // Not this side's object to consume: ask the host for it.
                NetworkGameState.ClaimPickup(id);
                return true;
            }
            // The first claim wins; a second trigger for the same pickup is dropped.
            if (!_spent.Add(id)) return true;
            NetworkGameState.BroadcastPickupConsumed(id);
            return false;
        }

        // HOST: the answer to a ClaimPickup
        public static GameObject ResolveClaim(int id)
        {
            if (!IsHost) return null;
            // Marking spent before the lookup means an unknown id is also burned, so a repeated
            // claim for it is refused too.
            if (!_spent.Add(id)) return null;   // raced, or an object that isn't ours
            GameObject root;
            // A destroyed root compares equal to null under Unity's overloaded operator, so a
            // pickup that died uncollected grants nothing.
            if (!_live.TryGetValue(id, out root) || root == null) return null;
            _live.Remove(id);
            _ids.Remove(root);
            NetworkGameState.BroadcastPickupConsumed(id);
            return root;
        }

        // CLIENTS
        public static void ConsumeReplica(int id)
        {
            GameObject root;
            if (_live.TryGetValue(id, out root))
            {
                _live.Remove(id);
                if (root != null)
                {
                    _ids.Remove(root);
                    Object.Destroy(root);
                }
            }
            // Runs even when the id was never live, so a consume arriving before its spawn leaves
            // no replica entry behind.
            _replicas.Remove(id);
        }

        /// <summary>A pickup ended for some other reason; stops tracking it.</summary>
        public static void Forget(GameObject root)
        {
            int id;
            // Untracked or null roots are ignored, so calling this twice is harmless.
            if (root == null || !_ids.TryGetValue(root, out id)) return;
            _ids.Remove(root);
            _live.Remove(id);
            _replicas.Remove(id);
        }

        // CLIENTS
        public static void SpawnReplica(int id, PickupKind kind, int payload, Vector3 position)
        {
            // An unknown kind or a failed spawn leaves root null, and RegisterReplica then records
            // nothing.
            GameObject root = null;
            switch (kind)
            {
                case PickupKind.Weapon:
                    var w = WeaponPowerUpPickup.Spawn((WeaponType)payload, position);
                    if (w != null) root = w.gameObject;
                    break;
                case PickupKind.Shield:
                    var s = ShieldPickup.Spawn(position);
                    if (s != null) root = s.gameObject;
                    break;
                case PickupKind.ExtraLife:
                    var l = ExtraLifePickup.Spawn(position);
                    if (l != null) root = l.gameObject;
                    break;
                case PickupKind.SkullTrap:
                    var k = SkullTrapPickup.Spawn(position);
                    if (k != null) root = k.gameObject;
                    break;
            }
            RegisterReplica(root, id);
        }

        /// <summary>
        /// HOST: applies a trigger to one client's body. Pickups are granted to
        /// whoever took them, not to the whole table.
        /// </summary>
        public static void GrantTo(ulong clientId, PickupKind kind, int payload, Vector3 position)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            // The host's own pickup is applied directly to its local rig.
            if (clientId == nm.LocalClientId)
            {
                ApplyLocally(kind, payload, position);
                return;
            }

            // A client with no spawned body, for instance one that just left, simply loses the
            // pickup.
            var body = FindBody(clientId);
            if (body == null) return;
            body.GrantPickup((int)kind, payload);
        }

        /// <summary>
        /// Applies a pickup to the local rig nearest the given position.
        /// </summary>
        public static void ApplyLocally(PickupKind kind, int payload, Vector3 position)
        {
            // Prefer a local rig, and fall back to any rig by proximity.
            var owner = PlayerRegistry.NearestLocalHealthTo(position);
            // Falling back to any rig means a pickup is still applied when no local rig exists
            // near it.
            if (owner == null) owner = PlayerRegistry.NearestHealthTo(position);
            ApplyTo(owner, kind, payload);
        }

        public static void ApplyTo(PlayerHealth owner, PickupKind kind, int payload)
        {
            if (owner == null) return;
            switch (kind)
            {
                case PickupKind.Weapon:
                    var weapon = owner.GetComponentInChildren<WeaponController>(true);
                    if (weapon == null) weapon = owner.GetComponentInParent<WeaponController>();
                    if (weapon != null) weapon.ApplyPowerUp((WeaponType)payload);
                    // The announcement and sound play even when no WeaponController was found.
                    Announce((WeaponType)payload);
                    AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
                    break;
                case PickupKind.Shield:
                    owner.GrantShield(PlayerHealth.ShieldDuration);
                    ArcadeFeedbackUI.ShowWeapon("SHIELD", Mathf.RoundToInt(PlayerHealth.ShieldDuration) + " SECONDS OF COVER", new Color(0.3f, 0.85f, 1f));
                    AudioManager.PlaySfx(AudioEvent.PowerUpCollect);
                    break;
                case PickupKind.ExtraLife:
                    // This branch only gives feedback; no life is added here.
                    ArcadeFeedbackUI.ShowWeapon("1 UP", "EXTRA LIFE", new Color(1f, 0.85f, 0.2f));
                    AudioManager.PlaySfx(AudioEvent.ExtraLife);
                    break;
                case PickupKind.SkullTrap:
                    owner.TakeHit(null, "SKULL TRAP");
                    break;
            }
        }

        static void Announce(WeaponType type)
        {
            Color tint = type == WeaponType.ThunderGun ? new Color(0.2f, 0.8f, 1f)
                       : type == WeaponType.FireGun ? new Color(1f, 0.25f, 0.03f)
                       : type == WeaponType.SuperRay ? new Color(0.85f, 0.18f, 1f)
                       : new Color(1f, 0.65f, 0.12f);
            string name = type == WeaponType.ThunderGun ? "CHAIN LIGHTNING"
                        : type == WeaponType.FireGun ? "INCENDIARY FIREBALLS"
                        : type == WeaponType.SuperRay ? "RAPID IRIDESCENT LASERS"
                        : "EXPLOSIVE ROCKETS";
            ArcadeFeedbackUI.ShowWeapon(type.ToString(), name, tint);
        }

        static NetworkPlayer FindBody(ulong clientId)
        {
            // A full scene scan on every grant; acceptable while grants are rare.
            var all = Object.FindObjectsOfType<NetworkPlayer>();
            for (int i = 0; i < all.Length; i++)
            {
                NetworkPlayer p = all[i];
                // An unspawned copy may still hold a stale OwnerClientId, so it is skipped.
                if (p != null && p.IsSpawned && p.OwnerClientId == clientId) return p;
            }
            return null;
        }
    }
}
