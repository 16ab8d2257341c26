using System;
using MimeLin.Core;
using UnityEngine;

namespace MimeLin.PrototypeCamera
{
    /// <summary>
    /// Frames the arena from a fixed rig. The overhead view lives in
    /// <see cref="ArenaGameplayCameraProfile"/>: pitch is a constant, height is fixed, and only the focus
    /// point moves.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    [DisallowMultipleComponent]
    public sealed class FollowCamera : MonoBehaviour
    {
        /// <summary>
        /// Which camera is on.
        /// </summary>
        public enum Framing
        {
            /// <summary>The overhead view, rendered orthographically.</summary>
            Overhead = 0,

            /// <summary>Behind the car, following its heading.</summary>
            Chase = 1,

            /// <summary>The chase rig with the drone profile.</summary>
            Drone = 2,
        }

        [Tooltip("Downward pitch of the camera, in degrees.")]
        [SerializeField] private float _pitchDegrees = 50f;
        [Tooltip("Breathing room outside the barrier line, in metres, on each side.")]
        [SerializeField] private float _marginMeters = 2.4f;
        [Tooltip("Camera height above the arena floor, in metres.")]
        [SerializeField] private float _heightMeters = 44f;
        [Tooltip("Position smoothing time, in seconds. Zero snaps to the target.")]
        [SerializeField] private float _smoothTime = 0.18f;
        [Tooltip("Half the side of the world to anchor against, in metres. The track's, not the arena's.")]
        [SerializeField] private float _worldHalfExtentMeters = ArenaDimensions.BoundaryHalfExtentMeters;

        // Looking ahead at the car's own speed keeps travel in view; the cap keeps a fast car from
        // pulling the camera far past itself.
        [Tooltip("How far ahead of the car the camera looks, in seconds of travel.")]
        [SerializeField] private float _lookAheadSeconds = 0.55f;
        [Tooltip("Cap on that lead, in metres, so the car never leaves the frame.")]
        [SerializeField] private float _maximumLookAheadMeters = 9f;

        public Transform Target => _target;
        [SerializeField] private Transform _target;

        private Camera _camera;
        private Vector3 _velocity;
        private float _appliedAspect;
        private Vector3 _lastTargetPosition;
        private Vector3 _targetVelocity;
        private bool _hasLastPosition;
        [SerializeField] private Framing _framing = Framing.Overhead;

        // The chase rig's springs, kept between frames. Zeroed on a framing switch so the camera
        // settles into the new layout rather than swinging from where the last one left it.
        private ChaseCameraProfile.State _chase;

        private Vector3 _lastFocus;
        private bool _hasLastFocus;

        public Framing CurrentFraming
        {
            get => _framing;
            set
            {
                if (_framing == value) return;
                _framing = value;
                _chase = default;
                ApplyProjection();
            }
        }

        /// <summary>
        /// The camera rule, for contract tests and for anything that needs the framing without asking a
        /// Camera for it. Built from the serialized fields, so the inspector stays authoritative.
        /// </summary>
        public ArenaGameplayCameraProfile Profile => new(
            _pitchDegrees,
            _marginMeters,
            _heightMeters,
            _smoothTime,
            _worldHalfExtentMeters);

        /// <summary>The orthographic size this rig will render at the current aspect.</summary>
        public float OrthographicSize => Profile.OrthographicSizeFor(CurrentAspect);

        // The camera's own aspect when it has one, else the screen's, else 16:9.
        private float CurrentAspect
        {
            get
            {
                if (_camera != null && _camera.aspect > 0f && !float.IsNaN(_camera.aspect)) return _camera.aspect;
                // A zero screen height would divide by zero; 16:9 is used instead.
                if (Screen.height <= 0) return 16f / 9f;
                return Screen.width / (float)Screen.height;
            }
        }

        private void Awake()
        {
            _camera = GetComponent<Camera>();
            ApplyProjection();
        }

        private void ApplyProjection()
        {
            if (_camera == null) return;

            var profile = Profile;
            float aspect = CurrentAspect;

            // Only the overhead view is orthographic. Chase and drone render in perspective, so
            // orthographicSize is ignored for them and fieldOfView drives them.
            _camera.orthographic = _framing == Framing.Overhead;
            _camera.orthographicSize = profile.OrthographicSizeFor(aspect);
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = profile.FarClipPlane;
            // Recorded so that LateUpdate re-projects only when the aspect actually changes.
            _appliedAspect = aspect;
        }

        /// <summary>Replaces every framing value at once.</summary>
        public void Apply(ArenaGameplayCameraProfile profile)
        {
            _pitchDegrees = profile.PitchDegrees;
            _marginMeters = profile.MarginMeters;
            _heightMeters = profile.HeightMeters;
            _smoothTime = profile.SmoothSeconds;
            _worldHalfExtentMeters = profile.WorldHalfExtentMeters;
            SnapToTarget();
        }

        /// <summary>
        /// Resizes the anchor without touching the other framing values. A non-positive size restores
        /// the default.
        /// </summary>
        public void SetWorldHalfExtent(float halfExtentMeters)
        {
            _worldHalfExtentMeters = halfExtentMeters > 0f
                ? halfExtentMeters
                : ArenaDimensions.BoundaryHalfExtentMeters;
            SnapToTarget();
        }

        /// <summary>
        /// Swaps the framed object. Snaps rather than eases.
        /// </summary>
        public void SetTarget(Transform target)
        {
            _target = target;
            // A null target keeps the previous focus, so the camera stays where it was.
            if (target != null) { _lastFocus = target.position; _hasLastFocus = true; }
            SnapToTarget();
        }

        /// <summary>
        /// Re-seats the rig on its target with no smoothing carried over.
        /// </summary>
        public void SnapToTarget()
        {
            // SnapToTarget can be reached through Apply or SetTarget before Awake has cached the
            // camera.
            if (_camera == null) _camera = GetComponent<Camera>();
            ApplyProjection();

            // Clearing the smoothing velocity and the speed history keeps the new placement from
            // carrying motion from the old target. The next TrackVelocity only reseeds the
            // position.
            _velocity = Vector3.zero;
            _targetVelocity = Vector3.zero;
            _hasLastPosition = false;
            // _targetVelocity is zero here, so a snap places the camera with no lead.
            transform.position = DesiredPosition();
            transform.rotation = Profile.Rotation;
        }

        private Vector3 DesiredPosition()
        {
            var profile = Profile;

            // Destroyed targets can vanish between scene swaps; keep the last good focus.
            if (_target != null)
            {
                _lastFocus = _target.position;
                _hasLastFocus = true;
            }

            var anchor = _hasLastFocus ? _lastFocus : Vector3.zero;

            // Example: at 20 m/s the lead is 20 × 0.55 = 11 m, which the cap cuts to 9 m along the
            // same direction.
            var lead = _targetVelocity * _lookAheadSeconds;
            // Flattened so climbing or falling never moves the focus; only planar travel leads.
            lead.y = 0f;
            if (lead.sqrMagnitude > _maximumLookAheadMeters * _maximumLookAheadMeters)
                lead = lead.normalized * _maximumLookAheadMeters;

            // The lead is added before ClampFocus, so the clamp acts on the point the camera looks
            // ahead to.
            return profile.PositionFor(profile.ClampFocus(anchor + lead, CurrentAspect));
        }

        // Exponential low-pass on target speed, so a raw finite difference does not jitter the
        // look-ahead frame to frame.
        private void TrackVelocity()
        {
            if (_target == null) { _hasLastPosition = false; _targetVelocity = Vector3.zero; return; }
            var position = _target.position;
            // A zero or negative frame time (paused) would divide by zero, and the first frame has
            // no prior position, so either case only reseeds the position.
            if (!_hasLastPosition || Time.deltaTime <= 0f)
            {
                _lastTargetPosition = position;
                _hasLastPosition = true;
                return;
            }
            var raw = (position - _lastTargetPosition) / Time.deltaTime;
            _lastTargetPosition = position;
            // alpha = exp(-dt / 0.2). At 60 fps, dt ≈ 0.0167 s and alpha ≈ 0.92, so each frame
            // keeps about 92% of the old estimate and takes about 8% of the raw one.
            const float tau = 0.2f;
            float alpha = Mathf.Exp(-Time.deltaTime / tau);
            _targetVelocity = Vector3.Lerp(raw, _targetVelocity, alpha);
        }

        private void LateUpdate()
        {
            if (_camera == null) return;

            // Re-project when the window's aspect changes.
            if (!Mathf.Approximately(_appliedAspect, CurrentAspect)) ApplyProjection();
            // Velocity is tracked before either rig runs, so overhead and chase both see this
            // frame's estimate.
            TrackVelocity();

            // The framing is taken from PerformanceFlags.CameraFraming every frame, overriding the
            // inspector or any earlier set. The setter returns early on no change, so the chase
            // state is only zeroed on a real switch.
            CurrentFraming = (Framing)PerformanceFlags.CameraFraming;
            if (_framing != Framing.Overhead)
            {
                DriveChase(_framing == Framing.Drone ? ChaseCameraProfile.Drone : ChaseCameraProfile.Default);
                return;
            }

            var desired = DesiredPosition();
            transform.position = _smoothTime > 0f
                ? Vector3.SmoothDamp(transform.position, desired, ref _velocity, _smoothTime)
                : desired;
            transform.rotation = Profile.Rotation;
        }

        private void DriveChase(ChaseCameraProfile profile)
        {
            // Same destroyed-target survival as the overhead rig.
            if (_target != null)
            {
                _lastFocus = _target.position;
                _hasLastFocus = true;
            }
            var anchor = _hasLastFocus ? _lastFocus : Vector3.zero;

            // The heading the trail follows is the car's own, not its course.
            float heading = _target != null ? _target.eulerAngles.y : _chase.HeadingDegrees;

            profile.Resolve(anchor, _targetVelocity, heading, ref _chase, Time.deltaTime,
                out var position, out var rotation, out var fieldOfView);

            transform.SetPositionAndRotation(position, rotation);

            _camera.fieldOfView = fieldOfView;
        }
    }

}
