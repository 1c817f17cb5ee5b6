/*
 * Evaluates a smooth 2D curve through ordered control points, open or looped, using centripetal
 * Catmull-Rom segments. GetPoint spreads its 0..1 parameter evenly over segments, so equal steps
 * in t do not cover equal distances. Precompute samples GetPoint into a cumulative arc-length
 * table, and GetPointAtDistance searches that table to move along the path at even speed. The
 * table is built lazily on the first length or distance query and never rebuilt, and the point
 * list is kept by reference, so later edits to the list leave the cached lengths stale.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRShooter.Paths
{
    public class FlightPath
    {
        private readonly List<Vector2> _points;
        private readonly bool _isLoop;
        private float[] _cumulative;
        private const int SamplesPerSegment = 40;
        private const float KnotAlpha = 0.5f;
        private float _totalLength = -1f;

        public FlightPath(List<Vector2> points, bool isLoop = false)
        {
            _points = points ?? new List<Vector2>();
            _isLoop = isLoop;
        }

        public int PointCount => _points.Count;

        public float TotalLength
        {
            get
            {
                if (_totalLength < 0) Precompute();
                return _totalLength;
            }
        }

        public Vector2 GetPoint(float t)
        {
            if (_points.Count == 0) return Vector2.zero;
            if (_points.Count == 1) return _points[0];

            // An open path of n points has n-1 segments, and a loop adds one that closes back to
            // the first point. For example, 5 open points give 4 segments, and t = 0.6 gives
            // sampled 2.4, segment 2 and localT 0.4.
            int segmentCount = _points.Count - (_isLoop ? 0 : 1);
            if (segmentCount <= 0) return _points[0];

            float sampled = Mathf.Clamp01(t) * segmentCount;
            int segment = Mathf.FloorToInt(sampled);
            float localT = sampled - segment;

            // t == 1 lands exactly on the end of the path.
            if (segment >= segmentCount)
                return _isLoop ? _points[0] : _points[_points.Count - 1];

            Vector2 p0, p1, p2, p3;
            if (_isLoop)
            {
                int n = _points.Count;
                p0 = _points[(segment - 1 + n) % n];
                p1 = _points[segment % n];
                p2 = _points[(segment + 1) % n];
                p3 = _points[(segment + 2) % n];
            }
            else
            {
                p1 = _points[segment];
                p2 = _points[segment + 1];
                // Open ends get a phantom neighbour by reflecting across the end point: p1 (0,0)
                // and p2 (2,0) give p0 (-2,0), so the end segments still curve smoothly.
                p0 = segment == 0 ? p1 + (p1 - p2) : _points[segment - 1];
                p3 = segment + 2 >= _points.Count
                    ? _points[^1] + (_points[^1] - _points[^2])
                    : _points[segment + 2];
            }

            return CatmullRom(p0, p1, p2, p3, localT);
        }

        private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float localT)
        {
            // Knots are spaced by the square root of chord length, and localT is mapped linearly
            // into the t1..t2 span before the three-level blend evaluates the segment between p1
            // and p2.
            float t0 = 0f;
            float t1 = t0 + KnotDelta(p0, p1);
            float t2 = t1 + KnotDelta(p1, p2);
            float t3 = t2 + KnotDelta(p2, p3);

            if (t2 - t1 < 0.000001f) return p1;

            float x = Mathf.Lerp(t1, t2, Mathf.Clamp01(localT));

            Vector2 a1 = Blend(p0, p1, t0, t1, x);
            Vector2 a2 = Blend(p1, p2, t1, t2, x);
            Vector2 a3 = Blend(p2, p3, t2, t3, x);
            Vector2 b1 = Blend(a1, a2, t0, t2, x);
            Vector2 b2 = Blend(a2, a3, t1, t3, x);
            return Blend(b1, b2, t1, t2, x);
        }

        private static float KnotDelta(Vector2 a, Vector2 b)
        {
            // The floor keeps knots strictly increasing when neighbouring points coincide, so no
            // blend span collapses to zero; a distance of 4 gives a delta of 2.
            return Mathf.Max(Mathf.Pow(Vector2.Distance(a, b), KnotAlpha), 0.0001f);
        }

        private static Vector2 Blend(Vector2 a, Vector2 b, float ta, float tb, float t)
        {
            float span = tb - ta;
            if (Mathf.Abs(span) < 0.000001f) return a;
            float u = (t - ta) / span;
            return a * (1f - u) + b * u;
        }

        private void Precompute()
        {
            if (_points.Count < 2)
            {
                _totalLength = 0f;
                _cumulative = new[] { 0f };
                return;
            }

            // Rough path length used only to size the LUT, so the sample
            // spacing stays tighter than ~5cm — a fixed count would stretch
            // and become granular on the sweep paths that cover the whole
            // playfield, which are the ones that must stay gap-free.
            float roughLength = 0f;
            for (int i = 1; i < _points.Count; i++)
            {
                roughLength += Vector2.Distance(_points[i - 1], _points[i]);
            }

            if (_isLoop && _points.Count > 1)
            {
                roughLength += Vector2.Distance(_points[^1], _points[0]);
            }

            // For example, a rough length of 100 gives 2000 spacing samples; with 8 points the
            // per-segment minimum is 320, so 2000 samples are taken.
            int spacingSamples = Mathf.CeilToInt(roughLength / 0.05f);
            int samples = Mathf.Clamp(Mathf.Max(_points.Count * SamplesPerSegment, spacingSamples), 2, 20000);
            // Entry i holds the arc length from the start up to t = i / samples.
            _cumulative = new float[samples + 1];
            _cumulative[0] = 0f;

            Vector2 last = GetPoint(0f);
            for (int i = 1; i <= samples; i++)
            {
                Vector2 point = GetPoint(i / (float)samples);
                _cumulative[i] = _cumulative[i - 1] + Vector2.Distance(last, point);
                last = point;
            }

            _totalLength = _cumulative[^1];
        }

        public Vector2 GetPointAtDistance(float distance)
        {
            if (_totalLength < 0) Precompute();

            if (_totalLength <= 0f)
                return _points.Count > 0 ? _points[0] : Vector2.zero;

            distance = Mathf.Clamp(distance, 0f, _totalLength);

            int low = 0;
            int high = _cumulative.Length - 1;
            // The loop keeps _cumulative[low] <= distance and narrows until high is low + 1; the
            // clamp above keeps distance inside the table.
            while (low < high - 1)
            {
                int mid = (low + high) / 2;
                if (_cumulative[mid] <= distance)
                    low = mid;
                else
                    high = mid;
            }

            float startDistance = _cumulative[low];
            float endDistance = _cumulative[high];
            float span = endDistance - startDistance;
            float localT = span > 0.0001f ? (distance - startDistance) / span : 0f;

            // Samples are evenly spaced in t, so a table index divided by the sample count
            // converts back to a curve parameter.
            float denominator = _cumulative.Length - 1;
            float a = low / denominator;
            float b = high / denominator;
            return GetPoint(Mathf.Lerp(a, b, localT));
        }

        public Vector2 GetDirectionAtDistance(float distance)
        {
            // Samples 0.35 on either side; near the ends the window is clipped to the path, and if
            // both samples coincide the result falls back to Vector2.up.
            Vector2 before = GetPointAtDistance(Mathf.Max(0f, distance - 0.35f));
            Vector2 after = GetPointAtDistance(Mathf.Min(TotalLength, distance + 0.35f));
            Vector2 dir = after - before;
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.up;
        }

        public float GetCurvatureAtDistance(float distance)
        {
            Vector2 prev = GetDirectionAtDistance(Mathf.Max(0f, distance - 0.8f));
            Vector2 next = GetDirectionAtDistance(Mathf.Min(TotalLength, distance + 0.8f));
            // This is the cross product of two unit directions, the sine of the turn between them:
            // positive for a counter-clockwise turn, negative for clockwise, and near zero on
            // straight stretches.
            return prev.x * next.y - prev.y * next.x;
        }
    }
}
