// Stand-in for UnityEngine textures (pixels kept in memory), render textures, Graphics.Blit/CopyTexture, ImageConversion, Sprite, Material, Shader, Mesh, renderers, AssetBundle, SystemInfo and UnityEngine.UI; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4, R8_UNorm = 5, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { }
    public class Image : Graphic { public Sprite sprite; }
    public class Text : Graphic { public string text = ""; }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    /// <summary>
    /// This defaults to Vulkan and can be set by the host, while Unity reports the running graphics
    /// API and has no setter.
    /// </summary>
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan; }

    public class Texture : Object
    {
        internal int m_w, m_h;
        internal Color[] m_px = new Color[0];
        internal bool m_float, m_mips;
        public int width => m_w;
        public int height => m_h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount => m_mips ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_w, m_h)), 2)) : 1;
        public bool isReadable { get; internal set; } = true;
        public GraphicsFormat graphicsFormat { get; internal set; }
        public bool isDataSRGB { get; internal set; }
        internal void Setup(int w, int h, bool isFloat, bool mips, bool linear, GraphicsFormat format)
        {
            m_w = w; m_h = h; m_px = new Color[w * h]; m_float = isFloat; m_mips = mips;
            isDataSRGB = !linear && !isFloat; graphicsFormat = format;
        }
        internal static bool IsFloat(TextureFormat f) => f >= TextureFormat.RHalf && f <= TextureFormat.RGBAFloat;
        internal static GraphicsFormat ToGraphics(TextureFormat f, bool linear) =>
            f == TextureFormat.RGBAHalf ? GraphicsFormat.R16G16B16A16_SFloat : IsFloat(f) ? GraphicsFormat.R32G32B32A32_SFloat
            : f == TextureFormat.RGB24 ? (linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB) : linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
        internal static TextureFormat ToTexture(GraphicsFormat g) =>
            g == GraphicsFormat.R16G16B16A16_SFloat ? TextureFormat.RGBAHalf : g == GraphicsFormat.R32G32B32A32_SFloat ? TextureFormat.RGBAFloat
            : g == GraphicsFormat.R8G8B8_SRGB || g == GraphicsFormat.R8G8B8_UNorm ? TextureFormat.RGB24 : TextureFormat.RGBA32;
        internal virtual Color[] Slice(int element) => m_px;
        internal Color Store(Color c) => m_float ? c : (Color)(Color32)c;
        internal void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);
        internal Color Texel(Color[] px, int x, int y) => px[Wrap(y, m_h) * m_w + Wrap(x, m_w)];
        internal Color Sample(Color[] px, float u, float v)
        {
            if (filterMode == FilterMode.Point) return Texel(px, (int)Math.Floor(u * m_w), (int)Math.Floor(v * m_h));
            float x = u * m_w - 0.5f, y = v * m_h - 0.5f; int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(px, x0, y0), Texel(px, x0 + 1, y0), fx), Color.Lerp(Texel(px, x0, y0 + 1), Texel(px, x0 + 1, y0 + 1), fx), fy);
        }
        internal override void UAfterClone() => m_px = (Color[])m_px.Clone();
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool streamingMipmaps { get; set; }
        public int requestedMipmapLevel { get; set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Init(width, height, textureFormat, mipChain, linear);
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            Init(width, height, ToTexture(format), flags.HasFlag(TextureCreationFlags.MipChain), !format.ToString().Contains("SRGB"));
            graphicsFormat = format;
        }
        void Init(int w, int h, TextureFormat f, bool mips, bool linear) { format = f; Setup(w, h, IsFloat(f), mips, linear, ToGraphics(f, linear)); }
        /// <summary>
        /// miplevel is ignored and level 0 is always returned, where Unity returns the pixels of
        /// the requested mip level.
        /// </summary>
        public Color32[] GetPixels32(int miplevel = 0) { Readable(); return m_px.Select(c => (Color32)c).ToArray(); }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_w && y < m_h) m_px[y * m_w + x] = Store(color); }
        public void SetPixels(Color[] colors, int miplevel = 0) => SetPixels(0, 0, m_w, m_h, colors, miplevel);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors, int miplevel = 0) => SetPixels(colors?.Select(c => (Color)c).ToArray(), miplevel);
        /// <summary>
        /// Pixels already live in memory, so nothing is uploaded and no mip levels are rebuilt.
        /// Only makeNoLongerReadable has an effect, turning later reads into the same exception
        /// Unity throws.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture Unity reads from the screen; here nothing is copied
            // and the texture keeps its pixels.
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) SetPixel(destX + i, destY + j, rt.m_px[sy * rt.width + sx]);
                }
        }
        // Decoded rows come top first; Unity's row 0 is the bottom.
        internal void Load(ImageResult img, TextureFormat f)
        {
            Init(img.Width, img.Height, f, m_mips, !isDataSRGB && !m_float);
            for (int y = 0; y < m_h; y++)
                for (int x = 0; x < m_w; x++) { int o = ((m_h - 1 - y) * m_w + x) * 4; m_px[y * m_w + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]); }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Load(img, data[0] == 0xFF ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
    }

    public sealed class Texture2DArray : Texture
    {
        Color[][] m_slices;
        public TextureFormat format { get; private set; }
        public int depth => m_slices.Length;
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) : this(width, height, depth, textureFormat, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat; Setup(width, height, IsFloat(textureFormat), mipChain, linear, ToGraphics(textureFormat, linear));
            m_slices = Enumerable.Range(0, depth).Select(_ => new Color[width * height]).ToArray();
        }
        internal override Color[] Slice(int element) => m_slices[element];
        /// <summary>
        /// miplevel is ignored, so the full-size slice is always copied, where Unity returns the
        /// requested mip level.
        /// </summary>
        public Color[] GetPixels(int arrayElement, int miplevel = 0) { Readable(); return (Color[])m_slices[arrayElement].Clone(); }
        public void SetPixels(Color[] colors, int arrayElement, int miplevel = 0)
        {
            if (colors == null || colors.Length < m_w * m_h) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_w * m_h; i++) m_slices[arrayElement][i] = Store(colors[i]);
        }
        internal override void UAfterClone() => m_slices = m_slices.Select(s => (Color[])s.Clone()).ToArray();
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; private set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            bool isFloat = format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.ARGBFloat || format == RenderTextureFormat.DefaultHDR;
            this.depth = depth; this.format = format;
            Setup(width, height, isFloat, false, readWrite == RenderTextureReadWrite.Linear, isFloat ? GraphicsFormat.R16G16B16A16_SFloat : readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            bool srgb = readWrite != RenderTextureReadWrite.Linear;
            // A pooled texture is reused whatever its depth buffer, and pooled textures are never
            // freed. Unity also matches the depth buffer and destroys temporaries left unused for
            // a few frames.
            var rt = s_pool.FirstOrDefault(r => r != null && r.width == width && r.height == height && r.format == format && r.isDataSRGB == (srgb && !r.m_float));
            if (rt == null) return new RenderTexture(width, height, depthBuffer, format, readWrite);
            s_pool.Remove(rt);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest draws nothing here, where Unity blits to the screen, and
            // RenderTexture.active is left as it was, while Unity sets it to dest. Colors are
            // sampled on the CPU from slice 0 with point or bilinear filtering, and trilinear
            // filtering is treated as bilinear because no mips exist.
            if (source == null || dest == null) return;
            Color[] src = source.Slice(0);
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_px[y * dest.width + x] = dest.Store(source.Sample(src, (x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y));
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // Any mip other than 0 throws here, where Unity copies that mip level between textures
            // of matching size.
            if (src.width != dst.width || src.height != dst.height || srcMip != 0 || dstMip != 0) throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes or mip levels");
            Color[] s = src.Slice(srcElement), d = dst.Slice(dstElement);
            for (int i = 0; i < d.Length; i++) d[i] = dst.Store(s[i]);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rectangle is outside the texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, string[]> s_builtin = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
        };
        internal readonly HashSet<string> m_props;
        /// <summary>
        /// This is always true, where Unity reports whether the current graphics device can run the
        /// shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        // For the host: a shader asset with the properties it declares.
        public Shader(string name, params string[] properties) { this.name = name; m_props = new HashSet<string>(properties); }
        public static Shader Find(string name) =>
            Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? (s_builtin.TryGetValue(name, out var p) ? new Shader(name, p) : null);
    }

    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();
        int m_queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) => this.shader = shader;
        public int renderQueue { get => m_queue >= 0 ? m_queue : shader != null ? shader.renderQueue : 2000; set => m_queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader != null && shader.m_props.Contains(name);
        T Get<T>(string n) => n != null && m_props.TryGetValue(n, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public void SetColor(string name, Color value) => m_props[name] = value;
        /// <summary>
        /// A color that was never set gives default(Color), which is transparent black, where a
        /// Unity material starts from the shader's default value for that property.
        /// </summary>
        public Color GetColor(string name) => Get<Color>(name);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name);
        internal override void UAfterClone() { m_props = new Dictionary<string, object>(m_props); m_keywords = new HashSet<string>(m_keywords); }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_v = new Vector3[0], m_n = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_c = new Color[0];
        Vector4[] m_tan = new Vector4[0];
        int[] m_t = new int[0];
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => Copy(m_v); set => m_v = Copy(value); }
        public Vector2[] uv { get => Copy(m_uv); set => m_uv = Copy(value); }
        public Color32[] colors32 { get => m_c.Select(c => (Color32)c).ToArray(); set => m_c = value == null ? new Color[0] : value.Select(c => (Color)c).ToArray(); }
        public int[] triangles { get => Copy(m_t); set => m_t = Copy(value); }
        public int vertexCount => m_v.Length;
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (m_v.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_v[0], Vector3.zero);
            foreach (var v in m_v) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_v.Length];
            for (int i = 0; i + 2 < m_t.Length; i += 3)
            {
                Vector3 a = m_v[m_t[i]], f = Vector3.Cross(m_v[m_t[i + 1]] - a, m_v[m_t[i + 2]] - a);
                n[m_t[i]] += f; n[m_t[i + 1]] += f; n[m_t[i + 2]] += f;
            }
            m_n = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents()
        {
            var tan = new Vector3[m_v.Length]; var bit = new Vector3[m_v.Length];
            for (int i = 0; m_uv.Length == m_v.Length && i + 2 < m_t.Length; i += 3)
            {
                int a = m_t[i], b = m_t[i + 1], c = m_t[i + 2];
                Vector3 e1 = m_v[b] - m_v[a], e2 = m_v[c] - m_v[a]; Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                float det = d1.x * d2.y - d2.x * d1.y; if (Math.Abs(det) < 1e-12f) continue;
                Vector3 s = (e1 * d2.y - e2 * d1.y) / det, t = (e2 * d1.x - e1 * d2.x) / det;
                tan[a] += s; tan[b] += s; tan[c] += s; bit[a] += t; bit[b] += t; bit[c] += t;
            }
            m_tan = new Vector4[m_v.Length];
            for (int i = 0; i < m_v.Length; i++)
            {
                Vector3 n = i < m_n.Length ? m_n[i] : Vector3.up, t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                m_tan[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] m_mats = new Material[0];
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial { get => m_mats.Length > 0 ? m_mats[0] : null; set { if (m_mats.Length == 0) m_mats = new Material[1]; m_mats[0] = value; } }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> s_bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<string, Object>> m_assets = new List<KeyValuePair<string, Object>>();
        public static AssetBundle ForName(string name)
        {
            lock (s_bundles)
            {
                if (!s_bundles.TryGetValue(name, out var b) || b == null) s_bundles[name] = b = new AssetBundle { name = name };
                return b;
            }
        }
        // For the host: places an asset (a placeholder of the real bundle's content) under a path like "assets/x/name.png".
        public void Add(Object asset, string path = null)
        {
            string ext = asset is GameObject ? ".prefab" : asset is Texture || asset is Sprite ? ".png" : asset is Shader ? ".shader" : asset is Material ? ".mat" : asset is AudioClip ? ".wav" : ".asset";
            m_assets.Add(new KeyValuePair<string, Object>((path ?? "assets/" + asset.name + ext).ToLowerInvariant(), asset));
        }
        public string[] GetAllAssetNames() => m_assets.Select(a => a.Key).Distinct().ToArray();
        static bool Matches(string path, Object asset, string name) => string.Equals(path, name, StringComparison.OrdinalIgnoreCase) || string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase);
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type) => m_assets.Where(a => a.Value != null && type.IsInstanceOfType(a.Value) && Matches(a.Key, a.Value, name)).Select(a => a.Value).FirstOrDefault();
        public T[] LoadAllAssets<T>() where T : Object => m_assets.Select(a => a.Value).OfType<T>().Where(a => a != null).ToArray();
    }
}
