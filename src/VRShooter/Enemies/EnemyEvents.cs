using UnityEngine;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Lightweight publish/subscribe for enemy lifecycle events, so gameplay systems can react to
    /// kills and escapes without reaching into enemy code.
    /// </summary>
    public static class EnemyEvents
    {
        /// <summary>
        /// Score is passed separately from the enemy so handlers get the already-scaled value
        /// rather than reading the definition.
        /// </summary>
        public delegate void EnemyKilledHandler(EnemyBase enemy, int score);
        public delegate void EnemyEscapedHandler(EnemyBase enemy);

        public static event EnemyKilledHandler OnEnemyKilled;
        public static event EnemyEscapedHandler OnEnemyEscaped;

        public static void RaiseEnemyKilled(EnemyBase enemy, int score)
        {
            // A null-conditional invoke makes raising with no subscribers a no-op.
            OnEnemyKilled?.Invoke(enemy, score);
        }

        public static void RaiseEnemyEscaped(EnemyBase enemy)
        {
            OnEnemyEscaped?.Invoke(enemy);
        }
    }
}
