/*
 * Keeps one networked enemy consistent between the server and its clients. The server runs the
 * enemy's EnemyBase logic, owns the bonus flag and applies all damage. Clients switch their brain
 * off and neutralise their copy through BonusFlyer when the flag is set. They also forward damage
 * to the server in an RPC, with a hierarchy-path key that the server turns back into the hit
 * child. On death the server sends one RPC per spawn that plays the effects on clients. When no
 * session is running, HasAuthority is true, so damage is applied locally.
 */
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.Player;

namespace VRShooter.Net
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed class EnemyNetworkSync : NetworkBehaviour
    {
        /// <summary>
        /// Written by the server and read by every peer. The server sets it at spawn from
        /// _spawnAsBonusActor, so MarkBonusActor has to run before spawning.
        /// </summary>
        private readonly NetworkVariable<bool> _bonusActor =
            new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private EnemyBase _brain;
        private IDamageable _damageTarget;
        /// <summary>
        /// Guards AnnounceDeath so each network spawn sends the death RPC at most once.
        /// OnNetworkSpawn resets it.
        /// </summary>
        private bool _deathAnnounced;
        private bool _spawnAsBonusActor;

        /// <summary>
        /// Call on the server before this enemy is spawned on the network: it is a Bonus
        /// Round objective, and every client neutralises its own copy of it.
        /// </summary>
        public void MarkBonusActor()
        {
            _spawnAsBonusActor = true;
        }

        /// <summary>
        /// True only while a NetworkManager exists and is listening as client, host or server.
        /// </summary>
        public static bool SessionActive =>
            NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

        /// <summary>
        /// True offline (no manager, or not listening) and on the server or host. Single-player
        /// play therefore takes the direct damage path in ReportDamage.
        /// </summary>
        public static bool HasAuthority =>
            NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening
            || NetworkManager.Singleton.IsServer;

        private void Awake()
        {
            _brain = GetComponent<EnemyBase>();
        }

        private EnemyBase Brain
        {
            get
            {
                if (_brain == null) { _brain = GetComponent<EnemyBase>(); }
                return _brain;
            }
        }

        /// <summary>
        /// The component on this object that takes damage when no child is named. It is looked up
        /// on first use and cached once found.
        /// </summary>
        private IDamageable DamageTarget
        {
            get
            {
                if (_damageTarget == null) { _damageTarget = GetComponent<IDamageable>(); }
                return _damageTarget;
            }
        }

        public override void OnNetworkSpawn()
        {
            // Each network spawn starts with no death announced, so an object that is despawned
            // and spawned again can announce again.
            _deathAnnounced = false;
            if (_brain == null) { _brain = GetComponent<EnemyBase>(); }

            // Only the server runs the enemy logic; clients keep a copy with it switched off.
            if (!IsServer && _brain != null)
            {
                _brain.enabled = false;
            }

            if (IsServer)
            {
                if (_spawnAsBonusActor)
                {
                    _bonusActor.Value = true;
                }
                // The server returns here, so only clients subscribe to the flag.
                return;
            }

            _bonusActor.OnValueChanged += HandleBonusActorChanged;
            // The value may already be true when the client spawns, so it is checked here as well
            // as in the change handler.
            if (_bonusActor.Value)
            {
                BonusFlyer.Neutralise(gameObject);
            }
        }

        public override void OnNetworkDespawn()
        {
            // Unsubscribes only on clients, matching where OnNetworkSpawn subscribed.
            if (!IsServer)
            {
                _bonusActor.OnValueChanged -= HandleBonusActorChanged;
            }
        }

        private void HandleBonusActorChanged(bool previous, bool current)
        {
            // Only a change to true acts; clearing the flag does not undo the neutralising.
            if (current)
            {
                BonusFlyer.Neutralise(gameObject);
            }
        }

        public void ReportDamage(int amount, IDamageable hit = null)
        {
            // Zero or negative amounts are dropped on both the local and the RPC path.
            if (amount <= 0) { return; }
            if (HasAuthority)
            {
                // Offline or on the server the hit applies at once; a null hit means the enemy's
                // own target.
                IDamageable target = hit ?? DamageTarget;
                if (target != null) { target.Hurt(amount); }
                return;
            }
            // A client never hurts its own copy. The server resolves the key and applies the
            // damage with the sender's credit.
            SubmitDamageServerRpc(amount, TargetKey(hit));
        }

        private int TargetKey(IDamageable hit)
        {
            // Key 0 means the enemy's own object. It is used for a null hit, a hit that is not a
            // Component, or a hit on this GameObject.
            Component component = hit as Component;
            if (component == null || component.gameObject == gameObject)
            {
                return 0;
            }
            return PathHash(component.transform);
        }

        /// <summary>
        /// Hashes the names on the path from this transform down to child, root side first, so
        /// matching hierarchies give the same key on client and server. Example: a direct child
        /// named "A" gives 17*31+65=592, then 592*31+47=18399.
        /// </summary>
        private int PathHash(Transform child)
        {
            if (child == null) { return 0; }

            int hash = 17;
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            Transform cursor = child;
            // This transform's own name is left out. For a transform outside this hierarchy, the
            // walk continues up to the scene root.
            while (cursor != null && cursor != transform)
            {
                names.Add(cursor.name);
                cursor = cursor.parent;
            }
            for (int i = names.Count - 1; i >= 0; i--)
            {
                string name = names[i];
                for (int c = 0; c < name.Length; c++)
                {
                    hash = hash * 31 + name[c];
                }
                // A separator term after each name, so the boundaries between names change the
                // hash.
                hash = hash * 31 + 47;
            }
            // 0 is reserved for the enemy's own object, so a path that hashes to 0 becomes 1.
            return hash == 0 ? 1 : hash;
        }

        private IDamageable ResolveTarget(int key)
        {
            if (key == 0) { return DamageTarget; }

            // Scans every damageable below this object, inactive ones included, and returns the
            // first whose path hash equals the key. With no match, the enemy's own target takes
            // the damage.
            IDamageable[] all = GetComponentsInChildren<IDamageable>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component component = all[i] as Component;
                if (component == null || component.gameObject == gameObject) { continue; }
                if (PathHash(component.transform) == key) { return all[i]; }
            }
            return DamageTarget;
        }

        /// <summary>
        /// Any client may send this, not only the owner; it runs on the server.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SubmitDamageServerRpc(int amount, int targetKey, ServerRpcParams rpc = default)
        {
            NetworkManager manager = NetworkManager;
            // Calls that arrive while no session is listening are ignored.
            if (manager == null || !manager.IsListening) { return; }

            ulong client = rpc.Receive.SenderClientId;
            // The seat comes from the client id as the roster rows' seats do. For example, client 5
            // gets seat 2 and client 4 gets seat 1.
            HurtWithCredit(amount, PlayerSlot.SeatOf(client), client, targetKey);
        }

        private void HurtWithCredit(int amount, int seat, ulong clientId, int targetKey)
        {
            IDamageable target = ResolveTarget(targetKey);
            if (target == null) { return; }

            // The shooter's credit is pushed only for the duration of Hurt. The finally keeps Push
            // and Pop paired even if Hurt throws.
            ShotCredit.Push(seat, clientId);
            try
            {
                target.Hurt(amount);
            }
            finally
            {
                ShotCredit.Pop();
            }
        }

        public void AnnounceDeath()
        {
            // Acts once per spawn, only while spawned and only on the server; other calls are
            // ignored.
            if (_deathAnnounced || !IsSpawned) { return; }
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) { return; }
            _deathAnnounced = true;
            // The position travels with the RPC, so clients play the effects where the enemy died
            // on the server.
            PlayDeathClientRpc(transform.position);
        }

        [ClientRpc]
        private void PlayDeathClientRpc(Vector3 position)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening) { return; }
            // The server, a host included, receives this RPC but plays no effects here.
            if (IsServer) { return; }

            MobilePixelFirework.SpawnFirework(position, 1f);
            AudioManager.PlaySfxAt(AudioEvent.EnemyDeath, position);
        }
    }
}
