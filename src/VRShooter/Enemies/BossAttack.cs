/*
 * Enumerates the boss attack kinds, valued from zero in declaration order.
 */
using UnityEngine;

using VRShooter.Player;

namespace VRShooter.Enemies
{
    public enum BossAttack
    {
        SpreadVolley,
        AimedBurst,
        StrafeRun,
        SummonMinions,
        SlamDive,
        RadialBurst,
        MeleeStrike,
        PincerSpikes
    }
}
