using UnityEngine;

namespace VRShooter.Player
{
    /// <summary>
    /// The look of a thunder round: a jagged bolt trailing back from the round's head along its
    /// local -Z, drawn as two local-space LineRenderers (a hot core inside a soft glow). The
    /// zig-zag re-rolls every few frames so it crackles in flight. It lives and dies with the
    /// round it is parented to.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LightningBoltVisual : MonoBehaviour
    {
        const int Points = 8;
        /// Seconds between re-rolls of the zig-zag.
        const float CrackleInterval = 0.04f;

        LineRenderer _core;
        LineRenderer _glow;
        Color _color = new Color(0.08f, 0.72f, 1f);
        float _length = 1.9f;
        float _nextCrackle;

        /// <param name="length">Length of the bolt behind the head, in the round's local units.</param>
        public void Configure(Color color, float length)
        {
            _color = color;
            _length = Mathf.Max(0.1f, length);
            if (_core == null)
            {
                // Local space, so the bolt rides along with the round without being rewritten each
                // frame.
                _glow = Core.MobileLightningArc.BuildLine(transform, "Bolt Glow", Points, 0.2f, false);
                _core = Core.MobileLightningArc.BuildLine(transform, "Bolt Core", Points, 0.055f, false);
            }
            Color hot = Color.Lerp(_color, Color.white, 0.55f);
            _core.startColor = hot;
            _core.endColor = new Color(hot.r, hot.g, hot.b, 0.15f);
            _glow.startColor = new Color(_color.r, _color.g, _color.b, 0.5f);
            _glow.endColor = new Color(_color.r, _color.g, _color.b, 0f);
            Crackle();
        }

        void Update()
        {
            _nextCrackle -= Time.deltaTime;
            if (_nextCrackle <= 0f) Crackle();
        }

        /// <summary>Re-rolls the kinks. The head stays on the axis; the tail whips the most.</summary>
        void Crackle()
        {
            _nextCrackle = CrackleInterval;
            float amplitude = _length * 0.07f;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                Vector3 p = new Vector3(0f, 0f, -_length * t);
                if (i > 0)
                {
                    p.x = Random.Range(-1f, 1f) * amplitude * Mathf.Sqrt(t);
                    p.y = Random.Range(-1f, 1f) * amplitude * Mathf.Sqrt(t);
                }
                _core.SetPosition(i, p);
                _glow.SetPosition(i, p);
            }
        }
    }
}
