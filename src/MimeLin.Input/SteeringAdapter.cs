using MimeLin.Core;

namespace MimeLin.Input
{
    /// <summary>Maps held-key state and a continuous axis to a steer value.</summary>
    public interface ISteeringAdapter
    {
        float Steer(bool left, bool right, float axis, float deltaTime);
        void Reset();
    }

    /// <summary>
    /// Steering path that maps the held-key state and the steering speed to
    /// a single filtered steer value via the existing
    /// <see cref="SteeringFilter"/>. The reader still owns throttle, brake
    /// and handbrake.
    ///
    /// Ownership stays one-way: the reader depends on <c>SteeringFilter</c>
    /// and this adapter; the core filter does not depend on the input layer.
    /// </summary>
    public sealed class FilterSteeringAdapter : ISteeringAdapter
    {
        private readonly SteeringFilter _filter;
        private readonly SteeringControlMode _mode;
        private readonly float _speed;

        public FilterSteeringAdapter(SteeringFilter filter, SteeringControlMode mode, float steerSpeed)
        {
            _filter = filter;
            _mode = mode;
            _speed = steerSpeed;
        }

        public float Steer(bool left, bool right, float axis, float deltaTime)
        {
            // Mode and speed are fixed at construction, so every call steers with the same
            // settings; only the filter's own state changes between calls.
            return _filter.Advance(_mode, left, right, axis, deltaTime, _speed);
        }

        /// <summary>
        /// Clears only the wrapped filter's state; mode and speed stay as constructed.
        /// </summary>
        public void Reset() => _filter.Reset();
    }
}
