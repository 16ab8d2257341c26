using MimeLin.Vehicle.Simulation.Contact;
using UnityEngine;

namespace MimeLin.Vehicle.Unity
{
    /// <summary>
    /// The Unity-side ground query: a thin adapter from <see cref="IGroundProbe"/> to
    /// <c>Physics.Raycast</c>. Everything that filters or selects what the raycast hit beyond the
    /// layer mask and trigger handling configured here lives in testable code, not in this adapter.
    ///
    /// Grounding uses ordinary single-hit raycasts, not capsule sweeps.
    /// By default the query uses the default raycast layers and ignores triggers.
    /// </summary>
    public sealed class RaycastGroundProbe : IGroundProbe
    {
        private readonly int _layerMask;
        private readonly QueryTriggerInteraction _triggerInteraction;

        public RaycastGroundProbe(int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
        {
            _layerMask = layerMask;
            _triggerInteraction = triggerInteraction;
        }

        public bool Probe(Vector3 origin, Vector3 direction, float maxDistance,
            out GroundHit hit)
        {
            // This returns the single nearest hit within maxDistance. By default, trigger volumes
            // never count as ground.
            if (Physics.Raycast(origin, direction, out RaycastHit result, maxDistance,
                    _layerMask, _triggerInteraction))
            {
                hit = new GroundHit
                {
                    HasContact = true,
                    Point = result.point,
                    Normal = result.normal,
                    Distance = result.distance,
                };
                return true;
            }

            // The out value is always assigned; a miss returns GroundHit.None.
            hit = GroundHit.None;
            return false;
        }
    }
}
