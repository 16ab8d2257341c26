using System;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Simulation
{
    /// <summary>One resolved contact as reported by <see cref="MatchSimulation.CollisionObserver"/>.</summary>
    public readonly struct CollisionEvent
    {
        /// <summary>
        /// Resolve always reports SlotA below SlotB.
        /// </summary>
        public readonly int SlotA;
        public readonly int SlotB;
        public readonly float ImpactSpeed;
        public readonly Vector3 Point;

        public CollisionEvent(int slotA, int slotB, float impactSpeed, Vector3 point)
        {
            SlotA = slotA;
            SlotB = slotB;
            ImpactSpeed = impactSpeed;
            Point = point;
        }
    }

    /// <summary>
    /// Body vs body collision. Cars are circles, not their bounding boxes: each car's radius is
    /// <see cref="RadiusFraction"/> of its footprint length.
    /// </summary>
    public static class CarCollisions
    {
        public const float RadiusFraction = 0.42f;

        public const float Restitution = 0.25f;
        public const float SeparationFactor = 0.4f;
        public const float MinimumImpactSpeed = 0.15f;
        public const float SpinFactor = 0.02f;
        public const float MaximumSpinChange = 1.5f;

        /// <summary>Resolves every occupied pair. Returns the number of overlaps handled.</summary>
        public static int Resolve(CarState[] states, bool[] occupied,
            MimeLin.Vehicle.Config.VehicleDefinition definition,
            Action<CollisionEvent> onCollision = null)
        {
            // Sum of both car radii. A 4.5 m footprint gives 3.78 m.
            float minimumDistance = definition.FootprintLength * RadiusFraction * 2f;
            float mass = Mathf.Max(1f, definition.Mass);
            int contacts = 0;
            // Each unordered pair is visited once, in slot order. Positions corrected by earlier
            // pairs feed later ones, so results depend on slot numbering. occupied must be at
            // least as long as states.
            for (int a = 0; a < states.Length; a++)
            {
                if (!occupied[a])
                {
                    continue;
                }
                for (int b = a + 1; b < states.Length; b++)
                {
                    if (occupied[b] && ResolvePair(ref states[a], ref states[b], a, b, minimumDistance, mass, onCollision))
                    {
                        contacts++;
                    }
                }
            }
            return contacts;
        }

        private static bool ResolvePair(ref CarState a, ref CarState b, int slotA, int slotB,
            float minimumDistance, float mass, Action<CollisionEvent> onCollision)
        {
            var delta = new Vector3(b.Position.x - a.Position.x, 0f, b.Position.z - a.Position.z);
            float sqrDistance = delta.sqrMagnitude;
            // Exactly touching cars do not count as a contact.
            if (sqrDistance >= minimumDistance * minimumDistance)
            {
                return false;
            }

            float distance = Mathf.Sqrt(sqrDistance);
            // Coincident centres get an arbitrary +X normal so they can still be pushed apart.
            Vector3 normal = distance > 0.0001f ? delta / distance : new Vector3(1f, 0f, 0f);

            // Positional correction is split equally: it pushes both cars symmetrically.
            float overlap = minimumDistance - distance;
            // Only 40% of the overlap is removed per call, 20% per car. A 1 m overlap moves each
            // car 0.2 m.
            var correction = normal * (overlap * SeparationFactor * 0.5f);
            a.Position -= correction;
            b.Position += correction;

            var relative = b.LinearVelocity - a.LinearVelocity;
            // Positive when the cars are closing along the normal.
            float approaching = -Vector3.Dot(relative, normal);
            // The reported contact point: half the minimum separation out from car A along the normal.
            var contactPoint = a.Position + normal * (minimumDistance * 0.5f);
            // Pairs closing at 0.15 m/s or less are separated but get no impulse or spin.
            if (approaching <= MinimumImpactSpeed)
            {
                // A settling pair still reports a contact, with its approach speed clamped at zero.
                onCollision?.Invoke(new CollisionEvent(slotA, slotB, Mathf.Max(0f, approaching), contactPoint));
                return true;
            }

            // Equal masses: impulse = jv/2.
            float impulse = (1f + Restitution) * approaching / 2f;
            var push = normal * impulse;
            a.LinearVelocity -= push;
            b.LinearVelocity += push;

            // Small spin from the tangential component, like clipping a corner.
            float twist = Mathf.Clamp(Vector3.Cross(normal, relative).y * SpinFactor,
                -MaximumSpinChange, MaximumSpinChange);
            // Equal and opposite spin, clamped to ±1.5 per contact.
            a.AngularVelocity += new Vector3(0f, -twist, 0f);
            b.AngularVelocity += new Vector3(0f, twist, 0f);
            onCollision?.Invoke(new CollisionEvent(slotA, slotB, approaching, contactPoint));
            return true;
        }
    }
}
