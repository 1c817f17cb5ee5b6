using UnityEngine;
using VRShooter.Core;
using VRShooter.Player;

namespace VRShooter.Enemies
{
    /// <summary>
    /// Distance-based threat presentation: colour shifts from yellow (far) through orange to red
    /// (near), with pulse rate and scale climbing as the threat closes in.
    /// </summary>
    public static class ThreatDisplay
    {
        static readonly Color Far = new Color(1f, 0.86f, 0.16f);  // yellow
        static readonly Color Mid = new Color(1f, 0.46f, 0.04f);  // orange
        static readonly Color Near = new Color(1f, 0.10f, 0.06f); // red

        /// <summary>Distance at which the threat reads yellow, and below which it is red.</summary>
        public const float FarDistance = 26f;
        public const float NearDistance = 6.5f;

        /// <summary>0 = far away, 1 = point blank.</summary>
        public static float Urgency(float distance)
        {
            // Example: 26 or more gives 0, 6.5 or less gives 1, and 16.25 gives 0.5.
            return 1f - Mathf.Clamp01((distance - NearDistance) / (FarDistance - NearDistance));
        }

        public static Color ColorAt(float distance)
        {
            float u = Urgency(distance);
            // Urgency is split at 0.5 so orange sits exactly halfway, at 16.25 units.
            return u < 0.5f ? Color.Lerp(Far, Mid, u * 2f) : Color.Lerp(Mid, Near, (u - 0.5f) * 2f);
        }

        /// <summary>Pulse rate climbs with urgency so closing in is felt, not read off a meter.</summary>
        public static float PulseRateAt(float distance)
        {
            // Urgency is clamped, so the rate stays between 4.5 and 15.
            return Mathf.Lerp(4.5f, 15f, Urgency(distance));
        }

        public static float ScaleAt(float distance)
        {
            // Scale stays between 0.82 at range and 1.35 at point blank.
            return Mathf.Lerp(0.82f, 1.35f, Urgency(distance));
        }

        /// <summary>Distance to the nearest registered player, or the game manager's player as a fallback.</summary>
        public static float DistanceToPlayer(Transform enemy)
        {
            // A missing enemy or player reads as far, giving the calmest presentation rather than
            // an error.
            if (enemy == null) return FarDistance;

            Transform nearest = PlayerRegistry.NearestTo(enemy.position);
            if (nearest == null)
            {
                GameManager gm = GameManager.Instance;
                nearest = gm != null ? gm.playerTransform : null;
            }
            if (nearest == null) return FarDistance;
            return Vector3.Distance(enemy.position, nearest.position);
        }
    }
}
