/*
 * Shows a card with a text readout of frame timing, screen size, render scale and the
 * PerformanceFlags state, above a two-column grid of buttons that each flip or step one flag.
 * Update accumulates unscaled frame times, and once half a second has gathered Draw writes the
 * average, frame rate and worst frame, after which the counters restart. Buttons come from the
 * static Switches table in order; PaintButtons recolours and relabels them from the flags
 * themselves, and runs whenever PerformanceFlags.Changed fires while the panel is enabled.
 */
using System;
using System.Text;
using MimeLin.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// The Eficiência panel: live frame time and resolution, beside
    /// switches that take a costly feature out of play one at a time.
    ///
    /// The frame line arrives split CPU and GPU where the device reports
    /// it, and says so where it cannot.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EfficiencyPanel : MonoBehaviour
    {
        /// <summary>The card's designed width.</summary>
        public const float Width = 470f;

        /// <summary>The card's designed height.</summary>
        public const float Height = 340f;

        /// <summary>
        /// Length of the averaging window; the readout updates at most this often.
        /// </summary>
        const float RefreshSeconds = 0.5f;

        // One label per switch, and a green/red tile so a state is not
        // carried by the label alone.
        readonly struct Switch
        {
            /// <summary>
            /// A function rather than a fixed string so an entry like the render scale can show its
            /// current value each time the buttons are painted.
            /// </summary>
            public readonly Func<string> Label;
            public readonly Func<bool> IsDefault;
            public readonly Action Toggle;

            public Switch(Func<string> label, Func<bool> isDefault, Action toggle)
            {
                Label = label;
                IsDefault = isDefault;
                Toggle = toggle;
            }

            /// <summary>
            /// Wraps a fixed label in a lambda so every switch is read through the same delegate.
            /// </summary>
            public Switch(string label, Func<bool> isDefault, Action toggle)
                : this(() => label, isDefault, toggle) { }
        }

        /// <summary>
        /// Entry order fixes button placement; the scale entry cycles 1.0 → 0.8 → 0.6 → 0.4 → 1.0
        /// and is green only at full scale, while the last entry is always green and calls
        /// PerformanceFlags.Reset.
        /// </summary>
        static readonly Switch[] Switches =
        {
            new Switch("QUAD PINTURA",
                () => PerformanceFlags.PaintQuad,
                () => PerformanceFlags.PaintQuad = !PerformanceFlags.PaintQuad),
            new Switch("STAMP PINTURA",
                () => PerformanceFlags.PaintStamping,
                () => PerformanceFlags.PaintStamping = !PerformanceFlags.PaintStamping),
            new Switch("DECORAÇÃO",
                () => PerformanceFlags.ArenaDressing,
                () => PerformanceFlags.ArenaDressing = !PerformanceFlags.ArenaDressing),
            new Switch("RUN-OFF",
                () => PerformanceFlags.RunoffGround,
                () => PerformanceFlags.RunoffGround = !PerformanceFlags.RunoffGround),
            new Switch("HUD PLACAR",
                () => PerformanceFlags.ScoreHud,
                () => PerformanceFlags.ScoreHud = !PerformanceFlags.ScoreHud),
            // Each press steps the scale down, wrapping back to full.
            new Switch(() => $"ESCALA {PerformanceFlags.RenderScale:0.0#}",
                () => PerformanceFlags.RenderScale > 0.999f,
                () => PerformanceFlags.RenderScale =
                    PerformanceFlags.RenderScale > 0.95f ? 0.8f :
                    PerformanceFlags.RenderScale > 0.75f ? 0.6f :
                    PerformanceFlags.RenderScale > 0.55f ? 0.4f : 1f),
            new Switch("TUDO LIGADO",
                () => true,
                PerformanceFlags.Reset)
        };

        /// <summary>
        /// Tile colours: On when a switch reports its default state, Off otherwise.
        /// </summary>
        static readonly Color On = new Color(0.2f, 0.46f, 0.29f, 0.92f);
        static readonly Color Off = new Color(0.52f, 0.2f, 0.2f, 0.92f);

        /// <summary>
        /// Reused for every refresh, so drawing does not build a fresh builder each time.
        /// </summary>
        readonly StringBuilder _builder = new StringBuilder(320);
        /// <summary>
        /// One-element buffer because only the latest frame's timing is requested.
        /// </summary>
        readonly FrameTiming[] _timings = new FrameTiming[1];

        Text _readout;
        Button[] _buttons;

        int _frames;
        float _elapsed;
        float _worstFrameSeconds;

        void Start() => Build();

        void OnEnable() => PerformanceFlags.Changed += PaintButtons;

        void OnDisable() => PerformanceFlags.Changed -= PaintButtons;

        void Update()
        {
            // Unscaled time keeps the readout true to real frame cost even when the game's time
            // scale changes.
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _elapsed += dt;
            if (dt > _worstFrameSeconds) _worstFrameSeconds = dt;

            // Until the window fills, frames keep accumulating into the counters.
            if (_elapsed < RefreshSeconds || _readout == null) return;

            Draw();
            _frames = 0;
            _elapsed = 0f;
            _worstFrameSeconds = 0f;
        }

        void Draw()
        {
            // Averaged over the refresh window; the worst single frame is
            // reported beside it as the peak.
            float frameMs = _frames > 0 ? _elapsed / _frames * 1000f : 0f;
            // For example, 30 frames over 0.5 s gives 16.7 ms per frame and 60 FPS.
            float fps = _elapsed > 0f ? _frames / _elapsed : 0f;

            _builder.Clear();
            _builder.Append("quadro   ").Append(frameMs.ToString("F1")).Append(" ms   ")
                    .Append($"{Mathf.RoundToInt(fps)} FPS   pico {Mathf.RoundToInt(_worstFrameSeconds * 1000f)} ms\n");
            AppendSplit();
            _builder.Append("tela     ").Append(Screen.width).Append(" x ").Append(Screen.height)
                    .Append($"   escala {PerformanceFlags.RenderScale:0.0#}\n");
            _builder.Append("estado   ").Append(PerformanceFlags.Describe());
            _readout.text = _builder.ToString();
        }

        void AppendSplit()
        {
            // Timings must be captured before they can be read; a zero return means the device
            // supplied none.
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, _timings) == 0)
            {
                _builder.Append("cpu/gpu  indisponível neste aparelho\n");
                return;
            }

            double cpuMs = _timings[0].cpuFrameTime;
            double gpuMs = _timings[0].gpuFrameTime;
            _builder.Append("cpu      ").Append(cpuMs.ToString("F1")).Append(" ms      gpu ");
            // A GPU time of zero is treated as not reported instead of printed as 0.0 ms.
            if (gpuMs > 0d) _builder.Append(gpuMs.ToString("F1")).Append(" ms\n");
            else _builder.Append("não reportado\n");
        }

        void Build()
        {
            UiFactory.ClearChildren(transform);
            // Adds a Canvas and a GraphicRaycaster when the card has no Canvas, so the buttons can
            // draw and receive clicks.
            if (GetComponent<Canvas>() == null)
            {
                gameObject.AddComponent<Canvas>();
                gameObject.AddComponent<GraphicRaycaster>();
            }

            UiFactory.CreatePanel(transform, "Background", 0f, 0f, Width, Height,
                HudTheme.SurfaceStrong);
            UiFactory.CreateText(transform, "Title", "EFICIÊNCIA", 12f, 8f,
                Width - 24f, 20f, fontSize: 15);

            _readout = UiFactory.CreateText(transform, "Readout", string.Empty,
                12f, 32f, Width - 24f, 92f, fontSize: 14);
            _readout.lineSpacing = 1.15f;

            _buttons = new Button[Switches.Length];
            for (int i = 0; i < Switches.Length; i++)
            {
                Switch item = Switches[i];
                // Two columns, 223 px apart: switch 5 lands at column 1, row 2, i.e. x 235, y 236;
                // the seventh switch, on row 3, ends at y 334, inside the 340 height.
                int column = i % 2;
                int row = i / 2;
                _buttons[i] = UiFactory.CreateButton(transform, $"Switch{i}",
                    item.Label(),
                    12f + column * 223f, 132f + row * 52f,
                    217f, 46f,
                    item.Toggle);
            }
            // Paints the tiles and fills the readout at once, rather than leaving them blank until
            // the first window ends; with no frames counted, Draw shows zeros.
            PaintButtons();
            Draw();
        }

        // Label and green/red tile read from the same flags the switches
        // set, so a change made from anywhere cannot leave the tile lying
        // about what is running.
        void PaintButtons()
        {
            if (_buttons == null) return;
            // Bounded by both arrays in case their lengths differ.
            for (int i = 0; i < _buttons.Length && i < Switches.Length; i++)
            {
                if (_buttons[i] == null) continue;
                if (_buttons[i].targetGraphic is Image image)
                    image.color = Switches[i].IsDefault() ? On : Off;
                var text = _buttons[i].GetComponentInChildren<Text>();
                if (text != null)
                {
                    string label = Switches[i].Label();
                    // Assigns only when the label changed, so an unchanged button is not rewritten
                    // on each flag change.
                    if (text.text != label) text.text = label;
                }
            }
        }
    }
}
