using System;
using System.Collections.Generic;
using MimeLin.Core;
using MimeLin.Paint;
using MimeLin.Core.Tracks;
using UnityEngine;

namespace MimeLin.Prototype
{
    /// <summary>
    /// The authoritative territory: the only paint there is.
    ///
    /// It is drawn flat above the mat, reading a small ownership texture — one
    /// texel per placement cell — so what you see is exactly what scoring
    /// counted, never a decal floating free of it.
    ///
    /// Prediction happens here and nowhere else. A stroke just committed is
    /// tinted at once; the server's confirmation overwrites it once the
    /// prediction is no newer than the confirmation.
    ///
    /// Each texel is the centre of one cell, and a bilinear sample between two
    /// cells is what puts the edge between them.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GridPaintSurface : MonoBehaviour, IArenaPaintView
    {
        /// <summary>Lifted this far off the mat so the two never z-fight.</summary>
        public const float TerritoryHeightMeters = 0.02f;

        /// <summary>Neutral, owner one team A, owner two team B.</summary>
        private static readonly Color32[] OwnerCoverage =
        {
            new(0, 0, 0, 255),
            new(255, 0, 0, 255),
            new(0, 255, 0, 255),
        };

        /// <summary>
        /// Team A draws in blue and team B in red. The shader receives these as _TeamAColor and
        /// _TeamBColor, not as the channel values stored in the texture.
        /// </summary>
        private static readonly Color MatchBlue = new Color32(51, 115, 242, 255);
        private static readonly Color MatchRed = new Color32(242, 77, 64, 255);

        /// <summary>
        /// Property IDs are resolved once, so each material update avoids a string lookup.
        /// </summary>
        private static readonly int PaintMapId = Shader.PropertyToID("_PaintMap");
        private static readonly int TeamAColorId = Shader.PropertyToID("_TeamAColor");
        private static readonly int TeamBColorId = Shader.PropertyToID("_TeamBColor");
        private static readonly int PaintHalfExtentId = Shader.PropertyToID("_PaintHalfExtent");
        private static readonly int PaintCentreId = Shader.PropertyToID("_PaintCentre");
        private static readonly int ScoringExtentId = Shader.PropertyToID("_ScoringExtent");
        private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");
        private static readonly int EdgeSoftnessId = Shader.PropertyToID("_EdgeSoftness");
        private static readonly int WarpMetersId = Shader.PropertyToID("_WarpMeters");
        private static readonly int EdgeMacroId = Shader.PropertyToID("_EdgeMacro");
        private static readonly int EdgeMicroId = Shader.PropertyToID("_EdgeMicro");
        private static readonly int RibbonBandId = Shader.PropertyToID("_RibbonBandMeters");
        private static readonly int RibbonLapId = Shader.PropertyToID("_RibbonLapMeters");

        private Vector2 _centreMeters;
        /// <summary>
        /// These defaults hold until ConfigureGrid or ConfigureRibbon replaces them.
        /// </summary>
        private float _scoringExtentMeters = ArenaDimensions.ScoringHalfExtentMeters;
        /// <summary>
        /// A cell size of 0.1 m gives edge tuning its full strength, with fineness at 1.
        /// </summary>
        private float _cellSizeMeters = 0.1f;
        private Mesh _quadMesh;
        private Mesh _ribbonMesh;
        private RibbonTextureLayout _layout;

        [SerializeField] private Renderer _surfaceRenderer;
        [SerializeField] private Material _surfaceTemplate;
        private Texture2D _texture;
        private Material _material;
        private Color32[] _pixels;
        private int _columns;
        private int _rows;
        private bool _dirty;

        // Uppladdning i flikar: SetPixels32 overfors annars i sin helhet nar
        // nagra texeler andrats.
        private const int UploadTileSide = 32;
        /// <summary>
        /// Upload tiles are stored row-major. This flag array stops a tile from entering
        /// _dirtyTiles more than once between flushes.
        /// </summary>
        private bool[] _tileDirty;
        private int _tileColumns;
        private int _tileRows;
        private readonly List<int> _dirtyTiles = new List<int>(256);
        private Color32[] _tileScratch = new Color32[UploadTileSide * UploadTileSide];

        private const string RibbonKeyword = "_PAINT_RIBBON";
        /// <summary>
        /// Keyed by texel index, not by (column, row), so a lookup needs no second conversion
        /// through the layout.
        /// </summary>
        private readonly Dictionary<int, Claim> _predicted = new Dictionary<int, Claim>(4096);
        private readonly List<int> _expired = new List<int>(1024);

        /// <summary>Hur mânga texler den lokala forutsagelsen vagar just nu.</summary>
        public int PredictedCellCount => _predicted.Count;

        /// <summary>
        /// Agare (0 = ingen, 1 = lag A, 2 = lag B) for en ruta.
        /// </summary>
        public byte SampleOwner(int column, int row)
        {
            // Returns neutral outside the grid and before any grid exists, so callers can probe
            // past the edges.
            if (_pixels == null || column < 0 || column >= _columns || row < 0 || row >= _rows) return 0;

            Color32 texel = _pixels[_layout.TexelIndex(column, row)];
            // Ownership lives in its own channel. Above half intensity counts as owned, the same
            // 0.5 cut the shader thresholds on. Red is checked first, so a texel with both
            // channels high reads as team A.
            if (texel.r > 127) return 1;
            if (texel.g > 127) return 2;
            return 0;
        }

        public void Configure(Renderer surfaceRenderer)
        {
            _surfaceRenderer = surfaceRenderer;
            // The quad is captured before the renderer might be hidden, so ConfigureGrid can
            // always restore it later.
            RememberTheQuad();
            HideUntilConfigured();
        }

        /// <summary>
        /// Minns rutans fyrkantiga mesh, sa att den gar att aterga till nar en
        /// remsa har installerats.
        /// </summary>
        private void RememberTheQuad()
        {
            // Only the first mesh seen is kept. A call made after a ribbon is installed does not
            // overwrite the quad with the ribbon.
            if (_quadMesh != null || _surfaceRenderer == null) return;

            var filter = _surfaceRenderer.GetComponent<MeshFilter>();
            if (filter != null) _quadMesh = filter.sharedMesh;
        }

        public void ConfigureAssets(Material surfaceTemplate)
        {
            _surfaceTemplate = surfaceTemplate;
        }

        private void Awake()
        {
            // The authoritative territory must stay hidden until the baked placement grid
            // has configured it. A 10m template left visible can be mistaken for the arena.
            HideUntilConfigured();
        }

        private void HideUntilConfigured()
        {
            // Hides the renderer only while no texture exists. Once a grid or ribbon has been
            // built, later calls leave it visible.
            if (_surfaceRenderer != null && _texture == null) _surfaceRenderer.enabled = false;
        }

        public void ConfigureGrid(int columns, int rows, float cellSizeMeters, Vector2 centreMeters,
            float scoringExtentMeters)
        {
            RememberTheQuad();
            // The quad is restored here because the previous configuration may have left the
            // ribbon mesh on the filter.
            InstallMesh(_quadMesh);
            // The layout is replaced before the texture is built, because the texture size and
            // every texel index come from it.
            _layout = new RibbonTextureLayout(columns, rows);
            // The keyword might have been left set by a ribbon surface on a prior run;
            // cleared explicitly.
            if (_material != null) _material.DisableKeyword(RibbonKeyword);

            // The quad is scaled to the grid's size in metres. For example, 200 columns × 0.1 m
            // gives 20 m.
            Vector2 sizeMeters = new(columns * cellSizeMeters, rows * cellSizeMeters);
            // A 90° turn about X lays the quad flat, and it sits TerritoryHeightMeters above the
            // mat.
            transform.SetPositionAndRotation(
                new Vector3(centreMeters.x, TerritoryHeightMeters, centreMeters.y),
                Quaternion.Euler(90f, 0f, 0f));
            transform.localScale = new Vector3(sizeMeters.x, sizeMeters.y, 1f);

            _centreMeters = centreMeters;
            _scoringExtentMeters = scoringExtentMeters;
            // Non-positive cell sizes fall back to 0.1 m, so ApplyEdgeTuning never divides by
            // zero.
            _cellSizeMeters = cellSizeMeters > 0f ? cellSizeMeters : 0.1f;

            // On the first call _material is still null here and this returns early. The repeat
            // after the build is what reaches a new material.
            ApplyGridToMaterial(sizeMeters);
            BuildTextureAndMaterial(columns, rows);

            if (_material != null) _material.DisableKeyword(RibbonKeyword);
            // Repeated after the build, because the build may have created the material this call
            // is meant to configure.
            if (_material != null) ApplyGridToMaterial(sizeMeters);
        }

        private void BuildTextureAndMaterial(int columns, int rows)
        {
            // Rebuilding the texture and material against the same grid dimensions on every
            // selection or preview change is allocation churn with no payoff: they are both
            // pure functions of it. Only the pixels are per-selection state.
            if (_texture != null && _columns == columns && _rows == rows)
            {
                // Clear also drops predictions and uploads at once, so a reused texture starts
                // neutral.
                Clear();
                if (_surfaceRenderer != null) _surfaceRenderer.enabled = true;
                return;
            }

            // The new dimensions are recorded before allocation, so the reuse check above matches
            // them on the next call.
            _columns = columns;
            _rows = rows;

            // Bilinear filtered: the shader thresholds the blend between neighbouring
            // cells to place the edge between them.
            _texture = new Texture2D(_layout.Width, _layout.Height, TextureFormat.RGBA32, mipChain: false, linear: true)
            {
                name = "AuthoritativeTerritory",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            _pixels = new Color32[_layout.Width * _layout.Height];
            // The tile grid rounds up to cover partial tiles at the edges. For example, a
            // 100-texel width needs 4 tile columns.
            _tileColumns = Mathf.CeilToInt(_layout.Width / (float)UploadTileSide);
            _tileRows = Mathf.CeilToInt(_layout.Height / (float)UploadTileSide);
            _tileDirty = new bool[_tileColumns * _tileRows];
            _dirtyTiles.Clear();
            // Every texel starts neutral and is uploaded in full once. After that, only dirty
            // tiles are sent.
            for (int index = 0; index < _pixels.Length; index++) _pixels[index] = OwnerCoverage[0];
            _texture.SetPixels32(_pixels);
            _texture.Apply(updateMipmaps: false);

            if (_surfaceRenderer == null)
            {
                // Every caller configures the renderer first, so this is a wiring fault rather
                // than a runtime condition. Naming it once is what keeps a bad bootstrap from
                // reading as a server that stopped painting.
                Debug.LogError("[MimeLin] The authoritative territory has no renderer to draw on. Nothing the server paints will be visible.");
                return;
            }

            // Materialet kopieras fran templaten, som tilldelas i bootstrapen.
            Material template = _surfaceTemplate;
            // The bootstrap-assigned template takes priority. The shader lookup by name is only a
            // fallback.
            if (template == null)
            {
                var shader = Shader.Find("MimeLin/PaintSurface");
                if (shader == null)
                {
                    Debug.LogError("[MimeLin] The authoritative territory has no paint material. Run Tools > MimeLin > Bootstrap Prototype Scene.");
                    return;
                }
                template = new Material(shader) { hideFlags = HideFlags.DontSave };
            }

            // The template is copied, so the texture and colours set below never alter the shared
            // template asset.
            _material = new Material(template)
            {
                name = "AuthoritativeTerritory",
                hideFlags = HideFlags.DontSave,
            };
            _material.SetTexture(PaintMapId, _texture);
            _material.SetColor(TeamAColorId, MatchBlue);
            _material.SetColor(TeamBColorId, MatchRed);

            // Render queue 3010 draws after the default transparent queue (3000).
            _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 10;

            _surfaceRenderer.sharedMaterial = _material;
            _surfaceRenderer.enabled = true;
        }

        /// <summary>Markerar texelns flik for uppladdning.</summary>
        private void MarkTexelDirty(int texelX, int texelY)
        {
            _dirty = true;
            if (_tileDirty == null) return;
            // Tiles are indexed row-major. For example, texel (70, 40) with 4 tile columns is tile
            // 1 × 4 + 2 = 6.
            int tile = (texelY / UploadTileSide) * _tileColumns + (texelX / UploadTileSide);
            // Out-of-range tiles are ignored. A tile already queued is not added again.
            if (tile < 0 || tile >= _tileDirty.Length || _tileDirty[tile]) return;
            _tileDirty[tile] = true;
            _dirtyTiles.Add(tile);
        }

        /// <summary>
        /// Dirty upload tiles awaiting a flush.
        /// </summary>
        public int PendingUploadTiles => _dirtyTiles.Count;

        /// <summary>Total texels in the ownership texture, i.e. the worst-case upload.</summary>
        public int TexelCount => _layout.Width * _layout.Height;

        /// <summary>Markerar alla flikar, for helsvep som Clear.</summary>
        private void MarkEverythingDirty()
        {
            _dirty = true;
            if (_tileDirty == null) return;
            // The list is rebuilt from scratch, so no tile appears twice after a full sweep.
            _dirtyTiles.Clear();
            for (int i = 0; i < _tileDirty.Length; i++)
            {
                _tileDirty[i] = true;
                _dirtyTiles.Add(i);
            }
        }

        /// <summary>
        /// Visar ytan som en remsa langs banan.
        /// </summary>
        public void ConfigureRibbon(TrackRibbon ribbon, int columns, int rows, float cellSizeMeters,
            float halfBandMeters)
        {
            // With no ribbon, the current surface is left untouched.
            if (ribbon == null) return;

            RememberTheQuad();
            // The scoring extent is zeroed and the material receives 0 for it. The ribbon has no
            // square scoring area.
            _centreMeters = Vector2.zero;
            _scoringExtentMeters = 0f;
            _cellSizeMeters = cellSizeMeters > 0f ? cellSizeMeters : 0.1f;

            // The transform is reset, so the ribbon mesh is drawn with no added offset, rotation
            // or scale.
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;

            // The previous ribbon mesh belongs to this surface and is destroyed before it is
            // replaced.
            if (_ribbonMesh != null) Destroy(_ribbonMesh);
            _layout = new RibbonTextureLayout(columns, rows);
            _ribbonMesh = TrackRibbonMesh.Build(ribbon, _layout, halfBandMeters, TerritoryHeightMeters,
                "AuthoritativeTerritoryRibbon", 0.5f);

            BuildTextureAndMaterial(columns, rows);
            // The mesh is installed after the material is built, so both refer to the same layout.
            InstallMesh(_ribbonMesh);

            if (_material == null) return;

            _material.EnableKeyword(RibbonKeyword);
            // The shader receives the full band width. For example, a 1.5 m half band gives 3 m.
            _material.SetFloat(RibbonBandId, halfBandMeters * 2f);
            _material.SetFloat(RibbonLapId, ribbon.LengthMeters);
            // Half extents along the ribbon are the half band across it and half the lap length
            // along it.
            _material.SetVector(PaintHalfExtentId, new Vector4(halfBandMeters, ribbon.LengthMeters * 0.5f, 0f, 0f));
            _material.SetVector(PaintCentreId, Vector4.zero);
            _material.SetFloat(ScoringExtentId, 0f);
            ApplyEdgeTuning();
        }

        private void InstallMesh(Mesh mesh)
        {
            if (mesh == null || _surfaceRenderer == null) return;

            var filter = _surfaceRenderer.GetComponent<MeshFilter>();
            // The mesh is only assigned when it differs from the current one.
            if (filter != null && filter.sharedMesh != mesh) filter.sharedMesh = mesh;
        }

        private void ApplyGridToMaterial(Vector2 sizeMeters)
        {
            if (_material == null) return;

            // The grid's half extents in metres. For example, a 20 m × 12 m grid gives (10, 6).
            _material.SetVector(PaintHalfExtentId, new Vector4(sizeMeters.x / 2f, sizeMeters.y / 2f, 0f, 0f));
            _material.SetVector(PaintCentreId, new Vector4(_centreMeters.x, _centreMeters.y, 0f, 0f));
            _material.SetFloat(ScoringExtentId, _scoringExtentMeters);
            ApplyEdgeTuning();
        }

        // Bredden och varpen skalas med cellstorleken.
        private void ApplyEdgeTuning()
        {
            // Fineness is 1 for cells of 0.1 m or smaller and shrinks for coarser cells. For
            // example, 0.2 m gives 0.5.
            float fineness = Mathf.Clamp01(0.1f / _cellSizeMeters);
            _material.SetFloat(ThresholdId, 0.5f);
            // Edge widths scale with fineness. For example, with 0.2 m cells the softness becomes
            // 0.18 × 0.5 = 0.09.
            _material.SetFloat(EdgeSoftnessId, 0.18f * fineness);
            _material.SetFloat(WarpMetersId, 0.34f * fineness);
            _material.SetFloat(EdgeMacroId, 0.30f * fineness);
            _material.SetFloat(EdgeMicroId, 0.10f * fineness);
        }

        /// <summary>
        /// The renderer the territory is drawn on.
        /// </summary>
        public Renderer SurfaceRenderer => _surfaceRenderer;

        /// <summary>
        /// Applies a block of authoritative ownership values, row-major with the
        /// first entry in the given block corner.
        /// </summary>
        public void ApplyBlock(int firstColumn, int firstRow, int size, byte[] owners, uint serverTick)
        {
            // Blocks that arrive before any grid exists are dropped.
            if (_pixels == null) return;

            for (int localRow = 0; localRow < size; localRow++)
            {
                int row = firstRow + localRow;
                // Rows and columns outside the grid are skipped, so a block may overhang an edge.
                if (row < 0 || row >= _rows) continue;

                // The owners array is read as size × size, row-major, so it must hold at least
                // size² entries.
                int rowOffset = localRow * size;
                for (int localColumn = 0; localColumn < size; localColumn++)
                {
                    int column = firstColumn + localColumn;
                    if (column < 0 || column >= _columns) continue;

                    int texelIndex = _layout.TexelIndex(column, row);

                    // A confirmation older than this client's own prediction leaves it alone.
                    if (_predicted.TryGetValue(texelIndex, out Claim claim))
                    {
                        // The prediction wins only when it is strictly newer. For example, a claim
                        // at tick 105 survives a confirmation at 104 but is replaced at 105.
                        if (claim.Tick > serverTick)
                        {
                            _pixels[texelIndex] = OwnerCoverage[claim.Owner <= 2 ? claim.Owner : 0];
                            continue;    // still our claim at a later tick
                        }

                        // The confirmation has caught up, so the prediction is dropped and the
                        // server value is written below.
                        _predicted.Remove(texelIndex);
                    }

                    // Owner values above 2 draw as neutral.
                    byte owner = owners[rowOffset + localColumn];
                    _pixels[texelIndex] = OwnerCoverage[owner <= 2 ? owner : 0];
                }

                // Mark one texel per tile across the row, and the last one.
                int texelY = _layout.TexelY(row);
                // The whole span from the block's first to last column is marked, including cells
                // skipped as out of range.
                int first = _layout.TexelX(firstColumn, row);
                int last = _layout.TexelX(firstColumn + size - 1, row);
                // Stepping by the tile side touches every tile the span crosses. The extra mark on
                // the last texel catches the final tile. For example, with first 30 and last 65,
                // the steps mark 30 and 62, and 65 adds tile 2.
                for (int x = first; x <= last; x += UploadTileSide) MarkTexelDirty(x, texelY);
                MarkTexelDirty(last, texelY);
            }
        }

        /// <summary>
        /// Paints one cell of the local client's own prediction, so a stroke reads
        /// the instant it is committed rather than a round trip later.
        /// </summary>
        public void PredictCell(int column, int row, byte owner, uint predictedTick)
        {
            if (_pixels == null || column < 0 || column >= _columns || row < 0 || row >= _rows) return;

            int texelIndex = _layout.TexelIndex(column, row);

            // A repeat of the same owner at an older or equal tick changes nothing. A different
            // owner always overwrites, whatever its tick.
            if (_predicted.TryGetValue(texelIndex, out Claim existing)
                && existing.Owner == owner && existing.Tick >= predictedTick)
            {
                return;
            }

            // The tick is recorded so that a later server confirmation can decide whether this
            // prediction still stands.
            _predicted[texelIndex] = new Claim(owner, predictedTick);

            _pixels[texelIndex] = OwnerCoverage[owner <= 2 ? owner : 0];
            MarkTexelDirty(_layout.TexelX(column, row), _layout.TexelY(row));
        }

        /// <summary>
        /// Drops any local prediction the client's simulated clock has caught up
        /// with, while leaving still-in-flight ones standing. Without this a table
        /// would grow by one entry per stroke painted for the entire session.
        /// </summary>
        public void ExpirePredictionsBefore(uint tick)
        {
            // With nothing predicted, this skips the enumeration.
            if (_predicted.Count == 0) return;

            // Expired keys are collected first and removed afterwards, so the dictionary is not
            // modified while being enumerated. The list is reused to avoid allocating.
            _expired.Clear();
            foreach (var pair in _predicted)
            {
                // Strictly older ticks only. A claim made at exactly the given tick stays.
                if (pair.Value.Tick < tick) _expired.Add(pair.Key);
            }

            for (int i = 0; i < _expired.Count; i++) _predicted.Remove(_expired[i]);
        }

        public void Flush()
        {
            // Nothing is uploaded while clean or before a texture exists.
            if (!_dirty || _texture == null) return;

            if (_tileDirty == null)
            {
                // Tiles aren't allocated (mark/flush mismatch): full upload rather than
                // iterating an empty list, so _dirty doesn't stay stuck at true.
                _texture.SetPixels32(_pixels);
                _texture.Apply(updateMipmaps: false);
                _dirty = false;
                return;
            }

            // Each dirty tile is copied into the texture's CPU copy, then one Apply sends every
            // change together.
            for (int i = 0; i < _dirtyTiles.Count; i++) UploadTile(_dirtyTiles[i]);
            _texture.Apply(updateMipmaps: false);
            // Flags are reset only after the upload, so a tile cannot be both cleared and still
            // pending.
            for (int i = 0; i < _dirtyTiles.Count; i++) _tileDirty[_dirtyTiles[i]] = false;
            _dirtyTiles.Clear();
            _dirty = false;
        }

        private void UploadTile(int tile)
        {
            int x = (tile % _tileColumns) * UploadTileSide;
            int y = (tile / _tileColumns) * UploadTileSide;
            // Edge tiles are clipped. For example, with width 100 the tile at x = 96 is 4 texels
            // wide.
            int width = Mathf.Min(UploadTileSide, _layout.Width - x);
            int height = Mathf.Min(UploadTileSide, _layout.Height - y);
            if (width <= 0 || height <= 0) return;

            int count = width * height;
            if (_tileScratch.Length < count) _tileScratch = new Color32[count];
            for (int row = 0; row < height; row++)
            {
                // The region call expects a packed width × height block, so each tile row is
                // copied out of the full-width pixel array.
                Array.Copy(_pixels, (y + row) * _layout.Width + x, _tileScratch, row * width, width);
            }

            _texture.SetPixels32(x, y, width, height, _tileScratch);
        }

        public void Clear()
        {
            if (_pixels == null) return;

            for (int index = 0; index < _pixels.Length; index++) _pixels[index] = OwnerCoverage[0];
            // Predictions are dropped with the pixels. Otherwise a later confirmation could be
            // held back by a claim from the cleared state.
            _predicted.Clear();
            // Everything is marked dirty and flushed at once, so the neutral state is visible
            // without waiting for the next Flush.
            MarkEverythingDirty();
            Flush();
        }

        private void OnDestroy()
        {
            if (_material != null)
            {
                PrototypeMaterials.SafeDestroy(_material);
                _material = null;
            }

            if (_texture != null)
            {
                PrototypeMaterials.SafeDestroy(_texture);
                _texture = null;
            }
        }

        /// <summary>One texel per claim. Tick decides between local prediction and confirmation.</summary>
        private readonly struct Claim
        {
            /// <summary>
            /// Owner uses the same scale as OwnerCoverage. Values above 2 draw as neutral.
            /// </summary>
            public readonly byte Owner;
            public readonly uint Tick;

            public Claim(byte owner, uint tick)
            {
                Owner = owner;
                Tick = tick;
            }
        }
    }
}
