// Stand-in of the Unity engine (plain, no renderer): world-space collider shapes and the geometry
// behind raycasts, overlaps and contacts (spheres, capsules, oriented boxes).
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Sphere, Capsule, Box }

    /// <summary>A collider in world space: a point/segment with a radius, or an oriented box.</summary>
    internal struct WorldShape
    {
        public ShapeKind kind;
        public Vector3 a, b;          // sphere: a == b; capsule: segment ends
        public float radius;
        public Vector3 center;        // box centre (sphere/capsule: midpoint)
        public Vector3 ax, ay, az;    // box axes (unit)
        public Vector3 half;          // box half extents
        public Vector3 min, max;      // world AABB

        public static WorldShape Sphere(Vector3 c, float r)
        {
            var s = new WorldShape { kind = ShapeKind.Sphere, a = c, b = c, center = c, radius = r };
            s.ComputeAabb();
            return s;
        }

        public static WorldShape Capsule(Vector3 p, Vector3 q, float r)
        {
            var s = new WorldShape { kind = ShapeKind.Capsule, a = p, b = q, center = (p + q) * 0.5f, radius = r };
            s.ComputeAabb();
            return s;
        }

        public static WorldShape Box(Vector3 c, Quaternion rot, Vector3 half)
        {
            var s = new WorldShape
            {
                kind = ShapeKind.Box, center = c, half = half,
                ax = rot * Vector3.right, ay = rot * Vector3.up, az = rot * Vector3.forward
            };
            s.a = s.b = c;
            s.ComputeAabb();
            return s;
        }

        public void ComputeAabb()
        {
            if (kind == ShapeKind.Box)
            {
                Vector3 e = new Vector3(
                    Math.Abs(ax.x) * half.x + Math.Abs(ay.x) * half.y + Math.Abs(az.x) * half.z,
                    Math.Abs(ax.y) * half.x + Math.Abs(ay.y) * half.y + Math.Abs(az.y) * half.z,
                    Math.Abs(ax.z) * half.x + Math.Abs(ay.z) * half.y + Math.Abs(az.z) * half.z);
                min = center - e; max = center + e;
            }
            else
            {
                Vector3 r = new Vector3(radius, radius, radius);
                min = Vector3.Min(a, b) - r; max = Vector3.Max(a, b) + r;
            }
        }

        public void Translate(Vector3 d)
        {
            a += d; b += d; center += d; min += d; max += d;
        }

        public float MinExtent
        {
            get { return kind == ShapeKind.Box ? Math.Min(half.x, Math.Min(half.y, half.z)) : radius; }
        }

        public bool AabbOverlaps(Vector3 omin, Vector3 omax)
        {
            return min.x <= omax.x && max.x >= omin.x && min.y <= omax.y && max.y >= omin.y &&
                   min.z <= omax.z && max.z >= omin.z;
        }

        Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - center;
            return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
        }

        Vector3 ToWorld(Vector3 l)
        {
            return center + ax * l.x + ay * l.y + az * l.z;
        }

        Vector3 ClampLocal(Vector3 l)
        {
            return new Vector3(Math.Clamp(l.x, -half.x, half.x), Math.Clamp(l.y, -half.y, half.y), Math.Clamp(l.z, -half.z, half.z));
        }

        /// <summary>Closest point of the solid shape to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (kind == ShapeKind.Box) return ToWorld(ClampLocal(ToLocal(p)));
            Vector3 c = Geometry.ClosestOnSegment(a, b, p);
            Vector3 d = p - c;
            float m = d.magnitude;
            if (m <= radius) return p;
            return c + d * (radius / m);
        }

        public float SqrDistance(Vector3 p)
        {
            return (ClosestPoint(p) - p).sqrMagnitude;
        }

        /// <summary>Ray against the shape. Rays starting inside report no hit, as in Unity.</summary>
        public bool Raycast(Vector3 o, Vector3 dir, float maxDist, out float t)
        {
            t = 0f;
            if (kind == ShapeKind.Box) return RaycastBox(o, dir, maxDist, out t);
            if ((Geometry.ClosestOnSegment(a, b, o) - o).sqrMagnitude < radius * radius) return false;
            float best = float.MaxValue;
            if (Geometry.RaySphere(o, dir, a, radius, out float t1) && t1 < best) best = t1;
            if (kind == ShapeKind.Capsule)
            {
                if (Geometry.RaySphere(o, dir, b, radius, out float t2) && t2 < best) best = t2;
                if (Geometry.RayCylinder(o, dir, a, b, radius, out float t3) && t3 < best) best = t3;
            }
            if (best > maxDist) return false;
            t = best;
            return true;
        }

        bool RaycastBox(Vector3 o, Vector3 dir, float maxDist, out float t)
        {
            t = 0f;
            Vector3 lo = ToLocal(o);
            Vector3 ld = new Vector3(Vector3.Dot(dir, ax), Vector3.Dot(dir, ay), Vector3.Dot(dir, az));
            if (Math.Abs(lo.x) <= half.x && Math.Abs(lo.y) <= half.y && Math.Abs(lo.z) <= half.z) return false;
            float tmin = 0f, tmax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                float oi = Geometry.Get(lo, i), di = Geometry.Get(ld, i), hi = Geometry.Get(half, i);
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < -hi || oi > hi) return false;
                    continue;
                }
                float inv = 1f / di;
                float tn = (-hi - oi) * inv, tf = (hi - oi) * inv;
                if (tn > tf) { float tmp = tn; tn = tf; tf = tmp; }
                if (tn > tmin) tmin = tn;
                if (tf < tmax) tmax = tf;
                if (tmin > tmax) return false;
            }
            t = tmin;
            return tmin > 0f;
        }

        /// <summary>
        /// Overlap of two shapes. normal points from other towards this (the way to move this shape
        /// to separate them), depth is how far; point is a contact point on other's surface.
        /// </summary>
        public bool Penetrate(ref WorldShape other, out Vector3 normal, out float depth, out Vector3 point)
        {
            normal = Vector3.up; depth = 0f; point = center;
            if (!AabbOverlaps(other.min, other.max)) return false;
            if (kind != ShapeKind.Box && other.kind != ShapeKind.Box)
            {
                Geometry.ClosestSegmentSegment(a, b, other.a, other.b, out Vector3 p, out Vector3 q);
                Vector3 d = p - q;
                float m = d.magnitude;
                float r = radius + other.radius;
                if (m >= r) return false;
                normal = m > 1e-6f ? d / m : Geometry.Fallback(center - other.center);
                depth = r - m;
                point = q + normal * other.radius;
                return true;
            }
            if (kind == ShapeKind.Box && other.kind == ShapeKind.Box) return BoxBox(ref other, out normal, out depth, out point);
            if (kind == ShapeKind.Box)
            {
                // this box vs other rounded segment: solve from the other side and flip.
                bool hit = other.SegmentVsBox(ref this, out Vector3 n, out depth, out Vector3 boxPoint);
                normal = -n;
                point = hit ? other.ClosestPoint(boxPoint) : boxPoint;
                return hit;
            }
            return SegmentVsBox(ref other, out normal, out depth, out point);
        }

        /// <summary>this is a sphere/capsule, box is a box. normal from box towards this; point on the box.</summary>
        bool SegmentVsBox(ref WorldShape box, out Vector3 normal, out float depth, out Vector3 point)
        {
            normal = Vector3.up; depth = 0f; point = box.center;
            Vector3 la = box.ToLocal(a), lb = box.ToLocal(b);
            // Distance to the box is convex along the segment: golden-section search.
            float lo = 0f, hi = 1f;
            WorldShape bx = box;
            Func<float, float> f = s =>
            {
                Vector3 l = la + (lb - la) * s;
                return (bx.ClampLocal(l) - l).sqrMagnitude;
            };
            if ((la - lb).sqrMagnitude > 1e-12f)
            {
                const float g = 0.618034f;
                float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
                float f1 = f(x1), f2 = f(x2);
                for (int i = 0; i < 40; i++)
                {
                    if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                    else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
                }
            }
            float sBest = (lo + hi) * 0.5f;
            if (f(0f) <= f(sBest)) sBest = 0f;
            if (f(1f) < f(sBest)) sBest = 1f;
            Vector3 lp = la + (lb - la) * sBest;
            Vector3 lc = box.ClampLocal(lp);
            Vector3 dl = lp - lc;
            float dist = dl.magnitude;
            if (dist > 1e-6f)
            {
                if (dist >= radius) return false;
                Vector3 pw = box.ToWorld(lp), cw = box.ToWorld(lc);
                normal = (pw - cw) / dist;
                depth = radius - dist;
                point = cw;
                return true;
            }
            // The core is inside the box: push out along the box face needing the least travel.
            float best = float.MaxValue; int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float ai = Geometry.Get(la, i), bi = Geometry.Get(lb, i), hx = Geometry.Get(box.half, i);
                float mn = Math.Min(ai, bi), mx = Math.Max(ai, bi);
                float up = hx - mn + radius;   // move towards +axis
                float dn = mx + hx + radius;   // move towards -axis
                if (up < best) { best = up; axis = i; sign = 1f; }
                if (dn < best) { best = dn; axis = i; sign = -1f; }
            }
            Vector3 n = (axis == 0 ? box.ax : axis == 1 ? box.ay : box.az) * sign;
            normal = n;
            depth = best;
            Vector3 lpf = lp;
            float face = Geometry.Get(box.half, axis) * sign;
            if (axis == 0) lpf.x = face; else if (axis == 1) lpf.y = face; else lpf.z = face;
            point = box.ToWorld(lpf);
            return true;
        }

        bool BoxBox(ref WorldShape o, out Vector3 normal, out float depth, out Vector3 point)
        {
            normal = Vector3.up; depth = float.MaxValue; point = center;
            Vector3 d = center - o.center;
            Vector3[] axes = new Vector3[15];
            axes[0] = ax; axes[1] = ay; axes[2] = az; axes[3] = o.ax; axes[4] = o.ay; axes[5] = o.az;
            int k = 6;
            Vector3[] mine = { ax, ay, az }, theirs = { o.ax, o.ay, o.az };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    axes[k++] = Vector3.Cross(mine[i], theirs[j]);
            bool found = false;
            for (int i = 0; i < 15; i++)
            {
                Vector3 n = axes[i];
                float len = n.magnitude;
                if (len < 1e-5f) continue;
                n /= len;
                float ra = half.x * Math.Abs(Vector3.Dot(ax, n)) + half.y * Math.Abs(Vector3.Dot(ay, n)) + half.z * Math.Abs(Vector3.Dot(az, n));
                float rb = o.half.x * Math.Abs(Vector3.Dot(o.ax, n)) + o.half.y * Math.Abs(Vector3.Dot(o.ay, n)) + o.half.z * Math.Abs(Vector3.Dot(o.az, n));
                float dist = Vector3.Dot(d, n);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap <= 0f) return false;
                // Face axes are preferred over edge axes of (nearly) the same depth.
                if (overlap < depth - (i >= 6 ? 1e-4f : 0f))
                {
                    depth = overlap;
                    normal = dist >= 0f ? n : -n;
                    found = true;
                }
            }
            if (!found) return false;
            point = o.ClosestPoint(ClosestPoint(o.center));
            return true;
        }
    }

    internal static class Geometry
    {
        public static float Get(Vector3 v, int i) { return i == 0 ? v.x : i == 1 ? v.y : v.z; }

        public static Vector3 Fallback(Vector3 d)
        {
            return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
            return a + ab * t;
        }

        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            const float eps = 1e-12f;
            if (a <= eps && e <= eps) { c1 = p1; c2 = p2; return; }
            if (a <= eps) { s = 0f; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float bb = Vector3.Dot(d1, d2);
                    float denom = a * e - bb * bb;
                    s = denom > eps ? Math.Clamp((bb * f - c * e) / denom, 0f, 1f) : 0f;
                    t = (bb * s + f) / e;
                    if (t < 0f) { t = 0f; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1f) { t = 1f; s = Math.Clamp((bb - c) / a, 0f, 1f); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d);
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = 0f;
            return true;
        }

        /// <summary>Ray against the side of the finite cylinder a-b (caps excluded).</summary>
        public static bool RayCylinder(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = 0f;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len < 1e-6f) return false;
            Vector3 axis = ab / len;
            Vector3 ao = o - a;
            Vector3 dp = d - axis * Vector3.Dot(d, axis);
            Vector3 op = ao - axis * Vector3.Dot(ao, axis);
            float A = Vector3.Dot(dp, dp);
            if (A < 1e-12f) return false;
            float B = 2f * Vector3.Dot(dp, op);
            float C = Vector3.Dot(op, op) - r * r;
            float disc = B * B - 4f * A * C;
            if (disc < 0f) return false;
            float tt = (-B - (float)Math.Sqrt(disc)) / (2f * A);
            if (tt < 0f) return false;
            float h = Vector3.Dot(ao + d * tt, axis);
            if (h < 0f || h > len) return false;
            t = tt;
            return true;
        }
    }
}
