using System.Text;
using MimeLin.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MimeLin.UI
{
    /// <summary>
    /// FPS and round-trip ping in a corner of the screen.
    ///
    /// A player who spins blames the course this week and the headphones next week, and is wrong
    /// both times. Frame rate comes from the phone and the scene, and ping is distance. Naming
    /// each in place shows which of them is poor.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PerformanceHud : MonoBehaviour, IConnectionQualityView
    {
        /// <summary>
        /// The average is taken over each window. For example, 28 frames in 0.5 s read as 56 FPS.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        // Three levels instead of a percentage: 50 and 30 are the two numbers players actually
        // recognise.
        private const float GoodFps = 50f;
        /// <summary>
        /// Both thresholds are inclusive: exactly 50 is primary, 30 to just under 50 is a warning,
        /// and below 30 is Bad.
        /// </summary>
        private const float BadFps = 30f;

        // Ping thresholds for the same three levels.
        private const double GoodPingMs = 80;
        /// <summary>
        /// Inclusive as well: up to 80 ms is primary, up to 150 ms is a warning, and anything above
        /// is Bad.
        /// </summary>
        private const double BadPingMs = 150;

        public const float Width = 300f;

        // Two lines: FPS on the first, ping on the second.
        public const float Height = 64f;

        // Distance from the top of the screen.
        public const float GearClearance = 108f;

        private Image _background;
        private Text _frameText;
        private Text _pingText;

        private int _frames;
        private float _elapsed;
        /// <summary>
        /// The longest single frame in the window, shown as "pico". For example, 0.034 s prints as
        /// 34 ms.
        /// </summary>
        private float _worstFrameSeconds;

        private double _pingMilliseconds;
        /// <summary>
        /// False until the first ShowPing. ShowOffline keeps the last value but shows a dash
        /// instead.
        /// </summary>
        private bool _connected;

        // What is on screen now, compared each refresh so an unchanged value costs no text
        // rebuild.
        private string _drawnFrameText;
        private string _drawnPingText;

        private readonly StringBuilder _builder = new StringBuilder(48);

        [SerializeField] private bool _visible = true;

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; Apply(); }
        }

        private void Awake()
        {
            Build();
            // Applied after Build so the serialized _visible value takes effect on the built
            // objects.
            Apply();
        }

        private void Apply()
        {
            if (_background != null) _background.enabled = _visible;
            if (_frameText != null) _frameText.gameObject.SetActive(_visible);
            if (_pingText != null) _pingText.gameObject.SetActive(_visible);
        }

        public void ShowPing(double roundTripMilliseconds)
        {
            // Only stored here. It is drawn at the next refresh, up to half a second later.
            _pingMilliseconds = roundTripMilliseconds;
            _connected = true;
        }

        public void ShowOffline()
        {
            _connected = false;
        }

        private void Update()
        {
            // unscaledDeltaTime, not deltaTime: the counter reads the device, which is just as
            // real while the game is paused.
            float delta = Time.unscaledDeltaTime;
            _frames++;
            _elapsed += delta;
            if (delta > _worstFrameSeconds)
            {
                _worstFrameSeconds = delta;
            }

            // Refresh on a timer rather than every frame. A number that jitters sixty times a
            // second is unreadable, and the average over half a second is the number a player
            // means anyway.
            if (_elapsed < RefreshSeconds || !_visible)
            {
                // While hidden, the counters keep accumulating, so the first draw after showing
                // averages the whole hidden span and its worst frame.
                return;
            }

            Draw();
            _frames = 0;
            _elapsed = 0f;
            _worstFrameSeconds = 0f;
        }

        private void Draw()
        {
            // Guards a zero window, which would otherwise divide by zero.
            float framesPerSecond = _elapsed > 0f ? _frames / _elapsed : 0f;

            _builder.Clear();
            _builder.Append(Mathf.RoundToInt(framesPerSecond)).Append(" FPS");
            if (_worstFrameSeconds > 0f)
            {
                _builder.Append("   pico ")
                    .Append(Mathf.RoundToInt(_worstFrameSeconds * 1000f)).Append(" ms");
            }
            Write(_frameText, _builder.ToString(), ref _drawnFrameText, ColourForFps(framesPerSecond));

            _builder.Clear();
            if (_connected)
            {
                _builder.Append("PING ")
                    .Append(Mathf.RoundToInt((float)_pingMilliseconds)).Append(" ms");
                Write(_pingText, _builder.ToString(), ref _drawnPingText, ColourForPing(_pingMilliseconds));
            }
            else
            {
                _builder.Append("PING —");
                Write(_pingText, _builder.ToString(), ref _drawnPingText, HudTheme.TextSecondary);
            }
        }

        /// <summary>
        /// Both properties are equality-guarded so writing an unchanged value does not rebuild
        /// the text.
        /// </summary>
        private static void Write(Text target, string content, ref string drawn, Color colour)
        {
            if (target == null)
            {
                return;
            }
            // Checked separately from the text, because a level change can recolour a line whose
            // string has not changed.
            if (target.color != colour)
            {
                target.color = colour;
            }
            if (drawn == content)
            {
                return;
            }
            drawn = content;
            target.text = content;
        }

        private static Color ColourForFps(float fps)
        {
            if (fps >= GoodFps) return HudTheme.TextPrimary;
            if (fps >= BadFps) return HudTheme.TextWarning;
            return Bad;
        }

        private static Color ColourForPing(double milliseconds)
        {
            if (milliseconds <= GoodPingMs) return HudTheme.TextPrimary;
            if (milliseconds <= BadPingMs) return HudTheme.TextWarning;
            return Bad;
        }

        private static readonly Color Bad = new Color(1f, 0.42f, 0.38f, 1f);

        private void Build()
        {
            // Built once, and only where text can be drawn.
            if (_frameText != null || !HudTheme.CanDrawText)
            {
                return;
            }
            RectTransform rect = GetComponent<RectTransform>();
            if (rect == null)
            {
                return;
            }

            // Anchored top-right, inset 16 from the side and GearClearance from the top.
            UiFactory.PlaceCorner(rect, new Vector2(1f, 1f), 16f, GearClearance, Width, Height);

            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            canvas.overridePixelPerfect = false;

            _background = gameObject.GetComponent<Image>();
            if (_background == null) _background = gameObject.AddComponent<Image>();
            _background.color = HudTheme.Surface;
            // Not a raycast target, so the HUD never swallows touches meant for controls beneath
            // it.
            _background.raycastTarget = false;

            // The two rows sit at 6 and 32 within the 64-high block.
            _frameText = UiFactory.CreateText(transform, "FrameRate", "— FPS", 0f, 6f, Width - 12f, 26f, 22, TextAnchor.UpperRight);

            _pingText = UiFactory.CreateText(transform, "Ping", "PING —", 0f, 32f, Width - 12f, 26f, 22, TextAnchor.UpperRight);
        }
    }
}
