using System;
using System.Globalization;
using System.Text;

namespace MimeLin.Core
{
    /// <summary>
    /// The handling experiment knobs the pause diagnostics page steps through and
    /// HandlingExperiment writes onto the driven definition. Flags only, no
    /// persistence: these are measurement tools.
    ///
    /// Each knob's default is the value the fleet carries, or zero where the
    /// definition field falls back to the model's own value (such a zero reads
    /// "PADRAO"), so the defaults leave a preset car as it was authored. The one
    /// exception is friction, which differs between presets: its default is the
    /// arena cars' 1.0.
    /// </summary>
    public static class HandlingFlags
    {
        /// <summary>What a zero reads on the knobs whose field falls back to the model's value.</summary>
        private const string Fallback = "PADRAO";

        /// <summary>
        /// One handling setting as the diagnostics page shows it. The first of its
        /// steps is the default.
        /// </summary>
        public sealed class Knob : FlagKnob
        {
            /// <summary>
            /// Id is kept apart from the caption, which is the text the page shows.
            /// </summary>
            internal Knob(string id, string caption, Func<float, string> format, params float[] steps)
                : base(caption, format, RaiseChanged, steps)
            {
                Id = id;
            }

            /// <summary>Short stable name, free of spaces.</summary>
            public string Id { get; }
        }

        /// <summary>Tyre load sensitivity. Zero is the model's 0.2.</summary>
        public static readonly Knob LoadSensitivity = new Knob("LoadSensitivity", "CARGA",
            Number("0.##", Fallback), 0f, 0.1f, 0.3f);

        /// <summary>Front share of the roll stiffness. Zero is the model's 0.45.</summary>
        public static readonly Knob FrontRollShare = new Knob("FrontRollShare", "ROLO FRENTE",
            Number("0.##", Fallback), 0f, 0.35f, 0.55f);

        /// <summary>Slip angle, degrees, over which lateral grip holds its peak. Zero is the model's 12°.</summary>
        public static readonly Knob LateralPlateau = new Knob("LateralPlateau", "PLATO",
            Number("0'°'", Fallback), 0f, 8f, 16f);

        /// <summary>Slip angle, degrees, over which lateral grip falls away. Zero is the model's 30°.</summary>
        public static readonly Knob LateralFalloff = new Knob("LateralFalloff", "QUEDA",
            Number("0'°'", Fallback), 0f, 20f, 40f);

        /// <summary>Sliding grip as a fraction of the static grip; the fleet's 0.9.</summary>
        public static readonly Knob KineticFriction = new Knob("KineticFriction", "CINETICO",
            Number("0.##"), 0.9f, 0.8f, 1f);

        /// <summary>Static friction coefficient; 1.0 is the arena cars' value.</summary>
        public static readonly Knob Friction = new Knob("Friction", "ADERENCIA",
            Number("0.0#"), 1f, 1.15f, 1.3f, 0.85f);

        /// <summary>Differential lock, 0 open to 1 locked; the fleet's open differential.</summary>
        public static readonly Knob DifferentialLock = new Knob("DifferentialLock", "DIFERENCIAL",
            Number("0.##", "ABERTO"), 0f, 0.25f, 0.5f, 1f);

        /// <summary>Longitudinal sliding grip as a fraction of the static grip; the fleet's 1.</summary>
        public static readonly Knob LongitudinalKinetic = new Knob("LongitudinalKinetic", "CINETICO LONG",
            Number("0.##"), 1f, 0.9f, 0.8f);

        /// <summary>Pneumatic trail, centimetres. The fleet has none.</summary>
        public static readonly Knob PneumaticTrail = new Knob("PneumaticTrail", "RASTO",
            Number("0' cm'"), 0f, 2f, 4f);

        /// <summary>Scale on the yaw inertia. Zero is the whole-car scale of 1.</summary>
        public static readonly Knob YawInertia = new Knob("YawInertia", "INERCIA",
            Number("'x'0.##", Fallback), 0f, 0.8f, 1.25f, 1.5f);

        /// <summary>Share of the longitudinal load transfer; the fleet's 1.</summary>
        public static readonly Knob LongitudinalTransfer = new Knob("LongitudinalTransfer", "TRANSF LONG",
            Number("0.##"), 1f, 0.75f, 0.5f);

        /// <summary>Scale on the steering lock set before the experiments.</summary>
        public static readonly Knob SteeringLock = new Knob("SteeringLock", "BATENTE",
            Number("'x'0.##"), 1f, 1.25f, 1.5f, 0.8f);

        /// <summary>Seconds from no brake to full brake; the fleet's 0.16.</summary>
        public static readonly Knob BrakePress = new Knob("BrakePress", "TRAVAO",
            Number("0.00' s'"), 0.16f, 0.08f, 0.3f, 0f);

        /// <summary>Seconds from full brake to none; the fleet's 0.08.</summary>
        public static readonly Knob BrakeRelease = new Knob("BrakeRelease", "SOLTA",
            Number("0.00' s'"), 0.08f, 0.16f, 0f);

        /// <summary>Lever pressure under which the clutch comes back; the definition's 0.33. Zero is the binary clutch.</summary>
        public static readonly Knob ClutchReengagement = new Knob("ClutchReengagement", "REENGATE",
            Number("0.00", "BINARIO"), 0.33f, 0.5f, 0f);

        /// <summary>Slip the ABS chases; the model's 0.15. Zero disables ABS.</summary>
        public static readonly Knob AbsTarget = new Knob("AbsTarget", "ABS",
            Number("0.00", "OFF"), 0.15f, 0.1f, 0.2f, 0f);

        /// <summary>The chassis and tyre knobs, in the order the diagnostics page lays them out.</summary>
        public static readonly Knob[] Chassis =
        {
            LoadSensitivity, FrontRollShare, LateralPlateau, LateralFalloff,
            KineticFriction, Friction, DifferentialLock, LongitudinalKinetic,
            PneumaticTrail, YawInertia, LongitudinalTransfer, SteeringLock
        };

        /// <summary>The brake and clutch knobs, in the order the diagnostics page lays them out.</summary>
        public static readonly Knob[] Brakes =
        {
            BrakePress, BrakeRelease, ClutchReengagement, AbsTarget
        };

        /// <summary>Raised whenever a knob changes through this class.</summary>
        public static event Action Changed;

        /// <summary>Every knob back to its default.</summary>
        public static void Reset()
        {
            bool changed = false;
            for (int i = 0; i < Chassis.Length; i++)
            {
                // Uses |= so every knob is restored. A single event follows at the end.
                changed |= Chassis[i].Restore();
            }

            for (int i = 0; i < Brakes.Length; i++)
            {
                changed |= Brakes[i].Restore();
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        /// <summary>The knobs off their defaults, by their faces; "padrao" when none is.</summary>
        public static string Describe()
        {
            StringBuilder builder = new StringBuilder(96);
            AppendChanged(builder, Chassis);
            AppendChanged(builder, Brakes);
            // The lower-case "padrao" marks that no knob is off its default. The upper-case
            // Fallback text is a single knob's face.
            return builder.Length > 0 ? builder.ToString() : "padrao";
        }

        private static void AppendChanged(StringBuilder builder, Knob[] knobs)
        {
            for (int i = 0; i < knobs.Length; i++)
            {
                if (knobs[i].IsDefault)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append("  ");
                }

                builder.Append(knobs[i].Face);
            }
        }

        private static void RaiseChanged()
        {
            Changed?.Invoke();
        }

        /// <summary>
        /// A face for a plain number. Zero reads <paramref name="zero"/> when one
        /// is given: for the fallback knobs that is the model's own value.
        /// </summary>
        private static Func<float, string> Number(string format, string zero = null)
        {
            // -0 also equals 0f and reads as the zero text.
            return value => value == 0f && zero != null
                ? zero
                : value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
