using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Presentation
{
    /// <summary>
    /// The prototype car body as three boxes, in the car root's local space, sized from the
    /// definition so the body grows and shrinks with the car: a rocker the full
    /// <see cref="VehicleDefinition.BodySize"/> footprint, a slightly narrower shoulder on it,
    /// and a cabin set back on top. The boxes stand on a ground clearance of half a wheel
    /// radius above the road the car rests on.
    /// </summary>
    public static class VehicleBodyShape
    {
        /// <summary>Share of the body height taken by the rocker; the shoulder takes the rest.</summary>
        public const float RockerShare = 0.55f;

        /// <summary>Cabin height used when the definition carries no usable overall height, as a share of the body height.</summary>
        public const float FallbackCabinShare = 0.6f;

        /// <summary>
        /// One box: its centre and its size, X width, Y height, Z length, in metres.
        /// </summary>
        public readonly struct Box
        {
            public readonly Vector3 Centre;
            public readonly Vector3 Size;

            public Box(Vector3 centre, Vector3 size)
            {
                Centre = centre;
                Size = size;
            }
        }

        /// <summary>The lower body: the whole footprint, from the floor up.</summary>
        public static Box Rocker(VehicleDefinition definition)
        {
            Vector3 body = definition.BodySize;
            float height = body.y * RockerShare;
            // Floor is the clearance minus the root's resting height, so it is usually negative.
            // For example, wheel radius 0.34 and resting root height 0.5 give a floor at 0.17 -
            // 0.5 = -0.33.
            float bottom = Floor(definition);
            return new Box(
                new Vector3(0f, bottom + height * 0.5f, 0f),
                new Vector3(body.x, height, body.z));
        }

        /// <summary>The upper body on the rocker, a little narrower and shorter.</summary>
        public static Box Shoulder(VehicleDefinition definition)
        {
            Vector3 body = definition.BodySize;
            float height = body.y * (1f - RockerShare);
            // The shoulder starts exactly where the rocker ends, so the two stack with no gap or
            // overlap at any body height.
            float bottom = Floor(definition) + body.y * RockerShare;
            return new Box(
                new Vector3(0f, bottom + height * 0.5f, 0f),
                new Vector3(body.x * 0.94f, height, body.z * 0.9f));
        }

        /// <summary>
        /// The cabin on top of the body, set back from the centre. It reaches the definition's
        /// overall height when that is above the body.
        /// </summary>
        public static Box Cabin(VehicleDefinition definition)
        {
            Vector3 body = definition.BodySize;
            float bottom = Floor(definition) + body.y;
            // OverallHeight is measured from the road, so the clearance and body are taken off.
            // For example, 1.4 - 0.17 - 0.8 leaves a 0.43 cabin.
            float height = definition.OverallHeight - Clearance(definition) - body.y;
            // This also catches a zero, negative or unset overall height. With a 0.8 body,
            // anything under 0.2 becomes 0.8 * 0.6 = 0.48.
            if (height < body.y * 0.25f)
            {
                height = body.y * FallbackCabinShare;
            }

            // The cabin is shifted 8% of the body length toward -Z, and is narrower and about half
            // as long as the body.
            return new Box(
                new Vector3(0f, bottom + height * 0.5f, -body.z * 0.08f),
                new Vector3(body.x * 0.78f, height, body.z * 0.48f));
        }

        /// <summary>Ground clearance of the body, metres.</summary>
        private static float Clearance(VehicleDefinition definition)
        {
            return definition.WheelRadius * 0.5f;
        }

        /// <summary>Height of the body's floor in the root's local space: the root sits <see cref="VehicleDefinition.RestingRootHeight"/> above the road.</summary>
        private static float Floor(VehicleDefinition definition)
        {
            return Clearance(definition) - definition.RestingRootHeight;
        }
    }
}
