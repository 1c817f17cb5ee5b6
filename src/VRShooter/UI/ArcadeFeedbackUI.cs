/*
 * Builds a single, scene-persistent screen overlay with three kinds of feedback: edge arrows
 * pointing at attacking enemies that are off screen, rising "+points" labels pinned to world
 * positions, and a pulsing weapon banner. The static entry points call Ensure, which creates the
 * instance on first use, and Awake builds the canvas, arrows and banner texts. Each frame
 * LateUpdate prunes the shared EnemyBase.AttackingEnemies list and places up to three arrows.
 * Labels and the banner run as coroutines on unscaled time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Enemies;

namespace VRShooter.UI
{
    public sealed class ArcadeFeedbackUI : MonoBehaviour
    {
        static ArcadeFeedbackUI _instance;
        Canvas _canvas;
        RectTransform _canvasRect;
        Image[] _attackArrows;
        Text _bannerTitle, _bannerSubtitle;
        /// <summary>
        /// Holds the running banner coroutine, so ShowWeapon can stop it before its ending hides a
        /// newer banner early.
        /// </summary>
        Coroutine _bannerRoutine;
        Font _font;

        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Arcade Feedback UI", typeof(RectTransform));
            // AddComponent runs Awake immediately, which sets _instance and builds the UI before
            // Ensure returns.
            _instance = go.AddComponent<ArcadeFeedbackUI>();
        }

        public static void ShowPoints(Vector3 worldPosition, int points, Color color)
        {
            Ensure();
            _instance.StartCoroutine(_instance.FloatPoints(worldPosition, points, color));
        }

        public static void ShowWeapon(string weaponName, string subtitle, Color color)
        {
            Ensure();
            if (_instance._bannerRoutine != null) _instance.StopCoroutine(_instance._bannerRoutine);
            _instance._bannerRoutine = _instance.StartCoroutine(_instance.BannerRoutine(weaponName.ToUpperInvariant(), subtitle, color));
        }

        void Awake()
        {
            // A second copy destroys itself, so only one overlay and one set of arrows ever exist.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 250;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();
            _canvasRect = transform as RectTransform;

            // Three arrows cap how many off-screen attackers are marked at once. All of them share
            // one generated sprite and start hidden.
            _attackArrows = new Image[3];
            Sprite arrowSprite = CreateTriangleSprite();
            for (int i = 0; i < _attackArrows.Length; i++)
            {
                var arrowGo = new GameObject("Offscreen Attacker " + (i + 1));
                arrowGo.transform.SetParent(transform, false);
                var arrow = arrowGo.AddComponent<Image>();
                arrow.sprite = arrowSprite;
                arrow.color = new Color(1f, 0.16f, 0.03f, 0.95f);
                arrow.raycastTarget = false;
                arrow.rectTransform.sizeDelta = new Vector2(72f, 82f);
                arrow.enabled = false;
                _attackArrows[i] = arrow;
            }

            _bannerTitle = CreateText("Weapon Banner", 52, TextAnchor.MiddleCenter);
            _bannerTitle.rectTransform.anchorMin = new Vector2(0.5f, 0.72f);
            _bannerTitle.rectTransform.anchorMax = new Vector2(0.5f, 0.72f);
            _bannerTitle.rectTransform.sizeDelta = new Vector2(900, 90);
            _bannerSubtitle = CreateText("Weapon Subtitle", 25, TextAnchor.MiddleCenter);
            _bannerSubtitle.rectTransform.anchorMin = new Vector2(0.5f, 0.66f);
            _bannerSubtitle.rectTransform.anchorMax = new Vector2(0.5f, 0.66f);
            _bannerSubtitle.rectTransform.sizeDelta = new Vector2(900, 55);
            _bannerTitle.enabled = _bannerSubtitle.enabled = false;
        }

        /// <summary>
        /// Creates a bold text child that ignores raycasts and has a black outline offset 3 px.
        /// Overflow lets long strings run past the rect instead of wrapping.
        /// </summary>
        Text CreateText(string name, int size, TextAnchor anchor)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var text = go.AddComponent<Text>();
            text.font = _font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            var shadow = go.AddComponent<Outline>();
            shadow.effectColor = new Color(0, 0, 0, .9f);
            shadow.effectDistance = new Vector2(3, -3);
            return text;
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            int used = 0;
            // The list is walked backward so RemoveAt doesn't skip entries. Destroyed enemies
            // compare equal to null under Unity's object equality.
            for (int i = EnemyBase.AttackingEnemies.Count - 1; i >= 0; i--)
                if (EnemyBase.AttackingEnemies[i] == null) EnemyBase.AttackingEnemies.RemoveAt(i);
            foreach (EnemyBase attacker in EnemyBase.AttackingEnemies)
            {
                if (used >= _attackArrows.Length) break;
                if (attacker == null) continue;
                // The check aims one unit above the enemy's pivot. Visible means in front of the
                // camera and inside an inset band of 3% at the sides and 5% at the top and bottom,
                // and such enemies get no arrow. Without a camera vp is zero, so every attacker
                // counts as off screen.
                Vector3 vp = cam != null ? cam.WorldToViewportPoint(attacker.transform.position + Vector3.up) : Vector3.zero;
                bool visible = vp.z > 0f && vp.x > .03f && vp.x < .97f && vp.y > .05f && vp.y < .95f;
                if (visible) continue;
                Image arrow = _attackArrows[used++];
                arrow.enabled = true;
                float distance = ThreatDisplay.DistanceToPlayer(attacker.transform);
                arrow.color = ThreatDisplay.ColorAt(distance);
                Vector2 center = new Vector2(Screen.width * .5f, Screen.height * .5f);
                Vector3 sp = cam != null ? cam.WorldToScreenPoint(attacker.transform.position + Vector3.up) : Vector3.zero;
                Vector2 target = new Vector2(sp.x, sp.y);
                // Points behind the camera project mirrored, so the target is reflected through
                // the screen center to keep the arrow pointing the right way.
                if (sp.z < 0) target = center - (target - center);
                Vector2 direction = (target - center).normalized;
                // The arrow goes where the ray from the center meets a border inset by 58 px, and
                // the nearer of the two limits wins. On 1920x1080 with direction (1,0), x is 902
                // and y is 482/0.001, so p is center + (902, 0). The 0.001 floor avoids dividing
                // by zero.
                float x = (Screen.width * .5f - 58f) / Mathf.Max(.001f, Mathf.Abs(direction.x));
                float y = (Screen.height * .5f - 58f) / Mathf.Max(.001f, Mathf.Abs(direction.y));
                Vector2 p = center + direction * Mathf.Min(x, y);
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, p, null, out local);
                arrow.rectTransform.anchoredPosition = local;
                // Atan2 measures the angle from +x; subtracting 90 turns the sprite, whose tip
                // points up, toward the enemy.
                arrow.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f);
                float rate = ThreatDisplay.PulseRateAt(distance);
                // The pulse swings the scale by ±14% at a distance-based rate, and ThreatDisplay's
                // distance scale then multiplies it.
                float pulse = 1f + Mathf.Sin(Time.unscaledTime * rate) * .14f;
                arrow.transform.localScale = Vector3.one * (pulse * ThreatDisplay.ScaleAt(distance));
            }
            // Arrows not used this frame are hidden, so markers vanish once attackers come on
            // screen or leave the list.
            for (; used < _attackArrows.Length; used++) _attackArrows[used].enabled = false;
        }

        /// <summary>
        /// Each frame the label is re-projected so it stays pinned to the world point, and it rises
        /// 105 canvas units per second. Over 1.15 s the alpha falls as 1 - t² and the scale goes
        /// from 1.3 to 0.85. Halfway, t = 0.5 gives alpha 0.75 and scale 1.075. The label is
        /// destroyed when the loop ends.
        /// </summary>
        IEnumerator FloatPoints(Vector3 world, int points, Color color)
        {
            Text text = CreateText("Floating Points", 36, TextAnchor.MiddleCenter);
            text.text = "+" + points;
            text.color = color;
            text.rectTransform.sizeDelta = new Vector2(280, 70);
            float elapsed = 0;
            while (elapsed < 1.15f)
            {
                elapsed += Time.unscaledDeltaTime;
                Camera cam = Camera.main;
                Vector3 sp = cam != null ? cam.WorldToScreenPoint(world) : Vector3.zero;
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, sp, null, out local);
                text.rectTransform.anchoredPosition = local + Vector2.up * (elapsed * 105f);
                float t = Mathf.Clamp01(elapsed / 1.15f);
                color.a = 1f - Mathf.Pow(t, 2f);
                text.color = color;
                text.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.3f, .85f, t);
                yield return null;
            }
            Destroy(text.gameObject);
        }

        /// <summary>
        /// Shows the banner for 1.65 s while the title pulses by ±5.5%, then hides both texts and
        /// clears _bannerRoutine. A routine stopped by ShowWeapon never reaches this ending.
        /// </summary>
        IEnumerator BannerRoutine(string title, string subtitle, Color color)
        {
            _bannerTitle.enabled = _bannerSubtitle.enabled = true;
            _bannerTitle.text = title; _bannerSubtitle.text = subtitle;
            _bannerTitle.color = color;
            _bannerSubtitle.color = Color.white;
            float elapsed = 0;
            while (elapsed < 1.65f)
            {
                elapsed += Time.unscaledDeltaTime;
                float scale = 1f + Mathf.Sin(elapsed * 12f) * .055f;
                _bannerTitle.rectTransform.localScale = Vector3.one * scale;
                yield return null;
            }
            _bannerTitle.enabled = _bannerSubtitle.enabled = false;
            _bannerRoutine = null;
        }

        /// <summary>
        /// Makes a 32x32 white sprite whose opaque pixels form a triangle. The half-width shrinks
        /// from 15.36 at row 0 to 0 at row 31, so the tip points up, and rows 0–2 stay transparent.
        /// For example, row 16 gives about 7.43, which fills x from 9 to 23.
        /// </summary>
        static Sprite CreateTriangleSprite()
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
            tex.filterMode = FilterMode.Point;
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float h = (1f - (y / 31f)) * 32f * .48f;
                    bool insideTriangle = y >= 3 && Mathf.Abs(x - 16f) <= h;
                    pixels[y * 32 + x] = insideTriangle ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 32);
        }
    }
}
