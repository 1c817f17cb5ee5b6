using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// One jump of a lightning chain: a jagged bolt between two points, drawn as two world-space
    /// LineRenderers (a thin hot core inside a wide soft glow). The zig-zag is re-rolled every
    /// few frames so the arc crackles, then it fades and destroys itself.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MobileLightningArc : MonoBehaviour
    {
        /// Seconds from spawn to gone.
        const float Lifetime = 0.2f;
        /// Seconds between re-rolls of the zig-zag.
        const float CrackleInterval = 0.035f;
        /// Kinks per world unit of arc, clamped to MinPoints..MaxPoints.
        const float PointsPerUnit = 1.6f;
        const int MinPoints = 5;
        const int MaxPoints = 16;

        /// <summary>
        /// Shared by every arc and thunder bolt; the tint rides on the line's vertex colours, so
        /// none owns a material and nothing is left to free.
        /// </summary>
        static Material _material;

        LineRenderer _core;
        LineRenderer _glow;
        Vector3 _from;
        Vector3 _to;
        Color _color;
        float _age;
        float _nextCrackle;

        public static MobileLightningArc Spawn(Vector3 from, Vector3 to, Color color)
        {
            var go = new GameObject("Lightning Arc");
            go.transform.position = from;
            var arc = go.AddComponent<MobileLightningArc>();
            arc._from = from;
            arc._to = to;
            arc._color = color;
            // Point count grows with length, so a long jump is as kinked as a short one.
            int points = Mathf.Clamp(Mathf.RoundToInt(Vector3.Distance(from, to) * PointsPerUnit) + 2, MinPoints, MaxPoints);
            arc._glow = BuildLine(go.transform, "Arc Glow", points, 0.26f, true);
            arc._core = BuildLine(go.transform, "Arc Core", points, 0.07f, true);
            arc.Crackle();
            arc.ApplyColors(1f);
            return arc;
        }

        /// <summary>One crackling line under <paramref name="parent"/>, on the shared material, tinted by its vertex colours.</summary>
        internal static LineRenderer BuildLine(Transform parent, string name, int points, float width, bool worldSpace)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = worldSpace;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = SharedMaterial;
            return line;
        }

        void Update()
        {
            _age += Time.deltaTime;
            if (_age >= Lifetime)
            {
                Destroy(gameObject);
                return;
            }
            if (_age >= _nextCrackle) Crackle();
            // Full brightness for the first half, then a quick fade.
            float fade = 1f - Mathf.Clamp01((_age - Lifetime * 0.5f) / (Lifetime * 0.5f));
            ApplyColors(fade);
        }

        /// <summary>Re-rolls the zig-zag. The ends stay pinned; the middle kinks most.</summary>
        void Crackle()
        {
            _nextCrackle = _age + CrackleInterval;
            Vector3 span = _to - _from;
            float length = span.magnitude;
            Vector3 dir = length > 0.0001f ? span / length : Vector3.up;
            // Two axes across the bolt to jitter along.
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.95f ? Vector3.right : Vector3.up).normalized;
            Vector3 lift = Vector3.Cross(side, dir);
            float amplitude = Mathf.Clamp(length * 0.12f, 0.12f, 0.9f);

            int count = _core.positionCount;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                Vector3 p = _from + span * t;
                if (i > 0 && i < count - 1)
                {
                    // Sine envelope: zero at the ends, full in the middle.
                    float envelope = Mathf.Sin(t * Mathf.PI) * amplitude;
                    p += side * (Random.Range(-1f, 1f) * envelope) + lift * (Random.Range(-1f, 1f) * envelope);
                }
                _core.SetPosition(i, p);
                _glow.SetPosition(i, p);
            }
        }

        void ApplyColors(float fade)
        {
            Color hot = Color.Lerp(_color, Color.white, 0.6f);
            hot.a = fade;
            _core.startColor = hot;
            _core.endColor = hot;
            Color soft = _color;
            soft.a = 0.45f * fade;
            _glow.startColor = soft;
            _glow.endColor = soft;
        }

        static Material SharedMaterial
        {
            get
            {
                if (_material != null) return _material;
                // Sprites/Default multiplies by vertex colour, which is how each arc gets its tint.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                _material = new Material(shader) { name = "Lightning Arc", hideFlags = HideFlags.HideAndDontSave };
                return _material;
            }
        }
    }
}
