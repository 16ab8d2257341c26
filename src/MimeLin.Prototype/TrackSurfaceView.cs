/*
 * Shows a track in one of two ways. With geometry, it builds per-surface, barrier, kerb and marker
 * meshes under a sibling object and disables this object's own renderer. Otherwise it lays this
 * object flat as a quad scaled to the surface map, with a one-texel-per-cell texture. _shown and
 * _shownGeometry record by reference what is on display, so repeated calls with the same object
 * skip rebuilding, and showing one mode clears the other. All meshes, the texture and the material
 * created here are destroyed in ClearMeshes or OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using MimeLin.Core;
using MimeLin.Core.Tracks;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Draws the selected track: as meshes built from its geometry when it has one, otherwise
    /// its surface map as one textured quad near the floor.
    ///
    /// The texture is rebuilt only when the shown map changes — never per frame. It is sized to the
    /// surface map, so there is exactly one texel per cell.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TrackSurfaceView : MonoBehaviour
    {
        /// <summary>
        /// Height of the surface-map quad.
        /// </summary>
        public const float HeightMeters = -0.01f;

        /// <summary>
        /// Fetched lazily. If the object has no Renderer, the texture is still built but nothing
        /// displays it.
        /// </summary>
        private Renderer _renderer;
        /// <summary>
        /// Created as a child of this object's parent, so the quad's flat rotation and map scale do
        /// not apply to the meshes.
        /// </summary>
        private GameObject _meshes;
        private TrackGeometry _shownGeometry;
        /// <summary>
        /// Every mesh handed to Attach, kept so ClearMeshes can destroy them.
        /// </summary>
        private readonly List<Mesh> _built = new List<Mesh>();
        private Material _material;
        private Texture2D _texture;
        private TrackSurfaceMap _shown;

        public void Show(TrackDefinition track)
        {
            // The cast selects the map overload, whose null branch hides everything.
            if (track == null) { Show((TrackSurfaceMap)null); return; }
            TrackGeometry geometry = track.Geometry;
            if (geometry != null) { ShowMeshes(geometry); return; }
            Show(track.SurfaceMap);
        }

        public void Show(TrackSurfaceMap map)
        {
            // Clears both displayed references and the meshes, then deactivates this object.
            if (map == null)
            {
                _shown = null;
                _shownGeometry = null;
                ClearMeshes();
                gameObject.SetActive(false);
                return;
            }

            // Activation and transform are set on every call, even for an unchanged map, so a view
            // hidden by a null map returns.
            gameObject.SetActive(true);
            // Forgetting the geometry makes a later ShowMeshes rebuild instead of just
            // reactivating.
            _shownGeometry = null;
            ClearMeshes();
            if (_renderer == null) _renderer = GetComponent<Renderer>();
            if (_renderer != null) _renderer.enabled = true;
            transform.localPosition = new Vector3(0f, HeightMeters, 0f);
            // Turning 90° about X lays a quad modelled in the XY plane flat on XZ.
            transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // A unit quad scaled by SideMeters 200 covers 200 m by 200 m.
            transform.localScale = new Vector3(map.SideMeters, map.SideMeters, 1f);

            // Only a different map instance triggers a texture rebuild.
            if (ReferenceEquals(_shown, map)) return;
            _shown = map;
            Rebuild(map);
        }

        private void Rebuild(TrackSurfaceMap map)
        {
            int side = map.CellsPerSide;
            // The texture is square, so checking the width is enough. A same-size texture is
            // reused, and only its pixels are overwritten.
            if (_texture == null || _texture.width != side)
            {
                PrototypeMaterials.SafeDestroy(_texture);
                // Point filtering keeps the cell edges hard, and Clamp stops the edges from
                // wrapping.
                _texture = new Texture2D(side, side, TextureFormat.RGBA32, mipChain: true, linear: false)
                {
                    name = "TrackSurface_" + map.Id,
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
            }

            // Row-major order: with side 4, cell (x=1, z=2) goes to index 2*4+1 = 9.
            var pixels = new Color32[side * side];
            for (int z = 0; z < side; z++)
                for (int x = 0; x < side; x++)
                    pixels[z * side + x] = ColourOf(map.SurfaceOfCell(x, z));
            _texture.SetPixels32(pixels);
            // Uploads the pixels and regenerates the mip levels from them.
            _texture.Apply(updateMipmaps: true);

            if (_renderer == null) _renderer = GetComponent<Renderer>();
            // The material is created once and reused; later rebuilds only swap its texture.
            if (_material == null)
                _material = PrototypeMaterials.CreateLit(Color.white, "TrackSurface");
            PrototypeMaterials.ApplyTexture(_material, _texture);
            if (_renderer != null) _renderer.sharedMaterial = _material;
        }

        /// <summary>
        /// Unlisted surface kinds all get the dark default colour.
        /// </summary>
        public static Color32 ColourOf(SurfaceKind surface)
        {
            switch (surface)
            {
                case SurfaceKind.Asphalt: return new Color32(58, 58, 62, 255);   // tarmac
                case SurfaceKind.Kerb:   return new Color32(198, 62, 52, 255);  // kerb
                case SurfaceKind.Grass: return new Color32(74, 118, 60, 255);
                default:                 return new Color32(38, 38, 42, 255);   // everything else
            }
        }

        private void ShowMeshes(TrackGeometry geometry)
        {
            gameObject.SetActive(true);
            if (_renderer == null) _renderer = GetComponent<Renderer>();
            // Only the quad's renderer is disabled; the object itself stays active.
            if (_renderer != null) _renderer.enabled = false;

            // Same geometry with meshes still present just reactivates them, without rebuilding.
            if (ReferenceEquals(_shownGeometry, geometry) && _meshes != null)
            {
                _meshes.SetActive(true);
                return;
            }
            _shownGeometry = geometry;
            ClearMeshes();
            // A null set leaves every piece with a null material.
            var set = TrackMaterials.Load();

            _meshes = new GameObject("TrackMeshes");
            _meshes.transform.SetParent(transform.parent, false);

            // Surfaces are built in this fixed order, and a null mesh produces no object.
            foreach (SurfaceKind surface in new[] {
                SurfaceKind.RunoffAsphalt, SurfaceKind.PitLane, SurfaceKind.Dirt,
                SurfaceKind.Grass, SurfaceKind.Asphalt })
            {
                Mesh mesh = TrackMeshBuilder.BuildSurface(geometry, surface, $"SM_Track_{surface}");
                if (mesh != null) Attach($"Surface_{surface}", mesh, set != null ? set.For(surface) : null);
            }
            for (int i = 0; i < geometry.Barriers.Count; i++)
            {
                Mesh mesh = TrackMeshBuilder.BuildBarrier(geometry.Barriers[i], $"SM_Barrier_{i}");
                if (mesh != null) Attach($"Barrier_{i}", mesh, set != null ? set.For(SurfaceKind.Barrier) : null);
            }
            for (int i = 0; i < geometry.Kerbs.Count; i++)
            {
                Mesh mesh = TrackMeshBuilder.BuildKerb(geometry.Kerbs[i], $"SM_Kerb_{i}");
                if (mesh != null) Attach($"Kerb_{i}", mesh, set != null ? set.For(SurfaceKind.Kerb) : null);
            }
            for (int i = 0; i < geometry.Markers.Count; i++)
            {
                TrackMarker marker = geometry.Markers[i];
                Mesh mesh = TrackMeshBuilder.BuildMarker(marker, $"SM_Marker_{i}");
                // The index keeps names unique when two markers share a distance.
                if (mesh != null) Attach($"Marker_{marker.DistanceMetres}_{i}", mesh,
                    set != null ? set.ForMarker(marker.DistanceMetres) : null);
            }
        }

        private void Attach(string name, Mesh mesh, Material material)
        {
            // Registered first so that ClearMeshes destroys the mesh along with its object.
            _built.Add(mesh);
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_meshes.transform, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void ClearMeshes()
        {
            // Destroying GameObjects does not free the Mesh assets they reference, so the meshes
            // are destroyed here one by one.
            foreach (Mesh mesh in _built) PrototypeMaterials.SafeDestroy(mesh);
            _built.Clear();
            if (_meshes != null)
            {
                PrototypeMaterials.SafeDestroy(_meshes);
                _meshes = null;
            }
        }

        /// <summary>
        /// Frees the meshes, texture and material this view created.
        /// </summary>
        private void OnDestroy()
        {
            ClearMeshes();
            PrototypeMaterials.SafeDestroy(_texture);
            PrototypeMaterials.SafeDestroy(_material);
        }
    }
}
