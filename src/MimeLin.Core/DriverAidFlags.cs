using System;
using System.Globalization;
using System.Text;

namespace MimeLin.Core
{
    /// <summary>
    /// Switches for the driver aids that sit between the raw intent and the car:
    /// the virtual throttle pedal, the drive-state throttle model and the
    /// hydraulic handbrake ramp. DriverAidChain and HydraulicHandbrakeInput read
    /// them every tick; the pause diagnostics page edits them. Flags only, no
    /// persistence: these are measurement tools.
    ///
    /// The defaults leave every aid off, which is the input the game shipped
    /// with: an instant pedal, the state model disabled (the throttle passes
    /// through untouched) and the handbrake at the rates each car authors.
    /// </summary>
    public static class DriverAidFlags
    {
        /// <summary>
        /// One aid setting as the diagnostics page shows it. The first of its
        /// steps is the default, and a value of zero is the aid switched off.
        /// </summary>
        public sealed class Knob : FlagKnob
        {
            /// <summary>
            /// RaiseChanged is handed down so that Advance on the page raises this class's Changed.
            /// </summary>
            internal Knob(string caption, Func<float, string> format, params float[] steps)
                : base(caption, format, RaiseChanged, steps)
            {
            }
        }

        /// <summary>
        /// Share of the pedal hypothesis' travel: zero is the digital pedal, one
        /// is <see cref="VirtualPedal.Settings.Hypothesis"/>.
        /// </summary>
        private static readonly Knob PedalKnob = new Knob("PEDAL", FormatPedal, 0f, 1f);

        /// <summary>
        /// The drive-state model, as its number in <see cref="DriveStateModel"/>;
        /// every model the enum declares is a step, Off first.
        /// </summary>
        private static readonly Knob StateModelKnob = new Knob("ESTADO", FormatStateModel, StateModelSteps());

        /// <summary>
        /// Handbrake apply rate, per second, while the hydraulic ramp is on. Zero
        /// leaves the car's own authored rates in force.
        /// </summary>
        public static readonly Knob HydraulicRamp = new Knob("HIDRO", FormatRamp,
            HydraulicHandbrake.Instant, HydraulicHandbrake.HypothesisApplyPerSecond);

        /// <summary>Every aid knob, in the order the diagnostics page lays them out.</summary>
        public static readonly Knob[] All = { PedalKnob, StateModelKnob, HydraulicRamp };

        // The named sets, one value per knob of All. The test baseline is what the
        // headless driveability sweep measures: the digital pedal, the state
        // model on and the handbrake at the car's rates. Published is every aid
        // at its named hypothesis.
        private static readonly float[] TestBaselineValues =
        {
            0f, (float)DriveStateModel.Three, HydraulicHandbrake.Instant
        };

        private static readonly float[] PublishedValues =
        {
            1f, (float)DriveStateModel.Three, HydraulicHandbrake.HypothesisApplyPerSecond
        };

        /// <summary>Raised whenever a knob changes through this class.</summary>
        public static event Action Changed;

        /// <summary>How fast the throttle pedal travels.</summary>
        public static VirtualPedal.Settings PedalTravel
        {
            get
            {
                // Share scales rise and fall alike. A share of 0.5 would halve both times, and 1
                // gives the hypothesis unchanged. Zero or below is the digital pedal.
                float share = PedalKnob.Value;
                if (share <= 0f)
                {
                    return VirtualPedal.Settings.Digital;
                }

                VirtualPedal.Settings hypothesis = VirtualPedal.Settings.Hypothesis;
                return new VirtualPedal.Settings(hypothesis.RiseSeconds * share, hypothesis.FallSeconds * share);
            }
        }

        /// <summary>The drive-state model the throttle controller runs.</summary>
        public static DriveStateModel StateModel => (DriveStateModel)(int)StateModelKnob.Value;

        /// <summary>Whether the aid behind <paramref name="knob"/> is switched on.</summary>
        public static bool IsActive(Knob knob)
        {
            // A null knob reads as off.
            return knob != null && knob.Value != 0f;
        }

        /// <summary>Every aid back to its default: all off.</summary>
        public static void Reset()
        {
            bool changed = false;
            for (int i = 0; i < All.Length; i++)
            {
                // Uses |= so every knob is restored, even after one has already changed. The
                // single event is raised at the end.
                changed |= All[i].Restore();
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        /// <summary>The set the headless driveability sweep measures.</summary>
        public static void ApplyTestBaseline()
        {
            Apply(TestBaselineValues);
        }

        /// <summary>Every aid at its named hypothesis.</summary>
        public static void ApplyPublished()
        {
            Apply(PublishedValues);
        }

        /// <summary>
        /// The name of the set in force and every knob's value, short enough for
        /// a log line, so two runs can be told apart.
        /// </summary>
        public static string Signature()
        {
            // Published is tested before the test baseline, and both before the defaults. "misto"
            // covers every other mix.
            string set = Matches(PublishedValues) ? "publicado"
                : Matches(TestBaselineValues) ? "base de teste"
                : IsAllDefault() ? "padrao"
                : "misto";
            // The invariant culture keeps the decimal point fixed, so log lines from different
            // locales compare.
            return string.Format(CultureInfo.InvariantCulture, "ajudas {0} [P{1:0.##} E{2} H{3:0.#}]",
                set, PedalKnob.Value, (int)StateModel, HydraulicRamp.Value);
        }

        /// <summary>The aids switched on, by their faces; "nenhuma" when none is.</summary>
        public static string Describe()
        {
            StringBuilder builder = new StringBuilder(64);
            for (int i = 0; i < All.Length; i++)
            {
                if (!IsActive(All[i]))
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append("  ");
                }

                builder.Append(All[i].Face);
            }

            return builder.Length > 0 ? builder.ToString() : "nenhuma";
        }

        private static void Apply(float[] values)
        {
            bool changed = false;
            // Bounded by both lengths. A shorter set leaves the remaining knobs where they are,
            // and a value that is not one of a knob's steps leaves that knob unchanged.
            for (int i = 0; i < All.Length && i < values.Length; i++)
            {
                changed |= All[i].Select(values[i]);
            }

            if (changed)
            {
                RaiseChanged();
            }
        }

        private static bool Matches(float[] values)
        {
            // A shorter set matches on its leading knobs alone.
            for (int i = 0; i < All.Length && i < values.Length; i++)
            {
                if (All[i].Value != values[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsAllDefault()
        {
            for (int i = 0; i < All.Length; i++)
            {
                if (!All[i].IsDefault)
                {
                    return false;
                }
            }

            return true;
        }

        private static void RaiseChanged()
        {
            Changed?.Invoke();
        }

        private static float[] StateModelSteps()
        {
            // Enum.GetValues orders by numeric value, so step 0, the default, is the model with
            // the lowest number.
            Array models = Enum.GetValues(typeof(DriveStateModel));
            float[] steps = new float[models.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                steps[i] = (float)(DriveStateModel)models.GetValue(i);
            }

            return steps;
        }

        private static string FormatPedal(float share)
        {
            if (share <= 0f)
            {
                return "DIGITAL";
            }

            VirtualPedal.Settings hypothesis = VirtualPedal.Settings.Hypothesis;
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00}/{1:0.00}s",
                hypothesis.RiseSeconds * share, hypothesis.FallSeconds * share);
        }

        private static string FormatStateModel(float model)
        {
            return ((DriveStateModel)(int)model).ToString().ToUpperInvariant();
        }

        private static string FormatRamp(float applyPerSecond)
        {
            // Zero or below reads "CARRO": the car's authored rates.
            return applyPerSecond > 0f
                ? applyPerSecond.ToString("0.#", CultureInfo.InvariantCulture) + "/s"
                : "CARRO";
        }
    }
}
