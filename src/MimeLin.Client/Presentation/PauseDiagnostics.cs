/*
 * Builds and runs a paged diagnostics panel under the pause menu column. It has a frame page with
 * a timing readout and performance switches, plus training pages for handling, brakes, driver aids
 * and car resistance coefficients. Build must run once first: it creates the switches, the page
 * selector and every page, paints them, and subscribes to HandlingFlags.Changed and
 * DriverAidFlags.Changed, which OnDestroy removes. Update adds up unscaled frame times and redraws
 * the readout every half second. Buttons edit static flag classes, and the Paint methods read
 * those statics back to recolor buttons and refresh captions.
 */
using System;
using System.Globalization;
using System.Text;
using MimeLin.Core;
using MimeLin.UI;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Tuning;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.Client.Presentation
{
    /// <summary>
    /// Diagnostics panel in the pause menu. It shows frame timing and has one
    /// switch per PerformanceFlags setting. It also has training pages for
    /// handling, brakes, driver aids and car resistance.
    ///
    /// The frame clock uses Time.unscaledDeltaTime over every rendered frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PauseDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Inside PauseRoot's vertical column, where every other section sits.
        /// </summary>
        public const float ColumnWidth = 520f;

        /// <summary>
        /// Horizontal and vertical gap between grid cells, also used in the CellWidth and grid
        /// height arithmetic.
        /// </summary>
        private const float CellGap = 8f;
        /// <summary>
        /// Every grid on every page has this fixed column count.
        /// </summary>
        private const int GridColumns = 3;

        /// <summary>
        /// Length of the measuring window: Update adds up frames until this much unscaled time has
        /// passed, then redraws and starts a new window.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        /// <summary>
        /// Reused for every readout so a redraw builds its text without a fresh builder each time.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder(320);
        /// <summary>
        /// Holds exactly one entry because AppendSplit asks FrameTimingManager for only the latest
        /// timing.
        /// </summary>
        private readonly FrameTiming[] _timings = new FrameTiming[1];
        /// <summary>
        /// Created by BuildFramePage; while it is null, Update never draws, so nothing redraws
        /// before Build.
        /// </summary>
        private Text _readout;
        private Text _network;
        /// <summary>
        /// Parallel to _switches: button i shows and toggles switch i, and Paint relies on the two
        /// arrays sharing indices.
        /// </summary>
        private Button[] _buttons;
        private Switch[] _switches;

        // Car resistance coefficients, edited on the definition handed in
        // through SetResistanceDefinition.
        private GameObject _resistanceRoot;
        /// <summary>
        /// The three resistance input fields are filled by SetResistanceDefinition, so Build must
        /// have run before that call.
        /// </summary>
        private InputField _rollingField;
        private InputField _dragField;
        private InputField _downforceField;

        // Car physics, applied to the definition handed in through
        // SetHandlingDefinition.
        private GameObject _handlingRoot;
        /// <summary>
        /// Chassis knob buttons followed by one reset button in the last slot.
        /// </summary>
        private Button[] _handlingButtons;
        private Text _handlingReadout;

        // Driver assists have a page of their own.
        private GameObject _aidRoot;
        /// <summary>
        /// One button per DriverAidFlags.All knob, then steering, traction, test baseline,
        /// published and reset, in that order; PaintAids depends on this layout.
        /// </summary>
        private Button[] _aidButtons;
        private Text _aidReadout;

        /// <summary>
        /// Gates the handling and brake pages in ShowPage and is what OnHandlingChanged applies the
        /// knobs to.
        /// </summary>
        private VehicleDefinition _handlingDefinition;
        /// <summary>
        /// Target of the resistance fields' setters and getters; while null, edits are ignored and
        /// the Car page stays hidden.
        /// </summary>
        private VehicleDefinition _resistanceDefinition;

        /// <summary>
        /// Frame count, total seconds and longest single frame in the current window; Update zeroes
        /// all three together after each window closes.
        /// </summary>
        private int _frames;
        private float _elapsed;
        private float _worstFrameSeconds;

        /// <summary>Network line shown under the frame readout; empty means no match.</summary>
        public string NetworkTiming { get; set; }

        /// <summary>
        /// While true, windows still close and reset on schedule, but the readout keeps its last
        /// text.
        /// </summary>
        public bool Frozen { get; set; }

        /// <summary>
        /// Counts every rendered frame with unscaled time, so pausing through timeScale does not
        /// stall the clock.
        /// </summary>
        private void Update()
        {
            // Unscaled delta keeps measuring while the game is paused, which is when this panel is
            // visible.
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _elapsed += dt;
            if (dt > _worstFrameSeconds)
            {
                _worstFrameSeconds = dt;
            }

            // Before Build has created the readout, counters keep growing with no reset, so the
            // first window after Build may cover more than half a second.
            if (_elapsed < RefreshSeconds || _readout == null)
            {
                return;
            }

            if (!Frozen)
            {
                Draw();
            }

            // The reset happens whether or not Draw ran, so a frozen panel does not carry a long
            // window into the next unfrozen redraw.
            _frames = 0;
            _elapsed = 0f;
            _worstFrameSeconds = 0f;
        }

        /// <summary>
        /// Turns the window counters into mean frame time, frames per second and peak; for example
        /// 30 frames over 0.5 s gives 16.7 ms and 60 FPS.
        /// </summary>
        private void Draw()
        {
            // Both divisions are guarded, so an empty window shows zeros instead of dividing by
            // zero.
            float meanMs = _frames > 0 ? _elapsed / _frames * 1000f : 0f;
            float fps = _elapsed > 0f ? _frames / _elapsed : 0f;

            _builder.Clear();
            _builder.Append("quadro  ").Append(meanMs.ToString("F1")).Append(" ms   ")
                .Append(Mathf.RoundToInt(fps)).Append(" FPS   pico ")
                .Append(Mathf.RoundToInt(_worstFrameSeconds * 1000f)).Append(" ms\n");
            // The CPU/GPU line sits between the frame line and the screen size line.
            AppendSplit();
            _builder.Append("tela    ").Append(Screen.width).Append(" x ").Append(Screen.height)
                .Append('\n')
                .Append("estado  ").Append(PerformanceFlags.Describe());
            _readout.text = _builder.ToString();

            if (_network != null)
            {
                // An empty or null NetworkTiming falls back to the same text the label starts with
                // in BuildFramePage.
                _network.text = string.IsNullOrEmpty(NetworkTiming) ? "rede    sem partida" : NetworkTiming;
            }
        }

        /// <summary>
        /// CPU and GPU time separately, when the platform reports them.
        /// </summary>
        private void AppendSplit()
        {
            // Capture has to come before GetLatestTimings so that the latest frame's timings are
            // available to read.
            FrameTimingManager.CaptureFrameTimings();
            uint got = FrameTimingManager.GetLatestTimings(1u, _timings);
            // Zero returned timings means the platform gave nothing, so a single explanatory line
            // replaces the numbers.
            if (got == 0u)
            {
                _builder.Append("cpu/gpu indisponível neste aparelho\n");
                return;
            }

            // Only the newest timing is read; cpuFrameTime is printed as is, without the zero
            // check applied to the GPU value.
            double gpu = _timings[0].gpuFrameTime;
            // gpuFrameTime is 0 when the driver does not report it. Say so
            // rather than implying a zero-cost GPU.
            _builder.Append("cpu     ").Append(_timings[0].cpuFrameTime.ToString("F1")).Append(" ms")
                .Append("      gpu ").Append(gpu > 0d ? gpu.ToString("F1") + " ms" : "não reportado")
                .Append('\n');
        }

        /// <summary>
        /// Each Switch bundles a caption getter, a default test that drives the button color in
        /// Paint, and a toggle that writes PerformanceFlags. The order here sets the button order
        /// on the frame page.
        /// </summary>
        private static Switch[] BuildSwitches()
        {
            // Render scale cycles 1 to 0.8 to 0.6 to 0.4 and back to 1, with wide thresholds so a
            // slightly off stored value still moves on. Camera framing wraps modulo 3 and counts
            // as default only at 0.
            return new[]
            {
                // Framing cycles three values, so its caption names the current
                // setting rather than implying a binary toggle.
                new Switch(
                    () => "CAMARA " + PerformanceFlags.CameraFramingName(PerformanceFlags.CameraFraming),
                    () => PerformanceFlags.CameraFraming != 0,
                    () => PerformanceFlags.CameraFraming = (PerformanceFlags.CameraFraming + 1) % 3),
                new Switch("QUAD PINTURA",
                    () => PerformanceFlags.PaintQuad,
                    () => PerformanceFlags.PaintQuad = !PerformanceFlags.PaintQuad),
                new Switch("STAMP PINTURA",
                    () => PerformanceFlags.PaintStamping,
                    () => PerformanceFlags.PaintStamping = !PerformanceFlags.PaintStamping),
                new Switch("DECORACAO",
                    () => PerformanceFlags.ArenaDressing,
                    () => PerformanceFlags.ArenaDressing = !PerformanceFlags.ArenaDressing),
                new Switch("RUN-OFF",
                    () => PerformanceFlags.RunoffGround,
                    () => PerformanceFlags.RunoffGround = !PerformanceFlags.RunoffGround),
                new Switch("HUD PLACAR",
                    () => PerformanceFlags.ScoreHud,
                    () => PerformanceFlags.ScoreHud = !PerformanceFlags.ScoreHud),
                // Four live values cannot be one binary toggle.
                new Switch(() => string.Format("ESCALA {0:0.0#}", PerformanceFlags.RenderScale),
                    () => PerformanceFlags.RenderScale > 0.999f,
                    () => PerformanceFlags.RenderScale =
                        PerformanceFlags.RenderScale > 0.95f ? 0.8f
                        : PerformanceFlags.RenderScale > 0.75f ? 0.6f
                        : PerformanceFlags.RenderScale > 0.55f ? 0.4f
                        : 1f),
                new Switch(() => SmokeQuantityCaption(),
                    () => Mathf.Approximately(PerformanceFlags.SmokeMultiplier, 1.5f),
                    () => PerformanceFlags.SmokeMultiplier = NextSmokeLevel(PerformanceFlags.SmokeMultiplier)),
                new Switch(() => SmokeSizeCaption(),
                    () => Mathf.Approximately(PerformanceFlags.SmokeSizeMultiplier, 1f),
                    () => PerformanceFlags.SmokeSizeMultiplier
                        = NextSmokeLevel(PerformanceFlags.SmokeSizeMultiplier)),
                new Switch("TUDO PADRAO",
                    () => true,
                    PerformanceFlags.Reset)
            };
        }

        /// <summary>
        /// Quantity counts as default at 1.5 while size counts as default at 1, so the two smoke
        /// buttons change color at different steps.
        /// </summary>
        private static string SmokeQuantityCaption() => "FUMACA QTD " + SmokeLevelCaption(PerformanceFlags.SmokeMultiplier);

        private static string SmokeSizeCaption() => "FUMACA TAM " + SmokeLevelCaption(PerformanceFlags.SmokeSizeMultiplier);

        /// <summary>
        /// Thresholds sit halfway between the levels NextSmokeLevel produces: 0.5 gives "-50%", 1
        /// gives "BASE", 1.5 gives "+50%", 2 gives "+100%" and 3 gives "+200%".
        /// </summary>
        private static string SmokeLevelCaption(float multiplier)
        {
            if (multiplier < 0.75f)
            {
                return "-50%";
            }

            if (multiplier < 1.25f)
            {
                return "BASE";
            }

            if (multiplier < 1.75f)
            {
                return "+50%";
            }

            return multiplier < 2.5f ? "+100%" : "+200%";
        }

        /// <summary>
        /// Steps through the cycle 0.5, 1, 1.5, 2, 3 and back to 0.5, using the same bands as
        /// SmokeLevelCaption, so any stored value snaps onto the next level.
        /// </summary>
        private static float NextSmokeLevel(float multiplier)
        {
            if (multiplier < 0.75f)
            {
                return 1f;
            }

            if (multiplier < 1.25f)
            {
                return 1.5f;
            }

            if (multiplier < 1.75f)
            {
                return 2f;
            }

            return multiplier < 2.5f ? 3f : 0.5f;
        }

        /// <param name="column">
        /// PauseRoot's vertical column. Building under it places this panel in
        /// its natural spot after the pause button instead of anchored over it.
        /// </param>
        public void Build(Transform column)
        {
            // Switches must exist before BuildFramePage, which sizes its grid and button array
            // from _switches.Length.
            _switches = BuildSwitches();

            // Only one page is visible at a time, so the wide pause column is a
            // grid of page buttons above a single panel.
            BuildPageSelector(column);
            // The page roots are created in column order after the selector, so they all stack
            // beneath it and ShowPage chooses which one is active.
            _framePage = BuildFramePage(column);
            _handlingRoot = BuildHandlingPage(column);
            _brakeRoot = BuildBrakePage(column);
            _aidRoot = BuildAidPage(column);
            _resistanceRoot = BuildResistancePage(column);
            // Initial paints run once every page exists. LogAids also paints the aid page and logs
            // the starting aid state.
            Paint();
            Draw();
            PaintHandling();
            LogAids("arranque");
            // The frame page is shown last, which hides every training page that its builder left
            // active.
            ShowPage(Page.Frame);

            // Subscribed only after the pages exist, because both handlers paint buttons built
            // above.
            HandlingFlags.Changed += OnHandlingChanged;
            DriverAidFlags.Changed += PaintAids;
        }

        private void OnDestroy()
        {
            // These are static events, so unsubscribing keeps them from calling into a destroyed
            // panel.
            HandlingFlags.Changed -= OnHandlingChanged;
            DriverAidFlags.Changed -= PaintAids;
        }

        /// <summary>
        /// Applies the knobs to the current definition, repaints the handling and brake buttons
        /// through PaintHandling, and logs the new state.
        /// </summary>
        private void OnHandlingChanged()
        {
            HandlingExperiment.ApplyTo(_handlingDefinition);
            PaintHandling();
            Debug.Log("[botao] fisica " + HandlingFlags.Describe());
        }

        /// <summary>
        /// (520 - 2 × 8) / 3 = 168, so three cells plus two gaps fill the column exactly.
        /// </summary>
        private static float CellWidth => (ColumnWidth - 2f * CellGap) / GridColumns;

        private Page _page;
        private GameObject _framePage;
        private GameObject _brakeRoot;
        private Button[] _brakeButtons;
        private Button[] _pageButtons;

        private void BuildPageSelector(Transform column)
        {
            // The five page buttons in three columns make two rows, but the preferred height
            // covers only one row of 96.
            GameObject grid = new GameObject("Pages", typeof(RectTransform), typeof(GridLayoutGroup));
            grid.transform.SetParent(column, false);
            GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(CellWidth, 96f);
            layout.spacing = new Vector2(CellGap, CellGap);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = GridColumns;
            grid.AddComponent<LayoutElement>().preferredHeight = 96f;

            // The array order must match the Page enum, because ShowPage highlights button i when
            // (int)page equals i.
            _pageButtons = new[]
            {
                MenuWidgets.Button(grid.transform, "PageFrame", "QUADRO", Default,
                    () => ShowPage(Page.Frame), 96f, 18),
                MenuWidgets.Button(grid.transform, "PageHandling", "FISICA", Default,
                    () => ShowPage(Page.Handling), 96f, 18),
                MenuWidgets.Button(grid.transform, "PageBrakes", "FREIOS", Default,
                    () => ShowPage(Page.Brakes), 96f, 18),
                MenuWidgets.Button(grid.transform, "PageAids", "AJUDAS", Default,
                    () => ShowPage(Page.Aids), 96f, 18),
                MenuWidgets.Button(grid.transform, "PageCar", "CARRO", Default,
                    () => ShowPage(Page.Car), 96f, 18)
            };
        }

        /// <summary>
        /// Shows the chosen page and marks its selector button. Training pages
        /// stay hidden until their definition has been handed in.
        /// </summary>
        private void ShowPage(Page page)
        {
            // The chosen page is stored so that the Set…Definition methods can call ShowPage again
            // and show a training page once its definition arrives.
            _page = page;
            if (_framePage != null)
            {
                _framePage.SetActive(page == Page.Frame);
            }
            if (_handlingRoot != null)
            {
                // Handling and brakes both depend on the handling definition; the aid page needs
                // none and the frame page is always allowed.
                _handlingRoot.SetActive(page == Page.Handling && _handlingDefinition != null);
            }

            if (_brakeRoot != null)
            {
                _brakeRoot.SetActive(page == Page.Brakes && _handlingDefinition != null);
            }

            if (_aidRoot != null)
            {
                _aidRoot.SetActive(page == Page.Aids);
            }

            if (_resistanceRoot != null)
            {
                _resistanceRoot.SetActive(page == Page.Car && _resistanceDefinition != null);
            }

            if (_pageButtons == null)
            {
                return;
            }

            // The selected page's button takes the Changed color and the others take Default.
            for (int i = 0; i < _pageButtons.Length; i++)
            {
                if (_pageButtons[i] != null && _pageButtons[i].targetGraphic is Image image)
                {
                    image.color = (int)page == i ? Changed : Default;
                }
            }
        }

        /// <summary>
        /// Page columns control child width and height, so each child's LayoutElement preferred
        /// height sets its row size.
        /// </summary>
        private static GameObject BuildPage(Transform column, string name)
        {
            GameObject root = new GameObject(name, typeof(RectTransform), typeof(VerticalLayoutGroup));
            root.transform.SetParent(column, false);
            VerticalLayoutGroup layout = root.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childForceExpandWidth = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childControlHeight = true;
            return root;
        }

        /// <summary>
        /// Sizes the grid to its own rows; for example 10 cells make ceil(10/3) = 4 rows, so 4 × 96
        /// + 3 × 8 = 408.
        /// </summary>
        private static GameObject Grid(Transform parent, string name, int cells)
        {
            GameObject grid = new GameObject(name, typeof(RectTransform), typeof(GridLayoutGroup));
            grid.transform.SetParent(parent, false);
            GridLayoutGroup layout = grid.GetComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(CellWidth, 96f);
            layout.spacing = new Vector2(CellGap, CellGap);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = GridColumns;
            int rows = Mathf.CeilToInt(cells / (float)GridColumns);
            // With zero cells, rows is 0 and this gives a height of -8.
            grid.AddComponent<LayoutElement>().preferredHeight = rows * 96f + (rows - 1) * CellGap;
            return grid;
        }

        /// <summary>
        /// Builds the readout, the network line and one button per switch, then returns the root
        /// for ShowPage to manage.
        /// </summary>
        private GameObject BuildFramePage(Transform column)
        {
            GameObject root = BuildPage(column, "FramePage");

            _readout = MenuWidgets.Label(root.transform, "DiagReadout", "medindo...", 18,
                HudTheme.TextPrimary, TextAnchor.UpperLeft);
            _readout.lineSpacing = 1.15f;
            _readout.gameObject.AddComponent<LayoutElement>().preferredHeight = 108f;

            _network = MenuWidgets.Label(root.transform, "DiagNetwork", "rede    sem partida", 18,
                HudTheme.TextSecondary, TextAnchor.UpperLeft);
            _network.lineSpacing = 1.15f;
            _network.gameObject.AddComponent<LayoutElement>().preferredHeight = 128f;

            GameObject grid = Grid(root.transform, "Flags", _switches.Length);
            _buttons = new Button[_switches.Length];
            for (int i = 0; i < _switches.Length; i++)
            {
                // The index is copied so each lambda keeps its own value and not the shared loop
                // variable.
                int index = i;
                _buttons[i] = MenuWidgets.Button(grid.transform, "Flag" + i, _switches[i].Caption(), Default,
                    () =>
                    {
                        // After a toggle, Paint refreshes every switch button, since one toggle
                        // such as TUDO PADRAO can change several flags.
                        _switches[index].Toggle();
                        Paint();
                    }, 96f, 18);
            }

            return root;
        }

        /// <summary>
        /// Each row's getter and setter read _resistanceDefinition at call time, so later calls to
        /// SetResistanceDefinition retarget the existing fields.
        /// </summary>
        private GameObject BuildResistancePage(Transform column)
        {
            GameObject root = BuildPage(column, "Resistance");
            MenuWidgets.Label(root.transform, "ResistanceTitle", "RESISTENCIA (TREINO)", 18,
                    HudTheme.TextSecondary, TextAnchor.LowerLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            _rollingField = BuildResistanceRow(root.transform, "ROLAMENTO",
                () => _resistanceDefinition.RollingResistanceCoefficient,
                v => _resistanceDefinition.RollingResistanceCoefficient = v);
            _dragField = BuildResistanceRow(root.transform, "ARRASTO AR",
                () => _resistanceDefinition.AeroDragCoefficient,
                v => _resistanceDefinition.AeroDragCoefficient = v);
            _downforceField = BuildResistanceRow(root.transform, "DOWNFORCE",
                () => _resistanceDefinition.AeroDownforceCoefficient,
                v => _resistanceDefinition.AeroDownforceCoefficient = v);

            // Pages start hidden; ShowPage decides their visibility from then on.
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Builds one labelled row whose field commits on end edit through the given getter and
        /// setter, and returns the field so SetResistanceDefinition can fill it.
        /// </summary>
        private InputField BuildResistanceRow(Transform parent, string caption,
            Func<float> getter, Action<float> setter)
        {
            GameObject row = new GameObject("Row" + caption,
                typeof(RectTransform), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(parent, false);
            row.AddComponent<LayoutElement>().preferredHeight = 96f;
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childForceExpandWidth = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            Text label = MenuWidgets.Label(row.transform, "Label", caption, 18,
                HudTheme.TextPrimary, TextAnchor.MiddleLeft);
            label.gameObject.AddComponent<LayoutElement>().preferredWidth = 190f;

            InputField field = MenuWidgets.NumberField(row.transform, "Field");
            field.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // Only a parseable, finite, non-negative value reaches the
            // coefficient; afterwards the field shows the value in effect.
            field.onEndEdit.AddListener(_ =>
            {
                // While no definition is set, edits are ignored and the typed text stays in the
                // field.
                if (_resistanceDefinition == null)
                {
                    return;
                }

                // Invariant culture with NumberStyles.Float accepts "0.3" but rejects "0,3", and
                // "-1" parses but fails the sign check, so neither reaches the setter.
                if (float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out float value)
                    && value >= 0f
                    && MathUtility.IsFinite(value))
                {
                    setter(value);
                }

                // Whether or not the input was accepted, the field is rewritten from the getter,
                // so rejected text reverts and 0.01234 displays as "0.012".
                field.text = getter().ToString("0.###", CultureInfo.InvariantCulture);
            });
            return field;
        }

        private GameObject BuildHandlingPage(Transform column)
        {
            GameObject root = BuildPage(column, "Handling");

            MenuWidgets.Label(root.transform, "HandlingTitle", "DIRIGIBILIDADE (TREINO)", 18,
                    HudTheme.TextSecondary, TextAnchor.LowerLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            _handlingReadout = MenuWidgets.Label(root.transform, "HandlingReadout", "padrão", 18,
                HudTheme.TextPrimary, TextAnchor.UpperLeft);
            _handlingReadout.lineSpacing = 1.15f;
            _handlingReadout.gameObject.AddComponent<LayoutElement>().preferredHeight = 56f;

            // The handling knobs plus a reset button.
            int cells = HandlingFlags.Chassis.Length + 1;
            GameObject grid = Grid(root.transform, "Knobs", cells);
            _handlingButtons = new Button[cells];
            // Each knob button calls knob.Advance directly; the page repaints when
            // HandlingFlags.Changed fires OnHandlingChanged, not from the click handler.
            for (int i = 0; i < HandlingFlags.Chassis.Length; i++)
            {
                HandlingFlags.Knob knob = HandlingFlags.Chassis[i];
                _handlingButtons[i] = MenuWidgets.Button(grid.transform, "Knob" + i, knob.Face, Default,
                    knob.Advance, 96f, 18);
            }

            // The reset button fills the extra last cell that was counted in cells.
            _handlingButtons[cells - 1] = MenuWidgets.Button(grid.transform, "KnobReset",
                "FISICA PADRAO", Default, HandlingFlags.Reset, 96f, 18);

            root.SetActive(false);
            return root;
        }

        private GameObject BuildBrakePage(Transform column)
        {
            GameObject root = BuildPage(column, "Brakes");

            MenuWidgets.Label(root.transform, "BrakeTitle", "FREIOS (TREINO)", 18,
                    HudTheme.TextSecondary, TextAnchor.LowerLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            MenuWidgets.Label(root.transform, "BrakeHint",
                    "TRAVAO e SOLTA: curso do botao, em segundos.\n"
                    + "REENGATE: quando a embreagem volta, em pressao de alavanca.",
                    18, HudTheme.TextPrimary, TextAnchor.UpperLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;

            // Brake knobs come from HandlingFlags too, so their buttons are repainted by
            // PaintBrakes through PaintHandling when HandlingFlags.Changed fires.
            int cells = HandlingFlags.Brakes.Length;
            GameObject grid = Grid(root.transform, "BrakeKnobs", cells);
            _brakeButtons = new Button[cells];
            for (int i = 0; i < cells; i++)
            {
                HandlingFlags.Knob knob = HandlingFlags.Brakes[i];
                // Brake buttons are named by knob Id, while chassis buttons use their loop index.
                _brakeButtons[i] = MenuWidgets.Button(grid.transform, "Knob" + knob.Id, knob.Face, Default,
                    knob.Advance, 96f, 18);
            }

            root.SetActive(false);
            return root;
        }

        private GameObject BuildAidPage(Transform column)
        {
            GameObject root = BuildPage(column, "Aids");

            MenuWidgets.Label(root.transform, "AidTitle", "AJUDAS DE CONDUCAO", 18,
                    HudTheme.TextSecondary, TextAnchor.LowerLeft)
                .gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            _aidReadout = MenuWidgets.Label(root.transform, "AidReadout", "padrao", 18,
                HudTheme.TextPrimary, TextAnchor.UpperLeft);
            _aidReadout.lineSpacing = 1.15f;
            _aidReadout.gameObject.AddComponent<LayoutElement>().preferredHeight = 56f;

            // One cell per assist, then steering, traction, test baseline,
            // published and reset.
            int cells = DriverAidFlags.All.Length + 5;
            GameObject grid = Grid(root.transform, "Aids", cells);
            _aidButtons = new Button[cells];
            for (int i = 0; i < DriverAidFlags.All.Length; i++)
            {
                DriverAidFlags.Knob knob = DriverAidFlags.All[i];
                // Knob buttons only advance the knob; repainting comes from the
                // DriverAidFlags.Changed subscription to PaintAids.
                _aidButtons[i] = MenuWidgets.Button(grid.transform, "Aid" + i, knob.Face, Default,
                    knob.Advance, 96f, 18);
            }

            int k = DriverAidFlags.All.Length;
            _aidButtons[k] = MenuWidgets.Button(grid.transform, "AidSteering", "DIRECAO", Default,
                AdvanceSteering, 96f, 18);
            _aidButtons[k + 1] = MenuWidgets.Button(grid.transform, "AidTraction", "TRACAO", Default,
                AdvanceTraction, 96f, 18);
            _aidButtons[k + 2] = MenuWidgets.Button(grid.transform, "AidBaseline", "BASE DE TESTE", Default,
                () => { DriverAidFlags.ApplyTestBaseline(); LogAids("base de teste"); },
                96f, 18);
            _aidButtons[k + 3] = MenuWidgets.Button(grid.transform, "AidPublished", "PUBLICADO", Default,
                () => { DriverAidFlags.ApplyPublished(); LogAids("publicado"); },
                96f, 18);
            _aidButtons[k + 4] = MenuWidgets.Button(grid.transform, "AidReset", "AJUDAS PADRAO", Default,
                ResetAids,
                96f, 18);

            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Moves the steering level to the next of three values, rebuilding the settings with every
        /// other field unchanged, and repaints at once because no aid event is involved.
        /// </summary>
        private void AdvanceSteering()
        {
            SteeringAssist.Settings s = ControlPreferences.Steering;
            ControlPreferences.Steering = new SteeringAssist.Settings(
                (SteeringAssistLevel)(((int)s.Level + 1) % 3),
                s.Gamma, s.SteerSpeed, s.SpeedSensitivity, s.TargetSlipAngle,
                s.CountersteerResponse, s.Composition, s.PlayerAuthority);
            PaintAids();
        }

        private void AdvanceTraction()
        {
            // Traction wraps the same way through three levels, matching the three AidLevelNames
            // entries.
            ControlPreferences.Traction = (TractionControlLevel)(((int)ControlPreferences.Traction + 1) % 3);
            PaintAids();
        }

        /// <summary>
        /// Logging after the reset also repaints the aid page through LogAids.
        /// </summary>
        private void ResetAids()
        {
            DriverAidFlags.Reset();
            LogAids("ajudas padrao");
        }

        /// <summary>
        /// Writes the aid signature, description and both levels to the log, then repaints so the
        /// page matches what was logged.
        /// </summary>
        private void LogAids(string why)
        {
            Debug.Log("[ajudas] " + why + "  " + DriverAidFlags.Signature()
                      + "  " + DriverAidFlags.Describe()
                      + $"  direcao={ControlPreferences.Steering.Level}"
                      + $"  tracao={ControlPreferences.Traction}");
            PaintAids();
        }

        /// <summary>
        /// Indexed by the integer value of the steering and traction levels, so those levels must
        /// stay in the range 0 to 2.
        /// </summary>
        private static readonly string[] AidLevelNames = { "OFF", "FRACA", "FORTE" };

        /// <summary>
        /// Refreshes the readout, then every assist knob's caption and color, then the steering and
        /// traction buttons at the fixed slots after the knobs.
        /// </summary>
        private void PaintAids()
        {
            if (_aidReadout != null)
            {
                _aidReadout.text = DriverAidFlags.Signature() + "\najudas  " + DriverAidFlags.Describe()
                                   + "\ndirecao " + AidLevelNames[(int)ControlPreferences.Steering.Level]
                                   + "  tracao " + AidLevelNames[(int)ControlPreferences.Traction];
            }

            if (_aidButtons == null)
            {
                return;
            }

            // Both bounds are checked so a knob list longer than the built buttons does not index
            // past the array.
            for (int i = 0; i < DriverAidFlags.All.Length && i < _aidButtons.Length; i++)
            {
                if (_aidButtons[i] == null)
                {
                    continue;
                }
                DriverAidFlags.Knob knob = DriverAidFlags.All[i];
                _aidButtons[i].GetComponentInChildren<Text>(true).text = knob.Face;
                if (_aidButtons[i].targetGraphic is Image image)
                {
                    // An inactive assist is greyed whatever its value; active ones are Default at
                    // their default setting and Changed otherwise.
                    image.color = !DriverAidFlags.IsActive(knob) ? Inactive
                        : knob.IsDefault ? Default : Changed;
                }
            }

            // Steering and traction sit right after the knobs; Off counts as their default color.
            int next = DriverAidFlags.All.Length;
            if (next < _aidButtons.Length && _aidButtons[next] != null)
            {
                SteeringAssistLevel level = ControlPreferences.Steering.Level;
                _aidButtons[next].GetComponentInChildren<Text>(true).text = "DIRECAO " + AidLevelNames[(int)level];
                if (_aidButtons[next].targetGraphic is Image image)
                {
                    image.color = level == SteeringAssistLevel.Off ? Default : Changed;
                }
            }

            if (next + 1 < _aidButtons.Length && _aidButtons[next + 1] != null)
            {
                TractionControlLevel level = ControlPreferences.Traction;
                _aidButtons[next + 1].GetComponentInChildren<Text>(true).text = "TRACAO " + AidLevelNames[(int)level];
                if (_aidButtons[next + 1].targetGraphic is Image image)
                {
                    image.color = level == TractionControlLevel.Off ? Default : Changed;
                }
            }
        }

        /// <param name="definition">
        /// The definition the handling and brake knobs are applied to.
        /// </param>
        public void SetHandlingDefinition(VehicleDefinition definition)
        {
            // Setting the definition before ShowPage lets the handling and brake pages appear if
            // one of them is the current page.
            _handlingDefinition = definition;
            ShowPage(_page);
            // Applies the current knob state to the new definition as soon as it arrives, before
            // any knob change.
            HandlingExperiment.ApplyTo(definition);
            PaintHandling();
        }

        /// <summary>
        /// Recolors each brake knob by whether it is at its default and always rewrites its caption
        /// from knob.Face.
        /// </summary>
        private void PaintBrakes()
        {
            if (_brakeButtons == null)
            {
                return;
            }

            for (int i = 0; i < HandlingFlags.Brakes.Length && i < _brakeButtons.Length; i++)
            {
                if (_brakeButtons[i] == null)
                {
                    continue;
                }

                HandlingFlags.Knob knob = HandlingFlags.Brakes[i];
                if (_brakeButtons[i].targetGraphic is Image image)
                {
                    image.color = knob.IsDefault ? Default : Changed;
                }

                Text text = _brakeButtons[i].GetComponentInChildren<Text>();
                if (text != null)
                {
                    text.text = knob.Face;
                }
            }
        }

        /// <summary>
        /// Brakes are painted first because both pages read HandlingFlags and share the same change
        /// event.
        /// </summary>
        private void PaintHandling()
        {
            PaintBrakes();
            if (_handlingReadout != null)
            {
                _handlingReadout.text = "fisica  " + HandlingFlags.Describe();
            }

            if (_handlingButtons == null)
            {
                return;
            }

            for (int i = 0; i < HandlingFlags.Chassis.Length && i < _handlingButtons.Length; i++)
            {
                if (_handlingButtons[i] == null)
                {
                    continue;
                }

                HandlingFlags.Knob knob = HandlingFlags.Chassis[i];
                if (_handlingButtons[i].targetGraphic is Image image)
                {
                    image.color = knob.IsDefault ? Default : Changed;
                }

                Text text = _handlingButtons[i].GetComponentInChildren<Text>();
                // The caption is assigned only when it differs, which avoids needless text
                // updates.
                if (text != null && text.text != knob.Face)
                {
                    text.text = knob.Face;
                }
            }
        }

        /// <summary>
        /// Passing null hides the Car page and leaves the fields unchanged; a definition fills the
        /// three fields in the same "0.###" format the edit handler writes back.
        /// </summary>
        public void SetResistanceDefinition(VehicleDefinition definition)
        {
            _resistanceDefinition = definition;
            ShowPage(_page);
            if (definition == null)
            {
                return;
            }

            // Dereferences fields built by BuildResistancePage, so this needs Build to have run
            // first.
            _rollingField.text = definition.RollingResistanceCoefficient.ToString("0.###", CultureInfo.InvariantCulture);
            _dragField.text = definition.AeroDragCoefficient.ToString("0.###", CultureInfo.InvariantCulture);
            _downforceField.text = definition.AeroDownforceCoefficient.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recolors each switch button from its IsDefault check and refreshes its caption, relying
        /// on _buttons and _switches sharing indices.
        /// </summary>
        private void Paint()
        {
            if (_buttons == null)
            {
                return;
            }

            for (int i = 0; i < _buttons.Length; i++)
            {
                if (_buttons[i] == null)
                {
                    continue;
                }

                if (_buttons[i].targetGraphic is Image image)
                {
                    image.color = _switches[i].IsDefault() ? Default : Changed;
                }

                // Clicking mutates a static, so re-evaluate the caption too.
                Text label = _buttons[i].GetComponentInChildren<Text>();
                string caption = _switches[i].Caption();
                if (label != null && label.text != caption)
                {
                    label.text = caption;
                }
            }
        }

        /// <summary>
        /// Default marks a setting at its default, Changed marks a change or the selected page, and
        /// Inactive marks an assist that is switched off.
        /// </summary>
        private static readonly Color Default = new Color(0.20f, 0.46f, 0.29f, 0.92f);
        private static readonly Color Changed = new Color(0.52f, 0.20f, 0.20f, 0.92f);
        private static readonly Color Inactive = new Color(0.18f, 0.18f, 0.20f, 0.75f);

        /// <summary>
        /// Values 0 to 4 double as indices into _pageButtons in ShowPage.
        /// </summary>
        private enum Page
        {
            Frame,
            Handling,
            Brakes,
            Aids,
            Car
        }

        /// <summary>
        /// Holds delegates instead of values, so captions and default tests always read the current
        /// static flags when called.
        /// </summary>
        private readonly struct Switch
        {
            public readonly Func<string> Caption;
            public readonly Func<bool> IsDefault;
            public readonly Action Toggle;

            public Switch(Func<string> caption, Func<bool> isDefault, Action toggle)
            {
                Caption = caption;
                IsDefault = isDefault;
                Toggle = toggle;
            }

            /// <summary>
            /// Wraps a fixed caption in a lambda so every switch exposes Caption the same way.
            /// </summary>
            public Switch(string caption, Func<bool> isDefault, Action toggle)
                : this(() => caption, isDefault, toggle)
            {
            }
        }
    }
}
