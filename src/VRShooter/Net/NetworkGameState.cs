/*
 * Mirrors the host's game state to every peer and keeps the shared per-player roster for networked
 * play. Each frame the host copies score, lives, level, state and player count from GameManager
 * into network variables, and guests read them through the properties and hear
 * OnMirroredStateChanged. A replicated list of PlayerSlot rows holds round points, totals, crowns,
 * lives and elimination; host-only methods edit a row by copying it out, changing it and writing
 * it back, and server RPCs let guests report points, hits, life steals, mushroom hits and pickup
 * claims under their sender id. The mushroom layout travels as a versioned replicated order, while
 * enemy shots, pickups, mushroom dents and bonus stages go out as client RPCs that the host itself
 * skips.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;

namespace VRShooter.Net
{
    [DisallowMultipleComponent]
    public sealed class NetworkGameState : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn and cleared on despawn only while it still points here; the static
        /// Broadcast helpers and ClaimPickup go through it, so they do nothing until this object
        /// has spawned.
        /// </summary>
        public static NetworkGameState Instance { get; private set; }

        /// <summary>
        /// Mirrors of GameManager values, written only by the host in Update; a guest sees these
        /// defaults (score 0, lives 3, level 1, state 0, one player) until the first sync arrives.
        /// </summary>
        private readonly NetworkVariable<int> _score = new NetworkVariable<int>(0);
        private readonly NetworkVariable<int> _lives = new NetworkVariable<int>(3);
        private readonly NetworkVariable<int> _level = new NetworkVariable<int>(1);
        /// <summary>
        /// Stored as an int so it can replicate, and cast back to GameState by the State property.
        /// </summary>
        private readonly NetworkVariable<int> _state = new NetworkVariable<int>(0);
        private readonly NetworkVariable<int> _playerCount = new NetworkVariable<int>(1);
        private readonly NetworkVariable<bool> _launched = new NetworkVariable<bool>(false);
        /// <summary>
        /// One row per client id: CreditPoints and EnsureRow add a row only when no row has that
        /// id. Rows are structs, so every edit must be written back by index, or the change neither
        /// sticks nor replicates.
        /// </summary>
        private readonly NetworkList<PlayerSlot> _roundScores = new NetworkList<PlayerSlot>();
        /// <summary>
        /// Counts closed rounds; each CloseRound adds one, and the change handler raises
        /// OnRoundClosed. A counter rather than a flag means two closes in a row still each
        /// register as a change.
        /// </summary>
        private readonly NetworkVariable<int> _roundsClosed = new NetworkVariable<int>(0);
        /// <summary>
        /// Level of the round most recently closed, set by CloseRound just before the counter so
        /// HandleRoundClosed can read it.
        /// </summary>
        private readonly NetworkVariable<int> _closedRoundLevel = new NetworkVariable<int>(0);
        /// <summary>
        /// Default value has Build 0, which ApplyMushroomOrder treats as no layout ordered yet.
        /// </summary>
        private readonly NetworkVariable<MushroomFieldOrder> _mushroomOrder = new NetworkVariable<MushroomFieldOrder>();

        public int Score { get { return _score.Value; } }
        public int Lives { get { return _lives.Value; } }
        public int Level { get { return _level.Value; } }
        public GameState State { get { return (GameState)_state.Value; } }
        public int PlayerCount { get { return _playerCount.Value; } }
        public bool Launched { get { return _launched.Value; } }

        /// <summary>
        /// Carries no data; listeners re-read the properties or Standings. It fires for the five
        /// mirrored ints and any roster change, but not for Launched.
        /// </summary>
        public event System.Action OnMirroredStateChanged;
        /// <summary>
        /// Passes the closed round's level and the roster sorted by CompareByRoundPoints.
        /// </summary>
        public event System.Action<int, System.Collections.Generic.List<PlayerSlot>> OnRoundClosed;

        public System.Collections.Generic.List<PlayerSlot> Standings()
        {
            // Copies rows into a fresh list so sorting and caller changes never touch the
            // replicated list. Rows with round points 10, 40, 40 (totals 50, 90, 120) come out as
            // 40/120, 40/90, 10/50.
            var sorted = new System.Collections.Generic.List<PlayerSlot>();
            for (var i = 0; i < _roundScores.Count; i++)
            {
                sorted.Add(_roundScores[i]);
            }

            sorted.Sort(CompareByRoundPoints);
            return sorted;
        }

        // Higher round points win; ties go to total, then to the lower id so the order is
        // the same on every peer.
        private static int CompareByRoundPoints(PlayerSlot a, PlayerSlot b)
        {
            // Returns negative when a should come first. Example: a 50/200 and b 50/300 tie on
            // round points, then 300.CompareTo(200) is positive, so b sorts ahead of a.
            if (a.RoundPoints != b.RoundPoints)
            {
                // Arguments are swapped so larger values sort first (descending).
                return b.RoundPoints.CompareTo(a.RoundPoints);
            }

            if (a.TotalPoints != b.TotalPoints)
            {
                return b.TotalPoints.CompareTo(a.TotalPoints);
            }

            return a.ClientId.CompareTo(b.ClientId);
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            // These subscriptions must match the removals in OnNetworkDespawn one for one, or
            // handlers outlive the spawn or get added twice.
            _score.OnValueChanged += HandleChanged;
            _lives.OnValueChanged += HandleChanged;
            _level.OnValueChanged += HandleChanged;
            _state.OnValueChanged += HandleChanged;
            _playerCount.OnValueChanged += HandleChanged;
            _roundsClosed.OnValueChanged += HandleRoundClosed;
            _roundScores.OnListChanged += HandleScoresChanged;
            _mushroomOrder.OnValueChanged += HandleMushroomOrderChanged;

            // DontDestroyOnLoad may only be called while the game is playing.
            if (Application.isPlaying)
            {
                // Keep the singleton alive across scene loads.
                DontDestroyOnLoad(gameObject);
            }
        }

        public override void OnNetworkDespawn()
        {
            _score.OnValueChanged -= HandleChanged;
            _lives.OnValueChanged -= HandleChanged;
            _level.OnValueChanged -= HandleChanged;
            _state.OnValueChanged -= HandleChanged;
            _playerCount.OnValueChanged -= HandleChanged;
            _roundsClosed.OnValueChanged -= HandleRoundClosed;
            _roundScores.OnListChanged -= HandleScoresChanged;
            _mushroomOrder.OnValueChanged -= HandleMushroomOrderChanged;
            // Leaves Instance alone if another copy has already taken it.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Ignores the values; any mirrored int change just raises the parameterless event.
        /// </summary>
        private void HandleChanged(int previous, int current)
        {
            if (OnMirroredStateChanged != null) OnMirroredStateChanged();
        }

        private void HandleScoresChanged(NetworkListEvent<PlayerSlot> change)
        {
            if (OnMirroredStateChanged != null) OnMirroredStateChanged();
        }

        private void HandleRoundClosed(int previous, int current)
        {
            // A counter of zero is the initial value, not a closed round, so nothing is shown for
            // it.
            if (current <= 0 || OnRoundClosed == null)
            {
                return;
            }

            // Standings() builds a new sorted copy for each raise.
            OnRoundClosed(_closedRoundLevel.Value, Standings());
        }

        // Host-side: add points to the shooter's row, creating the row if needed.
        public void CreditPoints(ulong clientId, int points, string name)
        {
            // Only the host edits the roster; zero or negative points are dropped, so a report can
            // never lower a score.
            if (!IsServer || points <= 0)
            {
                return;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                if (slot.ClientId == clientId)
                {
                    // Round and total grow together: a row at 40 round / 100 total credited 10
                    // becomes 50 / 110.
                    slot.RoundPoints += points;
                    slot.TotalPoints += points;
                    // A null or empty name, as sent by ReportPointsServerRpc, keeps the row's
                    // existing name.
                    if (!string.IsNullOrEmpty(name))
                    {
                        slot.Name = Truncate(name);
                    }

                    // Writes the edited copy back so the change replicates.
                    _roundScores[i] = slot;
                    return;
                }
            }

            // No row for this id yet, so a new one starts with the points as both its round and
            // its total.
            _roundScores.Add(NewSlot(clientId, name, points));
        }

        // Host-side: give a player their roster row as soon as they connect, not when they
        // first score, and keep its name current.
        public void EnsureRow(ulong clientId, string name)
        {
            if (!IsServer)
            {
                return;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                if (slot.ClientId == clientId)
                {
                    // An empty name never blanks an existing row's name.
                    if (string.IsNullOrEmpty(name))
                    {
                        return;
                    }

                    var desired = Truncate(name);
                    // Skips the write when the name already matches, so no list change event or
                    // OnMirroredStateChanged fires for nothing.
                    if (slot.Name.Equals(desired))
                    {
                        return;
                    }

                    slot.Name = desired;
                    _roundScores[i] = slot;
                    return;
                }
            }

            // First sight of this client: add a row with zero points and starting lives from
            // NewSlot.
            _roundScores.Add(NewSlot(clientId, name, 0));
        }

        [ServerRpc(RequireOwnership = false)]
        public void ReportPointsServerRpc(int points, ServerRpcParams rpc = default)
        {
            // Uses the sender id from the RPC rather than a value the client supplies, so a guest
            // can only credit its own row.
            CreditPoints(rpc.Receive.SenderClientId, points, null);
        }

        // Host-side: mark round closed so all peers can show the standings panel.
        public void CloseRound(int levelNumber)
        {
            // With no rows the round is not closed at all: the counter stays put and no peer
            // raises OnRoundClosed.
            if (!IsServer || _roundScores.Count == 0)
            {
                return;
            }

            // The player who earned the most this round takes the crown. Ties go to the
            // higher total, then the lower id, so the pick is the same on every peer.
            var best = -1;
            for (var i = 0; i < _roundScores.Count; i++)
            {
                // Rows with no points this round cannot take the crown; if every row has zero, the
                // round still closes but nobody gains a crown.
                if (_roundScores[i].RoundPoints <= 0)
                {
                    continue;
                }

                // A negative compare means row i sorts ahead of the current best. Example: A and B
                // both earn 30 this round with totals 100 and 80, so A is crowned.
                if (best < 0 || CompareByRoundPoints(_roundScores[i], _roundScores[best]) < 0)
                {
                    best = i;
                }
            }

            if (best >= 0)
            {
                var slot = _roundScores[best];
                slot.Crowns++;
                _roundScores[best] = slot;
            }

            // Level is written before the counter so the round-closed handler finds it set.
            _closedRoundLevel.Value = levelNumber;
            _roundsClosed.Value = _roundsClosed.Value + 1;
        }

        // Host-side: start a new round - zero every row's round points, keep totals and
        // crowns.
        public void BeginNextRound()
        {
            if (!IsServer)
            {
                return;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                // Rows already at zero are skipped so they raise no list change event.
                if (slot.RoundPoints == 0)
                {
                    continue;
                }

                slot.RoundPoints = 0;
                _roundScores[i] = slot;
            }
        }

        private static PlayerSlot NewSlot(ulong clientId, string name, int points)
        {
            var gm = GameManager.Instance;
            // Starting lives come from the GameManager's difficulty when both exist, else 3;
            // Mathf.Max lifts a setting of 0 or less to 1.
            var lives = gm != null && gm.Difficulty != null ? gm.Difficulty.startingLives : 3;
            return new PlayerSlot
            {
                ClientId = clientId,
                Name = Truncate(name),
                RoundPoints = points,
                TotalPoints = points,
                Crowns = 0,
                Lives = Mathf.Max(1, lives),
                Eliminated = false
            };
        }

        // Copy the replicated lives, eliminations and totals from each roster row into
        // that row's seat.
        public void ApplySeatsTo(PlayerSeats seats)
        {
            // Runs on any peer, host or guest, since it only reads the replicated rows.
            if (seats == null)
            {
                return;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                // Each row updates the seat named by its Seat field with its lives and eliminated
                // flag, then its total points.
                seats.ApplyReplicated(slot.Seat, slot.Lives, slot.Eliminated);
                seats.ApplyReplicatedScore(slot.Seat, slot.TotalPoints);
            }
        }

        // Host-side: the hit player's life is spent and the row is flagged eliminated.
        // Returns true when nobody is in the fight any more - the round is wiped.
        public bool SpendLife(ulong clientId)
        {
            // Guests always get false and change nothing.
            if (!IsServer)
            {
                return false;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                if (slot.ClientId != clientId)
                {
                    continue;
                }

                // An eliminated player loses no more lives; the call only reports whether everyone
                // is now out.
                if (slot.Eliminated)
                {
                    return AllEliminated;
                }

                // Lives never drop below zero. Example: a row at 1 life goes to 0 and is flagged
                // eliminated; a row at 3 goes to 2 and stays in.
                slot.Lives = Mathf.Max(0, slot.Lives - 1);
                if (slot.Lives <= 0)
                {
                    slot.Eliminated = true;
                }

                _roundScores[i] = slot;
                return AllEliminated;
            }

            // A client id with no row spends nothing and reports no wipe.
            return false;
        }

        public bool AllEliminated
        {
            get
            {
                // An empty roster returns false, so a session with no rows is never treated as
                // wiped; true needs at least one row and every row eliminated.
                var any = false;
                for (var i = 0; i < _roundScores.Count; i++)
                {
                    any = true;
                    if (!_roundScores[i].Eliminated)
                    {
                        return false;
                    }
                }

                return any;
            }
        }

        // Host-side: bring every eliminated player back for the next round. Returns how
        // many were revived.
        public int ReviveEliminated(int livesEach)
        {
            if (!IsServer)
            {
                return 0;
            }

            var revived = 0;
            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                // Survivors keep whatever lives they have; only eliminated rows are reset.
                if (!slot.Eliminated)
                {
                    continue;
                }

                // Every revived player gets at least one life, even when livesEach is 0 or
                // negative.
                slot.Lives = Mathf.Max(1, livesEach);
                slot.Eliminated = false;
                _roundScores[i] = slot;
                revived++;
            }

            return revived;
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestLifeStealServerRpc(ServerRpcParams rpc = default)
        {
            // The sender id decides who steals, so a guest can only steal for itself.
            TryStealLife(rpc.Receive.SenderClientId);
        }

        // Host-side: an eliminated player takes one life from the surviving player with
        // the most lives, as long as that player keeps at least one. Returns whether a
        // life actually moved.
        public bool TryStealLife(ulong clientId)
        {
            if (!IsServer)
            {
                return false;
            }

            var taker = -1;
            var giver = -1;
            // One pass finds both the taker's row and the best donor: a live row other than the
            // taker that keeps at least PlayerSeats.MinimumDonorRemainder lives after giving one.
            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                if (slot.ClientId == clientId)
                {
                    taker = i;
                }
                else if (!slot.Eliminated && slot.Lives - 1 >= PlayerSeats.MinimumDonorRemainder)
                {
                    // Strict greater-than keeps the earlier row on a tie. Example: donors with 3,
                    // 4 and 4 lives, so the first 4-life row gives.
                    if (giver < 0 || slot.Lives > _roundScores[giver].Lives)
                    {
                        giver = i;
                    }
                }
            }

            // No steal unless the taker has a row, a donor exists and the taker is actually
            // eliminated.
            if (taker < 0 || giver < 0 || !_roundScores[taker].Eliminated)
            {
                return false;
            }

            var donor = _roundScores[giver];
            // Donor loses exactly one life; the taker comes back with exactly one, whatever it had
            // before.
            donor.Lives--;
            _roundScores[giver] = donor;

            var fallen = _roundScores[taker];
            fallen.Lives = 1;
            fallen.Eliminated = false;
            _roundScores[taker] = fallen;

            // Names are the rows' stored FixedString32Bytes values, already trimmed by Truncate.
            AnnounceStealClientRpc(fallen.Name, donor.Name);
            return true;
        }

        [ClientRpc]
        private void AnnounceStealClientRpc(FixedString32Bytes taker, FixedString32Bytes giver)
        {
            // Unlike the other client RPCs here there is no IsServer early return, so a host that
            // is also a client plays this too.
            AudioManager.PlaySfx(AudioEvent.ExtendScore);
            UI.ArcadeFeedbackUI.ShowWeapon("LIFE STOLEN", taker + " TOOK A LIFE FROM " + giver, new Color(1f, 0.42f, 0.34f));
        }

        private static FixedString32Bytes Truncate(string name)
        {
            var display = PlayerIdentity.Display(name);
            // Drops one character at a time until the UTF-8 form fits in 28 bytes, within
            // FixedString32Bytes capacity; a 30-letter ASCII name ends at 28 letters. It stops at
            // one character whatever its size.
            while (System.Text.Encoding.UTF8.GetByteCount(display) > 28 && display.Length > 1)
            {
                display = display.Substring(0, display.Length - 1);
            }

            return new FixedString32Bytes(display);
        }

        // True on a machine that joined over the network as a client - the only machine
        // that should wait for snapshots instead of deciding alone.
        public static bool IsSpectatingClient
        {
            get
            {
                var net = NetworkManager.Singleton;
                // IsListening is false offline, so single-player counts as not spectating, as does
                // the host.
                return net != null && net.IsListening && !net.IsServer;
            }
        }

        private void Update()
        {
            // Only the host writes network variables; guests just receive them.
            if (!IsServer)
            {
                return;
            }

            var net = NetworkManager.Singleton;
            if (net != null)
            {
                // Count of connected client ids, which in host mode includes the host itself.
                _playerCount.Value = net.ConnectedClientsIds.Count;
            }

            var gm = GameManager.Instance;
            if (gm == null)
            {
                return;
            }

            // The host's GameManager is the source of truth; with no GameManager only the player
            // count is updated.
            _score.Value = gm.Score;
            _lives.Value = gm.Lives;
            _level.Value = gm.CurrentLevelNumber;
            _state.Value = (int)gm.State;
        }

        [ServerRpc(RequireOwnership = false)]
        public void ReportPlayerHitServerRpc(ServerRpcParams rpc = default)
        {
            // Spends the sender's life and tells the GameManager whether that wiped the round.
            var roundWiped = SpendLife(rpc.Receive.SenderClientId);
            var gm = GameManager.Instance;
            if (gm != null)
            {
                gm.OnRemotePlayerDied(roundWiped);
            }
        }

        // Host-side: record the spawn order so guests reproduce the same layout.
        public void BroadcastMushroomField(int levelNumber, int pattern, int count, Paths.PlayfieldBounds bounds)
        {
            if (!IsServer)
            {
                return;
            }

            // Build is one above the last order, so every broadcast is a new value even when the
            // layout repeats, and guests' change handlers fire to rebuild. The bounds are
            // flattened into four floats for serialization.
            _mushroomOrder.Value = new MushroomFieldOrder
            {
                Build = _mushroomOrder.Value.Build + 1,
                LevelNumber = levelNumber,
                Pattern = pattern,
                Count = count,
                MinX = bounds.minX,
                MaxX = bounds.maxX,
                NearZ = bounds.nearZ,
                FarZ = bounds.farZ
            };
        }

        // Guest-side: rebuild the mushroom layout if one is already ordered, so a late
        // joiner still lands on the live layout.
        public void PushMushroomFieldTo(Mushrooms.MushroomField field)
        {
            // The host built its own field, so only guests apply the stored order. Guests call
            // this when their field appears, since the change event may have fired before it
            // existed.
            if (field == null || IsServer)
            {
                return;
            }

            ApplyMushroomOrder(field, _mushroomOrder.Value);
        }

        private void HandleMushroomOrderChanged(MushroomFieldOrder previous, MushroomFieldOrder current)
        {
            // Skipped on the host for the same reason; guests rebuild the singleton field with the
            // new order.
            if (IsServer)
            {
                return;
            }

            ApplyMushroomOrder(Mushrooms.MushroomField.Instance, current);
        }

        private static void ApplyMushroomOrder(Mushrooms.MushroomField field, MushroomFieldOrder order)
        {
            // Build 0 means no order has been sent, so there is nothing to rebuild.
            if (field == null || order.Build <= 0)
            {
                return;
            }

            // Pattern travels as an int and is cast back to MushroomPatternType.
            field.RestartReform(order.LevelNumber, (Mushrooms.MushroomPatternType)order.Pattern, order.Count, new Paths.PlayfieldBounds
            {
                minX = order.MinX,
                maxX = order.MaxX,
                nearZ = order.NearZ,
                farZ = order.FarZ
            });
        }

        // Guest-side: the player on this machine hit a shared mushroom, so ask the host
        // to apply the damage.
        [ServerRpc(RequireOwnership = false)]
        public void ReportMushroomHitServerRpc(int placementIndex, int damage, ServerRpcParams rpc = default)
        {
            var field = Mushrooms.MushroomField.Instance;
            // Zero or negative damage and a missing field are ignored; an index that At resolves
            // to null is dropped too.
            if (field == null || damage <= 0)
            {
                return;
            }

            var mushroom = field.At(placementIndex);
            if (mushroom == null)
            {
                return;
            }

            // Whoever actually fired gets the credit for this hit, not the host.
            var sender = rpc.Receive.SenderClientId;
            // Push and Pop bracket Hurt; finally keeps the credit stack balanced even if Hurt
            // throws, so later hits are not credited to this sender.
            Player.ShotCredit.Push(PlayerSlot.SeatOf(sender), sender);
            try
            {
                mushroom.Hurt(damage);
            }
            finally
            {
                Player.ShotCredit.Pop();
            }
        }

        // Host-side, once the mushroom has been hurt in the shared world: tell every guest so
        // each machine puts the same dent in its own copy.
        public void BroadcastMushroomHit(int placementIndex, int damage)
        {
            if (IsServer)
            {
                // Only the host sends dents; a guest calling this does nothing.
                MushroomHitClientRpc(placementIndex, damage);
            }
        }

        [ClientRpc]
        private void MushroomHitClientRpc(int placementIndex, int damage)
        {
            // The host already applied the hit, so skip the echo.
            if (IsServer)
            {
                return;
            }

            // Guests apply the dent through ApplyReplicatedHit; with no field present the hit is
            // lost.
            var field = Mushrooms.MushroomField.Instance;
            if (field != null)
            {
                field.ApplyReplicatedHit(placementIndex, damage);
            }
        }

        // Host-side: relay an enemy shot's origin and heading so every guest draws the same
        // cosmetic shot.
        public static void BroadcastEnemyShot(GameObject prefab, Vector3 origin, Vector3 direction, float speed, bool shootable, Enemies.ShotAim aim)
        {
            var net = Instance;
            if (net == null || !net.IsSpawned || !net.IsServer)
            {
                return;
            }

            var singleton = NetworkManager.Singleton;
            // With only the host connected there is no guest to draw the shot, so no RPC is sent.
            if (singleton == null || singleton.ConnectedClientsIds.Count <= 1)
            {
                return;
            }

            // A near-zero direction cannot be normalized into a heading, so the shot is not
            // relayed.
            if (direction.sqrMagnitude < 0.000001f)
            {
                return;
            }

            // The prefab goes over the wire as its index in NetworkPrefabManifest, and guests map
            // it back with ShotAt.
            net.PlayEnemyShotClientRpc(NetworkPrefabManifest.ShotIndexOf(prefab), origin, direction.normalized, speed, shootable, (int)aim);
        }

        /// <summary>
        /// Unreliable delivery: the shot is cosmetic, so a lost packet only means one missing
        /// visual.
        /// </summary>
        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        private void PlayEnemyShotClientRpc(int prefabIndex, Vector3 origin, Vector3 direction, float speed, bool shootable, int aim)
        {
            if (IsServer)
            {
                return;
            }

            // The host already spawned the real shot, so only guests make cosmetic copies.
            Enemies.EnemyProjectile.SpawnCosmetic(NetworkPrefabManifest.ShotAt(prefabIndex), origin, direction, speed, shootable, (Enemies.ShotAim)aim);
        }

        // Host-side, when a pickup appears in the shared world: tell every guest so the
        // same crate appears on their machine too.
        public static void BroadcastPickupSpawn(int id, int kind, int payload, Vector3 position)
        {
            var net = Instance;
            if (net == null || !net.IsSpawned || !net.IsServer)
            {
                return;
            }

            var singleton = NetworkManager.Singleton;
            // Skipped with no guests connected, as with enemy shots.
            if (singleton == null || singleton.ConnectedClientsIds.Count <= 1)
            {
                return;
            }

            net.SpawnPickupClientRpc(id, kind, payload, position);
        }

        [ClientRpc]
        private void SpawnPickupClientRpc(int id, int kind, int payload, Vector3 position)
        {
            if (IsServer)
            {
                return;
            }

            // The id ties the replica to the host's crate so later consume messages find it.
            PickupSync.SpawnReplica(id, (PickupKind)kind, payload, position);
        }

        // Host-side: tell every guest a pickup crate is gone, so the one shared drop is
        // the only drop.
        public static void BroadcastPickupConsumed(int id)
        {
            var net = Instance;
            if (net == null || !net.IsSpawned || !net.IsServer)
            {
                return;
            }

            // No client-count check here, so the RPC goes out even with the host alone.
            net.ConsumePickupClientRpc(id);
        }

        [ClientRpc]
        private void ConsumePickupClientRpc(int id)
        {
            if (IsServer)
            {
                return;
            }

            PickupSync.ConsumeReplica(id);
        }

        // Guest-side: this machine's player drove through a pickup crate, so ask the
        // host to hand out the payload and retire the crate everywhere.
        public static void ClaimPickup(int id)
        {
            var net = Instance;
            // Any spawned peer may call this; on the host the server RPC runs locally.
            if (net == null || !net.IsSpawned)
            {
                return;
            }

            net.ClaimPickupServerRpc(id);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ClaimPickupServerRpc(int id, ServerRpcParams rpc = default)
        {
            // An id that resolves to no crate is dropped with nothing granted.
            var crate = PickupSync.ResolveClaim(id);
            if (crate == null)
            {
                return;
            }

            var claimant = rpc.Receive.SenderClientId;
            // Crates without INetworkPickup grant nothing but are still destroyed below.
            var networkPickup = crate.GetComponent<Player.INetworkPickup>();
            if (networkPickup != null)
            {
                // The claimant gets the credit for the pickup's points, not the host.
                Player.ShotCredit.Push(PlayerSlot.SeatOf(claimant), claimant);
                try
                {
                    networkPickup.GrantToClaimant(claimant);
                }
                finally
                {
                    Player.ShotCredit.Pop();
                }
            }

            // Destroyed whether or not a payload was granted.
            Destroy(crate);
        }

        // Host-side: give this player an extra life, bringing them back if eliminated.
        public void GrantExtraLife(ulong clientId)
        {
            if (!IsServer)
            {
                return;
            }

            for (var i = 0; i < _roundScores.Count; i++)
            {
                var slot = _roundScores[i];
                if (slot.ClientId != clientId)
                {
                    continue;
                }

                // Lives rise by one even for a living player. Example: an eliminated row at 0
                // lives goes to 1 and rejoins; a client id with no row changes nothing.
                slot.Lives++;
                if (slot.Eliminated && slot.Lives > 0)
                {
                    slot.Eliminated = false;
                }

                _roundScores[i] = slot;
                return;
            }
        }

        // Host-side: flag that the session has launched.
        public void MarkLaunched()
        {
            if (IsServer)
            {
                // Set only on the host; it never returns to false here.
                _launched.Value = true;
            }
        }

        // Host-side: tell every guest this round is a bonus stage.
        public void AnnounceBonusStage(BonusStageType type, int roundNumber)
        {
            // The object must be spawned before it can send an RPC.
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            // The enum travels as an int and is cast back on each guest.
            BeginBonusStageClientRpc((int)type, roundNumber);
        }

        // Host-side: carry the host's verdict on the bonus stage to the guests.
        public void AnnounceBonusStageEnd(string headline, string detail, bool perfect)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            // Both strings are clipped first so they fit FixedString64Bytes.
            EndBonusStageClientRpc(Clip(headline), Clip(detail), perfect);
        }

        [ClientRpc]
        private void BeginBonusStageClientRpc(int type, int roundNumber)
        {
            // The host runs its own bonus stage, so only guests start the mirrored one.
            if (IsServer)
            {
                return;
            }

            var manager = GameManager.Instance;
            if (manager != null)
            {
                manager.BeginGuestBonusStage((BonusStageType)type, roundNumber);
            }
        }

        [ClientRpc]
        private void EndBonusStageClientRpc(FixedString64Bytes headline, FixedString64Bytes detail, bool perfect)
        {
            // Guests only; the host already holds its verdict.
            if (IsServer)
            {
                return;
            }

            var manager = GameManager.Instance;
            if (manager != null)
            {
                manager.EndGuestBonusStage(headline.ToString(), detail.ToString(), perfect);
            }
        }

        // FixedString64Bytes cannot hold more than its byte budget, so clip to a safe
        // length first.
        private static FixedString64Bytes Clip(string raw)
        {
            // Null becomes an empty string; text is then cut one character at a time until its
            // UTF-8 form is at most 60 bytes, within FixedString64Bytes capacity.
            var text = raw ?? string.Empty;
            while (System.Text.Encoding.UTF8.GetByteCount(text) > 60 && text.Length > 1)
            {
                text = text.Substring(0, text.Length - 1);
            }

            return new FixedString64Bytes(text);
        }

        /// <summary>
        /// A flat copy of everything a guest needs to rebuild the mushroom field; Equals lets the
        /// network variable tell when a new order differs from the last.
        /// </summary>
        public struct MushroomFieldOrder : INetworkSerializable, System.IEquatable<MushroomFieldOrder>
        {
            public int Build;
            public int LevelNumber;
            public int Pattern;
            public int Count;
            public float MinX;
            public float MaxX;
            public float NearZ;
            public float FarZ;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                // The same method both writes and reads, so fields must keep this order on every
                // peer.
                serializer.SerializeValue(ref Build);
                serializer.SerializeValue(ref LevelNumber);
                serializer.SerializeValue(ref Pattern);
                serializer.SerializeValue(ref Count);
                serializer.SerializeValue(ref MinX);
                serializer.SerializeValue(ref MaxX);
                serializer.SerializeValue(ref NearZ);
                serializer.SerializeValue(ref FarZ);
            }

            public bool Equals(MushroomFieldOrder other)
            {
                // Floats are compared exactly; since Build rises with each broadcast, two orders
                // from separate broadcasts never compare equal.
                return Build == other.Build
                    && LevelNumber == other.LevelNumber
                    && Pattern == other.Pattern
                    && Count == other.Count
                    && MinX == other.MinX
                    && MaxX == other.MaxX
                    && NearZ == other.NearZ
                    && FarZ == other.FarZ;
            }
        }
    }
}
