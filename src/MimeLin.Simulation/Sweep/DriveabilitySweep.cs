/*
 * Replays scripted drives of one vehicle definition on flat, unbounded ground and turns each run
 * into driveability metrics. Every measured step pushes its input through the same chain in the
 * same order: virtual pedal, throttle intent resolution against the pre-step car, steering assist,
 * traction control, state throttle application, and, for the handbrake entry, the hydraulic
 * handbrake, before the car simulation advances one step. Each scenario builds its own context and
 * default-initialised filter, controller and assist state, so no state carries from one scenario
 * into another. The static Composition and PlayerAuthority fields are read when each scenario
 * starts, so set them before measuring.
 */
using MimeLin.Core;
using MimeLin.Simulation.Driver;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation.Sweep;

/// <summary>Headless measurement harness. Replays scripted drives on flat ground through the full input stack
/// and reports driveability metrics, so the steering assist can be parameter-swept.</summary>
public static class DriveabilitySweep
{
    /// <summary>
    /// Every scenario takes its own dt, and its step counts are seconds divided by dt and rounded;
    /// for example, five seconds at dt = 1/120 gives 600 steps.
    /// </summary>
    public const float Dt = SimulationTickClock.FixedDeltaTime;

    /// <summary>The composition under measurement.</summary>
    public static SteeringComposition Composition = SteeringComposition.Blend;

    /// <summary>The player authority passed to the steering-assist settings under measurement.</summary>
    public static float PlayerAuthority = SteeringAssist.DefaultPlayerAuthority;

    public const float FineDt = 1f / 120f;

    /// <summary>
    /// Target body-slip angle in degrees for the entry, hold and exit scenarios. Entry and hold use
    /// its magnitude; drift exit also uses its sign to choose the side it starts sliding on.
    /// </summary>
    public const float DefaultTargetDegrees = 40f;

    public const SteeringAssistLevel DefaultAssist = SteeringAssistLevel.Weak;

    public const TractionControlLevel DefaultTraction = TractionControlLevel.Off;

    public const float DefaultHandbrakeSeconds = 0.30f;
    /// <summary>
    /// Duration of the Gesture steer ramp, kept in seconds so the ramp takes the same time at any
    /// dt; at dt = 1/120 it spans 24 steps.
    /// </summary>
    public const float EntrySteerRampSeconds = 0.20f;

    /// <summary>
    /// Runs the six scenarios one after another, each from a fresh state; only the drift hold uses
    /// the driver skill. The entry figure uses the Gesture style and the hydro entry uses the
    /// default handbrake duration.
    /// </summary>
    public static DriveabilityMeasurement Measure(VehicleDefinition car, DriverSkill skill,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        float targetDegrees = DefaultTargetDegrees, VirtualPedal.Settings pedalTravel = default,
        DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default,
        float dt = Dt)
    {
        return new DriveabilityMeasurement(
            MeasureLaunch(car, assist, traction, pedalTravel, model, controller, dt),
            MeasureCornerExit(car, assist, traction, pedalTravel, model, controller, dt),
            MeasurePowerOverEntry(car, assist, traction, targetDegrees, pedalTravel, model, controller,
                dt, EntryStyle.Gesture),
            MeasureHydroEntry(car, assist, traction, targetDegrees, DefaultHandbrakeSeconds, pedalTravel,
                model, controller, dt),
            MeasureDriftHold(car, skill, assist, traction, targetDegrees, pedalTravel, model,
                controller, dt),
            MeasureDriftExit(car, assist, traction, targetDegrees, pedalTravel, model, controller, dt), dt);
    }

    /// <summary>Launch from rest at full throttle for five seconds. The onset distance is measured from the
    /// coordinates, not integrated from speed, so small speed errors cannot alter the answer.</summary>
    public static LaunchMetrics MeasureLaunch(VehicleDefinition car,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        VirtualPedal.Settings pedalTravel = default, DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt)
    {
        // A fresh context and default states give each run its own pedal, assist, traction and
        // throttle history.
        SimulationContext context = Context(car, dt);
        SteeringAssist.Settings controls = Controls(assist);
        var state = default(SteeringAssist.State);
        var tc = default(TractionControl.State);
        var pedal = default(VirtualPedal.State);
        var throttle = default(StateThrottleInput.State);
        // Starts at rest at the origin with identity rotation; heading0 is the yaw reference for
        // the heading-deviation metric.
        CarState car0 = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
        float heading0 = car0.Rotation.eulerAngles.y;
        Vector3 start = car0.Position;
        float peakSlip = 0f, slipSeconds = 0f, peakDeviation = 0f;
        float onset = -1f, throttleRise = -1f, throttleFull = -1f, firstMotionMilliseconds = -1f;
        bool spin = false;
        int steps = Mathf.RoundToInt(5f / dt);
        for (int i = 0; i < steps; i++)
        {
            // Full throttle with no steer is requested on every step; the stack in between decides
            // how much of it reaches the simulation.
            var fullThrottle = new CarInput(0, 1f, 0f, 0f);
            CarInput afterPedal = VirtualPedalInput.Apply(ref fullThrottle, ref pedalTravel, ref pedal, dt);
            // StateThrottleInput.Apply takes no car state, so what it decides about the car comes
            // through the throttle state resolved here from the pre-step car.
            StateThrottleInput.ResolveIntent(ref afterPedal, in car0, car, model, ref throttle, dt);
            afterPedal = SteeringAssistInput.Apply(ref afterPedal, in car0, car, ref controls, ref state, dt);
            afterPedal = TractionControlInput.Apply(ref afterPedal, in car0, car, traction, ref tc, dt);
            CarInput input = StateThrottleInput.Apply(ref afterPedal, car, model, ref controller, ref throttle, dt);
            float delivered = input.Throttle;
            // Rise and full times are taken at the start of the step, when delivered throttle
            // first reaches 10% and 90%. For example, 10% at step 2 and 90% at step 14 with dt =
            // 1/120 gives a 100 ms rise.
            if (throttleRise < 0 && delivered >= 0.1f) throttleRise = i * dt;
            if (throttleFull < 0 && delivered >= 0.9f) throttleFull = i * dt;
            // The step consumes the car state from before it; its telemetry supplies the wheel
            // slip sampled next.
            car0 = CarSimulation.Step(ref car0, in input, context, out CarStepTelemetry t);
            float slip = DrivenSlipRatio(car, in t);
            peakSlip = Mathf.Max(peakSlip, slip);
            if (slip > EntrySteerRampSeconds) slipSeconds += dt;
            float speed = car0.ForwardSpeed;
            // First motion is stamped at the end of the step, so at dt = 1/120 motion on the very
            // first step reads 8.33 ms.
            if (firstMotionMilliseconds < 0 && speed > 0.1f) firstMotionMilliseconds = (i + 1) * dt * 1000f;
            // The height component is dropped from both points, so the onset distance is the
            // horizontal straight-line distance from the start at the first step when forward
            // speed reaches the threshold.
            if (onset < 0 && speed >= 13.888889f)
                onset = Vector3.Distance(new Vector3(car0.Position.x, 0, car0.Position.z),
                    new Vector3(start.x, 0, start.z));
            // DeltaAngle wraps the difference into ±180, so a heading moving from 0 to 359 degrees
            // counts as 1 degree of deviation, not 359.
            peakDeviation = Mathf.Max(peakDeviation,
                Mathf.Abs(Mathf.DeltaAngle(heading0, car0.Rotation.eulerAngles.y)));
            float bodySlipDegrees = Mathf.Abs(DriverPerception.BodySlipDegrees(in car0));
            // Latches: once body slip reaches 90 degrees, the run counts as a spin even if the car
            // recovers.
            spin |= bodySlipDegrees >= 90f;
        }
        // Rise is 0 when the 10% threshold never fires or the 90% one never fires, since an
        // unreached full time stays at -1, below any rise time.
        float riseMilliseconds = throttleRise >= 0f && throttleFull >= throttleRise
            ? (throttleFull - throttleRise) * 1000f : 0f;
        return new LaunchMetrics(onset, peakSlip, slipSeconds, peakDeviation, spin,
            new ResponseMetrics(firstMotionMilliseconds < 0 ? -1f : firstMotionMilliseconds, riseMilliseconds));
    }

    /// <summary>Corner exit: a two-second rolling setup at part throttle with steer held, then four seconds of
    /// full throttle at the same steer, measuring body slip, driven-wheel slip, speed gain and throttle
    /// delivery.</summary>
    public static CornerExitMetrics MeasureCornerExit(VehicleDefinition car,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        VirtualPedal.Settings pedalTravel = default, DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt)
    {
        SimulationContext context = Context(car, dt);
        SteeringAssist.Settings controls = Controls(assist);
        var state = default(SteeringAssist.State);
        var tc = default(TractionControl.State);
        var pedal = default(VirtualPedal.State);
        var throttle = default(StateThrottleInput.State);
        // Starts rolling with the wheel speeds matched to the road, so the setup begins without
        // longitudinal wheel slip.
        CarState car0 = Rolling(car, 13.888889f);
        int rampSteps = Mathf.RoundToInt(2f / dt);
        int steps = Mathf.RoundToInt(4f / dt);
        for (int i = 0; i < rampSteps; i++)
        {
            // Setup is half steer at 0.35 throttle. Pedal, assist, traction and throttle states
            // carry into the measured phase, so the full-throttle response starts from this
            // settled history.
            var setup = new CarInput(0.5f, 0.35f, 0f, 0f);
            CarInput setupPedal = VirtualPedalInput.Apply(ref setup, ref pedalTravel, ref pedal, dt);
            StateThrottleInput.ResolveIntent(ref setupPedal, in car0, car, model, ref throttle, dt);
            setupPedal = SteeringAssistInput.Apply(ref setupPedal, in car0, car, ref controls, ref state, dt);
            setupPedal = TractionControlInput.Apply(ref setupPedal, in car0, car, traction, ref tc, dt);
            CarInput setupInput = StateThrottleInput.Apply(ref setupPedal, car, model, ref controller, ref throttle, dt);
            car0 = CarSimulation.Step(ref car0, in setupInput, context);
        }
        // Baseline for speed gain and for the first-motion threshold, 0.1 above it.
        float start = car0.ForwardSpeed;
        float peakSlipMagnitude = 0f, peakSlipRatio = 0f;
        bool spin = false;
        float pedalCommandGap = 0f, pedalCommandMax = 0f;
        float gripSum = 0f, driftSum = 0f;
        int pedalCommandSamples = 0;
        float throttleRise = -1f, throttleFull = -1f, firstMotionMilliseconds = -1f;
        // Delivered throttle is rescaled from the setup level 0.35 up to 1.0 into 0..1, so rise is
        // measured over the step from part to full throttle; delivered 0.675 maps to 0.5.
        const float throttleResponseFloor = 0.35f;
        const float throttleResponseSpan = 0.65f;
        for (int i = 0; i < steps; i++)
        {
            var held = new CarInput(0.5f, 1f, 0f, 0f);
            CarInput heldPedal = VirtualPedalInput.Apply(ref held, ref pedalTravel, ref pedal, dt);
            StateThrottleInput.ResolveIntent(ref heldPedal, in car0, car, model, ref throttle, dt);
            heldPedal = SteeringAssistInput.Apply(ref heldPedal, in car0, car, ref controls, ref state, dt);
            heldPedal = TractionControlInput.Apply(ref heldPedal, in car0, car, traction, ref tc, dt);
            CarInput input = StateThrottleInput.Apply(ref heldPedal, car, model, ref controller, ref throttle, dt);
            float delivered = input.Throttle;
            // The gap is how much throttle the stack removed from the full-pedal request on this
            // step; the mean and the maximum over the phase are both reported.
            float gap = Mathf.Abs(held.Throttle - delivered);
            pedalCommandGap += gap;
            pedalCommandMax = Mathf.Max(pedalCommandMax, gap);
            // Weights are read after Apply on the same step, so they describe the state used for
            // this step's delivered throttle.
            gripSum += throttle.Weights.Grip;
            driftSum += throttle.Weights.Drifting;
            pedalCommandSamples++;
            float response = Mathf.Clamp01((delivered - throttleResponseFloor) / throttleResponseSpan);
            if (throttleRise < 0 && response >= 0.1f) throttleRise = i * dt;
            if (throttleFull < 0 && response >= 0.9f) throttleFull = i * dt;
            car0 = CarSimulation.Step(ref car0, in input, context, out CarStepTelemetry t);
            if (firstMotionMilliseconds < 0 && car0.ForwardSpeed > start + 0.1f) firstMotionMilliseconds = (i + 1) * dt * 1000f;
            peakSlipRatio = Mathf.Max(peakSlipRatio, DrivenSlipRatio(car, in t));
            float bodySlipDegrees = Mathf.Abs(DriverPerception.BodySlipDegrees(in car0));
            peakSlipMagnitude = Mathf.Max(peakSlipMagnitude, bodySlipDegrees);
            spin |= bodySlipDegrees >= 90f;
        }
        float speedGain = car0.ForwardSpeed - start;
        float riseMilliseconds = throttleRise >= 0f && throttleFull >= throttleRise
            ? (throttleFull - throttleRise) * 1000f : 0f;
        // Each average divides by the sample count, and the zero-sample guard covers a dt so large
        // that the four-second phase rounds to no steps.
        return new CornerExitMetrics(peakSlipMagnitude, spin, peakSlipRatio, speedGain,
            pedalCommandSamples == 0 ? 0f : pedalCommandGap / pedalCommandSamples,
            new ResponseMetrics(firstMotionMilliseconds < 0 ? -1f : firstMotionMilliseconds, riseMilliseconds),
            pedalCommandSamples == 0 ? 0f : gripSum / pedalCommandSamples,
            pedalCommandSamples == 0 ? 0f : driftSum / pedalCommandSamples,
            pedalCommandMax);
    }

    /// <summary>Power-over entry: a one-second rolling setup at part throttle, then opposite steer with full
    /// throttle and no handbrake.</summary>
    public static DriftEntryMetrics MeasurePowerOverEntry(VehicleDefinition car,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        float targetDegrees = DefaultTargetDegrees, VirtualPedal.Settings pedalTravel = default,
        DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt, EntryStyle style = EntryStyle.Gesture)
    {
        // A zero handbrake duration makes clampSteps zero, so the handbrake is never requested;
        // the hydro trace is discarded.
        return Enter(car, assist, traction, targetDegrees, handbrakeSeconds: 0f,
            pedalTravel, model, controller, dt, out _, style);
    }

    /// <summary>
    /// Runs the same entry as the power-over case, but with the handbrake held for
    /// handbrakeSeconds, and adds the hydraulic handbrake trace to the entry metrics.
    /// </summary>
    public static HydroEntryMetrics MeasureHydroEntry(VehicleDefinition car,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        float targetDegrees = DefaultTargetDegrees, float handbrakeSeconds = DefaultHandbrakeSeconds,
        VirtualPedal.Settings pedalTravel = default, DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt)
    {
        DriftEntryMetrics entry = Enter(car, assist, traction, targetDegrees, handbrakeSeconds,
            pedalTravel, model, controller, dt, out HydroTrace trace);
        return new HydroEntryMetrics(entry, trace.PeakRearNegativeSlip, trace.ApplyTime,
            trace.ReleaseTime, trace.SpeedLoss, trace.Conflict);
    }

    /// <summary>Back-compatible name for the complete handbrake-entry result.</summary>
    public static DriftEntryMetrics MeasureEntry(VehicleDefinition car, SteeringAssistLevel assist,
        TractionControlLevel traction, float targetDegrees, float handbrakeSeconds,
        VirtualPedal.Settings pedalTravel = default, DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt) =>
        Enter(car, assist, traction, targetDegrees, handbrakeSeconds, pedalTravel, model,
            controller, dt, out _);

    /// <summary>
    /// Shared entry run. After a one-second setup, it applies 0.6 steer and full throttle for six
    /// seconds while the handbrake is requested for the first handbrakeSeconds. It measures when
    /// body slip first reaches the target angle, how far it overshoots afterwards, and the
    /// handbrake trace.
    /// </summary>
    private static DriftEntryMetrics Enter(VehicleDefinition car, SteeringAssistLevel assist,
        TractionControlLevel traction, float targetDegrees, float handbrakeSeconds,
        VirtualPedal.Settings pedalTravel, DriveStateModel model,
        StateThrottleController.Settings controller, float dt, out HydroTrace trace,
        EntryStyle style = EntryStyle.Gesture)
    {
        SimulationContext context = Context(car, dt);
        SteeringAssist.Settings controls = Controls(assist);
        var state = default(SteeringAssist.State);
        var tc = default(TractionControl.State);
        var pedal = default(VirtualPedal.State);
        var throttle = default(StateThrottleInput.State);
        // Only this scenario passes input through the hydraulic handbrake, whose state lags the
        // request.
        var brake = default(HydraulicHandbrake.State);
        CarState car0 = Rolling(car, 16.666668f);
        int setupSteps = Mathf.RoundToInt(1f / dt);
        // The setup steps the simulation directly, bypassing the input stack, so every filter and
        // controller state is still at its default when the measured phase begins.
        for (int i = 0; i < setupSteps; i++)
        {
            var setup = new CarInput(0, DefaultHandbrakeSeconds, 0f, 0f);
            car0 = CarSimulation.Step(ref car0, in setup, context);
        }
        // The handbrake request lasts clampSteps; for example, 0.30 s at dt = 1/120 is 36 steps.
        int steps = Mathf.RoundToInt(6f / dt),
            clampSteps = Mathf.RoundToInt(handbrakeSeconds / dt),
            // Gesture: the steer ramp is a fixed wall-clock time, the same at any step rate. Legacy: full
            // opposite steer from the first step.
            rampSteps = Mathf.RoundToInt(EntrySteerRampSeconds / dt);
        float target = Mathf.Abs(targetDegrees);
        float onset = -1f, peakDeviation = 0f, onsetYawRate = 0f, peakSlipRatio = 0f;
        bool spin = false;
        // -1 marks an apply or release time that was never reached. PeakRearNegativeSlip starts at
        // 0, so only negative rear slip lowers it.
        trace = new HydroTrace { ApplyTime = -1f, ReleaseTime = -1f };
        float speedAtArm = car0.ForwardSpeed,
            speed = car0.ForwardSpeed,
            conflictSum = 0f;
        int conflictSamples = 0;
        for (int i = 0; i < steps; i++)
        {
            bool clamped = i < clampSteps;
            // Gesture ramps the steer linearly to 0.6 by the last ramp step; with rampSteps = 24,
            // step i = 5 gets 0.6 × 6/24 = 0.15. Legacy, or a dt so large that the ramp rounds to
            // zero steps, gets full steer at once.
            float entrySteerAmplitude = style == EntryStyle.Legacy || rampSteps <= 0
                ? 0.6f
                : 0.6f * Mathf.Clamp01((float)(i + 1) / rampSteps);
            var entryInput = new CarInput(entrySteerAmplitude, 1f, 0, clamped ? 1f : 0);
            CarInput afterPedal = VirtualPedalInput.Apply(ref entryInput, ref pedalTravel, ref pedal, dt);
            StateThrottleInput.ResolveIntent(ref afterPedal, in car0, car, model, ref throttle, dt);
            afterPedal = SteeringAssistInput.Apply(ref afterPedal, in car0, car,
                ref controls, ref state, dt);
            afterPedal = TractionControlInput.Apply(ref afterPedal, in car0, car, traction, ref tc, dt);
            CarInput input = StateThrottleInput.Apply(ref afterPedal, car, model, ref controller, ref throttle, dt);
            // The handbrake stage runs after the throttle stack, so its lagged output is what the
            // simulation and the apply and release timings see.
            CarInput held = HydraulicHandbrakeInput.Apply(ref input, car, ref brake, dt);
            float commanded = held.Handbrake;
            // Apply time is counted from the start of the measured phase. Release time is counted
            // from the first unclamped step; with clampSteps = 36, a command that falls to 0.1 at
            // i = 40 reads 5 × dt.
            if (clamped && trace.ApplyTime < 0 && commanded >= 0.9f) trace.ApplyTime = (i + 1) * dt;
            if (!clamped && trace.ReleaseTime < 0 && commanded <= 0.1f)
                trace.ReleaseTime = (i + 1 - clampSteps) * dt;
            car0 = CarSimulation.Step(ref car0, in held, context, out CarStepTelemetry t);
            peakSlipRatio = Mathf.Max(peakSlipRatio,
                DrivenSlipRatio(car, in t));
            trace.PeakRearNegativeSlip = Mathf.Min(trace.PeakRearNegativeSlip,
                Mathf.Min(t.RearLeft.SlipRatio, t.RearRight.SlipRatio));
            // Tracks the lowest forward speed over the whole run; speed loss is the drop from the
            // speed at arming to that minimum.
            speed = Mathf.Min(speed, car0.ForwardSpeed);
            if (clamped)
            {
                // While the handbrake is requested, records the ratio of rear drive torque to rear
                // brake torque. The 0.001 floor skips near-zero division; drive 200 against brake
                // 800 adds 0.25 to the mean.
                float brakeTorque = Mathf.Abs(t.RearLeft.BrakeTorque) + Mathf.Abs(t.RearRight.BrakeTorque),
                    drive = Mathf.Abs(t.RearLeft.DriveTorque) + Mathf.Abs(t.RearRight.DriveTorque);
                if (brakeTorque > 0.001f) { conflictSum += drive / brakeTorque; conflictSamples++; }
            }
            float angle = Mathf.Abs(DriverPerception.BodySlipDegrees(in car0));
            spin |= angle >= 90f;
            // Onset is the end of the first step whose body-slip magnitude reaches the target, and
            // the yaw rate is captured at that step.
            if (onset < 0 && angle >= target)
            {
                onset = (i + 1) * dt;
                onsetYawRate = Mathf.Abs(car0.YawRateDegreesPerSecond);
            }
            // The peak counts only from onset onward, so slip during the approach cannot count as
            // overshoot.
            if (onset >= 0) peakDeviation = Mathf.Max(peakDeviation, angle);
        }
        trace.SpeedLoss = speedAtArm - speed;
        trace.Conflict = conflictSamples == 0 ? 0f : conflictSum / conflictSamples;
        bool never = onset < 0f;
        // Overshoot is the peak above the target, floored at zero; peak 48 against target 40 gives
        // 8. A run that never reaches the target reports 0.
        return new DriftEntryMetrics(target, onset,
            never ? 0f : Mathf.Max(0f, peakDeviation - target), onsetYawRate, never, peakSlipRatio,
            spin);
    }

    /// <summary>How a sweep run enters the drift. <see cref="Gesture"/> ramps the opposite steer in over
    /// <see cref="EntrySteerRampSeconds"/>; <see cref="Legacy"/> applies full-amplitude opposite steer from the
    /// first step.</summary>
    public enum EntryStyle
    {
        Gesture,
        Legacy,
    }

    /// <summary>
    /// Collects the hydraulic handbrake figures inside Enter so callers that do not need them can
    /// discard the out value.
    /// </summary>
    private struct HydroTrace
    {
        /// <summary>
        /// Most negative slip ratio seen on either rear wheel, or 0 if neither ever went negative.
        /// </summary>
        public float PeakRearNegativeSlip;
        /// <summary>
        /// Seconds from the start of the measured phase to the end of the step when the delivered
        /// handbrake first reached 0.9.
        /// </summary>
        public float ApplyTime;
        /// <summary>
        /// Seconds from the end of the request to the end of the step when the delivered handbrake
        /// first fell to 0.1.
        /// </summary>
        public float ReleaseTime;
        public float SpeedLoss;
        /// <summary>
        /// Mean rear drive-to-brake torque ratio over the handbrake-requested steps that had
        /// measurable brake torque.
        /// </summary>
        public float Conflict;
    }

    /// <summary>Drift hold: a one-second coast at speed, then the driver model steers and throttles toward the
    /// target angle for twenty seconds, with the handbrake pulled briefly at the start.</summary>
    public static DriftHoldMetrics MeasureDriftHold(VehicleDefinition car, DriverSkill skill,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        float targetDegrees = DefaultTargetDegrees, VirtualPedal.Settings pedalTravel = default,
        DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt,
        System.Action<DriftHoldSample> trace = null)
    {
        SimulationContext context = Context(car, dt);
        SteeringAssist.Settings controls = Controls(assist);
        var state = default(SteeringAssist.State);
        var tc = default(TractionControl.State);
        var pedal = default(VirtualPedal.State);
        var throttle = default(StateThrottleInput.State);
        // The driver model closes the loop. On each step it turns the perceived body slip and
        // front-axle gauge into steer and throttle aimed at the target angle.
        var driverModel = new DriverModel(skill, DriverPolicy.VelocityVector, dt) { TargetDegrees = targetDegrees };
        CarState car0 = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
        // Sets only the body velocity; the following second runs with neutral input straight
        // through the simulation.
        car0.LinearVelocity = new Vector3(0f, 0f, 16.666668f);
        int setupSteps = Mathf.RoundToInt(1f / dt);
        for (int i = 0; i < setupSteps; i++)
        {
            var coast = CarInput.Neutral;
            car0 = CarSimulation.Step(ref car0, in coast, context);
        }
        int steps = Mathf.RoundToInt(20f / dt);
        // The handbrake is requested for the first 0.6 seconds of the hold, to start the slide.
        int holdSteps = Mathf.RoundToInt(0.6f / dt);
        float held = 0f, longestHeld = 0f, maximum = 0f, angleSum = 0f, angleSquareSum = 0f, pedalSum = 0f, gripSum = 0f, driftSum = 0f;
        bool spun = false;
        int admitted = 0;
        for (int i = 0; i < steps; i++)
        {
            // The driver reads the car state from before the step, as a player would see it.
            float angle = DriverPerception.BodySlipDegrees(in car0);
            float gauge = DriverPerception.FrontAxleTravelDegrees(in car0, car);
            var composedBase = new CarInput(
                driverModel.Steer(angle, gauge, car.MaximumSteeringAngleDegrees, 0f),
                driverModel.Throttle(angle), 0f, i < holdSteps ? 1f : 0f);

            CarInput afterPedal = VirtualPedalInput.Apply(ref composedBase, ref pedalTravel, ref pedal, dt);
            StateThrottleInput.ResolveIntent(ref afterPedal, in car0, car, model, ref throttle, dt);
            CarInput afterShaping = SteeringAssistInput.Apply(ref afterPedal, in car0, car, ref controls, ref state, dt);
            afterShaping = TractionControlInput.Apply(ref afterShaping, in car0, car, traction, ref tc, dt);
            CarInput input = StateThrottleInput.Apply(ref afterShaping, car, model, ref controller, ref throttle, dt);
            // Accumulates how far the delivered throttle differs from what the driver model asked
            // for, averaged over all steps at the end.
            pedalSum += Mathf.Abs(composedBase.Throttle - input.Throttle);
            gripSum += throttle.Weights.Grip;
            driftSum += throttle.Weights.Drifting;
            car0 = CarSimulation.Step(ref car0, in input, context, out CarStepTelemetry t);

            // Read again after the step, so the statistics describe the state the inputs produced.
            angle = DriverPerception.BodySlipDegrees(in car0);
            float slipMagnitude = Mathf.Abs(angle);
            maximum = Mathf.Max(maximum, slipMagnitude);
            angleSum += slipMagnitude;
            angleSquareSum += slipMagnitude * slipMagnitude;
            admitted++;
            spun |= slipMagnitude >= 90f;
            // Admissible means within ±15 degrees of the target's magnitude, for example 25 to 55
            // degrees for a target of 40. Leaving the band resets the current run, so longestHeld
            // is the longest unbroken stretch.
            bool admissible = Mathf.Abs(slipMagnitude - Mathf.Abs(targetDegrees)) <= 15f;
            if (admissible) { held += dt; longestHeld = Mathf.Max(longestHeld, held); }
            else held = 0f;
            if (trace != null)
            {
                // The velocity component along the car's local +X axis is what the sample reports
                // as lateral speed.
                Vector3 forward = car0.Rotation * Vector3.right;
                float lateral = Vector3.Dot(car0.LinearVelocity, forward);
                // One sample per step goes to the optional callback, with the driver's request,
                // each stage's output, the throttle-state weights, the rear tyre forces and
                // torques, and the assist diagnostics.
                trace(new DriftHoldSample(i, i * dt,
                    composedBase.Steer, composedBase.Throttle, composedBase.Handbrake,
                    afterPedal.Throttle, afterShaping.Steer, afterShaping.Throttle,
                    throttle.Intent.Acknowledged, throttle.Intent.Source,
                    throttle.Weights.Grip, throttle.Weights.StartDrift, throttle.Weights.Drifting,
                    DriverPerception.BodySlipDegrees(in car0), throttle.Raw.BodySlipRatePerSecond,
                    car0.YawRateDegreesPerSecond, car0.ForwardSpeed, lateral,
                    throttle.Raw.DrivenSlipRatio,
                    t.RearLeft.LongitudinalForce + t.RearRight.LongitudinalForce,
                    t.RearLeft.LateralForce + t.RearRight.LateralForce,
                    t.RearLeft.DriveTorque + t.RearRight.DriveTorque,
                    t.RearLeft.BrakeTorque + t.RearRight.BrakeTorque,
                    t.Gear, state.AssistDelta, throttle.Decision.ActiveLimit,
                    admissible, state.DiagnosticShaped, state.DiagnosticTarget,
                    state.DiagnosticTrim, state.DiagnosticAuthority,
                    DriverPerception.FrontAxleTravelDegrees(in car0, car)));
            }
        }
        float mean = admitted == 0 ? 0f : angleSum / admitted;
        // Variance is taken as the mean of squares minus the squared mean, floored at zero against
        // rounding. Angles of 30 and 50 give mean 40, mean square 1700, variance 100 and standard
        // deviation 10.
        float variance = admitted == 0 ? 0f : Mathf.Max(0f, angleSquareSum / admitted - mean * mean);
        return new DriftHoldMetrics(longestHeld, mean, Mathf.Sqrt(variance), maximum,
            admitted == 0 ? 0f : pedalSum / admitted, spun,
            admitted == 0 ? 0f : gripSum / admitted, admitted == 0 ? 0f : driftSum / admitted);
    }

    /// <summary>Drift exit: start sideways at the target angle and release every input, measuring how the slip
    /// decays and when the rear settles.</summary>
    public static DriftExitMetrics MeasureDriftExit(VehicleDefinition car,
        SteeringAssistLevel assist = DefaultAssist, TractionControlLevel traction = DefaultTraction,
        float targetDegrees = DefaultTargetDegrees, VirtualPedal.Settings pedalTravel = default,
        DriveStateModel model = DriveStateModel.Three,
        StateThrottleController.Settings controller = default, float dt = Dt)
    {
        SimulationContext context = Context(car, dt);
        SteeringAssist.Settings controls = Controls(assist);
        var state = default(SteeringAssist.State);
        var tc = default(TractionControl.State);
        var pedal = default(VirtualPedal.State);
        var throttle = default(StateThrottleInput.State);
        float v0 = 13.888889f;
        CarState car0 = Rolling(car, v0);
        // A zero target is treated as positive, so the car still starts on a definite side.
        float direction = Mathf.Sign(targetDegrees == 0f ? 1f : targetDegrees);
        // Start already at the target angle, yawing as on a steady circle.
        car0.Rotation = Quaternion.Euler(0f, -Mathf.Abs(targetDegrees) * direction, 0f);
        // A yaw rate of v0/12 matches steady motion on a 12-unit-radius circle, about 1.157 with
        // v0 = 13.888889, signed to the slide direction.
        car0.AngularVelocity = new Vector3(0f, direction * (-v0 / 12f), 0f);
        // The sign of the perceived slip defines the entry side; a reading of exactly zero falls
        // back to positive, so the counter-slip test always has a direction.
        float entryYawSign = Mathf.Sign(DriverPerception.BodySlipDegrees(in car0));
        if (Mathf.Approximately(entryYawSign, 0f)) entryYawSign = 1f;
        int steps = Mathf.RoundToInt(5f / dt);
        int settleSteps = Mathf.RoundToInt(0.25f / dt);
        float onset = -1f, peakCounterDegrees = 0f, peakCounterYawRate = 0f, settle = -1f;
        int freeSteps = 0;
        bool spun = false;
        for (int i = 0; i < steps; i++)
        {
            var released = CarInput.Neutral;
            CarInput afterPedal = VirtualPedalInput.Apply(ref released, ref pedalTravel, ref pedal, dt);
            StateThrottleInput.ResolveIntent(ref afterPedal, in car0, car, model, ref throttle, dt);
            afterPedal = SteeringAssistInput.Apply(ref afterPedal, in car0, car,
                ref controls, ref state, dt);
            afterPedal = TractionControlInput.Apply(ref afterPedal, in car0, car, traction, ref tc, dt);
            CarInput input = StateThrottleInput.Apply(ref afterPedal, car, model, ref controller, ref throttle, dt);
            car0 = CarSimulation.Step(ref car0, in input, context, out CarStepTelemetry t);
            float angle = DriverPerception.BodySlipDegrees(in car0);
            spun |= Mathf.Abs(angle) >= 90f;
            // Recovery onset is the end of the first step with body slip within 5 degrees of
            // straight.
            if (onset < 0 && Mathf.Abs(angle) <= 5f) onset = (i + 1) * dt;
            // Positive counter values are slip or yaw to the side opposite the entry, meaning the
            // car swung past straight.
            float counter = -entryYawSign * angle;
            if (counter > 0f) peakCounterDegrees = Mathf.Max(peakCounterDegrees, counter);
            float angularSpeed = -entryYawSign * car0.YawRateDegreesPerSecond;
            if (angularSpeed > 0f) peakCounterYawRate = Mathf.Max(peakCounterYawRate, angularSpeed);
            // Counts consecutive steps with neither rear tyre at its friction limit. Settle time
            // is the start of the first run lasting 0.25 s; reaching 30 steps at i = 100 with dt =
            // 1/120 gives 71/120 s.
            freeSteps = (t.RearLeft.FrictionSaturated || t.RearRight.FrictionSaturated) ? 0 : freeSteps + 1;
            if (settle < 0 && freeSteps >= settleSteps) settle = (i + 1 - settleSteps) * dt;
        }
        // The last flag is also set when the counter-swing reaches 15 degrees, even without a full
        // spin.
        return new DriftExitMetrics(onset, peakCounterDegrees, peakCounterYawRate, settle,
            spun || peakCounterDegrees >= 15f);
    }

    /// <summary>
    /// Flat ground with no bounds and gravity of 9.81 downward along Y, at the step size the
    /// scenario uses.
    /// </summary>
    private static SimulationContext Context(VehicleDefinition car, float dt) =>
        new(car, FlatGroundProbe.Unbounded(), dt, new Vector3(0f, -9.81f, 0f), 0.05f, false, true);

    /// <summary>
    /// All assist tuning stays at its defaults except the level argument and the two static fields,
    /// which are read at each call.
    /// </summary>
    private static SteeringAssist.Settings Controls(SteeringAssistLevel assist) =>
        new(assist, SteeringAssist.DefaultGamma, SteeringAssist.DefaultSteerSpeed, SteeringAssist.DefaultSpeedSensitivity,
            SteeringAssist.DefaultTargetSlipAngle, SteeringAssist.DefaultCountersteerResponse, Composition, PlayerAuthority);

    /// <summary>
    /// Spins every wheel at speed divided by its radius, so the car rolls with zero longitudinal
    /// slip; 13.888889 on a 0.33 radius gives about 42.09. Wheel indices 0 to 3 are cast to
    /// WheelId.
    /// </summary>
    private static CarState Rolling(VehicleDefinition car, float speed)
    {
        CarState rolling = CarState.AtRest(car, Vector3.zero, Quaternion.identity);
        rolling.LinearVelocity = new Vector3(0f, 0f, speed);
        for (int wheel = 0; wheel < 4; wheel++)
            rolling.WheelAngularVelocity[wheel] = speed / car.RadiusFor((WheelId)wheel);
        return rolling;
    }

    /// <summary>
    /// Front-wheel drive reads the front wheels; every other drivetrain reads the rear. Each case
    /// reports the larger absolute slip ratio of the pair.
    /// </summary>
    private static float DrivenSlipRatio(VehicleDefinition car, in CarStepTelemetry telemetry) =>
        car.Drivetrain == Drivetrain.FrontWheelDrive
            ? Mathf.Max(Mathf.Abs(telemetry.FrontLeft.SlipRatio), Mathf.Abs(telemetry.FrontRight.SlipRatio))
            : Mathf.Max(Mathf.Abs(telemetry.RearLeft.SlipRatio), Mathf.Abs(telemetry.RearRight.SlipRatio));
}
