using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;
using VRShooter.Enemies;

namespace VRShooter.UI
{
    /// <summary>
    /// Peripheral damage vignette - the shooter's safety net for shots you cannot see.
    /// Every threat that can actually hurt you — a live enemy, or an enemy projectile in
    /// flight that is about to do it — paints the matching screen edge, so a hit is always explainable
    /// as "I looked away/didn't see it". Edges are fed by bearing relative to the player's head
    /// (camera), in the ground plane, with a quadratic range curve and a soft forward dead arc
    /// — a threat nearly dead ahead is already on screen and gets no extra ink.
    /// </summary>
    public sealed class ThreatVignetteUI : MonoBehaviour
    {
        private enum Edge
        {
            Left,
            Right,
            Bottom,
            Top
        }

        private static readonly Color Threat = new Color(1f, 0.07f, 0.05f);
        private const float MaxRange = 22f;
        private const float MinRange = 3.5f;
        /// <summary>Inside this half-angle of the nose the danger is already on screen.</summary>
        private const float ForwardBlindHalfAngle = 38f;
        /// <summary>Bearing each edge represents.</summary>
        private static readonly float[] EdgeBearing = { -90f, 90f, 180f, 0f };
        private const float MaxAlpha = 0.62f;
        private const float RiseRate = 6f;
        private const float FallRate = 2.4f;
        /// <summary>A shot is instantaneous if you see it too late — it weighs more than one zombie.</summary>
        private const float ProjectileWeight = 1.45f;

        private static readonly Sprite[] _gradients = new Sprite[4];
        private static ThreatVignetteUI _instance;

        private Rect _viewport = new Rect(0f, 0f, 1f, 1f);
        private readonly Image[] _edges = new Image[4];
        private readonly float[] _level = new float[4];

        private Transform _owner;
        private Camera _camera;

        public static ThreatVignetteUI Primary
        {
            get
            {
                Ensure();
                return _instance;
            }
        }

        /// <summary>
        /// Creates the shared instance lazily. Awake runs during AddComponent, so _instance is
        /// already set when this returns.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }

            GameObject go = new GameObject("Threat Vignette UI", typeof(RectTransform));
            _instance = go.AddComponent<ThreatVignetteUI>();
        }

        /// <summary>
        /// Each player gets a separate overlay canvas bound to their own camera.
        /// </summary>
        public static ThreatVignetteUI CreateFor(Transform owner, Camera camera)
        {
            GameObject go = new GameObject(
                "Threat Vignette (" + (owner != null ? owner.name : "?") + ")",
                typeof(RectTransform));
            ThreatVignetteUI instance = go.AddComponent<ThreatVignetteUI>();
            instance.Bind(owner, camera);
            return instance;
        }

        /// <summary>
        /// Attach to a player's camera. <paramref name="camera"/>'s pixel rect is the ONLY thing the
        /// player is allowed to see: with 1-4 players sharing the screen, each camera only shows
        /// its viewport, so a zombie on the player bottom-right arriving through a breach behind
        /// their back flashes in THEIR corner — not at the very edge of the whole seamless display
        /// next to the person it has nothing to do with (the confusion that is unfair in multiplayer).
        /// A null camera keeps the solo/VR behavior: the full screen, which is correct because that
        /// player's viewport is the whole display.
        /// </summary>
        public void Bind(Transform owner, Camera camera)
        {
            _owner = owner;
            _camera = camera;
            RefreshViewport();
        }

        /// <summary>
        /// The edge strips live in the bound camera's own viewport rect, not the whole canvas: a
        /// local player may only ever SEE threats inside their part of the seamless display.
        /// The mapping is done in VIEW space (x then y), so a single player bound to a
        /// normal full-screen camera gets rect = (0,0,1,1) and the identical layout as before.
        /// </summary>
        private void RefreshViewport()
        {
            Rect rect = _camera != null ? _camera.rect : new Rect(0f, 0f, 1f, 1f);
            if (rect == _viewport)
            {
                return;
            }

            _viewport = rect;
            ApplyBandAnchors();
        }

        private void SetBandAnchors(Image image, Vector2 localMin, Vector2 localMax)
        {
            if (image == null)
            {
                return;
            }

            RectTransform rt = image.rectTransform;
            // Local band coordinates are remapped into the viewport. For example, rect
            // (0.5,0,0.5,0.5) turns the Left band (0..0.42, 0..1) into x 0.5..0.71, y 0..0.5.
            rt.anchorMin = new Vector2(
                _viewport.xMin + localMin.x * _viewport.width,
                _viewport.yMin + localMin.y * _viewport.height);
            rt.anchorMax = new Vector2(
                _viewport.xMin + localMax.x * _viewport.width,
                _viewport.yMin + localMax.y * _viewport.height);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private void ApplyBandAnchors()
        {
            // These band fractions must stay identical to the ones passed to MakeEdge in Awake.
            // Left and Right leave the middle 16% uncovered, while Bottom and Top each take half
            // the height.
            SetBandAnchors(_edges[0], new Vector2(0f, 0f), new Vector2(0.42f, 1f));
            SetBandAnchors(_edges[1], new Vector2(0.58f, 0f), new Vector2(1f, 1f));
            SetBandAnchors(_edges[2], new Vector2(0f, 0f), new Vector2(1f, 0.5f));
            SetBandAnchors(_edges[3], new Vector2(0f, 0.5f), new Vector2(1f, 1f));
        }

        private void Awake()
        {
            // The first instance created claims Primary. Later CreateFor instances never replace
            // it, and OnDestroy clears it only when the owner itself goes.
            if (_instance == null)
            {
                _instance = this;
            }

            if (Application.isPlaying)
            {
                // DontDestroyOnLoad is only legal in play mode, hence the guard.
                DontDestroyOnLoad(gameObject);
            }

            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 120 draws the vignette above lower-ordered overlay canvases.
            canvas.sortingOrder = 120;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _edges[0] = MakeEdge("Threat Left", Edge.Left, new Vector2(0f, 0f), new Vector2(0.42f, 1f));
            _edges[1] = MakeEdge("Threat Right", Edge.Right, new Vector2(0.58f, 0f), new Vector2(1f, 1f));
            _edges[2] = MakeEdge("Threat Behind", Edge.Bottom, new Vector2(0f, 0f), new Vector2(1f, 0.5f));
            _edges[3] = MakeEdge("Threat Front", Edge.Top, new Vector2(0f, 0.5f), new Vector2(1f, 1f));
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private Image MakeEdge(string name, Edge edge, Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            Image image = go.AddComponent<Image>();
            image.sprite = GradientSprite(edge);
            image.raycastTarget = false;
            image.color = new Color(Threat.r, Threat.g, Threat.b, 0f);
            // Hidden by default: these cover the whole screen and must cost nothing at level 0.
            image.enabled = false;

            RectTransform rt = image.rectTransform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return image;
        }

        private void LateUpdate()
        {
            GameManager game = GameManager.Instance;
            // Unbound instances fall back to Camera.main and the GameManager player, which is the
            // single-player path.
            Camera camera = _camera != null ? _camera : Camera.main;
            Transform player = _owner != null
                ? _owner
                : (game != null ? game.playerTransform : null);

            // Runs every frame so a camera rect changed at runtime (players joining or leaving)
            // re-anchors the bands. When the rect is unchanged it returns immediately.
            RefreshViewport();
            bool show = camera != null
                        && player != null
                        && game != null
                        && game.State == GameState.Playing;

            // Allocated fresh and all-zero every frame. When show is false, every edge fades
            // toward 0 rather than freezing at its last level.
            float[] demand = new float[4];
            if (show)
            {
                Accumulate(player.position, camera.transform, demand);
            }

            for (int i = 0; i < 4; i++)
            {
                // Demand is clamped to 1 before scaling, so an edge never exceeds 0.62 alpha
                // however many threats stack.
                float target = Mathf.Clamp01(demand[i]) * MaxAlpha;
                // Fast rise and slow fall: a full 0.62 appears in about 0.1 s and drains in about
                // 0.26 s, so a flash outlives a brief glimpse. Unscaled time keeps the fade
                // running while timeScale is 0.
                float rate = target > _level[i] ? RiseRate : FallRate;
                _level[i] = Mathf.MoveTowards(_level[i], target, rate * Time.unscaledDeltaTime);

                Image edge = _edges[i];
                if (edge == null)
                {
                    continue;
                }

                Color c = edge.color;
                c.a = _level[i];
                edge.color = c;
                // Below this alpha the full-screen image is disabled so it stops drawing. This is
                // what makes an idle vignette cost nothing.
                edge.enabled = _level[i] > 0.004f;
            }
        }

        private void Accumulate(Vector3 playerPos, Transform camera, float[] demand)
        {
            List<EnemyBase> enemies = EnemyBase.LiveEnemies;
            // Iterates backward so RemoveAt on destroyed (Unity-null) entries doesn't skip the
            // next element. This prunes the shared lists as a side effect.
            for (int i = enemies.Count - 1; i >= 0; i--)
            {
                EnemyBase enemy = enemies[i];
                if (enemy == null)
                {
                    enemies.RemoveAt(i);
                    continue;
                }

                // Dead enemies stay in the list but contribute nothing. Projectiles have no such
                // check: every live shot counts.
                if (!enemy.IsAlive)
                {
                    continue;
                }

                AddThreat(enemy.transform.position, playerPos, camera, 1f, demand);
            }

            List<EnemyProjectile> shots = EnemyProjectile.Live;
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                EnemyProjectile shot = shots[i];
                if (shot == null)
                {
                    shots.RemoveAt(i);
                    continue;
                }

                AddThreat(shot.transform.position, playerPos, camera, ProjectileWeight, demand);
            }
        }

        private static void AddThreat(
            Vector3 threatPos, Vector3 playerPos, Transform camera, float weight, float[] demand)
        {
            // Both positions are flattened to the ground plane, so height never changes range or
            // bearing. A threat closer than 0.01 m has no usable direction and is skipped instead
            // of dividing by zero.
            Vector3 offset = threatPos - playerPos;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > MaxRange || distance < 0.01f)
            {
                return;
            }

            // Quadratic falloff within the band: a zombie at a breach (~6 m) is a flash, the same zombie
            // at 14 m is the dull pulse it actually is, so distant stragglers do not read as urgency.
            float strength = 1f - Mathf.Clamp01((distance - MinRange) / (MaxRange - MinRange));
            strength *= strength;
            if (strength <= 0.001f)
            {
                return;
            }

            Vector3 forward = camera.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.00001f)
            {
                return;
            }

            forward.Normalize();
            // Mirrored so +90° is the player's RIGHT.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            Vector3 dir = offset / distance;
            float bearing = Mathf.Atan2(
                Vector3.Dot(dir, right),
                Vector3.Dot(dir, forward)) * Mathf.Rad2Deg;

            // Soft dead arc: front is 0 up to 38° off the nose, ramps linearly over the next 18°,
            // and is 1 from 56° outward. For example, 47° gives 0.5. The 18 is the ramp width and
            // must match the divisor.
            float front = 1f - Mathf.Clamp01((ForwardBlindHalfAngle + 18f - Mathf.Abs(bearing)) / 18f);
            if (front <= 0f)
            {
                return;
            }

            float gain = strength * weight * front;
            for (int i = 0; i < 4; i++)
            {
                // Cos^2: a threat dead-center on an edge lights that edge fully, one 90° away zero.
                float associated = Mathf.Cos(Mathf.DeltaAngle(EdgeBearing[i], bearing) * Mathf.Deg2Rad);
                if (associated <= 0f)
                {
                    continue;
                }

                // Demand is summed across threats and only clamped in LateUpdate, so several weak
                // threats on one side can saturate an edge.
                demand[i] += gain * associated * associated;
            }
        }

        /// <summary>
        /// Procedural edge falloff, opaque at the rim fading inward: width carries most of the curve,
        /// and along-edge it is tapered at both ends so two simultaneous edges stay distinguishable
        /// in their shared corner instead of merging into one solid block.
        /// </summary>
        private static Sprite GradientSprite(Edge edge)
        {
            int key = (int)edge;
            // Sprites are cached per edge in a static array and shared across all instances. They
            // are created with HideAndDontSave so they survive scene loads.
            if (_gradients[key] != null)
            {
                return _gradients[key];
            }

            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false, true);
            tex.name = "Threat Edge " + edge;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    // Distance from the rim (0 = outer screen edge) and position along it, in [0,1],
                    // mapped per edge so every one of the four sprites reads the same "toward center".
                    float rim;
                    float along;
                    switch (edge)
                    {
                        case Edge.Left:
                            rim = u;
                            along = v;
                            break;
                        case Edge.Right:
                            rim = 1f - u;
                            along = v;
                            break;
                        case Edge.Bottom:
                            rim = v;
                            along = u;
                            break;
                        default:
                            rim = 1f - v;
                            along = u;
                            break;
                    }

                    // Alpha reaches 0 at 55% of the way in from the rim. Squaring makes the
                    // falloff quadratic, so the ink gathers near the rim.
                    float depth = Mathf.Clamp01(1f - rim / 0.55f);
                    float width = depth * depth;
                    // Within 0.2 of either end along the edge the taper falls off. At the very
                    // corner alpha is scaled to 0.4 of full.
                    float taper = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.5f - Mathf.Abs(along - 0.5f)) / 0.3f));
                    float alpha = Mathf.Clamp01(width * Mathf.Lerp(0.4f, 1f, taper));
                    // White with varying alpha, so Image.color alone supplies the red tint and the
                    // overall level.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            // Pixels fixed - release the CPU copy so a full-screen map costs its 16 KB once, not 32 KB.
            Sprite sprite = Sprite.Create(
                tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            _gradients[key] = sprite;
            return sprite;
        }
    }
}
