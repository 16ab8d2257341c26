/*
 * Mutable value struct carrying one tyre's inputs for a force evaluation: slip, normal load,
 * stiffnesses, friction, load sensitivity, falloff shape and speed-dependent friction terms, all
 * public fields set by the caller.
 */
namespace MimeLin.Vehicle.Simulation.Tire
{
    public struct TireForceInput
    {
        public float SlipRatio;
        public float SlipAngleRadians;
        public float NormalForce;
        public float LongitudinalStiffness;
        public float CorneringStiffness;
        public float FrictionCoefficient;
        public float ReferenceNormalForce;
        public float LoadSensitivity;
        public float PlateauDegrees;
        public float FalloffDegrees;
        public float KineticRatio;

        public float SlipSpeed;
        public float GroundSpeed;
        public float StandstillReference;
        public float KineticFrictionRatio;
        public float FrictionFadeSpeed;

        public float LongitudinalKineticRatio;
    }
}
