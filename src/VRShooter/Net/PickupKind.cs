/*
 * Enumerates four kinds of pickup, numbered from zero in order.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using VRShooter.Enemies;
using VRShooter.Mushrooms;
using VRShooter.Player;

namespace VRShooter.Net
{
    public enum PickupKind { Weapon, Shield, ExtraLife, SkullTrap }
}
