/*
 * Marks an attacking enemy with a diamond sprite above it and a glow on the enemy itself, both
 * pulsing with colour, rate and size that ThreatDisplay derives from the distance to the player.
 * SetHighlighted switches the effect, building the marker on first use; LateUpdate animates it
 * every frame while on, and switching off hides it and sets the glow to black.
 */
using UnityEngine;

namespace VRShooter.Enemies
{
    public sealed class AttackHighlight : MonoBehaviour
    {
        private GameObject _marker;
        private SpriteRenderer _markerRenderer;
        private Texture2D _markerTexture;
        private Sprite _markerSprite;
        private Renderer[] _renderers;
        private MaterialPropertyBlock _block;
        private bool _highlighted;
        private EnemyBase _enemy;
        private void Awake() { _block = new MaterialPropertyBlock(); _enemy = GetComponent<EnemyBase>(); }
        public void SetHighlighted(bool value)
        {
            _highlighted = value;
            if (_enemy == null) _enemy = GetComponent<EnemyBase>();
            if (_renderers == null) _renderers = GetComponentsInChildren<Renderer>(true);
            // The marker is built only on the first switch-on; later calls just show or hide it.
            if (value && _marker == null) CreateMarker(); if (_marker != null) _marker.SetActive(value);
            if (!value) ClearTint();
        }
        private void CreateMarker()
        {
            // 0.72 is the base scale, which LateUpdate multiplies by ScaleAt and the pulse every
            // frame.
            _marker = new GameObject("ATTACKING Highlight"); _marker.transform.SetParent(transform, false); _marker.transform.localPosition = new Vector3(0f, 1.55f, 0f); _marker.transform.localScale = Vector3.one * 0.72f;
            SpriteRenderer renderer = _marker.AddComponent<SpriteRenderer>(); Texture2D texture = _markerTexture = CreateDiamondTexture();
            // At 32 pixels per unit the 32-pixel texture spans one world unit before scaling.
            renderer.sprite = _markerSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 32f); renderer.color = new Color(1f, 0.86f, 0.16f, 0.92f); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; _markerRenderer = renderer;
        }
        // The marker's texture and sprite are made at runtime, so they go with the enemy.
        private void OnDestroy() { if (_markerSprite != null) Destroy(_markerSprite); if (_markerTexture != null) Destroy(_markerTexture); }
        private void LateUpdate()
        {
            if (!_highlighted || _marker == null) return; if (_block == null) _block = new MaterialPropertyBlock();
            // Copying the camera's rotation makes the sprite face the view like a billboard.
            Camera cam = Camera.main; if (cam != null) _marker.transform.rotation = cam.transform.rotation;
            float distance = ThreatDisplay.DistanceToPlayer(transform);
            Color callout = ThreatDisplay.ColorAt(distance);
            float pulseRate = ThreatDisplay.PulseRateAt(distance);
            // The scale factor swings between 0.78 and 1.22, and unscaled time keeps it pulsing
            // even at a time scale of zero.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * pulseRate) * 0.22f;
            _marker.transform.localScale = Vector3.one * (0.72f * ThreatDisplay.ScaleAt(distance) * pulse);
            if (_markerRenderer != null) _markerRenderer.color = new Color(callout.r, callout.g, callout.b, 0.95f);
            // Brightness rises from 1.4 to 3.2 with urgency, so 0.5 gives 2.3, then a pulse factor
            // between 0.5 and 1.0 scales it.
            Color tint = callout * Mathf.Lerp(1.4f, 3.2f, ThreatDisplay.Urgency(distance)) * (0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * pulseRate));
            if (_enemy != null) _enemy.SetThreatGlow(tint);
        }
        private void ClearTint()
        {
            if (_enemy != null) _enemy.SetThreatGlow(Color.black);
        }
        private static Texture2D CreateDiamondTexture()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false, true); texture.filterMode = FilterMode.Point; Color32[] pixels = new Color32[32 * 32];
            // Pixels whose Manhattan distance from (16,16) is 10 to 14 are opaque, so (26,16) is
            // drawn and the centre stays clear, forming a hollow diamond.
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) { int dx = Mathf.Abs(x - 16); int dy = Mathf.Abs(y - 16); bool line = (dx + dy) >= 10 && (dx + dy) <= 14; pixels[y * 32 + x] = line ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0); }
            // Passing true frees the CPU copy of the pixels once they are uploaded.
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
    }
}
