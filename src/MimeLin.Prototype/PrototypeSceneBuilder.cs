/*
 * Builds the prototype scene, or repairs one that already exists. Each step looks up a named root
 * or child and reuses it, creating it only when it is absent, and each component is fetched before
 * it is added, so rerunning over a saved scene updates objects in place rather than duplicating
 * them. BuildOrRepair runs the builders in a fixed order and collects their references into a
 * PrototypeSceneHandles, then WireReferences connects them. The order matters: BuildUi hands the
 * minimap handles.Director, which BuildRuntime sets. WireReferences finds panels by name under
 * SafeArea, which BuildUi must already have created.
 */
using MimeLin.Core;
using MimeLin.Input;
using MimeLin.Paint.Rendering;
using MimeLin.UI;
using MimeLin.Vehicle;
using MimeLin.Vehicle.Config;
using MimeLin.PrototypeCamera;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MimeLin.Prototype
{
    /// <summary>
    /// Filled in as the builders run and read by WireReferences and the caller. TouchControls and
    /// PerformanceHud are assigned only in WireReferences, so they stay null until the whole build
    /// finishes.
    /// </summary>
    public sealed class PrototypeSceneHandles
    {
        public GameObject LightingRoot;
        public Light DirectionalLight;
        public GameObject ArenaRoot;
        public GameObject PaintSurface;
        public GridPaintSurface TerritorySurface;
        public VisualPaintSurface VisualPaint;
        public VehiclePaintApplicator PaintApplicator;
        public Transform VehicleSpawn;
        public GameObject RuntimeRoot;
        public VehicleCatalog Catalog;
        public PrototypeDirector Director;
        public PrototypeInputReader InputReader;
        public ActiveTeamController TeamController;
        public PrototypeTelemetryHub TelemetryHub;
        public Camera Camera;
        public FollowCamera FollowCamera;
        public Canvas Canvas;
        public TouchControlsPanel TouchControls;
        public PerformanceHud PerformanceHud;
        public PrototypeMaterialProvider MaterialProvider;
    }

    public static class PrototypeSceneBuilder
    {
        /// <summary>
        /// Objects are matched by these exact names on every run, so renaming a constant makes the
        /// next run create a fresh object next to the old one instead of repairing it.
        /// </summary>
        public const string SceneName = "PrototypeScene";
        public const string LightingRootName = "Lighting";
        public const string DirectionalLightName = "Directional Light";
        public const string ArenaRootName = "Arena";
        public const string PaintSurfaceName = "PaintSurface";
        public const string TerritorySurfaceName = "AuthoritativeTerritory";
        public const string PaintRuntimeName = "PaintRuntime";
        public const string VehicleSpawnName = "VehicleSpawn";
        public const string RuntimeRootName = "Runtime";
        public const string VehicleFactoryName = "VehicleFactory";
        public const string GameInputName = "GameInput";
        public const string ActiveTeamControllerName = "ActiveTeamController";
        public const string TelemetryName = "Telemetry";
        public const string CameraRigName = "CameraRig";
        public const string MainCameraName = "Main Camera";
        public const string UiRootName = "UI";
        public const string EventSystemName = "EventSystem";
        public const string VehicleSelectorName = "VehicleSelector";
        public const string TrackSelectorName = "TrackSelector";
        public const string TeamSelectorName = "TeamSelector";
        public const string ColorPickersName = "ColorPickers";
        public const string ScorePanelName = "ScorePanel";
        public const string TelemetryPanelName = "TelemetryPanel";
        public const string NeuralVisionPanelName = "NeuralVisionPanel";
        public const string TouchControlsName = "TouchControls";
        public const string PerformanceHudName = "PerformanceHud";
        public const string EfficiencyPanelName = "EfficiencyPanel";
        public const string DeveloperTabsName = "DeveloperTabs";
        public const string SafeAreaName = "SafeArea";
        public const string DeveloperToolsName = "DeveloperTools";
        public const string DeveloperGearName = "DeveloperGear";

        // All built root-level objects.
        public static readonly string[] RootNames =
        {
            LightingRootName, ArenaRootName, VehicleSpawnName, RuntimeRootName, CameraRigName, UiRootName
        };

        /// <summary>
        /// Together with TileSizeMeters this gives 204.8 / 6.4 = 32 tiles per side. Both values are
        /// passed to the director in WireReferences.
        /// </summary>
        public const float ArenaSizeMeters = 204.8f;
        public const float TileSizeMeters = 6.4f;
        public const int PaintTextureResolution = 1024;

        /// <summary>
        /// Vertical offsets for the developer column. The 96-high gear sits at 104 and ends at 200,
        /// the 44-high tab bar sits at 208 and ends at 252, and the panels start at 260.
        /// DeveloperColumnTop is also reused as the team selector's height.
        /// </summary>
        private const float DeveloperColumnTop = 104f;
        private const float DeveloperTabsTop = 208f;
        private const float DeveloperPanelsTop = 260f;

        /// <summary>
        /// A null definitions list leaves whatever the catalog already holds. The handles returned
        /// are the only record of the built components, since nothing here is cached between calls.
        /// </summary>
        public static PrototypeSceneHandles BuildOrRepair(
            Scene scene,
            IReadOnlyList<VehicleDefinition> definitions)
        {
            PrototypeSceneHandles handles = new PrototypeSceneHandles();
            BuildLighting(scene, handles);
            BuildArena(scene, handles);
            BuildSpawn(scene, handles);
            BuildRuntime(scene, handles, definitions);
            BuildCamera(scene, handles);
            BuildUi(scene, handles);
            WireReferences(handles);
            return handles;
        }

        private static void BuildLighting(Scene scene, PrototypeSceneHandles handles)
        {
            GameObject root = FindOrCreateRoot(scene, LightingRootName);
            handles.LightingRoot = root;

            // Light settings are reassigned on every run, so manual edits to this light in a saved
            // scene are overwritten by a repair.
            GameObject lightObject = FindOrCreateChild(root.transform, DirectionalLightName);
            Light light = GetOrAdd<Light>(lightObject);
            handles.DirectionalLight = light;
            light.type = LightType.Directional;
            // bakingOutput is a struct copy, so it has to be edited and then assigned back for the
            // realtime, not-baked state to take effect.
            LightBakingOutput output = light.bakingOutput;
            output.lightmapBakeType = LightmapBakeType.Realtime;
            output.isBaked = false;
            light.bakingOutput = output;
            light.intensity = 1.0f;
            light.shadows = LightShadows.Hard;
            light.shadowStrength = 0.82f;
            light.shadowBias = 0.02f;
            light.shadowNormalBias = 0.12f;
            light.color = new Color(1.0f, 0.878f, 0.729f);
            lightObject.transform.SetPositionAndRotation(
                new Vector3(0.0f, 20.0f, 0.0f),
                Quaternion.Euler(45.0f, -35.0f, 0.0f));

            // RenderSettings belong to the active scene, not necessarily to the scene argument, so
            // the ambient setup lands wherever Unity's active scene is.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.478f, 0.573f, 0.702f);
            RenderSettings.ambientEquatorColor = new Color(0.318f, 0.361f, 0.435f);
            RenderSettings.ambientGroundColor = new Color(0.129f, 0.133f, 0.149f);
            RenderSettings.ambientIntensity = 0.62f;
            RenderSettings.fog = false;
        }

        private static void BuildArena(Scene scene, PrototypeSceneHandles handles)
        {
            GameObject root = FindOrCreateRoot(scene, ArenaRootName);
            root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            handles.ArenaRoot = root;

            GameObject surface = FindOrCreateChild(root.transform, PaintSurfaceName);
            handles.PaintSurface = surface;
            // Rotating 90° about X lays the quad flat on the ground plane, facing up, and the
            // scale stretches it to ArenaSizeMeters along both horizontal axes, centred on the
            // origin.
            surface.transform.SetPositionAndRotation(Vector3.zero, Quaternion.Euler(90.0f, 0.0f, 0.0f));
            surface.transform.localScale = new Vector3(ArenaSizeMeters, ArenaSizeMeters, 1.0f);

            Mesh quadMesh = BuiltinQuadMesh();
            MeshFilter filter = GetOrAdd<MeshFilter>(surface);
            filter.sharedMesh = quadMesh;

            MeshRenderer renderer = GetOrAdd<MeshRenderer>(surface);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            MeshCollider collider = GetOrAdd<MeshCollider>(surface);
            collider.sharedMesh = quadMesh;
            // A non-convex collider follows the flat quad exactly instead of wrapping it in a
            // hull.
            collider.convex = false;
            // Ensures the surface ends up driven by VisualPaintSurface with no
            // PaintSurfaceRenderer left beside it.
            RemoveIfPresent<PaintSurfaceRenderer>(surface);

            handles.VisualPaint = GetOrAdd<VisualPaintSurface>(surface);

            // The territory quad reuses the same mesh instance, so both quads keep identical shape
            // and size.
            BuildTerritorySurface(root, quadMesh, handles);

            GameObject paint = FindOrCreateChild(root.transform, PaintRuntimeName);
            handles.PaintApplicator = GetOrAdd<VehiclePaintApplicator>(paint);
        }

        /// <summary>
        /// A second quad placed just above the dirt quad, sharing its mesh, rendering the
        /// simulation's cell grid.
        /// </summary>
        private static void BuildTerritorySurface(
            GameObject root, Mesh quadMesh, PrototypeSceneHandles handles)
        {
            // The 0.02 m lift keeps the territory quad from z-fighting with the coplanar paint
            // surface beneath it.
            GameObject territory = FindOrCreateChild(root.transform, TerritorySurfaceName);
            territory.transform.SetPositionAndRotation(
                new Vector3(0.0f, 0.02f, 0.0f),
                Quaternion.Euler(90.0f, 0.0f, 0.0f));
            territory.transform.localScale = new Vector3(ArenaSizeMeters, ArenaSizeMeters, 1.0f);

            MeshFilter filter = GetOrAdd<MeshFilter>(territory);
            filter.sharedMesh = quadMesh;

            MeshRenderer renderer = GetOrAdd<MeshRenderer>(territory);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            GridPaintSurface surface = GetOrAdd<GridPaintSurface>(territory);
            // Called after the renderer is guaranteed to exist, so the grid surface always gets a
            // live renderer.
            surface.Configure(renderer);
            handles.TerritorySurface = surface;
        }

        private static void BuildSpawn(Scene scene, PrototypeSceneHandles handles)
        {
            GameObject spawn = FindOrCreateRoot(scene, VehicleSpawnName);
            spawn.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            handles.VehicleSpawn = spawn.transform;
        }

        private static void BuildRuntime(
            Scene scene,
            PrototypeSceneHandles handles,
            IReadOnlyList<VehicleDefinition> definitions)
        {
            GameObject runtime = FindOrCreateRoot(scene, RuntimeRootName);
            handles.RuntimeRoot = runtime;

            // The catalog, the director and, further down, the material provider all share this
            // one factory object.
            GameObject factory = FindOrCreateChild(runtime.transform, VehicleFactoryName);
            handles.Catalog = GetOrAdd<VehicleCatalog>(factory);
            handles.Director = GetOrAdd<PrototypeDirector>(factory);
            // Skipped on null, so a repair with no definitions keeps the catalog's current list.
            if (definitions != null)
            {
                handles.Catalog.SetDefinitions(definitions);
            }

            GameObject inputObject = FindOrCreateChild(runtime.transform, GameInputName);
            handles.InputReader = GetOrAdd<PrototypeInputReader>(inputObject);

            GameObject teams = FindOrCreateChild(runtime.transform, ActiveTeamControllerName);
            handles.TeamController = GetOrAdd<ActiveTeamController>(teams);

            GameObject telemetry = FindOrCreateChild(runtime.transform, TelemetryName);
            handles.TelemetryHub = GetOrAdd<PrototypeTelemetryHub>(telemetry);
            handles.MaterialProvider = GetOrAdd<PrototypeMaterialProvider>(factory);

            // Added only and never captured in handles; it needs no wiring.
            GetOrAdd<StartupDiagnostics>(telemetry);
        }

        private static void BuildCamera(Scene scene, PrototypeSceneHandles handles)
        {
            GameObject rig = FindOrCreateRoot(scene, CameraRigName);

            GameObject cameraObject = FindOrCreateChild(rig.transform, MainCameraName);
            // The tag is what lets Camera.main resolve to this camera.
            cameraObject.tag = "MainCamera";

            // One profile drives both the follow settings and the starting pose. The starting pose
            // is computed for a target at the origin, which is where the spawn point is placed.
            ArenaGameplayCameraProfile cameraProfile = ArenaGameplayCameraProfile.Default;
            Camera camera = GetOrAdd<Camera>(cameraObject);
            camera.orthographic = true;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.09f, 0.10f, 0.13f, 1.0f);
            handles.Camera = camera;
            GetOrAdd<AudioListener>(cameraObject);

            FollowCamera follow = GetOrAdd<FollowCamera>(cameraObject);
            handles.FollowCamera = follow;
            follow.Apply(cameraProfile);
            cameraObject.transform.SetPositionAndRotation(
                cameraProfile.PositionFor(Vector3.zero),
                cameraProfile.Rotation);
        }

        private static void BuildUi(Scene scene, PrototypeSceneHandles handles)
        {
            GameObject ui = FindOrCreateRoot(scene, UiRootName);

            Canvas canvas = GetOrAdd<Canvas>(ui);
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            handles.Canvas = canvas;

            // Scale the fixed HUD design to the actual viewport instead of freezing it at
            // the reference resolution (a full-scale HUD clips off phone screens).
            CanvasScaler scaler = GetOrAdd<CanvasScaler>(ui);
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            // A value of 1 matches height only: on a screen 1080 pixels tall the UI scales by 1080
            // / 900 = 1.2, whatever the width.
            scaler.matchWidthOrHeight = 1.0f;
            GetOrAdd<GraphicRaycaster>(ui);

            GameObject eventObject = FindOrCreateChild(ui.transform, EventSystemName);
            GetOrAdd<EventSystem>(eventObject);

            InputSystemUIInputModule uiModule = GetOrAdd<InputSystemUIInputModule>(eventObject);
            uiModule.pointerBehavior = UIPointerBehavior.SingleMouseOrPenButMultiTouchAndTrack;

            GameObject safeArea = FindOrCreateChild(ui.transform, SafeAreaName);
            GetOrAdd<RectTransform>(safeArea);
            GetOrAdd<SafeAreaFitter>(safeArea);
            // Runs after SafeArea exists and before the panels are placed, so stale direct
            // children of the canvas are gone before their SafeArea versions are found or created.
            PruneSuperseded(ui.transform, safeArea.transform);

            CreatePanelNode<ScorePanel>(safeArea.transform, ScorePanelName, 0.0f, 0.0f, 588.0f, 84.0f);
            CreatePanelNode<PerformanceHud>(
                safeArea.transform,
                PerformanceHudName,
                0.0f,
                0.0f,
                300.0f,
                64.0f);

            GameObject devTools = FindOrCreateChild(safeArea.transform, DeveloperToolsName);
            GetOrAdd<RectTransform>(devTools);
            DeveloperOverlay overlay = GetOrAdd<DeveloperOverlay>(devTools);

            // The left column stacks with a 12-unit gap. Vehicle sits at 260 with height 134,
            // track at 406, team at 552 with height 104, and colors at 668. The telemetry panel
            // starts at x 266, which is the column's 250 width plus 16.
            overlay.Register(CreatePanelNode<VehicleSelectorPanel>(
                safeArea.transform, VehicleSelectorName, 0.0f, DeveloperPanelsTop, 250.0f, 134.0f).gameObject);
            overlay.Register(CreatePanelNode<TrackSelectorPanel>(
                safeArea.transform, TrackSelectorName, 0.0f, DeveloperPanelsTop + 146.0f, 250.0f, 134.0f).gameObject);
            overlay.Register(CreatePanelNode<TeamSelectorPanel>(
                safeArea.transform, TeamSelectorName, 0.0f, DeveloperPanelsTop + 292.0f, 250.0f, DeveloperColumnTop).gameObject);
            overlay.Register(CreatePanelNode<ColorPickerPanel>(
                safeArea.transform, ColorPickersName, 0.0f, DeveloperPanelsTop + 408.0f, 250.0f, 190.0f).gameObject);
            overlay.Register(CreatePanelNode<TelemetryPanel>(
                safeArea.transform, TelemetryPanelName, 266.0f, DeveloperPanelsTop, 470.0f, 250.0f).gameObject);
            // Unlike its neighbours this panel is not passed to overlay.Register.
            CreatePanelNode<NeuralVisionPanel>(
                safeArea.transform, NeuralVisionPanelName, 266.0f, DeveloperPanelsTop + 266.0f, 330.0f, 296.0f);

            // Gameplay minimap — outside the overlay so it stays up in any tab.
            MinimapPanel.Attach(safeArea.transform, handles.Director);

            // Registered under the Efficiency tab. It shares its origin with the vehicle selector,
            // so only the overlay's tab selection keeps the two from sitting on top of each other.
            overlay.Register(CreatePanelNode<EfficiencyPanel>(
                safeArea.transform,
                EfficiencyPanelName,
                0.0f,
                DeveloperPanelsTop,
                470.0f,
                340.0f).gameObject,
                DeveloperTab.Efficiency);
            // The gear and tab bar are built after every panel is registered, so the overlay
            // already knows its panels when they attach.
            overlay.AttachGear(CreateGear(safeArea.transform, overlay));
            CreateTabBar(safeArea.transform, overlay);
            overlay.Availability = DeveloperToolsAvailability.Always;
            GetOrAdd<PerformanceExperiments>(devTools);

            // Anchors 0..1 with zero offsets stretch the touch layer over the whole safe area.
            GameObject touch = FindOrCreateChild(safeArea.transform, TouchControlsName);
            RectTransform touchRect = GetOrAdd<RectTransform>(touch);
            touchRect.anchorMin = Vector2.zero;
            touchRect.anchorMax = Vector2.one;
            touchRect.offsetMin = Vector2.zero;
            touchRect.offsetMax = Vector2.zero;
            GetOrAdd<TouchControlsPanel>(touch);
        }

        // Children that live under SafeArea; copies directly under the Canvas are stale.
        private static readonly string[] SafeAreaOwnedNames =
        {
            ScorePanelName, DeveloperToolsName, VehicleSelectorName, TrackSelectorName,
            TeamSelectorName, ColorPickersName, TelemetryPanelName, NeuralVisionPanelName,
            DeveloperGearName, TouchControlsName, PerformanceHudName, EfficiencyPanelName,
            DeveloperTabsName
        };

        /// <summary>
        /// Destroys canvas-direct copies of children that now live under SafeArea.
        /// </summary>
        private static void PruneSuperseded(Transform canvas, Transform safeArea)
        {
            // Transform.Find with a plain name searches direct children only. That means anything
            // nested deeper, including the proper copies under SafeArea, is skipped by the checks
            // below, and only stray direct children of the canvas are destroyed.
            foreach (string name in SafeAreaOwnedNames)
            {
                Transform stale = canvas.Find(name);
                if (stale == null || stale == safeArea || stale.IsChildOf(safeArea)) continue;
                PrototypeMaterials.SafeDestroy(stale.gameObject);
            }
        }

        /// <summary>
        /// The tab switch between the developer panels, rebuilt and wired to the overlay.
        /// </summary>
        private static void CreateTabBar(Transform parent, DeveloperOverlay overlay)
        {
            // Existing buttons are cleared and rebuilt each run, so repeated repairs do not stack
            // extra buttons. The lambdas capture this build's overlay.
            GameObject bar = FindOrCreateChild(parent, DeveloperTabsName);
            UiFactory.Place(GetOrAdd<RectTransform>(bar), 0f, DeveloperTabsTop, 320f, 44f);
            UiFactory.ClearChildren(bar.transform);

            Button physics = UiFactory.CreateButton(
                bar.transform, "TabPhysics", "FÍSICA", 0f, 0f, 154f, 44f,
                () => overlay.ActiveTab = DeveloperTab.Physics);
            // Two 154-wide buttons at x 0 and 160 leave a 6-unit gap and fill 314 of the 320-wide
            // bar.
            Button efficiency = UiFactory.CreateButton(
                bar.transform, "TabEfficiency", "EFICIÊNCIA", 160f, 0f, 154f, 44f,
                () => overlay.ActiveTab = DeveloperTab.Efficiency);
            overlay.AttachTabBar(bar, new[] { physics, efficiency });
        }

        /// <summary>
        /// The always-visible entry point that toggles the developer tools.
        /// </summary>
        private static GameObject CreateGear(Transform parent, DeveloperOverlay overlay)
        {
            GameObject gear = FindOrCreateChild(parent, DeveloperGearName);
            RectTransform rect = GetOrAdd<RectTransform>(gear);
            // Below the score panel.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -DeveloperColumnTop);
            rect.sizeDelta = new Vector2(96f, 96f);

            Button button = UiFactory.CreateIconButton(gear, "DEV");
            if (button.targetGraphic is Image background)
            {
                background.color = HudTheme.Surface;
            }

            // Clearing first means a click runs Toggle exactly once even if the button already
            // carried listeners. Two Toggle calls would cancel each other out.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(overlay.Toggle);
            return gear;
        }

        /// <summary>
        /// Returns the component rather than the node so callers can either configure it or pass
        /// its gameObject to overlay.Register.
        /// </summary>
        private static T CreatePanelNode<T>(
            Transform parent,
            string name,
            float x,
            float y,
            float width,
            float height)
            where T : Component
        {
            GameObject node = FindOrCreateChild(parent, name);
            UiFactory.Place(GetOrAdd<RectTransform>(node), x, y, width, height);
            return GetOrAdd<T>(node);
        }

        /// <summary>
        /// Assumes every builder has run. The director needs all of its dependencies, and each
        /// panel is found under SafeArea by the same name constants BuildUi used.
        /// </summary>
        private static void WireReferences(PrototypeSceneHandles handles)
        {
            handles.Director.Configure(
                handles.Catalog,
                handles.TeamController,
                handles.InputReader,
                handles.PaintApplicator,
                handles.VisualPaint,
                handles.FollowCamera,
                handles.VehicleSpawn,
                ArenaSizeMeters,
                TileSizeMeters);
            handles.TelemetryHub.Configure(handles.Director);

            Transform canvas = handles.Canvas.transform;
            Transform safeArea = canvas.Find(SafeAreaName);
            safeArea.Find(VehicleSelectorName).GetComponent<VehicleSelectorPanel>().Configure(handles.Director);
            safeArea.Find(TrackSelectorName).GetComponent<TrackSelectorPanel>().Configure(handles.Director);
            safeArea.Find(TeamSelectorName).GetComponent<TeamSelectorPanel>().Configure(handles.Director);
            safeArea.Find(ColorPickersName).GetComponent<ColorPickerPanel>().Configure(handles.Director);
            safeArea.Find(ScorePanelName).GetComponent<ScorePanel>().Configure(handles.Director);
            TelemetryPanel telemetryPanel = safeArea.Find(TelemetryPanelName).GetComponent<TelemetryPanel>();
            telemetryPanel.Configure(handles.Director);
            safeArea.Find(NeuralVisionPanelName)
                .GetComponent<NeuralVisionPanel>()
                .Configure(handles.Director);
            handles.TouchControls = safeArea.Find(TouchControlsName).GetComponent<TouchControlsPanel>();
            // Touch controls receive the telemetry panel as well as the director, so they are
            // configured after that panel.
            handles.TouchControls.Configure(handles.Director, telemetryPanel);
            handles.PerformanceHud = safeArea.Find(PerformanceHudName).GetComponent<PerformanceHud>();

            PerformanceExperiments experiments = safeArea
                .Find(DeveloperToolsName)
                .GetComponent<PerformanceExperiments>();
            // Only this lookup is null-checked. The paint quad is passed as a Renderer taken from
            // the surface built in BuildArena.
            if (experiments != null && handles.PaintSurface != null)
            {
                experiments.SetPaintQuad(handles.PaintSurface.GetComponent<Renderer>());
            }
        }

        /// <summary>
        /// Scans the scene's root objects linearly, so if two roots share a name the first one
        /// wins. For an invalid scene the search is skipped and the new object stays in whatever
        /// scene Unity creates it in.
        /// </summary>
        public static GameObject FindOrCreateRoot(Scene scene, string name)
        {
            if (scene.IsValid())
            {
                GameObject[] roots = scene.GetRootGameObjects();
                for (int i = 0; i < roots.Length; i++)
                {
                    if (roots[i].name == name)
                    {
                        return roots[i];
                    }
                }
            }

            GameObject created = new GameObject(name);
            if (scene.IsValid())
            {
                SceneManager.MoveGameObjectToScene(created, scene);
            }
            return created;
        }

        public static GameObject FindOrCreateChild(Transform parent, string name)
        {
            // Direct children only, so an object with the same name deeper in the hierarchy is not
            // reused.
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                return existing.gameObject;
            }

            GameObject created = new GameObject(name);
            // Passing false keeps the new child's local position, rotation and scale at identity
            // instead of preserving its world pose.
            created.transform.SetParent(parent, false);
            return created;
        }

        /// <summary>
        /// Unity's overloaded null check also treats destroyed components as missing. When several
        /// components of type T exist, GetComponent returns the first.
        /// </summary>
        public static T GetOrAdd<T>(GameObject target) where T : Component
        {
            T existing = target.GetComponent<T>();
            return existing != null ? existing : target.AddComponent<T>();
        }

        private static void RemoveIfPresent<T>(GameObject target) where T : Component
        {
            T existing = target.GetComponent<T>();
            if (existing == null) return;
            // Destroy is deferred and only allowed at play time, so in the editor the component is
            // removed with DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(existing);
            else UnityEngine.Object.DestroyImmediate(existing);
        }

        /// <summary>
        /// The returned mesh is shared by the paint surface's filter and collider and by the
        /// territory quad.
        /// </summary>
        public static Mesh BuiltinQuadMesh()
        {
            return PrimitiveMeshes.Get(PrimitiveType.Quad);
        }
    }
}
