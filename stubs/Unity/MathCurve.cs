// Stand-in of the Unity engine (plain, no renderer): math value types - AnimationCurve, Keyframe, WrapMode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time;
        [SerializeField] float m_Value;
        [SerializeField] float m_InTangent;
        [SerializeField] float m_OutTangent;
        [SerializeField] int m_WeightedMode;
        [SerializeField] float m_InWeight;
        [SerializeField] float m_OutWeight;

        public Keyframe(float time, float value)
        {
            m_Time = time; m_Value = value;
            m_InTangent = 0f; m_OutTangent = 0f;
            m_WeightedMode = 0; m_InWeight = 0f; m_OutWeight = 0f;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    // Keys are kept sorted by time; Evaluate is cubic Hermite with the keys' tangents (weights are not used),
    // clamped to the end values outside the keys unless the wrap mode loops or ping-pongs.
    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] Keyframe[] m_Curve = new Keyframe[0];
        [SerializeField] WrapMode m_PreInfinity = WrapMode.ClampForever;
        [SerializeField] WrapMode m_PostInfinity = WrapMode.ClampForever;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public AnimationCurve() { }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Curve.Clone();
            set
            {
                var copy = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                var indices = new int[copy.Length];
                for (int i = 0; i < indices.Length; i++) indices[i] = i;
                // stable sort by time
                Array.Sort(indices, (p, q) => { int c = copy[p].time.CompareTo(copy[q].time); return c != 0 ? c : p.CompareTo(q); });
                var sorted = new Keyframe[copy.Length];
                for (int i = 0; i < sorted.Length; i++) sorted[i] = copy[indices[i]];
                m_Curve = sorted;
            }
        }

        public float Evaluate(float time)
        {
            int n = m_Curve.Length;
            if (n == 0) return 0f;
            if (n == 1) return m_Curve[0].value;
            float start = m_Curve[0].time, end = m_Curve[n - 1].time, span = end - start;
            if (time < start && span > 0f) time = Wrap(time, start, span, m_PreInfinity);
            else if (time > end && span > 0f) time = Wrap(time, start, span, m_PostInfinity);
            if (time <= start) return m_Curve[0].value;
            if (time >= end) return m_Curve[n - 1].value;

            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (m_Curve[mid].time <= time) lo = mid;
                else hi = mid;
            }
            return Hermite(m_Curve[lo], m_Curve[hi], time);
        }

        static float Wrap(float time, float start, float span, WrapMode mode)
        {
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(time - start, span);
                case WrapMode.PingPong: return start + Mathf.PingPong(time - start, span);
                default: return time;
            }
        }

        static float Hermite(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.value + h10 * m0 + h01 * k1.value + h11 * m1;
        }

        public bool Equals(AnimationCurve other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_PreInfinity != other.m_PreInfinity || m_PostInfinity != other.m_PostInfinity || m_Curve.Length != other.m_Curve.Length)
                return false;
            for (int i = 0; i < m_Curve.Length; i++)
                if (!m_Curve[i].Equals(other.m_Curve[i])) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is AnimationCurve c && Equals(c);
        public override int GetHashCode() => base.GetHashCode();
    }
}
