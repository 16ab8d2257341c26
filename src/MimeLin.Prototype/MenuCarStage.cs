using System;
using MimeLin.Audio;
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Presentation;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Shows the selected car as a render into a texture, not as a scene camera's view.
    /// The showroom lives on its own layer, high above the world origin, so its geometry is
    /// never collected by the racing camera.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MenuCarStage : MonoBehaviour, ICarStage
    {
        /// <summary>Layer the showroom is built and lit on. Not part of the default mask.</summary>
        public const int StageLayer = 31;

        /// <summary>Height, in metres, of the stage above the world origin.</summary>
        public const float StageAltitude = 2000f;

        /// <summary>
        /// Pixel width and height of the square render texture.
        /// </summary>
        public const int TextureSize = 1024;

        /// <summary>Yaw of the camera around the car.</summary>
        public const float CameraYawDegrees = 32f;

        /// <summary>Pitch of the camera looking down on the car.</summary>
        public const float CameraPitchDegrees = 13f;

        /// <summary>Camera distance, in longest-car lengths.</summary>
        public const float DistanceInCarLengths = 2.75f;

        /// <summary>Vertical field of view of the stage camera.</summary>
        public const float FieldOfViewDegrees = 26f;

        /// <summary>The camera aims at this share of the tallest car's height.</summary>
        public const float AimHeightShare = 0.55f;

        /// <summary>Turntable diameter, in longest-car lengths.</summary>
        public const float TurntableInCarLengths = 1.32f;

        /// <summary>Segments of the turntable ring.</summary>
        public const int TurntableSegments = 96;

        [SerializeField]
        private VehicleCatalog _catalog;

        /// <summary>Which renderers the showroom car is built with. Must match the scene's.</summary>
        [Tooltip("Which renderers the showroom car is built with. Must match the scene's.")]
        [SerializeField]
        private VehicleVisualStyle _visualStyle = VehicleVisualStyle.Prototype;

        private Camera _camera;
        private Transform _stage;
        private RenderTexture _texture;
        private PrototypeVehicleFactory.VehicleInstance _car;
        private VehicleDefinition _definition;
        private Material _backdropMaterial;
        private Texture2D _backdropTexture;
        private Transform _floor;
        private Material _floorMaterial;
        private Mesh _floorMesh;
        private string _shown;
        private float _viewYawDegrees;
        private bool _wanted;
        private int _renders;
        private string _drawPath = "—";

        private static readonly Color ClearColour = new Color(0f, 0f, 0f, 0f);

        /// <summary>Length of the longest preset car, which the camera frames. Never zero — the
        /// framing and the turntable are sized by it.</summary>
        public static float ReferenceLengthMeters =>
            _referenceLength ??= Largest(p => p.OverallLength);

        /// <summary>Height of the tallest preset car. See <see cref="ReferenceLengthMeters"/>.</summary>
        public static float ReferenceHeightMeters =>
            _referenceHeight ??= Largest(p => p.OverallHeight);

        /// <summary>Largest value across every preset, or 4.5 when none exceeds 0.1.</summary>
        private static float Largest(Func<VehiclePresets.Preset, float> of)
        {
            // Starting at zero means an empty or all-tiny preset list falls back to 4.5 m.
            float largest = 0f;
            foreach (var preset in VehiclePresets.All)
            {
                largest = Mathf.Max(largest, of(preset));
            }

            return largest > 0.1f ? largest : 4.5f;
        }

        /// <summary>
        /// Computed once on first read and cached for the rest of the session.
        /// </summary>
        private static float? _referenceLength,
            _referenceHeight;

        public VehicleCatalog Catalog
        {
            get => _catalog;
            set => _catalog = value;
        }

        public VehicleVisualStyle VisualStyle
        {
            get => _visualStyle;
            set => _visualStyle = value;
        }

        /// <summary>Identifier of the car currently on the turntable, or <c>null</c> when empty.</summary>
        public string ShownCarId => _shown;

        /// <summary>Render texture the stage draws into.</summary>
        public Texture Texture => _texture;

        /// <summary>Degrees of yaw the car faces. Kept when switching cars.</summary>
        public float ViewYawDegrees => _viewYawDegrees;

        /// <summary>
        /// Yaws the car and redraws. The turntable does not turn.
        /// </summary>
        public void RotateView(float deltaDegrees)
        {
            // NaN or infinity would carry through Mathf.Repeat and leave the yaw unusable.
            if (!float.IsFinite(deltaDegrees))
            {
                return;
            }

            // Wraps into [0, 360). For example, 350 + 20 gives 10.
            _viewYawDegrees = Mathf.Repeat(_viewYawDegrees + deltaDegrees, 360f);
            ApplyViewYaw();
            RenderStage();
        }

        /// <summary>Shows the car as a render on the turntable, with <paramref name="setup"/>
        /// applied. A second call with the car already on the turntable keeps its build and only
        /// re-dresses it; a different car is rebuilt.</summary>
        public void Show(string carId, in CarStageSetup setup)
        {
            var definition = Resolve(carId);
            if (definition == null)
            {
                // An empty or unknown id hides the stage instead of leaving the previous car
                // showing.
                Hide();
                return;
            }

            EnsureStage();

            // The build tracks the car, never the setup. A second call with the same car keeps
            // its build — only the setup moves.
            if (_shown != definition.Id)
            {
                // The id is recorded only after the build succeeds. Showing the same id again
                // skips the rebuild.
                Build(definition);
                _shown = definition.Id;
            }

            Dress(definition, in setup);
            gameObject.SetActive(true);
            // RenderStage does nothing unless _wanted is set, so this must come before the render.
            _wanted = true;
            RenderStage();
        }

        /// <summary>
        /// Stops rendering the stage. The render texture keeps the last frame.
        /// </summary>
        public void Hide()
        {
            _wanted = false;
            if (_camera != null)
            {
                // The camera is already disabled in normal use. Frames come only from RenderStage,
                // so stopping them means clearing _wanted.
                _camera.enabled = false;
            }
        }

        /// <summary>
        /// Disabling the object stops rendering. The render texture and the built car are kept.
        /// </summary>
        private void OnDisable() => Hide();

        private void OnDestroy()
        {
            _car?.Dispose();
            _car = null;
            Discard(_definition);
            _definition = null;
            PrototypeMaterials.SafeDestroy(_backdropMaterial);
            PrototypeMaterials.SafeDestroy(_backdropTexture);
            PrototypeMaterials.SafeDestroy(_floorMaterial);
            PrototypeMaterials.SafeDestroy(_floorMesh);
            if (_texture != null)
            {
                // GPU memory is freed first, then the RenderTexture object is destroyed.
                _texture.Release();
                Discard(_texture);
                _texture = null;
            }
        }

        private VehicleDefinition Resolve(string carId)
        {
            if (string.IsNullOrEmpty(carId))
            {
                return null;
            }

            if (_catalog != null)
            {
                // Catalog definitions are returned as they are. The stage does not own them and
                // never discards them.
                int index = _catalog.IndexOf(carId);
                if (index >= 0)
                {
                    return _catalog.At(index);
                }
            }

            // Falls back to the built-in presets when there is no catalog or it lacks the car.
            foreach (var preset in VehiclePresets.All)
            {
                // A copy is taken because the foreach variable cannot be passed by ref.
                var p = preset;
                if (p.Id != carId)
                {
                    continue;
                }

                // Only preset-built definitions are owned by the stage. The previous one is
                // destroyed before it is replaced.
                Discard(_definition);
                _definition = VehiclePresets.CreateInstance(ref p);
                return _definition;
            }

            return null;
        }

        // ── Stage ──────────────────────────────────────────────────────────────

        private void EnsureStage()
        {
            if (_stage != null)
            {
                return;
            }

            var root = new GameObject("Showroom");
            root.transform.SetParent(transform, false);
            // At 2000 m up, with a 60 m far clip, the stage camera cannot reach world geometry
            // near the origin.
            root.transform.position = new Vector3(0f, StageAltitude, 0f);
            _stage = root.transform;

            // A 24-bit depth buffer lets the car, turntable and backdrop sort correctly.
            _texture = new RenderTexture(TextureSize, TextureSize, 24, RenderTextureFormat.ARGB32);
            _texture.name = "MenuCarStage";
            // A value of 1 means no MSAA.
            _texture.antiAliasing = 1;
            _texture.useMipMap = false;
            _texture.filterMode = FilterMode.Bilinear;

            var cameraObject = new GameObject("StageCamera");
            cameraObject.transform.SetParent(_stage, false);
            cameraObject.layer = StageLayer;
            _camera = cameraObject.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;

            // Transparent, not black, so only the stage's own pixels cover what lies behind it.
            _camera.backgroundColor = ClearColour;
            // int.MinValue has only bit 31 set, the bit for StageLayer.
            _camera.cullingMask = int.MinValue; // StageLayer only — nothing else exists here.
            _camera.fieldOfView = FieldOfViewDegrees;
            _camera.nearClipPlane = 0.3f;
            _camera.farClipPlane = 60f;
            _camera.targetTexture = _texture;

            // Rendered on demand, not always-on: the stage has no animation, so there is no reason
            // to render it sixty times a second into a picture that does not move.
            _camera.enabled = false;

            BuildLights();
            BuildBackdrop();
            BuildFloorDisc();
        }

        private void BuildLights()
        {
            // A key, a cool fill, a rim and a low light aimed at the wheels.
            AddLight("Key", new Vector3(-3.4f, 3.6f, 4.2f), 90f, new Color(1.00f, 0.97f, 0.92f));
            AddLight("Fill", new Vector3(4.0f, 2.0f, 1.6f), 34f, new Color(0.78f, 0.84f, 1.00f));
            AddLight("Rim", new Vector3(1.2f, 2.4f, -4.4f), 60f, new Color(0.85f, 0.90f, 1.00f));
            AddLight("Wheels", new Vector3(-2.4f, 0.55f, 2.2f), 40f, new Color(0.92f, 0.94f, 1.00f));
        }

        // ── Rendering ──────────────────────────────────────────────────────────

        /// <summary>
        /// Clears the target to transparent and redraws the turntable. Under URP the camera
        /// submits a request whose
        /// <see cref="UniversalRenderPipeline.SingleCameraRequest.destination"/> is the target;
        /// otherwise the camera renders directly.
        /// </summary>
        private void RenderStage()
        {
            if (!_wanted || _camera == null || _texture == null)
            {
                return;
            }

            // With no graphics device, as in batch mode, there is nothing to render.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            // A render texture can lose its GPU resource. It is recreated here, and this frame is
            // skipped if that fails.
            if (!_texture.IsCreated() && !_texture.Create())
            {
                return;
            }

            // The target is cleared to transparent before drawing. The buffer is built and
            // released on each render.
            var clear = new CommandBuffer { name = "MenuCarStage.Clear" };
            clear.SetRenderTarget(_texture);
            clear.ClearRenderTarget(true, true, ClearColour);
            Graphics.ExecuteCommandBuffer(clear);
            clear.Release();

            Draw();
            _renders++;
            // Only the first render logs the device, target and draw path.
            if (_renders == 1)
            {
                // Logged once.
                Debug.Log($"[palco] {SystemInfo.graphicsDeviceType} · alvo {_texture.width}x{_texture.height} " +
                          $"{_texture.graphicsFormat} amostras {_texture.antiAliasing} · {_drawPath}");
            }
        }

        private void Draw()
        {
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset)
            {
                _drawPath = "SingleCameraRequest";
                // Under URP, the request draws into _texture even though the camera stays
                // disabled.
                _camera.SubmitRenderRequest(
                    new UniversalRenderPipeline.SingleCameraRequest { destination = _texture });
            }
            else
            {
                // Without URP the camera renders into its target directly.
                _drawPath = "Camera.Render";
                // Camera.Render draws once into targetTexture regardless of the camera's enabled
                // flag.
                _camera.Render();
            }
        }

        // ── Compositing ──────────────────────────────────────────────────

        /// <summary>
        /// Redraws when the app resumes, so the render texture holds a current frame.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (!paused)
            {
                // Re-renders on resume, when render texture contents may have been lost.
                // RenderStage still returns early unless a car is wanted.
                RenderStage();
            }
        }

        private void OnApplicationFocus(bool focused)
        {
            if (focused)
            {
                RenderStage();
            }
        }
        // ── Lights ─────────────────────────────────────────────────────────────

        private void AddLight(string name, Vector3 localPosition, float intensity, Color colour)
        {
            var lightObject = new GameObject(name);
            lightObject.transform.SetParent(_stage, false);
            lightObject.transform.localPosition = localPosition;
            lightObject.layer = StageLayer;
            var lightComponent = lightObject.AddComponent<Light>();
            lightComponent.type = LightType.Point;
            // Range 14 m covers the stage's lights, all placed within about 6 m of its centre.
            lightComponent.range = 14f;
            lightComponent.intensity = intensity;
            lightComponent.color = colour;
            lightComponent.shadows = LightShadows.None;
        }

        // ── Car ────────────────────────────────────────────────────────────────

        /// <summary>Removes every car the stage holds, by its <c>Vehicle_</c> name prefix.</summary>
        private void SweepStage()
        {
            if (_stage == null)
            {
                return;
            }

            int swept = 0;
            // Iterates backwards, so removing children does not shift the indices still to visit.
            for (int i = _stage.childCount - 1; i >= 0; i--)
            {
                var child = _stage.GetChild(i).gameObject;
                if (child.name.StartsWith("Vehicle_", StringComparison.Ordinal))
                {
                    // Destroy is deferred to the end of the frame. Deactivating first means
                    // CountCars, which checks activeSelf, already excludes the car.
                    child.SetActive(false); // Invisible this frame; collected at destroy time.
                    PrototypeMaterials.SafeDestroy(child);
                    swept++;
                }
            }

            if (swept > 0)
            {
                Debug.Log($"[palco] varridos {swept}, activos {CountCars()}");
            }
        }

        /// <summary>Active <c>Vehicle_</c> children of the stage.</summary>
        public int CarsOnStage => CountCars();

        private int CountCars()
        {
            if (_stage == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < _stage.childCount; i++)
            {
                var child = _stage.GetChild(i);
                if (child.gameObject.activeSelf && child.name.StartsWith("Vehicle_", StringComparison.Ordinal))
                {
                    count++;
                }
            }

            return count;
        }

        private void Build(VehicleDefinition definition)
        {
            // The previous instance is disposed, then any leftover Vehicle_ children are swept.
            // The stage then holds at most the new car.
            _car?.Dispose();
            SweepStage();

            _car = PrototypeVehicleFactory.Build(definition, _stage.position, Quaternion.identity,
                _stage, groundProbe: null, _visualStyle);
            // The car is parked before anything else touches it, so its controller and physics
            // never run on the stage.
            Park(_car);

            // Body and fixtures; the wheels are re-posed by Dress().
            _car.VisualRig?.Park();

            // Immediate, so the colour shows at once.
            _car.VisualRig?.SetTeamColour(definition.BodyColor, immediate: true);

            // Every part of the car goes onto the stage layer. The stage camera renders only that
            // layer.
            SetLayerRecursively(_car.Root.transform, StageLayer);

            var audio = _car.Root.AddComponent<VehicleAudioSynth>();
            audio.Bind(_car.Controller, definition.Id);
            audio.Ignite();

            // The current view yaw is reapplied, so switching cars keeps the same angle.
            ApplyViewYaw();
            Frame();
        }

        /// <summary>
        /// Turns the car's root about the vertical axis by <see cref="ViewYawDegrees"/>.
        /// </summary>
        private void ApplyViewYaw()
        {
            if (_car?.Root != null)
            {
                _car.Root.transform.localRotation = Quaternion.Euler(0f, _viewYawDegrees, 0f);
            }
        }

        /// <summary>
        /// Poses the wheels for the stand from the setup's steering lock, front track increase
        /// and front camber. Front and rear are decided together.
        /// </summary>
        private void Dress(VehicleDefinition definition, in CarStageSetup setup)
        {
            var rig = _car?.VisualRig;
            if (rig == null)
            {
                // No visual rig — the per-wheel renders carry the same numbers.
                DressRuntimeWheels(definition, in setup);
                return;
            }

            // The rig is reset before steering and offsets are applied.
            rig.Park();
            rig.Steer(setup.SteeringLockDegrees);

            // Indices 0–3 are treated as the four WheelId values.
            for (int i = 0; i < 4; i++)
            {
                var id = (WheelId)i;
                Transform pivot = rig.WheelPivot(id);
                if (pivot == null)
                {
                    continue;
                }

                bool front = WheelIds.IsFront(id);
                float side = WheelIds.IsLeft(id) ? -1f : 1f;

                var position = pivot.localPosition;
                // Half the track increase goes to each front wheel. For example, 0.06 m moves each
                // wheel 0.03 m outward, with left negative.
                position.x += front ? side * setup.FrontTrackIncreaseMetres * 0.5f : 0f;
                pivot.localPosition = position;

                // Front wheels take the steering lock and the camber.
                if (front)
                {
                    float lock0 = setup.SteeringLockDegrees;
                    // Camber is negated per side, so the left and right wheels tilt in mirror
                    // image.
                    float camber = setup.FrontCamberDegrees * -side;
                    // Camber is applied about the wheel's forward axis first, then the steering
                    // yaw is applied on top.
                    pivot.localRotation = Quaternion.Euler(0f, lock0, 0f) * Quaternion.AngleAxis(camber, Vector3.forward);
                }
            }

            // The runtime wheel renders take the same numbers.
            DressRuntimeWheels(definition, in setup);
        }

        /// <summary>
        /// Dresses the per-wheel runtime renders the rig does not own, with the same track and
        /// camber as the rig.
        /// </summary>
        private void DressRuntimeWheels(VehicleDefinition definition, in CarStageSetup setup)
        {
            WheelVisual[] wheels = _car?.Wheels;
            if (wheels == null)
            {
                return;
            }

            // The wheel hangs below its mount by the suspension's static length.
            float hangDepth = definition.SuspensionRestLength - definition.StaticSuspensionCompression;

            for (int i = 0; i < 4; i++)
            {
                WheelVisual visual = i < wheels.Length ? wheels[i] : null;
                if (visual == null || visual.transform.parent == null)
                {
                    continue;
                }

                var id = (WheelId)i;
                bool front = WheelIds.IsFront(id);
                float side = WheelIds.IsLeft(id) ? -1f : 1f;

                Transform pivot = visual.transform.parent;
                var mount = definition.WheelMountLocalPosition(id);
                if (front)
                {
                    mount.x += side * setup.FrontTrackIncreaseMetres * 0.5f;
                }

                // The pivot is set from the definition's mount each call, so repeated dressing
                // does not accumulate offsets.
                pivot.localPosition = mount;
                // Rear wheels keep this identity rotation. Only front wheels are steered and
                // cambered below.
                pivot.localRotation = Quaternion.identity;
                visual.Park(null);
                visual.transform.localPosition = Vector3.down * hangDepth;

                if (front)
                {
                    float camber = setup.FrontCamberDegrees * -side;
                    pivot.localRotation = Quaternion.Euler(0f, setup.SteeringLockDegrees, 0f) * Quaternion.AngleAxis(camber, Vector3.forward);
                }
            }
        }

        /// <summary>
        /// Disables the car as the stage artwork it is: controller, telemetry and footprint stop,
        /// the body no longer falls, and smoke and particles are stopped and hidden.
        /// </summary>
        private static void Park(PrototypeVehicleFactory.VehicleInstance car)
        {
            if (car?.Root == null)
            {
                return;
            }

            if (car.Controller != null)
            {
                car.Controller.enabled = false;
            }

            if (car.Telemetry != null)
            {
                car.Telemetry.enabled = false;
            }

            if (car.FootprintProvider != null)
            {
                car.FootprintProvider.enabled = false;
            }

            var body = car.Root.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Kinematic with no gravity, so the body stays where it was placed on the stage.
                body.isKinematic = true;
                body.useGravity = false;
            }

            foreach (var skid in car.Root.GetComponentsInChildren<TireSmokeVfx>(includeInactive: true))
            {
                skid.enabled = false;
            }

            foreach (var system in car.Root.GetComponentsInChildren<ParticleSystem>(includeInactive: true))
            {
                // Particles already emitted are cleared, not left to fade out.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.gameObject.SetActive(false);
            }
        }

        // ── Turntable ──────────────────────────────────────────────────────────

        /// <summary>
        /// A lit quad with a radial fade, fixed to the camera far behind the car.
        /// </summary>
        private void BuildBackdrop()
        {
            if (_backdropTexture == null)
            {
                _backdropTexture = BuildRadialFade(96);
            }

            if (_backdropMaterial == null)
            {
                _backdropMaterial = PrototypeMaterials.CreateLit(new Color(0.46f, 0.48f, 0.54f, 0.92f), "MenuCarBackdrop");
                if (_backdropMaterial == null)
                {
                    return;
                }
                PrototypeMaterials.MakeTransparent(_backdropMaterial);
                PrototypeMaterials.ApplyTexture(_backdropMaterial, _backdropTexture);
            }

            var backdrop = GameObject.CreatePrimitive(PrimitiveType.Quad);
            backdrop.name = "Backdrop";
            // The primitive's collider is not needed on the stage and is removed.
            Discard(backdrop.GetComponent<Collider>());
            // Parented to the camera 22 m ahead, inside the 60 m far clip, so it moves with the
            // camera.
            backdrop.transform.SetParent(_camera.transform, false);
            backdrop.transform.localPosition = new Vector3(0f, 0f, 22f);
            backdrop.transform.localRotation = Quaternion.identity;
            backdrop.transform.localScale = new Vector3(FieldOfViewDegrees, FieldOfViewDegrees, 1f);
            backdrop.layer = StageLayer;
            backdrop.GetComponent<MeshRenderer>().sharedMaterial = _backdropMaterial;
        }

        /// <summary>
        /// Builds the turntable object and its material; its mesh is shaped by
        /// <see cref="ShapeTurntable"/> once the car is framed.
        /// </summary>
        private void BuildFloorDisc()
        {
            if (_floorMaterial == null)
            {
                _floorMaterial = PrototypeMaterials.CreateUnlit(new Color(0.62f, 0.69f, 0.86f, 1f), "MenuCarTurntable");
                if (_floorMaterial == null)
                {
                    return;
                }
                // Culling is turned off so the flat ring is visible from either side.
                _floorMaterial.SetFloat("_Cull", (float)CullMode.Off);
            }

            var turntable = new GameObject("Turntable", typeof(MeshFilter), typeof(MeshRenderer));
            turntable.transform.SetParent(_stage, false);
            turntable.transform.localPosition = new Vector3(0f, 0.01f, 0f);
            turntable.transform.localRotation = Quaternion.identity;
            turntable.layer = StageLayer;

            _floorMesh = new Mesh { name = "MenuCarTurntable" };
            turntable.GetComponent<MeshFilter>().sharedMesh = _floorMesh;

            var floorRenderer = turntable.GetComponent<MeshRenderer>();
            floorRenderer.sharedMaterial = _floorMaterial;
            floorRenderer.shadowCastingMode = ShadowCastingMode.Off;
            floorRenderer.receiveShadows = false;

            _floor = turntable.transform;
        }

        /// <summary>
        /// Shapes the turntable as a thin ring of <see cref="TurntableSegments"/> segments at
        /// <paramref name="radius"/>. A ring, not a fan: the centre under the car stays empty.
        /// </summary>
        private void ShapeTurntable(float radius)
        {
            if (_floorMesh == null)
            {
                return;
            }

            // Half-width of the ring band, at least 0.015 m. For example, radius 3 gives a band of
            // 0.048 and a ring from 2.952 to 3.048 m.
            float band = Mathf.Max(0.015f, radius * 0.016f);
            // The inner radius never drops below 0.01 m.
            float inner = Mathf.Max(0.01f, radius - band), outer = radius + band;

            // Two vertices per segment, inner then outer. 96 segments give 192 vertices and 576
            // indices.
            var vertices = new Vector3[TurntableSegments * 2];
            var indices = new int[TurntableSegments * 2 * 3];
            for (int i = 0; i < TurntableSegments; i++)
            {
                float a = i / (float)TurntableSegments * Mathf.PI * 2f;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);

                vertices[i * 2] = new Vector3(c * inner, 0f, s * inner);
                vertices[i * 2 + 1] = new Vector3(c * outer, 0f, s * outer);

                // The last segment wraps to index 0, which closes the ring.
                int next = (i + 1) % TurntableSegments;
                indices[i * 6] = i * 2;
                indices[i * 6 + 1] = next * 2 + 1;
                indices[i * 6 + 2] = next * 2;

                indices[i * 6 + 3] = i * 2;
                indices[i * 6 + 4] = i * 2 + 1;
                indices[i * 6 + 5] = next * 2 + 1;
            }

            _floorMesh.Clear();
            _floorMesh.vertices = vertices;
            _floorMesh.triangles = indices;
            _floorMesh.RecalculateNormals();
            _floorMesh.RecalculateBounds();
        }

        private static Texture2D BuildRadialFade(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            texture.name = "MenuCarRadialFade";
            texture.wrapMode = TextureWrapMode.Clamp;

            // Centre of a 96-texel texture is 47.5, and dx and dy are normalised to −1..1 about
            // it.
            float centre = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - centre) / centre;
                    float dy = (y - centre) / centre;
                    // Alpha is (1 − r²)², reaching 0 at the edge midpoints and corners. For
                    // example, r = 0.5 gives about 0.56.
                    float alpha = Mathf.Clamp01(1f - (dx * dx + dy * dy));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                }
            }

            texture.Apply();
            return texture;
        }

        // ── Frame ──────────────────────────────────────────────────────────────

        private void Frame()
        {
            if (_camera == null || _car?.Root == null)
            {
                return;
            }

            // Framed from the largest preset car, so every car sits at the same scale.
            Vector3 target = _stage.position + Vector3.up * (ReferenceHeightMeters * AimHeightShare);
            // Negative pitch tilts the offset upward, so the camera sits above the car and looks
            // down.
            Vector3 direction = Quaternion.Euler(-CameraPitchDegrees, -CameraYawDegrees, 0f) * Vector3.forward;
            // The distance is at least 4 m. For example, a 4.5 m reference length gives 4.5 × 2.75
            // = 12.375 m.
            float distance = Mathf.Max(4f, ReferenceLengthMeters * DistanceInCarLengths);

            // The radius is half the diameter. For example, 4.5 × 1.32 / 2 = 2.97 m.
            ShapeTurntable(ReferenceLengthMeters * TurntableInCarLengths * 0.5f);

            _camera.transform.position = target + direction * distance;
            _camera.transform.rotation = Quaternion.LookRotation(target - _camera.transform.position, Vector3.up);
        }

        // ── Cleanup ────────────────────────────────────────────────────────────

        private static void Discard(Object target)
        {
            if (target == null)
            {
                return;
            }

            // Object.Destroy cannot be used outside play mode, so the editor destroys immediately.
            if (Application.isPlaying)
            {
                Object.Destroy(target);
            }
            else
            {
                Object.DestroyImmediate(target);
            }
        }

        private static void SetLayerRecursively(Transform node, int layer)
        {
            node.gameObject.layer = layer;
            for (int i = 0; i < node.childCount; i++)
            {
                SetLayerRecursively(node.GetChild(i), layer);
            }
        }

        // ICarStage adapter.
        void ICarStage.Show(string carId, in CarStageSetup setup) => Show(carId, in setup);
    }
}
