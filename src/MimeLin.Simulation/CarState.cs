/*
 * Value types that carry the car's state from one simulation step to the next and report what a
 * step computed. WheelSpin and CarStepTelemetry expose their four wheels through an integer
 * indexer in front-left, front-right, rear-left, rear-right order. Index 3, and any index outside
 * 0 to 2, maps to rear-right. CarState keeps Position at the mass center: AtRest builds a grounded
 * starting state, and BodyOrigin recovers the model root from it.
 */
using MimeLin.Core;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>
    /// Four per-wheel floats; CarState uses it for spin rate in rad/s and for spin angle in
    /// degrees.
    /// </summary>
    public struct WheelSpin
    {
        public float FrontLeft;
        public float FrontRight;
        public float RearLeft;
        public float RearRight;

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return FrontLeft;
                    case 1: return FrontRight;
                    case 2: return RearLeft;
                    // Default catches 3 and every out-of-range index, including negatives, so it
                    // never throws.
                    default: return RearRight;
                }
            }
            set
            {
                switch (index)
                {
                    case 0: FrontLeft = value; break;
                    case 1: FrontRight = value; break;
                    case 2: RearLeft = value; break;
                    default: RearRight = value; break;
                }
            }
        }
    }

    public struct CarState
    {
        /// <summary>
        /// Mass center in world space, not the model root; see BodyOrigin.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 LinearVelocity;
        public Vector3 AngularVelocity;
        public WheelSpin WheelAngularVelocity;
        /// <summary>
        /// Index into the gear ratios; the step clamps it before use.
        /// </summary>
        public byte CurrentGear;
        public WheelSpin WheelSpinAngle;
        public float EngineRpm;
        /// <summary>
        /// Current clutch engagement, where 1 is fully engaged; the step clamps it to 0..1 before
        /// use.
        /// </summary>
        public float ClutchClamp;
        /// <summary>
        /// Gear of the previous step, compared against the current one to rescale engine speed on a
        /// shift.
        /// </summary>
        public byte PreviousGear;

        /// <param name="groundPosition">Ground point the car rests on.</param>
        public static CarState AtRest(VehicleDefinition definition, Vector3 groundPosition, Quaternion rotation)
        {
            // The root sits RestingRootHeight above the ground point along world up, whatever the
            // rotation.
            Vector3 rootPosition = groundPosition + Vector3.up * definition.RestingRootHeight;
            // Starts stopped in gear 0 at idle rpm with the clutch fully engaged, so the first
            // step does not seed rpm from the wheels.
            return new CarState
            {
                Position = rootPosition + rotation * definition.CenterOfMassLocalPosition,
                Rotation = rotation,
                LinearVelocity = Vector3.zero,
                AngularVelocity = Vector3.zero,
                WheelAngularVelocity = default,
                WheelSpinAngle = default,
                CurrentGear = 0,
                EngineRpm = definition.IdleRpm,
                ClutchClamp = 1f,
                PreviousGear = 0
            };
        }

        /// <summary>World origin of the model root, not the mass center.</summary>
        public Vector3 BodyOrigin(VehicleDefinition definition)
        {
            // Undoes the mass-center offset applied in AtRest, using the current rotation.
            return Position - Rotation * definition.CenterOfMassLocalPosition;
        }

        public float Speed => LinearVelocity.magnitude;
        /// <summary>
        /// Signed speed along body forward; it is negative when rolling backwards.
        /// </summary>
        public float ForwardSpeed => Vector3.Dot(LinearVelocity, Rotation * Vector3.forward);
        public float YawRateDegreesPerSecond => AngularVelocity.y * Mathf.Rad2Deg;

        /// <summary>
        /// Checks pose, body velocities and wheel spin rates; Step discards any step that fails
        /// this check.
        /// </summary>
        public bool IsFinite()
        {
            return MathUtility.IsFinite(Position)
                && MathUtility.IsFinite(LinearVelocity)
                && MathUtility.IsFinite(AngularVelocity)
                && MathUtility.IsFinite(Rotation.x)
                && MathUtility.IsFinite(Rotation.y)
                && MathUtility.IsFinite(Rotation.z)
                && MathUtility.IsFinite(Rotation.w)
                && MathUtility.IsFinite(WheelAngularVelocity.FrontLeft)
                && MathUtility.IsFinite(WheelAngularVelocity.FrontRight)
                && MathUtility.IsFinite(WheelAngularVelocity.RearLeft)
                && MathUtility.IsFinite(WheelAngularVelocity.RearRight);
        }
    }

    /// <summary>
    /// Filled by Step for one wheel. Airborne wheels keep zero load, slip and tire force, with
    /// placeholder contact geometry.
    /// </summary>
    public struct WheelTelemetry
    {
        public bool HasContact;
        public float RadiusMetres;
        public float WidthMetres;
        public float SurfaceGrip;
        public Vector3 ContactPoint;
        public Vector3 ContactNormal;
        public Vector3 WheelCenter;
        public Vector3 Forward;
        public Vector3 Right;
        public float SteerAngleDegrees;
        public float CamberDegrees;
        public float CamberGripScale;
        public float Compression;
        public float NormalForce;
        public float SlipRatio;
        public float SlipAngleRadians;
        public float LongitudinalSpeed;
        public float LateralSpeed;
        public float SlipSpeed;
        public float LongitudinalForce;
        public float LateralForce;
        public float MaximumFrictionForce;
        public bool FrictionSaturated;
        public float DriveTorque;
        public float BrakeTorque;
        public float ServiceBrakeTorque;
        public float HandbrakeTorque;
        public float RequestedServiceBrakeTorque;
        public float AbsAuthority;

        public float SlipAngleDegrees => SlipAngleRadians * Mathf.Rad2Deg;
    }

    public struct CarStepTelemetry
    {
        public WheelTelemetry FrontLeft;
        public WheelTelemetry FrontRight;
        public WheelTelemetry RearLeft;
        public WheelTelemetry RearRight;
        /// <summary>
        /// -1 when the throttle command is negative, otherwise the selected gear index.
        /// </summary>
        public int Gear;
        public float EngineRpm;
        public float ClutchCoupling;
        public MimeLin.Vehicle.Simulation.Powertrain.DrivingCondition Condition;
        public float ThrottleCommand;

        public WheelTelemetry this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return FrontLeft;
                    case 1: return FrontRight;
                    case 2: return RearLeft;
                    default: return RearRight;
                }
            }
            set
            {
                switch (index)
                {
                    case 0: FrontLeft = value; break;
                    case 1: FrontRight = value; break;
                    case 2: RearLeft = value; break;
                    default: RearRight = value; break;
                }
            }
        }

        public WheelTelemetry For(WheelId wheel) => this[(int)wheel];
        public int ContactCount
        {
            get
            {
                int contacts = 0;
                for (int index = 0; index < 4; index++)
                {
                    if (this[index].HasContact) contacts++;
                }

                return contacts;
            }
        }
        /// <summary>
        /// Sums all four wheels; airborne wheels contribute zero because their load is never set.
        /// </summary>
        public float TotalNormalForce
        {
            get
            {
                float force = 0f;
                for (int index = 0; index < 4; index++)
                {
                    force += this[index].NormalForce;
                }

                return force;
            }
        }
    }
}
