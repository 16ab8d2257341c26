/*
 * Converts left/right keys or a pad axis into a held −1..1 steer intent, one Advance call per
 * fixed tick, with the value kept in the instance between calls. A pad deflection past the
 * deadzone replaces the value outright. Otherwise the keys drive it: Digital mode adds a fixed
 * step on each new press, waits before ramping a hold toward lock, and waits again before
 * centring, while Analog ramps and centres at once. SteeringRateLimit separately caps how far a
 * steer value may move per tick.
 */
using UnityEngine;

namespace MimeLin.Core
{
    /// <summary>
    /// Turns held keys and pad deflection into a −1..1 steer intent. The
    /// held intent is carried between fixed-update ticks and the rate limit
    /// is applied there.
    ///
    /// Pad input bypasses the filtering.
    /// </summary>
    public sealed class SteeringFilter
    {
        public const float TapStep = 0.25f;
        public const float HoldDelaySeconds = 0.2f;
        public const float LockSeconds = 0.55f;
        public const float DebounceSeconds = 0.4f;
        public const float CentreSeconds = 0.5f;
        public const float PadDeadzone = 0.02f;

        private float _value;
        private bool _leftHeld;
        private bool _rightHeld;
        private float _heldSeconds;
        private float _releasedSeconds;

        public float Value => _value;

        public void Reset()
        {
            _value = 0f;
            _leftHeld = false;
            _rightHeld = false;
            _heldSeconds = 0f;
            _releasedSeconds = 0f;
        }

        /// <summary>
        /// deltaTime is fixed-step seconds. Uses the neutral steering speed.
        /// </summary>
        public float Advance(SteeringControlMode mode, bool left, bool right,
            float pad, float deltaTime)
        {
            return Advance(mode, left, right, pad, deltaTime, 1f);
        }

        /// <summary>
        /// steerSpeed scales how fast a hold moves towards lock and a release
        /// moves back to centre.
        /// </summary>
        public float Advance(SteeringControlMode mode, bool left, bool right,
            float pad, float deltaTime, float steerSpeed)
        {
            // steerSpeed is clamped to 0.2..1, so a hold from centre reaches full lock in 0.55 s
            // at most and in 2.75 s at the slowest; at 0.5 it takes 1.1 s.
            var responsiveness = Mathf.Clamp(steerSpeed, HoldDelaySeconds, 1f);

            // A non-positive or non-finite dt advances nothing.
            if (deltaTime <= 0f || !MathUtility.IsFinite(deltaTime))
            {
                deltaTime = 0f;
            }

            if (Mathf.Abs(pad) > PadDeadzone)
            {
                _value = Mathf.Clamp(pad, -1f, 1f);
                // Key states are still recorded while the pad steers, so a key already down when
                // the pad returns to centre is not taken as a fresh tap.
                _leftHeld = left;
                _rightHeld = right;
                _heldSeconds = 0f;
                _releasedSeconds = 0f;
                return _value;
            }

            // Holding both keys gives 0, which is handled as a release.
            var desired = (right ? 1f : 0f) - (left ? 1f : 0f);
            var isTap = mode == SteeringControlMode.Digital;

            if (isTap)
            {
                // Only the tick on which a key goes down steps the value. Two quick right taps
                // from centre give 0.5.
                if (left && !_leftHeld) Step(-1f);
                if (right && !_rightHeld) Step(1f);
            }

            _leftHeld = left;
            _rightHeld = right;

            if (desired != 0f)
            {
                _releasedSeconds = 0f;
                _heldSeconds += deltaTime;
                // Outside Analog mode a hold must build up 0.2 s of ticks before it ramps.
                if (mode == SteeringControlMode.Analog || _heldSeconds >= HoldDelaySeconds)
                {
                    _value = Mathf.MoveTowards(_value, desired,
                        deltaTime * responsiveness / LockSeconds);
                }

                return _value;
            }

            _heldSeconds = 0f;
            _releasedSeconds += deltaTime;
            // After a Digital release the value stays put for 0.4 s, then heads to centre, taking
            // 0.5 s from full lock at full responsiveness.
            var debounce = isTap ? DebounceSeconds : 0f;
            if (_releasedSeconds >= debounce)
            {
                _value = Mathf.MoveTowards(_value, 0f,
                    deltaTime * responsiveness / CentreSeconds);
            }

            return _value;
        }

        private void Step(float direction)
        {
            _value = Mathf.Clamp(_value + direction * TapStep, -1f, 1f);
            _releasedSeconds = 0f;
        }
    }

    /// <summary>
    /// Caps the change per call at 2/0.18 ≈ 11.1 units a second, so a 0.02 s tick moves at most
    /// about 0.22.
    /// </summary>
    public static class SteeringRateLimit
    {
        /// <summary>
        /// Lock-to-lock time: a full sweep between the −1 and +1 clips.
        /// </summary>
        public static float PerSecond => 2f / LockToLockSeconds;
        public const float LockToLockSeconds = 0.18f;

        public static float Apply(float previous, float wanted, float deltaTime)
        {
            // Without a usable step, no limit applies and the wanted value is only clamped.
            if (deltaTime <= 0f || !MathUtility.IsFinite(deltaTime))
            {
                return Mathf.Clamp(wanted, -1f, 1f);
            }

            var maximumMovement = PerSecond * deltaTime;
            return Mathf.Clamp(
                Mathf.Clamp(previous, -1f, 1f)
                    + Mathf.Clamp(Mathf.Clamp(wanted, -1f, 1f) - previous,
                        -maximumMovement, maximumMovement),
                -1f, 1f);
        }
    }
}
