using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// A name floating above a player.
    ///
    /// The badge billboards toward the camera currently rendering it, fades
    /// out between a start and end distance, and grows with distance so it
    /// stays readable. Shadows and light probes are off for it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NameBadge : MonoBehaviour
    {
        private const float Height = 2.35f;
        private const float FadeStart = 26f;
        private const float FadeEnd = 38f;

        private TextMesh _text;
        private Renderer _renderer;

        /// <summary>
        /// Attaches a badge above <paramref name="body"/>, or retitles the one
        /// already there.
        /// </summary>
        public static NameBadge Attach(Transform body, string label, Color colour)
        {
            if (body == null) return null;

            // The search includes inactive children, so a hidden badge is reused rather than
            // duplicated.
            NameBadge existing = body.GetComponentInChildren<NameBadge>(true);
            if (existing != null)
            {
                existing.SetLabel(label, colour);
                return existing;
            }

            GameObject root = new GameObject("Name Badge");
            root.transform.SetParent(body, false);
            root.transform.localPosition = Vector3.up * Height;

            NameBadge badge = root.AddComponent<NameBadge>();
            badge.Build();
            badge.SetLabel(label, colour);
            return badge;
        }

        private void Build()
        {
            _text = gameObject.AddComponent<TextMesh>();
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
            {
                _text.font = font;
                // TextMesh requires a MeshRenderer, which AddComponent adds. The font's material
                // is needed for glyphs to draw.
                MeshRenderer r = GetComponent<MeshRenderer>();
                if (r != null) r.sharedMaterial = font.material;
            }
            _text.anchor = TextAnchor.LowerCenter;
            _text.alignment = TextAlignment.Center;
            _text.fontSize = 64;
            _text.characterSize = 0.055f;
            _text.fontStyle = FontStyle.Bold;
            _text.richText = false;

            _renderer = GetComponent<MeshRenderer>();
            if (_renderer != null)
            {
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            }
        }

        public void SetLabel(string label, Color colour)
        {
            // A badge made without Build has no TextMesh, so labels are ignored.
            if (_text == null) return;
            _text.text = label;
            _text.color = colour;
        }

        /// <summary>
        /// Runs once for each camera that renders the badge, so every camera gets its own facing
        /// and fade.
        /// </summary>
        private void OnWillRenderObject()
        {
            if (_text == null) return;

            Camera cam = Camera.current;
            if (cam == null) return;

            // This vector points from the camera to the badge, so LookRotation turns the text's
            // front away from the viewer. That is how a TextMesh reads the right way round.
            Vector3 toCam = transform.position - cam.transform.position;
            // When the camera sits on the badge, LookRotation has no direction to use, so the
            // update is skipped.
            if (toCam.sqrMagnitude < 0.0001f) return;

            transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);

            float dist = toCam.magnitude;
            // Alpha is 1 up to 26 m and falls linearly to 0 at 38 m. For example, 32 m gives 0.5.
            // Max guards a zero span if the constants are set equal.
            float fade = 1f - Mathf.Clamp01((dist - FadeStart) / Mathf.Max(0.01f, FadeEnd - FadeStart));

            Color c = _text.color;
            c.a = fade;
            _text.color = c;

            // World-relative scale is what makes it readable at any range -
            // without it a badge that is legible up close is a speck from
            // twenty metres. Capped both ways.
            float grow = Mathf.Clamp(dist / 12f, 1f, 2.4f);
            transform.localScale = Vector3.one * grow;
        }

        /// <summary>
        /// Shows or hides the badge by toggling its renderer rather than its
        /// GameObject.
        /// </summary>
        public void SetShown(bool shown)
        {
            // Toggling the renderer leaves the GameObject active, so Attach's search still finds
            // this badge while it is hidden.
            if (_renderer != null) _renderer.enabled = shown;
        }
    }
}
