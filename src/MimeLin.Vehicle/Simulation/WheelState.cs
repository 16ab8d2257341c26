/*
 * Holds one wheel's published state: an identity and mount position fixed at construction, plus
 * public fields that the vehicle controller overwrites in place after every simulation step from
 * step telemetry and the car state. ResetDynamics puts the motion and force fields back to rest
 * values when the car is respawned.
 */
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Simulation
{
    /// <summary>
    /// Public per-wheel snapshot, published by the controller each step.
    /// </summary>
    public sealed class WheelState
    {
        /// <summary>
        /// Id and mount position are set once here and are read-only afterwards. Every other member
        /// is a public field, so a reader holding this object sees whatever the latest step wrote.
        /// </summary>
        public WheelState(WheelId id, Vector3 mountLocalPosition)
        {
            Id = id;
            MountLocalPosition = mountLocalPosition;
        }

        public WheelId Id { get; }
        public Vector3 MountLocalPosition { get; }

        public float SteerAngleDegrees;
        public float AngularVelocity;     // rad/s, positive rolls forward
        public float SpinAngleDegrees;    // for rendering
        public bool HasContact;

        public Vector3 ContactPoint;
        /// <summary>
        /// This up normal, and the forward and right defaults below, give a wheel that has never
        /// been published unit axes rather than zero vectors.
        /// </summary>
        public Vector3 ContactNormal = Vector3.up;
        public float CastDistance;
        public float Compression;
        public float SuspensionVelocity;  // m/s, positive compressing
        public Vector3 ContactVelocity;   // body velocity at contact

        public Vector3 WheelCenter;
        public Vector3 Forward = Vector3.forward;
        public Vector3 Right = Vector3.right;
        public float LongitudinalSpeed;
        public float LateralSpeed;
        public float SlipRatio;
        public float SlipAngle;           // radians
        public float LongitudinalForce;
        public float LateralForce;
        public float NormalForce;
        public float SurfaceGrip = 1f;
        public float MaximumFrictionForce;
        public bool FrictionSaturated;
        public float DriveTorque;
        public float BrakeTorque;
        public float ServiceBrakeTorque;
        public float HandbrakeTorque;
        public float RequestedServiceBrakeTorque;
        public float AbsAuthority = 1f;

        /// <summary>
        /// Converts the stored radians for display, e.g. 0.1 rad gives about 5.73 degrees.
        /// </summary>
        public float SlipAngleDegrees => SlipAngle * Mathf.Rad2Deg;

        /// <summary>
        /// Clears motion, contact and force fields only. ContactPoint, ContactNormal, WheelCenter,
        /// the axes, the service, handbrake and requested brake torques and AbsAuthority keep their
        /// last published values.
        /// </summary>
        public void ResetDynamics()
        {
            AngularVelocity = 0f;
            SpinAngleDegrees = 0f;
            SteerAngleDegrees = 0f;
            HasContact = false;
            Compression = 0f;
            SuspensionVelocity = 0f;
            ContactVelocity = Vector3.zero;
            LongitudinalSpeed = 0f;
            LateralSpeed = 0f;
            SlipRatio = 0f;
            SlipAngle = 0f;
            LongitudinalForce = 0f;
            LateralForce = 0f;
            NormalForce = 0f;
            // Grip goes back to 1, its initial value, not to 0.
            SurfaceGrip = 1f;
            MaximumFrictionForce = 0f;
            FrictionSaturated = false;
            DriveTorque = 0f;
            BrakeTorque = 0f;
        }
    }
}
