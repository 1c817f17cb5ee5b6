using Unity.Netcode.Components;

namespace VRShooter.Net
{
    /// <summary>
    /// Owner-authoritative NetworkTransform: the owning client drives the transform
    /// instead of the server.
    /// </summary>
    [UnityEngine.DisallowMultipleComponent]
    public sealed class ClientNetworkTransform : NetworkTransform
    {
        /// <summary>
        /// Returning false makes the owning client, not the server, write this transform's state.
        /// </summary>
        protected override bool OnIsServerAuthoritative() => false;
    }
}
