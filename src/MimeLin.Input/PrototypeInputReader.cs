/*
 * Turns keyboard actions, on-screen controls, an optional higher-level source or a scripted
 * snapshot into one car input per step, and raises events for one-shot keys. Awake builds the
 * actions, OnEnable and OnDisable switch them on and off and follow preference changes, and
 * OnDestroy disposes them. Read picks its source in order: the scripted snapshot while suppressed,
 * then Canonical, then keyboard merged with virtual controls. Both of the last two paths pass
 * steering through SteeringRateLimit from the previous output held in _lastSteer, and the
 * keyboard/touch target comes from a cached adapter wrapping the shared SteeringFilter.
 */
using System;
using MimeLin.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MimeLin.Input
{
    [DisallowMultipleComponent]
    public sealed class PrototypeInputReader : MonoBehaviour, ICarInputSource
    {
        private InputAction _steer;
        private InputAction _throttle;
        private InputAction _brake;
        private InputAction _handbrake;
        private InputAction _respawn;
        private InputAction _clearCanvas;
        private InputAction _toggleTeam;
        private InputAction _toggleTelemetry;
        private InputAction _togglePause;
        private InputAction _stepPhysics;

        private SteeringControlMode _steeringMode;
        /// <summary>
        /// Last rate-limited steer output, shared by the Canonical and keyboard/touch paths, so
        /// switching between them continues from this value instead of jumping.
        /// </summary>
        private float _lastSteer;
        private CarInput _scriptedInput = CarInput.Neutral;
        private readonly SteeringFilter _steering = new SteeringFilter();
        private ISteeringAdapter _adapter;
        private SteeringControlMode _adapterMode;
        private float _adapterSpeed;

        /// <summary>
        /// Active steering control. Changing it resets the steering filter so
        /// state built under one mode cannot leak into another.
        /// </summary>
        public SteeringControlMode SteeringMode
        {
            get => _steeringMode;
            set
            {
                // Without this guard, every ApplyPreferences call, including the one in each
                // OnEnable, would reset the filter mid-turn even when the mode did not change.
                if (_steeringMode == value) return;
                _steeringMode = value;
                _steering.Reset();
            }
        }

        /// <summary>Steering filter used by the keyboard/touch path.</summary>
        public SteeringFilter Steering => _steering;

        /// <summary>
        /// Optional higher-level source whose intent takes precedence over
        /// the keyboard/touch steering path.
        /// </summary>
        public ICarInputSource Canonical { get; set; }

        public ISteeringAdapter Adapter
        {
            get
            {
                // The adapter is rebuilt when the mode or steer speed no longer match what it was
                // built with, so a change to SteeringSettings takes effect on the next access.
                // Approximately keeps float noise from forcing a rebuild. Each new adapter wraps
                // the same _steering filter, so the filter state carries across rebuilds.
                if (_adapter == null ||
                    _adapterMode != _steeringMode ||
                    !Mathf.Approximately(_adapterSpeed, _steeringSettings.SteerSpeed))
                {
                    _adapterMode = _steeringMode;
                    _adapterSpeed = _steeringSettings.SteerSpeed;
                    _adapter = new FilterSteeringAdapter(_steering, _adapterMode, _adapterSpeed);
                }
                return _adapter;
            }
        }

        /// <summary>
        /// Touch and on-screen control state. Kept separate from the
        /// keyboard reads so the two sources never clobber each other.
        /// </summary>
        public VirtualControlState VirtualControls { get; } = new VirtualControlState();

        /// <summary>
        /// When set, <see cref="Read()"/> ignores live devices and returns the
        /// snapshot provided through <see cref="SetScriptedInput"/>.
        /// </summary>
        public bool SuppressUserInput { get; set; }

        public event Action RespawnRequested;
        public event Action ClearCanvasRequested;
        public event Action ToggleTeamRequested;
        public event Action ToggleTelemetryRequested;
        public event Action TogglePauseRequested;
        public event Action StepPhysicsRequested;

        private void Awake()
        {
            // Runs before the actions exist; it only touches the mode and settings, so that order
            // is fine.
            ApplyPreferences();

            _steer = new InputAction("Steer", InputActionType.Value);
            // Two composites let either A/D or the arrow keys steer; each composite yields -1, 0
            // or +1.
            _steer.AddCompositeBinding("1DAxis")
                .With("Negative", "<Keyboard>/a")
                .With("Positive", "<Keyboard>/d");
            _steer.AddCompositeBinding("1DAxis")
                .With("Negative", "<Keyboard>/leftArrow")
                .With("Positive", "<Keyboard>/rightArrow");

            _throttle = new InputAction("Throttle", InputActionType.Value);
            _throttle.AddBinding("<Keyboard>/w");
            _throttle.AddBinding("<Keyboard>/upArrow");

            _brake = new InputAction("Brake", InputActionType.Value);
            _brake.AddBinding("<Keyboard>/s");
            _brake.AddBinding("<Keyboard>/downArrow");

            _handbrake = new InputAction("Handbrake", InputActionType.Value);
            _handbrake.AddBinding("<Keyboard>/space");

            _respawn = new InputAction("Respawn", InputActionType.Button, "<Keyboard>/r");
            _clearCanvas = new InputAction("ClearCanvas", InputActionType.Button, "<Keyboard>/c");
            _toggleTeam = new InputAction("ToggleTeam", InputActionType.Button, "<Keyboard>/tab");
            _toggleTelemetry = new InputAction("ToggleTelemetry", InputActionType.Button, "<Keyboard>/f1");
            _togglePause = new InputAction("TogglePause", InputActionType.Button, "<Keyboard>/p");
            _stepPhysics = new InputAction("StepPhysics", InputActionType.Button, "<Keyboard>/o");

            // Handlers go through Raise so that SuppressUserInput also mutes these one-shot keys.
            _respawn.performed += _ => Raise(RespawnRequested);
            _clearCanvas.performed += _ => Raise(ClearCanvasRequested);
            _toggleTeam.performed += _ => Raise(ToggleTeamRequested);
            _toggleTelemetry.performed += _ => Raise(ToggleTelemetryRequested);
            _togglePause.performed += _ => Raise(TogglePauseRequested);
            _stepPhysics.performed += _ => Raise(StepPhysicsRequested);
        }

        private void OnEnable()
        {
            // Preferences are applied again here to pick up any change made while the component
            // was disabled.
            ControlPreferences.Changed += ApplyPreferences;
            ApplyPreferences();
            _steer.Enable();
            _throttle.Enable();
            _brake.Enable();
            _handbrake.Enable();
            _respawn.Enable();
            _clearCanvas.Enable();
            _toggleTeam.Enable();
            _toggleTelemetry.Enable();
            _togglePause.Enable();
            _stepPhysics.Enable();
        }

        private void OnDisable()
        {
            // Unsubscribing stops the static event from calling into this component while it is
            // disabled or destroyed.
            ControlPreferences.Changed -= ApplyPreferences;
            _steer.Disable();
            _throttle.Disable();
            _brake.Disable();
            _handbrake.Disable();
            _respawn.Disable();
            _clearCanvas.Disable();
            _toggleTeam.Disable();
            _toggleTelemetry.Disable();
            _togglePause.Disable();
            _stepPhysics.Disable();
        }

        private void OnDestroy()
        {
            // The null checks cover the case where Awake never created the actions.
            _steer?.Dispose();
            _throttle?.Dispose();
            _brake?.Dispose();
            _handbrake?.Dispose();
            _respawn?.Dispose();
            _clearCanvas?.Dispose();
            _toggleTeam?.Dispose();
            _toggleTelemetry?.Dispose();
            _togglePause?.Dispose();
            _stepPhysics?.Dispose();
        }

        /// <summary>
        /// Pull steering settings from persisted preferences. Called whenever
        /// the preferences change.
        /// </summary>
        private void ApplyPreferences()
        {
            SteeringMode = ControlPreferences.SteeringMode;
            _steeringSettings = ControlPreferences.Steering;
        }

        /// <summary>
        /// Starts at the defaults until ApplyPreferences replaces it with the persisted steering
        /// settings.
        /// </summary>
        private MimeLin.Core.SteeringAssist.Settings _steeringSettings =
            MimeLin.Core.SteeringAssist.Settings.Default;

        /// <summary>Steering tuning used to build the steering adapter.</summary>
        public MimeLin.Core.SteeringAssist.Settings SteeringSettings
        {
            get => _steeringSettings;
            set => _steeringSettings = value;
        }

        private void Raise(Action handler)
        {
            // Suppressed input drops button events as well as driving input.
            if (SuppressUserInput) return;
            handler?.Invoke();
        }

        /// <summary>Provides the input used while user input is
        /// suppressed.</summary>
        public void SetScriptedInput(CarInput snapshot) => _scriptedInput = snapshot;

        /// <summary>Samples gameplay intent using the simulation step.</summary>
        public CarInput ReadInput() => Read();

        /// <summary>
        /// Uses the physics step, so calling it outside FixedUpdate still advances the steering
        /// filter and rate limit by one fixed step.
        /// </summary>
        public CarInput Read() => Read(Time.fixedDeltaTime);

        public CarInput Read(float stepSeconds)
        {
            // The snapshot is returned untouched, with no rate limiting, and _lastSteer is not
            // updated, so steering resumes from its pre-suppression value when suppression ends.
            if (SuppressUserInput) return _scriptedInput;

            // Before Awake has created the actions, the keyboard reads as neutral.
            CarInput keyboard = _steer != null
                ? new CarInput(_steer.ReadValue<float>(), _throttle.ReadValue<float>(),
                               _brake.ReadValue<float>(), _handbrake.ReadValue<float>())
                : CarInput.Neutral;
            // A negative step is clamped to zero before it reaches the filter or the rate limit.
            var step = Mathf.Max(0f, stepSeconds);
            if (Canonical != null)
            {
                // Here keyboard and virtual controls are ignored entirely; only the steer is
                // rate-limited, while throttle, brake and handbrake pass through as decoded.
                CarInput decoded = Canonical.ReadInput();
                _lastSteer = SteeringRateLimit.Apply(_lastSteer, decoded.Steer, step);
                return new CarInput(_lastSteer, decoded.Throttle, decoded.Brake, decoded.Handbrake);
            }

            // Pedals take the larger of the keyboard and virtual values, e.g. keyboard throttle 1
            // and virtual 0.3 give 1. The steer from CombineWith is discarded; steering comes from
            // Steer below.
            var pedals = VirtualControls.CombineWith(in keyboard);
            var target = Steer(in keyboard, step);
            _lastSteer = SteeringRateLimit.Apply(_lastSteer, target, step);
            return new CarInput(_lastSteer, pedals.Throttle, pedals.Brake, pedals.Handbrake);
        }

        private float Steer(in CarInput keyboard, float step)
        {
            // The thresholds turn analog values into held flags: keyboard steer -1 sets left, and
            // a virtual button at 0.6 counts as held. Both flags can be true at once, and the
            // adapter receives both.
            var left = keyboard.Steer < -0.5f ||
                       VirtualControls.Get(VirtualControlAxis.SteerLeft) > 0.5f;
            var right = keyboard.Steer > 0.5f ||
                        VirtualControls.Get(VirtualControlAxis.SteerRight) > 0.5f;
            // Reading Adapter may rebuild it first. The joystick axis is passed through without a
            // threshold.
            return Adapter.Steer(left, right, VirtualControls.SteerAxis, step);
        }
    }
}
