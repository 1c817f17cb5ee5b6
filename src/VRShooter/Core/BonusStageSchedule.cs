using UnityEngine;

namespace VRShooter.Core
{
    // Pure rule for when bonus stages fire. One at the end of every N cleared levels, in a fixed
    // order, and never on or past the boss stage.
    //
    // Full game: N = 2, so a bonus lands after levels 2, 4, 6, 8 and 10.
    // The demo keeps N = 1 to squeeze two bonus beats into its short set.
    public static class BonusStageSchedule
    {
        static readonly BonusStageType[] Full =
        {
            BonusStageType.GoldFever,
            BonusStageType.ChallengeSwarm,
            BonusStageType.HatcheryRaid,
            BonusStageType.UapConvoy,
            BonusStageType.SporeHarvest,
        };

        static readonly BonusStageType[] Demo =
        {
            BonusStageType.GoldFever,
            BonusStageType.ChallengeSwarm,
        };

        static int Interval => GameFlavor.IsDemo ? 1 : 2;

        /// How many bonus stages this build actually contains.
        public static int Count => GameFlavor.IsDemo ? Demo.Length : Full.Length;

        /// Bonus that opens the intermission after this level, or None on a regular cadence stop.
        /// <param name="clearedLevel">The 1-based level just completed (before the level-up).</param>
        public static BonusStageType After(int clearedLevel)
        {
            // Zero means the level is off cadence, at or past the boss, or beyond the list; all of
            // those yield None.
            int round = RoundNumber(clearedLevel);
            if (round <= 0) return BonusStageType.None;

            // The order table must match the one RoundNumber checked, or index could land outside
            // it.
            var order = GameFlavor.IsDemo ? Demo : Full;
            int index = round - 1;
            return index < order.Length ? order[index] : BonusStageType.None;
        }

        /// Which bonus round this is, 1-based, so its rewards can be boosted. 0 when not on cadence.
        public static int RoundNumber(int clearedLevel)
        {
            // Levels of zero or below, and any level not a multiple of Interval, are never bonus
            // stops.
            if (clearedLevel <= 0 || clearedLevel % Interval != 0) return 0;
            // At or past the boss number no bonus fires, even when the division would give a valid
            // round.
            if (clearedLevel >= GameFlavor.BossStageNumber) return 0;
            // Full game: level 6 gives round 3, HatcheryRaid. Demo: level 2 gives round 2,
            // ChallengeSwarm.
            int round = clearedLevel / Interval;
            var order = GameFlavor.IsDemo ? Demo : Full;
            // Rounds past the end of the list give 0 rather than repeating or wrapping.
            return round <= order.Length ? round : 0;
        }

        /// <summary>
        /// None and any unlisted value fall through to the generic title.
        /// </summary>
        public static string TitleOf(BonusStageType type)
        {
            switch (type)
            {
                case BonusStageType.GoldFever: return "GOLD FEVER";
                case BonusStageType.ChallengeSwarm: return "CHALLENGE STAGE";
                case BonusStageType.HatcheryRaid: return "HATCHERY RAID";
                case BonusStageType.UapConvoy: return "CONVOY";
                case BonusStageType.SporeHarvest: return "SPORE HARVEST";
                default: return "BONUS STAGE";
            }
        }

        /// <summary>
        /// Types without a brief return an empty string, so callers should handle a blank line.
        /// </summary>
        public static string BriefOf(BonusStageType type)
        {
            switch (type)
            {
                case BonusStageType.GoldFever: return "A GOLD ANT HIDES IN THE FIELD";
                case BonusStageType.ChallengeSwarm: return "THEY WILL NOT FIGHT BACK";
                case BonusStageType.HatcheryRaid: return "POP THE EGGS BEFORE THEY BURROW";
                case BonusStageType.UapConvoy: return "HIGH VALUE - HIGH SPEED";
                case BonusStageType.SporeHarvest: return "CHAIN HITS TO MULTIPLY";
                default: return "";
            }
        }
    }
}
