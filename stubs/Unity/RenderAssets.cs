// Stand-in of the Unity engine (plain, no renderer): rendering assets - Shader, Material, MaterialPropertyBlock,
// Texture, Texture2D (real pixels, bilinear reads, JPEG encoding through StbImageWriteSharp), Sprite, ScreenCapture,
// and the UnityEngine.Rendering enums.
//
// Shader.Find returns a named Shader for any name (no renderer to compile it). Material.HasProperty answers from a small
// table of the properties the game names for the shaders it finds, plus every property set on the material since.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum BlendMode
    {
        One = 1,
        SrcAlpha = 5
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }

    public enum CullMode
    {
        Off = 0,
        Back = 2
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    // ------------------------------------------------------------------
    // Shader
    // ------------------------------------------------------------------

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>(StringComparer.Ordinal);

        // Properties of the shaders the game finds, as far as the game names them (it probes them with HasProperty).
        static readonly Dictionary<string, string[]> s_DeclaredProperties = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_EmissionColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Universal Render Pipeline/Particles/Unlit"] = new[] { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_EmissionColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["GUI/Text Shader"] = new[] { "_MainTex", "_Color" },
            ["VRShooter/ArcadeGlow"] = new[] { "_GlowColor", "_EdgeColor", "_Intensity", "_Alpha", "_Cull", "_SrcBlend", "_DstBlend", "_RimStrength", "_RimPower", "_ViewMask", "_ViewMaskInner", "_ViewMaskOuter", "_ViewMaskFloor", "_ScrollSpeed", "_PulseSpeed", "_PulseAmount", "_MainTex" },
            ["VRShooter/MobileFlashWhite"] = new[] { "_Color" },
        };

        [NonSerialized] internal HashSet<int> m_Declared = new HashSet<int>();

        Shader(string shaderName)
        {
            name = shaderName;
            if (s_DeclaredProperties.TryGetValue(shaderName, out var props))
                foreach (var p in props) m_Declared.Add(PropertyToID(p));
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out var s) && s != null) return s;
            s = new Shader(name);
            s_Shaders[name] = s;
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (s_PropertyIds)
            {
                if (s_PropertyIds.TryGetValue(name, out int id)) return id;
                id = s_PropertyIds.Count + 1;
                s_PropertyIds[name] = id;
                return id;
            }
        }

        internal bool Declares(int id) => m_Declared != null && m_Declared.Contains(id);
    }

    // ------------------------------------------------------------------
    // Material and MaterialPropertyBlock
    // ------------------------------------------------------------------

    public class Material : Object
    {
        [SerializeField] private Shader m_Shader;
        [SerializeField] private Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        [SerializeField] private Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        [SerializeField] private Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        [SerializeField] private Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();

        public Material(Shader shader)
        {
            m_Shader = shader;
            if (shader != null) name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Colors = new Dictionary<int, Color>(source.m_Colors);
            m_Vectors = new Dictionary<int, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            renderQueue = source.renderQueue;
        }

        // Like Unity's [MainColor] / [MainTexture]: URP shaders expose _BaseColor / _BaseMap, older ones _Color / _MainTex.
        int ColorId => m_Shader != null && m_Shader.Declares(Ids.BaseColor) ? Ids.BaseColor : Ids.Color;
        int MainTexId => m_Shader != null && m_Shader.Declares(Ids.BaseMap) ? Ids.BaseMap : Ids.MainTex;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        /// <summary>
        /// This is a plain property that starts at 0 and is copied between materials. In Unity, a
        /// material that has not overridden its queue reports its shader's queue instead.
        /// </summary>
        public int renderQueue { get; set; }

        public bool HasProperty(string name)
        {
            int nameID = Shader.PropertyToID(name);
            if (m_Shader != null && m_Shader.Declares(nameID)) return true;
            return m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID) || m_Vectors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);
        }

        public void SetFloat(string name, float value) => m_Floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(Shader.PropertyToID(name), out float v) ? v : 0f;

        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (m_Colors.TryGetValue(nameID, out var c)) return c;
            if (m_Vectors.TryGetValue(nameID, out var v)) return new Color(v.x, v.y, v.z, v.w);
            // Colour properties a shader declares default to white, as most shaders define them.
            return m_Shader != null && m_Shader.Declares(nameID) ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetVector(string name, Vector4 value) => m_Vectors[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out var t) ? t : null;

        // Nothing reads texture scales or keywords back (no renderer), so these keep nothing.
        public void SetTextureScale(string name, Vector2 value) { }
        public void EnableKeyword(string keyword) { }

        internal static class Ids
        {
            public static readonly int Color = Shader.PropertyToID("_Color");
            public static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
            public static readonly int MainTex = Shader.PropertyToID("_MainTex");
            public static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other == null) return;
            foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
    }

    // ------------------------------------------------------------------
    // Textures
    // ------------------------------------------------------------------

    public class Texture : Object
    {
        [SerializeField] internal int m_Width;
        [SerializeField] internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        [SerializeField] private Color32[] m_Pixels;
        [SerializeField] private bool m_Readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// Only the width and height are used here: the format, mip-chain and linear flags are
        /// ignored, so every texture holds one Color32 per texel with no mip levels, whereas Unity
        /// allocates storage in the requested format and builds mip levels when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
            // A fresh Unity texture reads back grey-ish white; the stand-in starts at opaque white.
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = new Color32(255, 255, 255, 255);
        }

        public bool isReadable => m_Readable;

        void CheckReadable()
        {
            if (!m_Readable)
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Clamp(v, 0, size - 1);
            v %= size;
            return v < 0 ? v + size : v;
        }

        Color32 Texel(int x, int y) => m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];

        /// <summary>Bilinear sample at normalised coordinates (texel centres at (i + 0.5) / size), honouring the wrap mode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            float x = u * m_Width - 0.5f;
            float y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color c00 = Texel(x0, y0), c10 = Texel(x0 + 1, y0), c01 = Texel(x0, y0 + 1), c11 = Texel(x0 + 1, y0 + 1);
            Color a = Color.LerpUnclamped(c00, c10, fx);
            Color b = Color.LerpUnclamped(c01, c11, fx);
            return Color.LerpUnclamped(a, b, fy);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, m_Pixels.Length);
        }

        /// <summary>
        /// Here Apply only changes the readable flag: updateMipmaps is ignored and nothing is
        /// uploaded, whereas Unity copies the pixel data to the GPU and regenerates mips when
        /// asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Top-down RGB rows (Unity stores row 0 at the bottom; image files start at the top).</summary>
        byte[] TopDownBytes()
        {
            var bytes = new byte[m_Width * m_Height * 3];
            int k = 0;
            for (int y = m_Height - 1; y >= 0; y--)
            {
                int row = y * m_Width;
                for (int x = 0; x < m_Width; x++)
                {
                    var p = m_Pixels[row + x];
                    bytes[k++] = p.r;
                    bytes[k++] = p.g;
                    bytes[k++] = p.b;
                }
            }
            return bytes;
        }

        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            quality = Math.Clamp(quality, 1, 100);
            using (var ms = new MemoryStream())
            {
                var writer = new StbImageWriteSharp.ImageWriter();
                writer.WriteJpg(TopDownBytes(), m_Width, m_Height, StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, quality);
                return ms.ToArray();
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer: a blank (opaque black) RGBA32 texture of the screen size.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
            var black = new Color32[tex.width * tex.height];
            for (int i = 0; i < black.Length; i++) black[i] = new Color32(0, 0, 0, 255);
            tex.SetPixels32(black);
            return tex;
        }
    }

    // ------------------------------------------------------------------
    // Sprite
    // ------------------------------------------------------------------

    public sealed class Sprite : Object
    {
        [SerializeField] private Rect m_Rect;
        [SerializeField] private Vector2 m_Pivot;
        [SerializeField] private float m_PixelsPerUnit = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height
                                            + ") from a " + texture.width + "x" + texture.height + " texture.");
            if (pixelsPerUnit <= 0f) throw new ArgumentException("Sprite pixelsPerUnit must be greater than 0.");
            return new Sprite
            {
                m_Rect = rect,
                m_Pivot = pivot,
                m_PixelsPerUnit = pixelsPerUnit
            };
        }

        public Bounds bounds
        {
            get
            {
                var size = new Vector3(m_Rect.width / m_PixelsPerUnit, m_Rect.height / m_PixelsPerUnit, 0.2f);
                var center = new Vector3((0.5f - m_Pivot.x) * size.x, (0.5f - m_Pivot.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
