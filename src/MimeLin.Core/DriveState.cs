namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// Continuous grip / start-drift / drift intent for rendering.
    /// Weights sum to 1 whenever the model is not <see cref="DriveStateModel.Off"/>.
    /// </summary>
    public readonly struct DriveStateWeights
    {
        /// <summary>Held, loaded, progressing driving.</summary>
        public readonly float Grip;

        /// <summary>Recognised drift intent that has not yet become an established slide.</summary>
        public readonly float StartDrift;

        /// <summary>Established sideways slide.</summary>
        public readonly float Drifting;

        public DriveStateWeights(float grip, float startDrift, float drifting)
        {
            Grip = grip;
            StartDrift = startDrift;
            Drifting = drifting;
        }

        public static DriveStateWeights Gripping => new DriveStateWeights(1f, 0f, 0f);

        /// <summary>
        /// Resolve always returns a triple that sums to 1, because lerping between two unit-sum
        /// triples by the same fraction keeps the sum at 1.
        /// </summary>
        public float Sum => Grip + StartDrift + Drifting;
    }

    /// <summary>
    /// The deliberate intent the steer/handbrake recognisers act on. Named rather than returned as a
    /// loose reason enum because <see cref="DriveIntent.State"/> has to remember which one caused the slide.
    /// </summary>
    public enum DriveIntentSource
    {
        /// <summary>Nothing deliberate acknowledged a slip.</summary>
        None,
        Steer,
        Shove,
        Handbrake,
    }

    /// <summary>
    /// Drift intent follows a slip only above the steer-rate threshold while driving above
    /// the 5 m/s floor. Small transient demand and incidental scrub stay grip.
    /// </summary>
    public static class DriveIntent
    {
        public const float HandbrakeThreshold = 0.35f;
        public const float SteerThreshold = 0.35f;

        /// <summary>Throttle demand that counts as a shove.</summary>
        public const float ThrottleThreshold = 0.7f;
        public const float SteerRateThreshold = 1.2f;
        public const float ThrottleRateThreshold = 2f;
        public const float MinimumSpeed = 5f;

        /// <summary>Body slip at which a car becomes sideways.</summary>
        public const float SidewaysEnterDegrees = 8f;

        /// <summary>Body slip below which a sideways car stops being sideways.</summary>
        public const float SidewaysExitDegrees = 5f;

        /// <summary>Body slip at which the drift weight is full.</summary>
        public const float SidewaysFullDegrees = 20f;
        public const float SettledDegreesPerSecond = 25f;
        public const float MovingDegreesPerSecond = 90f;
        public const float RotationRateThreshold = 20f;

        /// <summary>Short grace after released intent during which a rotation stays recognised.</summary>
        public const float IntentHoldSeconds = 0.8f;

        /// <summary>Maximum change of any weight per second.</summary>
        public const float WeightsPerSecond = 4f;
        public static DriveStateWeights Resolve(
            in DriveObservables observables,
            DriveStateModel model,
            ref State state,
            float deltaTime)
        {
            // Off resets everything except Held. Started stays true, so turning the model back on
            // eases from full grip rather than snapping.
            if (model == DriveStateModel.Off)
            {
                state.Weights = DriveStateWeights.Gripping;
                state.Started = true;
                state.IntentHeldSeconds = 0f;
                state.Sideways = false;
                state.Acknowledged = false;
                state.Source = DriveIntentSource.None;
                return state.Weights;
            }

            // A negative delta time is treated as zero, which freezes the grace timer and the
            // weight easing.
            float dt = Mathf.Max(0f, deltaTime);
            float slip = Mathf.Abs(observables.BodySlipDegrees);
            // ForwardSpeed is taken as a magnitude, so reversing fast also counts as moving.
            bool movingFast = Mathf.Abs(observables.ForwardSpeed) >= MinimumSpeed;

            bool revving = Mathf.Abs(observables.SteerRatePerSecond) >= SteerRateThreshold;
            bool steered = Mathf.Abs(observables.Steer) >= SteerThreshold;
            bool shoved = observables.ThrottleDemand >= ThrottleThreshold;
            bool rotating = Mathf.Abs(observables.BodySlipRatePerSecond) >= RotationRateThreshold ||
                            Mathf.Abs(observables.BodySlipDegrees) >= SidewaysEnterDegrees;

            // Speed is required; the handbrake takes priority, then a shove, then a steer.
            bool handbraked = movingFast && observables.Handbrake >= HandbrakeThreshold;
            // A shove needs everything a steer slip needs plus throttle. Any shove is therefore
            // also a steer slip, and the ternary order is what labels it Shove.
            bool throttleSlip = movingFast & steered & shoved & revving;
            bool steerSlip = movingFast & steered & revving;
            DriveIntentSource intentSource = handbraked
                    ? DriveIntentSource.Handbrake
                    : throttleSlip
                        ? DriveIntentSource.Shove
                        : steerSlip
                            ? DriveIntentSource.Steer
                            : DriveIntentSource.None;
            float intent = intentSource == DriveIntentSource.None ? 0f : 1f;
            // Source follows any live intent. Held keeps the last live intent after release so a
            // later rotation can still be attributed to it.
            if (intent > 0f)
            {
                state.Source = intentSource;
                state.Held = intentSource;
            }

            // Grace only holds an already acknowledged chassis rotation while some input is still applied.
            bool holdAcknowledgement = state.Acknowledged && movingFast && rotating && (steered || shoved || handbraked);
            // The timer refills to 0.8 s while intent or an acknowledged hold is live, then drains
            // by dt.
            state.IntentHeldSeconds = intent > 0f || holdAcknowledgement
                ? IntentHoldSeconds
                : Mathf.Max(0f, state.IntentHeldSeconds - dt);
            // After release, recognition falls linearly to 0 over 0.8 s. For example, 0.4 s after
            // release it is 0.5.
            float recognised = intent > 0f || holdAcknowledgement ? 1f : Mathf.Clamp01(state.IntentHeldSeconds / IntentHoldSeconds);
            // The hysteresis enters at 8° and leaves only at 5° or below. A 6° slip keeps a
            // sideways car sideways but never makes a gripping car sideways.
            state.Sideways = state.Sideways
                ? slip > SidewaysExitDegrees
                : slip >= SidewaysEnterDegrees;
            bool unresolvedRotation = state.Sideways || Mathf.Abs(observables.BodySlipRatePerSecond) >=
                                       RotationRateThreshold;

            // A recognised intent acknowledges an existing rotation; without a source yet, the last held
            // intent becomes it. Once the rotation ends, acknowledgement ends too.
            if (recognised > 0f && unresolvedRotation)
            {
                // Only a rotation with no source yet takes one here, preferring the live intent
                // and otherwise the held one.
                if (!state.Acknowledged && state.Source == DriveIntentSource.None)
                {
                    state.Source = intentSource == DriveIntentSource.None ? state.Held : intentSource;
                }
                state.Acknowledged = true;
            }

            // Since unresolvedRotation already includes Sideways, acknowledgement ends only once
            // the car is not sideways and its slip rate is below 20°/s.
            if (!state.Sideways && !unresolvedRotation)
            {
                state.Acknowledged = false;
                state.Source = DriveIntentSource.None;
            }

            // Only a sideways, acknowledged chassis drifts.
            float drift = state.Sideways && state.Acknowledged
                ? Mathf.Clamp01((slip - SidewaysExitDegrees) / (SidewaysFullDegrees - SidewaysExitDegrees))
                : 0f;
            // This is 0 at a slip rate of 25°/s or less and 1 at 90°/s or more; at 57.5°/s it is
            // 0.5.
            float settled = Mathf.Clamp01(
                (Mathf.Abs(observables.BodySlipRatePerSecond) - SettledDegreesPerSecond) /
                (MovingDegreesPerSecond - SettledDegreesPerSecond));
            float steadyCorner = 1f - settled;
            // Drift counts as an established slide only while the slip angle is steady. A
            // fast-changing slip shifts weight into start drift instead.
            float corner = drift * steadyCorner;
            // For example, slip 12.5° gives drift 0.5. If the slip is steady and recognition is 1,
            // corner is 0.5, start is 0.5 and grip is 0.
            float start = Mathf.Clamp01(Mathf.Max(recognised, drift) - corner);

            // The two-state model folds start drift into drifting.
            if (model == DriveStateModel.Two)
            {
                // This folds start into drifting so the two-state model reports only grip and
                // drifting.
                corner = Mathf.Clamp01(corner + start);
                start = 0f;
            }

            // Start never exceeds 1 − corner, so grip is non-negative and the triple already sums
            // to 1. Normalise guards only against rounding.
            DriveStateWeights target = Normalise(Mathf.Clamp01(1f - corner - start), start, corner);

            // The first tick snaps to the target instead of easing from a zeroed State.
            if (!state.Started)
            {
                state.Weights = target;
                state.Started = true;
                return state.Weights;
            }

            // The largest change is capped at 4 per second. At dt 0.05 that allows 0.2, so a full
            // grip-to-drift swing takes 0.25 s. A dt of 0 holds the weights unless they already
            // match.
            float maxStep = WeightsPerSecond * dt;
            float largestDelta = Mathf.Max(
                Mathf.Abs(target.Grip - state.Weights.Grip),
                Mathf.Max(Mathf.Abs(target.StartDrift - state.Weights.StartDrift), Mathf.Abs(target.Drifting - state.Weights.Drifting)));
            // All three weights move by the same fraction, which preserves their sum.
            float blend = largestDelta <= maxStep || largestDelta <= 1e-6f ? 1f : maxStep / largestDelta;
            state.Weights = new DriveStateWeights(
                Mathf.Lerp(state.Weights.Grip, target.Grip, blend),
                Mathf.Lerp(state.Weights.StartDrift, target.StartDrift, blend),
                Mathf.Lerp(state.Weights.Drifting, target.Drifting, blend));
            return state.Weights;
        }

        /// <summary>
        /// Negative inputs count as zero. If the sum is about zero, the result is full grip rather
        /// than a division by zero.
        /// </summary>
        private static DriveStateWeights Normalise(float grip, float start, float drift)
        {
            grip = Mathf.Max(0f, grip);
            start = Mathf.Max(0f, start);
            drift = Mathf.Max(0f, drift);

            float sum = grip + start + drift;
            return sum > 1e-5f
                ? new DriveStateWeights(grip / sum, start / sum, drift / sum)
                : DriveStateWeights.Gripping;
        }

        /// <summary>
        /// Deliberate-intent memory. <see cref="IntentHeldSeconds"/> lets real steer/shove/handbrake keep
        /// a rotation labelled for a bounded tail after release. <see cref="Sideways"/> also owns
        /// enter/exit hysteresis so one threshold does not chatter. <see cref="Acknowledged"/> and
        /// <see cref="Source"/> record whether and by what the current rotation was caused.
        /// </summary>
        public struct State
        {
            /// <summary>
            /// A default State has Started false, so the first Resolve snaps straight to its
            /// target.
            /// </summary>
            public float IntentHeldSeconds;
            public bool Sideways;
            public bool Acknowledged;
            public DriveIntentSource Source;
            public DriveIntentSource Held;
            public DriveStateWeights Weights;
            public bool Started;
        }
    }
}
