// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering): materials, shaders,
// textures, sprites, meshes, renderers, lights, cameras and particle systems hold their data; the
// renderer is not rebuilt, so nothing is drawn and a screenshot is a blank texture.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep their colours, floats, textures and keywords in plain per-instance tables,
    /// while shader globals and property IDs live in static tables shared by every caller.
    /// Renderers copy their materials on first read of material or materials, and the particle
    /// module structs write through to the system's shared data object. Textures, meshes, curves
    /// and gradients hold plain arrays that reads and writes act on directly, with no GPU work.
    /// </summary>
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum MaterialPropertyType { Float, Int, Vector, Matrix, Texture, ConstantBuffer, ComputeBuffer }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, Color> globalColors = new Dictionary<string, Color>();
        private static readonly Dictionary<string, float> globalFloats = new Dictionary<string, float>();
        private static readonly Dictionary<int, string> ids = new Dictionary<int, string>();
        /// <summary>
        /// Any name gives a shader here, created and cached on first use, unlike Unity, where a
        /// shader that is not found gives null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
        // The property list of a shader: the colours the stand-in knows a sky or surface shader has.
        private static readonly string[] colorProps = { "_Color", "_BaseColor", "_SkyTint", "_GroundColor", "_TopColor", "_BottomColor" };
        public int GetPropertyCount() => colorProps.Length;
        public string GetPropertyName(int index) => colorProps[index];
        public Rendering.ShaderPropertyType GetPropertyType(int index) => Rendering.ShaderPropertyType.Color;
        public static int PropertyToID(string name) { int id = name.GetHashCode(); ids[id] = name; return id; }
        internal static string NameOf(int id) => ids.TryGetValue(id, out var n) ? n : id.ToString();
        public static void SetGlobalColor(string name, Color c) => globalColors[name] = c;
        public static void SetGlobalColor(int id, Color c) => globalColors[NameOf(id)] = c;
        public static Color GetGlobalColor(string name) => globalColors.TryGetValue(name, out var c) ? c : Color.clear;
        public static Color GetGlobalColor(int id) => GetGlobalColor(NameOf(id));
        public static void SetGlobalFloat(string name, float f) => globalFloats[name] = f;
        public static void SetGlobalFloat(int id, float f) => globalFloats[NameOf(id)] = f;
        public static float GetGlobalFloat(string name) => globalFloats.TryGetValue(name, out var f) ? f : 0f;
        public static float GetGlobalFloat(int id) => GetGlobalFloat(NameOf(id));
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] GetPropertyNames(MaterialPropertyType type) =>
            type == MaterialPropertyType.Vector ? colors.Keys.ToArray() : type == MaterialPropertyType.Float ? floats.Keys.ToArray() : textures.Keys.ToArray();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// This answers from the values set on this material plus _Color and _BaseColor, not from
        /// the shader, unlike Unity, where the shader's declared properties decide.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || name == "_Color" || name == "_BaseColor";
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));
        public bool HasColor(string name) => colors.ContainsKey(name) || name == "_Color" || name == "_BaseColor";
        public bool HasFloat(string name) => floats.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetColor(string name, Color c) => colors[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetFloat(string name, float f) => floats[name] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public void SetInt(string name, int i) => floats[name] = i;
        public int GetInt(string name) => (int)GetFloat(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture t) => textures[name] = t;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        /// <summary>
        /// Only colours and floats are copied here; textures and keywords are left as they were,
        /// unlike Unity, which copies all properties.
        /// </summary>
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m.colors) colors[p.Key] = p.Value; foreach (var p in m.floats) floats[p.Key] = p.Value; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color c) => colors[name] = c;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.clear;
        public void Clear() => colors.Clear();
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[Math.Max(0, width * height)];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        /// <summary>
        /// Each read builds a new 4x4 texture here, unlike Unity, which returns one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); var c = Enumerable.Repeat((Color)Color.white, 16).ToArray(); t.SetPixels(c); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? (Color)pixels[y * width + x] : Color.clear;
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        /// <summary>
        /// Both overloads leave the pixels unchanged here, unlike Unity, which copies them from the
        /// active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        internal void Load(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    /// <summary>PNG in and out: LoadImage reads a PNG's size; EncodeToPNG writes a valid blank PNG.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only the PNG header is read here: the size comes from the IHDR width and height fields,
        /// and every pixel is left zeroed. Any other data, JPEG included, gives false, unlike
        /// Unity, which decodes both PNG and JPEG pixels.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex.Load(w, h);
            return true;
        }
        /// <summary>
        /// The texture's pixels are ignored, so the image is always fully transparent black at the
        /// texture's size, or at least 1x1.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Blank(Math.Max(1, tex.width), Math.Max(1, tex.height));
        /// <summary>
        /// Both JPG overloads return PNG bytes here, unlike Unity, which encodes a JPEG.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToPNG(tex);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => EncodeToPNG(tex);
    }

    internal static class Png
    {
        public static byte[] Blank(int w, int h)
        {
            var raw = new System.IO.MemoryStream();
            for (int y = 0; y < h; y++) { raw.WriteByte(0); raw.Write(new byte[w * 4], 0, w * 4); }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            Be(ihdr, 0, w); Be(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        private static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        private static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var len = new byte[4]; Be(len, 0, data.Length); s.Write(len);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            var crc = new byte[4]; Be(crc, 0, (int)Crc(body)); s.Write(crc);
        }
        private static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in data) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
            return c ^ 0xFFFFFFFF;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Both overloads copy nothing here, unlike Unity, which draws the source into the
        /// destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Rect textureRect => rect;
        /// <summary>
        /// The box is always centred on the origin here, whatever the pivot, unlike Unity, where
        /// the pivot shifts the bounds.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public bool isReadable { get; set; } = true;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored in both overloads; one triangle list serves the whole mesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// Normals are left unchanged here, unlike Unity, which computes them from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Normals, UVs, colours and bounds survive here, unlike Unity, which clears all vertex
        /// data.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] mats = Array.Empty<Material>();
        private bool instanced;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled and its object is active, unlike Unity, where it
        /// also needs a camera to see the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// A box at the transform's position and as large as its lossy scale, unlike Unity, which
        /// uses the mesh or sprite extent.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { mats = value == null ? Array.Empty<Material>() : new[] { value }; instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        /// <summary>Like Unity: the first read makes this renderer its own copies of its materials.</summary>
        public Material material
        {
            get { Instance(); return mats.Length > 0 ? mats[0] : null; }
            set { mats = value == null ? Array.Empty<Material>() : new[] { value }; instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])mats.Clone(); }
            set { mats = (Material[])value.Clone(); instanced = true; }
        }
        private void Instance()
        {
            if (instanced) return;
            mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            instanced = true;
        }
        /// <summary>
        /// SetPropertyBlock stores nothing and GetPropertyBlock leaves the block unchanged, unlike
        /// Unity, where a block set on the renderer is read back.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class SpriteRenderer : Renderer { public Sprite sprite { get; set; } public Color color { get; set; } = Color.white; }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        /// <summary>
        /// The array is replaced, so positionCount becomes the array's length, unlike Unity, which
        /// writes only up to the current positionCount.
        /// </summary>
        public void SetPositions(Vector3[] p) { points = (Vector3[])p.Clone(); }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public Gradient colorGradient { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public void Clear() { }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode;
        public float constant, constantMin, constantMax, curveMultiplier;
        public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
        public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1f; }
        public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
    }

    public struct MinMaxGradient
    {
        public ParticleSystemGradientMode mode;
        public Color color, colorMin, colorMax;
        public Gradient gradient;
        public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; color = colorMin = colorMax = c; gradient = null; }
        public MinMaxGradient(Color a, Color b) { mode = ParticleSystemGradientMode.TwoColors; color = b; colorMin = a; colorMax = b; gradient = null; }
        public MinMaxGradient(Gradient g) { mode = ParticleSystemGradientMode.Gradient; color = colorMin = colorMax = Color.white; gradient = g; }
        public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
    }

    public sealed class ParticleSystem : Component
    {
        // The module structs write through to this data, as Unity's do.
        internal readonly Data data = new Data();
        internal sealed class Data
        {
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public MinMaxCurve startSize = 1f, startSpeed = 5f, startLifetime = 5f, rateOverTime = 10f, gravityModifier = 0f;
            public bool loop = true, playOnAwake = true, emissionOn = true, colorOn, shapeOn = true;
            public float duration = 5f, simulationSpeed = 1f, radius = 1f, angle = 25f;
            public int maxParticles = 1000;
            public ParticleSystemShapeType shape = ParticleSystemShapeType.Cone;
            public ParticleSystemSimulationSpace space;
            public Vector3 scale = Vector3.one;
        }
        /// <summary>
        /// Starts as playing whatever playOnAwake holds, and particleCount changes only through
        /// Emit, Clear and Stop; nothing is simulated.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public bool isEmitting => isPlaying;
        public int particleCount { get; private set; }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public void Play() { isPlaying = true; }
        public void Play(bool withChildren) { foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                p.isPlaying = false;
                if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0;
            }
        }
        public void Clear() { particleCount = 0; }
        /// <summary>
        /// withChildren is ignored; only this system is cleared, unlike Unity, which also clears
        /// the children when it is true.
        /// </summary>
        public void Clear(bool withChildren) { particleCount = 0; }
        public void Emit(int count) { particleCount += count; }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.data.startColor; set => ps.data.startColor = value; }
            public MinMaxCurve startSize { get => ps.data.startSize; set => ps.data.startSize = value; }
            /// <summary>
            /// Setting any of the multipliers replaces its curve with a constant of that value,
            /// unlike Unity, where the multiplier scales the existing curve. For example, a 1-to-3
            /// curve given 2 becomes a constant 2 here.
            /// </summary>
            public float startSizeMultiplier { get => ps.data.startSize.constant; set => ps.data.startSize = value; }
            public MinMaxCurve startSpeed { get => ps.data.startSpeed; set => ps.data.startSpeed = value; }
            public float startSpeedMultiplier { get => ps.data.startSpeed.constant; set => ps.data.startSpeed = value; }
            public MinMaxCurve startLifetime { get => ps.data.startLifetime; set => ps.data.startLifetime = value; }
            public float startLifetimeMultiplier { get => ps.data.startLifetime.constant; set => ps.data.startLifetime = value; }
            public MinMaxCurve gravityModifier { get => ps.data.gravityModifier; set => ps.data.gravityModifier = value; }
            public bool loop { get => ps.data.loop; set => ps.data.loop = value; }
            public bool playOnAwake { get => ps.data.playOnAwake; set => ps.data.playOnAwake = value; }
            public float duration { get => ps.data.duration; set => ps.data.duration = value; }
            public float simulationSpeed { get => ps.data.simulationSpeed; set => ps.data.simulationSpeed = value; }
            public int maxParticles { get => ps.data.maxParticles; set => ps.data.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.data.space; set => ps.data.space = value; }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.data.emissionOn; set => ps.data.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.data.rateOverTime; set => ps.data.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => ps.data.rateOverTime.constant; set => ps.data.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.data.shapeOn; set => ps.data.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => ps.data.shape; set => ps.data.shape = value; }
            public float radius { get => ps.data.radius; set => ps.data.radius = value; }
            public float angle { get => ps.data.angle; set => ps.data.angle = value; }
            public Vector3 scale { get => ps.data.scale; set => ps.data.scale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.data.colorOn; set => ps.data.colorOn = value; }
            public MinMaxGradient color { get => ps.data.colorOverLifetime; set => ps.data.colorOverLifetime = value; }
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Key(colorKeys.Select(k => (k.time, k.color)).ToArray(), t);
            var a = Key(alphaKeys.Select(k => (k.time, new Color(0, 0, 0, k.alpha))).ToArray(), t).a;
            return new Color(c.r, c.g, c.b, a);
        }
        private static Color Key((float t, Color c)[] keys, float t)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= keys[0].t) return keys[0].c;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].t) return Color.Lerp(keys[i - 1].c, keys[i].c, Mathf.InverseLerp(keys[i - 1].t, keys[i].t, t));
            return keys[keys.Length - 1].c;
        }
    }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public sealed class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Engine.AllObjects().Where(g => g.activeInHierarchy && g.tag == "MainCamera")
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Nothing is rendered, so targetTexture is never written.
        /// </summary>
        public void Render() { }
        /// <summary>A pinhole projection of the point onto the screen, z being its distance ahead.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Mathf.Abs(local.z) < 1e-5f) local.z = 1e-5f;
            return new Vector3(Screen.width / 2f + local.x / local.z * f, Screen.height / 2f + local.y / local.z * f, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var s = WorldToScreenPoint(p);
            return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
        }
        public Ray ScreenPointToRay(Vector3 p)
        {
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var dir = new Vector3((p.x - Screen.width / 2f) / f, (p.y - Screen.height / 2f) / f, 1f);
            // The ray starts at the camera's position, unlike Unity, where it starts on the near
            // clip plane.
            return new Ray(transform.position, transform.TransformDirection(dir));
        }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }

    public sealed class LensFlareDataElementSRP
    {
        public Color tint = Color.white;
        public float localIntensity = 1f;
        public bool visible = true;
    }

    public sealed class LensFlareDataSRP : ScriptableObject
    {
        public LensFlareDataElementSRP[] elements = Array.Empty<LensFlareDataElementSRP>();
    }

    public sealed class LensFlareComponentSRP : Behaviour
    {
        public LensFlareDataSRP lensFlareData;
        public float intensity = 1f;
    }

    public class VolumeComponent : ScriptableObject { public bool active = true; }
    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool TryGet<T>(out T component) where T : VolumeComponent { component = components.OfType<T>().FirstOrDefault(); return component != null; }
    }
    public sealed class Volume : Behaviour
    {
        public VolumeProfile profile, sharedProfile;
        public float weight = 1f;
        public float priority;
        public bool isGlobal = true;
    }
}
