// Stands in for Unity's rendering types (UnityEngine: Shader, Material, Mesh, MeshFilter, Renderer, textures,
// Camera, Light, RenderSettings, GL, Gizmos, Graphics; UnityEngine.Rendering: CommandBuffer): plain, they keep what is
// set and draw nothing (a camera's render only clears its target to its background). Shader.Find finds no shader, as a build without the project's shaders would.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional, Point }
    public enum LightShadows { None, Hard }
    public enum LightmapBakeType { Realtime = 4 }
    public enum RenderTextureReadWrite { Linear }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static Shader Find(string name) => null;
        /// <summary>
        /// This is always false here, whereas Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => false;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var pair in source._values) _values[pair.Key] = pair.Value;
            _keywords.UnionWith(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// There are no passes here, so SetPass always fails; in Unity both come from the
        /// material's shader.
        /// </summary>
        public int passCount => 0;
        public bool SetPass(int pass) => false;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true only once a value has been set under that name, whereas Unity answers from
        /// the properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => _values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => _values.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => _values[id] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public void SetVector(int id, Vector4 value) => _values[id] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public class Mesh : Object
    {
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly List<Vector2> _uv = new List<Vector2>();
        readonly List<Color32> _colors = new List<Color32>();
        readonly List<int> _triangles = new List<int>();

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => _vertices.ToArray(); set { _vertices.Clear(); _vertices.AddRange(value); } }
        public Vector3[] normals { get => _normals.ToArray(); set { _normals.Clear(); _normals.AddRange(value); } }
        public Vector2[] uv { get => _uv.ToArray(); set { _uv.Clear(); _uv.AddRange(value); } }
        public int[] triangles { get => _triangles.ToArray(); set { _triangles.Clear(); _triangles.AddRange(value); } }
        public int vertexCount => _vertices.Count;
        public int subMeshCount { get; set; } = 1;

        public void Clear() { _vertices.Clear(); _normals.Clear(); _uv.Clear(); _colors.Clear(); _triangles.Clear(); }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> vertices) { _vertices.Clear(); _vertices.AddRange(vertices); }
        public void SetNormals(List<Vector3> normals) { _normals.Clear(); _normals.AddRange(normals); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) { _uv.Clear(); _uv.AddRange(uvs); } }
        public void SetColors(List<Color> colors) { _colors.Clear(); foreach (Color c in colors) _colors.Add(c); }
        /// <summary>
        /// The submesh index is ignored, so each call replaces the one index list; Unity keeps a
        /// list per submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { _triangles.Clear(); _triangles.AddRange(triangles); }
        /// <summary>
        /// calculateBounds is ignored, while Unity recalculates the bounds when it is true; submesh
        /// 0 clears the list and any other index appends to it.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) { if (submesh == 0) _triangles.Clear(); _triangles.AddRange(triangles); }
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            if (_vertices.Count == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>
        /// This is a zero-size box at the transform's position, whereas Unity's covers the rendered
        /// geometry in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool isVisible => false;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        public void SetPixels32(Color32[] colors) => colors.CopyTo(_pixels, 0);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                System.Array.Copy(colors, row * blockWidth, _pixels, (y + row) * width + x, blockWidth);
        }

        /// <summary>Reads the active render texture, which holds only the colour its camera cleared it to.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // The source rectangle and destination offsets are ignored and every pixel takes the
            // fill, while Unity copies only the source rectangle to the given offset.
            Color32 fill = RenderTexture.active != null ? RenderTexture.active.Cleared : default(Color32);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = fill;
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing, whereas Unity pools and
        /// reuses released temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture temporary) { }
        internal Color32 Cleared;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int antiAliasing { get; set; } = 1;
        public Experimental.Rendering.GraphicsFormat graphicsFormat => Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
        public bool Create() => true;
        public void Release() { }
        public bool IsCreated() => true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This takes the first Camera that FindFirstObjectByType gives, with no check of its tag,
        /// while Unity requires the MainCamera tag.
        /// </summary>
        public static Camera main => FindFirstObjectByType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// This is read-only and always screen width over height; Unity derives it from the
        /// camera's viewport and target and lets it be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Cleared = backgroundColor;
        }
        public void SubmitRenderRequest<RequestData>(RequestData renderRequest) { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightBakingOutput bakingOutput { get; set; }
    }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
        public bool isBaked;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
    }

    public static class GL
    {
        public const int LINES = 1;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
    }

    /// <summary>
    /// These key types and their curve and gradient drop every argument, while Unity's keep the
    /// keys so they can be evaluated.
    /// </summary>
    public struct Keyframe
    {
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color color, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Trilight = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0 }
    public enum RenderQueue { Transparent = 3000 }

    public class CommandBuffer
    {
        public string name { get; set; }
        public void Clear() { }
        public void SetRenderTarget(RenderTexture target) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 projection) { }
        public void Release() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}
