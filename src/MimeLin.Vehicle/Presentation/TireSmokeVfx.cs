/*
 * Turns wheel slip into tyre smoke on four particle emitters, one per wheel, and exposes vehicle
 * data to other systems. TireSmokeVfx computes a demand for each wheel from the sideways slide and
 * the tread slip, scales it by wheel load, and smooths it with an attack/release envelope before
 * it sets emission rate, puff size and lifetime. For a local vehicle, LateUpdate reads the
 * controller's wheels each frame. For a network vehicle, the caller pushes demand through
 * SetNetworkDemand. Configure or ConfigureNetwork starts playback, and Park stops and clears it.
 * VehicleFootprintProvider reports footprint, position, yaw and paint eligibility, and
 * VehicleTelemetry formats a text report that includes the per-wheel smoke intensity.
 */
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation;
using MimeLin.Vehicle.Unity;
using UnityEngine;

namespace MimeLin.Vehicle.Presentation
{
    /// <summary>
    /// Four wheel-contact smoke emitters. Attack and release are driven with
    /// delta time.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TireSmokeVfx : MonoBehaviour
    {
        /// <summary>
        /// Slide and tread-slip speeds below the start value give intensity 0, speeds above the
        /// full value give 1, and speeds in between map linearly: a lateral speed of 4.75 gives
        /// (4.75 - 1.5) / 6.5 = 0.5.
        /// </summary>
        public const float SlideStartSpeed = 1.5f;
        public const float SlideFullSpeed = 8.0f;
        public const float WheelSlipStartSpeed = 2.5f;
        public const float WheelSlipFullSpeed = 9.0f;
        /// <summary>
        /// Envelope moves intensity by deltaTime / ramp per call, so a full rise from 0 to 1 takes
        /// AttackSeconds and a full fall takes ReleaseSeconds.
        /// </summary>
        public const float AttackSeconds = 0.15f;
        public const float ReleaseSeconds = 0.6f;
        public const float RearAxleShare = 1.0f;
        /// <summary>
        /// Fraction of the slip velocity that becomes the horizontal drift of the particles.
        /// </summary>
        public const float SlipEjectionFraction = 0.15f;
        /// <summary>
        /// Load share given to a wheel carrying no normal force; a wheel at or above its static
        /// corner load gets 1.
        /// </summary>
        public const float LightWheelShare = 0.60f;
        /// <summary>
        /// Particle rate at intensity 1, before the performance smoke multiplier.
        /// </summary>
        public const float MaximumParticlesPerSecond = 34.0f;
        public const float TeamTintStrength = 0.42f;
        /// <summary>
        /// Lifetime and diameter ranges keep their lower bound fixed; Apply grows the upper bound
        /// with intensity.
        /// </summary>
        public const float MinimumLifetime = 1.6f;
        public const float MaximumLifetime = 3.2f;
        public const float MinimumPuffDiameter = 1.0f;
        public const float MaximumPuffDiameter = 1.9f;

        /// <summary>
        /// Sum of the four smoothed wheel intensities; on the local path each one stays within
        /// 0..1.
        /// </summary>
        public float TotalIntensity
        {
            get
            {
                float total = 0.0f;
                for (int i = 0; i < _intensities.Length; i++) total += _intensities[i];
                return total;
            }
        }

        /// <summary>
        /// Skips emitter slots that have not been created yet.
        /// </summary>
        public int LiveParticleCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _emitters.Length; i++) if (_emitters[i] != null) count += _emitters[i].particleCount;
                return count;
            }
        }

        /// <summary>
        /// A wheel value outside the array reads as 0 instead of throwing.
        /// </summary>
        public float IntensityOf(WheelId wheel)
        {
            int i = (int)wheel;
            return i < 0 || i >= _intensities.Length ? 0.0f : _intensities[i];
        }

        public static float SlideIntensity(float lateralSpeed) =>
            Mathf.InverseLerp(SlideStartSpeed, SlideFullSpeed, Mathf.Abs(lateralSpeed));

        public static float WheelSlipIntensity(float treadSlipSpeed) =>
            Mathf.InverseLerp(WheelSlipStartSpeed, WheelSlipFullSpeed, Mathf.Abs(treadSlipSpeed));

        /// <summary>
        /// A non-positive static load returns 1, which avoids dividing by zero. A wheel at half its
        /// static load gets 0.6 + 0.4 × 0.5 = 0.8, and an overloaded wheel is clamped to 1.
        /// </summary>
        public static float LoadShare(float normalForce, float staticCornerLoad)
        {
            if (staticCornerLoad <= 0.0f) return 1.0f;
            return Mathf.Lerp(LightWheelShare, 1.0f,
                Mathf.Clamp01(normalForce / staticCornerLoad));
        }

        /// <summary>
        /// Front wheels never smoke on this path. A rear wheel takes the larger of its slide and
        /// tread intensities, times the clamped load share: slide 0.5 with tread 1.0 at share 0.8
        /// gives 0.8.
        /// </summary>
        public static float WheelDemand(WheelId wheel, float lateralSpeed, float treadSlipSpeed, float loadShare)
        {
            if (WheelIds.IsFront(wheel)) return 0.0f;
            float lateral = SlideIntensity(lateralSpeed) * RearAxleShare;
            float tread = WheelSlipIntensity(treadSlipSpeed);
            return Mathf.Clamp01(Mathf.Max(lateral, tread) * Mathf.Clamp01(loadShare));
        }

        /// <summary>
        /// Intensity 0.5 gives 17 particles per second before the performance multiplier.
        /// </summary>
        public static float EmissionRate(float intensity) => MaximumParticlesPerSecond * Mathf.Clamp01(intensity) *
            PerformanceFlags.SmokeMultiplier;

        /// <summary>
        /// Stores the material and mesh so that emitters created later pick them up in
        /// ConfigureEmitter, and pushes both onto the emitters that already exist.
        /// </summary>
        public void Bind(Material particleMaterial, Mesh particleMesh)
        {
            _particleMaterial = particleMaterial;
            _particleMesh = particleMesh;
            for (int i = 0; i < _emitters.Length; i++)
            {
                if (_emitters[i] == null) continue;
                ParticleSystemRenderer renderer = _emitters[i].GetComponent<ParticleSystemRenderer>();
                renderer.mesh = _particleMesh;
                renderer.sharedMaterial = _particleMaterial;
            }
        }

        /// <summary>
        /// EnsureEmitters runs before Silence so all four slots exist. Silence zeroes any intensity
        /// left from an earlier binding, and enabling the component lets LateUpdate drive the
        /// smoke.
        /// </summary>
        public void Configure(VehicleController controller)
        {
            _controller = controller;
            EnsureEmitters();
            Silence();
            for (int i = 0; i < _emitters.Length; i++)
                if (!_emitters[i].isPlaying) _emitters[i].Play();
            enabled = true;
        }

        /// <summary>
        /// Bind to a NETWORK vehicle. There is no local controller to read;
        /// the emission then comes entirely from SetNetworkDemand.
        /// </summary>
        public void ConfigureNetwork()
        {
            // With no controller, LateUpdate takes its early branch, so intensities change only
            // through SetNetworkDemand.
            _controller = null;
            EnsureEmitters();
            Silence();
            for (int i = 0; i < _emitters.Length; i++)
                if (!_emitters[i].isPlaying) _emitters[i].Play();
            enabled = true;
        }

        /// <summary>
        /// Steps one wheel's envelope using the caller's deltaTime and demand; the demand is not
        /// clamped here, but EmissionRate and Mathf.Lerp clamp the level when it is applied.
        /// </summary>
        public void SetNetworkDemand(WheelId wheel, float demand, float deltaTime,
                                     Vector3 slipVelocity,
                                     Vector3 contactPoint, Vector3 contactNormal)
        {
            int i = (int)wheel;
            // An invalid wheel is ignored before any emitter work is done.
            if (i < 0 || i >= _emitters.Length) return;
            EnsureEmitters();
            float next = Envelope(_intensities[i], demand, deltaTime);
            _intensities[i] = next;
            ParticleSystem emitter = _emitters[i];
            Apply(emitter, next);
            // Once intensity reaches zero, the emitter keeps its last position and drift;
            // particles already emitted finish in world space.
            if (next <= 0.0f) return;
            ApplyEjection(emitter, slipVelocity);
            PlaceEmitter(emitter, contactPoint, contactNormal);
        }

        /// <summary>
        /// Alpha is forced to the neutral alpha, and then the colour gradient is rebuilt on every
        /// emitter.
        /// </summary>
        public void SetTeamColour(Color teamColour)
        {
            teamColour.a = NeutralSmoke.a;
            _teamColour = teamColour;
            ApplyParticleColour();
        }

        /// <summary>
        /// Stops emission, clears live particles and disables LateUpdate. Configure or
        /// ConfigureNetwork restarts the emitters, because both call Play on any emitter that is
        /// not playing.
        /// </summary>
        public void Park()
        {
            _controller = null;
            Silence();
            for (int i = 0; i < _emitters.Length; i++)
                if (_emitters[i] != null) _emitters[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            enabled = false;
        }

        /// <summary>
        /// Creates the emitters early so that Bind and Configure find filled slots.
        /// </summary>
        private void Awake() => EnsureEmitters();

        /// <summary>
        /// With no controller (network mode or parked), only the size multiplier is refreshed, so
        /// changes to the performance flag still reach the emitters.
        /// </summary>
        private void LateUpdate()
        {
            if (_controller == null || _controller.Definition == null)
            {
                ApplySizeMultiplier();
                return;
            }
            EnsureEmitters();
            ApplySizeMultiplier();
            VehicleDefinition definition = _controller.Definition;
            float dt = Time.deltaTime;
            float staticLoad = definition.StaticCornerLoad;
            // Body velocity projected onto the vehicle's right axis; all four wheels share this
            // one value, and it is 0 when there is no body.
            float lateralSpeed = _controller.Body != null ? Vector3.Dot(_controller.Body.linearVelocity, _controller.transform.right) : 0.0f;
            // Wheels[i] is indexed with the same 0..3 order as WheelId and the emitter slots.
            for (int i = 0; i < 4; i++)
            {
                WheelState wheel = _controller.Wheels[i];
                float radius = definition.RadiusFor((WheelId)i);
                ParticleSystem emitter = _emitters[i];
                // Tread slip is wheel surface speed minus ground speed: 30 rad/s × 0.33 m radius =
                // 9.9, minus a longitudinal speed of 5, gives 4.9, which is an intensity of (4.9 -
                // 2.5) / 6.5 ≈ 0.37.
                float tread = wheel.HasContact ? wheel.AngularVelocity * radius - wheel.LongitudinalSpeed : 0.0f;
                float demand = wheel.HasContact
                    ? WheelDemand(wheel.Id, lateralSpeed, tread,
                                  LoadShare(wheel.NormalForce, staticLoad))
                    : 0.0f;
                // An airborne wheel targets 0, so its smoke fades over ReleaseSeconds instead of
                // cutting off.
                float next = Envelope(_intensities[i], demand, dt);
                _intensities[i] = next;
                // While the wheel is off the ground, its emitter stays at the last contact point.
                if (wheel.HasContact) PlaceEmitter(emitter, wheel.ContactPoint, wheel.ContactNormal);
                Apply(emitter, next);
                if (next <= 0.0f) continue;
                // Drift is the negated slip, made of tread slip along the wheel's forward axis
                // plus lateral speed along its right axis, so the smoke trails away opposite the
                // sliding contact.
                ApplyEjection(emitter, -(wheel.Forward * tread + wheel.Right * wheel.LateralSpeed));
            }
        }

        /// <summary>
        /// A zero or negative deltaTime holds the value, which keeps a paused frame still. Rising
        /// from 0 towards 1 with dt 0.05 steps by 0.05 / 0.15 ≈ 0.33, and falling from 1 steps by
        /// 0.05 / 0.6 ≈ 0.083; MoveTowards never overshoots the target.
        /// </summary>
        public static float Envelope(float current, float target, float deltaTime)
        {
            if (deltaTime <= 0.0f) return current;
            float ramp = target > current ? AttackSeconds : ReleaseSeconds;
            return ramp <= 0.0f ? target : Mathf.MoveTowards(current, target, deltaTime / ramp);
        }

        /// <summary>
        /// At level 0 the size range collapses to 1.0 and the lifetime range to 1.6. At level 1
        /// they span 1.0–1.9 and 1.6–3.2.
        /// </summary>
        private void Apply(ParticleSystem emitter, float level)
        {
            ParticleSystem.EmissionModule emission = emitter.emission;
            emission.rateOverTime = EmissionRate(level);
            ParticleSystem.MainModule main = emitter.main;
            main.startSize = new ParticleSystem.MinMaxCurve(MinimumPuffDiameter,
                Mathf.Lerp(MinimumPuffDiameter, MaximumPuffDiameter, level));
            main.startLifetime = new ParticleSystem.MinMaxCurve(MinimumLifetime,
                Mathf.Lerp(MinimumLifetime, MaximumLifetime, level));
        }

        /// <summary>
        /// Zeroes intensities and emission rates only; particles already alive are left to finish.
        /// </summary>
        private void Silence()
        {
            for (int i = 0; i < _intensities.Length; i++)
            {
                _intensities[i] = 0.0f;
                if (_emitters[i] != null)
                {
                    ParticleSystem.EmissionModule emission = _emitters[i].emission;
                    emission.rateOverTime = 0.0f;
                }
            }
        }

        /// <summary>
        /// A normal with squared length of 0.25 or less (length ≤ 0.5) counts as degenerate and is
        /// replaced by world up. The emitter is lifted 0.10 along the normal, and its up axis is
        /// turned onto the normal.
        /// </summary>
        private static void PlaceEmitter(ParticleSystem emitter, Vector3 contactPoint, Vector3 contactNormal)
        {
            Vector3 normal = contactNormal.sqrMagnitude > 0.25f
                ? contactNormal.normalized
                : Vector3.up;
            emitter.transform.SetPositionAndRotation(contactPoint + normal * 0.10f,
                Quaternion.FromToRotation(Vector3.up, normal));
        }

        /// <summary>
        /// Only x and z are overwritten, each keeping a ±0.22 spread around the drift; y keeps the
        /// upward range set in ConfigureEmitter. A drift that is not finite falls back to zero.
        /// </summary>
        private static void ApplyEjection(ParticleSystem emitter, Vector3 slipVelocity)
        {
            Vector3 ejection = slipVelocity * SlipEjectionFraction;
            if (!MathUtility.IsFinite(ejection)) ejection = Vector3.zero;
            ParticleSystem.VelocityOverLifetimeModule velocity = emitter.velocityOverLifetime;
            velocity.x = new ParticleSystem.MinMaxCurve(ejection.x - 0.22f, ejection.x + 0.22f);
            velocity.z = new ParticleSystem.MinMaxCurve(ejection.z - 0.22f, ejection.z + 0.22f);
        }

        /// <summary>
        /// Reuses a child named TireSmoke_ plus the enum name if one exists, so repeated calls and
        /// rebuilt slots do not create duplicates. Existing and new children both get the full
        /// emitter setup.
        /// </summary>
        private void EnsureEmitters()
        {
            for (int i = 0; i < 4; i++)
            {
                if (_emitters[i] != null) continue;
                Transform existing = transform.Find(string.Format("TireSmoke_{0}", (WheelId)i));
                GameObject child = existing != null ? existing.gameObject : new GameObject(string.Format("TireSmoke_{0}", (WheelId)i));
                child.transform.SetParent(transform, false);
                ParticleSystem emitter = child.GetComponent<ParticleSystem>();
                if (emitter == null) emitter = child.AddComponent<ParticleSystem>();
                ConfigureEmitter(emitter);
                _emitters[i] = emitter;
            }
            ApplyParticleColour();
            ApplySizeMultiplier();
        }

        /// <summary>
        /// World simulation space leaves particles where they were emitted while the car moves on.
        /// Zero start speed means motion comes only from velocity over lifetime and noise, and the
        /// small negative gravity makes puffs rise slowly. Play-on-awake is off because Configure
        /// starts playback.
        /// </summary>
        private void ConfigureEmitter(ParticleSystem emitter)
        {
            ParticleSystem.MainModule main = emitter.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(MinimumLifetime, MaximumLifetime);
            main.startSpeed = 0.0f;
            main.startSize = new ParticleSystem.MinMaxCurve(MinimumPuffDiameter, MaximumPuffDiameter);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0.0f, Mathf.PI * 2.0f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0.0f, Mathf.PI * 2.0f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0.0f, Mathf.PI * 2.0f);
            main.gravityModifier = -0.010f;
            main.maxParticles = 512;

            ParticleSystem.EmissionModule emission = emitter.emission;
            emission.enabled = true;
            emission.rateOverTime = 0.0f;

            ParticleSystem.ShapeModule shape = emitter.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.24f;
            shape.radiusThickness = 1.0f;

            ParticleSystem.VelocityOverLifetimeModule velocity = emitter.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.y = new ParticleSystem.MinMaxCurve(0.18f, TeamTintStrength);
            velocity.x = new ParticleSystem.MinMaxCurve(-0.22f, 0.22f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.22f, 0.22f);

            ParticleSystem.SizeOverLifetimeModule size = emitter.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(MinimumPuffDiameter, new AnimationCurve(
                new Keyframe(0.0f, 0.80f), new Keyframe(0.38f, 1.15f), new Keyframe(1.0f, MinimumLifetime)));

            ParticleSystem.NoiseModule noise = emitter.noise;
            noise.enabled = true;
            noise.strength = 0.16f;
            noise.frequency = 0.36f;
            noise.scrollSpeed = 0.10f;

            ParticleSystem.CollisionModule collision = emitter.collision;
            collision.enabled = false;

            ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            // Uses whatever mesh and material are in the fields at this point; Bind updates
            // existing emitters later.
            renderer.mesh = _particleMesh;
            renderer.sharedMaterial = _particleMaterial;
            renderer.enableGPUInstancing = true;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
        }

        /// <summary>
        /// The peak colour moves 42% from neutral towards the team colour, so a neutral red of 0.76
        /// against a team red of 0.10 gives 0.76 + (0.10 - 0.76) × 0.42 ≈ 0.48. Over its lifetime
        /// the colour moves 72% back towards neutral, and both alpha keys are 1, so the gradient
        /// does not fade alpha.
        /// </summary>
        private void ApplyParticleColour()
        {
            Color peak = Color.Lerp(NeutralSmoke, _teamColour, TeamTintStrength);
            peak.a = 1f;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(peak, 0.0f),
                    new GradientColorKey(Color.Lerp(peak, NeutralSmoke, 0.72f), 1.0f)
                },
                new[]
                {
                    new GradientAlphaKey(1.0f, 0.0f),
                    new GradientAlphaKey(1.0f, 1.0f)
                });
            for (int i = 0; i < _emitters.Length; i++)
            {
                if (_emitters[i] == null) continue;
                ParticleSystem.ColorOverLifetimeModule color = _emitters[i].colorOverLifetime;
                color.enabled = true;
                color.color = gradient;
            }
        }

        /// <summary>
        /// Runs every LateUpdate but only writes when the flag has changed; the starting value of
        /// -1 forces the first write.
        /// </summary>
        private void ApplySizeMultiplier()
        {
            float multiplier = PerformanceFlags.SmokeSizeMultiplier;
            if (Mathf.Approximately(_appliedSizeMultiplier, multiplier)) return;
            for (int i = 0; i < _emitters.Length; i++)
            {
                if (_emitters[i] == null) continue;
                ParticleSystem.SizeOverLifetimeModule size = _emitters[i].sizeOverLifetime;
                ParticleSystem.MinMaxCurve curve = size.size;
                curve.curveMultiplier = multiplier;
                size.size = curve;
            }
            _appliedSizeMultiplier = multiplier;
        }

        /// <summary>
        /// Both arrays are indexed by (int)WheelId, one slot per wheel.
        /// </summary>
        private readonly ParticleSystem[] _emitters = new ParticleSystem[4];
        private readonly float[] _intensities = new float[4];
        [SerializeField] private Material _particleMaterial;
        [SerializeField] private Mesh _particleMesh;
        [SerializeField] private VehicleController _controller;
        /// <summary>
        /// Team colour used until SetTeamColour is called.
        /// </summary>
        private Color _teamColour = new Color(0.10f, 0.75f, 0.95f, 1.0f);
        private float _appliedSizeMultiplier = -1.0f;
        private static readonly Color NeutralSmoke = new Color(0.76f, 0.80f, 0.84f, 1.0f);
    }

    /// <summary>
    /// Exposes the local vehicle footprint to paint and wall services without
    /// coupling either of those systems to the controller's concrete type.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleFootprintProvider : MonoBehaviour
    {
        [SerializeField] private VehicleController _controller;
        /// <summary>
        /// With the default of 3, a car with two wheels off the ground cannot paint.
        /// </summary>
        [Tooltip("Minimum number of wheels touching the ground before the vehicle may paint.")]
        [SerializeField] private int _minimumContactCount = 3;

        public void Configure(VehicleController controller)
        {
            _controller = controller;
        }

        public VehicleController Controller => _controller;

        /// <summary>
        /// Without a controller or definition, the footprint size is zero.
        /// </summary>
        public float FootprintLength => _controller != null && _controller.Definition != null
            ? _controller.Definition.FootprintLength
            : 0.0f;

        public float FootprintWidth => _controller != null && _controller.Definition != null
            ? _controller.Definition.FootprintWidth
            : 0.0f;

        /// <summary>
        /// Drops height and returns world x and z, falling back to this object's own transform when
        /// there is no controller.
        /// </summary>
        public Vector2 PlanarPosition
        {
            get
            {
                Vector3 p = _controller != null ? _controller.RootPosition : transform.position;
                return new Vector2(p.x, p.z);
            }
        }

        /// <summary>
        /// Unity Euler yaw in degrees, within 0..360.
        /// </summary>
        public float YawDegrees => _controller != null
            ? _controller.RootRotation.eulerAngles.y
            : transform.eulerAngles.y;

        public int ContactCount => _controller != null ? _controller.ContactCount : 0;

        /// <summary>
        /// Requires a controller with a definition, no respawn in progress, and at least the
        /// minimum number of wheels in contact.
        /// </summary>
        public bool CanPaint => _controller != null
            && _controller.Definition != null
            && !_controller.IsRespawning
            && ContactCount >= _minimumContactCount;
    }

    /// <summary>
    /// Development observability. It reads vehicle state and has no write path
    /// back into the simulation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VehicleTelemetry : MonoBehaviour
    {
        [SerializeField] private VehicleController _controller;
        /// <summary>
        /// Held as a MonoBehaviour so it can be serialized. The property casts it to the interface,
        /// and assigning an implementation that is not a MonoBehaviour stores null.
        /// </summary>
        [SerializeField] private MonoBehaviour _aidReadout;

        public IDriverAidReadout AidReadout
        {
            get { return _aidReadout as IDriverAidReadout; }
            set { _aidReadout = value as MonoBehaviour; }
        }

        private readonly System.Text.StringBuilder _builder = new System.Text.StringBuilder(1024);
        private TireSmokeVfx _smoke;

        public void Configure(VehicleController controller)
        {
            _controller = controller;
            // Searches inactive children as well; the smoke column reads IntensityOf from this
            // component.
            _smoke = controller != null ? controller.GetComponentInChildren<TireSmokeVfx>(true) : null;
        }

        public VehicleController Controller => _controller;
        /// <summary>
        /// Metres per second times 3.6 gives kilometres per hour: 10 m/s becomes 36 km/h.
        /// </summary>
        public float SpeedKilometersPerHour => _controller != null
            ? _controller.SpeedMetersPerSecond * 3.6f
            : 0.0f;

        /// <summary>
        /// Reuses one builder, cleared on each call, and returns a new string each time. Wheel
        /// columns are padded to fixed widths so they line up under the header row, and null wheels
        /// are skipped.
        /// </summary>
        public string BuildReport()
        {
            _builder.Clear();
            if (_controller == null || _controller.Definition == null)
            {
                _builder.Append("No vehicle");
                return _builder.ToString();
            }
            VehicleDefinition definition = _controller.Definition;
            _builder.Append("model      ").Append(definition.DisplayName).Append('\n');
            // Any drivetrain other than front-wheel drive is shown as RWD.
            _builder.Append("drivetrain ").Append(definition.Drivetrain == Drivetrain.FrontWheelDrive ? "FWD" : "RWD").Append('\n');
            _builder.Append("mass       ").Append(definition.Mass.ToString("F0")).Append(" kg\n");
            _builder.Append("speed      ").Append(SpeedKilometersPerHour.ToString("F1")).Append(" km/h\n");
            _builder.Append("yaw rate   ").Append(_controller.YawRateDegreesPerSecond.ToString("F1")).Append(" deg/s\n");
            _builder.Append("throttle   ").Append(_controller.LastInput.Throttle.ToString("F2"))
                .Append("   brake ").Append(_controller.LastInput.Brake.ToString("F2")).Append('\n');
            _builder.Append("handbrake  ").Append(_controller.LastInput.Handbrake.ToString("F2"))
                .Append("   steer ").Append(_controller.LastInput.Steer.ToString("F2")).Append('\n');
            IDriverAidReadout readout = AidReadout;
            if (readout != null)
            {
                string aids = readout.DescribeAids();
                if (!string.IsNullOrEmpty(aids)) _builder.Append(aids).Append('\n');
            }
            _builder.Append("wheel  cont     Fz      slipR   slipA     Fx       Fy    smk\n");
            for (int i = 0; i < 4; i++)
            {
                WheelState wheel = _controller.Wheels[i];
                if (wheel == null) continue;
                _builder.Append(wheel.Id.ShortLabel().PadRight(6));
                _builder.Append((wheel.HasContact ? "yes" : "no").PadRight(5));
                _builder.Append(wheel.NormalForce.ToString("F0").PadLeft(7));
                _builder.Append(wheel.SlipRatio.ToString("F3").PadLeft(9));
                _builder.Append(wheel.SlipAngleDegrees.ToString("F1").PadLeft(8));
                _builder.Append(wheel.LongitudinalForce.ToString("F0").PadLeft(9));
                _builder.Append(wheel.LateralForce.ToString("F0").PadLeft(9));
                // The smoke column reads 0 when no TireSmokeVfx was found.
                _builder.Append((_smoke != null ? _smoke.IntensityOf(wheel.Id) : 0.0f).ToString("F2").PadLeft(7));
                // A wheel whose friction is saturated is marked with a trailing SAT.
                if (wheel.FrictionSaturated) _builder.Append("  SAT");
                _builder.Append('\n');
            }
            return _builder.ToString();
        }
    }
}
