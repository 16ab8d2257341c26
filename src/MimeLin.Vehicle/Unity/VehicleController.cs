/*
 * Drives a car whose motion comes from CarSimulation rather than from Unity physics. Each step the
 * controller advances a CarState with the current input and a cached SimulationContext, moves the
 * kinematic Rigidbody to the resulting pose, and copies per-wheel telemetry into four WheelState
 * objects. Configure must run first; Awake calls it for a serialized definition. The state is
 * seeded at rest from the transform on the first step, and the context is rebuilt whenever the
 * step length or the grid-hold flag changes. Respawn teleports the car and clears state,
 * telemetry, wheels and input.
 */
using MimeLin.Core;
using MimeLin.Simulation;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;
using MimeLin.Vehicle.Simulation.Contact;
using MimeLin.Vehicle.Simulation.Powertrain;
using MimeLin.Vehicle.Simulation.Suspension;
using UnityEngine;

namespace MimeLin.Vehicle.Unity
{
    /// <summary>
    /// Configure and Awake fetch this required Rigidbody with GetComponent, and the controller
    /// caches one body and one wheel set per object.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DisallowMultipleComponent]
    public sealed class VehicleController : MonoBehaviour
    {
        [SerializeField] private VehicleDefinition _definition;

        /// <summary>
        /// Indexed by WheelId cast to int, 0 to 3. Entries stay null until Configure runs, which
        /// Awake and OnDrawGizmos detect by checking index 0.
        /// </summary>
        private readonly WheelState[] _wheels = new WheelState[4];
        private CarInput _input = CarInput.Neutral;
        private CarState _state;
        private SimulationContext _context;
        private CarStepTelemetry _telemetry;
        /// <summary>
        /// False means the next Step seeds a resting state from the transform. Configure clears it;
        /// the State setter and Respawn set it.
        /// </summary>
        private bool _hasState;
        /// <summary>
        /// Together with _contextHeld, this records what the cached _context was built with, so
        /// EnsureState can tell when to rebuild it.
        /// </summary>
        private float _appliedDeltaTime;
        private bool _contextHeld;
        private Rigidbody _body;
        private IGroundProbe _groundProbe;

        /// <summary>
        /// Per-step record of the controller's arithmetic, for the inspector.
        /// </summary>
        public CarStepTelemetry LastTelemetry => _telemetry;
        /// <summary>
        /// True when FixedUpdate drives the simulation. Switch it off to call
        /// <see cref="Step"/> directly, so the controller advances exactly
        /// once per call.
        /// </summary>
        public bool AutoStep { get; set; } = true;
        public VehicleDefinition Definition => _definition;
        public Rigidbody Body => _body;
        public WheelState[] Wheels => _wheels;
        public CarInput LastInput => _input;

        /// <summary>
        /// The planar state, for tests that need deterministic control over
        /// the body. Setting it publishes the pose.
        /// </summary>
        public CarState State
        {
            get => _state;
            set
            {
                // With no definition the value is stored, but the pose is not published because
                // BodyOrigin needs the definition.
                _state = value;
                _hasState = true;
                if (_definition != null) PublishPose();
            }
        }

        /// <summary>The root contact point. The model's origin in world space.</summary>
        public Vector3 RootPosition => _definition != null
            ? _state.BodyOrigin(_definition) : transform.position;
        /// <summary>
        /// Before any state exists, this falls back to the transform's rotation. The properties
        /// below read _state directly, which holds its default value before the first step.
        /// </summary>
        public Quaternion RootRotation => _hasState ? _state.Rotation : transform.rotation;
        public float SpeedMetersPerSecond => _state.Speed;
        public float ForwardSpeed => _state.ForwardSpeed;
        public int Gear => _state.CurrentGear;
        public DrivingCondition Condition => _telemetry.Condition;
        public float EngineRpm => _telemetry.EngineRpm;
        public float YawRateDegreesPerSecond => _state.YawRateDegreesPerSecond;
        public int ContactCount
        {
            get
            {
                // Null entries are skipped, so the count is 0 before Configure.
                var count = 0;
                for (var i = 0; i < _wheels.Length; i++)
                    if (_wheels[i] != null && _wheels[i].HasContact) count++;
                return count;
            }
        }

        /// <summary>
        /// The definition must be non-null, because its fields are read at once. The body is made
        /// kinematic, so only MovePosition and MoveRotation from PublishPose move it, and
        /// interpolation smooths it between fixed steps. A null probe is replaced by a raycast
        /// probe over the default layers that ignores triggers.
        /// </summary>
        public void Configure(VehicleDefinition definition, IGroundProbe groundProbe)
        {
            _definition = definition;
            _groundProbe = groundProbe
                ?? new RaycastGroundProbe(Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            _body = GetComponent<Rigidbody>();
            _body.mass = definition.Mass;
            _body.centerOfMass = definition.CenterOfMassLocalPosition;
            _body.inertiaTensor = definition.InertiaTensor;
            _body.inertiaTensorRotation = Quaternion.identity;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _body.isKinematic = true;
            // Wheels are rebuilt on every call from the definition's mount positions, which
            // discards any previous wheel state.
            for (var i = 0; i < 4; i++)
            {
                var wheel = (WheelId)i;
                _wheels[i] = new WheelState(wheel, definition.WheelMountLocalPosition(wheel));
            }
            // Makes the next Step re-seed the state under this definition. The reset of
            // _appliedDeltaTime there also forces a fresh context.
            _hasState = false;
        }

        private void Awake()
        {
            if (_body == null) _body = GetComponent<Rigidbody>();
            if (_groundProbe == null)
                _groundProbe = new RaycastGroundProbe(Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Runs only when a definition is serialized and no wheels exist yet, so a Configure
            // made before Awake is not repeated.
            if (_definition != null && _wheels[0] == null) Configure(_definition, _groundProbe);
        }

        public void SetInput(CarInput input) => _input = input;
        /// <summary>
        /// EnsureState reads this flag, and toggling it rebuilds the context on the next step.
        /// </summary>
        public bool HeldOnGrid { get; set; }

        private void FixedUpdate()
        {
            if (!AutoStep || _definition == null) return;
            Step(Time.fixedDeltaTime);
        }

        public void Step(float deltaTime)
        {
            // An unconfigured controller or a non-positive step returns without touching state or
            // wheels.
            if (_definition == null || deltaTime <= 0f) return;
            EnsureState(deltaTime);
            // State and telemetry must be current before PublishPose and PublishWheels read them,
            // so this order has to stay.
            _state = CarSimulation.Step(in _state, in _input, in _context, out _telemetry);
            PublishPose();
            PublishWheels();
        }

        private void EnsureState(float deltaTime)
        {
            if (!_hasState)
            {
                // The root sits RestingRootHeight below the transform. For example, a transform at
                // y 1.0 with a height of 0.35 seeds the root at y 0.65.
                _state = CarState.AtRest(_definition, transform.position - Vector3.up * _definition.RestingRootHeight,
                    transform.rotation);
                _hasState = true;
                // Zero never matches a positive delta, so the check below rebuilds the context.
                _appliedDeltaTime = 0f;
            }
            // Approximately absorbs float noise in the step length. A real change of step, or of
            // the grid-hold flag, builds a new context.
            if (!Mathf.Approximately(_appliedDeltaTime, deltaTime) || _contextHeld != HeldOnGrid)
            {
                _context = new SimulationContext(_definition, _groundProbe, deltaTime, Physics.gravity,
                    0.05f, HeldOnGrid, true);
                _appliedDeltaTime = deltaTime;
                _contextHeld = HeldOnGrid;
            }
        }

        /// <summary>
        /// Written to the Rigidbody. Under interpolation the visible body lags
        /// the physics step by at most a fixed timestep; the wheels are
        /// published on the same update and so agree with it by the time the
        /// frame is drawn.
        /// </summary>
        private void PublishPose()
        {
            var origin = _state.BodyOrigin(_definition);
            var rotation = _state.Rotation;
            // With no Rigidbody the transform is set directly. Otherwise the kinematic body is
            // moved, so interpolation applies.
            if (_body == null)
            {
                transform.SetPositionAndRotation(origin, rotation);
                return;
            }
            _body.MovePosition(origin);
            _body.MoveRotation(rotation);
        }

        private void PublishWheels()
        {
            // Each wheel is overwritten field by field, so the same WheelState objects carry the
            // values of every new step.
            for (var i = 0; i < 4; i++)
            {
                var wheel = _wheels[i];
                // Telemetry uses the same wheel index order as _wheels.
                var t = _telemetry[i];
                wheel.SteerAngleDegrees = t.SteerAngleDegrees;
                wheel.HasContact = t.HasContact;
                wheel.ContactPoint = t.ContactPoint;
                wheel.ContactNormal = t.ContactNormal;
                wheel.WheelCenter = t.WheelCenter;
                wheel.Forward = t.Forward;
                wheel.Right = t.Right;
                wheel.Compression = t.Compression;
                wheel.NormalForce = t.NormalForce;
                wheel.SurfaceGrip = t.SurfaceGrip;
                wheel.SlipRatio = t.SlipRatio;
                wheel.SlipAngle = t.SlipAngleRadians;
                wheel.LongitudinalSpeed = t.LongitudinalSpeed;
                wheel.LateralSpeed = t.LateralSpeed;
                wheel.LongitudinalForce = t.LongitudinalForce;
                wheel.LateralForce = t.LateralForce;
                wheel.MaximumFrictionForce = t.MaximumFrictionForce;
                wheel.FrictionSaturated = t.FrictionSaturated;
                wheel.DriveTorque = t.DriveTorque;
                wheel.BrakeTorque = t.BrakeTorque;
                wheel.ServiceBrakeTorque = t.ServiceBrakeTorque;
                wheel.HandbrakeTorque = t.HandbrakeTorque;
                wheel.RequestedServiceBrakeTorque = t.RequestedServiceBrakeTorque;
                wheel.AbsAuthority = t.AbsAuthority;
                // Wheel angular velocity and spin come from the car state, not from the telemetry.
                wheel.AngularVelocity = _state.WheelAngularVelocity[i];
                wheel.SpinAngleDegrees = _state.WheelSpinAngle[i];
                // Sampled from the body's motion at the contact point, and zero while airborne.
                wheel.ContactVelocity = t.HasContact
                    ? CarSimulation.VelocityAt(in _state, t.ContactPoint) : Vector3.zero;
            }
        }

        /// <summary>
        /// Requires a definition. Unlike PublishPose, this sets transform and body position
        /// directly, so the car moves to the new pose at once.
        /// </summary>
        public void Respawn(Vector3 position, Quaternion rotation)
        {
            IsRespawning = true;
            // The count only grows, so a reader can detect a respawn it missed even after the flag
            // has been cleared.
            RespawnCount++;
            _state = CarState.AtRest(_definition, position - Vector3.up * _definition.RestingRootHeight, rotation);
            _hasState = true;
            _telemetry = default;
            transform.SetPositionAndRotation(position, rotation);
            if (_body != null)
            {
                _body.position = position;
                _body.rotation = rotation;
            }
            // Skips wheels that have not been created yet.
            for (var i = 0; i < 4; i++) _wheels[i]?.ResetDynamics();
            _input = CarInput.Neutral;
        }

        /// <summary>
        /// Raised by <see cref="Respawn"/> until <see cref="ClearRespawnFlag"/>
        /// is called, so a reader can mark the discontinuity.
        /// </summary>
        public bool IsRespawning { get; private set; }
        public int RespawnCount { get; private set; }

        public void ClearRespawnFlag() => IsRespawning = false;

        private void OnDrawGizmos()
        {
            if (_definition == null || _wheels[0] == null) return;
            var up = transform.up;
            for (var i = 0; i < 4; i++)
            {
                var wheel = _wheels[i];
                // The suspension cast length for this wheel. It is drawn as a grey ray when the
                // wheel has no contact.
                var reach = SuspensionModel.CastDistance(_definition.SuspensionRestLength,
                    _definition.RadiusFor((WheelId)i));
                if (wheel == null) continue;
                var mount = transform.TransformPoint(wheel.MountLocalPosition);
                if (!wheel.HasContact)
                {
                    Gizmos.color = new Color(0.5f, 0.5f, 0.5f, 0.8f);
                    Gizmos.DrawLine(mount, mount - up * reach);
                    continue;
                }
                Gizmos.color = Color.green;
                Gizmos.DrawLine(mount, wheel.ContactPoint);
                Gizmos.DrawSphere(wheel.ContactPoint, 0.05f);
                Gizmos.color = Color.cyan;
                Gizmos.DrawLine(wheel.ContactPoint, wheel.ContactPoint + wheel.ContactNormal * 0.5f);
                Gizmos.color = Color.yellow;
                // Forces are drawn at 0.00025 m per newton, so 4000 N gives a 1 m line.
                Gizmos.DrawLine(wheel.ContactPoint, wheel.ContactPoint + up * wheel.NormalForce * 0.00025f);
                Gizmos.color = Color.blue;
                Gizmos.DrawLine(wheel.WheelCenter, wheel.WheelCenter + wheel.Forward * 0.6f);
                Gizmos.color = Color.red;
                Gizmos.DrawLine(wheel.WheelCenter, wheel.WheelCenter + wheel.Right * 0.4f);
                Gizmos.color = Color.magenta;
                var force = wheel.Forward * wheel.LongitudinalForce + wheel.Right * wheel.LateralForce;
                Gizmos.DrawLine(wheel.ContactPoint, wheel.ContactPoint + force * 0.00025f);
            }
        }
    }
}
