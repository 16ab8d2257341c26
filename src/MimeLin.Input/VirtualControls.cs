using MimeLin.Core;
using UnityEngine;

namespace MimeLin.Input
{
    /// <summary>Which virtual control a component drives.</summary>
    public enum VirtualControlAxis
    {
        SteerLeft = 0,
        SteerRight = 1,
        Throttle = 2,
        Brake = 3,
        Handbrake = 4,
    }

    /// <summary>
    /// State written by on-screen and touch controls.
    ///
    /// The steer pair is additive so both directions can be held at once
    /// (and so a joystick contributes a proportional axis). The sum is
    /// clamped to -1..1: simultaneous opposite buttons resolve to zero.
    /// </summary>
    public sealed class VirtualControlState
    {
        private float _steerLeft;
        private float _steerRight;
        private float _steerAxis;
        private float _throttle;
        private float _brake;
        private float _handbrake;

        /// <summary>-1..1 continuous steering axis (joystick x). Added to the
        /// button contributions and clamped.</summary>
        public float SteerAxis
        {
            get => _steerAxis;
            set => _steerAxis = Mathf.Clamp(value, -1f, 1f);
        }

        /// <summary>
        /// Each term is already bounded, so the raw sum lies in -2..2 before clamping. For example,
        /// axis 0.5 with right held at 1 gives 1.5, clamped to 1; both buttons at 1 with no axis
        /// give 0.
        /// </summary>
        public float Steer => Mathf.Clamp(_steerAxis + _steerRight - _steerLeft, -1f, 1f);

        public float Throttle
        {
            get => _throttle;
            set => _throttle = Mathf.Clamp01(value);
        }

        public float Brake
        {
            get => _brake;
            set => _brake = Mathf.Clamp01(value);
        }

        public float Handbrake
        {
            get => _handbrake;
            set => _handbrake = Mathf.Clamp01(value);
        }

        /// <summary>True when nothing is held.</summary>
        public bool IsNeutral =>
            _steerLeft == 0f && _steerRight == 0f && _steerAxis == 0f &&
            _throttle == 0f && _brake == 0f && _handbrake == 0f;

        public float Get(VirtualControlAxis axis)
        {
            // SteerAxis is not reachable here or in Set; it is only read and written through its
            // property.
            switch (axis)
            {
                case VirtualControlAxis.SteerLeft: return _steerLeft;
                case VirtualControlAxis.SteerRight: return _steerRight;
                case VirtualControlAxis.Throttle: return _throttle;
                case VirtualControlAxis.Brake: return _brake;
                // Any value not named above reads the handbrake.
                default: return _handbrake;
            }
        }

        public void Set(VirtualControlAxis axis, float value)
        {
            // Every axis, including the steer buttons, is stored as 0..1; direction comes from
            // which field is written, not from the sign.
            var clamped = Mathf.Clamp01(value);
            switch (axis)
            {
                case VirtualControlAxis.SteerLeft: _steerLeft = clamped; break;
                case VirtualControlAxis.SteerRight: _steerRight = clamped; break;
                case VirtualControlAxis.Throttle: _throttle = clamped; break;
                case VirtualControlAxis.Brake: _brake = clamped; break;
                default: _handbrake = clamped; break;
            }
        }

        public void Reset()
        {
            _steerLeft = 0f;
            _steerRight = 0f;
            _steerAxis = 0f;
            _throttle = 0f;
            _brake = 0f;
            _handbrake = 0f;
        }

        /// <summary>
        /// Combine keyboard input with the virtual state. Steering is added
        /// and clamped, and analog inputs take the larger of the two so
        /// neither source erases the other.
        /// </summary>
        public CarInput CombineWith(in CarInput keyboard)
        {
            // Virtual Steer is clamped before the keyboard value is added, then clamped again. For
            // example, keyboard 0.8 plus virtual -0.3 gives 0.5, and throttle 0.4 against 1 gives
            // 1.
            return new CarInput(
                Mathf.Clamp(keyboard.Steer + Steer, -1f, 1f),
                Mathf.Max(keyboard.Throttle, _throttle),
                Mathf.Max(keyboard.Brake, _brake),
                Mathf.Max(keyboard.Handbrake, _handbrake));
        }
    }
}
