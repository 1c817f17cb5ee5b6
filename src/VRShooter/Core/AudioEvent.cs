/*
 * Lists the game's sound cues as an enum with explicit numbers grouped by source. Player and
 * weapon cues are below 20, enemies start at 20, the boss at 40, pickups at 60, mushrooms at 80,
 * and flow and UI at 100. The gaps leave room for new members.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace VRShooter.Core
{
    // ---------------- enums ----------------

    public enum AudioEvent
    {
        /// <summary>
        /// None is 0, so an unassigned AudioEvent reads as None.
        /// </summary>
        None = 0,

        //Player
        PlayerShoot = 1,
        PlayerHit = 2,
        PlayerDeath = 3,
        PlayerRespawn = 4,
        ShieldGained = 5,
        ShieldBroken = 6,

        //Rocket
        RocketLaunch = 7,
        /// <summary>
        /// RocketExplode is 10, but it is declared before 8 and 9. Values come from the numbers,
        /// not the declaration order.
        /// </summary>
        RocketExplode = 10,

        ThunderShot = 8,
        FireShot = 9,
        ThunderChain = 11,

        //Enemies
        EnemyHit = 20,
        EnemyDeath = 21,
        EnemyShoot = 22,
        EnemyDive = 23,
        EnemySpawn = 24,

        //Boss
        BossSpawn = 40,
        BossHit = 41,
        BossPhaseChange = 42,
        BossAttackTelegraph = 43,
        BossDeath = 44,
        BossSwing = 45,

        //Power ups
        PowerUpSpawn = 60,
        PowerUpCollect = 61,
        ExtraLife = 62,
        CoinCollect = 63,

        //Mushrooms
        MushroomHit = 80,
        MushroomDestroy = 81,
        MushroomFieldForm = 82,

        //UI / Flow
        LevelIntro = 100,
        LevelClear = 101,
        GameOver = 102,
        Victory = 103,
        ComboUp = 104,
        ExtendScore = 105,
        HighScore = 106,
        UIHover = 120,
        UIClick = 121,
        UIBack = 122,
        UIError = 123
    }
}
