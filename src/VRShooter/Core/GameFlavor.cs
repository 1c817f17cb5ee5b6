using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Which build this is running: the DEMO or the full game. The demo has fewer standard
    /// stages before the end boss.
    /// </summary>
    public static class GameFlavor
    {
        /// <summary>Scripting define that marks the demo build.</summary>
        public const string DemoDefine = "INFEST_DEMO";

        /// <summary>
        /// Build identity for every exported log.
        /// </summary>
        public const int BuildNumber = 1;
        /// <summary>
        /// IsDemo and everything built on it follow this constant, not the define string above.
        /// </summary>
        const bool CompiledAsDemo = true;
        public const string BuildStamp = "INFEST-BUILD-STAMP-DEMO";

        /// <summary>
        /// With Interval 1, demo levels 1 and 2 both trigger bonuses, and 3 is the boss.
        /// </summary>
        public const int DemoStandardLevels = 2;
        /// <summary>
        /// With Interval 2, full-game bonuses come after levels 2 to 10, and 11 is the boss.
        /// </summary>
        public const int FullStandardLevels = 10;

        public static bool IsDemo => CompiledAsDemo;

        public static BuildFlavor Current => IsDemo ? BuildFlavor.Demo : BuildFlavor.Full;

        /// <summary>Standard stages in this build.</summary>
        public static int StandardLevels => IsDemo ? DemoStandardLevels : FullStandardLevels;

        /// <summary>Standard stages plus the one end boss. 3 in the demo, 11 in the full game.</summary>
        public static int TotalStages => StandardLevels + 1;

        /// <summary>Level number that reads as the boss. Defeating it is the only win.</summary>
        public static int BossStageNumber => TotalStages;

        public static string ProductName => IsDemo ? "INFEST DEMO" : "INFEST";
        public static string TitleBadge => IsDemo ? "DEMO" : "";
    }
}
