using Unity.Collections;
using Unity.Netcode;

namespace VRShooter.Net
{
    /// <summary>
    /// One player's standing at the table between rounds.
    ///
    /// The host keeps the authoritative copy of every slot and mirrors it here, so
    /// every client draws the same tally.
    ///
    /// A fixed-size value type on purpose: NetworkList needs one it can serialize
    /// deterministically, hence a fixed string for the name.
    /// </summary>
    public struct PlayerSlot : INetworkSerializable, System.IEquatable<PlayerSlot>
    {
        /// <summary>0 for the host, the connection id for a client.</summary>
        public ulong ClientId;

        /// <summary>The pilot's name.</summary>
        public FixedString32Bytes Name;

        /// <summary>Points earned this round.</summary>
        public int RoundPoints;

        /// <summary>Standing carried between rounds.</summary>
        public int TotalPoints;

        /// <summary>Rounds won outright; shown in the tally.</summary>
        public int Crowns;

        /// <summary>Lives left.</summary>
        public int Lives;

        /// <summary>Eliminated this round.</summary>
        public bool Eliminated;

        /// <summary>Seat number, 0-3, derived from the client id.</summary>
        public int Seat => SeatOf(ClientId);

        /// <summary>The host sits at 0 and clients go round seats 1-3, so a rejoin's higher id never takes the host's seat.</summary>
        public static int SeatOf(ulong clientId) => clientId == 0ul ? 0 : (int)((clientId - 1ul) % 3ul) + 1;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Field order is the wire format; both sides must serialize in this same order.
            serializer.SerializeValue(ref ClientId);
            // FixedString32Bytes holds up to 29 UTF-8 bytes, so a 12-character name of multi-byte
            // characters may not fit.
            serializer.SerializeValue(ref Name);
            serializer.SerializeValue(ref RoundPoints);
            serializer.SerializeValue(ref TotalPoints);
            serializer.SerializeValue(ref Crowns);
            serializer.SerializeValue(ref Lives);
            serializer.SerializeValue(ref Eliminated);
        }

        /// <summary>
        /// NetworkList compares entries with this, so a field left out would stop a change to that
        /// field from syncing.
        /// </summary>
        public bool Equals(PlayerSlot other)
        {
            return ClientId == other.ClientId && Name.Equals(other.Name) &&
                   RoundPoints == other.RoundPoints && TotalPoints == other.TotalPoints &&
                   Crowns == other.Crowns && Lives == other.Lives && Eliminated == other.Eliminated;
        }
    }
}
