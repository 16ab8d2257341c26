using MimeLin.Core;
using MimeLin.Core.Tracks;
using MimeLin.Prototype;
using MimeLin.Simulation.Course;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The top-right minimap: the whole course as a painted texture with the player's car on it.
    ///
    /// It shows the WHOLE course rather than a window round the car - the player races constantly
    /// and looks away to spin, so the interesting thing is where the corners are.
    ///
    /// It is not work to build. The course already exists as a ribbon, so this paints that ribbon
    /// and projects the car onto it. A map coded beside the road would drift out of agreement
    /// with it the first time the road moved, and then marks on the map would be marks on the
    /// wrong road.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MinimapPanel : MonoBehaviour
    {
        /// <summary>The panel's side.</summary>
        public const float PanelSize = 148f;

        /// <summary>The texture's side.</summary>
        public const int TextureSize = 256;

        /// <summary>Distance from the screen's edge.</summary>
        public const float MarginPixels = 12f;

        /// <summary>Distance from the screen's top edge.</summary>
        public const float TopOffsetPixels = 140f;

        /// <summary>The arrow's size, drawn larger than its true footprint so it reads.</summary>
        public const float ArrowSize = 14f;

        private RawImage _map;
        private RectTransform _mapRect;
        private RectTransform _arrow;
        private PrototypeDirector _director;

        private Texture2D _texture;
        private MinimapProjection _projection;
        private string _paintedTrackId;

        public const string NodeName = "Minimap";
        private static MinimapPanel _elected;

        /// <summary>
        /// Attaches to an EXISTING hierarchy under <paramref name="parent"/>, reusing the node if
        /// it is already there.
        /// </summary>
        public static MinimapPanel Attach(Transform parent, PrototypeDirector director)
        {
            Transform existing = parent.Find(NodeName);
            GameObject go = existing != null ? existing.gameObject : new GameObject(NodeName, typeof(RectTransform));
            if (existing == null)
            {
                go.transform.SetParent(parent, false);
            }
            MinimapPanel panel = go.GetComponent<MinimapPanel>();
            if (panel == null)
            {
                panel = go.AddComponent<MinimapPanel>();
            }
            panel._director = director;
            panel.Build();
            return panel;
        }

        private void Awake()
        {
            // Only one panel lives at a time. A later one destroys its whole GameObject, so a
            // duplicate "Minimap" node never draws a second map.
            if (_elected != null && _elected != this)
            {
                Destroy(gameObject);
                return;
            }
            _elected = this;
            Build();
        }

        private void Build()
        {
            // Attach calls Build again after AddComponent has already run Awake, so this early
            // return keeps the second call from redoing the layout.
            if (_arrow != null && _map != null)
            {
                return;
            }

            RectTransform panel = (RectTransform)transform;
            // Anchor and pivot are both top-right, so the negative offset moves the panel 12 px in
            // from the right and 140 px down from the top.
            panel.anchorMin = new Vector2(1f, 1f);
            panel.anchorMax = new Vector2(1f, 1f);
            panel.pivot = new Vector2(1f, 1f);
            panel.anchoredPosition = new Vector2(-MarginPixels, -TopOffsetPixels);
            panel.sizeDelta = new Vector2(PanelSize, PanelSize);

            _map = GetComponent<RawImage>();
            if (_map == null)
            {
                _map = gameObject.AddComponent<RawImage>();
            }
            // Neither the map nor the arrow takes raycasts, so clicks pass through to UI beneath
            // them.
            _map.raycastTarget = false;
            _mapRect = panel;

            // The arrow is a child so it inherits the panel - and so the per-frame rotation that
            // turns it toward the car never rebuilds the map.
            Transform arrowTransform = transform.Find("Arrow");
            GameObject arrowObject = arrowTransform != null
                ? arrowTransform.gameObject
                : new GameObject("Arrow", typeof(RectTransform));
            if (arrowTransform == null)
            {
                arrowObject.transform.SetParent(transform, false);
            }
            _arrow = (RectTransform)arrowObject.transform;
            _arrow.sizeDelta = new Vector2(ArrowSize, ArrowSize);
            // A new RectTransform is anchored at the parent's centre, which is what PlaceArrow's
            // centre-relative offsets rely on.
            _arrow.pivot = new Vector2(0.5f, 0.5f);

            Image arrowImage = arrowObject.GetComponent<Image>();
            if (arrowImage == null)
            {
                arrowImage = arrowObject.AddComponent<Image>();
            }
            arrowImage.raycastTarget = false;
            arrowImage.sprite = ArrowSprite();
            arrowImage.color = new Color32(0xFF, 0x5C, 0x7A, 0xFF);
        }

        /// <summary>
        /// A small upward triangle, generated rather than shipped as an asset - a missing file
        /// would be a missing arrow.
        /// </summary>
        private static Sprite ArrowSprite()
        {
            const int Size = 16;
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                // Texture rows count upward, so row 15 is the nose and the arrow points up at zero
                // rotation.
                float along = y / (float)(Size - 1);          // 0 at the tail, 1 at the nose
                float halfWidth = Mathf.Lerp(Size * 0.5f, 0.5f, along);
                for (int x = 0; x < Size; x++)
                {
                    // Rows with along at 0.25 or less stay clear, which cuts a flat tail. With
                    // Size 16 the first filled row is y = 4, about 12 px wide, and it narrows to 2
                    // px at the nose.
                    bool filled = Mathf.Abs(x - (Size - 1) * 0.5f) <= halfWidth && along > 0.25f;
                    pixels[y * Size + x] = filled ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false);
            return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the arrow reads the car's position from the
        /// current frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_map == null || _arrow == null)
            {
                return;
            }
            if (_director == null)
            {
                // This search repeats every frame until a director exists.
                _director = Object.FindFirstObjectByType<PrototypeDirector>();
                if (_director == null)
                {
                    return;
                }
            }

            TrackDefinition track = _director.ActiveTrack;
            CourseRoute route = Route(track);
            if (route == null)
            {
                // With no track, or a route that throws, the map and arrow are hidden rather than
                // left showing the last course.
                _map.enabled = false;
                _arrow.gameObject.SetActive(false);
                return;
            }

            _map.enabled = true;
            _arrow.gameObject.SetActive(true);
            Repaint(track, route);
            PlaceArrow();
        }

        private static CourseRoute Route(TrackDefinition track)
        {
            if (track == null)
            {
                return null;
            }
            try
            {
                return CourseRoute.For(track, null);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Paints once per track. The texture is 65 536 pixels and the road changes on a course
        /// switch, nowhere else - there is nothing to repaint 60 times a second.
        /// </summary>
        private void Repaint(TrackDefinition track, CourseRoute route)
        {
            // Repainting is keyed on the track Id only, so a changed ribbon under the same Id is
            // not repainted.
            if (_paintedTrackId == track.Id && _texture != null)
            {
                return;
            }

            // The projection is rebuilt before painting. It is passed by ref, so whatever Paint
            // leaves in it is what PlaceArrow uses.
            _projection = MinimapProjection.For(route.Ribbon, TextureSize);
            if (_texture == null)
            {
                _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            _texture.SetPixels32(MinimapTexture.Paint(route.Ribbon, ref _projection));
            _texture.Apply(false);
            _map.texture = _texture;
            _paintedTrackId = track.Id;
        }

        private void PlaceArrow()
        {
            VehicleController car = _director.ActiveVehicle;
            if (car == null)
            {
                _arrow.gameObject.SetActive(false);
                return;
            }

            Vector2 normal = _projection.ToNormalised(car.State.Position);
            // The normalised 0..1 position is moved to the panel's centre and scaled by the 148 px
            // panel, not the 256 px texture. For example, (0.75, 0.5) gives (37, 0).
            _arrow.anchoredPosition = new Vector2(
                (normal.x - 0.5f) * _mapRect.sizeDelta.x,
                (normal.y - 0.5f) * _mapRect.sizeDelta.y);

            // The car's heading is a yaw; the map is north-up, so the arrow turns by it.
            _arrow.localRotation = Quaternion.Euler(0f, 0f, -car.State.Rotation.eulerAngles.y);
        }

        private void OnDestroy()
        {
            if (_elected == this)
            {
                _elected = null;
            }
            // HideAndDontSave textures are not unloaded with the scene, so this one is destroyed
            // here.
            if (_texture != null)
            {
                Destroy(_texture);
            }
        }
    }
}
