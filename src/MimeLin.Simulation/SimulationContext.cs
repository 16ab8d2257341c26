using MimeLin.Core;
using MimeLin.Vehicle.Config;
using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// The immutable world every simulation model reads. A value, not a singleton:
    /// physics models never reach for ambient state, so a headless test constructs the same shape
    /// the Unity body does with zero subsystems alive.
    /// </summary>
    public readonly struct SimulationContext
    {
        public readonly VehicleDefinition Definition;
        /// <summary>
        /// Stored as given. Nothing here checks it for null.
        /// </summary>
        public readonly IGroundProbe GroundProbe;
        /// <summary>
        /// Seconds per step. Standard passes the fixed 1/60, never a frame delta.
        /// </summary>
        public readonly float DeltaTime;
        /// <summary>
        /// A vector, not a scalar. Standard passes (0, -9.81, 0), whose magnitude is 9.81.
        /// </summary>
        public readonly Vector3 Gravity;

        /// <summary>
        /// Yaw-rate damping, deg/s lost per deg/s gained. The rigid chassis's stand-in for body-slip
        /// angle.
        /// </summary>
        public readonly float AngularDamping;

        /// <summary>
        /// True while a grid-hold gate has the body's rigidbody constrained.
        /// <c>VehicleController</c> sets it from its own gate — the gate state is owned at the ASMDEF seam,
        /// this field only reports it to the simulation, where <c>AfterActuation</c>'s gravity-rest rule reads it.
        /// Unlike the other fields it is not frozen: the controller refreshes it per step.
        /// </summary>
        public readonly bool HeldOnGrid;

        /// <summary>
        /// Whether the carrier applies aerodynamic drag. The prototype car does; a projectile-style
        /// carrier that owns its own atmosphere opts out. Defaults to <c>true</c>.
        /// </summary>
        public readonly bool ApplyRoadLoad;

        /// <summary>
        /// default(SimulationContext) skips this constructor. That leaves AngularDamping 0 and
        /// ApplyRoadLoad false, unlike the parameter defaults of 0.05 and true.
        /// </summary>
        public SimulationContext(
            VehicleDefinition definition,
            IGroundProbe groundProbe,
            float deltaTime,
            Vector3 gravity,
            float angularDamping = 0.05f,
            bool heldOnGrid = false,
            bool applyRoadLoad = true)
        {
            Definition = definition;
            GroundProbe = groundProbe;
            DeltaTime = deltaTime;
            Gravity = gravity;
            AngularDamping = angularDamping;
            // After construction this flag changes only through Holding. Holding returns this
            // unchanged when the flag already matches, and otherwise copies every other field into
            // a new value.
            HeldOnGrid = heldOnGrid;
            ApplyRoadLoad = applyRoadLoad;
        }

        /// <summary>
        /// The same world with its hold gate toggled. The field is readonly — the context is a
        /// passed-by-value world the disable-domain-reload discipline keeps ambient-state-free — so
        /// the refresh that lands new values is a copy, not a write.
        /// </summary>
        public SimulationContext Holding(bool held) =>
            held == HeldOnGrid ? this : new SimulationContext(
                Definition, GroundProbe, DeltaTime, Gravity, AngularDamping, held, ApplyRoadLoad);

        /// <summary>
        /// The per-step context a fixed-rate body constructs. Carries the standard gravity vector and
        /// the 0.05 angular damping every vehicle body agrees on; the length scalar the tyre solver
        /// wants derives from <c>Gravity.magnitude</c> at the call site.
        /// </summary>
        public static SimulationContext Standard(
            VehicleDefinition definition, IGroundProbe groundProbe) =>
            new SimulationContext(
                definition, groundProbe, SimulationTickClock.FixedDeltaTime,
                new Vector3(0.0f, -9.81f, 0.0f));
    }
}
