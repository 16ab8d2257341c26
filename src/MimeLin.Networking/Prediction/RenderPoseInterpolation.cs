using MimeLin.Simulation;
using UnityEngine;

namespace MimeLin.Networking.Prediction
{
    /// <summary>
    /// Interpolation-alpha calculation for render-only pose blending. The render frame never drives ticking, and the
    /// simulation never sees the interpolated pose — it is for visual smoothing at variable render rate only.
    /// </summary>
    public static class RenderPoseInterpolation
    {
        /// <summary>
        /// Fraction of the way into the next fixed tick at <paramref name="accumulatorSeconds"/> seconds of the
        /// accumulator. 0 at the start of a tick, approaching 1 just before the next tick fires.
        /// </summary>
        public static float Alpha(double accumulatorSeconds, double fixedDeltaSeconds)
        {
            // A non-positive step or accumulator yields 0, which also guards the division.
            if (fixedDeltaSeconds <= 0.0 || accumulatorSeconds <= 0.0) return 0f;
            // For example, 0.008 s into a 1/60 s tick gives about 0.48. The clamp keeps a late
            // frame from extrapolating past the current state.
            return Mathf.Clamp01((float)(accumulatorSeconds / fixedDeltaSeconds));
        }

        /// <summary>
        /// Blend between a state at the previous tick and the state now, for rendering a pose between ticks without
        /// affecting simulation.
        /// </summary>
        public static void Between(in CarState previous, in CarState current, float alpha, out Vector3 position, out Quaternion rotation)
        {
            float t = Mathf.Clamp01(alpha);
            position = Vector3.Lerp(previous.Position, current.Position, t);
            rotation = Quaternion.Slerp(previous.Rotation, current.Rotation, t);
        }
    }
}
