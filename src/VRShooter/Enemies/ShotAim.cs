/*
 * Enumerates four aim choices for a shot, numbered from zero.
 */
using UnityEngine;
using VRShooter.Core;

using VRShooter.Player;

namespace VRShooter.Enemies
{
    public enum ShotAim
    {
        High, Low, Body, Wide
    }
}
