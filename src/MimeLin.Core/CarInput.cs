namespace MimeLin.Core
{
    using UnityEngine;

    /// <summary>
    /// The controls a player or possessed AI is driving with on one tick. This is the *input* boundary.
    ///
    /// Steer is clamped to [-1, 1]; throttle, brake and handbrake are separate lanes clamped to [0, 1].
    /// </summary>
    public readonly struct CarInput
    {
        public readonly float Steer;
        public readonly float Throttle;
        public readonly float Brake;
        public readonly float Handbrake;

        public CarInput(float steer, float throttle, float brake, float handbrake)
        {
            // Clamping here is what enforces the ranges. For example, steer 2 becomes 1, steer -3
            // becomes -1, and a pedal value of -0.5 becomes 0.
            Steer = Mathf.Clamp(steer, -1f, 1f);
            Throttle = Mathf.Clamp01(throttle);
            Brake = Mathf.Clamp01(brake);
            Handbrake = Mathf.Clamp01(handbrake);
        }

        /// <summary>
        /// All lanes are zero, which matches default(CarInput).
        /// </summary>
        public static CarInput Neutral => new CarInput(0f, 0f, 0f, 0f);
    }
}
