using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;
using MimeLin.Vehicle.Unity;
using UnityEngine;

namespace MimeLin.Vehicle.Presentation
{
    /// <summary>
    /// One wheel render under its mount. Configured, it poses itself each frame from the
    /// controller's wheel state: it hangs below the mount by the suspension length, steers
    /// about Y (front wheels) and rolls about its axle by the wheel's spin angle. Parked, it
    /// leaves the controller alone and takes its angles from <see cref="Steer"/> and
    /// <see cref="Roll"/> instead, as a snapshot-driven or stage car needs.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WheelVisual : MonoBehaviour
    {
        /// <summary>Follow the controller's state for one wheel.</summary>
        public void Configure(VehicleController controller, WheelId wheel)
        {
            _controller = controller;
            _wheel = wheel;
            _steerDegrees = 0f;
            _rollDegrees = 0f;
            if (controller != null && controller.Definition != null)
            {
                // Without a definition, the current local position is kept.
                transform.localPosition = Vector3.down * RestingHang(controller.Definition);
            }

            ApplyRotation();
        }

        /// <summary>Steering angle in degrees, about the mount's vertical axis.</summary>
        public void Steer(float degrees)
        {
            _steerDegrees = degrees;
            ApplyRotation();
        }

        /// <summary>Roll angle in degrees about the axle; positive rolls forward.</summary>
        public void Roll(float degrees)
        {
            _rollDegrees = Mathf.Repeat(degrees, 360f);
            ApplyRotation();
        }

        /// <summary>
        /// Stops following the controller and rests the wheel: no steer, no roll. With a
        /// definition the wheel also hangs at its static ride height below the mount; with
        /// none its position is left to the caller.
        /// </summary>
        public void Park(VehicleDefinition definition)
        {
            _controller = null;
            _steerDegrees = 0f;
            _rollDegrees = 0f;
            if (definition != null)
            {
                transform.localPosition = Vector3.down * RestingHang(definition);
            }

            ApplyRotation();
        }

        /// <summary>How far the wheel centre hangs below its mount at rest, metres.</summary>
        internal static float RestingHang(VehicleDefinition definition)
        {
            // For example, a rest length of 0.3 with 0.1 static compression hangs the wheel centre
            // 0.2 below the mount.
            return definition.SuspensionRestLength - definition.StaticSuspensionCompression;
        }

        private void LateUpdate()
        {
            // When parked, this returns early, so angles set through Steer and Roll stay in place.
            if (_controller == null || _controller.Definition == null)
            {
                return;
            }

            WheelState[] wheels = _controller.Wheels;
            int index = (int)_wheel;
            WheelState state = wheels != null && index >= 0 && index < wheels.Length ? wheels[index] : null;
            if (state == null)
            {
                return;
            }

            // The live hang uses the wheel's current compression in place of the static value.
            float hang = _controller.Definition.SuspensionRestLength - state.Compression;
            transform.localPosition = Vector3.down * hang;
            // Rear wheels are forced to zero steer whatever the state reports.
            _steerDegrees = WheelIds.IsFront(_wheel) ? state.SteerAngleDegrees : 0f;
            _rollDegrees = state.SpinAngleDegrees;
            ApplyRotation();
        }

        private void ApplyRotation()
        {
            // This is applied right to left: the cylinder is laid on its side, rolled about the
            // axle, then yawed by the steer.
            transform.localRotation = Quaternion.Euler(0f, _steerDegrees, 0f)
                * Quaternion.Euler(_rollDegrees, 0f, 0f)
                * OnItsSide;
        }

        // The cylinder primitive is Y-aligned; on its side its axis lies along the axle (X).
        private static readonly Quaternion OnItsSide = Quaternion.Euler(0f, 0f, 90f);

        [SerializeField] private VehicleController _controller;
        [SerializeField] private WheelId _wheel;
        private float _steerDegrees;
        private float _rollDegrees;
    }
}
