using UnityEngine;

namespace MimeLin.Vehicle.Simulation.Contact
{
    /// <summary>
    /// Queries the world for the ground under (or near) the car. Keeping the
    /// world raycast behind an interface lets contact code be tested without a
    /// Unity scene.
    /// </summary>
    public interface IGroundProbe
    {
        /// <summary>
        /// Shoot a ray; on hit, fills <paramref name="hit"/> and returns true.
        /// </summary>
        bool Probe(Vector3 origin, Vector3 direction, float maxDistance, out GroundHit hit);
    }
}
