using System.Text;
using MimeLin.Prototype;
using MimeLin.Simulation.Driver;
using MimeLin.Simulation.Neural;
using MimeLin.Vehicle.Unity;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// F2: what the driving network is holding, in the network's own numbers.
    ///
    /// It prints what the bot is USING - what it asked for, what survived the steering filter,
    /// what the grip ceiling kept - under the eyes that produced it.
    ///
    /// It also draws the rays. A network choosing between numbers you cannot see is a network you
    /// cannot debug.
    ///
    /// Built on first use rather than placed in the scene.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NeuralVisionPanel : MonoBehaviour
    {
        /// <summary>
        /// Text blocks are 310 wide at an x of 10, which leaves a 10-unit margin on each side of
        /// this width.
        /// </summary>
        private const float PanelWidth = 330f;
        private const int BarCells = 10;
        private const float LineHeight = 14f;

        /// <summary>
        /// Paired by index with LastOutputs. The loop stops at the shorter of the two, so outputs
        /// past the fifth are never listed.
        /// </summary>
        private static readonly string[] OutputNames = { "esq", "dir", "ace", "tra", "ala" };

        // Block height without the beam rows: title, text offsets and bottom padding, rounded up
        // so the text never runs out of background.
        private const float ChromeHeight = 190f;

        // Added when the eyes include the next stretch of road.
        private const float PreviewChrome = 70f;

        // Generous, because a short block would clip the outputs and the steering lines under it.
        private const float DefaultPanelHeight = 288f;

        /// <summary>
        /// Starting visible does not show anything by itself: Update also needs a network before it
        /// shows the panel.
        /// </summary>
        private bool _visible = true;
        [SerializeField] private Image _background;
        [SerializeField] private Text _text;

        private PrototypeDirector _director;

        // The height last applied, so an unchanged layout is not resized every frame.
        private float _shownHeight;

        /// <summary>
        /// Reused and cleared on every Describe call, so the builder is not reallocated each frame.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder(1024);

        public bool Visible { get { return _visible; } }

        /// <summary>
        /// The owner builds this panel; the owner decides when it exists. F2 then only ever shows
        /// or hides it.
        /// </summary>
        public void Configure(PrototypeDirector director)
        {
            _director = director;
            // Build clears the children first, so calling Configure again replaces the panel
            // rather than stacking a second copy.
            Build();
        }

        /// <summary>
        /// What a VISIBLE button and an off-hardware driver call instead of pressing F2.
        /// </summary>
        public void Toggle()
        {
            SetVisible(!_visible);
        }

        /// <summary>What the owner uses instead of F2.</summary>
        public void SetVisible(bool visible)
        {
            _visible = visible;
        }

        private void Build()
        {
            UiFactory.ClearChildren(transform);

            _background = UiFactory.CreatePanel(transform, "Background", 0f, 0f, PanelWidth, DefaultPanelHeight);
            UiFactory.CreateText(transform, "Title", "REDE NEURAL  (F2)", 10f, 8f, 310f, 20f, 15);
            // The body is 248 high, which is DefaultPanelHeight 288 minus 40, the same relation
            // Resize keeps.
            _text = UiFactory.CreateText(transform, "Body", string.Empty, 10f, 30f, 310f, 248f, 12);
        }

        private void Update()
        {
            // Built here when no owner has configured the panel.
            if (_text == null)
            {
                Build();
            }

            // Keyboard.current is null on devices without a keyboard. There, only Toggle and
            // SetVisible change visibility.
            if (Keyboard.current != null && Keyboard.current.f2Key.wasPressedThisFrame)
            {
                _visible = !_visible;
            }

            NeuralDriver neural = BotNeural();
            // Both conditions are required. With no network, the background and text are
            // deactivated even when _visible is true.
            bool show = _visible && neural != null;
            if (_background != null)
            {
                _background.gameObject.SetActive(show);
            }
            if (_text != null)
            {
                _text.gameObject.SetActive(show);
            }
            if (!show || _text == null)
            {
                return;
            }

            // Beam count falls back to BeamObservation.DefaultBeams before the network has eyes,
            // so the block still has a size.
            Resize(neural.Eyes != null ? neural.Eyes.Beams : BeamObservation.DefaultBeams, neural.Eyes?.Preview != null);
            _text.text = Describe(neural);
        }

        private void Resize(int beams, bool withPreview)
        {
            // For example, 9 beams with preview give 190 + 9 × 14 + 70 = 386, and 1 beam without
            // preview still reserves three rows: 190 + 42 = 232.
            float height = ChromeHeight + Mathf.Max(3, beams) * LineHeight + (withPreview ? PreviewChrome : 0f);
            // _shownHeight starts at 0 and height is never below 232, so the first call always
            // applies a size.
            if (_background == null || Mathf.Approximately(_shownHeight, height))
            {
                return;
            }
            _shownHeight = height;
            _background.rectTransform.sizeDelta = new Vector2(PanelWidth, height);
            if (_text != null)
            {
                // The body starts 30 down, so height - 40 leaves 10 units of background under the
                // text.
                _text.rectTransform.sizeDelta = new Vector2(310f, height - 40f);
            }
        }

        private PrototypeDirector Director()
        {
            if (_director == null)
            {
                // Cached once found. While no director exists, this scene search runs again on
                // every call.
                _director = Object.FindFirstObjectByType<PrototypeDirector>();
            }
            return _director;
        }

        /// <summary>
        /// The opponent's network. There is no bot entrant to read it from, so this returns null
        /// and the panel stays hidden.
        /// </summary>
        private NeuralDriver BotNeural()
        {
            return null;
        }

        private VehicleController BotCar()
        {
            return null;
        }

        private string Describe(NeuralDriver neural)
        {
            _builder.Clear();

            BeamObservation eyes = neural.Eyes;
            float[] looking = neural.LastObservation;
            SurfaceCorridorSense sense = eyes?.Sense;
            // Any of the three missing means nothing has been observed yet, so a single line is
            // printed instead of a partial readout.
            if (eyes == null || looking == null || sense == null)
            {
                return "a rede está ao volante mas ainda não olhou.";
            }

            // A concentration of about 1 is printed as the bare beam count. Any other value also
            // prints k.
            _builder.AppendFormat("FEIXES {0}   (fração do alcance livre)\n",
                Mathf.Approximately(eyes.Concentration, 1f)
                    ? string.Format("{0}", eyes.Beams)
                    : string.Format("{0} apertados k={1:F1}", eyes.Beams, eyes.Concentration));
            // Bounded by both counts, so an observation shorter than the beam count cannot index
            // past its end.
            for (int i = 0; i < eyes.Beams && i < looking.Length; i++)
            {
                _builder.AppendFormat("{0,4:+0;-0}°  {1}  {2:F2}  {3,5:F1}m\n",
                    eyes.BeamDegrees(i), Bar(looking[i]), looking[i], sense.ClearMeters(i));
            }
            // The speed value sits right after the beams, at index Beams. It is signed, so the bar
            // shows its magnitude and the number keeps the sign.
            if (eyes.IncludesSpeed && looking.Length > eyes.Beams)
            {
                _builder.AppendFormat("vel   {0}  {1:+0.00;-0.00}\n",
                    Bar(Mathf.Abs(looking[eyes.Beams])), looking[eyes.Beams]);
            }

            // The road ahead, spelled out. The bars above are what the network receives; this is
            // what those numbers MEAN.
            RouteShape shape = eyes.Preview;
            if (shape != null)
            {
                // Layout after the beams and optional speed: width, angle, then two values per
                // point. For example, 9 beams plus speed put width at 10, angle at 11, and point 0
                // at 12 and 13.
                int at = eyes.Beams + (eyes.IncludesSpeed ? 1 : 0);
                // The whole block is skipped when the observation is shorter than the preview,
                // rather than printing part of it.
                if (looking.Length >= at + shape.Length)
                {
                    _builder.Append("\nESTRADA À FRENTE\n");
                    _builder.AppendFormat("largura {0}  {1:+0.00;-0.00}\n", Signed(looking[at]), looking[at]);
                    _builder.AppendFormat("angulo  {0}  {1:+0.00;-0.00}\n", Signed(looking[at + 1]), looking[at + 1]);
                    for (int p = 0; p < shape.Points; p++)
                    {
                        // Stored as fractions of ReachMeters. For example, 0.25 with a 40 m reach
                        // prints as 10 m.
                        float aheadMeters = looking[at + 2 + p * 2] * shape.ReachMeters;
                        float sideMeters = looking[at + 3 + p * 2] * shape.ReachMeters;
                        _builder.AppendFormat("{0,5:F0}m   {1}  {2,6:F1}m  {3}\n",
                            sideMeters, Signed(aheadMeters), aheadMeters,
                            Mathf.Abs(aheadMeters) < 1.5f ? "a direito"
                            : aheadMeters < 0f ? "esquerda" : "direita");
                    }
                }
            }

            float[] choice = neural.LastOutputs;
            // "<=" marks outputs strictly above 0.5, the same threshold named in this header.
            _builder.Append("\nSAÍDAS   (cruas, antes do limiar 0,50)\n");
            if (choice == null)
            {
                _builder.Append("ainda não decidiu\n");
            }
            else
            {
                for (int i = 0; i < choice.Length && i < OutputNames.Length; i++)
                {
                    _builder.AppendFormat("{0,4}  {1}  {2:F2} {3}\n",
                        OutputNames[i], Bar(choice[i]), choice[i], choice[i] > 0.5f ? "<=" : "  ");
                }
            }

            // The steering across its three stages. A long gap here points at the filter or the
            // ceiling rather than at the brain.
            float requested = neural.LastInput.Steer;
            PrototypeDirector director = Director();
            // Without a director this line reads 0. Without a bot car, the next line repeats it,
            // so the last two rows match.
            float mediated = director != null ? director.RawInput.Steer : 0f;
            VehicleController botCar = BotCar();
            float applied = botCar != null ? botCar.LastInput.Steer : mediated;

            _builder.Append("\nVOLANTE\n");
            _builder.AppendFormat("pedido pela rede    {0,6:+0.00;-0.00}\n", requested);
            _builder.AppendFormat("depois do filtro    {0,6:+0.00;-0.00}\n", mediated);
            _builder.AppendFormat("depois do tecto     {0,6:+0.00;-0.00}\n", applied);
            _builder.AppendFormat("\ndecide a cada {0} tique(s)   atraso {1}\n", neural.DecideEveryTicks, neural.DelayTicks);

            return _builder.ToString();
        }

        /// <summary>
        /// A signed quantity as a five-cell bar growing either side of a centre cell, so the side
        /// it points to reads at a glance.
        /// </summary>
        private static string Signed(float value)
        {
            const int Half = 5;
            // For example, 0.42 × 5 = 2.1 fills two cells right of centre, and -1 fills all five
            // to the left. Values beyond ±1 are clamped first.
            int filled = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * Half), -Half, Half);
            char[] cells = new char[Half * 2 + 1];
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = i == Half ? '|' : '·';
            }
            // Runs from the centre to the end inclusive, so the centre cell is always '#'. A value
            // of 0 fills only that cell, replacing the '|'.
            for (int i = Mathf.Min(Half, Half + filled); i <= Mathf.Max(Half, Half + filled); i++)
            {
                cells[i] = '#';
            }
            return new string(cells);
        }

        private static string Bar(float value01)
        {
            // For example, 0.37 × 10 = 3.7 rounds to 4 cells. Negative values clamp to an empty
            // bar, so signed inputs are passed through Mathf.Abs first.
            int filled = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(value01) * BarCells), 0, BarCells);
            return new string('#', filled) + new string('·', BarCells - filled);
        }

        // --- the rays, seen from above ----------------------------------------------

        private Material _lines;

        private void OnRenderObject()
        {
            // Requires the body text to be active, so the rays appear and disappear together with
            // the readout.
            NeuralDriver neural = _visible ? BotNeural() : null;
            if (neural == null || _text == null || !_text.gameObject.activeSelf)
            {
                return;
            }

            SurfaceCorridorSense corridor = neural.Eyes.Sense;
            float range = corridor.ReachMeters;
            // A zero reach would divide by zero in the hit fraction below, and there would be no
            // ray length to draw.
            if (range <= 0f)
            {
                return;
            }

            EnsureLineMaterial();
            // The pass must be set before GL.Begin for the lines to use this material's blending.
            _lines.SetPass(0);
            // No projection is loaded, so the vertices are world positions and the rays sit in the
            // scene under the car.
            GL.PushMatrix();
            GL.Begin(GL.LINES);

            // Hovering a touch above the road so the rays are not hidden under its surface.
            Vector3 flatOrigin = corridor.LastOrigin + Vector3.up * 0.35f;
            for (int ray = 0; ray < corridor.Rays; ray++)
            {
                float angle = corridor.RayDegrees(ray) * Mathf.Deg2Rad;
                // An angle of 0 runs along LastForward, and positive angles turn toward LastRight:
                // at 90°, cos is 0 and sin is 1.
                Vector3 direction = corridor.LastForward * Mathf.Cos(angle) + corridor.LastRight * Mathf.Sin(angle);

                // Hit distance in its own colour, the rest of the range faint on top: reads as
                // "this far to the wall" rather than as identical spokes.
                float hit = corridor.ClearMeters(ray);
                float normalized = Mathf.Clamp01(hit / range);
                // Red at zero clearance, shading to green at full range. A hit at half the range
                // gets the midpoint colour.
                GL.Color(Color.Lerp(new Color(0.9f, 0.25f, 0.2f), new Color(0.3f, 0.9f, 0.4f), normalized));
                GL.Vertex(flatOrigin);
                GL.Vertex(flatOrigin + direction * hit);
                // Alpha 0.12 only fades because of the SrcAlpha blending set in
                // EnsureLineMaterial.
                GL.Color(new Color(1f, 1f, 1f, 0.12f));
                GL.Vertex(flatOrigin + direction * hit);
                GL.Vertex(flatOrigin + direction * range);
            }

            GL.End();
            GL.PopMatrix();
        }

        private void EnsureLineMaterial()
        {
            if (_lines != null)
            {
                return;
            }
            // HideAndDontSave keeps the material out of the hierarchy and out of scene saving, so
            // OnDestroy has to destroy it explicitly.
            _lines = new Material(Shader.Find("Hidden/Internal-Colored"))
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Alpha blending so the faint tails fade, no culling and no depth writes.
            _lines.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lines.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lines.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lines.SetInt("_ZWrite", 0);
        }

        private void OnDestroy()
        {
            if (_lines != null)
            {
                Destroy(_lines);
            }
        }
    }
}
