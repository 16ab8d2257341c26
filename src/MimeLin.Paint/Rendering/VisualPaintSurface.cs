using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Paint.Geometry;
using MimeLin.Paint.Ownership;
using UnityEngine;
using UnityEngine.Rendering;

namespace MimeLin.Paint.Rendering
{
    /// <summary>
    /// The painted surface as one shader.
    ///
    /// Marker stamps are queued as brush quads and rasterised once per frame
    /// into an offscreen render texture (red = Team A, green = Team B, alpha =
    /// brush variant). The surface material samples that texture across the
    /// arena and colours it with the palette's team colours.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VisualPaintSurface : MonoBehaviour
    {
        [SerializeField] private Renderer _surfaceRenderer;
        [SerializeField] private Material _surfaceTemplate;
        [SerializeField] private Material _stampTemplate;
        [Tooltip("Arena side in metres. The texture covers exactly this square, centred on the origin.")]
        [SerializeField] private float _arenaSideMeters = ArenaDimensions.BoundarySideMeters;
        [Tooltip("Side of the visual render texture. Zero picks the preset for this device.")]
        [SerializeField] private int _resolution;

        // Stamps are queued between frames and rendered once in LateUpdate.
        private readonly List<BrushStamp> _pending = new List<BrushStamp>(256);
        // Brush quads carry their ownership as per-vertex colour. Consecutive
        // same-owner quads share one index run, and each run becomes one submesh.
        private readonly List<Vector3> _vertices = new List<Vector3>(1024);
        private readonly List<Vector2> _uvs = new List<Vector2>(1024);
        private readonly List<Color> _colors = new List<Color>(1024);
        /// <summary>
        /// One index list per run of consecutive same-owner stamps, rebuilt on every flush. The
        /// number of lists becomes the submesh count.
        /// </summary>
        private readonly List<List<int>> _runs = new List<List<int>>(2);

        private RenderTexture _texture;
        private Material _surfaceMaterial;
        private Material _stampMaterial;
        private Mesh _mesh;
        private CommandBuffer _commands;
        private TeamPalette _palette;
        /// <summary>
        /// Set by Clear and consumed by the next Flush that reaches the texture, so a clear is not
        /// lost when no stamps follow it.
        /// </summary>
        private bool _clearRequested;

        public const string SurfaceShaderName = "MimeLin/PaintSurface";
        public const string StampShaderName = "MimeLin/PaintStamp";

        private static readonly Vector2 OrganicCore = new Vector2(0.426f, 0.298f);
        private static readonly Vector2 FringeCore = new Vector2(0.422f, 0.295f);

        private static readonly int PaintMapId = Shader.PropertyToID("_PaintMap");
        private static readonly int PaintHalfExtentId = Shader.PropertyToID("_PaintHalfExtent");
        private static readonly int ScoringExtentId = Shader.PropertyToID("_ScoringExtent");
        private static readonly int ScoringCornerRadiusId = Shader.PropertyToID("_ScoringCornerRadius");
        private static readonly int TeamAColorId = Shader.PropertyToID("_TeamAColor");
        private static readonly int TeamBColorId = Shader.PropertyToID("_TeamBColor");
        private static readonly int OrganicScaleId = Shader.PropertyToID("_OrganicScale");
        private static readonly int FringeScaleId = Shader.PropertyToID("_FringeScale");

        // Orthographic 0..1 over the whole texture.
        private static readonly Matrix4x4 PaintProjection = Matrix4x4.Ortho(0f, 1f, 0f, 1f, -1f, 1f);

        public RenderTexture Texture => _texture;
        public int Resolution => _resolution;
        public int StampCount { get; private set; }
        public bool HasMaterialTemplates =>
            _surfaceTemplate != null && _stampTemplate != null;

        /// <summary>
        /// A serialised template wins; otherwise a default is built from the named shader. Returns
        /// null only when neither exists.
        /// </summary>
        private static Material ResolveTemplate(Material template, string shaderName)
        {
            if (template != null) { return template; }
            Shader shader = Shader.Find(shaderName);
            if (shader == null) { return null; }
            // Code-built defaults are never saved with the scene.
            Material material = new Material(shader) { hideFlags = HideFlags.DontSave };
            return material;
        }

        /// <summary>Assigns the material templates the surface and the stamps are built from.</summary>
        public void ConfigureAssets(Material surfaceTemplate, Material stampTemplate)
        {
            _surfaceTemplate = surfaceTemplate;
            _stampTemplate = stampTemplate;
        }

        public static int PreferredResolution()
        {
            // Devices with little system or graphics memory get the smaller texture.
            if (SystemInfo.systemMemorySize > 0 && SystemInfo.systemMemorySize < 3000) { return 1024; }
            if (SystemInfo.graphicsMemorySize > 0 && SystemInfo.graphicsMemorySize < 1024) { return 1024; }
            return 2048;
        }

        /// <summary>
        /// Releases everything a previous call built before building again, so a second call does
        /// not leave a second palette subscription behind. A null renderer keeps the serialised
        /// one. A non-positive side keeps the current side. Resolution falls back from the argument
        /// to the serialised value, then to PreferredResolution.
        /// </summary>
        public void Configure(Renderer surfaceRenderer, TeamPalette palette,
            float arenaSideMeters, int resolution = 0)
        {
            Release();

            _surfaceRenderer = surfaceRenderer != null ? surfaceRenderer : _surfaceRenderer;
            _palette = palette;
            if (arenaSideMeters > 0f) { _arenaSideMeters = arenaSideMeters; }
            _resolution = resolution > 0 ? resolution
                : _resolution > 0 ? _resolution : PreferredResolution();

            // Without a graphics device the settings are kept but no texture exists, so Stamp,
            // Stroke and Flush all return early.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return; }

            Material surfaceTemplate = ResolveTemplate(_surfaceTemplate, SurfaceShaderName);
            Material stampTemplate = ResolveTemplate(_stampTemplate, StampShaderName);
            if (surfaceTemplate == null || stampTemplate == null)
            {
                Debug.LogError("[MimeLin] The visual paint surface has no material "
                    + "and no shader to build one from. Run Tools > MimeLin > "
                    + "Bootstrap Prototype Scene. Nothing will be painted.");
                return;
            }

            // No depth buffer, because stamps are flat quads in a fixed orthographic space.
            // Linear, so no sRGB conversion is applied to the ownership channels.
            _texture = new RenderTexture(_resolution, _resolution, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "VisualPaintRT",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                // A runtime RenderTexture is not a scene asset and is never saved.
                hideFlags = HideFlags.DontSave
            };
            _texture.Create();

            _stampMaterial = new Material(stampTemplate) { hideFlags = HideFlags.DontSave };
            // The brush scales derive from QuadPadding and FringeOvershoot, so changing either
            // constant reaches the shader with no further edits.
            ApplyBrushGeometry(_stampMaterial);

            _surfaceMaterial = new Material(surfaceTemplate)
            {
                name = "VisualPaintSurface",
                hideFlags = HideFlags.DontSave
            };
            _surfaceMaterial.SetTexture(PaintMapId, _texture);
            // The texture spans the whole arena. A 40 m side gives a half-extent of 20 m on both
            // axes.
            _surfaceMaterial.SetVector(PaintHalfExtentId,
                new Vector4(_arenaSideMeters * 0.5f, _arenaSideMeters * 0.5f, 0f, 0f));
            _surfaceMaterial.SetFloat(ScoringExtentId, ArenaDimensions.ScoringHalfExtentMeters);
            _surfaceMaterial.SetFloat(ScoringCornerRadiusId, ArenaDimensions.ScoringCornerRadiusMeters);
            // Queued after the default transparent queue, so the paint draws after objects in that
            // queue.
            _surfaceMaterial.renderQueue = (int)RenderQueue.Transparent + 10;
            ApplyPalette();

            if (_surfaceRenderer != null)
            {
                _surfaceRenderer.sharedMaterial = _surfaceMaterial;
                _surfaceRenderer.enabled = true;
            }

            // Rebuilt on every flush that has stamps, hence marked dynamic.
            _mesh = new Mesh { name = "VisualPaintStamps", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
            _commands = new CommandBuffer { name = "VisualPaintStamps" };

            if (_palette != null) { _palette.ColorChanged += OnPaletteChanged; }
            // The first Flush clears the new texture, whose initial contents are undefined.
            Clear();
        }

        private void ApplyBrushGeometry(Material material)
        {
            // The brush core spans the unpadded footprint inside the padded quad;
            // the fringe reaches FringeOvershoot times further out.
            float organicOuter = 0.5f / QuadPadding;
            float fringeOuter = organicOuter * FringeOvershoot;
            material.SetVector(OrganicScaleId,
                new Vector4(OrganicCore.x / organicOuter, OrganicCore.y / organicOuter, 0f, 0f));
            material.SetVector(FringeScaleId,
                new Vector4(FringeCore.x / fringeOuter, FringeCore.y / fringeOuter, 0f, 0f));
        }

        private void OnPaletteChanged(PaintOwner owner) { ApplyPalette(); }

        private void ApplyPalette()
        {
            if (_surfaceMaterial == null || _palette == null) { return; }
            _surfaceMaterial.SetColor(TeamAColorId, _palette.TeamA);
            _surfaceMaterial.SetColor(TeamBColorId, _palette.TeamB);
        }

        private void OnDestroy() { Release(); }

        /// <summary>
        /// Also drops queued stamps and resets StampCount, since they belonged to the texture being
        /// released.
        /// </summary>
        private void Release()
        {
            if (_palette != null)
            {
                _palette.ColorChanged -= OnPaletteChanged;
                _palette = null;
            }

            _pending.Clear();
            StampCount = 0;

            if (_texture != null)
            {
                // Frees the GPU memory now rather than waiting for the object to be destroyed.
                _texture.Release();
                PrototypeDestroy(_texture);
                _texture = null;
            }

            PrototypeDestroy(_surfaceMaterial);
            _surfaceMaterial = null;
            PrototypeDestroy(_stampMaterial);
            _stampMaterial = null;
            PrototypeDestroy(_mesh);
            _mesh = null;
            if (_commands != null)
            {
                _commands.Release();
                _commands = null;
            }
            _runs.Clear();
        }

        /// <summary>
        /// Destroys in play mode and destroys immediately in the editor.
        /// </summary>
        private static void PrototypeDestroy(Object target)
        {
            if (target == null) { return; }
            // Destroy is deferred and not permitted outside play mode, so the editor needs
            // DestroyImmediate.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(target); }
            else { UnityEngine.Object.DestroyImmediate(target); }
        }

        /// <summary>Paint an ownership stamp at a marker footprint pose.</summary>
        public void Stamp(PaintOwner owner, FootprintPose pose,
            float length, float width)
        {
            // Non-team owners, a non-positive size and an unconfigured surface are all ignored
            // silently.
            if (!PaintOwners.IsTeam(owner) || _texture == null || length <= 0f || width <= 0f) { return; }
            Enqueue(owner, pose, length, width);
        }

        /// <summary>Fill the path between two marker footprint poses with stamps.</summary>
        public void Stroke(PaintOwner owner, FootprintPose from, FootprintPose to,
            float length, float width)
        {
            if (!PaintOwners.IsTeam(owner) || _texture == null || length <= 0f || width <= 0f) { return; }

            float distance = Vector2.Distance(from.Position, to.Position);
            float turn = Mathf.Abs(Mathf.DeltaAngle(from.YawDegrees, to.YawDegrees));
            // Advance no more than a third of the smaller brush extent per step and at most
            // 3.5 degrees of turn, so consecutive quads always overlap.
            float steps = Mathf.Max(distance / Mathf.Max(0.01f, StepFraction * Mathf.Min(length, width)),
                turn / StepDegrees);
            // A long jump is capped at 48 stamps, which are then spaced wider than the overlap
            // rule.
            int count = Mathf.Clamp(Mathf.CeilToInt(steps), 1, MaximumStepsPerSegment);
            // Starting at 1 skips the from pose, and the last step lands exactly on the to pose.
            // Chained strokes therefore stamp a shared pose only once.
            for (int step = 1; step <= count; step++)
            {
                Enqueue(owner, FootprintPose.Lerp(from, to, step / (float)count), length, width);
            }
        }

        private void Enqueue(PaintOwner owner, FootprintPose pose, float length, float width)
        {
            // Stamps beyond the cap are dropped until the next flush. At 4096 stamps the mesh
            // holds 16384 vertices, which fits a 16-bit index buffer.
            if (_pending.Count >= MaximumStampsPerFlush) { return; }

            float variant = BrushVariant(pose.Position);
            // The offset hashes a different cell, so heading and width jitter vary independently
            // of the variant.
            float skew = BrushVariant(pose.Position + new Vector2(13.7f, 7.3f));
            // skew lies in 0..1, so it turns the heading by up to ±2.5°.
            float yawRadians = (pose.YawDegrees + (skew - 0.5f) * JitterDegrees) * Mathf.Deg2Rad;
            // A 1 m length with variant 0.5 gives a half-length of 0.95 m. Across all variants it
            // ranges from 0.9025 to 0.9975 m.
            float halfLength = length * 0.5f * QuadPadding * (1f + (variant - 0.5f) * JitterScale);
            float halfWidth = width * 0.5f * QuadPadding * (1f + (skew - 0.5f) * JitterScale);
            _pending.Add(new BrushStamp(pose.Position, yawRadians, halfLength, halfWidth, owner, variant));
        }

        // Each brush quad is this many times the marker footprint, leaving room
        // for the soft fringe around the core.
        public const float QuadPadding = 1.9f;

        // How far the fringe reaches beyond the organic core.
        private const float FringeOvershoot = 1.28f;

        private readonly struct BrushStamp
        {
            public readonly Vector2 Centre;
            public readonly float YawRadians;
            public readonly float HalfLength;
            public readonly float HalfWidth;
            public readonly PaintOwner Owner;
            public readonly float Variant;

            public BrushStamp(Vector2 centre, float yawRadians, float halfLength,
                float halfWidth, PaintOwner owner, float variant)
            {
                Centre = centre;
                YawRadians = yawRadians;
                HalfLength = halfLength;
                HalfWidth = halfWidth;
                Owner = owner;
                Variant = variant;
            }
        }

        // Fraction of the smaller brush extent advanced per stroke step.
        private const float StepFraction = 0.33f;
        // Largest heading change per stroke step, in degrees.
        private const float StepDegrees = 3.5f;

        // Bounds on queued geometry per stroke and per flush.
        private const int MaximumStepsPerSegment = 48;
        private const int MaximumStampsPerFlush = 4096;

        // Per-stamp jitter of heading (degrees) and of size (fraction).
        private const float JitterDegrees = 5f;
        private const float JitterScale = 0.10f;

        private static float BrushVariant(Vector2 position)
        {
            // Position hashed on a fine grid, so a repeated mark at the same
            // place gets the same variant.
            int qx = Mathf.RoundToInt(position.x * 37f);
            int qy = Mathf.RoundToInt(position.y * 37f);
            // Integer overflow wraps here because C# arithmetic is unchecked by default. Bits 8 to
            // 15 give 0..255, scaled to 0..1, and the origin hashes to 0. Cells are 1/37 m, about
            // 2.7 cm.
            int hash = (qx * 73856093) ^ (qy * 19349663);
            return ((hash >> 8) & 255) / 255f;
        }

        /// <summary>
        /// Takes effect at the next Flush. Stamps queued before the call are discarded. Stamps
        /// queued after it are drawn over the cleared texture in that same flush.
        /// </summary>
        public void Clear()
        {
            _pending.Clear();
            StampCount = 0;
            _clearRequested = true;
        }

        private void LateUpdate() { Flush(); }

        /// <summary>Rasterise every pending stamp into the accumulation texture.
        /// LateUpdate calls this while the surface is live; it may also be called directly.</summary>
        public void Flush()
        {
            if (_texture == null || _stampMaterial == null || _commands == null) { return; }
            // Skips the command buffer entirely on frames with nothing to draw or clear.
            if (!_clearRequested && _pending.Count == 0) { return; }

            if (!PerformanceFlags.PaintStamping)
            {
                // With stamping disabled the queue is discarded without being counted, and a
                // requested clear stays pending.
                _pending.Clear();
                return;
            }

            _commands.Clear();
            _commands.SetRenderTarget(_texture);
            if (_clearRequested)
            {
                _commands.ClearRenderTarget(false, true, Color.clear);
                _clearRequested = false;
            }

            if (_pending.Count != 0)
            {
                // Identity view with a 0..1 orthographic projection, because the mesh vertices are
                // already in texture space.
                _commands.SetViewProjectionMatrices(Matrix4x4.identity, PaintProjection);
                BuildMesh();

                // Pass 0 is the core, pass 1 the fringe. Each submesh carries one owner,
                // and a run finishes both passes before the next owner's run is drawn.
                for (int run = 0; run < _mesh.subMeshCount; run++)
                {
                    _commands.DrawMesh(_mesh, Matrix4x4.identity, _stampMaterial, run, 0);
                    _commands.DrawMesh(_mesh, Matrix4x4.identity, _stampMaterial, run, 1);
                }

                // Counts the stamps rasterised since the last clear.
                StampCount += _pending.Count;
                _pending.Clear();
            }
            // Runs immediately, outside any camera's rendering.
            Graphics.ExecuteCommandBuffer(_commands);
        }

        private void BuildMesh()
        {
            _vertices.Clear();
            _uvs.Clear();
            _colors.Clear();
            _runs.Clear();
            // For a 40 m side, world x = -20 maps to 0, x = 0 to 0.5 and x = 20 to 1.
            float inverseSide = 1f / _arenaSideMeters;
            float arenaHalf = _arenaSideMeters * 0.5f;

            for (int i = 0; i < _pending.Count; i++)
            {
                BrushStamp stamp = _pending[i];
                // Quads are appended in the frame's chronological order; a new run
                // starts whenever the owner changes.
                if (i == 0 || _pending[i - 1].Owner != stamp.Owner)
                {
                    // Sized for the worst case, where the whole frame belongs to one owner.
                    _runs.Add(new List<int>(_pending.Count * 6));
                }

                float sin = Mathf.Sin(stamp.YawRadians);
                float cos = Mathf.Cos(stamp.YawRadians);
                // At yaw 0 the length axis points along +y and the width axis along +x. At 90° the
                // length axis points along +x.
                Vector2 along = new Vector2(sin, cos) * stamp.HalfLength;
                Vector2 across = new Vector2(cos, -sin) * stamp.HalfWidth;
                int vertex = _vertices.Count;

                // U runs along the marker's heading, V across it.
                AddVertex(stamp.Centre - along - across, new Vector2(0f, 0f), stamp, arenaHalf, inverseSide);
                AddVertex(stamp.Centre + along - across, new Vector2(1f, 0f), stamp, arenaHalf, inverseSide);
                AddVertex(stamp.Centre + along + across, new Vector2(1f, 1f), stamp, arenaHalf, inverseSide);
                AddVertex(stamp.Centre - along + across, new Vector2(0f, 1f), stamp, arenaHalf, inverseSide);

                List<int> indices = _runs[_runs.Count - 1];
                // Two triangles, 0-1-2 and 0-2-3, sharing the 0-2 diagonal.
                indices.Add(vertex);
                indices.Add(vertex + 1);
                indices.Add(vertex + 2);
                indices.Add(vertex);
                indices.Add(vertex + 2);
                indices.Add(vertex + 3);
            }

            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colors);
            // One submesh per contiguous owner run.
            _mesh.subMeshCount = _runs.Count;
            for (int run = 0; run < _runs.Count; run++)
            {
                _mesh.SetTriangles(_runs[run], run, false);
            }
            // Generous fixed bounds around the 0..1 texture space, so the
            // geometry is never culled.
            _mesh.bounds = new Bounds(new Vector3(0.5f, 0.5f, 0f), new Vector3(4f, 4f, 4f));
        }

        private void AddVertex(Vector2 world, Vector2 brushUv, BrushStamp stamp,
            float half, float inverseSide)
        {
            _vertices.Add(new Vector3((world.x + half) * inverseSide,
                (world.y + half) * inverseSide, 0f));
            _uvs.Add(brushUv);
            // Red marks Team A, green marks Team B; alpha carries the brush variant.
            _colors.Add(stamp.Owner == PaintOwner.TeamA
                ? new Color(1f, 0f, 0f, stamp.Variant)
                : new Color(0f, 1f, 0f, stamp.Variant));
        }
    }
}
