using System;
using MimeLin.Vehicle.Config;
using UnityEngine;

namespace MimeLin.Vehicle.Tuning
{
    /// <summary>
    /// The single path from a stored setup to the car the simulation drives,
    /// so a setup behaves identically wherever it was made.
    /// </summary>
    public static class CarTuning
    {
        /// <summary>
        /// The setup to drive: the player's stored one, or the drift default
        /// when none exists. Completed over the archetype, so a profile that
        /// predates a field still loads.
        /// </summary>
        public static CarTuningProfile Resolve(ICarTuningStore store, VehicleDefinition archetype)
        {
            // A null store is allowed and behaves as if nothing was ever saved, so the drift
            // default is returned.
            if (archetype == null) throw new ArgumentNullException(nameof(archetype));
            if (store != null && store.TryLoad(archetype.Id, out var stored))
            {
                // Fills the fields an older saved profile lacks from the archetype before it
                // reaches the simulation.
                stored.CompleteFrom(archetype);
                return stored;
            }
            return CarTuningProfile.DriftDefault(archetype);
        }

        /// <summary>The definition a session should drive for the given archetype.</summary>
        public static VehicleDefinition Materialise(ICarTuningStore store, VehicleDefinition archetype)
            => CarTuningProfile.Materialise(archetype, Resolve(store, archetype));
    }
}
