/*
 * Declares jump phases and split layouts, plus an interface whose GrantToClaimant takes a ulong
 * client ID.
 */
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.InputSystem;
using VRShooter.Mushrooms;

namespace VRShooter.Player
{
    public enum JumpPhase { Grounded, Start, Rising, Falling }

    public enum SplitLayout { Horizontal, Vertical }

    public interface INetworkPickup
    {
        void GrantToClaimant(ulong clientId);
    }
}
