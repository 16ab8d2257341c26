using MimeLin.Simulation;
using UnityEngine;

namespace MimeLin.Networking.Prediction
{
    /// <summary>
    /// Error smoothing for the locally rendered car. When reconciliation corrects the prediction, the
    /// visual pose is decayed from the old position to the new one over a fixed window instead of snapping. The
    /// simulation state is never smoothed — this affects rendering only.
    /// </summary>
    public sealed class PredictionSmoothing
    {
        /// <summary>Window over which a correction is visually amortised, in seconds.</summary>
        public const float DecaySeconds = 0.08f;

        /// <summary>Above this, smoothing is abandoned and the car snaps — a correction this large is a teleport.</summary>
        public const float MaximumSmoothedErrorMeters = 2f;

        private Vector3 _positionOffset;
        private Quaternion _rotationOffset = Quaternion.identity;

        /// <summary>Magnitude of the visual offset still being amortised, metres.</summary>
        public float PendingOffsetMeters => _positionOffset.magnitude;

        /// <summary>True while a correction is still being amortised.</summary>
        public bool IsSmoothing => PendingOffsetMeters > 0.001f;

        /// <summary>
        /// Folds a correction in: the visual pose is held at <paramref name="before"/> so the jump to
        /// <paramref name="after"/> is invisible at the moment it happens.
        /// </summary>
        public void AbsorbCorrection(in CarState before, in CarState after)
        {
            // The offset is before minus after, so after plus the offset renders at before. For
            // example, before x=10 and after x=10.3 give an offset of −0.3.
            Vector3 positionDelta = before.Position - after.Position;
            // A jump beyond 2 m snaps and also discards any offset still pending.
            if (positionDelta.magnitude > MaximumSmoothedErrorMeters)
            {
                _positionOffset = Vector3.zero;
                _rotationOffset = Quaternion.identity;
                return;
            }

            _positionOffset += positionDelta;
            // Chosen so that the offset times after.Rotation equals before.Rotation. The offset is
            // prepended to any rotation still pending.
            _rotationOffset = before.Rotation * Quaternion.Inverse(after.Rotation) * _rotationOffset;

            // The accumulated position offset is capped at 2 m; the rotation offset has no cap.
            if (_positionOffset.magnitude > MaximumSmoothedErrorMeters)
                _positionOffset = _positionOffset.normalized * MaximumSmoothedErrorMeters;
        }

        /// <summary>Decays the remaining offset over elapsed real time.</summary>
        public void Advance(float deltaSeconds)
        {
            if (deltaSeconds <= 0f) return;
            // For example, at a 16.7 ms frame about 81% of the offset is kept, and after 80 ms
            // about 37% remains.
            float keep = Mathf.Exp(-deltaSeconds / DecaySeconds);
            _positionOffset *= keep;
            _rotationOffset = Quaternion.Slerp(Quaternion.identity, _rotationOffset, keep);
            // Below 1 mm both offsets are zeroed so IsSmoothing turns false.
            if (_positionOffset.magnitude < 0.001f)
            {
                _positionOffset = Vector3.zero;
                _rotationOffset = Quaternion.identity;
            }
        }

        /// <summary>Applies the smoothing offset on top of a simulated state to produce the render pose.</summary>
        public void Apply(in CarState state, out Vector3 position, out Quaternion rotation)
        {
            position = state.Position + _positionOffset;
            rotation = _rotationOffset * state.Rotation;
        }

        public void Reset()
        {
            _positionOffset = Vector3.zero;
            _rotationOffset = Quaternion.identity;
        }
    }
}
