// Stands in for the engine's rendering: cameras, lights, materials, meshes, textures and settings that keep their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum ShadowQuality { Disable = 0, All = 2 }
    public enum ShadowResolution { Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { ForceEnable = 2 }
    public enum FogMode { ExponentialSquared = 3 }
    public enum PrimitiveType { Cube = 3 }

    /// <summary>Not an engine member: the rendering state the harness resets and advances.</summary>
    internal static class RenderState
    {
        internal static void ResetState()
        {
            RenderSettings.Reset();
            QualitySettings.Reset();
            RenderTexture.active = null;
            ParticleSystem.ResetAll();
        }

        /// <summary>Called each frame after LateUpdate: advances the playing particle systems.</summary>
        internal static void Tick(float dt) { ParticleSystem.TickAll(dt); }
    }

    public sealed class Camera : Behaviour
    {
        float? fixedAspect;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }

        /// <summary>The viewport's width over height unless the game set its own.</summary>
        public float aspect
        {
            get => fixedAspect ?? (pixelHeight > 0 ? (float)PixelWidth / pixelHeight : 1);
            set => fixedAspect = value;
        }
        public int pixelHeight => Pixels(rect.y, rect.yMax, targetTexture != null ? targetTexture.height : Screen.height);
        internal int PixelWidth => Pixels(rect.x, rect.xMax, targetTexture != null ? targetTexture.width : Screen.width);
        static int Pixels(float from, float to, int size) => (int)Math.Round((Mathf.Clamp01(to) - Mathf.Clamp01(from)) * size);

        /// <summary>
        /// Draws nothing, unlike Unity, which renders the camera's view into its target texture or
        /// the screen at once.
        /// </summary>
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = .05f;
        public float shadowNormalBias { get; set; } = .4f;
    }

    public sealed class Shader : Object
    {
        internal Shader() { }
        /// <summary>
        /// Always true, unlike Unity, which gives false for a shader the graphics device cannot
        /// run.
        /// </summary>
        public bool isSupported => true;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>A material asset (Resources); its shader is the engine's standard one.</summary>
        internal Material() { shader = new Shader { name = "Standard" }; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale; enableInstancing = source.enableInstancing;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Color color { get => colors.TryGetValue("_Color", out var c) ? c : Color.white; set => colors["_Color"] = value; }
        public Texture mainTexture { get => textures.TryGetValue("_MainTex", out var t) ? t : null; set => textures["_MainTex"] = value; }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public void SetInt(string name, int value) { floats[name] = value; }
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0;
        public void SetColor(string name, Color value) { colors[name] = value; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public MaterialPropertyBlock() { }
        public void Clear() { colors.Clear(); }
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public sealed class ShaderVariantCollection : Object
    {
        public struct ShaderVariant
        {
            internal Shader shader;
            internal PassType passType;
            internal string[] keywords;
            public ShaderVariant(Shader shader, PassType passType, params string[] keywords) { this.shader = shader; this.passType = passType; this.keywords = keywords; }
        }

        readonly List<ShaderVariant> variants = new List<ShaderVariant>();
        public ShaderVariantCollection() { }
        public int variantCount => variants.Count;
        public bool isWarmedUp { get; private set; }
        /// <summary>
        /// Always returns true and stores duplicates, unlike Unity, which returns false for a
        /// variant already in the collection.
        /// </summary>
        public bool Add(ShaderVariant variant) { variants.Add(variant); isWarmedUp = false; return true; }
        public void WarmUp() { isWarmedUp = true; }
    }

    /// <summary>Vertex data is copied in and out, as the engine does; arrays are replaced, never changed, so a copy made by Instantiate shares nothing that changes.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0], normalData = new Vector3[0];
        Vector2[][] uvData = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        Color32[] colorData = new Color32[0];
        int[] triangleData = new int[0];

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => vertexData.Length;
        public Vector3[] vertices { get => (Vector3[])vertexData.Clone(); set => vertexData = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvData[0].Clone(); set => SetUV(0, (Vector2[])value.Clone()); }
        public Color32[] colors32 { get => (Color32[])colorData.Clone(); set => colorData = (Color32[])value.Clone(); }
        public int[] triangles { get => (int[])triangleData.Clone(); set => triangleData = (int[])value.Clone(); }

        public void SetVertices(List<Vector3> inVertices) { vertexData = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normalData = inNormals.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV(channel, uvs.ToArray()); }
        /// <summary>
        /// The submesh index is ignored and the one triangle list is replaced, unlike Unity, which
        /// sets that submesh's triangles and rejects an index past subMeshCount.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { triangleData = triangles.ToArray(); }
        public void MarkDynamic() { }
        // A new table of channels, so a copy made by Instantiate keeps its own.
        void SetUV(int channel, Vector2[] data) { var all = (Vector2[][])uvData.Clone(); all[channel] = data; uvData = all; }
        /// <summary>
        /// Both bodies are empty, unlike Unity. This stub keeps no bounds or tangents, so nothing
        /// here changes after a vertex edit.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }

        /// <summary>Each vertex gets the normalised sum of its triangles' (area-weighted) face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexData.Length];
            for (int i = 0; i + 2 < triangleData.Length; i += 3)
            {
                int a = triangleData[i], b = triangleData[i + 1], c = triangleData[i + 2];
                var face = Vector3.Cross(vertexData[b] - vertexData[a], vertexData[c] - vertexData[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        Material instance;
        internal readonly Dictionary<string, Color> properties = new Dictionary<string, Color>();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        /// <summary>The renderer's own copy of its first material, made on first use; later reads return that copy.</summary>
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared == null) return null;
                if (!ReferenceEquals(shared, instance)) sharedMaterial = instance = new Material(shared) { name = shared.name + " (Instance)" };
                return instance;
            }
            set { sharedMaterial = instance = value; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            this.properties.Clear();
            foreach (var pair in properties.colors) this.properties[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Texture : Object
    {
        internal int w, h;
        internal Texture() { }
        public int width => w;
        public int height => h;
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        internal static readonly Color32 Blank = new Color32(0, 0, 0, 255);
        internal readonly TextureFormat format;
        /// <summary>Row by row from the bottom, as the engine lays them out.</summary>
        internal readonly Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = width; h = height; format = textureFormat;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        /// <summary>A texture of the PNG's size (from its header); the pixels stay blank.</summary>
        internal static Texture2D FromPng(byte[] png)
        {
            int Read(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            return new Texture2D(Read(16), Read(20), TextureFormat.RGBA32, false);
        }

        /// <summary>Outside the texture the coordinates wrap or clamp by the wrap mode, as in the engine.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (w == 0 || h == 0) return;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            pixels[y * w + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Nothing is rendered, so the pixels read are blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int x1 = Math.Min(w, destX + (int)source.width), y1 = Math.Min(h, destY + (int)source.height);
            for (int y = Math.Max(0, destY); y < y1; y++)
                for (int x = Math.Max(0, destX); x < x1; x++) pixels[y * w + x] = Blank;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Cubemap : Texture
    {
        internal Cubemap() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture, unlike Unity, which may hand back a pooled one released
        /// earlier. ReleaseTemporary likewise keeps no pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public sealed class Graphics
    {
        Graphics() { }
        /// <summary>
        /// Nothing is copied, and dest keeps its contents, unlike Unity, which draws source into
        /// dest (through the material in the overload below). DrawMesh likewise draws nothing.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage) { }
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size at once (the engine writes it at the end of the frame).</summary>
        public static void CaptureScreenshot(string filename)
        {
            try { File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG()); }
            catch (IOException e) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Fill(shot.pixels, Texture2D.Blank);
            return shot;
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, false, 0);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, true, Math.Clamp(quality, 1, 100));

        static byte[] Encode(Texture2D tex, bool jpg, int quality)
        {
            int w = tex.width, h = tex.height, channels = jpg || tex.format == TextureFormat.RGB24 ? 3 : 4;
            var data = new byte[w * h * channels];
            // Image files run from the top row down; the texture's rows run from the bottom up.
            for (int y = 0, o = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = tex.pixels[(h - 1 - y) * w + x];
                    data[o++] = p.r; data[o++] = p.g; data[o++] = p.b;
                    if (channels == 4) data[o++] = p.a;
                }
            var stream = new MemoryStream();
            var components = channels == 4 ? ColorComponents.RedGreenBlueAlpha : ColorComponents.RedGreenBlue;
            if (jpg) new ImageWriter().WriteJpg(data, w, h, components, stream, quality);
            else new ImageWriter().WritePng(data, w, h, components, stream);
            return stream.ToArray();
        }
    }

    public sealed class RenderSettings : Object
    {
        RenderSettings() { }
        static RenderSettings() { Reset(); }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; }
        public static Light sun { get; set; }

        /// <summary>A new scene's lighting settings.</summary>
        internal static void Reset()
        {
            ambientMode = default;
            ambientSkyColor = new Color(.212f, .227f, .259f); ambientEquatorColor = new Color(.114f, .125f, .133f); ambientGroundColor = new Color(.047f, .043f, .035f);
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(.5f, .5f, .5f); fogDensity = .01f;
            skybox = null; defaultReflectionMode = default; customReflectionTexture = null; reflectionIntensity = 1; sun = null;
        }
    }

    public sealed class QualitySettings : Object
    {
        QualitySettings() { }
        static QualitySettings() { Reset(); }
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static ShadowResolution shadowResolution { get; set; }
        public static int shadowCascades { get; set; }
        public static float shadowDistance { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; }

        internal static void Reset()
        {
            vSyncCount = 1; antiAliasing = 0; shadows = ShadowQuality.All; shadowResolution = ShadowResolution.Medium;
            shadowCascades = 2; shadowDistance = 150; anisotropicFiltering = default;
        }
    }

    public sealed class SystemInfo
    {
        SystemInfo() { }
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string processorType { get; } = Processor();

        static string Processor()
        {
            try
            {
                foreach (var line in File.ReadLines("/proc/cpuinfo"))
                    if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (IOException) { }
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }

    public sealed class DynamicGI
    {
        DynamicGI() { }
        public static void UpdateEnvironment() { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Font : Object
    {
        static Action<Font> rebuilt;
        /// <summary>A font asset (Resources), with its own material.</summary>
        internal Font() { material = new Material { name = "Font Material" }; }
        public Material material { get; set; }
        /// <summary>Nothing renders glyphs here, so no texture is ever rebuilt.</summary>
        public static event Action<Font> textureRebuilt { add => rebuilt += value; remove => rebuilt -= value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1 }
    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum DefaultReflectionMode { Custom = 1 }
    public enum GraphicsDeviceType { Null = 4 }
    public enum IndexFormat { UInt32 = 1 }
    public enum LightProbeUsage { Off = 0 }
    public enum PassType { Normal = 0 }
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public static class SplashScreen
    {
        /// <summary>
        /// Always true, unlike Unity, which is false while the splash screen is still showing.
        /// </summary>
        public static bool isFinished => true;
    }
}
