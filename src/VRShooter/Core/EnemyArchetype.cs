/*
 * Names each enemy type with explicit numbers. Each family gets its own block of ten: ants from 0,
 * flies from 10, worms from 20 and craft from 30. The boss is set apart at 100.
 */
using UnityEngine;
using VRShooter.Core;
using VRShooter.Paths;
using VRShooter.Player;

namespace VRShooter.Core
{
    public enum EnemyArchetype
    {
        // Ants
        AntGrunt = 0,
        AntGreen = 1,
        AntBlue = 2,
        AntGold = 3,
        FireAnt = 4,
        // Flies
        BlueFly = 10,
        DragonFly = 11,
        ShooFly = 12,
        FlySkito = 13,
        // Worms
        Wormy = 20,
        SteelWorm = 21,
        Mini = 22,
        Frequency = 23,
        // Craft
        UAP = 30,
        Skull = 31,
        // Boss
        BossStinger = 100
    }
}
