using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Paint.Geometry
{
    /// <summary>
    /// Sampling thresholds for corner travel, yaw change and time between samples,
    /// applied consistently for both idle and moving frames.
    /// </summary>
    public readonly struct SamplingThresholds
    {
        public readonly float MaximumCornerDisplacement;
        public readonly float MaximumYawDeltaDegrees;
        public readonly float MaximumInterval;

        public SamplingThresholds(float maximumCornerDisplacement, float maximumYawDeltaDegrees, float maximumInterval)
        {
            MaximumCornerDisplacement = maximumCornerDisplacement;
            MaximumYawDeltaDegrees = maximumYawDeltaDegrees;
            MaximumInterval = maximumInterval;
        }

        /// <summary>
        /// Defaults are 0.1 m of corner travel, 2° of yaw, or 0.1 s, whichever is reached first.
        /// </summary>
        public static SamplingThresholds Default => new SamplingThresholds(0.1f, 2f, 0.1f);
    }

    /// <summary>
    /// Determines which physical poses must be captured so that fast and sharp motion
    /// leaves no unpainted gap inside the swept footprint.
    /// </summary>
    public sealed class FootprintSampler
    {
        private readonly SamplingThresholds _thresholds;

        /// <summary>
        /// _previousPose is only meaningful while this is true.
        /// </summary>
        private bool _hasPrevious;
        private FootprintPose _previousPose;
        private float _timeSinceLastSample;

        public FootprintSampler(SamplingThresholds thresholds)
        {
            _thresholds = thresholds;
        }

        public FootprintSampler() : this(SamplingThresholds.Default) { }

        public SamplingThresholds Thresholds => _thresholds;
        public bool HasPrevious => _hasPrevious;
        public FootprintPose PreviousPose => _previousPose;
        public float TimeSinceLastSample => _timeSinceLastSample;

        public void Reset()
        {
            // _previousPose is left as is. The next TryAdvance overwrites it because _hasPrevious
            // is false.
            _hasPrevious = false;
            _timeSinceLastSample = 0f;
        }

        /// <summary>Pure decision function: should this pose replace the previous one?</summary>
        public static bool ShouldSample(in FootprintPose previous, in FootprintPose current,
                                        float elapsedTime, float footprintLength, float footprintWidth,
                                        in SamplingThresholds thresholds)
        {
            // Checked first, so even a stationary tube is sampled at least once per
            // MaximumInterval.
            if (elapsedTime >= thresholds.MaximumInterval) return true;

            // Abs treats left and right turns alike.
            float yawDelta = Mathf.Abs(MathUtility.DeltaAngleDegrees(previous.YawDegrees, current.YawDegrees));
            if (yawDelta >= thresholds.MaximumYawDeltaDegrees) return true;

            float displacement = FootprintGeometry.MaximumCornerDisplacement(in previous, in current, footprintLength, footprintWidth);
            return displacement >= thresholds.MaximumCornerDisplacement;
        }

        /// <summary>
        /// Number of equal sub-segments a transition must be broken into so that every
        /// intermediate pose moves/turns no further than the configured thresholds.
        /// </summary>
        public static int RequiredSubSteps(in FootprintPose previous, in FootprintPose current,
                                           float footprintLength, float footprintWidth,
                                           in SamplingThresholds thresholds)
        {
            float displacement = FootprintGeometry.MaximumCornerDisplacement(in previous, in current, footprintLength, footprintWidth);
            float yawDelta = Mathf.Abs(MathUtility.DeltaAngleDegrees(previous.YawDegrees, current.YawDegrees));

            // A zero or negative threshold disables that axis, which then counts as one step.
            int linearSteps = thresholds.MaximumCornerDisplacement > 0f
                ? Mathf.CeilToInt(displacement / thresholds.MaximumCornerDisplacement)
                : 1;
            int angularSteps = thresholds.MaximumYawDeltaDegrees > 0f
                ? Mathf.CeilToInt(yawDelta / thresholds.MaximumYawDeltaDegrees)
                : 1;

            // Never below one. With defaults, 0.35 m of corner travel and a 5° turn give
            // max(ceil(3.5), ceil(2.5)) = 4.
            return Mathf.Max(1, Mathf.Max(linearSteps, angularSteps));
        }

        /// <summary>
        /// Advances the sampler by one physics step and reports whether a new pose should
        /// be captured. When the pose changed beyond thresholds the previously retained
        /// pose is returned so the caller can build a hull covering the whole transition.
        /// </summary>
        public bool TryAdvance(in FootprintPose pose, float deltaTime, float footprintLength, float footprintWidth, out FootprintPose from)
        {
            // Negative deltaTime is ignored rather than rewinding the timer.
            _timeSinceLastSample += Mathf.Max(0f, deltaTime);

            // The first call only seeds the anchor pose. It returns false with from equal to pose.
            if (!_hasPrevious)
            {
                _hasPrevious = true;
                _previousPose = pose;
                _timeSinceLastSample = 0f;
                from = pose;
                return false;
            }

            bool changed = ShouldSample(in _previousPose, in pose, _timeSinceLastSample, footprintLength, footprintWidth, in _thresholds);
            if (!changed)
            {
                // The anchor is not moved. Small motions therefore accumulate against it until one
                // crosses a threshold.
                from = _previousPose;
                return false;
            }

            // Read before the anchor is overwritten.
            from = _previousPose;
            _previousPose = pose;
            _timeSinceLastSample = 0f;
            return true;
        }
    }
}
