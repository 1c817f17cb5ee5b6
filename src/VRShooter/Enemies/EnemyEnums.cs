/*
 * Defines enemy states, behaviours and charge styles as plain enums numbered from zero.
 */
using UnityEngine;
using VRShooter.Paths;

namespace VRShooter.Enemies
{
    public enum EnemyState
    {
        /// <summary>
        /// Entering is zero, so an unassigned EnemyState reads as Entering.
        /// </summary>
        Entering,
        Settling,
        Formation,
        Diving,
        Circling,
        ShootingRun,
        Wandering,
        Chasing,
        WaitingToAttack,
        Dying
    }

    public enum EnemyBehaviour
    {
        FormationDiver,
        GroundWanderer,
        Chaser,
        Sniper,
        Drifter,
        Kamikaze
    }

    public enum ChargeStyle
    {
        SwoopReturn,   // dive, then climb back
        PassThrough    // fly on through
    }
}
