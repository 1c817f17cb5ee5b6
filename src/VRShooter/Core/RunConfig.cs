namespace VRShooter.Core
{
    /// <summary>
    /// Static hand-off from the difficulty / level-select screens into the play scene.
    /// Set it before loading the play scene; GameManager consumes it on Start.
    /// </summary>
    public static class RunConfig
    {
        /// <summary>
        /// Read by GameManager.Start only while HasPendingRun is true.
        /// </summary>
        public static Difficulty PendingDifficulty { get; private set; }
        public static int PendingLevel { get; private set; }
        public static bool HasPendingRun { get; private set; }
        /// <summary>How many local players the pending run is for - 1 to 4.</summary>
        public static int PendingLocalPlayers = 1;

        public static void Set(Difficulty d, int level) => Set(d, level, 1);

        public static void Set(Difficulty d, int level, int localPlayers)
        {
            PendingDifficulty = d;
            PendingLevel = level;
            // Clamped to 1 to 4 here, and GameManager clamps it again.
            PendingLocalPlayers = UnityEngine.Mathf.Clamp(localPlayers, 1, 4);
            HasPendingRun = true;
        }

        /// <summary>
        /// Clears only the flag; the stored values stay but are ignored.
        /// </summary>
        public static void Clear() => HasPendingRun = false;
    }
}
