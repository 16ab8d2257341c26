/*
 * Keeps a CPU copy of paint ownership as pixels and uploads it to a texture shown on a surface
 * renderer. Configure subscribes to the ownership service and the palette, then does a full
 * rebuild. After that, a tile change only marks that tile dirty, while a clear or a palette change
 * asks for a full rebuild. Flush runs every LateUpdate: it either rebuilds everything or redraws
 * each dirty tile (blank fill, then team A, then team B) and uploads the pixel array once.
 * Configure calls Release first, so configuring again never leaves old subscriptions or textures
 * behind.
 */
using System.Collections.Generic;
using Clipper2Lib;
using MimeLin.Core;
using MimeLin.Paint.Geometry;
using MimeLin.Paint.Ownership;
using UnityEngine;

namespace MimeLin.Paint.Rendering
{
    /// <summary>
    /// CPU-raster cache only. Ownership is never written here. Tile records, not this texture,
    /// are the source of truth.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PaintSurfaceRenderer : MonoBehaviour
    {
        /// <summary>
        /// Configure replaces this serialized value only when given a positive resolution; the
        /// texture is always square.
        /// </summary>
        [SerializeField] private int _resolution = 1024;
        [SerializeField] private UnityEngine.Renderer _surfaceRenderer;
        private TiledPaintOwnershipService _ownership;
        private TeamPalette _palette;
        private Texture2D _texture;
        private Color32[] _pixels;
        private Material _material;
        private PaintTextureSpace _space;
        /// <summary>
        /// A set, so a tile changed many times within one frame is redrawn only once per Flush.
        /// </summary>
        private readonly HashSet<PaintTile> _dirtyTiles = new HashSet<PaintTile>();
        /// <summary>
        /// Takes precedence over dirty tiles in Flush, because a full rebuild redraws every tile
        /// anyway.
        /// </summary>
        private bool _fullRebuildRequested;
        /// <summary>
        /// Set when the pixel array has changed but has not yet been uploaded to the texture.
        /// </summary>
        private bool _textureDirty;
        public Texture2D Texture => _texture;
        public int Resolution => _resolution;

        public void Configure(TiledPaintOwnershipService ownership, TeamPalette palette, Renderer surfaceRenderer,
            int resolution = 0)
        {
            Release();
            _ownership = ownership;
            _palette = palette;
            // A null argument keeps the renderer assigned in the inspector.
            _surfaceRenderer = surfaceRenderer != null ? surfaceRenderer : _surfaceRenderer;
            if (resolution > 0)
            {
                _resolution = resolution;
            }

            // Without both dependencies the component stays released; _texture stays null, so
            // Flush and RebuildAll do nothing.
            if (_ownership == null || _palette == null)
            {
                return;
            }

            // Maps the arena from -HalfArenaUnits to +HalfArenaUnits on both axes onto the
            // texture; for example, half size 5000 at 1024 pixels gives 1024 / 10000 = 0.1024
            // pixels per unit.
            _space = new PaintTextureSpace(_resolution, _resolution, -_ownership.HalfArenaUnits,
                -_ownership.HalfArenaUnits, _ownership.HalfArenaUnits * 2L);
            _texture = new Texture2D(_resolution, _resolution, TextureFormat.RGBA32, false)
            {
                name = "PaintSurfaceCache",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            // Row-major layout (y * resolution + x), the same indexing that SamplePixel and
            // PolygonRasterizer use.
            _pixels = new Color32[_resolution * _resolution];
            if (_surfaceRenderer != null)
            {
                _material = PrototypeMaterials.CreateLit(Color.white, "PaintSurface");
                _material.hideFlags = HideFlags.DontSave;
                PrototypeMaterials.ApplyTexture(_material, _texture);
                PrototypeMaterials.MakeTransparent(_material, 10);
                _surfaceRenderer.sharedMaterial = _material;
            }

            // Subscribed only after the texture and pixels exist, because the handlers lead to
            // writes into them; Release removes these subscriptions.
            _ownership.TileChanged += OnTileChanged;
            _ownership.Cleared += OnOwnershipCleared;
            _palette.ColorChanged += OnPaletteChanged;
            RebuildAll();
        }

        private void OnDestroy()
        {
            Release();
        }

        private void Release()
        {
            if (_ownership != null)
            {
                _ownership.TileChanged -= OnTileChanged;
                _ownership.Cleared -= OnOwnershipCleared;
                _ownership = null;
            }

            if (_palette != null)
            {
                _palette.ColorChanged -= OnPaletteChanged;
                _palette = null;
            }

            _dirtyTiles.Clear();
            _fullRebuildRequested = false;
            _textureDirty = false;
            if (_texture != null)
            {
                PrototypeMaterials.SafeDestroy(_texture);
                _texture = null;
            }

            if (_material != null)
            {
                PrototypeMaterials.SafeDestroy(_material);
                _material = null;
            }

            _pixels = null;
        }

        private void OnTileChanged(PaintTile tile)
        {
            _dirtyTiles.Add(tile);
        }

        private void OnOwnershipCleared()
        {
            _fullRebuildRequested = true;
        }

        private void OnPaletteChanged(PaintOwner owner)
        {
            _fullRebuildRequested = true;
        }

        private void LateUpdate()
        {
            Flush();
        }

        public void Flush()
        {
            if (_texture == null || _ownership == null)
            {
                return;
            }

            // RebuildAll clears the dirty set and uploads itself, so returning here drops nothing.
            if (_fullRebuildRequested)
            {
                RebuildAll();
                return;
            }

            if (_dirtyTiles.Count > 0)
            {
                // Redraws only touch the pixel array; the single upload below covers all of them.
                foreach (var tile in _dirtyTiles)
                {
                    RedrawTile(tile);
                }

                _dirtyTiles.Clear();
            }

            if (_textureDirty)
            {
                _texture.SetPixels32(_pixels);
                _texture.Apply(false);
                _textureDirty = false;
            }
        }

        public void RebuildAll()
        {
            if (_texture == null || _ownership == null || _palette == null)
            {
                return;
            }

            _fullRebuildRequested = false;
            _dirtyTiles.Clear();
            // Every pixel is reset to blank first, so tiles that are skipped below still lose any
            // old paint.
            var blank = (Color32)_palette.Blank;
            for (var index = 0; index < _pixels.Length; index++)
            {
                _pixels[index] = blank;
            }

            foreach (var tile in _ownership.Tiles)
            {
                // Tiles with no paths for either team would only be blank, so rasterizing them is
                // skipped.
                if (tile.TeamA.Count > 0 || tile.TeamB.Count > 0)
                {
                    DrawTileContent(tile);
                }
            }

            _texture.SetPixels32(_pixels);
            _texture.Apply(false);
            _textureDirty = false;
        }

        private void RedrawTile(PaintTile tile)
        {
            // Only this tile's own rectangle is cleared before redrawing, so neighbouring tiles
            // keep their pixels.
            var region = _space.ToTileRect(tile.Bounds);
            PolygonRasterizer.FillRegion(_pixels, _resolution, region, (Color32)_palette.Blank);
            DrawTileContent(tile);
            _textureDirty = true;
        }

        private void DrawTileContent(PaintTile tile)
        {
            var region = _space.ToTileRect(tile.Bounds);
            // TeamB is drawn after TeamA, so any pixel covered by both teams shows TeamB's colour.
            PolygonRasterizer.FillPaths(_pixels, _resolution, region, tile.TeamA, _space,
                (Color32)_palette.ColorOf(PaintOwner.TeamA));
            PolygonRasterizer.FillPaths(_pixels, _resolution, region, tile.TeamB, _space,
                (Color32)_palette.ColorOf(PaintOwner.TeamB));
        }

        public Color32 SamplePixel(int x, int y)
        {
            // An out-of-range coordinate, or a renderer that is not configured, returns default:
            // all channels zero.
            if (_pixels == null || x < 0 || y < 0 || x >= _resolution || y >= _resolution)
            {
                return default;
            }

            // Reads the CPU copy, which can hold changes that Flush has not yet uploaded.
            return _pixels[y * _resolution + x];
        }

        public Vector2Int WorldToPixel(Vector2 planarPosition)
        {
            var point = GeometryScale.ToClipper(planarPosition);
            // Clamping means positions outside the arena map to the nearest edge pixel.
            return new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt(_space.ToPixelX(point.X)), 0, _resolution - 1),
                Mathf.Clamp(Mathf.FloorToInt(_space.ToPixelY(point.Y)), 0, _resolution - 1));
        }
    }
}
