/*
 * Holds the core enums for bonus stages, build flavour, difficulty and game flow states. None set
 * numbers, so each counts from zero.
 */
namespace VRShooter.Core
{
    public enum BonusStageType
    {
        None,
        GoldFever,
        ChallengeSwarm,
        HatcheryRaid,
        UapConvoy,
        SporeHarvest
    }

    public enum BuildFlavor
    {
        Full,
        Demo
    }

    public enum Difficulty
    {
        Easy,
        Medium,
        Hard
    }

    public enum GameState
    {
        Boot,
        Menu,
        LevelIntro,
        Playing,
        Paused,
        LevelClear,
        BossIntro,
        GameOver,
        Victory
    }
}
