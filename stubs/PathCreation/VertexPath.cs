// Stand-in of the PathCreation library (own code, written from its callers in src): a BezierPath sampled finely into
// vertices, with point, rotation and closest-distance queries by distance along the path.
using UnityEngine;

namespace PathCreation
{
    public class VertexPath
    {
        // Target spacing of the samples, in path units, and the bounds on samples per segment.
        const float sampleSpacing = 0.02f;
        const int minSamplesPerSegment = 16;
        const int maxSamplesPerSegment = 4000;

        // Local-space samples; the owning transform (when there is one) places them in the world at query time.
        readonly Transform transform;
        readonly Vector3[] points;
        readonly Vector3[] tangents;
        readonly Vector3[] normals;
        readonly float[] distances; // distance along the path of each vertex; distances[0] = 0

        /// <summary>Length of the path in its local units.</summary>
        public float length { get; }

        internal VertexPath(BezierPath bezierPath, Transform transform)
        {
            this.transform = transform;
            var pts = new System.Collections.Generic.List<Vector3>();
            var tans = new System.Collections.Generic.List<Vector3>();
            int segments = bezierPath.NumSegments;
            for (int s = 0; s < segments; s++)
            {
                bezierPath.GetSegment(s, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3);
                float estimate = ((p3 - p0).magnitude + (p1 - p0).magnitude + (p2 - p1).magnitude + (p3 - p2).magnitude) / 2;
                int samples = Mathf.Clamp(Mathf.CeilToInt(estimate / sampleSpacing), minSamplesPerSegment, maxSamplesPerSegment);
                // Each segment adds its points from t = 0 up to (not including) t = 1; the path's very end is added after.
                for (int k = 0; k < samples; k++)
                {
                    float t = (float)k / samples;
                    pts.Add(BezierPath.Evaluate(p0, p1, p2, p3, t));
                    tans.Add(BezierPath.Derivative(p0, p1, p2, p3, t));
                }
                if (s == segments - 1)
                {
                    pts.Add(p3);
                    tans.Add(BezierPath.Derivative(p0, p1, p2, p3, 1));
                }
            }
            points = pts.ToArray();
            tangents = tans.ToArray();
            int n = points.Length;

            distances = new float[n];
            for (int i = 1; i < n; i++)
            {
                distances[i] = distances[i - 1] + (points[i] - points[i - 1]).magnitude;
            }
            length = distances[n - 1];

            for (int i = 0; i < n; i++)
            {
                Vector3 t = tangents[i];
                if (t.magnitude < 1e-6f)
                {
                    // A vanishing derivative (coincident handle and anchor): use the direction between neighbouring samples.
                    t = points[Mathf.Min(i + 1, n - 1)] - points[Mathf.Max(i - 1, 0)];
                }
                tangents[i] = t.normalized;
            }

            normals = ComputeNormals(bezierPath.IsClosed);
        }

        // Rotation-minimising frames by double reflection, starting from the direction nearest world up that is
        // square to the first tangent. On a closed path the remaining twist where the ends meet is spread evenly
        // along the length so the normal is continuous round the loop.
        Vector3[] ComputeNormals(bool closed)
        {
            int n = points.Length;
            var r = new Vector3[n];
            r[0] = Perpendicular(Vector3.up, tangents[0]);
            if (r[0].magnitude < 1e-4f)
            {
                r[0] = Perpendicular(Vector3.forward, tangents[0]);
            }
            r[0] = r[0].normalized;
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 v1 = points[i + 1] - points[i];
                float c1 = Vector3.Dot(v1, v1);
                if (c1 < 1e-12f)
                {
                    r[i + 1] = r[i];
                    continue;
                }
                Vector3 rL = r[i] - v1 * (2 / c1 * Vector3.Dot(v1, r[i]));
                Vector3 tL = tangents[i] - v1 * (2 / c1 * Vector3.Dot(v1, tangents[i]));
                Vector3 v2 = tangents[i + 1] - tL;
                float c2 = Vector3.Dot(v2, v2);
                Vector3 next = c2 < 1e-12f ? rL : rL - v2 * (2 / c2 * Vector3.Dot(v2, rL));
                next = Perpendicular(next, tangents[i + 1]);
                r[i + 1] = next.magnitude > 1e-6f ? next.normalized : r[i];
            }

            if (closed && length > 0)
            {
                // Signed angle about the first tangent from the normal that came round the loop to the starting one.
                Vector3 end = r[n - 1];
                float twist = Mathf.Atan2(Vector3.Dot(Vector3.Cross(end, r[0]), tangents[0]), Vector3.Dot(end, r[0]));
                for (int i = 0; i < n; i++)
                {
                    float a = twist * distances[i] / length;
                    r[i] = (r[i] * Mathf.Cos(a) + Vector3.Cross(tangents[i], r[i]) * Mathf.Sin(a)).normalized;
                }
            }
            return r;
        }

        static Vector3 Perpendicular(Vector3 v, Vector3 unitAxis)
        {
            return v - unitAxis * Vector3.Dot(v, unitAxis);
        }

        /// <summary>World position at the given distance along the path.</summary>
        public Vector3 GetPointAtDistance(float dst, EndOfPathInstruction endOfPathInstruction = EndOfPathInstruction.Loop)
        {
            Locate(dst, endOfPathInstruction, out int i, out float f);
            return ToWorldPoint(Vector3.Lerp(points[i], points[i + 1], f));
        }

        /// <summary>
        /// World rotation at the given distance: forward along the path's direction of travel (start to end), up
        /// along the path normal.
        /// </summary>
        public Quaternion GetRotationAtDistance(float dst, EndOfPathInstruction endOfPathInstruction = EndOfPathInstruction.Loop)
        {
            Locate(dst, endOfPathInstruction, out int i, out float f);
            Vector3 forward = Vector3.Lerp(tangents[i], tangents[i + 1], f).normalized;
            Vector3 up = Perpendicular(Vector3.Lerp(normals[i], normals[i + 1], f), forward).normalized;
            return Quaternion.LookRotation(ToWorldDirection(forward), ToWorldDirection(up));
        }

        /// <summary>Distance along the path of the path point nearest to the given world position.</summary>
        public float GetClosestDistanceAlongPath(Vector3 worldPoint)
        {
            float best = float.MaxValue;
            float bestDistance = 0;
            Vector3 a = ToWorldPoint(points[0]);
            for (int i = 0; i < points.Length - 1; i++)
            {
                Vector3 b = ToWorldPoint(points[i + 1]);
                Vector3 ab = b - a;
                float lenSq = Vector3.Dot(ab, ab);
                float f = lenSq > 0 ? Mathf.Clamp01(Vector3.Dot(worldPoint - a, ab) / lenSq) : 0;
                float d = (a + ab * f - worldPoint).magnitude;
                if (d < best)
                {
                    best = d;
                    bestDistance = Mathf.Lerp(distances[i], distances[i + 1], f);
                }
                a = b;
            }
            return bestDistance;
        }

        // Maps a distance onto the path by the end instruction, then finds the vertex pair around it and the
        // fraction between them.
        void Locate(float dst, EndOfPathInstruction endOfPathInstruction, out int index, out float fraction)
        {
            float t = length > 0 ? dst / length : 0;
            switch (endOfPathInstruction)
            {
                case EndOfPathInstruction.Loop:
                    t -= Mathf.Floor(t);
                    break;
                case EndOfPathInstruction.Reverse:
                    t -= 2 * Mathf.Floor(t / 2);
                    if (t > 1)
                    {
                        t = 2 - t;
                    }
                    break;
                case EndOfPathInstruction.Stop:
                    t = Mathf.Clamp01(t);
                    break;
            }
            float d = t * length;

            int lo = 0, hi = points.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (distances[mid] <= d)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            index = lo;
            float span = distances[hi] - distances[lo];
            fraction = span > 0 ? Mathf.Clamp01((d - distances[lo]) / span) : 0;
        }

        Vector3 ToWorldPoint(Vector3 local)
        {
            return transform != null ? transform.TransformPoint(local) : local;
        }

        Vector3 ToWorldDirection(Vector3 local)
        {
            return transform != null ? transform.TransformDirection(local) : local;
        }
    }
}
