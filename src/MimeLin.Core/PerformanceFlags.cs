using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MimeLin.Core
{
    /// <summary>
    /// Switches that take a costly feature out of play one at a time, so its
    /// share of the frame can be measured. The efficiency panel and the pause
    /// diagnostics edit them; the paint surface, the tyre smoke and the camera
    /// read them. Flags only, no persistence.
    ///
    /// The defaults are everything on, at full render scale, with the overhead
    /// camera and the smoke as the game shows it.
    /// </summary>
    public static class PerformanceFlags
    {
        /// <summary>How many camera framings <see cref="CameraFraming"/> cycles through.</summary>
        private const int FramingCount = 3;

        private const float DefaultRenderScale = 1f;
        /// <summary>
        /// The game's smoke runs at 1.5, not 1. Reset and Describe compare against this constant.
        /// </summary>
        private const float DefaultSmokeMultiplier = 1.5f;
        private const float DefaultSmokeSizeMultiplier = 1f;

        private static bool _paintQuad = true;
        private static bool _paintStamping = true;
        private static bool _arenaDressing = true;
        private static bool _runoffGround = true;
        private static bool _scoreHud = true;
        private static float _renderScale = DefaultRenderScale;
        /// <summary>
        /// Zero is the overhead framing, the default.
        /// </summary>
        private static int _cameraFraming;
        private static float _smokeMultiplier = DefaultSmokeMultiplier;
        private static float _smokeSizeMultiplier = DefaultSmokeSizeMultiplier;

        /// <summary>Raised whenever a setting changes through this class.</summary>
        public static event Action Changed;

        /// <summary>Whether the painted quad over the arena floor is drawn.</summary>
        public static bool PaintQuad
        {
            get => _paintQuad;
            set => Set(ref _paintQuad, value);
        }

        /// <summary>Whether paint stamps are rasterised into the paint texture.</summary>
        public static bool PaintStamping
        {
            get => _paintStamping;
            set => Set(ref _paintStamping, value);
        }

        /// <summary>Whether the arena's decoration is shown.</summary>
        public static bool ArenaDressing
        {
            get => _arenaDressing;
            set => Set(ref _arenaDressing, value);
        }

        /// <summary>Whether the run-off ground around the arena is shown.</summary>
        public static bool RunoffGround
        {
            get => _runoffGround;
            set => Set(ref _runoffGround, value);
        }

        /// <summary>Whether the score HUD is shown.</summary>
        public static bool ScoreHud
        {
            get => _scoreHud;
            set => Set(ref _scoreHud, value);
        }

        /// <summary>Share of the screen resolution the scene renders at; 1 is full.</summary>
        public static float RenderScale
        {
            get => _renderScale;
            set => Set(ref _renderScale, value);
        }

        /// <summary>
        /// The camera in use, as the camera's framing number: 0 overhead, 1 chase,
        /// 2 drone. Other values wrap into that range.
        /// </summary>
        public static int CameraFraming
        {
            get => _cameraFraming;
            // C#'s % keeps the sign, so -1 % 3 is -1, and the second pass maps it to 2. A value of
            // 4 becomes 1.
            set => Set(ref _cameraFraming, ((value % FramingCount) + FramingCount) % FramingCount);
        }

        /// <summary>Scale on the tyre smoke's emission rate.</summary>
        public static float SmokeMultiplier
        {
            get => _smokeMultiplier;
            set => Set(ref _smokeMultiplier, value);
        }

        /// <summary>Scale on the tyre smoke's puff size.</summary>
        public static float SmokeSizeMultiplier
        {
            get => _smokeSizeMultiplier;
            set => Set(ref _smokeSizeMultiplier, value);
        }

        /// <summary>The caption of a <see cref="CameraFraming"/> value.</summary>
        public static string CameraFramingName(int framing)
        {
            switch (framing)
            {
                case 0: return "TOPO";
                case 1: return "ATRAS";
                case 2: return "DRONE";
                // Reached only by a direct call with an out-of-range number. The setter keeps the
                // field between 0 and 2.
                default: return framing.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Everything back on, at its default.</summary>
        public static void Reset()
        {
            // Compared before the fields are overwritten, so the event fires only if something
            // really moved.
            bool changed = !_paintQuad
                           || !_paintStamping
                           || !_arenaDressing
                           || !_runoffGround
                           || !_scoreHud
                           || _renderScale != DefaultRenderScale
                           || _cameraFraming != 0
                           || _smokeMultiplier != DefaultSmokeMultiplier
                           || _smokeSizeMultiplier != DefaultSmokeSizeMultiplier;

            // The fields are written directly, bypassing Set, so one event covers the whole reset.
            _paintQuad = true;
            _paintStamping = true;
            _arenaDressing = true;
            _runoffGround = true;
            _scoreHud = true;
            _renderScale = DefaultRenderScale;
            _cameraFraming = 0;
            _smokeMultiplier = DefaultSmokeMultiplier;
            _smokeSizeMultiplier = DefaultSmokeSizeMultiplier;

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>The settings off their defaults; "tudo padrao" when none is.</summary>
        public static string Describe()
        {
            StringBuilder builder = new StringBuilder(96);
            AppendOff(builder, _paintQuad, "quad");
            AppendOff(builder, _paintStamping, "stamp");
            AppendOff(builder, _arenaDressing, "decoracao");
            AppendOff(builder, _runoffGround, "run-off");
            AppendOff(builder, _scoreHud, "placar");
            if (_renderScale != DefaultRenderScale)
            {
                // The invariant culture keeps the decimal point the same on every locale.
                Append(builder, "escala " + _renderScale.ToString("0.0#", CultureInfo.InvariantCulture));
            }

            if (_cameraFraming != 0)
            {
                Append(builder, "camara " + CameraFramingName(_cameraFraming).ToLowerInvariant());
            }

            if (_smokeMultiplier != DefaultSmokeMultiplier)
            {
                Append(builder, "fumaca x" + _smokeMultiplier.ToString("0.0#", CultureInfo.InvariantCulture));
            }

            if (_smokeSizeMultiplier != DefaultSmokeSizeMultiplier)
            {
                Append(builder, "fumaca tam x" + _smokeSizeMultiplier.ToString("0.0#", CultureInfo.InvariantCulture));
            }

            return builder.Length > 0 ? builder.ToString() : "tudo padrao";
        }

        private static void AppendOff(StringBuilder builder, bool on, string name)
        {
            if (!on)
            {
                Append(builder, name + " off");
            }
        }

        private static void Append(StringBuilder builder, string item)
        {
            if (builder.Length > 0)
            {
                builder.Append("  ");
            }

            builder.Append(item);
        }

        private static void Set<T>(ref T field, T value)
        {
            // The default comparer uses float.Equals, so NaN equals NaN here, unlike ==. Writing
            // NaN twice raises Changed once.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            Changed?.Invoke();
        }
    }
}
