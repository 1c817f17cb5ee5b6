// Stand-in of Netcode for GameObjects (working replacement over LiteNetLib): RPC attributes and parameters.
// The methods these mark are rewritten after compilation by stubs/NetcodeWeaver (see NetworkBehaviour.__rpc_prologue).
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum RpcDelivery
    {
        Reliable = 0,
        Unreliable
    }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
