using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// One archetype, one colour, used everywhere the player decides what to shoot first.
    /// Keeping these on a single table is what guarantees they always agree.
    ///
    /// The enemy's own model colour is NOT this. These are the INK used to letter its identity.
    /// </summary>
    public static class EnemyPalette
    {
        /// <summary>
        /// Each colour is built fresh per call; the values are the only shared table, so edit them
        /// here rather than at call sites.
        /// </summary>
        public static Color ForArchetype(EnemyArchetype archetype)
        {
            switch (archetype)
            {
                case EnemyArchetype.AntGrunt:       return new Color(0.62f, 0.42f, 0.95f); // Garage Carrier
                case EnemyArchetype.AntGreen:       return new Color(0.30f, 1.00f, 0.32f); // Grass Carrier
                case EnemyArchetype.AntBlue:        return new Color(0.22f, 0.62f, 1.00f); // Pond Carrier
                case EnemyArchetype.AntGold:        return new Color(1.00f, 0.80f, 0.16f); // Gold Carrier (bonus)
                case EnemyArchetype.FireAnt:        return new Color(1.00f, 0.34f, 0.06f); // Fire Soldier
                case EnemyArchetype.BlueFly:        return new Color(0.34f, 0.72f, 1.00f); // Blue Fly
                case EnemyArchetype.DragonFly:      return new Color(0.10f, 1.00f, 0.82f); // Dragonfly Ace
                case EnemyArchetype.ShooFly:        return new Color(0.85f, 0.30f, 1.00f); // Shoo Fly Striker
                case EnemyArchetype.FlySkito:       return new Color(1.00f, 0.24f, 0.52f); // Fly Skito
                case EnemyArchetype.Wormy:          return new Color(0.72f, 1.00f, 0.24f); // Green Worm
                case EnemyArchetype.SteelWorm:      return new Color(0.72f, 0.82f, 0.92f); // Old Worm
                case EnemyArchetype.UAP:            return new Color(0.40f, 1.00f, 0.90f); // Pearl Saucer
                case EnemyArchetype.Skull:          return new Color(0.94f, 0.94f, 1.00f); // Pale Skull
                case EnemyArchetype.BossStinger:    return new Color(1.00f, 0.20f, 0.24f); // Stinger Queen
                // Any archetype not listed, including ones added later, falls back to this pale
                // lavender.
                default:                            return new Color(0.85f, 0.85f, 1.00f);
            }
        }
    }
}
