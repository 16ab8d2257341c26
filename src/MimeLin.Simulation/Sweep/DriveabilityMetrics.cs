using MimeLin.Core;

namespace MimeLin.Simulation.Sweep;

/// <summary>The six driveability measurements of one car, taken at one step length.</summary>
public readonly struct DriveabilityMeasurement
{
    public readonly LaunchMetrics Launch;
    public readonly CornerExitMetrics CornerExit;
    public readonly DriftEntryMetrics PowerOverEntry;
    public readonly HydroEntryMetrics HydroEntry;
    public readonly DriftHoldMetrics DriftHold;
    public readonly DriftExitMetrics DriftExit;
    /// <summary>
    /// The step length all six measurements ran at, so results taken at different step rates can be
    /// told apart.
    /// </summary>
    public readonly float Dt;

    public DriveabilityMeasurement(LaunchMetrics launch, CornerExitMetrics cornerExit,
        DriftEntryMetrics powerOverEntry, HydroEntryMetrics hydroEntry, DriftHoldMetrics driftHold,
        DriftExitMetrics driftExit, float dt)
    {
        Launch = launch;
        CornerExit = cornerExit;
        PowerOverEntry = powerOverEntry;
        HydroEntry = hydroEntry;
        DriftHold = driftHold;
        DriftExit = driftExit;
        Dt = dt;
    }
}

/// <summary>How quickly the delivered throttle answers: first motion and the 10-90% rise, in milliseconds
/// (-1 when it never moved).</summary>
public readonly struct ResponseMetrics
{
    public readonly float FirstMotionMilliseconds;
    /// <summary>
    /// Time between delivered throttle first reaching 10% and 90% of its span. It is 0, not -1,
    /// when either level was never reached.
    /// </summary>
    public readonly float RiseMilliseconds;

    public ResponseMetrics(float firstMotionMilliseconds, float riseMilliseconds)
    {
        FirstMotionMilliseconds = firstMotionMilliseconds;
        RiseMilliseconds = riseMilliseconds;
    }
}

/// <summary>Launch from rest: the distance to 50 km/h (-1 if never), driven-wheel slip, seconds of
/// excess slip, heading deviation in degrees and whether it spun.</summary>
public readonly struct LaunchMetrics
{
    /// <summary>
    /// Horizontal distance from the start when forward speed first reaches 13.888889 m/s. It is -1
    /// if that speed is not reached within five seconds.
    /// </summary>
    public readonly float OnsetDistance;
    public readonly float PeakSlipRatio;
    public readonly float SlipSeconds;
    /// <summary>
    /// Largest absolute yaw change from the start heading, in degrees, wrapped so it never exceeds
    /// 180.
    /// </summary>
    public readonly float PeakHeadingDeviation;
    /// <summary>
    /// True once body slip reached 90 degrees at any step.
    /// </summary>
    public readonly bool Spun;
    public readonly ResponseMetrics Response;

    public LaunchMetrics(float onsetDistance, float peakSlipRatio, float slipSeconds,
        float peakHeadingDeviation, bool spun, ResponseMetrics response)
    {
        OnsetDistance = onsetDistance;
        PeakSlipRatio = peakSlipRatio;
        SlipSeconds = slipSeconds;
        PeakHeadingDeviation = peakHeadingDeviation;
        Spun = spun;
        Response = response;
    }
}

/// <summary>Corner exit at full throttle: body slip, driven-wheel slip, speed gain and how the delivered
/// throttle followed the pedal (mean and largest gap, mean grip and drifting weights).</summary>
public readonly struct CornerExitMetrics
{
    public readonly float PeakBodySlipDegrees;
    public readonly bool Spun;
    public readonly float PeakSlipRatio;
    /// <summary>
    /// Forward speed at the end of the four full-throttle seconds minus the speed when they began,
    /// in m/s.
    /// </summary>
    public readonly float SpeedGain;
    /// <summary>
    /// Mean absolute difference between the full requested pedal and the delivered throttle.
    /// MaxPedalGap is the largest single step.
    /// </summary>
    public readonly float MeanPedalGap;
    public readonly ResponseMetrics Response;
    public readonly float MeanGripWeight;
    public readonly float MeanDriftingWeight;
    public readonly float MaxPedalGap;

    public CornerExitMetrics(float peakBodySlipDegrees, bool spun, float peakSlipRatio, float speedGain,
        float meanPedalGap, ResponseMetrics response, float meanGripWeight, float meanDriftingWeight,
        float maxPedalGap)
    {
        PeakBodySlipDegrees = peakBodySlipDegrees;
        Spun = spun;
        PeakSlipRatio = peakSlipRatio;
        SpeedGain = speedGain;
        MeanPedalGap = meanPedalGap;
        Response = response;
        MeanGripWeight = meanGripWeight;
        MeanDriftingWeight = meanDriftingWeight;
        MaxPedalGap = maxPedalGap;
    }
}

/// <summary>Drift entry: seconds to reach the target angle, overshoot past it, yaw rate at onset, whether it
/// never arrived, driven-wheel slip and whether it spun.</summary>
public readonly struct DriftEntryMetrics
{
    /// <summary>
    /// Stored as an absolute value.
    /// </summary>
    public readonly float TargetDegrees;
    /// <summary>
    /// Seconds from the start of entry to reaching the target, or -1 if it was never reached.
    /// </summary>
    public readonly float OnsetSeconds;
    /// <summary>
    /// Peak body slip after onset minus the target, floored at zero. It is zero when the target was
    /// never reached.
    /// </summary>
    public readonly float OvershootDegrees;
    public readonly float OnsetYawRate;
    public readonly bool NeverReached;
    public readonly float PeakSlipRatio;
    public readonly bool Spun;

    public DriftEntryMetrics(float targetDegrees, float onsetSeconds, float overshootDegrees, float onsetYawRate,
        bool neverReached, float peakSlipRatio, bool spun)
    {
        TargetDegrees = targetDegrees;
        OnsetSeconds = onsetSeconds;
        OvershootDegrees = overshootDegrees;
        OnsetYawRate = onsetYawRate;
        NeverReached = neverReached;
        PeakSlipRatio = peakSlipRatio;
        Spun = spun;
    }
}

/// <summary>Handbrake entry: the entry and what the hydraulic handbrake did (rear lock, apply and release
/// times, speed lost, drive against brake).</summary>
public readonly struct HydroEntryMetrics
{
    public readonly DriftEntryMetrics Entry;
    /// <summary>
    /// Lowest rear slip ratio seen. It starts from zero, so it is never positive.
    /// </summary>
    public readonly float PeakRearNegativeSlip;
    /// <summary>
    /// Time from the start of entry until the commanded handbrake reaches 0.9. It is -1 if never
    /// reached, and always -1 when no handbrake time was given.
    /// </summary>
    public readonly float ApplySeconds;
    /// <summary>
    /// Measured from the end of the clamp until the command falls to 0.1, or -1 if it never does.
    /// </summary>
    public readonly float ReleaseSeconds;
    /// <summary>
    /// Forward speed at the start of entry minus the lowest forward speed reached.
    /// </summary>
    public readonly float SpeedLoss;
    /// <summary>
    /// Mean ratio of rear drive torque to rear brake torque while clamped, taken only over steps
    /// where brake torque exceeds 0.001.
    /// </summary>
    public readonly float DriveBrakeConflict;

    public HydroEntryMetrics(DriftEntryMetrics entry, float peakRearNegativeSlip, float applySeconds,
        float releaseSeconds, float speedLoss, float driveBrakeConflict)
    {
        Entry = entry;
        PeakRearNegativeSlip = peakRearNegativeSlip;
        ApplySeconds = applySeconds;
        ReleaseSeconds = releaseSeconds;
        SpeedLoss = speedLoss;
        DriveBrakeConflict = driveBrakeConflict;
    }
}

/// <summary>Drift hold under the driver model: longest time within the target window, the angle's mean,
/// deviation and maximum, the mean pedal gap, whether it spun, and the mean state weights.</summary>
public readonly struct DriftHoldMetrics
{
    /// <summary>
    /// Longest unbroken time with the slip magnitude within 15 degrees of the target magnitude.
    /// </summary>
    public readonly float HeldSeconds;
    public readonly float MeanDegrees;
    /// <summary>
    /// Population deviation of the slip magnitude over every hold step.
    /// </summary>
    public readonly float StandardDeviationDegrees;
    public readonly float MaximumDegrees;
    public readonly float MeanPedalGap;
    public readonly bool Spun;
    public readonly float MeanGripWeight;
    public readonly float MeanDriftingWeight;

    public DriftHoldMetrics(float heldSeconds, float meanDegrees, float standardDeviationDegrees,
        float maximumDegrees, float meanPedalGap, bool spun, float meanGripWeight, float meanDriftingWeight)
    {
        HeldSeconds = heldSeconds;
        MeanDegrees = meanDegrees;
        StandardDeviationDegrees = standardDeviationDegrees;
        MaximumDegrees = maximumDegrees;
        MeanPedalGap = meanPedalGap;
        Spun = spun;
        MeanGripWeight = meanGripWeight;
        MeanDriftingWeight = meanDriftingWeight;
    }
}

/// <summary>Drift exit with every input released: seconds to within five degrees, the swing past straight,
/// its yaw rate, when the rear settled, and whether it snapped.</summary>
public readonly struct DriftExitMetrics
{
    /// <summary>
    /// Seconds until the slip magnitude first falls to five degrees, or -1 if it never does.
    /// </summary>
    public readonly float RecoverySeconds;
    /// <summary>
    /// Largest slip on the side opposite the entry angle.
    /// </summary>
    public readonly float PeakCounterDegrees;
    public readonly float PeakCounterYawRate;
    /// <summary>
    /// Start of the first 0.25 s run with neither rear tyre friction-saturated, or -1 if none
    /// occurs.
    /// </summary>
    public readonly float SettleSeconds;
    /// <summary>
    /// True if the car spun, or swung 15 degrees or more past straight.
    /// </summary>
    public readonly bool Snapped;

    public DriftExitMetrics(float recoverySeconds, float peakCounterDegrees, float peakCounterYawRate,
        float settleSeconds, bool snapped)
    {
        RecoverySeconds = recoverySeconds;
        PeakCounterDegrees = peakCounterDegrees;
        PeakCounterYawRate = peakCounterYawRate;
        SettleSeconds = settleSeconds;
        Snapped = snapped;
    }
}

/// <summary>One step of a drift hold, through every stage of the input stack, for tracing.</summary>
public readonly struct DriftHoldSample
{
    public readonly int Step;
    /// <summary>
    /// Step index times dt, which is the time at the start of the step; the car fields are read
    /// after the step.
    /// </summary>
    public readonly float Time;
    public readonly float DriverSteer, DriverThrottle, DriverHandbrake;
    public readonly float PedalThrottle, ShapedSteer, ShapedThrottle;
    public readonly bool IntentAcknowledged;
    public readonly DriveIntentSource IntentSource;
    public readonly float GripWeight, StartDriftWeight, DriftingWeight;
    public readonly float BodySlipDegrees, BodySlipRate, YawRate, ForwardSpeed, LateralSpeed;
    public readonly float DrivenSlipRatio;
    public readonly float RearLongitudinalForce, RearLateralForce, RearDriveTorque, RearBrakeTorque;
    public readonly int Gear;
    public readonly float AssistDelta;
    public readonly ThrottleLimitSource ActiveLimit;
    public readonly bool Admissible;
    public readonly float AssistShaped, AssistTarget, AssistTrim, AssistAuthority;
    public readonly float FrontAxleTravelDegrees;

    public DriftHoldSample(int step, float time, float driverSteer, float driverThrottle, float driverHandbrake,
        float pedalThrottle, float shapedSteer, float shapedThrottle, bool intentAcknowledged,
        DriveIntentSource intentSource, float gripWeight, float startDriftWeight, float driftingWeight,
        float bodySlipDegrees, float bodySlipRate, float yawRate, float forwardSpeed, float lateralSpeed,
        float drivenSlipRatio, float rearLongitudinalForce, float rearLateralForce, float rearDriveTorque,
        float rearBrakeTorque, int gear, float assistDelta, ThrottleLimitSource activeLimit, bool admissible,
        float assistShaped, float assistTarget, float assistTrim, float assistAuthority,
        float frontAxleTravelDegrees)
    {
        Step = step;
        Time = time;
        DriverSteer = driverSteer;
        DriverThrottle = driverThrottle;
        DriverHandbrake = driverHandbrake;
        PedalThrottle = pedalThrottle;
        ShapedSteer = shapedSteer;
        ShapedThrottle = shapedThrottle;
        IntentAcknowledged = intentAcknowledged;
        IntentSource = intentSource;
        GripWeight = gripWeight;
        StartDriftWeight = startDriftWeight;
        DriftingWeight = driftingWeight;
        BodySlipDegrees = bodySlipDegrees;
        BodySlipRate = bodySlipRate;
        YawRate = yawRate;
        ForwardSpeed = forwardSpeed;
        LateralSpeed = lateralSpeed;
        DrivenSlipRatio = drivenSlipRatio;
        RearLongitudinalForce = rearLongitudinalForce;
        RearLateralForce = rearLateralForce;
        RearDriveTorque = rearDriveTorque;
        RearBrakeTorque = rearBrakeTorque;
        Gear = gear;
        AssistDelta = assistDelta;
        ActiveLimit = activeLimit;
        Admissible = admissible;
        AssistShaped = assistShaped;
        AssistTarget = assistTarget;
        AssistTrim = assistTrim;
        AssistAuthority = assistAuthority;
        FrontAxleTravelDegrees = frontAxleTravelDegrees;
    }
}
