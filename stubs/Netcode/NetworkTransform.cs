// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): NetworkTransform. The authority (the
// server, or the owner when OnIsServerAuthoritative returns false) sends position, rotation and scale when they move.
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Unity.Netcode.Components
{
    [DisallowMultipleComponent]
    public class NetworkTransform : NetworkBehaviour
    {
        public float PositionThreshold = 0.001f;
        public float RotAngleThreshold = 0.01f;
        public float ScaleThreshold = 0.01f;

        Vector3 m_SentPosition;
        Quaternion m_SentRotation = Quaternion.identity;
        Vector3 m_SentScale = Vector3.one;

        protected virtual bool OnIsServerAuthoritative() => true;

        internal bool IsServerAuthoritativeInternal => OnIsServerAuthoritative();

        public bool CanCommitToTransform => IsSpawned && (OnIsServerAuthoritative() ? IsServer : IsOwner);

        internal void MarkSent()
        {
            m_SentPosition = transform.position;
            m_SentRotation = transform.rotation;
            m_SentScale = transform.localScale;
        }

        internal void Tick()
        {
            if (!CanCommitToTransform) return;
            var t = transform;
            if ((t.position - m_SentPosition).sqrMagnitude < PositionThreshold * PositionThreshold
                && Quaternion.Angle(t.rotation, m_SentRotation) < RotAngleThreshold
                && (t.localScale - m_SentScale).sqrMagnitude < ScaleThreshold * ScaleThreshold)
                return;

            MarkSent();
            var w = NetworkManager.NewMessage(MessageType.Transform);
            w.Put(NetworkObjectId);
            w.Put((ushort)m_BehaviourIndex);
            WireCodec.Write(w, m_SentPosition);
            WireCodec.Write(w, m_SentRotation);
            WireCodec.Write(w, m_SentScale);
            var manager = NetworkManager;
            if (manager.IsServer) manager.SendToAllClients(w, DeliveryMethod.ReliableOrdered);
            else manager.SendToServer(w, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Snaps straight to the received pose. Netcode for GameObjects' NetworkTransform
        /// interpolates by default, so remote motion here jumps at each update instead of being
        /// smoothed.
        /// </summary>
        internal void Apply(NetDataReader r)
        {
            var position = WireCodec.ReadVector3(r);
            var rotation = WireCodec.ReadQuaternion(r);
            var scale = WireCodec.ReadVector3(r);
            transform.SetPositionAndRotation(position, rotation);
            transform.localScale = scale;
            MarkSent();
        }
    }
}
