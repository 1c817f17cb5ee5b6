using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Paths
{
    /// <summary>The rectangle of the playfield that flight paths are laid out in.</summary>
    [System.Serializable]
    public struct PlayfieldBounds
    {
        /// <summary>Left edge (negative X).</summary>
        public float minX;
        /// <summary>Right edge (positive X).</summary>
        public float maxX;
        /// <summary>Near the player's end of the field (lower Z).</summary>
        public float nearZ;
        /// <summary>Deep end of the field (higher Z).</summary>
        public float farZ;

        /// <summary>
        /// x is across the field and z is depth away from the player; paths store z in Vector2.y.
        /// </summary>
        public static PlayfieldBounds Default => new PlayfieldBounds
        {
            minX = -24f, maxX = 24f, nearZ = 4f, farZ = 78f
        };

        public float CentreX => (minX + maxX) * 0.5f;
        public float Width => maxX - minX;
        public float Depth => farZ - nearZ;

        /// <summary>World position of a normalised point: x 0..1 across, z near..far.</summary>
        public Vector2 Lerp(float xT, float zT) =>
            new Vector2(Mathf.Lerp(minX, maxX, xT), Mathf.Lerp(nearZ, farZ, zT));

        /// <summary>A reachable slice of the play space around where the player currently
        /// stands, rather than the whole field: centred across the field, at least
        /// 4 units wide and 6 deep, starting at least 4 units ahead of the player.
        /// <paramref name="halfWidth"/> is the half-width of the slice.</summary>
        public PlayfieldBounds Engagement(float playerZ, float near, float far, float halfWidth)
        {
            // The slice is always centred on the field centre, not on the player's x position.
            float cx = CentreX;
            PlayfieldBounds e = new PlayfieldBounds
            {
                minX = Mathf.Max(minX, cx - halfWidth),
                maxX = Mathf.Min(maxX, cx + halfWidth),
                nearZ = playerZ + Mathf.Max(4f, near),
                farZ = Mathf.Min(farZ, playerZ + far)
            };
            // The minimum sizes are enforced after clipping to the field and may extend past it.
            // farZ is pushed beyond the field's far edge when the player is close to it.
            if (e.maxX - e.minX < 4f) { e.minX = cx - 2f; e.maxX = cx + 2f; }
            if (e.farZ - e.nearZ < 6f) e.farZ = e.nearZ + 6f;
            return e;
        }
    }

    /// <summary>Pool of authored paths a wave can fly. Most of them start outside the
    /// play space, so a launching enemy arcs across the field rather than just
    /// drifting in.</summary>
    public static class PathLibrary
    {
        private static readonly PathShape[] AllShapes =
        {
            PathShape.LoopIn, PathShape.DoubleLoop, PathShape.FigureEight,
            PathShape.SweepArc, PathShape.SpiralIn, PathShape.Corkscrew,
            PathShape.ZigZag, PathShape.DiveBomb, PathShape.SideSweep, PathShape.CrossOver,
            PathShape.Cascade, PathShape.HeartLoop, PathShape.Horseshoe, PathShape.Helix,
            PathShape.Bounce, PathShape.StraightRush, PathShape.SplitV
        };

        public static PathShape RandomShape() => AllShapes[Random.Range(0, AllShapes.Length)];

        /// <summary>Flying path for a shape. <paramref name="endPoint"/> is where the enemy
        /// settles in the play space — waves and shoals each get a distinct formation spot.</summary>
        public static FlightPath Build(PathShape shape, PlayfieldBounds b, Vector2 endPoint, bool mirrored)
        {
            // Random means pick any shape at random.
            if (shape == PathShape.Random) shape = RandomShape();
            List<Vector2> points = Generate(shape, b, endPoint);

            if (mirrored)
            {
                float cx = b.CentreX;
                for (int i = 0; i < points.Count; i++)
                    points[i] = new Vector2(cx - (points[i].x - cx), points[i].y);
                // Mirroring flips across the field centre. The end point is restored afterwards,
                // so the enemy still lands on its own formation slot, not the mirrored one.
                points[points.Count - 1] = endPoint;
            }

            return new FlightPath(points, false);
        }

        private static List<Vector2> Generate(PathShape shape, PlayfieldBounds b, Vector2 end)
        {
            List<Vector2> p = new List<Vector2>();
            // Start points beyond the right edge and deep end, so entries begin out of view.
            float sx = b.maxX + 10f;
            float sz = b.farZ + 14f;

            switch (shape)
            {
                case PathShape.LoopIn:
                    p.Add(new Vector2(b.maxX * 0.8f, sz));
                    p.Add(b.Lerp(0.86f, 0.8f)); p.Add(b.Lerp(0.95f, 0.55f));
                    p.Add(b.Lerp(0.72f, 0.32f)); p.Add(b.Lerp(0.42f, 0.26f));
                    p.Add(b.Lerp(0.25f, 0.45f)); p.Add(b.Lerp(0.38f, 0.66f));
                    p.Add(end);
                    break;

                case PathShape.DoubleLoop:
                    p.Add(new Vector2(b.minX * 0.7f, sz));
                    p.Add(b.Lerp(0.22f, 0.82f)); p.Add(b.Lerp(0.05f, 0.62f));
                    p.Add(b.Lerp(0.28f, 0.5f)); p.Add(b.Lerp(0.46f, 0.66f));
                    p.Add(b.Lerp(0.7f, 0.52f)); p.Add(b.Lerp(0.92f, 0.36f));
                    p.Add(b.Lerp(0.66f, 0.24f)); p.Add(b.Lerp(0.44f, 0.4f));
                    p.Add(end);
                    break;

                case PathShape.FigureEight:
                    p.Add(new Vector2(b.CentreX, sz));
                    p.Add(b.Lerp(0.5f, 0.86f)); p.Add(b.Lerp(0.85f, 0.7f));
                    p.Add(b.Lerp(0.85f, 0.44f)); p.Add(b.Lerp(0.5f, 0.3f));
                    p.Add(b.Lerp(0.15f, 0.44f)); p.Add(b.Lerp(0.15f, 0.7f));
                    p.Add(b.Lerp(0.5f, 0.58f)); p.Add(end);
                    break;

                case PathShape.SweepArc:
                    p.Add(new Vector2(sx, b.farZ * 0.85f));
                    p.Add(b.Lerp(0.92f, 0.72f)); p.Add(b.Lerp(0.66f, 0.5f));
                    p.Add(b.Lerp(0.34f, 0.42f)); p.Add(b.Lerp(0.1f, 0.54f));
                    p.Add(end);
                    break;

                case PathShape.SpiralIn:
                {
                    p.Add(new Vector2(b.CentreX, sz));
                    int turns = 2;
                    int steps = 16;
                    // Uses steps+1 samples from 0 to 1 inclusive, so the spiral's final sample
                    // sits 42% of the way into the depth before heading to end.
                    for (int i = 0; i <= steps; i++)
                    {
                        float t = i / (float)steps;
                        float angle = t * turns * 2f * Mathf.PI;
                        float radius = Mathf.Lerp(1.0f, 0.12f, t);
                        p.Add(new Vector2(
                            b.CentreX + Mathf.Cos(angle) * radius * b.Width * 0.45f,
                            Mathf.Lerp(b.farZ, b.nearZ + b.Depth * 0.42f, t) + Mathf.Sin(angle) * radius * b.Depth * 0.16f));
                    }
                    p.Add(end);
                    break;
                }

                case PathShape.Corkscrew:
                {
                    // A side-to-side weave on the way in: reads as a corkscrew
                    // in perspective.
                    p.Add(new Vector2(b.CentreX, sz));
                    int steps = 14;
                    for (int i = 0; i <= steps; i++)
                    {
                        float t = i / (float)steps;
                        // Two full side-to-side cycles over 15 samples, ending back on the centre
                        // line.
                        float angle = t * Mathf.PI * 4f;
                        p.Add(new Vector2(
                            b.CentreX + Mathf.Sin(angle) * b.Width * 0.4f,
                            Mathf.Lerp(b.farZ, b.nearZ + b.Depth * 0.35f, t)));
                    }
                    p.Add(end);
                    break;
                }

                case PathShape.ZigZag:
                    p.Add(new Vector2(b.minX * 0.8f, sz));
                    p.Add(b.Lerp(0.12f, 0.84f)); p.Add(b.Lerp(0.86f, 0.72f));
                    p.Add(b.Lerp(0.14f, 0.6f)); p.Add(b.Lerp(0.86f, 0.48f));
                    p.Add(b.Lerp(0.2f, 0.38f)); p.Add(end);
                    break;

                case PathShape.DiveBomb:
                    // Holds off, then dips right to the player before settling.
                    p.Add(new Vector2(end.x, sz));
                    p.Add(new Vector2(end.x + b.Width * 0.06f, b.farZ * 0.72f));
                    p.Add(new Vector2(end.x - b.Width * 0.04f, b.nearZ + b.Depth * 0.18f));
                    p.Add(new Vector2(end.x + b.Width * 0.16f, b.nearZ + b.Depth * 0.1f));
                    p.Add(b.Lerp(0.5f, 0.55f));
                    p.Add(end);
                    break;

                case PathShape.SideSweep:
                    p.Add(new Vector2(sx, b.nearZ + b.Depth * 0.3f));
                    p.Add(b.Lerp(0.8f, 0.26f)); p.Add(b.Lerp(0.5f, 0.34f));
                    p.Add(b.Lerp(0.2f, 0.26f)); p.Add(b.Lerp(0.06f, 0.46f));
                    p.Add(end);
                    break;

                case PathShape.CrossOver:
                    p.Add(new Vector2(b.minX - 6f, b.farZ * 0.9f));
                    p.Add(b.Lerp(0.2f, 0.78f)); p.Add(b.Lerp(0.55f, 0.6f));
                    p.Add(b.Lerp(0.88f, 0.44f)); p.Add(b.Lerp(0.6f, 0.3f));
                    p.Add(end);
                    break;

                case PathShape.Cascade:
                    p.Add(new Vector2(b.maxX * 0.9f, sz));
                    p.Add(b.Lerp(0.88f, 0.8f)); p.Add(b.Lerp(0.64f, 0.78f));
                    p.Add(b.Lerp(0.62f, 0.6f)); p.Add(b.Lerp(0.4f, 0.58f));
                    p.Add(b.Lerp(0.38f, 0.4f)); p.Add(end);
                    break;

                case PathShape.HeartLoop:
                {
                    // A heart-shaped curve traced through the field.
                    p.Add(new Vector2(b.CentreX, sz));
                    int steps = 20;
                    for (int i = 0; i <= steps; i++)
                    {
                        // Uses the classic heart curve, with x in ±16 and z roughly -17..12. The
                        // curve is divided by 16 and scaled to 42% of the width and 30% of the
                        // depth around 55% of the depth.
                        float t = 2f * Mathf.PI * (i / (float)steps) - Mathf.PI * 0.5f; // start near the cusp
                        float hx = 16f * Mathf.Pow(Mathf.Sin(t), 3f);
                        float hz =
                            13f * Mathf.Cos(t) -
                            5f * Mathf.Cos(2f * t) -
                            2f * Mathf.Cos(3f * t) -
                            Mathf.Cos(4f * t);
                        p.Add(new Vector2(b.CentreX + hx / 16f * b.Width * 0.42f,
                                          b.nearZ + b.Depth * 0.55f + hz / 16f * b.Depth * 0.30f));
                    }
                    p.Add(end);
                    break;
                }

                case PathShape.Horseshoe:
                    // Swoops across, around at the deep end, back over the top.
                    p.Add(new Vector2(b.maxX + 8f, b.farZ * 0.8f));
                    p.Add(b.Lerp(0.95f, 0.7f)); p.Add(b.Lerp(0.9f, 0.4f));
                    p.Add(b.Lerp(0.65f, 0.22f)); p.Add(b.Lerp(0.35f, 0.22f));
                    p.Add(b.Lerp(0.1f, 0.4f)); p.Add(b.Lerp(0.06f, 0.66f));
                    p.Add(end);
                    break;

                case PathShape.Helix:
                {
                    // Tight corkscrew that closes on the end point.
                    p.Add(new Vector2(b.CentreX, sz));
                    int steps = 18;
                    for (int i = 0; i <= steps; i++)
                    {
                        float t = i / (float)steps;
                        // Three full turns while the radius shrinks from 0.45 to 0.18 of the
                        // width.
                        float angle = t * Mathf.PI * 6f;
                        float radius = Mathf.Lerp(0.45f, 0.18f, t);
                        p.Add(new Vector2(
                            b.CentreX + Mathf.Cos(angle) * radius * b.Width,
                            Mathf.Lerp(b.farZ, b.nearZ + b.Depth * 0.4f, t)));
                    }
                    p.Add(end);
                    break;
                }

                case PathShape.Bounce:
                    p.Add(new Vector2(b.minX * 0.9f, sz));
                    p.Add(b.Lerp(0.02f, 0.8f)); p.Add(b.Lerp(0.98f, 0.66f));
                    p.Add(b.Lerp(0.02f, 0.52f)); p.Add(b.Lerp(0.98f, 0.4f));
                    p.Add(b.Lerp(0.5f, 0.34f)); p.Add(end);
                    break;

                case PathShape.StraightRush:
                    p.Add(new Vector2(end.x, sz));
                    p.Add(new Vector2(end.x, b.farZ * 0.7f));
                    p.Add(new Vector2(end.x, b.nearZ + b.Depth * 0.55f));
                    p.Add(end);
                    break;

                case PathShape.SplitV:
                    // Comes in down the middle, swings out to the side, then arcs to its spot.
                    p.Add(new Vector2(b.CentreX, sz));
                    p.Add(b.Lerp(0.5f, 0.84f)); p.Add(b.Lerp(0.92f, 0.62f));
                    p.Add(b.Lerp(0.72f, 0.4f)); p.Add(b.Lerp(0.5f, 0.34f));
                    p.Add(end);
                    break;

                // Fallback for any shape not listed: a straight drop to mid-depth, then to the end
                // point.
                default:
                    p.Add(new Vector2(end.x, sz));
                    p.Add(new Vector2(end.x, b.nearZ + b.Depth * 0.5f));
                    p.Add(end);
                    break;
            }

            return p;
        }

        /// <summary>Break-off path: from an enemy's formation slot to the player, around
        /// them, and back to its slot on the return.</summary>
        public static FlightPath BuildDive(PlayfieldBounds b, Vector2 from, Vector2 playerPos, Vector2 returnTo)
        {
            List<Vector2> p = new List<Vector2>();
            // A random side mirrors the whole dive so repeated dives don't all bank the same way.
            float side = Random.value < 0.5f ? -1f : 1f;

            p.Add(from);
            p.Add(new Vector2(from.x + side * b.Width * 0.10f, from.y - b.Depth * 0.1f));
            p.Add(new Vector2(Mathf.Lerp(from.x, playerPos.x, 0.6f) + side * b.Width * 0.16f,
                              Mathf.Lerp(from.y, playerPos.y, 0.55f)));
            p.Add(playerPos);
            // Overshoots 5 units past the player toward the near side before turning back.
            p.Add(new Vector2(playerPos.x + side * b.Width * 0.08f, playerPos.y - 5f));
            // The pass-through leaves the player's end of the field; the return legs
            // come back up, loop out across the field and re-form at their slots.
            p.Add(new Vector2(Mathf.Clamp(playerPos.x - side * b.Width * 0.42f, b.minX, b.maxX),
                              b.nearZ + b.Depth * 0.24f));
            p.Add(new Vector2(returnTo.x - side * b.Width * 0.12f,
                              Mathf.Lerp(b.nearZ, returnTo.y, 0.72f)));
            p.Add(returnTo);

            return new FlightPath(p, false);
        }

        /// <summary>Straight strafing pass through the player and on past them,
        /// out of the field.</summary>
        public static FlightPath BuildPassThrough(PlayfieldBounds b, Vector2 from, Vector2 playerPos, float exitDepth)
        {
            List<Vector2> p = new List<Vector2>();
            float side = Random.value < 0.5f ? -1f : 1f;

            p.Add(from);
            p.Add(new Vector2(Mathf.Lerp(from.x, playerPos.x, 0.45f) + side * b.Width * 0.1f,
                              Mathf.Lerp(from.y, playerPos.y, 0.42f)));
            p.Add(new Vector2(Mathf.Lerp(from.x, playerPos.x, 0.82f),
                              Mathf.Lerp(from.y, playerPos.y, 0.8f)));
            p.Add(playerPos);

            Vector2 away = playerPos - from;
            // If the enemy starts on the player, the exit defaults to -z, toward the player's near
            // end, to avoid normalising a zero vector.
            if (away.sqrMagnitude < 0.01f) away = new Vector2(0f, -1f);
            away.Normalize();
            p.Add(playerPos + away * (exitDepth * 0.45f));
            p.Add(playerPos + away * exitDepth);

            return new FlightPath(p, false);
        }
    }
}
