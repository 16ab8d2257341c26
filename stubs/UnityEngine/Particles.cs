// Stands in for Unity's particle system (UnityEngine.ParticleSystem and its modules): plain. The modules keep
// what is set on the system they belong to; no particle is simulated or drawn.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemShapeType { Circle = 10 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemRenderMode { Mesh }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public bool enableGPUInstancing { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        readonly Settings _settings = new Settings();

        /// <summary>
        /// This is always 0 because no particles exist. Unity counts the live particles.
        /// </summary>
        public int particleCount => 0;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public MainModule main => new MainModule(_settings);
        public EmissionModule emission => new EmissionModule(_settings);
        public ShapeModule shape => new ShapeModule(_settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_settings);
        public NoiseModule noise => new NoiseModule(_settings);
        public CollisionModule collision => new CollisionModule(_settings);

        internal sealed class Settings
        {
            /// <summary>
            /// Every setting starts at false or zero except maxParticles. A new Unity system
            /// instead begins looping, playing on awake and emitting, with lifetime, speed and size
            /// already set.
            /// </summary>
            public bool loop, playOnAwake, startRotation3D, emissionEnabled, sizeEnabled, colourEnabled, noiseEnabled, collisionEnabled, velocityEnabled, shapeEnabled;
            public ParticleSystemSimulationSpace simulationSpace, velocitySpace;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotationX, startRotationY, startRotationZ, gravityModifier, rateOverTime;
            public MinMaxCurve velocityX, velocityY, velocityZ, size;
            public MinMaxGradient colour;
            public int maxParticles = 1000;
            public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness, noiseStrength, noiseFrequency, noiseScrollSpeed;
        }

        public struct MinMaxCurve
        {
            public float constantMax;
            public float curveMultiplier;
            public MinMaxCurve(float constant) { constantMax = constant; curveMultiplier = 0f; }
            /// <summary>
            /// The minimum is dropped, whereas Unity keeps it in constantMin and picks values
            /// between the two.
            /// </summary>
            public MinMaxCurve(float min, float max) { constantMax = max; curveMultiplier = 0f; }
            /// <summary>
            /// The curve is dropped and only the multiplier is kept; Unity keeps the curve and
            /// samples it.
            /// </summary>
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMax = 0f; curveMultiplier = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// The gradient is dropped, whereas Unity's MinMaxGradient keeps it.
            /// </summary>
            public MinMaxGradient(Gradient gradient) { }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly Settings _s;
            internal MainModule(Settings s) { _s = s; }
            public bool loop { get => _s.loop; set => _s.loop = value; }
            public bool playOnAwake { get => _s.playOnAwake; set => _s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s.simulationSpace; set => _s.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => _s.startLifetime; set => _s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s.startSpeed; set => _s.startSpeed = value; }
            public MinMaxCurve startSize { get => _s.startSize; set => _s.startSize = value; }
            public bool startRotation3D { get => _s.startRotation3D; set => _s.startRotation3D = value; }
            public MinMaxCurve startRotationX { get => _s.startRotationX; set => _s.startRotationX = value; }
            public MinMaxCurve startRotationY { get => _s.startRotationY; set => _s.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => _s.startRotationZ; set => _s.startRotationZ = value; }
            public MinMaxCurve gravityModifier { get => _s.gravityModifier; set => _s.gravityModifier = value; }
            public int maxParticles { get => _s.maxParticles; set => _s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly Settings _s;
            internal EmissionModule(Settings s) { _s = s; }
            public bool enabled { get => _s.emissionEnabled; set => _s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s.rateOverTime; set => _s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Settings _s;
            internal ShapeModule(Settings s) { _s = s; }
            public bool enabled { get => _s.shapeEnabled; set => _s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _s.shapeType; set => _s.shapeType = value; }
            public float radius { get => _s.radius; set => _s.radius = value; }
            public float radiusThickness { get => _s.radiusThickness; set => _s.radiusThickness = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings _s;
            internal VelocityOverLifetimeModule(Settings s) { _s = s; }
            public bool enabled { get => _s.velocityEnabled; set => _s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => _s.velocitySpace; set => _s.velocitySpace = value; }
            public MinMaxCurve x { get => _s.velocityX; set => _s.velocityX = value; }
            public MinMaxCurve y { get => _s.velocityY; set => _s.velocityY = value; }
            public MinMaxCurve z { get => _s.velocityZ; set => _s.velocityZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings _s;
            internal SizeOverLifetimeModule(Settings s) { _s = s; }
            public bool enabled { get => _s.sizeEnabled; set => _s.sizeEnabled = value; }
            public MinMaxCurve size { get => _s.size; set => _s.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings _s;
            internal ColorOverLifetimeModule(Settings s) { _s = s; }
            public bool enabled { get => _s.colourEnabled; set => _s.colourEnabled = value; }
            public MinMaxGradient color { get => _s.colour; set => _s.colour = value; }
        }

        public struct NoiseModule
        {
            readonly Settings _s;
            internal NoiseModule(Settings s) { _s = s; }
            public bool enabled { get => _s.noiseEnabled; set => _s.noiseEnabled = value; }
            /// <summary>
            /// Only constantMax is stored, so a curve-based value is lost. For example, setting new
            /// MinMaxCurve(2f, curve) reads back as a constant of 0 with a multiplier of 0, whereas
            /// Unity keeps both the curve and the multiplier.
            /// </summary>
            public MinMaxCurve strength { get => _s.noiseStrength; set => _s.noiseStrength = value.constantMax; }
            public MinMaxCurve frequency { get => _s.noiseFrequency; set => _s.noiseFrequency = value.constantMax; }
            public MinMaxCurve scrollSpeed { get => _s.noiseScrollSpeed; set => _s.noiseScrollSpeed = value.constantMax; }
        }

        public struct CollisionModule
        {
            readonly Settings _s;
            internal CollisionModule(Settings s) { _s = s; }
            public bool enabled { get => _s.collisionEnabled; set => _s.collisionEnabled = value; }
        }
    }
}
