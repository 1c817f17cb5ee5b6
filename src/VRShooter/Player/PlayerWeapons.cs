/*
 * Defines weapon types and weapon modes as two separate enums, each numbered from zero.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;

namespace VRShooter.Player
{
    public enum WeaponType
    {
        Raygun,
        SuperRay,
        FireGun,
        ThunderGun,
        RocketLauncher
    }
    public enum WeaponMode
    {
        Single,
        Twin,
        Spread,
        Rapid,
        Laser
    }

}
