/*
 * Turns a point count, a playfield and a seed into 2D placement positions. Generate splits the
 * count into a perimeter share and a core share, and lays the core out with one geometric recipe.
 * Each recipe works in fractions of an inset field, and FillScatter tops the core up with spaced
 * random points. BuildPerimeter and AddSide then build a rim that goes in front of the core
 * points. One System.Random, seeded once, feeds every step in that order, so equal inputs
 * reproduce the list, and adding or reordering draws shifts every later point. The returned list
 * always holds exactly the clamped count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRShooter.Paths;

namespace VRShooter.Mushrooms
{
    /// <summary>
    /// Generates deliberate, varied arrangement layouts rather than noise.
    /// Every pattern is built from clear geometry (grids, rings, diamonds,
    /// arrows...). A seeded perimeter run adds structure at the back and sides,
    /// and a light scatter fills any remainder.
    /// </summary>
    public static class MushroomPatternGenerator
    {
        /// <summary>
        /// Candidates for Random. There are 13 entries, so seed 27 picks index 27 % 13 = 1, which
        /// is Diamond. Random itself is not in the list, so resolving it can never give Random
        /// back.
        /// </summary>
        private static readonly MushroomPatternType[] All =
        {
            MushroomPatternType.Grid,       MushroomPatternType.Diamond,
            MushroomPatternType.Spiral,     MushroomPatternType.Rings,
            MushroomPatternType.Checkerboard, MushroomPatternType.Cross,
            MushroomPatternType.Clusters,   MushroomPatternType.Arrow,
            MushroomPatternType.SineWave,   MushroomPatternType.Fortress,
            MushroomPatternType.Corridors,  MushroomPatternType.Honeycomb,
            MushroomPatternType.Scatter,
        };

        /// <summary>
        /// Returns the perimeter points followed by the core points. A negative count becomes 0,
        /// and a count of 0 gives an empty list because every case and both helpers stop at a
        /// target of zero.
        /// </summary>
        public static List<Vector2> Generate(MushroomPatternType type, int count,
                                             PlayfieldBounds b, int seed)
        {
            count = Mathf.Max(0, count);
            // Random picks a pattern from the seed, so the same seed always gives the same shape.
            // Abs keeps the index non-negative; int.MinValue would still overflow Abs.
            if (type == MushroomPatternType.Random) type = All[Mathf.Abs(seed) % All.Length];

            // Inset from the bounds so shapes have volume, not a thin strip.
            var field = new PlayfieldBounds
            {
                minX = b.minX + 1f,
                maxX = b.maxX - 1f,
                nearZ = b.nearZ + b.Depth * 0.08f,
                farZ  = b.farZ  - b.Depth * 0.05f,
            };
            // The single random stream for the whole call. Clusters, Scatter, FillScatter,
            // BuildPerimeter and AddSide draw from it in that order, so how many draws the pattern
            // and fill use changes the rim jitter for the same seed.
            var rng = new System.Random(seed);
            var pts = new List<Vector2>();

            int total = count;
            // Reserve perimeter nodes (for 20 or more points) so there's always
            // edge structure.
            int perimeter = total >= 20
                ? Mathf.Clamp(Mathf.RoundToInt(total * 0.32f), 10, total / 2) : 0;
            // Worked split: 30 points gives round(9.6) = 10 perimeter and a core of 20. For 20
            // points, round(6.4) = 6 is raised to the floor of 10, which is also the total/2 cap.
            // For 100 points the perimeter is 32 and the core 68. Below 20, everything goes to the
            // core.
            int core = total - perimeter;
            // From here on, count is the core target used by every case and by FillScatter, while
            // total keeps the caller's number.
            count = core;

            switch (type)
            {
                // With a core of 20, sqrt(30) ≈ 5.48 gives 6 columns and ceil(20/6) = 4 rows. That
                // makes 24 cells, so the last row takes only 2 points. Points sit at cell centres,
                // so none lands on the inset edge.
                case MushroomPatternType.Grid:
                {
                    // Near-square grid, filled row by row.
                    int cols = Mathf.Max(2, Mathf.CeilToInt(Mathf.Sqrt(count * 1.5f)));
                    int rows = Mathf.Max(2, Mathf.CeilToInt(count / (float)cols));
                    for (int r = 0; r < rows && pts.Count < count; r++)
                        for (int c = 0; c < cols && pts.Count < count; c++)
                            pts.Add(field.Lerp((c + 0.5f) / cols, (r + 0.5f) / rows));
                    break;
                }
                case MushroomPatternType.Diamond:
                {
                    // Each ring puts up to four points on the two centre axes at distance t*0.45.
                    // Because t = (k+1)/(rings+1), no ring reaches the centre or the edge. A core
                    // of 20 gives 5 rings with t from 1/6 to 5/6.
                    int rings = Mathf.Max(2, Mathf.CeilToInt(count / 4f));
                    for (int k = 0; k < rings && pts.Count < count; k++)
                    {
                        float t = (k + 1) / (float)(rings + 1);
                        pts.Add(field.Lerp(0.5f, 0.5f + t * 0.45f));
                        if (pts.Count < count) pts.Add(field.Lerp(0.5f + t * 0.45f, 0.5f));
                        if (pts.Count < count) pts.Add(field.Lerp(0.5f, 0.5f - t * 0.45f));
                        if (pts.Count < count) pts.Add(field.Lerp(0.5f - t * 0.45f, 0.5f));
                    }
                    break;
                }
                case MushroomPatternType.Spiral:
                {
                    float turns = 2.5f;
                    for (int i = 0; i < count; i++)
                    {
                        // t runs from 0 to 1 inclusive. Max(1, ...) avoids dividing by zero for a
                        // single point, which then sits at t = 0 with radius 0.08. Over 2.5 turns
                        // the radius grows linearly to 0.46, so the fractions stay within 0.04 to
                        // 0.96.
                        float t = i / (float)Mathf.Max(1, count - 1);
                        float a = t * turns * Mathf.PI * 2f;
                        float rad = Mathf.Lerp(0.08f, 0.46f, t);
                        pts.Add(field.Lerp(0.5f + Mathf.Cos(a) * rad, 0.5f + Mathf.Sin(a) * rad));
                    }
                    break;
                }
                case MushroomPatternType.Rings:
                {
                    int rings = 3;
                    // There are three concentric rings with radii 0.16, 0.31 and 0.46, each
                    // rotated 0.4 rad further than the last. Since per rounds count/3 down, a core
                    // of 20 yields 18 points and FillScatter adds the other 2.
                    int per = Mathf.Max(3, count / rings);
                    for (int k = 0; k < rings && pts.Count < count; k++)
                    {
                        float rad = Mathf.Lerp(0.16f, 0.46f, k / (float)(rings - 1));
                        for (int i = 0; i < per && pts.Count < count; i++)
                        {
                            float a = (i / (float)per) * Mathf.PI * 2f + k * 0.4f;
                            pts.Add(field.Lerp(0.5f + Mathf.Cos(a) * rad,
                                               0.5f + Mathf.Sin(a) * rad));
                        }
                    }
                    break;
                }
                case MushroomPatternType.Checkerboard:
                {
                    // Only cells where r + c is even are kept, about half of cols², which is
                    // roughly 1.5 times count. Filling in row order therefore stops early. A core
                    // of 20 gives 8×8 cells and 32 kept cells at 4 per row, so only rows 0 to 4
                    // are used.
                    int cols = Mathf.Max(3, Mathf.CeilToInt(Mathf.Sqrt(count * 3f)));
                    int rows = cols;
                    for (int r = 0; r < rows && pts.Count < count; r++)
                        for (int c = 0; c < cols && pts.Count < count; c++)
                            if ((r + c) % 2 == 0)
                                pts.Add(field.Lerp((c + 0.5f) / cols, (r + 0.5f) / rows));
                    break;
                }
                case MushroomPatternType.Cross:
                {
                    // Each step adds one point on the vertical centre line and one on the
                    // horizontal line at the same t, so the cross holds at most 2*half points. A
                    // core of 20 gives half = 5, which is 10 cross points, and FillScatter
                    // supplies the rest.
                    int half = Mathf.Max(2, count / 4);
                    for (int i = 0; i < half && pts.Count < count; i++)
                    {
                        float t = (i + 0.5f) / half;
                        pts.Add(field.Lerp(0.5f, t));
                        if (pts.Count < count) pts.Add(field.Lerp(t, 0.5f));
                    }
                    break;
                }
                case MushroomPatternType.Clusters:
                {
                    // Groups of up to five points form around centres drawn in 0.15 to 0.85. Each
                    // point is jittered by up to ±0.06 and clamped to 0 to 1, so it stays in the
                    // field. A core of 20 makes 4 groups of 5, and the last group is capped at
                    // whatever remains.
                    int groups = Mathf.Max(2, count / 5);
                    for (int g = 0; g < groups && pts.Count < count; g++)
                    {
                        float cx = (float)rng.NextDouble() * 0.7f + 0.15f;
                        float cz = (float)rng.NextDouble() * 0.7f + 0.15f;
                        int inGroup = Mathf.Min(5, count - pts.Count);
                        for (int i = 0; i < inGroup; i++)
                        {
                            float jx = ((float)rng.NextDouble() - 0.5f) * 0.12f;
                            float jz = ((float)rng.NextDouble() - 0.5f) * 0.12f;
                            pts.Add(field.Lerp(Mathf.Clamp01(cx + jx), Mathf.Clamp01(cz + jz)));
                        }
                    }
                    break;
                }
                case MushroomPatternType.Arrow:
                {
                    // Points come in mirrored pairs about the centre line. As t goes from 0 to 1,
                    // the spread widens from 0.04 to 0.42 while the second fraction moves from
                    // 0.85 to 0.2, so the tip sits at 0.85. Because half is at least 3, half - 1
                    // is never zero. A core of 20 gives 6 pairs, or 12 points.
                    int half = Mathf.Max(3, count / 3);
                    for (int i = 0; i < half && pts.Count < count; i++)
                    {
                        float t = i / (float)(half - 1);
                        float spread = Mathf.Lerp(0.04f, 0.42f, t);
                        pts.Add(field.Lerp(0.5f - spread, 0.85f - t * 0.65f));
                        if (pts.Count < count) pts.Add(field.Lerp(0.5f + spread, 0.85f - t * 0.65f));
                    }
                    break;
                }
                case MushroomPatternType.SineWave:
                {
                    int lanes = 3;
                    // The three lanes sit at 0.22, 0.5 and 0.78. Each lane is one full sine period
                    // across 0.06 to 0.94, with amplitude 0.09 and a phase one radian later than
                    // the lane before. A minimum of 3 per lane keeps perLane - 1 non-zero.
                    int perLane = Mathf.Max(3, count / lanes);
                    for (int lane = 0; lane < lanes && pts.Count < count; lane++)
                    {
                        float zBase = Mathf.Lerp(0.22f, 0.78f, lane / (float)(lanes - 1));
                        for (int i = 0; i < perLane && pts.Count < count; i++)
                        {
                            float x = i / (float)(perLane - 1);
                            float z = zBase + Mathf.Sin(x * Mathf.PI * 2f + lane) * 0.09f;
                            pts.Add(field.Lerp(Mathf.Lerp(0.06f, 0.94f, x), Mathf.Clamp01(z)));
                        }
                    }
                    break;
                }
                case MushroomPatternType.Fortress:
                {
                    // Hollow square wall.
                    int perSide = Mathf.Max(3, count / 4);
                    // Points are dealt round-robin to all four walls, so a short budget spreads
                    // evenly rather than finishing one wall first. A core of 20 gives 5 per wall
                    // on a square spanning 0.18 to 0.82 by 0.28 to 0.76.
                    for (int i = 0; i < perSide && pts.Count < count; i++)
                    {
                        float t = (i + 0.5f) / perSide;
                        pts.Add(field.Lerp(Mathf.Lerp(0.18f, 0.82f, t), 0.76f));      // front wall
                        if (pts.Count < count) pts.Add(field.Lerp(0.82f, Mathf.Lerp(0.76f, 0.28f, t))); // right
                        if (pts.Count < count) pts.Add(field.Lerp(Mathf.Lerp(0.82f, 0.18f, t), 0.28f)); // back
                        if (pts.Count < count) pts.Add(field.Lerp(0.18f, Mathf.Lerp(0.28f, 0.76f, t))); // left
                    }
                    break;
                }
                case MushroomPatternType.Corridors:
                {
                    int cols = 4;
                    // The columns sit at 0.14, 0.38, 0.62 and 0.86, each running from 0.2 to 0.8.
                    // Columns fill one after another, so with the floor of 3 per column, a core of
                    // 8 fills two columns and puts 2 points in the third.
                    int perCol = Mathf.Max(3, count / cols);
                    for (int c = 0; c < cols && pts.Count < count; c++)
                    {
                        float x = Mathf.Lerp(0.14f, 0.86f, c / (float)(cols - 1));
                        for (int i = 0; i < perCol && pts.Count < count; i++)
                        {
                            float t = (i + 0.5f) / perCol;
                            // Alternate which end of the corridor each column starts at.
                            float z = (c % 2 == 0) ? t : 1f - t;
                            pts.Add(field.Lerp(x, Mathf.Lerp(0.2f, 0.8f, z)));
                        }
                    }
                    break;
                }
                case MushroomPatternType.Honeycomb:
                {
                    // Odd rows shift right by half a cell, so their last cell reaches a fraction
                    // of 1, and the check drops any cell that passes it. Skipped cells are not
                    // replaced here, so FillScatter covers any shortfall. A core of 20 gives 6
                    // columns and 4 rows.
                    int cols = Mathf.Max(3, Mathf.CeilToInt(Mathf.Sqrt(count * 1.4f)));
                    int rows = Mathf.Max(2, Mathf.CeilToInt(count / (float)cols));
                    for (int r = 0; r < rows && pts.Count < count; r++)
                    {
                        float offset = (r % 2 == 0) ? 0f : 0.5f / cols;
                        for (int c = 0; c < cols && pts.Count < count; c++)
                        {
                            float x = (c + 0.5f) / cols + offset;
                            if (x > 1f) continue;
                            pts.Add(field.Lerp(x, (r + 0.5f) / rows));
                        }
                    }
                    break;
                }
                default: // Scatter
                {
                    int guard = 0;
                    float minSep = 2f;
                    // Rejection sampling keeps a fixed 2-unit gap, measured between mapped points
                    // rather than fractions. Attempts are capped at 60 per target point, after
                    // which FillScatter continues with its own spacing.
                    while (pts.Count < count && guard < count * 60)
                    {
                        guard++;
                        Vector2 w = field.Lerp((float)rng.NextDouble(), (float)rng.NextDouble());
                        bool ok = true;
                        for (int j = 0; j < pts.Count; j++)
                            if (Vector2.Distance(pts[j], w) < minSep) { ok = false; break; }
                        if (ok) pts.Add(w);
                    }
                    break;
                }
            }

            // Top up the core if the pattern came up short.
            FillScatter(pts, count, field, rng);

            // Perimeter points come first, pattern points after them.
            var all = BuildPerimeter(perimeter, field, rng);
            all.AddRange(pts);
            return all;
        }

        // ------------------------------------------------------------------
        private static void FillScatter(List<Vector2> pts, int targetCount,
                                        PlayfieldBounds field, System.Random rng)
        {
            // The first pass rejects any candidate closer than minSep to any point already
            // present, pattern points included. minSep is 5.5% of the smaller field dimension
            // clamped to 2..3.2, so a 40-unit side gives 2.2. After 100 attempts per target point,
            // the second loop adds unchecked points, so targetCount is always reached. The method
            // does nothing when the pattern already met its target.
            int guard = 0;
            float minSep = Mathf.Clamp(Mathf.Min(field.Width, field.Depth) * 0.055f, 2f, 3.2f);
            while (pts.Count < targetCount && guard < targetCount * 100)
            {
                guard++;
                Vector2 w = field.Lerp((float)rng.NextDouble(), (float)rng.NextDouble());
                bool ok = true;
                for (int j = 0; j < pts.Count; j++)
                    if (Vector2.Distance(pts[j], w) < minSep) { ok = false; break; }
                if (ok) pts.Add(w);
            }
            while (pts.Count < targetCount)
                pts.Add(field.Lerp((float)rng.NextDouble(), (float)rng.NextDouble()));
        }

        /// <summary>
        /// Points as a rim around the play area: a run across the far edge plus
        /// jittered runs up the two long sides. The front edge is left open.
        /// Callers append their pattern after the returned points.
        /// </summary>
        private static List<Vector2> BuildPerimeter(int count, PlayfieldBounds field, System.Random rng)
        {
            var result = new List<Vector2>(count);
            // Generate passes either 0 or at least 10 here, so a non-empty call always has room
            // for the back run of 4.
            if (count <= 0) return result;

            // Back wall gets the most.
            int back = Mathf.Max(4, Mathf.RoundToInt(count * 0.42f));
            // For 10 points, back = max(4, round(4.2)) = 4 and the remaining 6 split 3 and 3. For
            // 32 points, back = 13 and the remaining 19 split 9 left and 10 right, with the odd
            // point going right.
            int rest = count - back;
            int left = rest / 2;
            int right = rest - left;

            // Back edge: evenly spaced just inside the far wall, with lateral
            // jitter so it reads as organic cover, not a ruled line.
            for (int i = 0; i < back; i++)
            {
                float t = (i + 0.5f) / back;
                float x = Mathf.Lerp(field.minX, field.maxX, t);
                // Points sit within 0.55 of farZ and shift sideways by up to ±0.4. Because the
                // field is inset by 1 from the caller's bounds, that shift cannot carry x past the
                // original minX or maxX.
                float z = field.farZ - (float)rng.NextDouble() * 0.55f;
                float jx = ((float)rng.NextDouble() - 0.5f) * 0.8f;
                result.Add(new Vector2(x + jx, z));
            }

            // Side edges: run along each long side, hugging x = edge.
            AddSide(result, left, field.minX, field, rng);
            AddSide(result, right, field.maxX, field, rng);

            return result;
        }

        /// <summary>
        /// Spreads points from nearZ to farZ inclusive along one side, with a single point placed
        /// at the midpoint. Comparing edgeX with CentreX sends the 0 to 0.55 inset toward the
        /// middle. The ±0.4 depth jitter can carry the end points slightly past nearZ or farZ.
        /// </summary>
        private static void AddSide(List<Vector2> result, int count, float edgeX,
                                    PlayfieldBounds field, System.Random rng)
        {
            for (int i = 0; i < count; i++)
            {
                float t = count <= 1 ? 0.5f : (i / (float)(count - 1));
                float z = Mathf.Lerp(field.nearZ, field.farZ, t);
                // Sit a lateral step in from the wall, jittered so it isn't a rule.
                float inset = (float)rng.NextDouble() * 0.55f;
                float dirX = edgeX < field.CentreX ? 1f : -1f;
                float jz = ((float)rng.NextDouble() - 0.5f) * 0.8f;
                result.Add(new Vector2(edgeX + inset * dirX, z + jz));
            }
        }
    }
}
